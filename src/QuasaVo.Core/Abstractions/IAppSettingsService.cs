using QuasaVo.Core.Models;

namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Provides read/write access to user configurable application preferences with change notifications.
/// </summary>
public interface IAppSettingsService
{
    /// <summary>
    /// Gets the most recently loaded configuration snapshot.
    /// </summary>
    public AppSettings Current { get; }

    /// <summary>
    /// Persists the given configuration to durable storage and updates the in-memory <see cref="Current" /> value.
    /// </summary>
    /// <param name="settings">The configuration to save.</param>
    /// <returns>A task that completes once the configuration is saved.</returns>
    public Task SaveAsync(AppSettings settings);

    /// <summary>
    /// Raised when the settings have changed.
    /// </summary>
    public event Action SettingsChanged;
}
