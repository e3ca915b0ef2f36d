/*
 * Loads a workspace and up to 100 of its backup runs, then lets the user expand one run at a time,
 * filter its file entries by operation and text, and preview one backed-up file. Expanding or
 * collapsing a run clears both the filter and the preview, so each run opens unfiltered. A preview
 * first finds the stored copy on the backup destination, either directly for mirror workspaces or
 * through a timestamped snapshot folder. It then shows an image link, the file's text, or a reason
 * the file cannot be shown.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Helpers;
using QuasaVo.Engine.Strategies;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using IOPath = System.IO.Path;

namespace QuasaVo.Dashboard.Components.Pages.Workspaces;

public partial class History : ComponentBase
{
    [Inject] private IWorkspaceRepository WorkspaceRepo { get; set; } = default!;
    [Inject] private IBackupRunRepository RunRepo { get; set; } = default!;
    [Inject] private INasClient NasClient { get; set; } = default!;
    [Inject] private ILicenceService Licence { get; set; } = default!;
    [Inject] private IStringLocalizer<History> L { get; set; } = default!;

    [Parameter] public Guid Id { get; set; }

    private Workspace? _workspace;
    private List<BackupRun> _runs = new();
    private string? _loadError;
    private bool _loading = true;
    private Guid? _expandedRunId;
    private string _filterText = string.Empty;
    private string _filterOperation = "All";

    private void ClearFilter()
    {
        _filterText = string.Empty;
        _filterOperation = "All";
    }

    /// <summary>
    /// An unknown Id leaves _runs empty and _loadError null. Any exception stores only its message.
    /// The finally block clears _loading on every path.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            _workspace = await WorkspaceRepo.GetByIdAsync(Id);
            if (_workspace is not null)
            {
                // Runs are capped at 100 here, and the page shows only the first 30 below the Personal
                // tier.
                _runs = (await RunRepo.GetByWorkspaceAsync(Id, limit: 100)).ToList();
            }
        }
        catch (Exception ex)
        {
            _loadError = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Clicking the expanded run collapses it, and clicking another run switches to that run. The
    /// preview and filter belong to the previous run, so they are reset either way.
    /// </summary>
    private void ToggleExpand(Guid runId)
    {
        _expandedRunId = _expandedRunId == runId ? null : runId;
        ClearHistoryPreview();
        _filterText = string.Empty;
        _filterOperation = "All";
    }

    // ── File preview ──────────────────────────────────────────────────────────

    private string? _historyPreviewRelPath;
    private bool _historyPreviewLoading;
    private string? _historyPreviewImageUrl;
    private string? _historyPreviewText;
    private string? _historyPreviewMessage;

    private void ClearHistoryPreview()
    {
        _historyPreviewRelPath = null;
        _historyPreviewImageUrl = null;
        _historyPreviewText = null;
        _historyPreviewMessage = null;
    }

    private async Task SelectHistoryFile(BackupRun run, BackupRunFileEntry entry)
    {
        // Selecting the file already being previewed closes its preview instead of reloading it.
        if (_historyPreviewRelPath == entry.RelativePath) { ClearHistoryPreview(); return; }
        ClearHistoryPreview();
        _historyPreviewRelPath = entry.RelativePath;
        _historyPreviewLoading = true;
        // StateHasChanged renders the loading state before the awaited path lookup and file read.
        StateHasChanged();
        try
        {
            if (entry.Operation == "Deleted")
            {
                _historyPreviewMessage = "This file was deleted and cannot be previewed.";
                return;
            }

            if (entry.Operation == "Skipped")
            {
                _historyPreviewMessage = "This file was already up to date - it was verified but not copied in this run.";
                return;
            }

            if (entry.Operation == "Excluded")
            {
                _historyPreviewMessage = "This file was skipped because it matched an exclusion rule.";
                return;
            }

            // Resolve actual file path - snapshot workspaces have a date subfolder
            string? historyPath = await ResolveHistoryFilePathAsync(run, entry.RelativePath);
            // A mirror path is returned without an existence check, so the missing-file case for
            // both backup methods is handled here.
            if (historyPath is null || !File.Exists(historyPath))
            {
                _historyPreviewMessage = "File not found - the snapshot may have been pruned or the backup drive is offline.";
                return;
            }

            var fi = new FileInfo(historyPath);
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, so a 6,000,000-byte file shows "File
            // too large to preview (5.7 MB)".
            if (fi.Length > 5 * 1024 * 1024)
            {
                _historyPreviewMessage = $"File too large to preview ({FormatBytes(fi.Length)}).";
                return;
            }

            var ext = IOPath.GetExtension(historyPath).ToLowerInvariant();
            if (IsPreviewableImage(ext))
            {
                // Images are not read here. The escaped absolute path is handed to the preview
                // endpoint for the browser to request.
                _historyPreviewImageUrl = $"/api/file-preview?path={Uri.EscapeDataString(historyPath)}";
                return;
            }

            if (IsTextFile(ext))
            {
                _historyPreviewText = await File.ReadAllTextAsync(historyPath);
                return;
            }

            // For ".pdf" the message names "PDF". A file with no extension gets an empty ext and
            // the message reads "this files".
            var typeName = ext.Length > 1 ? ext[1..].ToUpperInvariant() : "this";
            _historyPreviewMessage = $"Preview not available for {typeName} files.";
        }
        finally { _historyPreviewLoading = false; }
    }

    /// <summary>
    /// Returns null when the workspace is missing, the snapshot root cannot be listed, or no folder
    /// falls in the run's time window. The caller treats all three cases as "File not found".
    /// </summary>
    private async Task<string?> ResolveHistoryFilePathAsync(BackupRun run, string relativePath)
    {
        if (_workspace is null) return null;

        if (_workspace.BackupMethod == BackupMethod.Mirror)
            return IOPath.Combine(_workspace.NasDestinationPath, relativePath);

        // Snapshot: find the yyyyMMdd_HHmmss subfolder matching this run's time, then append relativePath
        var snapsRoot = IOPath.Combine(_workspace.NasDestinationPath, IncrementalBackupStrategy.SnapshotFolderName);
        List<string> folders;
        try
        {
            var all = await NasClient.ListDirectoriesAsync(snapsRoot);
            // All listed paths share one parent, so an ordinal sort on the full path orders the
            // yyyyMMdd_HHmmss names chronologically.
            folders = all.OrderBy(f => f, StringComparer.Ordinal).ToList();
        }
        catch { return null; }

        // Folder names keep whole seconds, so the start is cut to its second.
        var runStart = run.StartedAt.AddTicks(-(run.StartedAt.Ticks % TimeSpan.TicksPerSecond));
        // For a run that started at 10:15:42.750 and completed at 10:20:00, the window is 10:15:42
        // to 10:22:00. A run with no completion time gets one hour plus two minutes after its
        // start.
        var runEnd = (run.CompletedAt ?? run.StartedAt.AddHours(1)).AddMinutes(2);

        foreach (var folder in folders)
        {
            // Names that do not parse in the exact format are skipped rather than failing the
            // lookup.
            var name = IOPath.GetFileName(folder);
            // Folder names are read as UTC, and the oldest folder inside the window wins.
            if (DateTimeOffset.TryParseExact(name, "yyyyMMdd_HHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var folderDate) &&
                folderDate >= runStart && folderDate <= runEnd)
                return IOPath.Combine(folder, relativePath);
        }

        return null;
    }

    private static bool IsPreviewableImage(string ext) => ext is
        ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or ".tif" or ".tiff" or ".svg";

    private static bool IsTextFile(string ext) => ext is
        ".txt" or ".log" or ".csv" or ".cfg" or ".xml" or ".json" or ".yml" or ".yaml" or ".ini" or ".md";

    // --- Helpers ------------------------------------------------------------

    private static string StatusClass(BackupRunStatus status) => status switch
    {
        BackupRunStatus.Succeeded => "bg-success",
        BackupRunStatus.Failed => "bg-danger",
        BackupRunStatus.Running => "bg-info",
        BackupRunStatus.Cancelled => "bg-warning text-dark",
        BackupRunStatus.WaitingForDestination => "bg-warning text-dark",
        BackupRunStatus.Interrupted => "bg-warning text-dark",
        _ => "bg-secondary"
    };

    private static string StatusLabel(BackupRunStatus status) => status switch
    {
        BackupRunStatus.Succeeded => "Succeeded",
        BackupRunStatus.Failed => "Failed",
        BackupRunStatus.Running => "Running",
        BackupRunStatus.Cancelled => "Cancelled",
        BackupRunStatus.WaitingForDestination => "Waiting…",
        BackupRunStatus.Interrupted => "Interrupted",
        _ => "Unknown"
    };

    /// <summary>
    /// Units step by 1024, so 1,536 bytes gives "1.5 KB" and 1,000 bytes stays "1000 B".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824.0:F2} GB",
        >= 1_048_576 => $"{bytes / 1_048_576.0:F1} MB",
        >= 1_024 => $"{bytes / 1_024.0:F1} KB",
        _ => $"{bytes} B"
    };

    /// <summary>
    /// The query is deferred and is evaluated each time the result is enumerated. An entry with a
    /// null ErrorMessage can match only through its path.
    /// </summary>
    private IEnumerable<BackupRunFileEntry> ApplyFilter(IReadOnlyList<BackupRunFileEntry> entries)
    {
        var q = entries.AsEnumerable();

        if (_filterOperation != "All")
            q = q.Where(f => f.Operation == _filterOperation);

        if (!string.IsNullOrWhiteSpace(_filterText))
        {
            // Trimming means a search such as "  log " matches "log" anywhere in the path or the
            // error text, ignoring case.
            var search = _filterText.Trim();
            q = q.Where(f =>
                f.RelativePath.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (f.ErrorMessage?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        return q;
    }
}
