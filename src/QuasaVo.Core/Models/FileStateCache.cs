namespace QuasaVo.Core.Models;

/// <summary>
/// The size and write time a source file had when it was last backed up, used to skip unchanged files.
/// </summary>
public sealed class FileStateCache
{
    /// <summary>Row identifier.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The workspace the file belongs to.</summary>
    public Guid WorkspaceId { get; set; }

    /// <summary>Path relative to the source folder.</summary>
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>Source file size in bytes when last backed up.</summary>
    public long SourceSizeBytes { get; set; }

    /// <summary>Source file's last write time (UTC) when last backed up.</summary>
    public DateTime SourceLastWriteUtc { get; set; }

    /// <summary>When a run last saw the file.</summary>
    public DateTimeOffset LastSeenAt { get; set; }
}
