/*
 * Backs the Workspaces list page by loading active and soft-deleted workspaces, plus the latest
 * run of each active one, into page fields. Delete and permanent-delete use a confirm, cancel and
 * execute sequence that stores the chosen workspace in a target field. Delete, restore and
 * permanent delete each end with Reload, so the lists and run badges match the repositories.
 * Starting a run and raising the downgrade modal both navigate to the root page. Static helpers
 * turn schedules and run statuses into display text and CSS classes.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace QuasaVo.Dashboard.Components.Pages.Workspaces;

/// <summary>
/// Manages the Workspaces list page, including firing immediate backup runs.
/// </summary>
public partial class Index
{
    [Inject] private DowngradeService DowngradeSvc { get; set; } = default!;
    [Inject] private ILicenceService Licence { get; set; } = default!;
    [Inject] private IStringLocalizer<Index> L { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IBackupTrigger Trigger { get; set; } = default!;
    [Inject] private IBackupRunRepository RunRepo { get; set; } = default!;
    [Inject] private IWorkspaceRepository WorkspaceRepo { get; set; } = default!;

    private List<Workspace> _workspaces = [];
    private List<Workspace> _deletedWorkspaces = [];
    /// <summary>
    /// Keyed by workspace Id. Only workspaces that have at least one run get an entry, so lookups
    /// must allow for a missing key.
    /// </summary>
    private Dictionary<Guid, BackupRun> _lastRuns = new();
    /// <summary>
    /// Starts true and is cleared only after the first Reload. Later reloads leave it false.
    /// </summary>
    private bool _loading = true;
    private bool _showTrash;
    private Workspace? _deleteTarget;
    private Workspace? _permanentDeleteTarget;
    private Guid? _upgradePromptWorkspaceId;
    private string _upgradePromptBenefit = string.Empty;
    private Guid? _openDropdownId;
    private readonly HashSet<Guid> _expandedSources = [];

    // Fires an immediate backup run.
    private async Task RunNowAsync(Guid workspaceId)
    {
        await Trigger.TriggerNowAsync(workspaceId);
        // Runs only after TriggerNowAsync completes, so a throwing trigger leaves the user on this
        // page.
        Nav.NavigateTo("/");
    }

    /// <inheritdoc/>
    protected override async Task OnInitializedAsync()
    {
        await Reload();
        _loading = false;
    }

    private async Task Reload()
    {
        var active = await WorkspaceRepo.GetAllAsync();
        var deleted = await WorkspaceRepo.GetDeletedAsync();
        _workspaces = [.. active];
        _deletedWorkspaces = [.. deleted];

        // Clearing first drops entries for workspaces that are no longer active. The loop makes
        // one repository call per workspace.
        _lastRuns.Clear();
        foreach (var ws in _workspaces)
        {
            var latest = await RunRepo.GetLatestAsync(ws.Id);
            if (latest is not null)
            {
                _lastRuns[ws.Id] = latest;
            }
        }
    }

    private void ToggleSourceExpand(Guid id)
    {
        // Add returns false when the id is already present, and only then does the short-circuit
        // call Remove. The first call adds the id, and a second call removes it.
        _ = _expandedSources.Add(id) || _expandedSources.Remove(id);
    }

    private void CloseDropdown()
    {
        _openDropdownId = null;
    }

    private async Task CloneWorkspaceAsync(Workspace ws)
    {
        // On the free tier, cloning is blocked once any active workspace exists. The count comes
        // fresh from the repository, not from _workspaces.
        if (!Licence.IsAtLeast(LicenceTier.Personal))
        {
            var existing = await WorkspaceRepo.GetAllAsync();
            if (existing.Count >= 1)
            {
                _upgradePromptBenefit = "Upgrade to Personal to clone workspaces and back up additional folders.";
                _upgradePromptWorkspaceId = ws.Id;
                // Requests a re-render so the upgrade prompt appears, then returns without
                // navigating.
                StateHasChanged();
                return;
            }
        }

        Nav.NavigateTo($"/workspaces/clone/{ws.Id}");
    }

    private void ConfirmDelete(Workspace ws)
    {
        _deleteTarget = ws;
    }

    private void CancelDelete()
    {
        _deleteTarget = null;
    }

    private async Task ExecuteDelete()
    {
        if (_deleteTarget == null)
        {
            return;
        }

        // The workspace's run is cancelled before the workspace is deleted.
        await Trigger.CancelRunAsync(_deleteTarget.Id);
        await WorkspaceRepo.DeleteAsync(_deleteTarget.Id);
        _deleteTarget = null;
        await Reload();
    }

    private async Task RestoreWorkspace(Workspace ws)
    {
        await WorkspaceRepo.RestoreAsync(ws.Id);
        await Reload();
    }

    private void ConfirmPermanentDelete(Workspace ws)
    {
        _permanentDeleteTarget = ws;
    }

    private void CancelPermanentDelete()
    {
        _permanentDeleteTarget = null;
    }

    private async Task ExecutePermanentDelete()
    {
        if (_permanentDeleteTarget == null)
        {
            return;
        }

        // Both values are captured before the target is cleared and the lists are reloaded,
        // because the check below needs them afterwards.
        var wasDesignated = _permanentDeleteTarget.IsDesignated;
        var isFreeTier = !Licence.IsAtLeast(LicenceTier.Personal);

        await WorkspaceRepo.PermanentDeleteAsync(_permanentDeleteTarget.Id);

        _permanentDeleteTarget = null;
        await Reload();

        // Raises the downgrade modal only when a free-tier user permanently removed the designated
        // workspace and at least one active workspace remains.
        if (wasDesignated && isFreeTier && _workspaces.Count >= 1)
        {
            DowngradeSvc.PendingModalTrigger = true;
            Nav.NavigateTo("/");
        }
    }

    private static string FormatSchedule(Workspace ws)
    {
        var parts = new List<string>();
        if (ws.TriggerOnFileChanges)
        {
            parts.Add("On change");
        }

        if (ws.Schedule.Frequency != ScheduleFrequency.None)
        {
            var s = ws.Schedule;
            // Hourly with Every 1 gives "Hourly" and with Every 6 gives "Every 6h". Daily at 7:05
            // gives "Daily 07:05". Weekly casts the stored day to DayOfWeek and keeps three
            // letters, so 1 becomes "Mon".
            var part = s.Frequency switch
            {
                ScheduleFrequency.Hourly => s.Every == 1 ? "Hourly" : $"Every {s.Every}h",
                ScheduleFrequency.Daily => $"Daily {s.TimeOfDayHour:D2}:{s.TimeOfDayMinute:D2}",
                ScheduleFrequency.Weekly => $"Weekly {((DayOfWeek)s.DayOfWeek).ToString()[..3]} {s.TimeOfDayHour:D2}:{s.TimeOfDayMinute:D2}",
                _ => "",
            };
            parts.Add(part);
        }

        // On-change plus daily gives "On change + Daily 07:05". With neither option it gives
        // "Manual".
        return parts.Count > 0 ? string.Join(" + ", parts) : "Manual";
    }

    /// <summary>
    /// Cancelled, WaitingForDestination and Interrupted share the warning style, and any other status falls back
    /// to bg-secondary.
    /// </summary>
    private static string RunStatusClass(BackupRun run) => run.Status switch
    {
        BackupRunStatus.Succeeded => "bg-success",
        BackupRunStatus.Failed => "bg-danger",
        BackupRunStatus.Running => "bg-info",
        BackupRunStatus.Cancelled => "bg-warning text-dark",
        BackupRunStatus.WaitingForDestination => "bg-warning text-dark",
        BackupRunStatus.Interrupted => "bg-warning text-dark",
        _ => "bg-secondary",
    };

    /// <summary>
    /// A status not listed falls back to its enum name.
    /// </summary>
    private static string RunStatusLabel(BackupRun run) => run.Status switch
    {
        BackupRunStatus.Succeeded => "OK",
        BackupRunStatus.Failed => "Failed",
        BackupRunStatus.Running => "Running",
        BackupRunStatus.Cancelled => "Cancelled",
        BackupRunStatus.WaitingForDestination => "Waiting…",
        BackupRunStatus.Interrupted => "Interrupted",
        _ => run.Status.ToString(),
    };
}
