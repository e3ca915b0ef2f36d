using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
namespace QuasaVo.Engine.Watching;
public sealed class FileWatcherManager : IFileWatcherManager, QuasaVo.Core.Abstractions.IBackupTrigger, IDisposable
{
    private readonly System.IServiceProvider _services;
    private readonly Microsoft.Extensions.Logging.ILogger<FileWatcherManager> _logger;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, WorkspaceWatcher> _watchers = new();
    // Tracks direct runs that are currently in flight so we can prevent spawning a second
    // concurrent run for the same workspace, and so Cancel, Pause and Resume reach one.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, (System.Threading.CancellationTokenSource Cts, QuasaVo.Engine.Repositories.PauseTokenSource Pause)> _directRunsInFlight = new();
    private bool _disposed;
    public FileWatcherManager(System.IServiceProvider services, Microsoft.Extensions.Logging.ILogger<FileWatcherManager> logger, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory)
    {
        _services = services;
        _logger = logger;
        _loggerFactory = loggerFactory;
    }
    public async System.Threading.Tasks.Task StartAllAsync(System.Threading.CancellationToken ct = default)
    {
        await using (var scope = _services.CreateAsyncScope())
        {
            var wsRepo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
            var runRepo = scope.ServiceProvider.GetRequiredService<IBackupRunRepository>();
            // Any run still marked Running at start-up must have been cut off by a shutdown, since
            // no watcher has been created yet. This has to happen before watchers start, or their
            // new runs would be mistaken for orphans.
            var orphaned = (await runRepo.GetRunningAsync(ct)).ToList();
            if (orphaned.Count > 0)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "StartAllAsync: found {Count} orphaned Running run(s) - marking Interrupted", new object[] { orphaned.Count });
                var bus = scope.ServiceProvider.GetRequiredService<IBackupEventBus>();
                var utcNow = System.DateTimeOffset.UtcNow;
                foreach (var run in orphaned)
                {
                    run.Status = BackupRunStatus.Interrupted;
                    run.CompletedAt = utcNow;
                    if (run.ErrorMessage == null) run.ErrorMessage = "The application was stopped while this backup was running.";
                    await runRepo.UpdateAsync(run, ct);
                    // The completion event is published after the record is saved, so subscribers
                    // read the Interrupted status.
                    bus.PublishRunCompleted(run);
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "StartAllAsync: workspace '{Name}' run {RunId} marked Interrupted ({Written} files / {Bytes} bytes checkpointed)", new object[] { run.WorkspaceName ?? run.WorkspaceId.ToString(), run.Id, run.FilesWritten, run.BytesWritten });
                }
            }
            var workspaces = await wsRepo.GetAllAsync(ct);
            foreach (var workspace in workspaces)
                if (workspace.IsEnabled)
                    StartWatcher(workspace);
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "File watchers started for {Count} workspace(s)", new object[] { _watchers.Count });
            // The set starts with workspaces whose orphaned runs were just marked Interrupted. For
            // those, GetLatestAsync is skipped because the answer is already known.
            var interruptedIds = new HashSet<System.Guid>(orphaned.Select(o => o.WorkspaceId));
            foreach (var workspace in workspaces)
            {
                if (!workspace.IsEnabled) continue;
                if (interruptedIds.Contains(workspace.Id)) continue;
                var latest = await runRepo.GetLatestAsync(workspace.Id, ct);
                // This also picks up runs that DrainAsync persisted as Interrupted during a clean
                // shutdown, not only orphans found above.
                if (latest != null && latest.Status == BackupRunStatus.Interrupted)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "StartAllAsync: workspace '{Name}' has an Interrupted last run - will re-trigger", new object[] { workspace.Name });
                    interruptedIds.Add(workspace.Id);
                }
            }
            foreach (var wsId in interruptedIds)
            {
                // Orphaned runs can belong to disabled or deleted workspaces. Those are not
                // re-triggered.
                var ws = workspaces.FirstOrDefault(w => w.Id == wsId && w.IsEnabled);
                if (ws != null)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "StartAllAsync: re-triggering workspace '{Name}' after Interrupted run", new object[] { ws.Name });
                    // Watchers are already started, so TriggerNowAsync goes through a watcher
                    // rather than the direct path.
                    await TriggerNowAsync(ws.Id);
                }
            }
        }
    }
    public void StopAll()
    {
        foreach (var w in _watchers.Values)
            w.Stop();
    }
    public async System.Threading.Tasks.Task DrainAsync(System.TimeSpan timeout)
    {
        // Snapshot watchers that are mid-run so we only wait for them, not completely idle ones.
        var watchers = _watchers.Values.Where(w => w.IsRunning).ToList();
        if (watchers.Count == 0)
            return;
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "DrainAsync: waiting for {Count} active backup run(s) to finish persisting state…", new object[] { watchers.Count });
        // Runs are cancelled first, so each one can persist its checkpoint rather than run to
        // completion before the timeout.
        foreach (var w in watchers)
            w.CancelCurrentRun();
        // Wait for all of them to finish their current run, bounded by the timeout.
        var completions = watchers.Select(w => w.WaitForCurrentRunAsync()).ToList();
        var allDone = System.Threading.Tasks.Task.WhenAll(completions);
        // The timeout only bounds how long this method waits. Runs still in progress are not
        // abandoned or awaited any further.
        if (await System.Threading.Tasks.Task.WhenAny(allDone, System.Threading.Tasks.Task.Delay(timeout)) == allDone)
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "DrainAsync: all active runs persisted cleanly.", Array.Empty<object>());
        else
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "DrainAsync: timed out after {Timeout} - some run state may not have been saved.", new object[] { timeout });
    }
    public void AddOrReplace(Workspace workspace)
    {
        // Replacing always disposes the old watcher first, so a changed workspace never has two
        // watchers. A disabled workspace simply ends up with none.
        Remove(workspace.Id);
        if (workspace.IsEnabled)
            StartWatcher(workspace);
    }
    public void Remove(System.Guid workspaceId)
    {
        if (_watchers.TryRemove(workspaceId, out var watcher))
        {
            watcher.Dispose();
        }
    }
    public bool HasActiveWatcher(System.Guid workspaceId)
        => _watchers.ContainsKey(workspaceId);
    public IReadOnlySet<System.Guid> GetQueuedWorkspaceIds()
        => (from w in _watchers.Values
where w.IsQueued
select w.WorkspaceId).ToHashSet();
    public async System.Threading.Tasks.Task PauseRunAsync(System.Guid workspaceId)
    {
        if (_watchers.TryGetValue(workspaceId, out var watcher))
        {
            await watcher.PauseAsync();
        }
        else if (_directRunsInFlight.TryGetValue(workspaceId, out var direct))
            await direct.Pause.PauseAsync();
    }
    public System.Threading.Tasks.Task ResumeRunAsync(System.Guid workspaceId)
    {
        if (_watchers.TryGetValue(workspaceId, out var watcher))
        {
            watcher.ResumeRun();
        }
        else if (_directRunsInFlight.TryGetValue(workspaceId, out var direct))
            direct.Pause.Resume();
        return System.Threading.Tasks.Task.CompletedTask;
    }
    public IReadOnlySet<System.Guid> GetPausedWorkspaceIds()
        => (from w in _watchers.Values
where w.IsPaused
select w.WorkspaceId).ToHashSet();
    public System.Threading.Tasks.Task TriggerNowAsync(System.Guid workspaceId)
    {
        if (_watchers.TryGetValue(workspaceId, out var watcher))
        {
            // The watcher's task is not awaited, for the same reason: triggering only hands the
            // work to the watcher.
            watcher.TriggerNowAsync();
            return System.Threading.Tasks.Task.CompletedTask;
        }
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "TriggerNow: no active watcher for workspace {Id} - running directly", new object[] { workspaceId });
        // This is fire-and-forget, so the returned task completes before the run even starts.
        // Callers cannot await the backup or see its errors; RunDirectAsync logs them itself.
        System.Threading.Tasks.Task.Run(() => RunDirectAsync(workspaceId));
        return System.Threading.Tasks.Task.CompletedTask;
    }
    public System.Threading.Tasks.Task NotifyWorkspaceChangedAsync(Workspace workspace)
    {
        AddOrReplace(workspace);
        return System.Threading.Tasks.Task.CompletedTask;
    }
    private async System.Threading.Tasks.Task RunDirectAsync(System.Guid workspaceId)
    {
        // Without this check, a run queued through Task.Run before Dispose could still start
        // afterwards; the same check is repeated inside the limiter wait loop.
        if (_disposed) return;
        // Guard against spawning a second concurrent run for the same workspace.
        using var cts = new System.Threading.CancellationTokenSource();
        using var pause = new QuasaVo.Engine.Repositories.PauseTokenSource();
        if (!_directRunsInFlight.TryAdd(workspaceId, (cts, pause)))
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, "RunDirect: a run for workspace {Id} is already in progress - skipping duplicate trigger", new object[] { workspaceId });
            return;
        }
        try
        {
            await using (var scope = _services.CreateAsyncScope())
            {
                var wsRepo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
                var workspace = await wsRepo.GetByIdAsync(workspaceId);
                if (workspace == null)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "RunDirect: workspace {Id} not found in database", new object[] { workspaceId });
                }
                else
                {
                    var limiter = _services.GetRequiredService<IGlobalRunLimiter>();
                    while (!limiter.TryAcquire())
                    {
                        if (_disposed) return;
                        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "RunDirect: global run limit reached for '{Name}' - retrying in 5 s", new object[] { workspace.Name });
                        await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(5L));
                    }
                    try
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_logger, "RunDirect: starting backup for '{Name}' ({Id})", new object[] { workspace.Name, workspaceId });
                        var engine = scope.ServiceProvider.GetRequiredService<IBackupEngine>();
                        // CancelRunAsync, PauseRunAsync and ResumeRunAsync reach a direct run
                        // through these sources; DrainAsync only reaches runs owned by a watcher.
                        await engine.RunAsync(workspace, cts.Token, pause.WaitIfPausedAsync);
                    }
                    catch (System.Exception ex)
                    {
                        Microsoft.Extensions.Logging.LoggerExtensions.LogError(_logger, ex, "RunDirect: backup failed for workspace '{Name}' ({Id})", new object[] { workspace.Name, workspaceId });
                    }
                    finally
                    {
                        // Release runs only after TryAcquire has succeeded, so each acquired slot
                        // is released exactly once, including when the engine throws.
                        limiter.Release();
                    }
                }
            }
        }
        finally
        {
            (System.Threading.CancellationTokenSource, QuasaVo.Engine.Repositories.PauseTokenSource) _;
            // This removal sits in the outer finally, so the in-flight mark is cleared on every
            // exit path: a missing workspace, an early return during disposal, or an engine
            // failure. Otherwise later triggers for this workspace would be skipped forever.
            _directRunsInFlight.TryRemove(workspaceId, out _);
        }
    }
    public async System.Threading.Tasks.Task CancelRunAsync(System.Guid workspaceId)
    {
        // Try the watcher's cancel (fast path when the current run is active).
        bool hasActiveRun = false;
        if (_watchers.TryGetValue(workspaceId, out var watcher))
        {
            // IsRunning is sampled before cancelling. If the run had finished or had not started
            // yet, the database record may still say Running, and the block below clears it.
            hasActiveRun = watcher.IsRunning;
            await watcher.CancelRunAsync();
        }
        else if (_directRunsInFlight.TryGetValue(workspaceId, out var direct))
        {
            // A direct run (a workspace with no watcher, such as a disabled one) ends Cancelled.
            hasActiveRun = true;
            direct.Cts.Cancel();
        }
        else
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "CancelRun: no active watcher for workspace {Id}", new object[] { workspaceId });
        }
        if (!hasActiveRun)
        {
            // No watcher, or the watcher is between runs - clear any stale Running record.
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, "CancelRun: no active run in watcher for workspace {Id} - force-clearing any stale Running record", new object[] { workspaceId });
            await using (var scope = _services.CreateAsyncScope())
            {
                var runRepo = scope.ServiceProvider.GetRequiredService<IBackupRunRepository>();
                var latest = await runRepo.GetLatestAsync(workspaceId);
                if (latest != null && latest.Status == BackupRunStatus.Running)
                {
                    // A stale record is marked Failed rather than Interrupted. StartAllAsync
                    // re-triggers only Interrupted runs, so a run the user stopped is not
                    // restarted on the next start.
                    latest.Status = BackupRunStatus.Failed;
                    var completedAt = latest.CompletedAt;
                    // An existing CompletedAt is kept; the current time is filled in only when
                    // none was recorded.
                    var val = completedAt ?? System.DateTimeOffset.UtcNow;
                    if (!completedAt.HasValue) latest.CompletedAt = val;
                    latest.ErrorMessage = "Run was stopped by the user.";
                    await runRepo.UpdateAsync(latest);
                    scope.ServiceProvider.GetRequiredService<IBackupEventBus>().PublishRunCompleted(latest);
                }
            }
        }
    }
    private void StartWatcher(Workspace workspace)
    {
        var logger = _loggerFactory.CreateLogger<WorkspaceWatcher>();
        var limiter = _services.GetRequiredService<IGlobalRunLimiter>();
        var watcher = new WorkspaceWatcher(workspace, _services, logger, limiter);
        // TryAdd can lose a race with a concurrent StartWatcher for the same id. The losing
        // watcher is disposed without ever being started.
        if (_watchers.TryAdd(workspace.Id, watcher))
        {
            watcher.Start();
        }
        else
        {
            watcher.Dispose();
        }
    }
    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set before the watchers are disposed, so RunDirectAsync stops retrying for a
        // limiter slot once disposal has begun.
        _disposed = true;
        foreach (var watcher in _watchers.Values)
            watcher.Dispose();
        _watchers.Clear();
    }
}
