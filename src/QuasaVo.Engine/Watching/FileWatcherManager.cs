/*
 * Keeps one WorkspaceWatcher per enabled workspace in a concurrent map keyed by workspace id, and
 * runs backups directly through the backup engine for workspaces that have no watcher.
 * StartAllAsync is the startup path: it closes runs left Running as Interrupted, starts watchers,
 * and then re-triggers workspaces whose last run was interrupted. Pause, resume, cancel and
 * trigger look for a watcher first and fall back to a direct run recorded in a second map, which
 * also keeps a second direct run for the same workspace from starting. DrainAsync and StopAll
 * serve shutdown, and Dispose makes later direct runs return early and disposes every watcher.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
namespace QuasaVo.Engine.Watching;
public sealed class FileWatcherManager : IFileWatcherManager, IBackupTrigger, IDisposable
{
    private readonly IServiceProvider _services;
    private readonly ILogger<FileWatcherManager> _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Holds only enabled workspaces, added by StartWatcher; AddOrReplace and Remove swap or drop
    /// entries, disposing the old watcher.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, WorkspaceWatcher> _watchers = new();
    // Tracks direct runs that are currently in flight so we can prevent spawning a second
    // concurrent run for the same workspace, and so Cancel, Pause and Resume reach one.
    private readonly ConcurrentDictionary<Guid, (CancellationTokenSource Cts, PauseTokenSource Pause)> _directRunsInFlight = new();
    /// <summary>
    /// Set once by Dispose and read by RunDirectAsync without a lock, so a direct run already past
    /// its checks carries on.
    /// </summary>
    private bool _disposed;
    public FileWatcherManager(IServiceProvider services, ILogger<FileWatcherManager> logger, ILoggerFactory loggerFactory)
    {
        _services = services;
        _logger = logger;
        _loggerFactory = loggerFactory;
    }
    public async Task StartAllAsync(CancellationToken ct = default)
    {
        await using (var scope = _services.CreateAsyncScope())
        {
            var wsRepo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
            var runRepo = scope.ServiceProvider.GetRequiredService<IBackupRunRepository>();
            // Any run still recorded as Running at this point is treated as orphaned and closed as
            // Interrupted, keeping an error message it already had.
            var orphaned = (await runRepo.GetRunningAsync(ct)).ToList();
            if (orphaned.Count > 0)
            {
                _logger.LogWarning("StartAllAsync: found {Count} orphaned Running run(s) - marking Interrupted", orphaned.Count);
                var bus = scope.ServiceProvider.GetRequiredService<IBackupEventBus>();
                var utcNow = DateTimeOffset.UtcNow;
                foreach (var run in orphaned)
                {
                    run.Status = BackupRunStatus.Interrupted;
                    run.CompletedAt = utcNow;
                    if (run.ErrorMessage == null) run.ErrorMessage = "The application was stopped while this backup was running.";
                    await runRepo.UpdateAsync(run, ct);
                    // Publishing the completion lets listeners on the event bus see the run's
                    // final Interrupted status.
                    bus.PublishRunCompleted(run);
                    _logger.LogWarning("StartAllAsync: workspace '{Name}' run {RunId} marked Interrupted ({Written} files / {Bytes} bytes checkpointed)", run.WorkspaceName ?? run.WorkspaceId.ToString(), run.Id, run.FilesWritten, run.BytesWritten);
                }
            }
            var workspaces = await wsRepo.GetAllAsync(ct);
            foreach (var workspace in workspaces)
                if (workspace.IsEnabled)
                    StartWatcher(workspace);
            _logger.LogInformation("File watchers started for {Count} workspace(s)", _watchers.Count);
            // The set starts with workspaces that had orphaned runs, which skip the GetLatestAsync
            // lookup; for example, if A had an orphaned run, B's latest run was already
            // Interrupted and C's latest completed, the set ends as {A, B}.
            var interruptedIds = new HashSet<Guid>(orphaned.Select(o => o.WorkspaceId));
            foreach (var workspace in workspaces)
            {
                if (!workspace.IsEnabled) continue;
                if (interruptedIds.Contains(workspace.Id)) continue;
                var latest = await runRepo.GetLatestAsync(workspace.Id, ct);
                if (latest != null && latest.Status == BackupRunStatus.Interrupted)
                {
                    _logger.LogInformation("StartAllAsync: workspace '{Name}' has an Interrupted last run - will re-trigger", workspace.Name);
                    interruptedIds.Add(workspace.Id);
                }
            }
            foreach (var wsId in interruptedIds)
            {
                // Orphaned runs can belong to disabled or missing workspaces, so only workspaces
                // that are enabled are re-triggered; their watchers were started just above, so
                // TriggerNowAsync goes through the watcher.
                var ws = workspaces.FirstOrDefault(w => w.Id == wsId && w.IsEnabled);
                if (ws != null)
                {
                    _logger.LogInformation("StartAllAsync: re-triggering workspace '{Name}' after Interrupted run", ws.Name);
                    await TriggerNowAsync(ws.Id);
                }
            }
        }
    }
    /// <summary>
    /// Watchers are stopped but stay in the map, so HasActiveWatcher still reports them.
    /// </summary>
    public void StopAll()
    {
        foreach (var w in _watchers.Values)
            w.Stop();
    }
    public async Task DrainAsync(TimeSpan timeout)
    {
        // Snapshot watchers that are mid-run so we only wait for them, not completely idle ones.
        var watchers = _watchers.Values.Where(w => w.IsRunning).ToList();
        if (watchers.Count == 0)
            return;
        _logger.LogInformation("DrainAsync: waiting for {Count} active backup run(s) to finish persisting state…", watchers.Count);
        // Each mid-run watcher is cancelled first so its run can wind down and persist state; on
        // timeout the method returns without waiting for the remaining runs.
        foreach (var w in watchers)
            w.CancelCurrentRun();
        // Wait for all of them to finish their current run, bounded by the timeout.
        var completions = watchers.Select(w => w.WaitForCurrentRunAsync()).ToList();
        var allDone = Task.WhenAll(completions);
        if (await Task.WhenAny(allDone, Task.Delay(timeout)) == allDone)
            _logger.LogInformation("DrainAsync: all active runs persisted cleanly.");
        else
            _logger.LogWarning("DrainAsync: timed out after {Timeout} - some run state may not have been saved.", timeout);
    }
    public void AddOrReplace(Workspace workspace)
    {
        // Removing first disposes any stale watcher, so a workspace that is now disabled ends with
        // none and later triggers take the direct path.
        Remove(workspace.Id);
        if (workspace.IsEnabled)
            StartWatcher(workspace);
    }
    public void Remove(Guid workspaceId)
    {
        if (_watchers.TryRemove(workspaceId, out var watcher))
        {
            watcher.Dispose();
        }
    }
    public bool HasActiveWatcher(Guid workspaceId)
        => _watchers.ContainsKey(workspaceId);
    /// <summary>
    /// Returns a snapshot; watchers may change queued state right after it is taken.
    /// </summary>
    public IReadOnlySet<Guid> GetQueuedWorkspaceIds()
        => (from w in _watchers.Values
            where w.IsQueued
            select w.WorkspaceId).ToHashSet();
    /// <summary>
    /// A watcher takes precedence over a direct run; with neither present the call does nothing.
    /// </summary>
    public async Task PauseRunAsync(Guid workspaceId)
    {
        if (_watchers.TryGetValue(workspaceId, out var watcher))
        {
            await watcher.PauseAsync();
        }
        else if (_directRunsInFlight.TryGetValue(workspaceId, out var direct))
            await direct.Pause.PauseAsync();
    }
    public Task ResumeRunAsync(Guid workspaceId)
    {
        if (_watchers.TryGetValue(workspaceId, out var watcher))
        {
            watcher.ResumeRun();
        }
        else if (_directRunsInFlight.TryGetValue(workspaceId, out var direct))
            direct.Pause.Resume();
        return Task.CompletedTask;
    }
    public IReadOnlySet<Guid> GetPausedWorkspaceIds()
        => (from w in _watchers.Values
            where w.IsPaused
            select w.WorkspaceId).ToHashSet();
    /// <summary>
    /// Neither the watcher trigger nor the Task.Run is awaited, so the returned task completes
    /// before the backup starts and gives no result.
    /// </summary>
    public Task TriggerNowAsync(Guid workspaceId)
    {
        if (_watchers.TryGetValue(workspaceId, out var watcher))
        {
            watcher.TriggerNowAsync();
            return Task.CompletedTask;
        }
        _logger.LogInformation("TriggerNow: no active watcher for workspace {Id} - running directly", workspaceId);
        Task.Run(() => RunDirectAsync(workspaceId));
        return Task.CompletedTask;
    }
    public Task NotifyWorkspaceChangedAsync(Workspace workspace)
    {
        AddOrReplace(workspace);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Claims the in-flight slot for the workspace, loads the workspace in a fresh scope, waits for
    /// a global run slot, and runs the engine with this run's cancellation and pause sources.
    /// </summary>
    private async Task RunDirectAsync(Guid workspaceId)
    {
        if (_disposed) return;
        // Guard against spawning a second concurrent run for the same workspace.
        using var cts = new CancellationTokenSource();
        using var pause = new PauseTokenSource();
        // TryAdd is atomic, so of two concurrent triggers for one workspace only one proceeds and
        // the other returns.
        if (!_directRunsInFlight.TryAdd(workspaceId, (cts, pause)))
        {
            _logger.LogDebug("RunDirect: a run for workspace {Id} is already in progress - skipping duplicate trigger", workspaceId);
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
                    _logger.LogWarning("RunDirect: workspace {Id} not found in database", workspaceId);
                }
                else
                {
                    var limiter = _services.GetRequiredService<IGlobalRunLimiter>();
                    // Polls the limiter every 5 seconds, returning if the manager is disposed;
                    // that return still passes through the outer finally, so the in-flight entry
                    // is removed.
                    while (!limiter.TryAcquire())
                    {
                        if (_disposed) return;
                        _logger.LogInformation("RunDirect: global run limit reached for '{Name}' - retrying in 5 s", workspace.Name);
                        await Task.Delay(TimeSpan.FromSeconds(5));
                    }
                    try
                    {
                        _logger.LogInformation("RunDirect: starting backup for '{Name}' ({Id})", workspace.Name, workspaceId);
                        var engine = scope.ServiceProvider.GetRequiredService<IBackupEngine>();
                        // CancelRunAsync, PauseRunAsync and ResumeRunAsync reach a direct run
                        // through these sources; DrainAsync only reaches runs owned by a watcher.
                        await engine.RunAsync(workspace, cts.Token, pause.WaitIfPausedAsync);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "RunDirect: backup failed for workspace '{Name}' ({Id})", workspace.Name, workspaceId);
                    }
                    finally
                    {
                        // Release sits in the inner finally, reached only after TryAcquire
                        // succeeded, so each acquired slot is released exactly once.
                        limiter.Release();
                    }
                }
            }
        }
        finally
        {
            // Removing the entry on every exit path lets a later trigger start a new direct run
            // for this workspace.
            _directRunsInFlight.TryRemove(workspaceId, out _);
        }
    }
    /// <summary>
    /// Cancels through a watcher or a direct run and, when no run was active, marks a leftover
    /// Running record in the repository as Failed.
    /// </summary>
    public async Task CancelRunAsync(Guid workspaceId)
    {
        // Try the watcher's cancel (fast path when the current run is active).
        bool hasActiveRun = false;
        if (_watchers.TryGetValue(workspaceId, out var watcher))
        {
            // IsRunning is read before cancelling, so an idle watcher leads to the repository
            // clean-up below.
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
            _logger.LogWarning("CancelRun: no active watcher for workspace {Id}", workspaceId);
        }
        // For example, an idle watcher whose workspace's latest record is still Running gets that
        // record set to Failed, with CompletedAt filled in if missing, and a completion event
        // published.
        if (!hasActiveRun)
        {
            // No watcher, or the watcher is between runs - clear any stale Running record.
            _logger.LogWarning("CancelRun: no active run in watcher for workspace {Id} - force-clearing any stale Running record", workspaceId);
            await using (var scope = _services.CreateAsyncScope())
            {
                var runRepo = scope.ServiceProvider.GetRequiredService<IBackupRunRepository>();
                var latest = await runRepo.GetLatestAsync(workspaceId);
                if (latest != null && latest.Status == BackupRunStatus.Running)
                {
                    latest.Status = BackupRunStatus.Failed;
                    if (!latest.CompletedAt.HasValue) latest.CompletedAt = DateTimeOffset.UtcNow;
                    latest.ErrorMessage = "Run was stopped by the user.";
                    await runRepo.UpdateAsync(latest);
                    scope.ServiceProvider.GetRequiredService<IBackupEventBus>().PublishRunCompleted(latest);
                }
            }
        }
    }
    private void StartWatcher(Workspace workspace)
    {
        // A new watcher is built on every call, even when one for the workspace may already exist.
        var logger = _loggerFactory.CreateLogger<WorkspaceWatcher>();
        var limiter = _services.GetRequiredService<IGlobalRunLimiter>();
        var watcher = new WorkspaceWatcher(workspace, _services, logger, limiter);
        // If an entry already exists, TryAdd fails and the new watcher is disposed without
        // starting, keeping the existing one.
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
        // Repeated calls return at once; watchers are disposed but direct runs already past their
        // checks are not cancelled or awaited.
        if (_disposed)
            return;
        _disposed = true;
        foreach (var watcher in _watchers.Values)
            watcher.Dispose();
        _watchers.Clear();
    }
}
