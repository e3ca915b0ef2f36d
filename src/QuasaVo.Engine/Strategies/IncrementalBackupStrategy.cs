using System.Collections.Concurrent;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Extensions.Logging;

namespace QuasaVo.Engine.Strategies;

// Creates a new timestamped snapshot folder per run under _snapshots/.
// Only changed/new files are copied; unchanged files are skipped. Retention prunes old snapshots
// but keeps those holding the only copy of a file this run did not write.
public sealed class IncrementalBackupStrategy
{
    public const string SnapshotFolderName = "_snapshots";

    private readonly INasClient _nas;
    private readonly ILogger<IncrementalBackupStrategy> _logger;

    public IncrementalBackupStrategy(INasClient nas, ILogger<IncrementalBackupStrategy> logger)
    {
        _nas = nas;
        _logger = logger;
    }

    public async Task<IncrementalStats> ExecuteAsync(
        IReadOnlyList<string> sourceFolders,
        string destinationPath,
        RetentionPolicy retention,
        Func<BackupRunStatus, CancellationToken, Task> onStatusChange,
        Action<BackupProgress>? onProgress,
        CancellationToken ct,
        Func<CancellationToken, Task>? checkPause = null,
        ExclusionFilter? exclusionFilter = null,
        InclusionFilter? inclusionFilter = null,
        IReadOnlyDictionary<string, FileStateCache>? fileStateCache = null,
        ConcurrentBag<FileStateCache>? cacheUpdates = null)
    {
        var stats = new IncrementalStats();
        // Snapshots live in a fixed subfolder of the destination. Both the snapshot lookup and
        // retention list only this folder.
        var snapshotsRoot = Path.Combine(destinationPath, SnapshotFolderName);

        // Migrate an older destination layout if needed.
        DestinationMigration.MigrateSnapshotsIfNeeded(sourceFolders, snapshotsRoot, _logger);

        // The existing snapshots, newest first (used to detect unchanged files).
        var previousSnapshots = await FindSnapshotsAsync(snapshotsRoot, ct);
        // Snapshots holding the newest copy of a file this run skipped or failed to copy; retention
        // keeps them.
        var holders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Scan all source files upfront so we know the full set before copying.
        var scannedExcluded = new List<(string Path, long Size)>();
        var sourceFiles = BuildSourceIndex(sourceFolders, onProgress, ct, exclusionFilter, inclusionFilter, scannedExcluded);
        stats.FilesExcluded = scannedExcluded.Count;
        // FilesExcluded keeps the full count, but only the first 1000 entries become details,
        // matching the Excluded cap in IncrementalStats.
        foreach (var (exclPath, exclSize) in scannedExcluded.Take(1000))
            stats.AddFileDetail(new BackupRunFileEntry(exclPath, "Excluded", 0));

        // With nothing to back up, the method returns before any snapshot folder is named or
        // retention runs.
        if (sourceFiles.Count == 0)
        {
            _logger.LogWarning("No source files found for incremental backup.");
            return stats;
        }

        // Name the new snapshot directory for this run.
        var snapshotName = DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss");
        var newSnapshotDir = Path.Combine(snapshotsRoot, snapshotName);

        var totalFiles = sourceFiles.Count;
        _logger.LogInformation("Copy phase starting - {Total} file(s) to check against previous snapshot", totalFiles);

        // Copy each changed file from source to the new snapshot.
        var processed = 0;
        // One progress report per tenth of the files, kept between 1 and 500. For example, 25
        // files give 25/10+1 = 3, and 100 000 files give 500.
        var heartbeatEvery = Math.Max(1, Math.Min(500, totalFiles / 10 + 1));
        long lastReportedBytes = 0;
        onProgress?.Invoke(new BackupProgress
        {
            Phase = "Copying",
            FilesTotal = totalFiles,
            FilesChecked = 0,
            WorkspaceId = Guid.Empty,
            WorkspaceName = string.Empty
        });

        try
        {
            foreach (var (relativePath, sourcePath) in sourceFiles)
            {
                // Cancellation and pause are checked before each file, so a file already being
                // copied finishes or fails inside the retry helper.
                ct.ThrowIfCancellationRequested();
                if (checkPause is not null) await checkPause(ct);
                processed++;

                // A snapshot holds only the files its run copied, so the newest snapshot holding
                // this file has its latest copy.
                var previousSnapshot = previousSnapshots.FirstOrDefault(d => File.Exists(Path.Combine(d, relativePath)));
                var previousFilePath = previousSnapshot is not null
                    ? Path.Combine(previousSnapshot, relativePath)
                    : null;

                // The file is compared with that copy. With no snapshot holding it, it is copied.
                if (IsUpToDate(sourcePath, previousFilePath))
                {
                    holders.Add(previousSnapshot!);
                    stats.FilesSkipped++;
                    stats.AddFileDetail(new BackupRunFileEntry(relativePath, "Skipped", 0));
                }
                else
                {
                    var destFilePath = Path.Combine(newSnapshotDir, relativePath);

                    await NasOperationRetry.CopyWithRetryAsync(_nas,
                        localPath: sourcePath,
                        nasPath: destFilePath,
                        relativePath: relativePath,
                        destinationPath: destinationPath,
                        onStatusChange: onStatusChange,
                        onSuccess: entry =>
                        {
                            stats.AddFileDetail(entry);
                            // Only entries whose operation is "Written" add to the written counts.
                            // Other outcomes are recorded as details only.
                            if (entry.Operation == "Written")
                            {
                                stats.FilesWritten++;
                                stats.BytesWritten += entry.SizeBytes;
                            }
                        },
                        onError: err =>
                        {
                            stats.Errors.Add(err);
                            if (previousSnapshot is not null) holders.Add(previousSnapshot);
                        },
                        logger: _logger, ct: ct);
                }

                // Progress is reported after every file that added bytes, and otherwise every
                // heartbeatEvery files, so long runs of unchanged files still show movement.
                var wroteMore = stats.BytesWritten > lastReportedBytes;
                if (wroteMore || processed % heartbeatEvery == 0)
                {
                    lastReportedBytes = stats.BytesWritten;
                    if (wroteMore)
                        _logger.LogInformation(
                            "Copying… {Processed}/{Total} checked - {Written} written, {Skipped} unchanged",
                            processed, totalFiles, stats.FilesWritten, stats.FilesSkipped);
                    onProgress?.Invoke(new BackupProgress
                    {
                        Phase = "Copying",
                        FilesTotal = totalFiles,
                        FilesChecked = processed,
                        FilesWritten = stats.FilesWritten,
                        FilesSkipped = stats.FilesSkipped,
                        BytesWritten = stats.BytesWritten,
                        WorkspaceId = Guid.Empty,
                        WorkspaceName = string.Empty
                    });
                }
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
                WorkspaceName = string.Empty
            });

            if (stats.FilesWritten == 0)
                _logger.LogInformation("Incremental: nothing changed since last snapshot.");
            else
                _logger.LogInformation(
                    "Copy phase complete - {Written} written ({Bytes}), {Skipped} unchanged, {Errors} error(s)",
                    stats.FilesWritten, FormatBytes(stats.BytesWritten), stats.FilesSkipped, stats.Errors.Count);
        }
        catch (OperationCanceledException)
        {
            // A cancellation during copying removes the new snapshot folder, then is rethrown so
            // the caller still sees the cancellation. Retention is not applied on that path.
            CleanupPartialSnapshot(newSnapshotDir);
            throw;
        }

