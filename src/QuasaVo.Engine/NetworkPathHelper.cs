using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaVo.Engine;

/// <summary>
/// Checks whether local, external-drive and network paths can be reached without hanging on a
/// sleeping NAS, and turns mapped drive letters into UNC paths. Also compiled into the net48 tray.
/// </summary>
public static class NetworkPathHelper
{
    /// <summary>What a directory probe found.</summary>
    public enum PathProbeResult
    {
        /// <summary>The directory exists.</summary>
        Exists,

        /// <summary>The drive or share answered and the directory is not there.</summary>
        NotFound,

        /// <summary>The drive or share did not answer in time, so nothing can be said.</summary>
        Unknown,
    }

    /// <summary>True when the source folder exists, answered within <paramref name="timeout"/>.</summary>
    public static Task<bool> IsReachableForBackupStartAsync(string path, TimeSpan timeout, CancellationToken ct)
        => WithTimeoutAsync(() => Directory.Exists(path), false, timeout, ct);

    /// <summary>
    /// True when the destination exists or its parent does, so the run can create it; a missing
    /// drive or share stays unreachable instead of being replaced by a new local folder.
    /// </summary>
    public static Task<bool> IsDestinationReachableForBackupStartAsync(string path, TimeSpan timeout, CancellationToken ct)
        => WithTimeoutAsync(() => Directory.Exists(path) || Directory.Exists(Path.GetDirectoryName(path)), false, timeout, ct);

    /// <summary>Probes a directory within 5 seconds; a missing or silent drive or share gives Unknown.</summary>
    public static Task<PathProbeResult> ProbeDirectoryExistsAsync(string path)
        => WithTimeoutAsync(() => Directory.Exists(path) ? PathProbeResult.Exists
            : Directory.Exists(Path.GetPathRoot(path)) ? PathProbeResult.NotFound : PathProbeResult.Unknown,
            PathProbeResult.Unknown, TimeSpan.FromSeconds(5), CancellationToken.None);

    /// <summary>
    /// Rewrites "Z:\folder" to "\\server\share\folder" when Z: is a mapped network drive of the
    /// calling user; false for anything else and off Windows.
    /// </summary>
    public static bool TryNormalizeMappedDriveToUnc(string path, out string? unc)
    {
        unc = null;
        if (Environment.OSVersion.Platform != PlatformID.Win32NT || path.Length < 2 || path[1] != ':')
            return false;
        var remote = new StringBuilder(1024);
        var length = remote.Capacity;
        if (WNetGetConnection(path.Substring(0, 2), remote, ref length) != 0)
            return false;
        unc = remote.ToString().TrimEnd('\\') + path.Substring(2);
        return true;
    }

    /// <summary>Runs a blocking check on the thread pool; the fallback when it throws or takes longer than the timeout.</summary>
    private static async Task<T> WithTimeoutAsync<T>(Func<T> check, T fallback, TimeSpan timeout, CancellationToken ct)
    {
        var task = Task.Run(() => { try { return check(); } catch { return fallback; } });
        var finished = await Task.WhenAny(task, Task.Delay(timeout, ct)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return finished == task ? task.Result : fallback;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
}
