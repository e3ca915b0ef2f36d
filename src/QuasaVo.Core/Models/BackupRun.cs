using System.Text.Json;

namespace QuasaVo.Core.Models;

/// <summary>
/// One backup pass of a workspace: its status, timing, counts and per-file details.
/// </summary>
public sealed class BackupRun
{
    /// <summary>Unique identifier assigned on creation.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The workspace this run backed up.</summary>
    public Guid WorkspaceId { get; set; }

    /// <summary>Workspace name at the time of the run, kept for history after a rename or delete.</summary>
    public string WorkspaceName { get; set; } = string.Empty;

    /// <summary>Current or final status.</summary>
    public BackupRunStatus Status { get; set; } = BackupRunStatus.Running;

    /// <summary>UTC time the run started.</summary>
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>UTC time the run ended; null while it runs.</summary>
    public DateTimeOffset? CompletedAt { get; set; }

    /// <summary>Elapsed time of a finished run; null while it runs.</summary>
    public TimeSpan? Duration => CompletedAt - StartedAt;

    /// <summary>Why the run failed or was interrupted, if it did.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Files copied to the destination.</summary>
    public int FilesWritten { get; set; }

    /// <summary>Files left alone because they were unchanged.</summary>
    public int FilesSkipped { get; set; }

    /// <summary>Files left out by an exclusion or inclusion rule.</summary>
    public int FilesExcluded { get; set; }

    /// <summary>Files removed from the destination (mirror only).</summary>
    public int FilesDeleted { get; set; }

    /// <summary>Bytes copied to the destination.</summary>
    public long BytesWritten { get; set; }

    /// <summary>The run's <see cref="BackupRunFileEntry"/> list as JSON; null for runs without file details.</summary>
    public string? FileDetailsJson { get; set; }

    /// <summary>The per-file details stored in <see cref="FileDetailsJson"/>; empty when there are none.</summary>
    public List<BackupRunFileEntry> GetFileDetails()
        => string.IsNullOrEmpty(FileDetailsJson)
            ? []
            : JsonSerializer.Deserialize<List<BackupRunFileEntry>>(FileDetailsJson) ?? [];

    /// <summary>Number of files whose operation ended in "Error".</summary>
    public int GetErrorCount() => GetFileDetails().Count(f => f.Operation == "Error");
}