        // Pruning starts once the new snapshot is complete, so a cancellation while pruning keeps it.
        await ApplyRetentionAsync(snapshotsRoot, retention, holders, ct);
        return stats;
    }

    private static string FormatBytes(long bytes)
    {
        // Uses binary units with one decimal. For example, 1536 bytes gives "1.5 KB" and 3 221 225
        // 472 gives "3.0 GB".
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / (1024d * 1024 * 1024):F1} GB";
        if (bytes >= 1024L * 1024)
            return $"{bytes / (1024d * 1024):F1} MB";
        if (bytes >= 1024L)
            return $"{bytes / 1024d:F1} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Errors are logged and swallowed so that a failed delete does not replace the cancellation
    /// being rethrown. A folder that was never created is a no-op.
    /// </summary>
    internal void CleanupPartialSnapshot(string snapshotDir)
    {
        if (!Directory.Exists(snapshotDir))
            return;
        try
        {
            Directory.Delete(snapshotDir, recursive: true);
            _logger.LogInformation("Incremental: deleted partial snapshot '{Dir}' after cancellation", snapshotDir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Incremental: could not clean up partial snapshot '{Dir}'", snapshotDir);
        }
    }

    /// <summary>
    /// Returns the snapshot folders newest first; empty when the snapshots root has no subfolders.
    /// </summary>
    private async Task<List<string>> FindSnapshotsAsync(string snapshotsRoot, CancellationToken ct)
    {
        var snapshots = await _nas.ListDirectoriesAsync(snapshotsRoot, ct);
        // Timestamp-based names sort lexicographically, newest first
        return snapshots
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
            .ToList();
    }

    // Scans all source folders and returns a map of relative path → local absolute path.
    private Dictionary<string, string> BuildSourceIndex(IReadOnlyList<string> sourceFolders, Action<BackupProgress>? onProgress, CancellationToken ct, ExclusionFilter? exclusionFilter = null, InclusionFilter? inclusionFilter = null, List<(string Path, long Size)>? excludedSink = null)
    {
        // Keys compare without regard to case, so paths that differ only in case collide, and the
        // later one replaces the earlier one.
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var totalFound = 0;
        var totalExcluded = 0;
        foreach (var folder in sourceFolders)
        {
            if (!Directory.Exists(folder))
            {
                _logger.LogWarning("Source folder not found, skipping: {Folder}", folder);
                continue;
            }
            // Separators are trimmed first so that a folder given with a trailing separator still
            // yields its last name for logging. For example, "C:\Data\" gives "Data".
            var baseName = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _logger.LogInformation("Scanning source folder: {Folder}", folder);
            var folderCount = 0;
            foreach (var file in SourceFileEnumerator.EnumerateFiles(folder, inclusionFilter, exclusionFilter, ct))
            {
                ct.ThrowIfCancellationRequested();
                // Skip macOS resource fork files written to exFAT/FAT32 volumes — they are
                // 0-byte Mac-specific metadata that will never be found on Windows.
                if (Path.GetFileName(file).StartsWith("._", StringComparison.Ordinal))
                {
                    _logger.LogDebug("Skipping macOS resource fork: {File}", file);
                    continue;
                }
                var relative = Path.GetRelativePath(folder, file);
                // Include-list first — whitelist gates everything else.
                if (inclusionFilter is not null && !inclusionFilter.IsEmpty && !inclusionFilter.IsIncluded(file, relative))
                    continue;
                if (exclusionFilter is not null && !exclusionFilter.IsEmpty && exclusionFilter.IsExcluded(file, relative))
                {
                    _logger.LogDebug("Excluded by rule: {File}", relative);
                    totalExcluded++;
                    if (excludedSink is not null)
                    {
                        long size = 0;
                        // Size is best effort and stays 0 if the file cannot be read.
                        try { size = new FileInfo(file).Length; }
                        catch { }
                        excludedSink.Add((relative, size));
                    }
                    continue;
                }
                if (index.ContainsKey(relative))
                    _logger.LogWarning(
                        "Source collision: '{Relative}' exists in multiple source folders (last-found in '{Folder}' wins) - consider using separate destinations",
                        relative, baseName);
                index[relative] = file;
                folderCount++;
                totalFound++;
                // Scanning progress is sent only on every 1000th indexed file. Skipped and
                // excluded files do not advance the count.
                if (totalFound % 1000 == 0)
                {
                    _logger.LogInformation("Scanning source files… {Total} found so far (currently in {Folder})", totalFound, baseName);
                    onProgress?.Invoke(new BackupProgress
                    {
                        Phase = "Scanning",
                        FilesFound = totalFound,
                        WorkspaceId = Guid.Empty,
                        WorkspaceName = string.Empty
                    });
                }
            }
            _logger.LogInformation("Scanned '{Folder}' - {Count} file(s) found", baseName, folderCount);
        }
        if (totalExcluded > 0)
            _logger.LogInformation("Source scan complete - {Total} file(s) total, {Excluded} excluded by rules", totalFound, totalExcluded);
        else
            _logger.LogInformation("Source scan complete - {Total} file(s) total", totalFound);
        return index;
    }

    private static bool IsUpToDate(string sourcePath, string? previousFilePath)
    {
        // No snapshot holding the file counts as changed (the caller found the copy already), and so
        // does a source gone since the scan (its copy then fails as that file's error). After that,
        // a size difference alone is enough to copy.
        if (previousFilePath is null || !File.Exists(sourcePath)) return false;
        var src = new FileInfo(sourcePath);
        var previous = new FileInfo(previousFilePath);
        if (src.Length != previous.Length) return false;
        // Within 2 seconds is considered unchanged (FAT32 timestamp resolution)
        return Math.Abs((src.LastWriteTimeUtc - previous.LastWriteTimeUtc).TotalSeconds) < 2;
    }

    private async Task ApplyRetentionAsync(
        string snapshotsRoot,
        RetentionPolicy retention,
        IReadOnlySet<string> holders,
        CancellationToken ct)
    {
        var allSnapshots = await _nas.ListDirectoriesAsync(snapshotsRoot, ct);
        // Sort newest-first by folder name (timestamp-based names sort lexicographically)
        var snapshots = allSnapshots
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
            .ToList();

        // A set, so a snapshot matched by both the count rule and the age rule is deleted only
        // once.
        var toDelete = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A MaxVersions of 0 or less disables the count rule. For example, with 7 snapshots and
        // MaxVersions 5, the two oldest are marked.
        if (retention.MaxVersions > 0 && snapshots.Count > retention.MaxVersions)
        {
            foreach (var d in snapshots.Skip(retention.MaxVersions))
                toDelete.Add(d);
        }

        if (retention.MaxAgeDays.HasValue)
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-retention.MaxAgeDays.Value);
            foreach (var dir in snapshots)
            {
                var name = Path.GetFileName(dir);
                // Folders whose names do not parse in this exact format are never pruned by age.
                // Names are read as UTC.
                if (DateTimeOffset.TryParseExact(name, "yyyyMMdd_HHmmss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var ts)
                    && ts < cutoff)
                    toDelete.Add(dir);
            }
        }

        // Always keep the newest snapshot regardless of policy, and those holding the only copy of
        // a file this run did not write.
        if (snapshots.Count > 0)
            toDelete.Remove(snapshots[0]);
        toDelete.ExceptWith(holders);

        foreach (var dir in toDelete)
        {
            // Cancellation is checked between deletions, so snapshots already deleted stay
            // deleted.
            ct.ThrowIfCancellationRequested();
            _logger.LogInformation("Pruning snapshot: {Dir}", Path.GetFileName(dir));
            await _nas.DeleteDirectoryAsync(dir, ct);
        }
    }
}

