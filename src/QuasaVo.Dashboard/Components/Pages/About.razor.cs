/*
 * Drives an about page that shows the running version, walks an update through checking,
 * downloading and installing, and handles licence activation and copying of the stored key. Update
 * handlers share `_updateState` with the service's `UpdateAvailable` and `DownloadUrl`, and call
 * `StateHasChanged` at each step so every state is rendered. Installing depends on a prior check
 * having supplied a download URL. Two static helpers work out upgrade pricing from an activation
 * time and mask a key for display.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Hosting;
using Microsoft.JSInterop;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;

namespace QuasaVo.Dashboard.Components.Pages;

public partial class About : ComponentBase
{
    private enum UpdateUiState { Idle, Checking, Available, Downloading, Installing }

    [Inject] private IHostApplicationLifetime AppLifetime   { get; set; } = default!;
    [Inject] private IJSRuntime               JS            { get; set; } = default!;
    [Inject] private IUpdateService           UpdateService { get; set; } = default!;
    [Inject] private ILicenceService          Licence       { get; set; } = default!;

    /// <summary>
    /// Formats the version as three components (major.minor.build), and falls back to "1.0.0" when
    /// the entry assembly or its version is null.
    /// </summary>
    private string          CurrentVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

    private UpdateUiState   _updateState      = UpdateUiState.Idle;
    private int             _downloadProgress = 0;
    private string?         _updateError;

    protected override void OnInitialized()
    {
        // Opens straight in `Available` when the service already knows of an update, without a new
        // check.
        if (UpdateService.UpdateAvailable)
            _updateState = UpdateUiState.Available;
    }

    private async Task CheckForUpdates()
    {
        _updateState = UpdateUiState.Checking;
        _updateError = null;
        // Renders `Checking` before awaiting, so the busy state is visible while the check runs.
        StateHasChanged();

        await UpdateService.CheckAsync();

        _updateState = UpdateService.UpdateAvailable
            ? UpdateUiState.Available
            : UpdateUiState.Idle;
        StateHasChanged();
    }

    private async Task InstallUpdate()
    {
        // Does nothing without a download URL, which leaves the current state as it was.
        if (UpdateService.DownloadUrl is null) return;

        _updateState      = UpdateUiState.Downloading;
        _downloadProgress = 0;
        _updateError      = null;
        StateHasChanged();

        try
        {
            // Each reported percentage is stored, and the re-render goes through `InvokeAsync` so
            // it runs on the component's dispatcher rather than wherever the progress callback is
            // raised.
            var progress = new Progress<int>(p =>
            {
                _downloadProgress = p;
                InvokeAsync(StateHasChanged);
            });

            var path = await UpdateService.DownloadInstallerAsync(progress);

            _updateState = UpdateUiState.Installing;
            StateHasChanged();

            // Runs the downloaded installer through the shell with silent, close-applications and
            // no-restart switches.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName        = path,
                Arguments       = "/VERYSILENT /CLOSEAPPLICATIONS /NORESTART",
                UseShellExecute = true,
            });
            // Waits two seconds so the installer can start, then stops the host application.
            await Task.Delay(2_000);
            AppLifetime.StopApplication();
        }
        catch (OperationCanceledException)
        {
            // A cancelled download returns to `Available` with no error shown, so the install can
            // be tried again.
            _updateState = UpdateUiState.Available;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Any other failure keeps its message for display and also returns to `Available`.
            _updateError = ex.Message;
            _updateState = UpdateUiState.Available;
            StateHasChanged();
        }
    }

    private void DismissUpdateAbout()
    {
        UpdateService.DismissCurrentUpdate();
        _updateState = UpdateUiState.Idle;
        StateHasChanged();
    }

    // ── Licence ──────────────────────────────────────────────────────────────

    private string  _aboutLicenceKey      = string.Empty;
    private string? _aboutLicenceError;
    private string? _aboutLicenceSuccess;
    private bool    _aboutActivating;
    private bool    _keyCopied;
    private bool    _showEnterDifferentKey;

    private async Task CopyKeyToClipboard()
    {
        try
        {
            // Copies the full, unmasked key through the browser clipboard API. The "copied" flag
            // stays on for two seconds. Any failure is swallowed and leaves the flags untouched.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Licence.CurrentInfo.LicenceKey);
            _keyCopied = true;
            StateHasChanged();
            await Task.Delay(2_000);
            _keyCopied = false;
            StateHasChanged();
        }
        catch { /* clipboard not available in this context */ }
    }

    private async Task AboutActivateAsync()
    {
        _aboutLicenceError   = null;
        _aboutLicenceSuccess = null;
        // Clears both messages first so only this attempt's outcome shows. The key is trimmed of
        // surrounding whitespace before being sent.
        _aboutActivating     = true;

        var result = await Licence.ActivateLicenceAsync(_aboutLicenceKey.Trim());

        _aboutActivating = false;

        if (result.IsSuccess)
        {
            // The expiry is written as an abbreviated month, the day and a four-digit year.
            _aboutLicenceSuccess = result.Tier == LicenceTier.Pro
                ? $"PRO activated - valid until {result.ExpiresAt:MMM d, yyyy}."
                : "Personal licence activated.";
        }
        else
        {
            // Any error other than an invalid or expired key gets the generic message.
            _aboutLicenceError = result.Error switch
            {
                LicenceActivationError.InvalidKey =>
                    "Invalid key - check for typos or copy it directly from your email.",
                LicenceActivationError.KeyExpired =>
                    "This key has expired. Please check your renewal email for a new key.",
                _ => "Activation failed. Please try again.",
            };
        }
    }

    // ── Upgrade credit ────────────────────────────────────────────────────────

    /// <summary>
    /// Calculates the discounted first-year PRO price for a Personal licence holder.
    ///
    /// PRO costs €12 for the first year. The credit is €12 for up to 17 whole
    /// months after activation, then drops by €1 per further whole month until
    /// it reaches €0.
    ///
    /// Returns (credit, upgradePrice).
    /// </summary>
    private static (int credit, int upgradePrice) CalculateUpgradeCredit(DateTimeOffset activatedAt)
    {
        // Whole months since activation, using an average month of 30.4375 days.
        double fractionalMonths = (DateTimeOffset.UtcNow - activatedAt).TotalDays / 30.4375;

        // Casting truncates toward zero, so a future activation gives 0 months. Example: 20.6
        // months gives 20, 29 − 20 = 9, so the credit is 9 and the price is 3.
        int daysCredit   = Math.Max(0, 29 - (int)fractionalMonths);
        int credit       = Math.Min(12, daysCredit);  // max €12 (full discount = free upgrade)
        int upgradePrice = 12 - credit;               // PRO is €12 for the first year
        return (credit, upgradePrice);
    }

    private static string MaskKey(string key)
    {
        // Empty segments count as parts, so doubled dashes change the count.
        var parts = key.Split('-');
        // Any key that is not six dash-separated parts is shown unmasked.
        // BELLETRO-AAAA-BBBB-CCCC-DDDD-EEEE becomes BELLETRO-AAAA-****-****-****-EEEE.
        if (parts.Length != 6) return key;
        return $"{parts[0]}-{parts[1]}-****-****-****-{parts[5]}";
    }
}
