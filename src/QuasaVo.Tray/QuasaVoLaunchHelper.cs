/*
 * Makes sure the dashboard host is up and then opens it in the browser, using a global named mutex
 * so that concurrent launches do not all start hosts. The launch that takes the mutex checks
 * reachability, starts QuasaVo.Service.exe --run-host from this app's folder if needed, and waits
 * up to 30 seconds. Launches that find the mutex taken only wait up to 20 seconds and open the
 * browser if the dashboard answered.
 */
using QuasaVo.Engine;

namespace QuasaVo.Tray;

internal static class QuasaVoLaunchHelper
{
    private const string LaunchMutexName = @"Global\QuasaVo.Dashboard.Launch";

    public static void EnsureRunningAndOpenDashboard()
    {
        using var mutex = new Mutex(false, LaunchMutexName);
        // A zero timeout makes this a try-lock: it returns false at once when another launch holds
        // the mutex.
        if (!mutex.WaitOne(TimeSpan.Zero))
        {
            OpenDashboardWhenReady();
            return;
        }

        try
        {
            if (!DashboardReachability.IsReadyAsync().GetAwaiter().GetResult())
            {
                TryStartInteractiveHost();
                // The wait result is ignored, so the browser opens after the timeout even if the
                // dashboard never answered.
                DashboardReachability.WaitUntilReadyAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
            }

            Program.OpenDashboardInBrowser();
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    private static void OpenDashboardWhenReady()
    {
        if (DashboardReachability.WaitUntilReadyAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult())
        {
            Program.OpenDashboardInBrowser();
        }
    }

    public static void TryStartInteractiveHost()
    {
        if (DashboardReachability.IsReadyAsync().GetAwaiter().GetResult())
        {
            return;
        }

        var hostPath = Path.Combine(AppContext.BaseDirectory.TrimEnd('\\'), "QuasaVo.Service.exe");
        if (!File.Exists(hostPath))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = hostPath,
                Arguments = "--run-host",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(hostPath)
            });
        }
        catch
        {
        }
    }
}
