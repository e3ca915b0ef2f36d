namespace QuasaVo.Core.Models;

/// <summary>
/// What a run did with one file: "Written", "Skipped", "Excluded", "Deleted" or "Error".
/// </summary>
/// <param name="RelativePath">Path relative to the source folder.</param>
/// <param name="Operation">The operation applied to the file.</param>
/// <param name="SizeBytes">File size in bytes; zero where no data was written.</param>
/// <param name="ErrorMessage">Why the operation failed, for "Error" entries.</param>
public sealed record BackupRunFileEntry(
    string RelativePath,
    string Operation,
    long SizeBytes,
    string? ErrorMessage = null);