/// <summary>
/// Per-run counters and a capped list of per-file results. The counters are not limited by the
/// caps.
/// </summary>
public sealed class IncrementalStats
{
    private const int MaxNonSkippedDetails = 10_000;
    private const int MaxSkippedDetails = 1_000;
    private const int MaxExcludedDetails = 1_000;
    private int _nonSkippedCount;
    private int _skippedCount;
    private int _excludedCount;

    public long BytesWritten { get; set; }
    public int FilesWritten { get; set; }
    public int FilesSkipped { get; set; }
    public int FilesExcluded { get; set; }
    public List<string> Errors { get; } = [];

    private readonly List<BackupRunFileEntry> _fileDetails = [];
    public IReadOnlyList<BackupRunFileEntry> FileDetails => _fileDetails;

    public void AddFileDetail(BackupRunFileEntry entry)
    {
        // Each category has its own cap, so many skipped files cannot crowd out written or failed
        // entries. Entries past a cap are dropped silently.
        if (entry.Operation == "Skipped")
        {
            if (_skippedCount < MaxSkippedDetails)
            {
                _fileDetails.Add(entry);
                _skippedCount++;
            }
        }
        else if (entry.Operation == "Excluded")
        {
            if (_excludedCount < MaxExcludedDetails)
            {
                _fileDetails.Add(entry);
                _excludedCount++;
            }
        }
        else
        {
            // Every operation other than "Skipped" or "Excluded" shares the 10 000-entry cap.
            if (_nonSkippedCount < MaxNonSkippedDetails)
            {
                _fileDetails.Add(entry);
                _nonSkippedCount++;
            }
        }
    }
}
