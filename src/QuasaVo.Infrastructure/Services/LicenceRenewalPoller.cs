/*
 * Runs as a hosted background loop that, after a short startup wait and then every 24 hours, sends
 * the stored licence key to the configured worker's /licence/latest endpoint. A reply carrying a
 * licenceKey is passed to ILicenceService.ActivateLicenceAsync, which validates and stores it;
 * every other outcome is only logged. Polling is skipped while there is no key or no worker URL.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;

namespace QuasaVo.Infrastructure.Services;

/// <summary>
/// Once a day, asks the Worker whether a newer licence key exists for the
/// currently stored key and, if so, activates it silently. Fails silently if
/// offline or the Worker is unreachable; the user just sees their existing
/// licence expire normally.
/// </summary>
public sealed class LicenceRenewalPoller : BackgroundService
{
    private readonly ILicenceService _licence;
    private readonly HttpClient _http;
    private readonly string? _workerUrl;
    private readonly ILogger<LicenceRenewalPoller> _log;

    public LicenceRenewalPoller(
        ILicenceService licence,
        IHttpClientFactory httpFactory,
        IConfiguration config,
        ILogger<LicenceRenewalPoller> log)
    {
        _licence = licence;
        _http = httpFactory.CreateClient("LicencePoller");
        // A trailing slash is dropped so that the path appended later starts with exactly one
        // slash.
        _workerUrl = config["Licence:WorkerUrl"]?.TrimEnd('/');
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Small delay before the first poll so startup stays fast.
        await Task.Delay(TimeSpan.FromSeconds(30), ct);

        // The 24-hour wait starts after each poll finishes, so polls drift by however long each
        // one takes. Cancellation during a poll ends the loop with an exception; cancellation
        // during the wait ends it with a break.
        while (!ct.IsCancellationRequested)
        {
            await PollOnceAsync(ct);

            try { await Task.Delay(TimeSpan.FromHours(24), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        var key = _licence.CurrentInfo.LicenceKey;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(_workerUrl))
            return;

        try
        {
            // The key is URL-escaped so characters such as '+' or '&' reach the worker intact.
            var url =
                $"{_workerUrl}/licence/latest?key={Uri.EscapeDataString(key)}";
            using var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
            {
                _log.LogDebug("Licence poll returned {Status}", response.StatusCode);
                return;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

            // The mere presence of upToDate ends the poll, whatever its value.
            if (doc.RootElement.TryGetProperty("upToDate", out _))
                return; // No newer key.
            if (!doc.RootElement.TryGetProperty("licenceKey", out var keyElem))
                return;
            // GetString throws when licenceKey is not a JSON string, and the catch below logs that
            // at debug level.
            var renewalKey = keyElem.GetString();
            if (string.IsNullOrWhiteSpace(renewalKey))
                return;

            _log.LogInformation("Licence renewal key received via poll - activating silently");
            var result = await _licence.ActivateLicenceAsync(renewalKey);
            if (result.IsSuccess)
                _log.LogInformation("Licence auto-renewed: {Tier}, expires {ExpiresAt:d}",
                    result.Tier, result.ExpiresAt);
            else
                _log.LogWarning("Silent activation failed: {Error}", result.Error);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogDebug("Licence renewal poll failed silently: {Message}", ex.Message);
        }
    }
}
