namespace QuasaVo.Core.Models;

/// <summary>
/// Specifies the method used for backing up data.
/// </summary>
public enum BackupMethod
{
    /// <summary>
    /// Copies all files from source to destination, overwriting existing files and deleting files
    /// in the destination that no longer exist in the source. A complete mirror of the source.
    /// </summary>
    Mirror,

    /// <summary>
    /// Copies only files that are new or have been modified since the last backup.
    /// Never deletes anything from the destination — acts as an additive log/catch-up backup.
    /// </summary>
    Incremental,
}
