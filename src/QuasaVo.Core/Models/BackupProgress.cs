namespace QuasaVo.Core.Models;

/// <summary>
/// A live progress snapshot of a running backup, published to the UI through the event bus.
/// </summary>
public sealed record BackupProgress
{
    /// <summary>The workspace being backed up.</summary>
    public Guid WorkspaceId { get; init; }

    /// <summary>Display name of the workspace.</summary>
    public string WorkspaceName { get; init; } = string.Empty;

    /// <summary>What the run is doing, for example "Scanning", "Copying" or "Queued".</summary>
    public string Phase { get; init; } = string.Empty;

    /// <summary>Files found to process; zero while scanning.</summary>
    public int FilesTotal { get; init; }

    /// <summary>Files processed so far.</summary>
    public int FilesChecked { get; init; }

    /// <summary>Files found so far while scanning.</summary>
    public int FilesFound { get; init; }

    /// <summary>Files copied so far.</summary>
    public int FilesWritten { get; init; }

    /// <summary>Unchanged files skipped so far.</summary>
    public int FilesSkipped { get; init; }

    /// <summary>Bytes copied so far.</summary>
    public long BytesWritten { get; init; }

    /// <summary>Share of <see cref="FilesTotal"/> processed, 0 to 100.</summary>
    public int PercentComplete => FilesTotal > 0 ? Math.Clamp(FilesChecked * 100 / FilesTotal, 0, 100) : 0;
}
