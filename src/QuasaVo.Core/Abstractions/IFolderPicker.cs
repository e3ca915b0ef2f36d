namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Platform-specific folder picker.
/// </summary>
public interface IFolderPicker
{
    /// <summary>
    /// Opens the native folder picker. Returns null if the user cancels.
    /// </summary>
    /// <param name="title">Window/dialog title shown to the user.</param>
    /// <param name="initialPath">Optional hint — implementation may use it or ignore it.</param>
    public Task<string?> PickAsync(string title = "Select a folder", string? initialPath = null);

    /// <summary>True when the current platform supports folder picking.</summary>
    public bool IsAvailable { get; }
}
