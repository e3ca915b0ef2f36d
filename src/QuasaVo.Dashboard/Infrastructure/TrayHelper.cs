using System.Diagnostics;
using System.Text.Json;

namespace QuasaVo.Dashboard.Infrastructure;

/// <summary>
/// Runs the tray executable beside the host in one of its helper modes (--pick-folder,
/// --resolve-path): it writes the request file, waits for the tray and reads its result file.
/// Off Windows the tray runs under mono.
/// </summary>
public static class TrayHelper
{
    /// <summary>The tray executable in the host's output folder.</summary>
    public static string TrayPath => Path.Combine(AppContext.BaseDirectory, "QuasaVo.Tray.exe");

    /// <summary>
    /// Runs the tray with <paramref name="mode"/> and the request; returns its exit code and the
    /// text it wrote to the result file (empty when it wrote none).
    /// </summary>
    public static async Task<(int ExitCode, string Result)> RunAsync(string mode, Func<string, object> request, CancellationToken ct = default)
    {
        var requestFile = Path.GetTempFileName();
        var resultFile = requestFile + ".result";
        try
        {
            await File.WriteAllTextAsync(requestFile, JsonSerializer.Serialize(request(resultFile)), ct);
            var start = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(TrayPath)
                : new ProcessStartInfo("mono", [TrayPath]);
            start.ArgumentList.Add(mode);
            start.ArgumentList.Add("--request");
            start.ArgumentList.Add(requestFile);
            using var process = Process.Start(start)!;
            await process.WaitForExitAsync(ct);
            return (process.ExitCode, File.Exists(resultFile) ? await File.ReadAllTextAsync(resultFile, ct) : string.Empty);
        }
        finally
        {
            File.Delete(requestFile);
            File.Delete(resultFile);
        }
    }
}
