using Microsoft.Extensions.Hosting.WindowsServices;
using QuasaVo.Engine;

namespace QuasaVo.Dashboard.Infrastructure;

/// <summary>
/// Turns mapped drive letters into UNC paths before a workspace is saved, because the backup
/// engine may run as an account where the mapped drive doesn't exist.
/// </summary>
public static class PathResolution
{
    /// <summary>
    /// The UNC form of a mapped-drive path; any other path comes back trimmed. A service does not
    /// see the user's mapped drives, so there the tray's --resolve-path mode resolves the path.
    /// </summary>
    public static async Task<string> ResolveToUncIfNeededAsync(string path)
    {
        var trimmed = path.Trim();
        if (NetworkPathHelper.TryNormalizeMappedDriveToUnc(trimmed, out var unc))
            return unc!;
        if (!WindowsServiceHelpers.IsWindowsService() || !File.Exists(TrayHelper.TrayPath))
            return trimmed;
        var (exitCode, resolved) = await TrayHelper.RunAsync("--resolve-path",
            resultFile => new { Path = trimmed, ResultFile = resultFile });
        return exitCode == 0 && resolved.Length > 0 ? resolved : trimmed;
    }
}
