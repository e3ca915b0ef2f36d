namespace QuasaVo.Core.Models;

/// <summary>
/// Specifies the type of exclusion rule to be applied during a backup operation.
/// </summary>
public enum ExclusionRuleType
{
    /// <summary>
    /// Excludes files based on their file extension.
    /// </summary>
    FileExtension,

    /// <summary>
    /// Excludes files based on their folder name.
    /// Applied at any level of depth in the directory hierarchy.
    /// </summary>
    FolderName,

    /// <summary>
    /// Excludes files matching a glob pattern (e.g., "*.tmp", "Thumbs.db", "~*").
    /// </summary>
    GlobPattern,

    /// <summary>
    /// Excludes files exceeding a specified size in bytes (e.g., 536870912 for 512 MB).
    /// </summary>
    MaxFileSizeBytes,

    /// <summary>
    /// Excludes all media files belonging to a category (e.g., "Video", "Audio", "Images",
    /// "Documents", "Archives"). Resolved at rule-load time to the matching set of extensions.
    /// </summary>
    MediaCategory,

    /// <summary>
    /// Excludes files whose last-modified timestamp is <em>more than N days</em> before
    /// the project start time. Parameter is the number of days (e.g., "365" for one year).
    /// </summary>
    FileOlderThanDays,

    /// <summary>
    /// Excludes files whose last-modified timestamp is <em>more than N days</em> after
    /// the project start time. Parameter is the number of days (e.g., "30" for one month).
    /// </summary>
    FileNewerThanDays,

    /// <summary>
    /// Leaves out backup history (snapshots) older than N days. Parameter is the number of days.
    /// </summary>
    BackupHistoryOlderThanDays,

    /// <summary>
    /// Leaves out backup history (snapshots) older than a given date and time.
    /// </summary>
    BackupHistoryOlderThanDateTime,

    /// <summary>
    /// Caps backup space by dropping stored data older than N days. Parameter is the number of days.
    /// </summary>
    TotalBackupSpaceOlderThanDays,

    /// <summary>
    /// Caps backup space by dropping stored data older than a given date and time.
    /// </summary>
    TotalBackupSpaceOlderThanDateTime,
}
