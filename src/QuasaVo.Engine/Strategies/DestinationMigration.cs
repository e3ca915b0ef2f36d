using System.IO;
using Microsoft.Extensions.Logging;

namespace QuasaVo.Engine.Strategies;

/// <summary>
/// Migrates backup data from the old per-source-basename folder layout to the new flat layout
/// where every source's contents land directly in the destination root.
///
/// Old layout example:  dest\Source1\Foo.txt
/// New layout example:  dest\Foo.txt
///
/// Migration is idempotent: if the same file (same size and last-write time) already exists at
/// the flat path the prefixed copy is deleted; a differing one stays under the prefix (no data
/// loss). If the prefixed directory ends up empty after the move it is removed so the new flat
/// tree is clean. A folder named like a source that a source also holds as a subfolder is
/// genuine backup data and is left alone.
///
/// Both methods are cheap no-ops when no old-prefix directories exist.
/// </summary>
internal static class DestinationMigration
{
    // ------------------------------------------------------------------ full backup

    /// <summary>
    /// Migrates the current (non-snapshot) destination layout.
    /// For every source folder, if a subdirectory named after its base-name exists directly
    /// under <paramref name="destinationRoot"/>, its contents are moved one level up and
    /// the now-empty prefix directory is deleted.
    /// </summary>
    internal static void MigrateIfNeeded(
        IReadOnlyList<string> sourceFolders,
        string destinationRoot,
        ILogger logger)
    {
        foreach (var sourcePath in sourceFolders)
        {
            // Old layouts were named by the source folder's last path segment; a root such as C:\
            // has none and is skipped.
            var prefix = GetLeafName(sourcePath);
            if (string.IsNullOrEmpty(prefix))
                continue;

            // Never treat _snapshots as an old prefix.
            if (prefix.Equals(IncrementalBackupStrategy.SnapshotFolderName, StringComparison.OrdinalIgnoreCase))
                continue;

            var prefixedDir = Path.Combine(destinationRoot, prefix);
            if (!Directory.Exists(prefixedDir) || IsBackedUpFolder(sourceFolders, prefix))
                continue;

            logger.LogInformation(
                "Migration: found old prefix layout '{OldDir}' - moving contents to destination root",
                prefixedDir);

            var moved = MoveDirectoryContents(prefixedDir, destinationRoot, logger);

            // Remove the now-empty prefix directory.
            try
            {
                // Files that failed to move keep the prefix folder in place so nothing is lost;
                // only empty subfolders are left when it is removed.
                if (!Directory.EnumerateFiles(prefixedDir, "*", SearchOption.AllDirectories).Any())
                    Directory.Delete(prefixedDir, recursive: true);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex,
                    "Migration: could not remove old prefix directory '{Dir}'", prefixedDir);
            }

            logger.LogInformation(
                "Migration: moved {Count} file(s) from '{Prefix}\\' to destination root",
                moved, prefix);
        }
    }

    // ------------------------------------------------------------------ snapshot migration

    /// <summary>
    /// Migrates all existing snapshot folders from the prefixed layout to the flat layout.
    /// Each snapshot (e.g. _snapshots\2024-01-01 12-00-00) may contain old per-source
    /// prefix subdirectories; all are moved into the snapshot root.
    /// </summary>
    internal static void MigrateSnapshotsIfNeeded(
        IReadOnlyList<string> sourceFolders,
        string snapshotsRoot,
        ILogger logger)
    {
        if (!Directory.Exists(snapshotsRoot))
            return;

        var snapshotDirs = Directory.GetDirectories(snapshotsRoot);
        if (snapshotDirs.Length == 0)
            return;

        var migratedAny = false;

        // Each snapshot is flattened in place, so files from different snapshots never mix.
        foreach (var snapshotDir in snapshotDirs)
        {
            foreach (var sourcePath in sourceFolders)
            {
                var prefix = GetLeafName(sourcePath);
                if (string.IsNullOrEmpty(prefix))
                    continue;

                // Never treat _snapshots as an old prefix.
                if (prefix.Equals(IncrementalBackupStrategy.SnapshotFolderName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var prefixedDir = Path.Combine(snapshotDir, prefix);
                if (!Directory.Exists(prefixedDir) || IsBackedUpFolder(sourceFolders, prefix))
                    continue;

                var moved = MoveDirectoryContents(prefixedDir, snapshotDir, logger);

                try
                {
                    if (!Directory.EnumerateFiles(prefixedDir, "*", SearchOption.AllDirectories).Any())
                        Directory.Delete(prefixedDir, recursive: true);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex,
                        "Migration: could not remove old prefix directory '{Dir}'", prefixedDir);
                }

                if (moved > 0)
                    migratedAny = true;
            }
        }

        // The count is every snapshot folder, including ones that needed no move.
        if (migratedAny)
            logger.LogInformation(
                "Migration: snapshot prefix layout migrated to flat layout across {Count} snapshot(s)",
                snapshotDirs.Length);
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// Moves every file in <paramref name="sourceDir"/> into <paramref name="destRoot"/>,
    /// preserving relative sub-directory structure.
    /// If the same file already exists at the destination the source copy is deleted (already
    /// migrated); a differing one is left where it is.
    /// Returns the count of files actually moved (excludes deletions of already-migrated files).
    /// </summary>
    private static int MoveDirectoryContents(string sourceDir, string destRoot, ILogger logger)
    {
        var moved = 0;

        var files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories);

        foreach (var filePath in files)
        {
            var relative   = Path.GetRelativePath(sourceDir, filePath);
            var newPath    = Path.Combine(destRoot, relative);
            var newParent  = Path.GetDirectoryName(newPath)!;

            try
            {
                if (!Directory.Exists(newParent))
                    Directory.CreateDirectory(newParent);

                // When the same flat copy exists the prefixed copy is deleted, so reruns converge;
                // a differing flat file (another source's) leaves it under the prefix, so nothing
                // is overwritten or lost.
                if (!File.Exists(newPath))
                {
                    File.Move(filePath, newPath);
                    moved++;
                }
                else if (MirrorBackupStrategy.IsUpToDate(filePath, newPath))
                {
                    // Already exists in new location - delete the prefixed copy.
                    File.Delete(filePath);
                    logger.LogDebug(
                        "Migration: deleted duplicate prefixed file (flat copy already exists): {File}",
                        relative);
                }
            }
            catch (Exception ex)
            {
                // A failure on one file is logged and the rest continue; the file stays under the
                // prefix and is retried on the next run.
                logger.LogWarning(ex,
                    "Migration: could not move '{File}' to flat path '{New}'", filePath, newPath);
            }
        }

        return moved;
    }

    /// <summary>
    /// True when a source holds a subfolder named <paramref name="prefix"/>, whose backup lands in
    /// the folder of that name, or when a source is out of reach, so that cannot be told.
    /// </summary>
    private static bool IsBackedUpFolder(IReadOnlyList<string> sourceFolders, string prefix) =>
        sourceFolders.Any(s => !Directory.Exists(s) || Directory.Exists(Path.Combine(s, prefix)));

    private static string GetLeafName(string folderPath) =>
        Path.GetFileName(folderPath.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
}
