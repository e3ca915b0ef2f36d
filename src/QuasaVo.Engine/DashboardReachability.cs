using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuasaVo.Engine;

/// <summary>
/// Tells whether the dashboard at http://localhost:5000 answers. Also compiled into the net48
/// tray, which blocks on these tasks, so no continuation needs the caller's context.
/// </summary>
public static class DashboardReachability
{
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(2),
    };

    /// <summary>True when the dashboard answers its root page with a success status.</summary>
    public static async Task<bool> IsReadyAsync()
    {
        try
        {
            using var response = await Http.GetAsync("http://localhost:5000/").ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Asks every half second until the dashboard answers; false when <paramref name="timeout"/> passes first.</summary>
    public static async Task<bool> WaitUntilReadyAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!await IsReadyAsync().ConfigureAwait(false))
        {
            if (DateTime.UtcNow >= deadline)
                return false;
            await Task.Delay(500).ConfigureAwait(false);
        }
        return true;
    }
}
