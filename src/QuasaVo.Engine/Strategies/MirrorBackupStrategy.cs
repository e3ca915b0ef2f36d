using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Extensions.Logging;

namespace QuasaVo.Engine.Strategies;

public sealed class MirrorBackupStrategy
{
    private readonly INasClient _nas;
    private readonly ILogger<MirrorBackupStrategy> _logger;

    public MirrorBackupStrategy(INasClient nas, ILogger<MirrorBackupStrategy> logger)
    {
        _nas = nas;
        _logger = logger;
    }

    /// <param name="preserveExtraAtDest">
    /// When <c>true</c>, the orphan-delete pass is skipped entirely — destination files whose
    /// name doesn't correspond to a source-side relative path are LEFT IN PLACE rather than
    /// deleted. This is the QuasaVo analogue of rclone's
    /// <c>--backup-dir</c> / <c>--suffix-keep-extension</c>, collapsed into a boolean because
    /// QuasaVo's workspace model is one destination per workspace; the multi-destination
    /// disambiguation rclone exposes (where to put the files, what suffix to append) doesn't
    /// fit this product. The orphans stay at their original locations — the user can inspect
    /// them out-of-band (NAS console, FTP, etc.) and remove them manually when they're ready.
    /// Default <c>false</c> preserves the existing mirror semantics.
    /// </param>
    public async Task<MirrorStats> ExecuteAsync(
        IReadOnlyList<string> sourceFolders,
        string destinationPath,
        Func<BackupRunStatus, CancellationToken, Task> onStatusChange,
        Action<BackupProgress>? onProgress,
        CancellationToken ct,
        Func<CancellationToken, Task>? checkPause = null,
        ExclusionFilter? exclusionFilter = null,
        InclusionFilter? inclusionFilter = null,
        IReadOnlyDictionary<string, FileStateCache>? fileStateCache = null,
        System.Collections.Concurrent.ConcurrentBag<FileStateCache>? cacheUpdates = null,
        bool preserveExtraAtDest = false)
    {
        var stats = new MirrorStats();

        // One-time layout migration: older backups kept each source's files in a
        // `<source folder name>/` subfolder. Move those files (unmodified) up to the
        // destination root before the copy phase so the later comparison
        // sees them in their canonical location and skips re-copying.
        DestinationMigration.MigrateIfNeeded(sourceFolders, destinationPath, _logger);

        // ── Phase 1: scan sources, build map: relativePath → absolute source path ────
        // Last-writer-wins for duplicate relative paths across folders is intentional (documented
        // behaviour: users should avoid duplicate folder destinations, but we don't crash).
        var excludedEntries = new List<(string Path, long Size)>();
        var missingSources = new List<string>();
        var sourceIndex = BuildSourceIndex(
            sourceFolders, onProgress, ct, exclusionFilter, inclusionFilter,
            excludedSink: excludedEntries, missingSink: missingSources);

        // Mirror the entries into MirrorStats so the run log's File Details section
        // surfaces them as "Excluded" rows. We cap at 1000 to keep storage bounded on
        // workspaces with very permissive exclusion patterns; the `FilesExcluded` count
        // remains exact so the run-summary line is unaffected.
        stats.FilesExcluded = excludedEntries.Count;
        // Both the excluded list and MirrorStats hold the cap of 1000. Take just avoids building
        // detail entries that AddFileDetail would then throw away.
        foreach (var (path, _) in excludedEntries.Take(1000))
            stats.AddFileDetail(new BackupRunFileEntry(path, "Excluded", 0, null));

        int totalFiles = sourceIndex.Count;
        _logger.LogInformation(
            "Copy phase starting - {Total} file(s) to check against destination", totalFiles);

        // ── Phase 2: copy new/changed files only ──────────────────────────────────────
        int processed = 0;
        // Periodic progress hook so the UI bar moves during long-running copy passes.
        // Without this, the bar stays at 0 through the whole Copying phase and only
        // jumps to a final forced-100 emission per workspace, which looks like the
        // backup stalled. Cadence is tuned to update at least ~10× per pass while
        // not spamming the SSE channel for tiny workspaces.
        // The "Copying…" summary line is logged only when new bytes were written since
        // the last report; heartbeat ticks without new bytes just notify `onProgress`,
        // which drives the user-facing progress bar.
        int heartbeatEvery = Math.Max(1, Math.Min(500, totalFiles / 10 + 1));
        long lastReportedBytes = 0;
        // This first emission has no written or skipped counts yet. It tells the UI the total
        // before the first file is examined, including when the total is 0.
        onProgress?.Invoke(new BackupProgress
        {
            Phase = "Copying",
            FilesTotal = totalFiles,
            FilesChecked = 0,
            WorkspaceId = Guid.Empty,
            WorkspaceName = string.Empty,
        });

        foreach (var (relativePath, sourcePath) in sourceIndex)
        {
            ct.ThrowIfCancellationRequested();
            // The pause hook runs before the counter moves, so a file that is waiting on a pause
            // is not yet counted as checked in the progress emissions.
            if (checkPause is not null) await checkPause(ct);
            processed++;
            string destPath = Path.Combine(destinationPath, relativePath);

            // Fast-skip: if source file is unmodified since last run, skip without any NAS round-trip.
            bool sizeMatch = false;
            // The cache is keyed by relative path, so its lookup is case-insensitive only if the
            // caller built it that way. A hit skips the file without ever touching the
            // destination, which means a file deleted or altered on the destination alone is not
            // recopied while the source stays unchanged.
            if (fileStateCache is not null && fileStateCache.TryGetValue(relativePath, out var cached))
            {
                try
                {
                    var localInfo = new FileInfo(sourcePath);
                    if (localInfo.Exists && localInfo.Length == cached.SourceSizeBytes)
                    {
                        var timeDiff = localInfo.LastWriteTimeUtc - cached.SourceLastWriteUtc;
                        // This uses the same 2-second tolerance as IsUpToDate, so the cache path
                        // and the destination comparison agree on what counts as unchanged.
                        if (Math.Abs(timeDiff.TotalSeconds) < 2)
                        {
                            stats.FilesSkipped++;
                            stats.AddFileDetail(new BackupRunFileEntry(relativePath, "Skipped", 0, null));
                            sizeMatch = true;
                        }
                    }
                }
                catch { /* fall through to regular IsUpToDate check */ }
            }

            // When the cache hit succeeds, no cacheUpdates entry is added for this file. Only the
            // destination-comparison skip and the successful write re-seed it.
            if (!sizeMatch)
            {
                // Pre-flight skip check. If source and
                // destination agree on size AND mtime (2 s tolerance to cover
                // SMB / FAT32 / WebDAV coarse-timestamp behaviour), the file
                // is unchanged and we count it as Skipped WITHOUT opening a
                // stream. Saves a NAS round trip + one open-handle on each
                // side per file.
                if (IsUpToDate(sourcePath, destPath))
                {
                    stats.FilesSkipped++;
                    stats.AddFileDetail(new BackupRunFileEntry(relativePath, "Skipped", 0, null));
                    // Re-seed cache from disk so the history preserves the true transfer size.
                    // Accumulate even on skip so incremental run totals stay accurate.
                    if (cacheUpdates is not null)
                    {
                        try
                        {
                            var info = new FileInfo(sourcePath);
                            cacheUpdates.Add(new FileStateCache
                            {
                                RelativePath      = relativePath,
                                SourceSizeBytes   = info.Length,
                                SourceLastWriteUtc = info.LastWriteTimeUtc,
                            });
                        }
                        catch { /* ignore — fall through to a normal write next run */ }
                    }
                }
                else
                {
                    // Retry on transient errors + inter-step jitter.
                    await NasOperationRetry.CopyWithRetryAsync(
                        _nas, sourcePath, destPath, relativePath, destinationPath,
                        onStatusChange,
                        entry =>
                        {
                            stats.AddFileDetail(entry);
                            // Only "Written" entries add to the counts and re-seed the cache. Any
                            // other operation the retry helper reports is kept as a detail row and
                            // nothing more.
                            if (entry.Operation == "Written")
                            {
                                stats.FilesWritten++;
                                stats.BytesWritten += entry.SizeBytes;
                                // Seed cache with actual disk size so history always
                                // shows the true transfer total, even for big-file runs.
                                if (cacheUpdates is not null)
                                {
                                    try
                                    {
                                        // The source is re-read after the copy. If the file
                                        // changed while it was being copied, the cache records the
                                        // newer size and time, so the next run's fast-skip may
                                        // match a state that was never written.
                                        var writtenInfo = new FileInfo(sourcePath);
                                        cacheUpdates.Add(new FileStateCache
                                        {
                                            RelativePath      = relativePath,
                                            SourceSizeBytes   = writtenInfo.Length,
                                            SourceLastWriteUtc = writtenInfo.LastWriteTimeUtc,
                                        });
                                    }
                                    catch { /* ignore — cache will be rebuilt next run */ }
                                }
                            }
                        },
                        err => stats.Errors.Add(err),
                        _logger,
                        ct);
                }
            }

            // This compares against the bytes at the last emission, so any write at all forces a
            // log line and a progress update, whatever the heartbeat cadence.
            bool hasNewBytes = stats.BytesWritten > lastReportedBytes;
            if (hasNewBytes || (processed % heartbeatEvery) == 0)
            {
                lastReportedBytes = stats.BytesWritten;
                // Heartbeat ticks without new bytes log nothing; user-facing
                // progress comes from the `onProgress?.Invoke(...)` emission below regardless.
                if (hasNewBytes)
                {
                    _logger.LogInformation(
                        "Copying… {Processed}/{Total} checked - {Written} written, {Skipped} up-to-date",
                        processed, totalFiles, stats.FilesWritten, stats.FilesSkipped);
                }
                onProgress?.Invoke(new BackupProgress
                {
                    Phase = "Copying",
                    FilesTotal = totalFiles,
                    FilesChecked = processed,
                    FilesWritten = stats.FilesWritten,
                    FilesSkipped = stats.FilesSkipped,
                    BytesWritten = stats.BytesWritten,
                    WorkspaceId = Guid.Empty,
                    WorkspaceName = string.Empty,
                });
            }
        }

        // Final emission so the UI bar ends at 100% with the correct totals.
        onProgress?.Invoke(new BackupProgress
        {
            Phase = "Copying",
            FilesTotal = totalFiles,
            FilesChecked = processed,
            FilesWritten = stats.FilesWritten,
            FilesSkipped = stats.FilesSkipped,
            BytesWritten = stats.BytesWritten,
            WorkspaceId = Guid.Empty,
            WorkspaceName = string.Empty,
        });

        _logger.LogInformation(
            "Copy phase complete - {Written} written ({Bytes}), {Skipped} up-to-date, {Errors} error(s)",
            stats.FilesWritten, FormatBytes(stats.BytesWritten),
            stats.FilesSkipped, stats.Errors.Count);

        // ── Phase 3: delete destination files with no matching source ─────────────────
        // Skipped when the workspace opts into PreserveExtraAtDest — orphans are left
        // in place at the destination so the user (or a downstream tool) can inspect
        // them later. The destination is never touched again after this pass anyway,
        // so leaving them costs nothing once the run finishes. It is skipped too when a source
        // folder was missing during the scan, whose backed-up files would all look like orphans.
        if (!preserveExtraAtDest && missingSources.Count == 0)
        {
            // The listing is taken after the copy phase. Files just written therefore appear in
            // it, but they match the source index, so they are kept.
            var destFiles = await _nas.ListFilesAsync(destinationPath, ct);

            foreach (var destFile in destFiles)
            {
                ct.ThrowIfCancellationRequested();
                if (checkPause is not null) await checkPause(ct);
                // Destination paths are made relative to destinationPath and then looked up in the
                // case-insensitive source index. A destination file that differs from its source
                // only by letter case is therefore not treated as an orphan.
                var relativePath = Path.GetRelativePath(destinationPath, destFile);

                // Never delete the _snapshots folder.
                if (relativePath.StartsWith(IncrementalBackupStrategy.SnapshotFolderName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!sourceIndex.ContainsKey(relativePath))
                {
                    // Retry delete on transient errors.
                    bool deleted = await NasOperationRetry.DeleteWithRetryAsync(
                        _nas, destFile, relativePath, destinationPath,
                        onStatusChange,
                        entry =>
                        {
                            stats.AddFileDetail(entry);
                            if (entry.Operation == "Deleted") stats.FilesDeleted++;
                        },
                        err => stats.Errors.Add(err),
                        _logger,
                        ct);
                    if (deleted)
                        _logger.LogDebug("Deleted orphan {File}", relativePath);
                }
            }
        }
        else
        {
            _logger.LogDebug(
                "PreserveExtraAtDest is set or a source folder is missing - skipping orphan deletion at {Dest}",
                destinationPath);
        }

        return stats;
    }

    /// <summary>
    /// Scans all configured source folders and returns a dictionary mapping
    /// <c>relative-path → absolute-source-path</c> for every file found.
    /// </summary>
    /// <param name="excludedSink">
    /// Optional collector for the per-source-folder Recall audit —
    /// when supplied, every relative path the exclusion filter rejected lands here, with
    /// its size, so <see cref="ExecuteAsync"/> can record it as an "Excluded" file detail.
    /// </param>
    /// <param name="missingSink">Collects the non-blank source folders that were not found.</param>
    private Dictionary<string, string> BuildSourceIndex(
        IReadOnlyList<string> sourceFolders,
        Action<BackupProgress>? onProgress,
        CancellationToken ct,
        ExclusionFilter? exclusionFilter = null,
        InclusionFilter? inclusionFilter = null,
        List<(string Path, long Size)>? excludedSink = null,
        List<string>? missingSink = null)
    {
        // The index is case-insensitive, so "A.txt" and "a.txt" from different folders count as a
        // collision, and only one of them is copied.
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int scannedSoFar = 0;
        int excludedTotal = 0;

        foreach (var folder in sourceFolders)
        {
            if (!Directory.Exists(folder))
            {
                _logger.LogWarning("Source folder not found, skipping: {Folder}", folder);
                if (!string.IsNullOrWhiteSpace(folder)) missingSink?.Add(folder);
                continue;
            }

            // Use the folder name (not the full path) as the stable parent component.
            // This ensures that moving the drive letter or OS mount point leaves the
            // destination tree intact.
            string parentName = Path.GetFileName(folder.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            _logger.LogInformation("Scanning source folder: {Folder}", folder);
            int folderCount = 0;

            foreach (var file in SourceFileEnumerator.EnumerateFiles(folder, inclusionFilter, exclusionFilter, ct))
            {
                ct.ThrowIfCancellationRequested();

                // Sweep macOS Finder resource-fork sidecars (`._<basename>`) from the
                // backup set unconditionally — these are 4 KB AppleDouble shadow files
                // that macOS writes alongside regular files whenever they land on a
                // non-APFS volume (exFAT / FAT32 / NTFS / SMB mounts). NAS destinations
                // are almost always non-APFS, so the source tree carries an `._X` for
                // every `X` — backing those up just doubles the file count. They're
                // recreated transparently next time the file is touched on macOS, so
                // the user doesn't lose metadata (extended attributes, finder tags,
                // icon position) by skipping them.
                var fileBaseName = Path.GetFileName(file);
                // This is an ordinal, case-sensitive prefix test, and it runs before both filters.
                // Such files are therefore never counted as excluded and never reach excludedSink.
                if (fileBaseName.StartsWith("._", StringComparison.Ordinal))
                {
                    _logger.LogDebug("Skipping macOS resource fork: {File}", file);
                    continue;
                }

                // The relative path does not include the source folder's own name. Two source
                // folders that hold the same relative file therefore map to the same key and the
                // same destination path.
                var relativePath = Path.GetRelativePath(folder, file);

                // Apply inclusion filter first (if set): include-only backup.
                if (inclusionFilter is not null && !inclusionFilter.IsEmpty
                    && !inclusionFilter.IsIncluded(file, relativePath))
                    continue;

                // Apply exclusion filter second (takes precedence for files already included).
                if (exclusionFilter is not null && !exclusionFilter.IsEmpty
                    && exclusionFilter.IsExcluded(file, relativePath))
                {
                    _logger.LogDebug("Excluded by rule: {File}", relativePath);
                    excludedTotal++;
                    // Recall-parity audit: callers that supplied a
                    // sink collect every excluded relative path so the orchestrator
                    // can record each excluded file. The size is best-effort — a
                    // missing FileInfo just zeroes it.
                    if (excludedSink is not null)
                    {
                        long size = 0;
                        try { size = new FileInfo(file).Length; } catch { /* best effort */ }
                        excludedSink.Add((relativePath, size));
                    }
                    continue;
                }

                if (index.ContainsKey(relativePath))
                    _logger.LogWarning(
                        "Source collision: '{Relative}' exists in multiple source folders " +
                        "(last-found in '{Folder}' wins) - consider using separate destinations",
                        relativePath, parentName);

                // The later folder in sourceFolders order overwrites the earlier entry, so its
                // file is the one copied.
                index[relativePath] = file;
                folderCount++;
                scannedSoFar++;

                // Heartbeat every 1000 files so users with multi-hundred-thousand-file
                // source trees see the scan is progressing — without this log, the
                // scan phase can look silent for ten minute on big NAS-side or network
                // shares even though the engine is healthy.
                if (scannedSoFar % 1000 == 0)
                {
                    _logger.LogInformation(
                        "Scanning source files… {Total} found so far (currently in {Folder})",
                        scannedSoFar, parentName);
                    if (onProgress is not null)
                    {
                        onProgress(new BackupProgress
                        {
                            Phase         = "Scanning",
                            FilesFound    = scannedSoFar,
                            WorkspaceId   = Guid.Empty,
                            WorkspaceName = string.Empty,
                        });
                    }
                }
            }

            _logger.LogInformation(
                "Scanned '{Folder}' - {Count} file(s) found", parentName, folderCount);
        }

        if (excludedTotal > 0)
            _logger.LogInformation(
                "Source scan complete - {Total} file(s) total, {Excluded} excluded by rules",
                scannedSoFar, excludedTotal);
        else
            _logger.LogInformation(
                "Source scan complete - {Total} file(s) total", scannedSoFar);

        return index;
    }

    private static string FormatBytes(long bytes)
    {
        // These thresholds are binary, 1024-based. For example, 1,572,864 bytes is shown as "1.5
        // MB".
        if (bytes >= 1_073_741_824L)   return $"{bytes / 1_073_741_824.0:F1} GB";
        if (bytes >= 1_048_576L)       return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1_024L)           return $"{bytes / 1_024.0:F1} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Returns <c>true</c> when both the local source file and its remote counterpart
    /// have an identical byte size and a last-write timestamp within 2 seconds.
    /// The 2-second tolerance accommodates coarse timestamps on network drives.
    /// </summary>
    internal static bool IsUpToDate(string sourcePath, string destPath)
    {
        // A missing destination always means a copy, and so does a source gone since the scan (its
        // copy then fails as that file's error instead of the Length read below throwing).
        if (!System.IO.File.Exists(destPath) || !System.IO.File.Exists(sourcePath)) return false;

        var localInfo  = new FileInfo(sourcePath);
        var remoteInfo = new FileInfo(destPath);

        if (localInfo.Length != remoteInfo.Length) return false;

        var timeDiff = localInfo.LastWriteTimeUtc - remoteInfo.LastWriteTimeUtc;
        // The comparison uses the absolute difference, so a destination newer than the source by
        // less than 2 s also counts as up to date.
        return Math.Abs(timeDiff.TotalSeconds) < 2.0;
    }
}

public sealed class MirrorStats
{
    private const int MaxNonSkippedDetails = 10_000;
    private const int MaxSkippedDetails    = 1_000;
    private const int MaxExcludedDetails   = 1_000;
    private readonly List<BackupRunFileEntry> _fileDetails = new();
    private int _nonSkippedCount;
    private int _skippedCount;
    private int _excludedCount;

    public long BytesWritten { get; set; }
    public int FilesWritten  { get; set; }
    public int FilesSkipped  { get; set; }
    public int FilesExcluded { get; set; }
    public int FilesDeleted  { get; set; }
    public IReadOnlyList<BackupRunFileEntry> FileDetails { get => _fileDetails; }

    /// <summary>
    /// Each of the three categories has its own cap, so a flood of skipped rows cannot crowd out
    /// written or deleted rows. Entries past a cap are dropped silently, and the matching counters
    /// on this class stay exact.
    /// </summary>
    public void AddFileDetail(BackupRunFileEntry entry)
    {
        if (entry.Operation == "Skipped")
        {
            if (_skippedCount < MaxSkippedDetails) { _fileDetails.Add(entry); _skippedCount++; }
        }
        else if (entry.Operation == "Excluded")
        {
            if (_excludedCount < MaxExcludedDetails) { _fileDetails.Add(entry); _excludedCount++; }
        }
        else
        {
            // Every operation other than "Skipped" and "Excluded", including "Written" and
            // "Deleted", shares this cap of 10,000.
            if (_nonSkippedCount < MaxNonSkippedDetails) { _fileDetails.Add(entry); _nonSkippedCount++; }
        }
    }

    public List<string> Errors { get; } = [];
}
