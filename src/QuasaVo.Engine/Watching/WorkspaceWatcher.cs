using System.IO;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace QuasaVo.Engine.Watching;

/// <summary>
/// Watches one workspace and runs its backups, with at most one run at a time per workspace plus
/// the global slot limit; triggers that arrive during a run collapse into one follow-up run.
/// </summary>
public sealed class WorkspaceWatcher : IDisposable
{
    private readonly Workspace               _workspace;
    private readonly List<FileSystemWatcher> _fsWatchers = [];
    private readonly IServiceProvider        _services;
    private readonly ILogger<WorkspaceWatcher> _logger;
    private readonly SemaphoreSlim           _runLock   = new(1, 1);
    private readonly object                  _timerLock = new();
    private readonly IGlobalRunLimiter       _globalLimiter;

    private Timer?                _debounceTimer;
    private CancellationTokenSource? _scheduleCts;
    private Task?                 _scheduleTask;
    private bool                  _disposed;
    private volatile bool         _pendingRun;
    private volatile CancellationTokenSource? _runCts;
    private Task _currentRunTask = Task.CompletedTask;
    private PauseTokenSource?     _pauseSource;
    private volatile bool         _isQueued;
    private volatile bool         _isPaused;

    public Guid WorkspaceId => _workspace.Id;
    public bool IsRunning   => _runCts is not null;
    public bool IsQueued    => _isQueued;
    public bool IsPaused    => _isPaused;

    public WorkspaceWatcher(
        Workspace workspace,
        IServiceProvider services,
        ILogger<WorkspaceWatcher> logger,
        IGlobalRunLimiter globalLimiter)
    {
        _workspace     = workspace;
        _services      = services;
        _logger        = logger;
        _globalLimiter = globalLimiter;
    }

    public void Start()
    {
        if (_workspace.TriggerOnFileChanges)
        {
            foreach (var folder in _workspace.SourceFolders)
            {
                if (!Directory.Exists(folder))
                {
                    _logger.LogWarning(
                        "Workspace '{Name}': source folder not found, skipping watch - {Folder}",
                        _workspace.Name, folder);
                    continue;
                }

                var fsw = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    EnableRaisingEvents   = false,
                    InternalBufferSize    = 65536,   // 64 KB
                    NotifyFilter          = NotifyFilters.FileName
                                          | NotifyFilters.DirectoryName
                                          | NotifyFilters.LastWrite,
                };

                fsw.Created += (_, _) => ScheduleDebounce();
                fsw.Changed += (_, _) => ScheduleDebounce();
                fsw.Deleted += (_, _) => ScheduleDebounce();
                fsw.Renamed += (_, _) => ScheduleDebounce();
                fsw.Error   += OnWatcherError;

                // Events are enabled only after the handlers are attached, so no early change is
                // missed.
                fsw.EnableRaisingEvents = true;
                _fsWatchers.Add(fsw);
            }

            _logger.LogInformation(
                "Watching '{Name}' - {Folders} folder(s), debounce {Seconds}s",
                _workspace.Name, _fsWatchers.Count, _workspace.DebounceSeconds);
        }
        else
        {
            _logger.LogInformation(
                "File-change trigger disabled for '{Name}'", _workspace.Name);
        }

