/*
 * Shows a Windows tray icon whose tooltip tracks how many backup runs are in progress, and pops a
 * balloon when a run finishes. StartAsync starts a dedicated STA thread that runs a WinForms
 * message loop. On its first idle tick the loop captures its SynchronizationContext and signals
 * readiness. After that, the bus handlers send every icon change to that thread with Post,
 * whatever thread raised the event. Until the context is captured, or when the process is not
 * interactive, those Posts are skipped and only the run counter moves. StopAsync detaches the
 * handlers and asks the loop to exit, which hides and disposes the icon.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WinForms = System.Windows.Forms;

namespace QuasaVo.Dashboard.Services;

[SupportedOSPlatform("windows")]
public sealed class NotificationService : IHostedService
{
    private readonly IBackupEventBus _bus;
    private readonly IAppSettingsService _settings;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<NotificationService> _logger;
    private Thread? _staThread;
    private WinForms.NotifyIcon? _notifyIcon;
    /// <summary>
    /// Null until OnFirstIdle runs; every use goes through ?. so events raised before then post
    /// nothing.
    /// </summary>
    private SynchronizationContext? _staContext;
    /// <summary>
    /// Runs started but not yet completed; changed with Interlocked by the bus handlers and read on
    /// the STA thread.
    /// </summary>
    private int _activeRuns;
    /// <summary>
    /// Completed by OnFirstIdle, or at once on the non-interactive path, so that the wait in
    /// StartAsync can end.
    /// </summary>
    private readonly TaskCompletionSource _staReady = new();

    public NotificationService(IBackupEventBus bus, IAppSettingsService settings,
        IHostApplicationLifetime lifetime, ILogger<NotificationService> logger)
    {
        _bus = bus;
        _settings = settings;
        _lifetime = lifetime;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Without an interactive session no tray icon is created and _staContext stays null, so
        // the handlers attached here only keep the count.
        if (!Environment.UserInteractive)
        {
            _logger.LogDebug("NotificationService: running non-interactively - tray icon skipped");
            _staReady.TrySetResult();
            _bus.RunStarted += OnRunStarted;
            _bus.RunCompleted += OnRunCompleted;
            return;
        }

        _staThread = new Thread(StaMessageLoop) { IsBackground = true, Name = "TrayIconSTA" };
        // WinForms controls such as NotifyIcon and ContextMenuStrip need an STA thread, and the
        // apartment must be set before Start.
        _staThread.SetApartmentState(ApartmentState.STA);
        _staThread.Start();

        try
        {
            // Give up to 5 s for the STA thread to reach its message loop before returning.
            // Using WaitAsync(TimeSpan, CancellationToken) so we observe both the
            // 5-second timeout and the host's own cancellation token.
            await _staReady.Task.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On host cancellation the bus handlers are not attached, so no counting or
            // notifications happen.
            return;
        }
        catch (TimeoutException)
        {
            // A slow STA thread does not fail startup: the handlers are still attached, and the
            // icon updates once the loop has captured its context.
        }

        _bus.RunStarted += OnRunStarted;
        _bus.RunCompleted += OnRunCompleted;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _bus.RunStarted -= OnRunStarted;
        _bus.RunCompleted -= OnRunCompleted;
        // ExitThread has to run on the loop's own thread, hence Post. It ends Application.Run in
        // StaMessageLoop, which then hides and disposes the icon.
        _staContext?.Post(_ => WinForms.Application.ExitThread(), null);
        return Task.CompletedTask;
    }

    private void StaMessageLoop()
    {
        // SetHighDpiMode only takes effect before any window is created, so it runs first on this
        // thread.
        try { WinForms.Application.SetHighDpiMode(WinForms.HighDpiMode.SystemAware); }
        catch { /* already set by the runtime or another call */ }

        _notifyIcon = new WinForms.NotifyIcon { Visible = true, Text = "QuasaVo - Idle" };
        try
        {
            // ProcessPath can be null, and any failure while extracting the icon is swallowed,
            // leaving the tray entry without an image.
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
                _notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
        }
        catch { }

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Open Dashboard", null, (_, _) => OpenDashboard());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Exit QuasaVo", null, (_, _) => ExitApp());
        _notifyIcon.ContextMenuStrip = menu;

        _notifyIcon.DoubleClick += (_, _) => OpenDashboard();

        // Idle first fires once the loop is pumping; OnFirstIdle unsubscribes itself, so the
        // context is captured exactly once.
        WinForms.Application.Idle += OnFirstIdle;
        // Blocks this thread until ExitThread is posted from StopAsync.
        WinForms.Application.Run(new WinForms.ApplicationContext());

        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
    }

    private void OpenDashboard()
    {
        try { Process.Start(new ProcessStartInfo("http://localhost:5000") { UseShellExecute = true }); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to open dashboard in browser"); }
    }

    private void ExitApp()
    {
        // Starts host shutdown, which in turn calls StopAsync here and tears down the tray thread.
        _lifetime.StopApplication();
    }

    private void UpdateTooltipOnSta()
    {
        if (_notifyIcon is null) return;
        // Volatile.Read because the count is written with Interlocked on other threads.
        var count = Volatile.Read(ref _activeRuns);
        // A count of 1 shows "QuasaVo - 1 backup running". A count of 3 shows "QuasaVo - 3
        // backups running".
        _notifyIcon.Text = count != 0
            ? $"QuasaVo - {count} backup{(count == 1 ? "" : "s")} running"
            : "QuasaVo - Idle";
    }

    private void OnRunStarted(BackupRun _)
    {
        Interlocked.Increment(ref _activeRuns);
        _staContext?.Post(_ => UpdateTooltipOnSta(), null);
    }

    private void OnRunCompleted(BackupRun run)
    {
        var remaining = Interlocked.Decrement(ref _activeRuns);
        // Clamp in the unlikely event of a double-fire: if another concurrent decrement
        // slipped past zero, reset rather than leaving the count going negative.
        if (remaining < 0) Interlocked.Exchange(ref _activeRuns, 0);
        _staContext?.Post(_ => UpdateTooltipOnSta(), null);

        // The tooltip update is posted before this check, so the count stays current even when
        // notifications are Off.
        var level = _settings.Current.NotificationLevel;
        if (level == "Off") return;
        // FailuresOnly lets only Failed through, so Cancelled and Interrupted runs stay silent
        // too; any level other than the two checked shows every status.
        if (level == "FailuresOnly" && run.Status != BackupRunStatus.Failed) return;

        string title;
        string body;
        WinForms.ToolTipIcon tipIcon;
        var workspace = run.WorkspaceName ?? "Workspace";

        switch (run.Status)
        {
            case BackupRunStatus.Succeeded:
            {
                title = "Backup completed";
                tipIcon = WinForms.ToolTipIcon.Info;
                // Shows whole minutes and seconds, so a duration of 3725 seconds becomes " in
                // 62:05"; a null Duration drops the suffix.
                var durationPart = run.Duration is { } d ? $" in {(int)d.TotalMinutes}:{d.Seconds:D2}" : string.Empty;
                body = $"{workspace}: {run.FilesWritten} files{durationPart}";
                break;
            }
            case BackupRunStatus.Cancelled:
                title = "Backup cancelled";
                tipIcon = WinForms.ToolTipIcon.Warning;
                body = $"{workspace}: stopped by user.";
                break;
            case BackupRunStatus.Interrupted:
                title = "Backup interrupted";
                tipIcon = WinForms.ToolTipIcon.Warning;
                body = $"{workspace}: app was closed mid-backup. It will resume automatically on next start.";
                break;
            // Covers Failed and any status not listed above, all shown as failures.
            default:
                title = "Backup failed";
                tipIcon = WinForms.ToolTipIcon.Error;
                body = $"{workspace}: {run.ErrorMessage ?? "An error occurred."}";
                break;
        }

        _staContext?.Post(_ =>
        {
            try
            {
                // Balloon lasts 4000 ms; an exception is logged here instead of escaping into the
                // message loop.
                _notifyIcon?.ShowBalloonTip(4000, title, body, tipIcon);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to show balloon tip notification"); }
        }, null);
    }

    private void OnFirstIdle(object? s, EventArgs e)
    {
        WinForms.Application.Idle -= OnFirstIdle;
        // Application.Run has installed a WindowsFormsSynchronizationContext on this thread, which
        // is what later Posts target.
        _staContext = SynchronizationContext.Current;
        _staReady.TrySetResult();
    }
}
