using QuasaVo.Engine;

namespace QuasaVo.Dashboard.Infrastructure;

/// <summary>
/// Turns mapped drive letters into UNC paths before a workspace is saved, because the backup
/// engine may run as an account where the mapped drive doesn't exist.
/// </summary>
public static class PathResolution
{
    /// <summary>The UNC form of a mapped-drive path; any other path comes back trimmed.</summary>
    public static Task<string> ResolveToUncIfNeededAsync(string path)
    {
        var trimmed = path.Trim();
        return Task.FromResult(NetworkPathHelper.TryNormalizeMappedDriveToUnc(trimmed, out var unc) ? unc! : trimmed);
    }
}
