/*
 * Runs one backup of a workspace from start to finish. It normalizes paths when a normalizer is
 * present, records a BackupRun, builds the inclusion and exclusion filters, loads the
 * change-detection cache and can take a VSS shadow copy. Under the interactive user's credentials
 * it then waits for the sources and destination to become reachable, and hands the copy to the
 * mirror or incremental strategy. Status callbacks and progress events keep updating the same run
 * record. A finally block stamps and saves the run, stores cache updates only on success, removes
 * any shadow copy and publishes completion.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
using QuasaVo.Core;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Engine.Strategies;

namespace QuasaVo.Engine;

/// <summary>
/// Keeps no per-run fields; all run state lives in locals of RunAsync, except the static
/// NasOperationRetry settings that each run overwrites.
/// </summary>
public sealed class BackupEngine : IBackupEngine
{
    private readonly MirrorBackupStrategy _mirror;
    private readonly IncrementalBackupStrategy _incremental;
    private readonly IBackupRunRepository _runRepo;
    private readonly IWorkspaceRepository _workspaceRepo;
    private readonly IBackupEventBus _eventBus;
    private readonly ILogger<BackupEngine> _logger;
    /// <summary>
    /// Consulted only after a cancellation, to tell an app shutdown (Interrupted) apart from a user
    /// cancel (Cancelled).
    /// </summary>
    private readonly IAppShutdownMonitor _shutdown;
    private readonly IFileCacheRepository _fileCache;
    private readonly IVssService _vss;
    private readonly IAppSettingsService _appSettings;
    /// <summary>
    /// When null, workspace paths are used exactly as stored and nothing is saved before the run.
    /// </summary>
    private readonly IWorkspacePathNormalizer? _pathNormalizer;

    public BackupEngine(
        MirrorBackupStrategy mirror,
        IncrementalBackupStrategy incremental,
        IBackupRunRepository runRepo,
        IWorkspaceRepository workspaceRepo,
        IBackupEventBus eventBus,
        IAppShutdownMonitor shutdown,
        IFileCacheRepository fileCache,
        IVssService vss,
        IAppSettingsService appSettings,
        ILogger<BackupEngine> logger,
        IWorkspacePathNormalizer? pathNormalizer = null)
    {
        _mirror = mirror;
        _incremental = incremental;
        _runRepo = runRepo;
        _workspaceRepo = workspaceRepo;
        _eventBus = eventBus;
        _shutdown = shutdown;
        _fileCache = fileCache;
        _vss = vss;
        _appSettings = appSettings;
        _pathNormalizer = pathNormalizer;
        _logger = logger;
    }

    /// <summary>
    /// Returns the run record for success, cancel or failure alike; exceptions from the strategies
    /// are caught and turned into a status, but failures in path normalization or in adding the run
    /// record propagate to the caller.
    /// </summary>
    public async Task<BackupRun> RunAsync(
        Workspace workspace,
        CancellationToken ct = default,
        Func<CancellationToken, Task>? checkPause = null)
    {
        _logger.LogInformation("Backup starting - workspace '{Name}' [{Method}]",
            workspace.Name, workspace.BackupMethod);

        // Normalize user-profile paths in the workspace before any file I/O.
        workspace = await NormalizeWorkspacePathsAsync(workspace, ct);

        // Created after normalization, so the run reflects the workspace as corrected; the later
        // UpdateAsync calls all update this same object.
        var run = new BackupRun
        {
            WorkspaceId   = workspace.Id,
            WorkspaceName = workspace.Name
        };
        // Saved before RunStarted is published, and every later status or count change updates
        // this stored record.
        await _runRepo.AddAsync(run, ct);
        _eventBus.PublishRunStarted(run);

        // A null filter is passed to the strategies when there are no rules; IsEmpty only decides
        // whether to log, because a non-empty rule list may still build an empty filter.
        var exclusionFilter = workspace.ExclusionRules.Count > 0 ? new ExclusionFilter(workspace.ExclusionRules) : null;
        if (exclusionFilter is not null && !exclusionFilter.IsEmpty)
            _logger.LogInformation("Exclusion rules active: {Count} rule(s) for workspace '{Name}'",
                workspace.ExclusionRules.Count, workspace.Name);

        var inclusionFilter = workspace.InclusionRules.Count > 0 ? new InclusionFilter(workspace.InclusionRules) : null;
        if (inclusionFilter is not null && !inclusionFilter.IsEmpty)
            _logger.LogInformation("Inclusion rules active: {Count} rule(s) for workspace '{Name}' - only matching files will be backed up",
                workspace.InclusionRules.Count, workspace.Name);

        // Load file state cache for change detection
        Dictionary<string, FileStateCache>? fileCacheMap = null;
        // A cache read failure is not fatal: the map stays null and the strategies run without
        // cached file state.
        try
        {
            fileCacheMap = await _fileCache.GetByWorkspaceAsync(workspace.Id, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not load file state cache for workspace '{Name}' - proceeding without", workspace.Name);
        }
        // A concurrent collection, so the strategies can add entries from several threads; it is
        // read only in the finally block, after the strategy has returned.
        var cacheUpdates = new ConcurrentBag<FileStateCache>();

        // VSS snapshot - create before backup, delete after
        VssShadowSet? vssShadow = null;
        // Defaults to the stored folders and is swapped for the shadow-copy paths only if a
        // snapshot was created; workspace.SourceFolders itself is never remapped.
        IReadOnlyList<string> effectiveSourceFolders = workspace.SourceFolders;
        if (workspace.UseVss && workspace.SourceFolders.Count > 0)
        {
            _logger.LogInformation("VSS enabled for workspace '{Name}' - attempting shadow copy…", workspace.Name);
            // A null result means no snapshot; the run then reads the live files and does not
            // fail.
            vssShadow = await _vss.TryCreateAsync(workspace.SourceFolders, ct);
            if (vssShadow is not null)
                effectiveSourceFolders = vssShadow.RemappedSourceFolders;
            else
                _logger.LogInformation("VSS not available for workspace '{Name}' - using direct file access", workspace.Name);
        }

        // The outer try/finally guarantees the record, cache, shadow-copy cleanup and completion
        // event, while the inner try turns every exception into a run status.
        try
        {
            try
            {
                // Run the core backup work on the impersonated user's thread so network
                // paths (UNC) that the service account cannot access are reachable via the
                // user's own Windows credentials.
                await UserSessionImpersonation.RunAsInteractiveUserAsync(async innerCt =>
                {
                    // Pre-flight: wait until all sources and the destination are accessible,
                    // retrying a configured number of times before failing the run.
                    var cfg = _appSettings.Current;
                // Blank entries are skipped only for the reachability check; the full list, blanks
                // included, still goes to the strategy.
                foreach (var src in effectiveSourceFolders.Where(p => !string.IsNullOrWhiteSpace(p)))
                {
                    // Sources are checked one after another; the first that runs out of retries
                    // throws IOException, which the general catch records as Failed with that
                    // message.
                    await EnsureReachableAtRunStartAsync(src, isDestination: false, cfg,
                        onStatusChange: async (status, token) =>
                        {
                            run.Status = status;
                            await _runRepo.UpdateAsync(run, token);
                        }, innerCt).ConfigureAwait(false);
                }

                // An empty destination skips both the check and CreateDirectory; the empty path is
                // still passed to the strategy.
                if (!string.IsNullOrWhiteSpace(workspace.NasDestinationPath))
                {
                    await EnsureReachableAtRunStartAsync(workspace.NasDestinationPath, isDestination: true, cfg,
                        onStatusChange: async (status, token) =>
                        {
                            run.Status = status;
                            await _runRepo.UpdateAsync(run, token);
                        }, innerCt).ConfigureAwait(false);
                }

                if (!string.IsNullOrWhiteSpace(workspace.NasDestinationPath))
                    Directory.CreateDirectory(workspace.NasDestinationPath);

                // Clamped so stored settings cannot go out of range; for example 5 becomes 10 and
                // 600 becomes 300 seconds, and a wait of 200 becomes 120 minutes.
                NasOperationRetry.RetryIntervalSeconds = Math.Clamp(cfg.NasRetryIntervalSeconds, 10, 300);
                NasOperationRetry.MaxWaitMinutes       = Math.Clamp(cfg.NasRetryMaxWaitMinutes,   0, 120);

                var progress = new Action<BackupProgress>(p =>
                {
                    // The with-expression stamps each event with this workspace's id and name
                    // without altering the strategy's own progress object.
                    _eventBus.PublishProgressUpdated(p with { WorkspaceId = workspace.Id, WorkspaceName = workspace.Name });
                    // Only copying-phase reports with at least one file written checkpoint counts;
                    // the save is not awaited and its errors are not observed here, and these
                    // counts are what the shutdown path logs.
                    if (p.Phase == "Copying" && p.FilesWritten > 0)
                    {
                        run.FilesWritten  = p.FilesWritten;
                        run.FilesSkipped  = p.FilesSkipped;
                        run.BytesWritten  = p.BytesWritten;
                        _ = _runRepo.UpdateAsync(run, CancellationToken.None);
                    }
                });

                switch (workspace.BackupMethod)
                {
                    case BackupMethod.Mirror:
                        // Mirror alone receives MirrorPreserveExtraAtDest and reports deleted
                        // files.
                        var m = await _mirror.ExecuteAsync(effectiveSourceFolders, workspace.NasDestinationPath,
                            async (status, token) =>
                            {
                                run.Status = status;
                                await _runRepo.UpdateAsync(run, token);
                            }, progress, innerCt, checkPause, exclusionFilter, inclusionFilter, fileCacheMap, cacheUpdates, workspace.MirrorPreserveExtraAtDest);
                        // The strategy's final totals overwrite any checkpointed counts from
                        // progress.
                        run.BytesWritten   = m.BytesWritten;
                        run.FilesWritten   = m.FilesWritten;
                        run.FilesSkipped   = m.FilesSkipped;
                        run.FilesExcluded  = m.FilesExcluded;
                        run.FilesDeleted   = m.FilesDeleted;
                        // Set to Succeeded even when some files failed; with 5 errors the message
                        // reads "5 file(s) could not be copied:" followed by the first three,
                        // joined with "; ".
                        run.Status         = BackupRunStatus.Succeeded;
                        if (m.Errors.Count > 0)
                            run.ErrorMessage = $"{m.Errors.Count} file(s) could not be copied: {string.Join("; ", m.Errors.Take(3))}";
                        if (m.FileDetails.Count > 0)
                            run.FileDetailsJson = JsonSerializer.Serialize(m.FileDetails);
                        break;

                    case BackupMethod.Incremental:
                        // Incremental receives the retention policy instead of the preserve flag.
                        var inc = await _incremental.ExecuteAsync(effectiveSourceFolders, workspace.NasDestinationPath,
                            workspace.RetentionPolicy,
                            async (status, token) =>
                            {
                                run.Status = status;
                                await _runRepo.UpdateAsync(run, token);
                            }, progress, innerCt, checkPause, exclusionFilter, inclusionFilter, fileCacheMap, cacheUpdates);
                        run.BytesWritten   = inc.BytesWritten;
                        run.FilesWritten   = inc.FilesWritten;
                        run.FilesSkipped   = inc.FilesSkipped;
                        run.FilesExcluded  = inc.FilesExcluded;
                        // Forced to 0 because the incremental result is not read for deletions.
                        run.FilesDeleted   = 0;
                        run.Status         = BackupRunStatus.Succeeded;
                        if (inc.Errors.Count > 0)
                            run.ErrorMessage = $"{inc.Errors.Count} file(s) could not be copied: {string.Join("; ", inc.Errors.Take(3))}";
                        if (inc.FileDetails.Count > 0)
                            run.FileDetailsJson = JsonSerializer.Serialize(inc.FileDetails);
                        break;

                    default:
                        // Thrown inside the try, so an unknown method ends as a Failed run rather
                        // than escaping.
                        throw new NotSupportedException($"Backup method '{workspace.BackupMethod}' is not yet implemented.");
                }
                }, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Distinguish app shutdown from user-cancel. Shutdown marks the run as
                // interrupted and keeps the counts checkpointed so far.
                if (_shutdown.IsShuttingDown)
                {
                    // ??= keeps any message already set, so an earlier error is not replaced by
                    // the shutdown text.
                    run.Status = BackupRunStatus.Interrupted;
                    run.ErrorMessage ??= "The application was stopped while this backup was running.";
                    _logger.LogWarning(
                        "Backup interrupted by app shutdown for workspace '{Name}' ({Written} files / {Bytes} bytes checkpointed)",
                        workspace.Name, run.FilesWritten, run.BytesWritten);
                }
                else
                {
                    // A user cancel leaves ErrorMessage as it was.
                    run.Status = BackupRunStatus.Cancelled;
                    _logger.LogWarning("Backup cancelled for workspace '{Name}'", workspace.Name);
                }
            }
            catch (Exception ex)
            {
                // Replaces any earlier message with the exception text.
                run.Status = BackupRunStatus.Failed;
                run.ErrorMessage = ex.Message;
                _logger.LogError(ex, "Backup failed for workspace '{Name}'", workspace.Name);
            }
        }
        finally
        {
            // Stamped and saved with CancellationToken.None, so the final state is stored even
            // after the run's token was cancelled.
            run.CompletedAt = DateTimeOffset.UtcNow;
            await _runRepo.UpdateAsync(run, CancellationToken.None);

            // Persist file-state cache updates collected during this run
            if (run.Status == BackupRunStatus.Succeeded && !cacheUpdates.IsEmpty)
            {
                try
                {
                    // Runs only on Succeeded, so a cancelled, interrupted or failed run leaves the
                    // stored cache unchanged.
                    await _fileCache.UpsertBatchAsync(workspace.Id, cacheUpdates, CancellationToken.None);
                    // The paths gathered in this run are passed as the live set, compared
                    // case-insensitively, so "A\b.txt" and "a\B.txt" count as one key.
                    var liveKeys = cacheUpdates.Select(c => c.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    await _fileCache.DeleteStaleAsync(workspace.Id, liveKeys, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // A cache write failure is logged only and the run keeps its Succeeded status.
                    _logger.LogWarning(ex, "Could not persist file state cache for workspace '{Name}'", workspace.Name);
                }
            }

            // Always delete the shadow copy, even on cancel or failure.
            if (vssShadow is not null)
                await _vss.DeleteAsync(vssShadow.ShadowIds, CancellationToken.None);

            // LastBackupAt and the success counter advance only on success; the counter is
            // incremented on the current settings object and then saved.
            if (run.Status == BackupRunStatus.Succeeded)
            {
                workspace.LastBackupAt = run.CompletedAt;
                await _workspaceRepo.UpdateAsync(workspace, CancellationToken.None);
                var cfg = _appSettings.Current;
                cfg.SuccessfulBackupCount++;
                await _appSettings.SaveAsync(cfg);
            }

            // Published last, after the run, cache, snapshot and workspace updates are done.
            _eventBus.PublishRunCompleted(run);
        }

        // Duration may be null, in which case the log shows an empty value.
        _logger.LogInformation("Backup complete - workspace '{Name}': {Status} | {Written} written, {Skipped} skipped, {Deleted} deleted | {Duration}",
            workspace.Name, run.Status, run.FilesWritten, run.FilesSkipped, run.FilesDeleted,
            run.Duration?.ToString(@"hh\:mm\:ss"));

        return run;
    }

    /// <summary>
    /// Runs the destination and every source folder through the path normalizer and
    /// saves the workspace when any path changed.
    /// </summary>
    private async Task<Workspace> NormalizeWorkspacePathsAsync(Workspace workspace, CancellationToken ct)
    {
        // With no normalizer the same instance is returned untouched and nothing is saved.
        if (_pathNormalizer is null) return workspace;

        bool changed = false;

        // Destination first (so we log it near the top).
        var normalizedDst = await _pathNormalizer.NormalizeAsync(workspace.NasDestinationPath, ct)
                                                 .ConfigureAwait(false);
        // Ordinal comparison, so a case-only change counts as a change and is saved.
        if (!string.Equals(normalizedDst, workspace.NasDestinationPath, StringComparison.Ordinal))
        {
            _logger.LogInformation("Normalized destination path for '{Name}': {Old} → {New}",
                workspace.Name, workspace.NasDestinationPath, normalizedDst);
            workspace.NasDestinationPath = normalizedDst;
            changed = true;
        }

        for (int i = 0; i < workspace.SourceFolders.Count; i++)
        {
            var src = workspace.SourceFolders[i];
            var normalized = await _pathNormalizer.NormalizeAsync(src, ct).ConfigureAwait(false);
            if (!string.Equals(normalized, src, StringComparison.Ordinal))
            {
                _logger.LogInformation("Normalized source path for '{Name}': {Old} → {New}",
                    workspace.Name, src, normalized);
                // Edits the workspace in place; the returned object is the same instance that was
                // passed in.
                workspace.SourceFolders[i] = normalized;
                changed = true;
            }
        }

        // Persist the corrected paths so we don't keep re-discovering them every run.
        if (changed)
            await _workspaceRepo.UpdateAsync(workspace, ct).ConfigureAwait(false);

        return workspace;
    }

    /// <summary>
    /// Waits until the path is reachable, sleeping <see cref="AppSettings.NetworkStartRetryDelaySec"/>
    /// between attempts and retrying up to <see cref="AppSettings.NetworkStartRetryCount"/> times
    /// before throwing. Reports a waiting-for-network status on each wait.
    /// </summary>
    private async Task EnsureReachableAtRunStartAsync(
        string path,
        bool isDestination,
        AppSettings cfg,
        Func<BackupRunStatus, CancellationToken, Task> onStatusChange,
        CancellationToken ct)
    {
        // The path is checked up to NetworkStartRetryCount + 1 times with that many waits; with a
        // count of 3, attempts 1 to 4 are made and the throw follows the fourth failure, while a
        // count of 0 gives one check and no wait.
        int attempt = 1;
        while (true)
        {
            // Checked on every loop and honoured by the delay, so a cancel stops the wait at once
            // with OperationCanceledException.
            ct.ThrowIfCancellationRequested();

            // Each probe is limited to 5 seconds, and the destination uses its own probe.
            bool reachable = isDestination
                ? await NetworkPathHelper.IsDestinationReachableForBackupStartAsync(
                    path, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false)
                : await NetworkPathHelper.IsReachableForBackupStartAsync(
                    path, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);

            if (reachable) return;

            if (attempt > cfg.NetworkStartRetryCount)
            {
                var msg = isDestination
                    ? $"Backup destination not accessible after {cfg.NetworkStartRetryCount} " +
                      $"attempt(s): '{path}'. Check the path and that the drive or network share is available."
                    : $"Source folder not accessible after {cfg.NetworkStartRetryCount} " +
                      $"attempt(s): '{path}'. Check that the folder exists and the drive is connected.";
                _logger.LogError("{Msg}", msg);
                // RunAsync catches this IOException as a general failure and stores its message on
                // the run.
                throw new IOException(msg);
            }

            _logger.LogWarning(
                isDestination
                    ? "Destination not reachable at run start: {Path} - retrying ({Attempt}/{Max}) in {Sec}s"
                    : "Source not reachable at run start: {Path} - retrying ({Attempt}/{Max}) in {Sec}s",
                path, attempt, cfg.NetworkStartRetryCount, cfg.NetworkStartRetryDelaySec);

            // Status is set to WaitingForDestination before each sleep and is not set back here; the
            // strategy callbacks move it on once copying starts.
            await onStatusChange(BackupRunStatus.WaitingForDestination, ct);
            // The delay comes straight from settings with no clamp; a value of 0 retries
            // immediately.
            await Task.Delay(TimeSpan.FromSeconds(cfg.NetworkStartRetryDelaySec), ct);
            attempt++;
        }
    }
}
