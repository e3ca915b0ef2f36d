using QuasaVo.Core.Models;

namespace QuasaVo.Core.Abstractions;

/// <summary>Provides access to the current application licence tier and a method to activate a new one.</summary>
public interface ILicenceService
{
    /// <summary>The tier derived from the most recently loaded or activated licence.</summary>
    public LicenceTier CurrentTier { get; }

    /// <summary>Full metadata about the currently loaded licence.</summary>
    public LicenceInfo CurrentInfo { get; }

    /// <summary>
    /// Returns true when the current tier meets or exceeds the specified minimum.
    /// Use this anywhere feature gating is needed.
    /// </summary>
    /// <param name="tier">The minimum required tier.</param>
    /// <returns>True when <see cref="CurrentTier"/> is at least <paramref name="tier"/>.</returns>
    public bool IsAtLeast(LicenceTier tier);

    /// <summary>Validates the given key, saves it to disk, and returns the result.</summary>
    /// <param name="rawKey">The licence key string entered by the user.</param>
    /// <returns>An activation result indicating success or a specific failure reason.</returns>
    public Task<LicenceActivationResult> ActivateLicenceAsync(string rawKey);

    /// <summary>
    /// Restores a previously validated licence without re-running key validation.
    /// Called during a restore operation where the licence was already proven valid when first activated.
    /// </summary>
    /// <param name="info">The licence info to restore.</param>
    /// <returns>A task that completes once the licence is saved and applied.</returns>
    public Task SetLicenceAsync(LicenceInfo info);

    /// <summary>
    /// Checks whether the current paid licence is still valid. Returns true if still valid.
    /// </summary>
    /// <returns>True when the licence is still valid.</returns>
    public Task<bool> ValidateProAsync();

    /// <summary>
    /// Raised when the licence tier changes.
    /// </summary>
    public event Action LicenceChanged;

    /// <summary>
    /// Number of days until the licence expires, or null for lifetime licences.
    /// Negative values mean the licence has already expired.
    /// </summary>
    public int? DaysUntilExpiry { get; }
}
