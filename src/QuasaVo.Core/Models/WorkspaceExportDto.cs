namespace QuasaVo.Core.Models;

/// <summary>
/// Serializable shape of a single exported workspace. Mirrors the public Workspace model but
/// uses string enum values so the JSON file stays readable and stable across code changes.
/// </summary>
public sealed class WorkspaceExportDto
{
    /// <summary>Friendly name shown in the workspace list.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Workspace profile in canonical string form. Defaults to "General".</summary>
    public string Profile { get; set; } = "General";

    /// <summary>Backup method in canonical string form. Defaults to "Mirror".</summary>
    public string BackupMethod { get; set; } = "Mirror";

    /// <summary>List of local source folder paths.</summary>
    public List<string> SourceFolders { get; set; } = new();

    /// <summary>NAS destination path.</summary>
    public string NasDestinationPath { get; set; } = string.Empty;

    /// <summary>Debounce delay before triggering a run after a file change, in seconds.</summary>
    public int DebounceSeconds { get; set; } = 30;

    /// <summary>Whether the file-watcher trigger is enabled.</summary>
    public bool TriggerOnFileChanges { get; set; } = true;

    /// <summary>Whether the workspace is enabled for scheduled runs.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Schedule frequency in canonical string form: "None", "Hourly", "Daily", or "Weekly".</summary>
    public string ScheduleFrequency { get; set; } = "None";

    /// <summary>Hourly mode only: every X hours.</summary>
    public int ScheduleEvery { get; set; } = 1;

    /// <summary>Daily and Weekly modes only: hour of day (0-23) for the daily/weekly run.</summary>
    public int ScheduleTimeOfDayHour { get; set; } = 2;

    /// <summary>Daily and Weekly modes only: minute of hour (0-59) for the daily/weekly run.</summary>
    public int ScheduleTimeOfDayMinute { get; set; }

    /// <summary>Weekly mode only: day of week in <see cref="System.DayOfWeek"/> int form (0=Sunday..6=Saturday).</summary>
    public int ScheduleDayOfWeek { get; set; } = 1;

    /// <summary>Retention policy max versions (0 = unlimited).</summary>
    public int RetentionMaxVersions { get; set; } = 10;

    /// <summary>Retention policy max age in days. Null = no age limit.</summary>
    public int? RetentionMaxAgeDays { get; set; } = 90;

    /// <summary>Exclusion rules to apply to the imported workspace.</summary>
    public List<ExclusionRuleExportDto> ExclusionRules { get; set; } = new();

    /// <summary>Whether the workspace uses VSS shadow copy snapshots (Windows only).</summary>
    public bool UseVss { get; set; }
}

/// <summary>Serializable shape of a single exclusion rule.</summary>
public sealed class ExclusionRuleExportDto
{
    /// <summary>Friendly label shown in the UI. Optional on import.</summary>
    public string? Label { get; set; }

    /// <summary>Rule type in canonical string form (e.g. "FolderName", "FileExtension", "GlobPattern").</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>Pattern or value (folder path, bare extension, or filename glob).</summary>
    public string Value { get; set; } = string.Empty;
}

/// <summary>Wrapper envelope written to disk for workspace export/import.</summary>
public sealed class WorkspacesExportPackage
{
    /// <summary>Schema version of the export package. Used to reject incompatible files on import.</summary>
    public string SchemaVersion { get; set; } = "1";

    /// <summary>Timestamp of the export for provenance.</summary>
    public DateTimeOffset ExportedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Exported workspace DTOs.</summary>
    public List<WorkspaceExportDto> Workspaces { get; set; } = new();
}
