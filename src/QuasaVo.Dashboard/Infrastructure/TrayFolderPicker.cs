using QuasaVo.Core.Abstractions;

namespace QuasaVo.Dashboard.Infrastructure;

/// <summary>
/// Opens the native folder dialog through the tray's --pick-folder mode, which runs in the
/// user's desktop session even when the host runs as a service.
/// </summary>
public sealed class TrayFolderPicker : IFolderPicker
{
    /// <inheritdoc />
    public bool IsAvailable => File.Exists(TrayHelper.TrayPath);

    /// <inheritdoc />
    public async Task<string?> PickAsync(string title = "Select a folder", string? initialPath = null)
    {
        var (exitCode, result) = await TrayHelper.RunAsync("--pick-folder",
            resultFile => new { Title = title, InitialPath = initialPath ?? string.Empty, ResultFile = resultFile });
        return exitCode == 0 && result.Length > 0 ? result : null;
    }
}
