/*
 * Stops the QuasaVo background work in falling-back steps, swallowing every error. First it posts
 * to the dashboard's tray shutdown endpoint and stops there on a success status. Otherwise it asks
 * the service controller to stop the QuasaVo service and waits up to 30 seconds. If that throws,
 * it runs net stop QuasaVo from the system folder and waits up to 30 seconds for it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.ServiceProcess;

namespace QuasaVo.Tray;

internal static class ServiceStopHelper
{
    private const string ServiceName = "QuasaVo";

    public static void TryStopQuasaVoService()
    {
        if (TryShutdownViaDashboard())
        {
            return;
        }

        TryStopViaServiceController();
    }

    private static bool TryShutdownViaDashboard()
    {
        try
        {
            // The 10-second timeout bounds how long Exit hangs on an unresponsive dashboard before
            // the service-controller route is tried.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var response = http
                .PostAsync($"{Program.DashboardUrl}/api/tray/shutdown", null)
                .GetAwaiter()
                .GetResult();
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static void TryStopViaServiceController()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            // Skips Stop when the service is already stopped or stopping.
            if (controller.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
            {
                return;
            }

            controller.Stop();
            // WaitForStatus throws on timeout, so a stop slower than 30 seconds also falls through
            // to net stop.
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        catch
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "net.exe"),
                    Arguments = $"stop {ServiceName}",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var process = Process.Start(startInfo);
                process?.WaitForExit(30_000);
            }
            catch
            {
            }
        }
    }
}
