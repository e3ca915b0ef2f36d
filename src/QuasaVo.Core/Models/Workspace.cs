namespace QuasaVo.Core.Models;

/// <summary>
/// A named backup job that maps one or more source folders to a NAS destination.
/// </summary>
public sealed class Workspace
{
    /// <summary>Unique identifier assigned on creation.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>User supplied display name for this workspace.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Category that controls which NAS folder structure is used.</summary>
    public WorkspaceProfile Profile { get; set; } = WorkspaceProfile.General;

    /// <summary>Local folders that are scanned and backed up.</summary>
    public List<string> SourceFolders { get; set; } = new();

    /// <summary>Destination path on the NAS where versioned backup folders are written.</summary>
    public string NasDestinationPath { get; set; } = string.Empty;

    /// <summary>When true the file watcher monitors source folders and triggers a backup on change.</summary>
    public bool TriggerOnFileChanges { get; set; } = true;

    /// <summary>Quiet period in seconds after the last file change before a backup is triggered.</summary>
    public int DebounceSeconds { get; set; } = 30;

    /// <summary>Version and age retention rules applied to the NAS destination after each run.</summary>
    public RetentionPolicy RetentionPolicy { get; set; } = RetentionPolicy.Default;

    /// <summary>Schedule that triggers this workspace's backup.</summary>
    public BackupSchedule Schedule { get; set; } = new();

    /// <summary>
    /// How the NAS destination is updated on each run.
    /// Mirror overwrites the destination in place. Incremental writes a fresh dated subfolder.
    /// </summary>
    public BackupMethod BackupMethod { get; set; }

    /// <summary>When false the workspace is excluded from scheduled and file watcher triggered runs.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Folder, extension, and filename patterns that are always skipped during backup runs.
    /// </summary>
    public List<ExclusionRule> ExclusionRules { get; set; } = new();

    /// <summary>Include patterns checked against every scanned file before queuing it.</summary>
    public List<InclusionRule> InclusionRules { get; set; } = new();

    /// <summary>UTC timestamp when this workspace was created.</summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>UTC timestamp of the most recent backup attempt (success or failure), or null if it has never run. Used by the schedule calculator's "overdue" rule.</summary>
    public DateTimeOffset? LastBackupAt { get; set; }

    /// <summary>True once the user has soft deleted this workspace. Soft deleted workspaces stay on disk
    /// for recovery but are skipped by every scheduler trigger and hidden from the default workspace list.</summary>
    public bool IsDeleted { get; set; }

    /// <summary>When soft deletion completed. Null while the workspace is still active.</summary>
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>True only for the workspace surfaced on the dashboard summary card.</summary>
    public bool IsDesignated { get; set; }

    /// <summary>
    /// Use Volume Shadow Copy when reading source files so in-use locked files (Word, Excel, PDF, etc.)
    /// are copied as a consistent snapshot instead of being skipped. Requires running as admin.
    /// </summary>
    public bool UseVss { get; set; }

    /// <summary>
    /// Mirror only. When false (default), destination paths that don't appear in the source are deleted so the NAS exactly matches the source folders.
    /// When true, destination only extras are left untouched. Ignored for Incremental which never deletes.
    /// </summary>
    public bool MirrorPreserveExtraAtDest { get; set; }
}
