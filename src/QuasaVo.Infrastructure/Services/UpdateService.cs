/*
 * Fetches a JSON version manifest over HTTP and caches its latest version, installer URL and
 * release-notes URL. It compares that version with the entry assembly's version to decide whether
 * to prompt. CheckAsync must succeed before DownloadInstallerAsync, which streams the installer
 * into the temp folder and reports percent progress. DismissCurrentUpdate records the cached
 * version in app settings, and UpdateAvailable then consults that setting.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Text.Json;

namespace QuasaVo.Infrastructure.Services;

/// <summary>
/// Fetches the version manifest from the update server.
/// Exposes the latest version and download URL for the toast / Settings badge.
/// Tied to no auth or licence — anyone holding a valid licence key gets the same
/// update prompts.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>The version manifest's address when no Update:VersionUrl setting is given.</summary>
    public const string DefaultVersionUrl = "https://downloads.example/version.json";

    private readonly string _versionUrl;
    private readonly HttpClient _http;
    private readonly IAppSettingsService _appSettings;
    private readonly ILogger<UpdateService> _logger;
    private readonly Version _currentVersion;

    /// <summary>
    /// Written by CheckAsync and read from other threads; each field is read fresh, but the three
    /// are not updated as one unit.
    /// </summary>
    private volatile string? _latestVersion;
    private volatile string? _downloadUrl;
    private volatile string? _releaseNotesUrl;
    private int _checkInFlight; // 0 = idle, 1 = busy (Interlocked)

    public string? LatestVersion      => _latestVersion;
    public string? DownloadUrl        => _downloadUrl;
    public string? ReleaseNotesUrl    => _releaseNotesUrl;
    /// <summary>
    /// Compares parsed versions, not strings: with current 1.2.0 and latest "1.10", 1.10 &gt; 1.2,
    /// so this is true unless the dismissed value is exactly "1.10". A dismissed "1.10.0" would not
    /// match.
    /// </summary>
    public bool UpdateAvailable
    {
        get
        {
            if (_latestVersion is null) return false;
            if (!Version.TryParse(_latestVersion, out var latest)) return false;
            if (latest <= _currentVersion) return false;

            // User has explicitly dismissed this version's prompt.
            var dismissed = _appSettings.Current.DismissedUpdateVersion;
            return string.IsNullOrEmpty(dismissed) || dismissed != _latestVersion;
        }
    }

    public UpdateService(
        HttpClient http,
        IAppSettingsService appSettings,
        ILogger<UpdateService> logger,
        string versionUrl)
    {
        _versionUrl  = versionUrl;
        _http        = http;
        _appSettings = appSettings;
        _logger      = logger;

        // Falls back to 1.0.0 when there is no entry assembly or it carries no version.
        _currentVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
    }

    public async Task CheckAsync(CancellationToken ct = default)
    {
        // A call made while another check is running returns at once without waiting, leaving the
        // values cached by the earlier check.
        if (Interlocked.CompareExchange(ref _checkInFlight, 1, 0) != 0) return;
        try
        {
            _logger.LogDebug("Checking for updates at {Url}", _versionUrl);
            var json = await _http.GetStringAsync(_versionUrl, ct);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // An empty Latest returns early and keeps the cached values; malformed JSON throws, is
            // logged below, and also keeps them.
            if (info is null || string.IsNullOrWhiteSpace(info.Latest))
            {
                _logger.LogWarning("version.json returned empty or invalid payload");
                return;
            }

            _latestVersion   = info.Latest.Trim();
            _downloadUrl     = info.Url;
            _releaseNotesUrl = info.ReleaseNotes;

            if (UpdateAvailable)
            {
                _logger.LogInformation("Update available: v{Latest} (current: v{Current})",
                    _latestVersion, _currentVersion);
            }
            else
            {
                _logger.LogDebug("Already on latest version (v{Current})", _currentVersion);
            }
        }
        catch (OperationCanceledException)
        {
            // App shutting down — fine.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Update check failed - will retry in 24 h");
        }
        finally
        {
            // Reset in finally so that a failed or cancelled check does not block later ones.
            Interlocked.Exchange(ref _checkInFlight, 0);
        }
    }

    public async Task<string> DownloadInstallerAsync(
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        if (_downloadUrl is null)
            throw new InvalidOperationException("No update URL available. Run CheckAsync first.");

        if (!Version.TryParse(_latestVersion, out var latestVersion))
            throw new InvalidOperationException("No valid update version available. Run CheckAsync first.");

        // Named from the parsed version, so "2.1.0" gives QuasaVo-2.1.0-Setup.exe; FileMode.Create
        // overwrites an earlier download of the same version.
        var tempPath = Path.Combine(Path.GetTempPath(),
            $"QuasaVo-{latestVersion}-Setup.exe");

        _logger.LogInformation("Downloading update from {Url} to {Path}", _downloadUrl, tempPath);

        // ResponseHeadersRead streams the body instead of buffering the whole installer in memory.
        // A non-success status throws before any file is created.
        using var response = await _http.GetAsync(_downloadUrl,
            HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        long downloadedBytes = 0;

        await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        await using var fileStream = new FileStream(tempPath, FileMode.Create,
            FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true);

        var buffer = new byte[81920];
        int bytesRead;
        while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
            downloadedBytes += bytesRead;

            // Without a Content-Length, no progress is reported. The multiplication happens in
            // long before dividing, so 40,960 of 81,920 bytes gives 50.
            if (totalBytes > 0)
                progress?.Report((int)(downloadedBytes * 100 / totalBytes));
        }

        await fileStream.FlushAsync(ct);
        _logger.LogInformation("Installer downloaded to {Path}", tempPath);
        return tempPath;
    }

    public void DismissCurrentUpdate()
    {
        if (_latestVersion is null) return;

        // Mutates the shared settings object in place, then saves that same object, which also
        // rewrites the autostart entry and raises SettingsChanged. The call blocks until the save
        // completes or throws.
        _appSettings.Current.DismissedUpdateVersion = _latestVersion;
        // Saved off the caller's context: the dashboard calls this on its renderer's context, where
        // waiting for a save whose continuation is posted back there would deadlock.
        Task.Run(() => _appSettings.SaveAsync(_appSettings.Current)).GetAwaiter().GetResult();
        _logger.LogInformation("Update v{Version} dismissed by user", _latestVersion);
    }
}
