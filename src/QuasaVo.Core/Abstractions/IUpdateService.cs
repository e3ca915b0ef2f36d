namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Represents a service for checking and downloading application updates.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Gets the latest available version of the application.
    /// </summary>
    string LatestVersion { get; }
    /// <summary>
    /// Gets the download URL for the latest version.
    /// </summary>
    string DownloadUrl { get; }
    /// <summary>
    /// Gets the URL for the release notes of the latest version.
    /// </summary>
    string ReleaseNotesUrl { get; }
    /// <summary>
    /// Gets a value indicating whether an update is available.
    /// </summary>
    bool UpdateAvailable { get; }

    /// <summary>
    /// Checks for available updates.
    /// </summary>
    /// <param name="ct">A cancellation token.</param>
    Task CheckAsync(CancellationToken ct = default);
    /// <summary>
    /// Downloads the installer for the latest version.
    /// </summary>
    /// <param name="progress">A progress reporter for download progress.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The path to the downloaded installer.</returns>
    Task<string> DownloadInstallerAsync(IProgress<int>? progress = null, CancellationToken ct = default);
    /// <summary>
    /// Dismisses the current update notification.
    /// </summary>
    void DismissCurrentUpdate();
}
