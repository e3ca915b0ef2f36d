using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace QuasaVo.Engine;

/// <summary>
/// Runs backup work as the user logged on at the console when the process is a Windows service,
/// so that user's own credentials reach network shares the service account cannot; anywhere else,
/// or with nobody logged on, the work runs as the process does.
/// </summary>
public static class UserSessionImpersonation
{
    public static async Task RunAsInteractiveUserAsync(Func<CancellationToken, Task> work, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows() || Environment.UserInteractive
            || !WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var token))
        {
            await work(ct).ConfigureAwait(false);
            return;
        }
        using (token)
            await WindowsIdentity.RunImpersonatedAsync(token, () => work(ct)).ConfigureAwait(false);
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out SafeAccessTokenHandle token);
}