        if (_workspace.Schedule.Frequency != ScheduleFrequency.None)
        {
            _scheduleCts  = new CancellationTokenSource();
            _scheduleTask = ScheduledBackupLoopAsync(_scheduleCts.Token);

            _logger.LogInformation(
                "Scheduled backup enabled for '{Name}' - {Frequency}",
                _workspace.Name, _workspace.Schedule.Frequency);
        }
    }

    public void Stop()
    {
        foreach (var fsw in _fsWatchers)
            fsw.EnableRaisingEvents = false;

        lock (_timerLock)
        {
            _debounceTimer?.Dispose();
            _debounceTimer = null;
        }

        _scheduleCts?.Cancel();
    }

    public Task TriggerNowAsync()
    {
        StartRun();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts a run and makes it the current one; a trigger that only notes a follow-up ends at
    /// once and leaves the running one current.
    /// </summary>
    private Task StartRun()
    {
        var run = RunBackupAsync();
        if (!run.IsCompleted) _currentRunTask = run;
        return run;
    }

    /// <summary>Cancels the active run's CancellationTokenSource directly.</summary>
    public void CancelCurrentRun() => _runCts?.Cancel();

    /// <summary>Awaits the task that was most recently assigned to _currentRunTask.</summary>
    public Task WaitForCurrentRunAsync() => _currentRunTask;

    public Task CancelRunAsync()
    {
        // A run waiting for a global slot has no token source yet; clearing its queued flag ends
        // the wait.
        _isQueued = false;
        _runCts?.Cancel();
        return Task.CompletedTask;
    }

    public async Task PauseAsync()
    {
        // Pausing is allowed only while a run exists, because the pause source lives only for the
        // length of one run.
        if (_pauseSource is null || !IsRunning || _isPaused)
            return;

        await _pauseSource.PauseAsync();
        _isPaused = true;
        _logger.LogInformation("Backup paused for workspace '{Name}'", _workspace.Name);
    }

    public void ResumeRun()
    {
        if (_pauseSource is null || !_isPaused)
            return;

        _isPaused = false;
        _pauseSource.Resume();
        _logger.LogInformation("Backup resumed for workspace '{Name}'", _workspace.Name);
    }

    private void ScheduleDebounce()
    {
        lock (_timerLock)
        {
            // Checked under the same lock Dispose uses, so no timer is created after disposal.
            if (_disposed) return;

            _debounceTimer?.Dispose();
            // One-shot timer, rebuilt on every event, so the backup starts only after
            // DebounceSeconds with no new events; for example 30 s of quiet after the last save.
            _debounceTimer = new Timer(
                _ => StartRun(),
                null,
                TimeSpan.FromSeconds(_workspace.DebounceSeconds),
                Timeout.InfiniteTimeSpan);
        }
    }

    private async Task RunBackupAsync()
    {
        if (!await _runLock.WaitAsync(0))
        {
            // A trigger that loses the non-blocking lock is not dropped; it becomes one pending
            // flag, so many triggers during a run yield a single follow-up.
            _pendingRun = true;   // capture trigger activity instead of dropping it
            _logger.LogDebug(
                "Backup already in progress for '{Name}' - pending run queued",
                _workspace.Name);
            // The run may have released the lock and checked the flag before it was set; then
            // this trigger takes the lock and runs itself.
            if (!await _runLock.WaitAsync(0))
                return;
        }

        // Cleared before running because this run will already see every change made up to now, so
        // an older flag must not cause an extra run.
        _pendingRun = false;      // consume: we are about to run, so clear any stale pending flag

        try
        {
            // Global limiter: if at capacity, mark queued and wait for a free slot.
            if (!_globalLimiter.TryAcquire())
            {
                _isQueued = true;
                _services.GetRequiredService<IBackupEventBus>()
                    .PublishWorkspaceQueued(_workspace.Id, _workspace.Name);
                _logger.LogInformation(
                    "Global run limit reached for '{Name}' - queued, waiting for a slot",
                    _workspace.Name);

                // Polls every 5 seconds rather than waiting on the limiter, and gives up on
                // dispose or on a cancel, which clears _isQueued; a queued run holds _runLock, so
                // new triggers set the pending flag instead of queuing again.
                while (!_globalLimiter.TryAcquire())
                {
                    if (_disposed || !_isQueued)
                    {
                        _isQueued = false;
                        return;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(5));
                }

                // A slot taken just after a dispose or cancel is given straight back.
                if (_disposed || !_isQueued)
                {
                    _globalLimiter.Release();
                    return;
                }

                _isQueued = false;
                _logger.LogInformation(
                    "Slot acquired for '{Name}' - starting backup", _workspace.Name);
            }

            // The run's own token sources are captured in locals so the finally block disposes
            // these ones even if the fields change meanwhile.
            var runCts      = new CancellationTokenSource();
            var pauseSource = new PauseTokenSource();
            _runCts       = runCts;
            _pauseSource  = pauseSource;

            try
            {
                await using var scope = _services.CreateAsyncScope();

                // Reloads the workspace so settings edited since the watcher started apply to this
                // run; if the repository returns null the startup copy is used.
                var freshWorkspace = await scope.ServiceProvider
                    .GetRequiredService<IWorkspaceRepository>()
                    .GetByIdAsync(_workspace.Id)
                    ?? _workspace;

                var engine = scope.ServiceProvider.GetRequiredService<IBackupEngine>();
                await engine.RunAsync(freshWorkspace, runCts.Token,
                    pauseSource.WaitIfPausedAsync);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation(
                    "Backup cancelled for workspace '{Name}'", _workspace.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Backup failed for workspace '{Name}'", _workspace.Name);
            }
            finally
            {
                // Fields are cleared before disposal so IsRunning turns false and Cancel or Pause
                // calls stop reaching the sources being disposed.
                _runCts = null;
                _pauseSource = null;
                _isPaused    = false;
                pauseSource.Dispose();
                runCts.Dispose();
                // Released only on paths where a slot was acquired; the queued-then-disposed or
                // cancelled path returns before reaching this block.
                _globalLimiter.Release();
            }
        }
        finally
        {
            // The lock is released before the pending check so the follow-up run can take it
            // straight away.
            _runLock.Release();

            // If a trigger arrived while we were running, start a follow-up run
            // so that file changes, schedule fires, and manual triggers are never silently lost.
            if (_pendingRun && !_disposed)
            {
                _logger.LogInformation(
                    "Pending trigger found for '{Name}' - starting follow-up run",
                    _workspace.Name);
                // The follow-up replaces _currentRunTask, so WaitForCurrentRunAsync callers from
                // before the swap keep waiting only on the earlier run.
                StartRun();
            }
        }
    }

    private async Task ScheduledBackupLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Fire times come from the workspace captured at startup, so schedule edits apply
                // only after the watcher is recreated; a null next time ends the loop.
                var next = _workspace.Schedule.GetNextFireTime(DateTimeOffset.UtcNow);
                if (next is null) break;

                var delay = next.Value - DateTimeOffset.UtcNow;
                if (delay > TimeSpan.Zero)
                {
                    _logger.LogInformation(
                        "Next scheduled backup for '{Name}' at {Next} (in {Delay})",
                        _workspace.Name, next.Value.ToLocalTime(), delay);
                    await Task.Delay(delay, ct);
                }

                if (ct.IsCancellationRequested) break;

                _logger.LogInformation(
                    "Scheduled backup firing for '{Name}'", _workspace.Name);
                // Awaited, so the next fire time is computed only after this run (or its pending
                // handoff) returns; it is the current run that WaitForCurrentRunAsync awaits.
                await StartRun();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnWatcherError(object sender, ErrorEventArgs e)
    {
        var ex = e.GetException();
        if (ex is InternalBufferOverflowException)
        {
            _logger.LogWarning(
                "FileSystemWatcher buffer overflow on workspace '{Name}' - " +
                "some change events were lost; scheduling a compensating backup run",
                _workspace.Name);
            // A lost batch of events means unknown changes, so a normal debounced run is scheduled
            // to cover them.
            ScheduleDebounce();
        }
        else
        {
            _logger.LogError(
                ex, "FileSystemWatcher error on workspace '{Name}'", _workspace.Name);
        }
    }

    public void Dispose()
    {
        lock (_timerLock)
        {
            if (_disposed) return;
            _disposed = true;
            _debounceTimer?.Dispose();
            _debounceTimer = null;
        }

        _scheduleCts?.Cancel();
        _scheduleCts?.Dispose();
        _scheduleCts = null;

        // Only signals the active run; it is not awaited, and the run's finally block still
        // executes after the watcher is disposed.
        _runCts?.Cancel();

        foreach (var fsw in _fsWatchers)
        {
            fsw.EnableRaisingEvents = false;
            fsw.Dispose();
        }
        _fsWatchers.Clear();
    }
}
