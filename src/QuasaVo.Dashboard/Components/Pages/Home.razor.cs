/*
 * Renders the dashboard page: summary stat cards, a filter bar, one card per workspace with its
 * latest run and live progress, a recent-runs table, and modals for onboarding success and for
 * moving a workspace to the trash. OnInitializedAsync loads data through LoadDataAsync and may
 * redirect to onboarding. The first render then starts a ten-second refresh loop, restores the
 * saved filter from browser local storage, copies the trigger's queued and paused workspaces into
 * page state, and subscribes to the backup event bus. Bus events and the refresh loop pass their
 * updates to page state through InvokeAsync. The markup is built by hand in BuildRenderTree and
 * its Render helpers, and Dispose removes every subscription and stops the loop.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Shared;
using QuasaVo.Dashboard.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace QuasaVo.Dashboard.Components.Pages;

/// <summary>
/// Served at the site root. The attribute below turns prerendering off, so the lifecycle methods
/// run once, on the live interactive server connection, rather than once for a static prerender and
/// again after connecting.
/// </summary>
[Route("/")]
[Home.InteractiveServerWithoutPrerender]
public class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework sets injected services before OnInitialized runs, so the null! initialisers
    /// are replaced before any lifecycle method reads them.
    /// </summary>
    [Inject] private ILicenceService Licence              { get; set; } = null!;
    [Inject] private IStringLocalizer<Home> L             { get; set; } = null!;
    [Inject] private NavigationManager Nav                { get; set; } = null!;
    [Inject] private IJSRuntime JS                        { get; set; } = null!;
    [Inject] private IAppSettingsService AppSettingsSvc   { get; set; } = null!;
    [Inject] private IBackupTrigger Trigger               { get; set; } = null!;
    [Inject] private IBackupEventBus EventBus             { get; set; } = null!;
    /// <summary>
    /// Repositories are not injected directly: each load, toggle or delete opens its own async
    /// scope from this factory and disposes it when that method ends.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory    { get; set; } = null!;

    /// <summary>
    /// Set only when OnInitializedAsync throws; while non-null, BuildRenderTree shows the error
    /// alert instead of any dashboard content.
    /// </summary>
    private string? _loadError;
    /// <summary>
    /// Created on the first render and handed to RefreshLoopAsync; it stays null if the component
    /// is disposed before rendering, which is why Dispose uses null-conditional calls.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Today's counters are recomputed from the recent-runs query on every LoadDataAsync;
    /// _bytesToday covers only finished runs, and live bytes are added separately through
    /// LiveBytesToday.
    /// </summary>
    private int _succeededToday;
    private int _failedToday;
    private long _bytesToday;
    /// <summary>
    /// Counts succeeded runs among all 200 runs fetched, not only today's.
    /// </summary>
    private int _succeededRunCount;

    /// <summary>
    /// Holds the active workspaces from the last load and is replaced wholesale on each reload, so
    /// a card callback can hold an older Workspace instance than the one now in the list.
    /// </summary>
    private List<Workspace> _workspaces = [];
    /// <summary>
    /// Latest stored run per active workspace. A workspace with no runs has no key, which
    /// StatusClass and StatusLabel show as Never run.
    /// </summary>
    private Dictionary<Guid, BackupRun> _lastRuns = [];
    /// <summary>
    /// Index over active plus deleted workspaces, used only by the recent-runs table to resolve
    /// names and the Deleted badge for runs of trashed workspaces.
    /// </summary>
    private Dictionary<Guid, Workspace> _workspaceIndex = [];
    /// <summary>
    /// The first 30 of the runs fetched in LoadDataAsync, in the order the repository returns them.
    /// </summary>
    private List<BackupRun> _recentRuns = [];
    /// <summary>
    /// Starts true so the first render shows the loading text; cleared by LoadDataAsync or by the
    /// failure path in OnInitializedAsync.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Marks a Run now click that has not yet been answered by a queued or started event. It
    /// disables the button and shows the starting label, and an 8-second timer clears it if no
    /// event arrives.
    /// </summary>
    private readonly HashSet<Guid> _runningNow = [];
    /// <summary>
    /// Holds workspaces whose Stop was clicked; cleared 3 seconds after CancelRunAsync finishes or
    /// throws, whatever the run's state is by then.
    /// </summary>
    private readonly HashSet<Guid> _stoppingNow = [];
    /// <summary>
    /// Filled by WorkspaceQueued events and by the first-render restore from the trigger; cleared
    /// when the run starts or completes.
    /// </summary>
    private readonly HashSet<Guid> _queuedNow = [];
    /// <summary>
    /// Updated by the pause and resume menu items before the trigger call, restored from the
    /// trigger on first render, and cleared on run completion.
    /// </summary>
    private readonly HashSet<Guid> _pausedNow = [];
    /// <summary>
    /// Keyed by workspace Id. Any entry shows the progress block on that card and makes
    /// IsSystemIdle false. Entries come from events, from the queued restore and from the Running
    /// seed in LoadDataAsync, and only RunCompleted removes them.
    /// </summary>
    private readonly Dictionary<Guid, BackupProgress> _liveProgress = [];
    // Runs whose completion arrived: a reload that read them as Running earlier does not seed them.
    private readonly HashSet<Guid> _completedRuns = [];
    /// <summary>
    /// Workspaces with at least one source folder that Directory.Exists reported missing at the
    /// last load; rebuilt on each load.
    /// </summary>
    private readonly HashSet<Guid> _sourcesOffline = [];

    /// <summary>
    /// Text passed to the per-card UpgradePrompt; set together with _upgradePromptWorkspaceId by
    /// RunNow and TogglePause.
    /// </summary>
    private string _upgradePromptBenefit = string.Empty;
    /// <summary>
    /// Id of the one card whose actions menu is open; null means all are closed, so opening a menu
    /// closes any other.
    /// </summary>
    private Guid? _openDropdownId;
    /// <summary>
    /// Workspace awaiting delete confirmation. A non-null value renders the modal, and both cancel
    /// and confirm clear it.
    /// </summary>
    private Workspace? _dashDeleteTarget;

    // ── Onboarding state ──────────────────────────────────────────────────────
    private Guid? _onboardingWorkspaceId;
    /// <summary>
    /// This flag drives the success modal together with the run and workspace captured beside it;
    /// the modal renders only when all three are set.
    /// </summary>
    private bool _showOnboardingSuccess;
    private BackupRun? _onboardingSuccessRun;
    private Workspace? _onboardingSuccessWorkspace;
    /// <summary>
    /// Set when the URL carries onskip; hidden again on first render if local storage already holds
    /// the dismissal flag.
    /// </summary>
    private bool _showSkipBanner;
    /// <summary>
    /// Computed once in OnInitializedAsync and cleared by DismissNudge; reloads do not recompute
    /// it.
    /// </summary>
    private bool _showNudge;
    /// <summary>
    /// Id of the card showing an upgrade prompt, so only one card shows it at a time; a second
    /// blocked TogglePause on the same card hides it.
    /// </summary>
    private Guid? _upgradePromptWorkspaceId;

    // ── Filter state ──────────────────────────────────────────────────────────

    private enum DashboardFilterMode { All, ActiveOnly, PausedOnly, Custom }

    /// <summary>
    /// Current filter. It is written to local storage only when the remember-filter setting is on.
    /// </summary>
    private DashboardFilterMode _filterMode = DashboardFilterMode.All;
    /// <summary>
    /// Workspace Ids shown in Custom mode. It keeps its contents across mode changes, so switching
    /// back to Custom restores the previous selection.
    /// </summary>
    private HashSet<Guid> _customVisible = [];

    /// <summary>
    /// Local storage key for the filter JSON that SaveFilterAsync writes and LoadFilterAsync reads.
    /// </summary>
    private const string FilterLocalStorageKey = "ch_dashboard_filter";

    /// <summary>
    /// Bytes written today by runs still in flight, added to _bytesToday for the data card. An
    /// entry counts when the workspace's stored latest run is Running, or, if the workspace has no
    /// stored run, when its progress reports bytes. Other stored runs are skipped: finished
    /// succeeded or interrupted runs reach the total through _bytesToday instead. Each entry adds
    /// the larger of live and stored bytes, so progress at 40 MB with a stored row at 55 MB adds 55
    /// MB.
    /// </summary>
    private long LiveBytesToday =>
        _liveProgress
            .Where(kvp => _lastRuns.TryGetValue(kvp.Key, out var r)
                ? r.Status == BackupRunStatus.Running
                : kvp.Value.BytesWritten > 0)
            .Sum(kvp =>
            {
                var liveBytes = kvp.Value.BytesWritten;
                var storedBytes = _lastRuns.TryGetValue(kvp.Key, out var r) ? r.BytesWritten : 0L;
                return Math.Max(liveBytes, storedBytes);
            });

    /// <summary>
    /// A lazy query, so every read filters again. An undefined enum value, such as a number parsed
    /// from storage, falls to the default arm and shows every workspace.
    /// </summary>
    private IEnumerable<Workspace> FilteredWorkspaces => _filterMode switch
    {
        DashboardFilterMode.ActiveOnly => _workspaces.Where(w => w.IsEnabled),
        DashboardFilterMode.PausedOnly => _workspaces.Where(w => !w.IsEnabled),
        DashboardFilterMode.Custom     => _workspaces.Where(w => _customVisible.Contains(w.Id)),
        _                              => _workspaces
    };

    // ── Smart idle state ──────────────────────────────────────────────────────

    /// <summary>True when no backup is running, queued, or just dispatched this page session.</summary>
    private bool IsSystemIdle =>
        _liveProgress.Count == 0 && _queuedNow.Count == 0 && _runningNow.Count == 0;

    /// <summary>
    /// Returns the name and time of the soonest upcoming scheduled backup across all enabled workspaces,
    /// or null if no scheduled workspace is active in the future.
    /// </summary>
    private (string Name, string Time)? NextGlobalScheduled
    {
        // Only enabled workspaces with a real frequency are asked for their next fire time.
        // Workspaces whose GetNextFireTime returns null drop out, and the earliest remaining time
        // wins.
        get
        {
            // One UTC instant is shared by all workspaces so their next fire times are compared
            // against the same moment.
            var now = DateTimeOffset.UtcNow;
            var best = _workspaces
                .Where(w => w.IsEnabled && w.Schedule is not null && w.Schedule.Frequency != ScheduleFrequency.None)
                .Select(w => (w.Name, Next: w.Schedule!.GetNextFireTime(now)))
                .Where(x => x.Next.HasValue)
                .OrderBy(x => x.Next!.Value)
                .Cast<(string Name, DateTimeOffset? Next)?>()
                .FirstOrDefault();
            // The cast to a nullable tuple above makes FirstOrDefault yield null on an empty
            // sequence instead of a default tuple, which is what this check relies on.
            if (best is null) return null;
            // Only the local clock time is returned, with no date, so a run due tomorrow at 08:00
            // reads the same as one due today at 08:00.
            return (best.Value.Name, best.Value.Next!.Value.LocalDateTime.ToString("HH:mm"));
        }
    }

    /// <summary>
    /// Builds the plain-text description shown in the (i) tooltip next to idle stat values.
    /// Example: "Scheduled to run daily at 08:00, also triggers when file changes are detected in the source folder."
    /// </summary>
    private static string IdleTooltipText(Workspace ws)
    {
        // Builds a sentence from up to two clauses. For example, Daily at hour 8 and minute 0 with
        // file watching on gives "Runs daily at 08:00, also triggers when file changes are
        // detected in the source folder. Use Run now to start immediately."
        var parts = new List<string>();

        // Matches any non-null frequency except None, so s below is non-null.
        if (ws.Schedule?.Frequency is not null and not ScheduleFrequency.None)
        {
            var s = ws.Schedule;
            // Hourly with Every 3 gives "every 3 hours". Weekly casts the stored number to
            // System.DayOfWeek, where 0 is Sunday, and ignores Every. Any other frequency yields
            // null and adds no clause.
            var freqDesc = s.Frequency switch
            {
                ScheduleFrequency.Hourly  => s.Every == 1 ? "every hour" : $"every {s.Every} hours",
                ScheduleFrequency.Daily   => $"daily at {s.TimeOfDayHour:D2}:{s.TimeOfDayMinute:D2}",
                ScheduleFrequency.Weekly  => $"every {(DayOfWeek)s.DayOfWeek} at {s.TimeOfDayHour:D2}:{s.TimeOfDayMinute:D2}",
                _                         => null
            };
            if (freqDesc is not null) parts.Add("Runs " + freqDesc);
        }

        if (ws.TriggerOnFileChanges)
            parts.Add("also triggers when file changes are detected in the source folder");

        if (parts.Count == 0)
            return "No automatic triggers configured - use Run now to start a backup manually.";

        var sentence = string.Join(", ", parts) + ".";
        // Only the first character is upper-cased. This matters when file watching is the only
        // clause, which then reads "Also triggers…". The sentence cannot be empty here because
        // parts holds at least one entry.
        return char.ToUpper(sentence[0]) + sentence[1..] + " Use Run now to start immediately.";
    }

    /// <summary>
    /// Subscribed synchronously, before the async load, so a settings change during the load still
    /// re-checks the onboarding redirect; Dispose removes it.
    /// </summary>
    protected override void OnInitialized()
        => AppSettingsSvc.SettingsChanged += OnSettingsChanged;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Loads before the redirect check because the check depends on the workspace count.
            await LoadDataAsync();

            // Redirect new users to onboarding until they have at least one workspace
            if (AppSettingsSvc.Current.TermsAccepted && _workspaces.Count == 0 && !AppSettingsSvc.Current.OnboardingSkipped)
            {
                // The redirect rule is shared with OnSettingsChanged: terms accepted, no active
                // workspaces, and onboarding not skipped. Returning here skips the query parsing
                // and the nudge.
                Nav.NavigateTo("/onboarding", forceLoad: false);
                return;
            }

            // Read query params for post-onboarding state
            var uri = new Uri(Nav.Uri);
            // Values come from the current URL, such as /?obws=<guid>&onskip. An obws value that
            // is not a Guid is ignored, and onskip counts by its presence alone, with or without a
            // value.
            var query = QueryHelpers.ParseQuery(uri.Query);

            if (query.TryGetValue("obws", out var obwsVal) &&
                Guid.TryParse(obwsVal.ToString(), out var obwsGuid))
                _onboardingWorkspaceId = obwsGuid;

            if (query.ContainsKey("onskip"))
                _showSkipBanner = true;

            // Scheduling nudge: show when there are completed backups, no schedule, and nudge not yet dismissed twice
            _showNudge = AppSettingsSvc.Current.SchedulingNudgeCount < 2
                && _workspaces.Any(w => w.LastBackupAt.HasValue)
                && !_workspaces.Any(w => w.Schedule is not null && w.Schedule.Frequency != ScheduleFrequency.None);

        }
        catch (Exception ex)
        {
            // Any exception from loading or parsing lands here. _loading must be cleared too,
            // because LoadDataAsync clears it only after its queries succeed.
            _loadError = ex.Message;
            _loading = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This block runs once per component instance. With prerendering off, the first render
        // happens on the live connection, where browser local storage is reached through
        // IJSRuntime.
        if (firstRender)
        {
            _cts = new CancellationTokenSource();
            // The loop task is discarded; it ends when Dispose cancels _cts.
            _ = RefreshLoopAsync(_cts.Token);
            // The filter is read after the first render, so that render uses the default All
            // filter and the restored filter appears on the StateHasChanged at the end of this
            // block.
            await LoadFilterAsync();

            // Dismiss skip banner if localStorage flag was set (client-side only)
            try
            {
                // Any stored value hides the banner. DismissSkipBanner writes "1", but only null
                // versus non-null matters here.
                var skipped = await JS.InvokeAsync<string?>("localStorage.getItem", "ek_onboarding_skipped");
                if (skipped is not null)
                {
                    _showSkipBanner = false;
                    StateHasChanged();
                }
            }
            catch { /* non-critical */ }

            // Restore queued state - Trigger may have fired before this component connected to the circuit
            foreach (var wsId in Trigger.GetQueuedWorkspaceIds())
            {
                // Ids that the trigger still queues for workspaces not in the active list are
                // skipped.
                var ws = _workspaces.FirstOrDefault(w => w.Id == wsId);
                if (ws is null) continue;
                _queuedNow.Add(wsId);
                // Each queued workspace gets a Queued entry built here, so its card shows the
                // queued bar and the page does not count as idle.
                _liveProgress[wsId] = new BackupProgress
                {
                    Phase         = "Queued",
                    WorkspaceId   = wsId,
                    WorkspaceName = ws.Name,
                };
            }

            foreach (var wsId in Trigger.GetPausedWorkspaceIds())
                _pausedNow.Add(wsId);

            // Subscriptions are made after the restore above. Dispose removes all four, and
            // removing a handler that was never added does nothing, so disposal before the first
            // render does not throw.
            EventBus.RunStarted      += OnRunStarted;
            EventBus.RunCompleted    += OnRunCompleted;
            EventBus.ProgressUpdated += OnProgressUpdated;
            EventBus.WorkspaceQueued += OnWorkspaceQueued;

            StateHasChanged();
        }
    }

    private void OnWorkspaceQueued((Guid WorkspaceId, string WorkspaceName) info)
    {
        // Bus callbacks can arrive on any thread, so each handler moves onto the renderer through
        // InvokeAsync before touching page state; the returned task is discarded.
        _ = InvokeAsync(() =>
        {
            // Queued replaces a pending Run now click: the starting flag is dropped, so the footer
            // shows the disabled Queued button.
            _runningNow.Remove(info.WorkspaceId);
            _queuedNow.Add(info.WorkspaceId);
            _liveProgress[info.WorkspaceId] = new BackupProgress
            {
                Phase         = "Queued",
                WorkspaceId   = info.WorkspaceId,
                WorkspaceName = info.WorkspaceName,
            };
            StateHasChanged();
        });
    }

    private void OnRunStarted(BackupRun run)
    {
        _ = InvokeAsync(async () =>
        {
            // Both transient flags are dropped because the run has begun. The reload then picks up
            // the stored Running row, which switches the footer to Stop.
            _runningNow.Remove(run.WorkspaceId);
            _queuedNow.Remove(run.WorkspaceId);
            // The card starts at Scanning with zero files until the first ProgressUpdated event
            // replaces the entry.
            _liveProgress[run.WorkspaceId] = new BackupProgress
            {
                Phase         = "Scanning",
                FilesFound    = 0,
                WorkspaceId   = run.WorkspaceId,
                WorkspaceName = run.WorkspaceName ?? string.Empty
            };
            await LoadDataAsync();
            StateHasChanged();
        });
    }

    private void OnRunCompleted(BackupRun run)
    {
        _ = InvokeAsync(async () =>
        {
            // The entry is removed before the reload. LoadDataAsync seeds a new Scanning entry
            // only if the stored latest run still says Running and its completion has not arrived,
            // so a completed run leaves no progress bar behind, not even from a reload under way.
            _liveProgress.Remove(run.WorkspaceId);
            _completedRuns.Add(run.Id);
            // Queued and paused flags are cleared together with the run, so the workspace's next
            // run starts with neither.
            _queuedNow.Remove(run.WorkspaceId);
            _pausedNow.Remove(run.WorkspaceId);
            await LoadDataAsync();

            // Onboarding success modal: show once on first successful onboarding run
            if (_onboardingWorkspaceId.HasValue
                && run.WorkspaceId == _onboardingWorkspaceId.Value
                && run.Status == BackupRunStatus.Succeeded
                && !_showOnboardingSuccess)
            {
                // The modal takes the run from the event and the workspace from the reload just
                // done. If the workspace is gone by then, the workspace is null and the modal does
                // not render.
                _onboardingSuccessRun      = run;
                _onboardingSuccessWorkspace = _workspaces.FirstOrDefault(w => w.Id == run.WorkspaceId);
                _showOnboardingSuccess     = true;

                // Mark onboarding complete in settings
                var settings = AppSettingsSvc.Current;
                // The flag is written only when it first changes, so later qualifying runs cause
                // no settings save.
                if (!settings.OnboardingCompleted)
                {
                    settings.OnboardingCompleted = true;
                    await AppSettingsSvc.SaveAsync(settings);
                }
            }

            StateHasChanged();
        });
    }

    private void OnProgressUpdated(BackupProgress progress)
    {
        _ = InvokeAsync(() =>
        {
            // Each update replaces the whole entry for its workspace, so the card always shows the
            // newest snapshot, including its Phase.
            _liveProgress[progress.WorkspaceId] = progress;
            StateHasChanged();
        });
    }

    private async Task LoadDataAsync()
    {
        // With a new scope per load, no repository instance outlives one call; the scope is
        // disposed asynchronously when the method returns or throws.
        await using var scope = ScopeFactory.CreateAsyncScope();
        var workspaceRepo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
        var runRepo = scope.ServiceProvider.GetRequiredService<IBackupRunRepository>();

        // GetAllAsync supplies the active workspaces; deleted ones come from GetDeletedAsync and
        // go only into the index.
        _workspaces = (await workspaceRepo.GetAllAsync()).ToList();
        var deletedWorkspaces = await workspaceRepo.GetDeletedAsync();
        // ToDictionary throws if the same Id appears twice across the two lists, and that failure
        // ends the whole load.
        _workspaceIndex = _workspaces.Concat(deletedWorkspaces).ToDictionary(w => w.Id);

        _lastRuns.Clear();
        // One GetLatestAsync call per active workspace. _lastRuns is cleared first, so workspaces
        // deleted since the last load lose their entry.
        foreach (var ws in _workspaces)
        {
            var last = await runRepo.GetLatestAsync(ws.Id);
            if (last is not null)
                _lastRuns[ws.Id] = last;
        }

        // All 200 runs feed the today counters and the succeeded total, while only the first 30
        // are kept for the table. Runs beyond those 200 are not counted, even if they started
        // today.
        var recentRuns = (await runRepo.GetRecentAsync(200)).ToList();
        _recentRuns = recentRuns.Take(30).ToList();

        // Seed _liveProgress for any in-flight run - covers the case where the user
        // navigates to Dashboard while a backup is already running.
        foreach (var (wsId, run) in _lastRuns)
        {
            // Only missing entries are seeded, so an existing live entry with real progress is
            // never overwritten by this Scanning placeholder.
            if (run.Status == BackupRunStatus.Running && !_liveProgress.ContainsKey(wsId) && !_completedRuns.Contains(run.Id))
                _liveProgress[wsId] = new BackupProgress
                {
                    Phase         = "Scanning",
                    WorkspaceId   = wsId,
                    WorkspaceName = run.WorkspaceName ?? string.Empty
                };
        }

        // Days are compared on the server's local clock. With a UTC+2 offset, a run stamped 23:30
        // UTC starts at 01:30 local time the next day and counts toward that day.
        var todayStart = DateTimeOffset.Now.Date;
        var todayRuns = recentRuns.Where(r => r.StartedAt.LocalDateTime.Date == todayStart.Date).ToList();
        _succeededToday      = todayRuns.Count(r => r.Status == BackupRunStatus.Succeeded);
        _failedToday         = todayRuns.Count(r => r.Status == BackupRunStatus.Failed);
        // Failed and Cancelled runs add no bytes, and Running runs are left to LiveBytesToday so
        // in-flight bytes are not counted twice.
        _bytesToday          = todayRuns.Where(r => r.Status is BackupRunStatus.Succeeded or BackupRunStatus.Interrupted).Sum(r => r.BytesWritten);
        _succeededRunCount   = recentRuns.Count(r => r.Status == BackupRunStatus.Succeeded);

        _loading = false;

        // Check source folder availability for Tier 2+ users
        _sourcesOffline.Clear();
        // The check applies only from the Personal tier up and only to enabled workspaces. It
        // runs on every reload, so an unreachable folder is probed every 10 seconds.
        if (Licence.IsAtLeast(LicenceTier.Personal))
        {
            // Disabled workspaces are never probed, so their cards never show the offline badge.
            foreach (var ws in _workspaces.Where(w => w.IsEnabled))
            {
                foreach (var src in ws.SourceFolders)
                {
                    if (string.IsNullOrWhiteSpace(src)) continue;
                    // Directory.Exists returns false rather than throwing for malformed or
                    // inaccessible paths, so such a folder is reported as offline.
                    if (!Directory.Exists(src))
                    {
                        _sourcesOffline.Add(ws.Id);
                        // The first missing folder marks the workspace and skips its remaining
                        // folders; blank entries were passed over above.
                        break;
                    }
                }
            }
        }
    }

    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        // The first reload comes ten seconds after the loop starts, because the initial data
        // already came from OnInitializedAsync; the timer is disposed when the loop exits.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            // Cancellation from Dispose surfaces as OperationCanceledException and ends the loop
            // quietly. Any other exception from a reload escapes the catch and also ends the loop.
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Awaiting the invocation keeps one tick's reload from starting before the
                // previous one finishes. Event handlers can still interleave with it at its await
                // points.
                await InvokeAsync(async () =>
                {
                    await LoadDataAsync();
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) { }
    }

    // ── Filter helpers ─────────────────────────────────────────────────────────

    private async Task LoadFilterAsync()
    {
        // Skipped entirely when the remember setting is off, which leaves the default All. The
        // expected JSON is {"mode":"Custom","customIds":["…"]}, as SaveFilterAsync writes it.
        if (AppSettingsSvc.Current.RememberDashboardFilter)
        {
            try
            {
                var json = await JS.InvokeAsync<string?>("localStorage.getItem", FilterLocalStorageKey);
                if (!string.IsNullOrEmpty(json))
                {
                    using var saved = JsonDocument.Parse(json);
                    var root = saved.RootElement;

                    // Enum.TryParse is case-sensitive here and also accepts numeric strings; an
                    // unknown name keeps the current mode.
                    if (root.TryGetProperty("mode", out var modeElement) &&
                        Enum.TryParse<DashboardFilterMode>(modeElement.GetString(), out var mode))
                        _filterMode = mode;

                    // customIds is read only in Custom mode. A non-string entry makes GetString
                    // throw, and the catch below swallows that after the mode has already been
                    // set.
                    if (_filterMode == DashboardFilterMode.Custom && root.TryGetProperty("customIds", out var idsElement))
                    {
                        // Guids that no longer exist are silently dropped
                        _customVisible = idsElement.EnumerateArray()
                            .Select(e => Guid.TryParse(e.GetString(), out var g) ? g : Guid.Empty)
                            .Where(g => g != Guid.Empty && _workspaces.Any(w => w.Id == g))
                            .ToHashSet();
                    }
                }
            }
            catch { /* first load or browser blocks localStorage */ }
        }

        // Reset to All if user currently has fewer than 3 workspaces
        if (_workspaces.Count < 3)
            _filterMode = DashboardFilterMode.All;
    }

    private async Task SaveFilterAsync()
    {
        // Turning the setting off does not remove the stored value by itself; it is removed on the
        // next filter change made while the setting is off.
        if (!AppSettingsSvc.Current.RememberDashboardFilter)
        {
            // Clear persisted state if RememberDashboardFilter is off
            try { await JS.InvokeVoidAsync("localStorage.removeItem", FilterLocalStorageKey); }
            catch { }
            return;
        }
        try
        {
            // The anonymous object's property names, mode and customIds, are serialised as written
            // and must match the names LoadFilterAsync looks up.
            var state = new { mode = _filterMode.ToString(), customIds = _customVisible.Select(g => g.ToString()).ToArray() };
            var json  = JsonSerializer.Serialize(state);
            await JS.InvokeVoidAsync("localStorage.setItem", FilterLocalStorageKey, json);
        }
        catch { } // non-critical - filter is already applied in memory
    }

    private async Task SetFilterModeAsync(DashboardFilterMode mode)
    {
        // The mode applies in memory at once, and a failed save does not undo it. Custom is seeded
        // with every Id whenever its set is empty, which includes the case where every box was
        // unticked earlier.
        _filterMode = mode;

        // Seed Custom with all workspace IDs if switching for the first time
        if (mode == DashboardFilterMode.Custom && _customVisible.Count == 0)
            _customVisible = _workspaces.Select(w => w.Id).ToHashSet();

        await SaveFilterAsync();
    }

    private async Task ToggleCustomWorkspaceAsync(Guid id, bool visible)
    {
        // HashSet Add and Remove ignore a repeat, so a duplicate event changes nothing, though
        // each toggle is still saved.
        if (visible) _customVisible.Add(id);
        else         _customVisible.Remove(id);

        await SaveFilterAsync();
    }

    // ── Action helpers ─────────────────────────────────────────────────────────

    private async Task RunNow(Workspace ws)
    {
        // On plans below Personal, only a designated workspace may run when one exists; with no
        // designated workspace, nothing is blocked here.
        if (!Licence.IsAtLeast(LicenceTier.Personal))
        {
            bool lockedExists = _workspaces.Any(w => w.IsDesignated);
            if (lockedExists && !ws.IsDesignated)
            {
                // First cannot throw here, because lockedExists proved that a designated workspace
                // exists.
                _upgradePromptBenefit = $"Only \"{_workspaces.First(w => w.IsDesignated).Name}\" can be enabled on your current plan. Upgrade to enable additional workspaces.";
                _upgradePromptWorkspaceId = ws.Id;
                StateHasChanged();
                return;
            }
        }
        // The card is marked as starting before the trigger call so the button disables at once.
        _runningNow.Add(ws.Id);
        StateHasChanged();
        try
        {
            await Trigger.TriggerNowAsync(ws.Id);
        }
        finally
        {
            // Whether the trigger call succeeds or throws, the starting flag is dropped after 8
            // seconds unless a queued or started event removed it first; a Remove that returns
            // false then skips the re-render. The continuation runs off the renderer, so it goes
            // back through InvokeAsync.
            _ = Task.Delay(TimeSpan.FromSeconds(8)).ContinueWith(_ =>
                InvokeAsync(() => { if (_runningNow.Remove(ws.Id)) StateHasChanged(); }));
        }
    }

    private async Task StopRun(Workspace ws)
    {
        // Disables the Stop button and shows the stopping label until 3 seconds after
        // CancelRunAsync returns or throws.
        _stoppingNow.Add(ws.Id);
        try { await Trigger.CancelRunAsync(ws.Id); }
        finally
        {
            _ = Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ =>
                InvokeAsync(() => { _stoppingNow.Remove(ws.Id); StateHasChanged(); }));
        }
    }

    private async Task TogglePause(Workspace ws)
    {
        // Only enabling a disabled workspace is gated; disabling always goes through. For example,
        // on a plan below Personal with no designated workspace, A enabled and B disabled:
        // clicking B finds one enabled workspace and is blocked.
        if (!ws.IsEnabled && !Licence.IsAtLeast(LicenceTier.Personal))
        {
            bool lockedExists = _workspaces.Any(w => w.IsDesignated);
            bool blocked = lockedExists ? !ws.IsDesignated : _workspaces.Count(w => w.IsEnabled) >= 1;
            if (blocked)
            {
                _upgradePromptBenefit = lockedExists
                    ? $"Only \"{_workspaces.First(w => w.IsDesignated).Name}\" can be enabled on your current plan. Upgrade to enable additional workspaces."
                    : "Running multiple workspaces simultaneously requires a Personal licence.";
                // A second blocked click on the same card clears the prompt, so the badge toggles
                // the prompt on and off.
                _upgradePromptWorkspaceId = _upgradePromptWorkspaceId == ws.Id ? null : ws.Id;
                StateHasChanged();
                return;
            }
        }
        // An allowed toggle hides any open upgrade prompt, on whichever card it was.
        _upgradePromptWorkspaceId = null;
        _upgradePromptBenefit = string.Empty;

        await using var scope = ScopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
        // The stored copy is flipped rather than the card's object, so the new value is the
        // opposite of what the repository holds now. If the workspace was deleted in the meantime,
        // nothing changes and no reload happens.
        var fresh = await repo.GetByIdAsync(ws.Id);
        if (fresh is null) return;
        fresh.IsEnabled = !fresh.IsEnabled;
        await repo.UpdateAsync(fresh);

        // Delegate to BackupTrigger so the file watcher is registered or
        // deregistered immediately, without the user needing to hit Run now.
        await Trigger.NotifyWorkspaceChangedAsync(fresh);

        // The reload refreshes the enabled badge, the counts and the offline check.
        await LoadDataAsync();
        StateHasChanged();
    }

    private async Task PauseRunFromMenu(Guid workspaceId)
    {
        // The menu closes and the card is marked paused before the trigger is awaited, so the
        // label and bar change immediately.
        _openDropdownId = null;
        _pausedNow.Add(workspaceId);
        StateHasChanged();
        await Trigger.PauseRunAsync(workspaceId);
    }

    private async Task ResumeRunFromMenu(Guid workspaceId)
    {
        _openDropdownId = null;
        // The paused mark is removed first, so the bar leaves the paused style at once.
        _pausedNow.Remove(workspaceId);
        StateHasChanged();
        await Trigger.ResumeRunAsync(workspaceId);
    }

    private void DashCloneWorkspace(Guid id)
    {
        _openDropdownId = null;
        Nav.NavigateTo($"/workspaces/clone/{id}");
    }

    private async Task DashExecuteDelete()
    {
        // Clearing the target before any await closes the modal on the next render, and a second
        // confirm click then returns here.
        if (_dashDeleteTarget is null) return;
        var target = _dashDeleteTarget;
        _dashDeleteTarget = null;

        // Any run for the workspace is cancelled before the repository delete.
        await Trigger.CancelRunAsync(target.Id);

        await using var scope = ScopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
        await repo.DeleteAsync(target.Id);
        await LoadDataAsync();
        StateHasChanged();
    }

    private void OnSettingsChanged()
    {
        // Recheck onboarding redirect when settings change
        _ = InvokeAsync(() =>
        {
            // Same redirect rule as OnInitializedAsync, checked against the workspace list from
            // the last load.
            if (AppSettingsSvc.Current.TermsAccepted && _workspaces.Count == 0 && !AppSettingsSvc.Current.OnboardingSkipped)
                Nav.NavigateTo("/onboarding", forceLoad: false);
            return Task.CompletedTask;
        });
    }

    private async Task DismissSkipBanner()
    {
        // Hides the banner now and writes the flag that the first-render check reads on later
        // visits; a failed write only loses that persistence.
        _showSkipBanner = false;
        try { await JS.InvokeVoidAsync("localStorage.setItem", "ek_onboarding_skipped", "1"); }
        catch { /* non-critical */ }
    }

    private void DismissOnboardingSuccess() => _showOnboardingSuccess = false;

    private async Task DismissNudge()
    {
        _showNudge = false;
        var current = AppSettingsSvc.Current;
        // Capped at 2, the value at which OnInitializedAsync stops offering the nudge: 0 becomes 1
        // and the nudge returns on the next visit, while 1 becomes 2 and it stays hidden.
        current.SchedulingNudgeCount = Math.Min(2, current.SchedulingNudgeCount + 1);
        await AppSettingsSvc.SaveAsync(current);
    }

    private async Task DismissReviewPromptAsync()
    {
        // Changes the shared settings object in place and then saves it.
        AppSettingsSvc.Current.ReviewPromptDismissed = true;
        await AppSettingsSvc.SaveAsync(AppSettingsSvc.Current);
    }

    /// <summary>Returns the last path segment of a destination path for friendly display.</summary>
    private static string DestinationLabel(Workspace ws)
    {
        // For example, D:\Backups\Photos\ is trimmed and split and yields Photos. A path made only
        // of separators trims to empty, splits into nothing, and is returned unchanged.
        var path = ws.NasDestinationPath;
        if (string.IsNullOrEmpty(path)) return "your backup destination";
        try
        {
            var parts = path.TrimEnd('\\', '/').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 0 ? parts[^1] : path;
        }
        catch { return path; }
    }

    public void Dispose()
    {
        // Removes every subscription made in OnInitialized and OnAfterRenderAsync, then stops the
        // refresh loop.
        AppSettingsSvc.SettingsChanged -= OnSettingsChanged;
        EventBus.RunStarted      -= OnRunStarted;
        EventBus.RunCompleted    -= OnRunCompleted;
        EventBus.ProgressUpdated -= OnProgressUpdated;
        EventBus.WorkspaceQueued -= OnWorkspaceQueued;
        _cts?.Cancel();
        _cts?.Dispose();
    }

    // ── View helpers ──────────────────────────────────────────────────────────

    private BackupProgress? TryGetLiveProgress(Guid wsId)
        => _liveProgress.TryGetValue(wsId, out var p) ? p : null;

    /// <summary>
    /// Overdue means one full interval has passed since LastBackupAt; disabled, unscheduled and
    /// never-backed-up workspaces are never overdue.
    /// </summary>
    private static bool IsOverdue(Workspace ws)
    {
        if (!ws.IsEnabled) return false;
        if (ws.Schedule is null || ws.Schedule.Frequency == ScheduleFrequency.None) return false;
        if (!ws.LastBackupAt.HasValue) return false;
        // An Every below 1 counts as 1. Daily with Every 2 gives 48 hours, Weekly always uses 168
        // hours whatever Every says, and any other frequency uses 24.
        var every = Math.Max(1, ws.Schedule.Every);
        var intervalHours = ws.Schedule.Frequency switch
        {
            ScheduleFrequency.Hourly => 1d * every,
            ScheduleFrequency.Daily => 24d * every,
            ScheduleFrequency.Weekly => 168d,
            _ => 24d
        };
        return DateTimeOffset.UtcNow > ws.LastBackupAt.Value.AddHours(intervalHours);
    }

    /// <summary>
    /// A null run and any status not listed get the grey class, which pairs with the Never run
    /// label from StatusLabel.
    /// </summary>
    private static string StatusClass(BackupRun? run) => run?.Status switch
    {
        BackupRunStatus.Succeeded => "bg-success",
        BackupRunStatus.Failed => "bg-danger",
        BackupRunStatus.Running => "bg-info",
        BackupRunStatus.Cancelled => "bg-warning text-dark",
        BackupRunStatus.WaitingForDestination => "bg-warning text-dark",
        BackupRunStatus.Interrupted => "bg-warning text-dark",
        _ => "bg-secondary"
    };

    /// <summary>
    /// Each label matches the StatusClass arm for the same status, and a null run maps to Never
    /// run.
    /// </summary>
    private static string StatusLabel(BackupRun? run) => run?.Status switch
    {
        BackupRunStatus.Succeeded => "OK",
        BackupRunStatus.Failed => "Failed",
        BackupRunStatus.Running => "Running",
        BackupRunStatus.Cancelled => "Cancelled",
        BackupRunStatus.WaitingForDestination => "Waiting…",
        BackupRunStatus.Interrupted => "Interrupted",
        _ => "Never run"
    };

    /// <summary>
    /// Binary units: 1536 gives 1.5 KB and 5,368,709,120 gives 5.00 GB. Negative values fall into
    /// the first arm and print as bytes.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
    };

    /// <summary>
    /// The run parameter is unused. Two hours and five minutes ahead gives "in 2h 5m", 45.5 minutes
    /// gives "in 45m", and a due or past time gives "any moment".
    /// </summary>
    private static string NextScheduled(Workspace ws, BackupRun? _)
    {
        // Matches a null Schedule as well as a None frequency, so ws.Schedule is non-null below.
        if (ws.Schedule?.Frequency is null or ScheduleFrequency.None)
            return "-";

        var next = ws.Schedule.GetNextFireTime(DateTimeOffset.UtcNow);
        if (!next.HasValue) return "-";
        var diff = next.Value - DateTimeOffset.UtcNow;
        if (diff <= TimeSpan.Zero) return "any moment";
        if (diff.TotalHours >= 1) return $"in {(int)diff.TotalHours}h {diff.Minutes}m";
        return $"in {(int)diff.TotalMinutes}m";
    }

    private void CloseDropdown() => _openDropdownId = null;
    private void CancelDelete()  => _dashDeleteTarget = null;

    // ── Rendering ─────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The markup is built by hand. Each literal sequence number marks one call site for the
        // render diff, so the numbers stay fixed in the source and repeat on every loop iteration
        // rather than being computed. The title goes out first, then the header, then exactly one
        // of the error view, the loading text or the content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["PageTitle"])));
        builder.CloseComponent();

        RenderHeader(builder);

        // A load error wins over the loading state, since the catch sets both.
        if (_loadError is not null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "alert alert-danger");
            builder.OpenElement(23, "strong");
            builder.AddContent(24, L["LoadFailed"]);
            builder.CloseElement();
            builder.AddContent(25, " Error: ");
            builder.AddContent(26, _loadError);
            builder.AddMarkupContent(27, "<br>");
            builder.OpenElement(28, "small");
            builder.AddAttribute(29, "class", "text-muted");
            builder.AddContent(30, L["LoadFailedHint"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_loading)
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "class", "text-muted");
            builder.AddContent(33, L["Loading"]);
            builder.CloseElement();
        }
        else
        {
            // Banners and stats show even with no workspaces, while the filter bar needs at least
            // one.
            RenderBanners(builder);
            RenderStats(builder);

            if (_workspaces.Count > 0)
                RenderFilterBar(builder);

            RenderWorkspaceList(builder);

            if (_recentRuns.Count > 0)
                RenderRecentRuns(builder);
        }

        // Modals render after the main content in every state, including the error view.
        if (_showOnboardingSuccess && _onboardingSuccessRun is not null && _onboardingSuccessWorkspace is not null)
            RenderOnboardingSuccessModal(builder, _onboardingSuccessRun, _onboardingSuccessWorkspace);

        if (_dashDeleteTarget is not null)
            RenderDeleteModal(builder, _dashDeleteTarget);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        // With at least one workspace, the New backup link is passed as child content to
        // UpgradePrompt with Personal as the required tier; with none, the plain link renders.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex justify-content-between align-items-center mb-4 gap-3");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "h3 mb-0");
        builder.AddContent(8, L["Heading"]);
        builder.CloseElement();

        if (_workspaces.Count >= 1)
        {
            builder.OpenComponent<UpgradePrompt>(9);
            builder.AddComponentParameter(10, "RequiredTier", LicenceTier.Personal);
            builder.AddComponentParameter(11, "Benefit", "Back up as many folders as you need");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(13, "a");
                content.AddAttribute(14, "href", "/workspaces/new");
                content.AddAttribute(15, "class", "btn btn-primary btn-sm");
                content.AddContent(16, L["NewBackup"]);
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(17, "a");
            builder.AddAttribute(18, "href", "/workspaces/new");
            builder.AddAttribute(19, "class", "btn btn-primary btn-sm");
            builder.AddContent(20, L["NewBackup"]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderBanners(RenderTreeBuilder builder)
    {
        if (_showSkipBanner)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "alert alert-info d-flex justify-content-between align-items-center mb-4");
            builder.AddAttribute(36, "role", "alert");
            builder.OpenElement(37, "span");
            builder.AddContent(38, L["SkipBannerText"]);
            builder.CloseElement();
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "class", "btn-close");
            // The close button calls DismissSkipBanner, and the EventCallback re-renders once the
            // handler finishes.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissSkipBanner));
            builder.AddAttribute(43, "aria-label", "Dismiss");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The review prompt appears after five successful backups counted in settings and stays
        // until dismissed; its external link opens in a new tab with noopener and noreferrer.
        if (AppSettingsSvc.Current.SuccessfulBackupCount >= 5 && !AppSettingsSvc.Current.ReviewPromptDismissed)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "alert alert-info d-flex align-items-center justify-content-between mb-3");
            builder.AddAttribute(46, "role", "alert");
            builder.AddMarkupContent(47, "<span>⭐ Enjoying QuasaVo? We'd love to hear what you think - it really helps.</span>");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "d-flex gap-2 ms-3 flex-shrink-0");
            builder.AddMarkupContent(50, "<a href=\"https://www.producthunt.com/products/quasavo\" target=\"_blank\" rel=\"noopener noreferrer\" class=\"btn btn-sm btn-primary\">Leave a review</a>");
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissReviewPromptAsync));
            builder.AddContent(54, "Not now");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderStats(RenderTreeBuilder builder)
    {
        // Four cards: active workspaces, enabled workspaces, today's successes with any failures
        // appended, and today's data.
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "row g-3 mb-4");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "col-6 col-md-3");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "stat-card stat-muted");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "stat-value");
        builder.AddContent(63, _workspaces.Count);
        builder.CloseElement();
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "stat-label");
        builder.AddContent(67, L["StatBackupsConfigured"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "col-6 col-md-3");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "stat-card stat-muted");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "stat-value");
        builder.AddContent(75, _workspaces.Count(w => w.IsEnabled));
        builder.CloseElement();
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "stat-label");
        builder.AddContent(79, L["StatEnabled"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "col-6 col-md-3");
        builder.OpenElement(83, "div");
        // The success card switches to the warning style as soon as one run has failed today.
        builder.AddAttribute(84, "class", "stat-card " + (_failedToday > 0 ? "stat-warn" : "stat-ok"));
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "stat-value");
        builder.AddContent(87, _succeededToday);
        builder.CloseElement();
        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "stat-label");
        builder.AddContent(91, L["StatSuccessfulToday"]);
        builder.AddContent(92, _failedToday > 0 ? $" ({_failedToday} failed)" : "");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "col-6 col-md-3");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "stat-card stat-info");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "stat-value");
        // Stored bytes of finished runs plus bytes of runs still writing; LiveBytesToday is
        // recomputed at each use.
        builder.AddContent(100, FormatBytes(_bytesToday + LiveBytesToday));
        builder.CloseElement();
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "stat-label");
        builder.AddContent(104, L["StatDataToday"]);
        // The pulsing dot appears only while live bytes add something to the total.
        if (LiveBytesToday > 0)
            builder.AddMarkupContent(105, "<span class=\"live-pulse ms-1\" title=\"Includes bytes being written by running backups\">●</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFilterBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "d-flex align-items-center gap-2 mb-3 flex-wrap");
        builder.OpenElement(108, "span");
        builder.AddAttribute(109, "class", "text-muted small fw-semibold me-1");
        builder.AddContent(110, L["FilterShow"]);
        builder.CloseElement();

        (DashboardFilterMode Mode, string Label)[] modes =
        [
            (DashboardFilterMode.All,        L["FilterAll"]),
            (DashboardFilterMode.ActiveOnly, L["FilterEnabled"]),
            (DashboardFilterMode.PausedOnly, L["FilterDisabled"]),
            (DashboardFilterMode.Custom,     L["FilterCustom"]),
        ];

        // Each iteration's mode is a fresh variable, so every button's lambda sets its own mode.
        foreach (var (mode, label) in modes)
        {
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "btn btn-sm " + (_filterMode == mode ? "btn-secondary" : "btn-outline-secondary"));
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFilterModeAsync(mode)));
            builder.AddContent(114, label);
            builder.CloseElement();
        }

        // The "N of M shown" note appears only in filtered modes; Count() runs the filter again.
        if (_filterMode != DashboardFilterMode.All)
        {
            builder.OpenElement(115, "span");
            builder.AddAttribute(116, "class", "text-muted small ms-2");
            builder.AddContent(117, FilteredWorkspaces.Count());
            builder.AddContent(118, " of ");
            builder.AddContent(119, _workspaces.Count);
            builder.AddMarkupContent(120, " shown");
            builder.CloseElement();
        }

        builder.CloseElement();

        if (_filterMode == DashboardFilterMode.Custom)
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "d-flex flex-wrap gap-3 mb-3 p-3 border rounded bg-body-secondary");
            // Custom mode lists every active workspace, including hidden ones, so any of them can
            // be ticked back.
            foreach (var ws in _workspaces)
            {
                builder.OpenElement(123, "label");
                builder.AddAttribute(124, "class", "d-flex align-items-center gap-2 small");
                builder.AddAttribute(125, "style", "cursor:pointer");
                builder.OpenElement(126, "input");
                builder.AddAttribute(127, "type", "checkbox");
                builder.AddAttribute(128, "checked", _customVisible.Contains(ws.Id));
                // A checkbox change event carries a bool; a null value is read as unchecked.
                builder.AddAttribute(129, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => ToggleCustomWorkspaceAsync(ws.Id, (bool)(e.Value ?? false))));
                builder.CloseElement();
                builder.OpenElement(131, "span");
                builder.AddContent(132, ws.Name);
                builder.CloseElement();
                if (!ws.IsEnabled)
                {
                    builder.OpenElement(133, "span");
                    builder.AddAttribute(134, "class", "badge badge-ws-disabled");
                    builder.AddAttribute(135, "style", "font-size:.65rem");
                    builder.AddContent(136, L["BadgeDisabled"]);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    private void RenderWorkspaceList(RenderTreeBuilder builder)
    {
        // With no workspaces at all, the create link is the only content here; the nudge and the
        // status strip are skipped too.
        if (_workspaces.Count == 0)
        {
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "alert alert-info mb-4");
            builder.AddContent(139, L["NoBackupsYet"]);
            builder.AddContent(140, " ");
            builder.OpenElement(141, "a");
            builder.AddAttribute(142, "href", "/workspaces/new");
            builder.AddContent(143, L["CreateFirstBackup"]);
            builder.CloseElement();
            builder.AddMarkupContent(144, " to get started.");
            builder.CloseElement();
            return;
        }

        var visible = FilteredWorkspaces.ToList();
        // A filter that hides every card shows a message instead of the status strip and the
        // cards.
        if (visible.Count == 0)
        {
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "alert alert-info mb-4");
            builder.AddContent(147, L["NoWorkspacesMatchFilter"]);
            builder.CloseElement();
            return;
        }

        // Failed and overdue counts cover all active workspaces, not only the cards the filter
        // shows.
        var overdueCount = _workspaces.Count(IsOverdue);
        // A workspace counts as failed only if it is enabled and its latest stored run failed.
        var failedCount  = _workspaces.Count(w => w.IsEnabled && _lastRuns.GetValueOrDefault(w.Id)?.Status == BackupRunStatus.Failed);
        var anyEnabled   = _workspaces.Any(w => w.IsEnabled);
        // Idle needs no live, queued or starting workspace and at least one enabled workspace
        // among the visible cards.
        var showIdle     = IsSystemIdle && visible.Any(w => w.IsEnabled);

        if (_showNudge)
        {
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "alert alert-primary d-flex justify-content-between align-items-center mb-3");
            builder.AddAttribute(150, "role", "alert");
            builder.OpenElement(151, "span");
            builder.AddContent(152, L["NudgeText"]);
            builder.CloseElement();
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "d-flex gap-2 align-items-center");
            builder.OpenElement(156, "a");
            builder.AddAttribute(157, "href", "/workspaces");
            builder.AddAttribute(158, "class", "btn btn-primary btn-sm");
            builder.AddContent(159, L["NudgeSetSchedule"]);
            builder.CloseElement();
            builder.OpenElement(161, "button");
            builder.AddAttribute(162, "class", "btn btn-outline-secondary btn-sm");
            builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissNudge));
            builder.AddContent(164, L["NudgeNotNow"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The strip shows one status: failures first, then overdue, then the all-clear when any
        // workspace is enabled.
        if (anyEnabled || showIdle)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "d-flex align-items-center gap-3 mb-3");

            if (failedCount > 0)
            {
                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "class", "alert alert-danger py-2 px-3 small flex-shrink-0 mb-0");
                builder.AddContent(169, failedCount);
                builder.AddContent(170, " workspace");
                builder.AddContent(171, failedCount == 1 ? "" : "s");
                builder.AddMarkupContent(172, " ended with an error.");
                builder.CloseElement();
            }
            else if (overdueCount > 0)
            {
                builder.OpenElement(173, "div");
                builder.AddAttribute(174, "class", "alert alert-warning py-2 px-3 small flex-shrink-0 mb-0");
                builder.AddContent(175, overdueCount);
                builder.AddContent(176, " workspace");
                builder.AddContent(177, overdueCount == 1 ? "" : "s");
                builder.AddMarkupContent(178, " overdue.");
                builder.CloseElement();
            }
            else if (anyEnabled)
            {
                builder.AddMarkupContent(179, "<div class=\"alert alert-success py-2 px-3 small flex-shrink-0 mb-0\">All backups up to date.</div>");
            }

            if (showIdle)
            {
                // The next run shown is the soonest across all enabled workspaces, visible or not.
                var next = NextGlobalScheduled;
                builder.OpenElement(180, "div");
                builder.AddAttribute(181, "class", "idle-banner flex-grow-1 mb-0");
                builder.AddMarkupContent(182, "<span class=\"idle-banner-dot\" aria-hidden=\"true\">◎</span> ");
                builder.AddContent(183, L["IdleAllQuiet"]);
                if (next.HasValue)
                {
                    builder.OpenElement(184, "span");
                    builder.AddMarkupContent(185, " · ");
                    builder.OpenElement(186, "strong");
                    builder.AddContent(187, next.Value.Name);
                    builder.CloseElement();
                    builder.AddContent(188, " scheduled at ");
                    builder.OpenElement(189, "strong");
                    builder.AddContent(190, next.Value.Time);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.AddMarkupContent(191, "<span class=\"text-muted\">.</span>");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(192, "div");
        builder.AddAttribute(193, "class", "row g-3 mb-5");
        foreach (var ws in visible)
            RenderWorkspaceCard(builder, ws);
        builder.CloseElement();
    }

    private void RenderWorkspaceCard(RenderTreeBuilder builder, Workspace ws)
    {
        // Everything on the card is looked up by workspace Id: latest run, live progress,
        // transient flags and offline state.
        var last = _lastRuns.GetValueOrDefault(ws.Id);

        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "col-md-6 col-xl-4");
        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "card h-100 border-0 shadow-sm");

        // Card body: title, badges, last-run details
        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "card-body");

        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "d-flex justify-content-between align-items-start mb-2 gap-2");
        builder.OpenElement(202, "h5");
        builder.AddAttribute(203, "class", "card-title mb-0");
        builder.AddAttribute(204, "style", "min-width:0;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;flex:1");
        builder.AddContent(205, ws.Name);
        builder.CloseElement();

        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "class", "d-flex gap-1 align-items-center");
        builder.AddAttribute(209, "style", "flex-shrink:0");
        builder.OpenElement(210, "span");
        builder.AddAttribute(211, "class", "badge bg-secondary");
        builder.AddContent(212, ws.Profile);
        builder.CloseElement();

        builder.OpenElement(214, "button");
        builder.AddAttribute(215, "class", "btn btn-sm p-0 border-0 bg-transparent");
        // The enabled badge is itself the toggle: clicking it calls TogglePause, which may show an
        // upgrade prompt instead.
        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePause(ws)));
        builder.AddAttribute(217, "title", ws.IsEnabled ? L["TooltipEnabled"].Value : L["TooltipDisabled"].Value);
        if (ws.IsEnabled)
        {
            builder.OpenElement(218, "span");
            builder.AddAttribute(219, "class", "badge badge-ws-enabled");
            builder.AddAttribute(220, "style", "cursor:pointer;font-size:.7rem");
            builder.AddContent(221, L["BadgeEnabled"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(222, "span");
            builder.AddAttribute(223, "class", "badge badge-ws-disabled");
            builder.AddAttribute(224, "style", "cursor:pointer;font-size:.7rem");
            builder.AddContent(225, L["BadgeDisabled"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The trigger tooltip shows only on enabled cards with no live, queued or starting state.
        if (ws.IsEnabled && !_liveProgress.ContainsKey(ws.Id) && !_queuedNow.Contains(ws.Id) && !_runningNow.Contains(ws.Id))
        {
            builder.OpenElement(226, "span");
            builder.AddAttribute(227, "class", "ch-tip");
            builder.AddAttribute(228, "tabindex", "0");
            builder.AddMarkupContent(229, "ⓘ");
            builder.OpenElement(230, "span");
            builder.AddAttribute(231, "class", "ch-tip-body");
            builder.AddContent(232, IdleTooltipText(ws));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Only the card whose click was blocked carries the prompt.
        if (_upgradePromptWorkspaceId == ws.Id)
        {
            builder.OpenElement(233, "div");
            builder.AddAttribute(234, "class", "mt-2 mb-1");
            builder.OpenComponent<UpgradePrompt>(235);
            builder.AddComponentParameter(236, "RequiredTier", LicenceTier.Personal);
            builder.AddComponentParameter(237, "Benefit", _upgradePromptBenefit);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(238, "div");
        builder.AddAttribute(239, "class", "mb-3");
        builder.OpenElement(240, "span");
        builder.AddAttribute(241, "class", "badge " + StatusClass(last));
        builder.AddContent(242, StatusLabel(last));
        builder.CloseElement();
        // The overdue and offline badges are computed independently of the status badge and can
        // appear together with it.
        if (IsOverdue(ws))
            builder.AddMarkupContent(243, "<span class=\"badge bg-warning text-dark ms-1\">Overdue</span>");
        if (_sourcesOffline.Contains(ws.Id))
            builder.AddMarkupContent(244, "<span class=\"badge bg-danger ms-1\" title=\"One or more source folders could not be found\">⚠ Source offline</span>");
        builder.CloseElement();

        // False when there is no schedule (Frequency None): the card then claims no automatic run.
        var showNextScheduled = ws.Schedule is null || ws.Schedule.Frequency != ScheduleFrequency.None;

        // With a stored run the card lists that run's figures; without one it shows the first-run
        // hint.
        if (last is not null)
        {
            builder.OpenElement(245, "dl");
            builder.AddAttribute(246, "class", "row row-cols-2 g-0 small mb-0");

            builder.OpenElement(247, "dt");
            builder.AddAttribute(248, "class", "col text-muted");
            // The label reads as last successful run only when the latest run succeeded; the date
            // shown is the run's start in server local time.
            builder.AddContent(249, last.Status == BackupRunStatus.Succeeded ? L["DlLastSuccessfulRun"].Value : L["DlLastRun"].Value);
            builder.CloseElement();
            builder.OpenElement(251, "dd");
            builder.AddAttribute(252, "class", "col");
            builder.AddContent(253, last.StartedAt.LocalDateTime.ToString("dd MMM HH:mm"));
            builder.CloseElement();

            builder.OpenElement(255, "dt");
            builder.AddAttribute(256, "class", "col text-muted");
            builder.AddContent(257, L["DlFilesWritten"]);
            builder.CloseElement();
            builder.OpenElement(259, "dd");
            builder.AddAttribute(260, "class", "col");
            builder.AddContent(261, last.FilesWritten);
            builder.CloseElement();

            builder.OpenElement(263, "dt");
            builder.AddAttribute(264, "class", "col text-muted");
            builder.AddContent(265, L["DlSkipped"]);
            builder.CloseElement();
            builder.OpenElement(267, "dd");
            builder.AddAttribute(268, "class", "col");
            builder.AddContent(269, last.FilesSkipped);
            builder.CloseElement();

            builder.OpenElement(271, "dt");
            builder.AddAttribute(272, "class", "col text-muted");
            builder.AddContent(273, L["DlDeleted"]);
            builder.CloseElement();
            builder.OpenElement(275, "dd");
            builder.AddAttribute(276, "class", "col");
            builder.AddContent(277, last.FilesDeleted);
            builder.CloseElement();

            builder.OpenElement(279, "dt");
            builder.AddAttribute(280, "class", "col text-muted");
            builder.AddContent(281, L["DlDataCopied"]);
            builder.CloseElement();
            builder.OpenElement(283, "dd");
            builder.AddAttribute(284, "class", "col");
            builder.AddContent(285, FormatBytes(last.BytesWritten));
            builder.CloseElement();

            if (last.Duration.HasValue)
            {
                builder.OpenElement(286, "dt");
                builder.AddAttribute(287, "class", "col text-muted");
                builder.AddContent(288, L["DlDuration"]);
                builder.CloseElement();
                builder.OpenElement(290, "dd");
                builder.AddAttribute(291, "class", "col");
                // The mm\:ss format prints only the minutes and seconds fields, so a run of 1 h 5
                // m 30 s shows as 05:30.
                builder.AddContent(292, last.Duration.Value.ToString(@"mm\:ss"));
                builder.CloseElement();
            }

            // showNextScheduled is also true for a null Schedule, and NextScheduled then prints
            // "-".
            if (showNextScheduled)
            {
                builder.OpenElement(293, "dt");
                builder.AddAttribute(294, "class", "col text-muted");
                builder.AddContent(295, L["DlNextScheduled"]);
                builder.CloseElement();
                builder.OpenElement(297, "dd");
                builder.AddAttribute(298, "class", "col");
                builder.AddContent(299, NextScheduled(ws, last));
                builder.CloseElement();
            }

            builder.CloseElement();

            // Failed runs show their message through BackupErrorTranslator in a red box; succeeded
            // runs that still carry a message show it as written in a yellow box; other statuses
            // show no message.
            if (last.Status == BackupRunStatus.Failed && last.ErrorMessage is not null)
            {
                builder.OpenElement(300, "div");
                builder.AddAttribute(301, "class", "alert alert-danger mt-2 mb-0 p-2 small");
                builder.AddContent(302, BackupErrorTranslator.Translate(last.ErrorMessage));
                builder.CloseElement();
            }
            else if (last.Status == BackupRunStatus.Succeeded && last.ErrorMessage is not null)
            {
                builder.OpenElement(303, "div");
                builder.AddAttribute(304, "class", "alert alert-warning mt-2 mb-0 p-2 small");
                builder.AddMarkupContent(305, "⚠\uFE0F ");
                builder.AddContent(306, last.ErrorMessage);
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(307, "<p class=\"text-muted small mb-0\">Hit <strong>Run now</strong> to start your first backup.</p>");
            if (showNextScheduled)
                builder.AddMarkupContent(308, "<p class=\"text-muted small mb-0\">Or wait - scheduled to run automatically.</p>");
        }

        builder.CloseElement();

        // Live progress
        var live = TryGetLiveProgress(ws.Id);
        // Taken from the stored latest run, not from events, so it turns on with the reload after
        // RunStarted and off with the reload after RunCompleted.
        var runningInHistory = last is not null && last.Status == BackupRunStatus.Running;
        var paused = _pausedNow.Contains(ws.Id);

        // The block shows with a live entry, or as an indeterminate bar when only the stored row
        // says Running.
        if (live is not null || runningInHistory)
        {
            builder.OpenElement(309, "div");
            builder.AddAttribute(310, "class", "px-3 pb-2 pt-1");

            if (live is not null)
            {
                builder.OpenElement(311, "div");
                builder.AddAttribute(312, "class", "d-flex justify-content-between align-items-center small text-muted mb-1");
                // Paused takes precedence over the phase. The Queued and Scanning branches match
                // the literal strings this page writes into its own entries, and any other phase
                // is printed as received, with its percentage.
                if (paused)
                {
                    builder.OpenElement(313, "span");
                    builder.AddContent(314, L["ProgressPaused"]);
                    builder.AddContent(315, " - ");
                    builder.AddContent(316, live.FilesChecked.ToString("N0"));
                    builder.AddContent(317, " / ");
                    builder.AddContent(318, live.FilesTotal.ToString("N0"));
                    builder.AddContent(319, " files");
                    builder.CloseElement();
                    builder.AddMarkupContent(321, "<span class=\"fst-italic text-warning-emphasis\">paused</span>");
                }
                else if (live.Phase == "Queued")
                {
                    builder.OpenElement(322, "span");
                    builder.AddContent(323, L["ProgressQueued"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(325, "<span class=\"fst-italic text-warning-emphasis\">queued</span>");
                }
                else if (live.Phase == "Scanning")
                {
                    builder.OpenElement(326, "span");
                    builder.AddContent(327, L["ProgressScanning"]);
                    builder.AddContent(328, " ");
                    builder.AddContent(329, live.FilesFound.ToString("N0"));
                    builder.AddContent(330, " ");
                    builder.AddContent(331, L["ProgressFilesFound"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(333, "<span class=\"fst-italic\">estimating…</span>");
                }
                else
                {
                    builder.OpenElement(334, "span");
                    builder.AddContent(335, live.Phase);
                    builder.AddContent(336, " - ");
                    builder.AddContent(337, live.FilesChecked.ToString("N0"));
                    builder.AddContent(338, " / ");
                    builder.AddContent(339, live.FilesTotal.ToString("N0"));
                    builder.AddContent(340, " files");
                    builder.CloseElement();
                    builder.OpenElement(342, "span");
                    builder.AddContent(343, live.PercentComplete);
                    builder.AddContent(344, "%");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(346, "div");
                builder.AddAttribute(347, "class", "progress");
                builder.AddAttribute(348, "style", "height:5px");
                if (paused)
                {
                    builder.OpenElement(349, "div");
                    builder.AddAttribute(350, "class", "progress-bar bg-warning");
                    builder.AddAttribute(351, "role", "progressbar");
                    // The width has a 2% floor so a bar at 0% is still visible, while
                    // aria-valuenow keeps the real figure.
                    builder.AddAttribute(352, "style", $"width:{Math.Max(2, live.PercentComplete)}%");
                    builder.AddAttribute(353, "aria-valuenow", live.PercentComplete);
                    builder.AddAttribute(354, "aria-valuemin", "0");
                    builder.AddAttribute(355, "aria-valuemax", "100");
                    builder.CloseElement();
                }
                else if (live.Phase == "Queued")
                {
                    // Queued and Scanning use full-width striped animated bars, since no
                    // percentage is known yet.
                    builder.AddMarkupContent(356, "<div class=\"progress-bar progress-bar-striped progress-bar-animated bg-warning\" style=\"width:100%\"></div>");
                }
                else if (live.Phase == "Scanning")
                {
                    builder.AddMarkupContent(357, "<div class=\"progress-bar progress-bar-striped progress-bar-animated bg-info\" style=\"width:100%\"></div>");
                }
                else
                {
                    builder.OpenElement(358, "div");
                    builder.AddAttribute(359, "class", "progress-bar bg-primary");
                    builder.AddAttribute(360, "role", "progressbar");
                    builder.AddAttribute(361, "style", $"width:{Math.Max(2, live.PercentComplete)}%; transition:width .4s ease");
                    builder.AddAttribute(362, "aria-valuenow", live.PercentComplete);
                    builder.AddAttribute(363, "aria-valuemin", "0");
                    builder.AddAttribute(364, "aria-valuemax", "100");
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The bytes line appears once progress reports any bytes.
                if (live.BytesWritten > 0)
                {
                    builder.OpenElement(365, "div");
                    builder.AddAttribute(366, "class", "small text-muted mt-1");
                    builder.AddContent(367, FormatBytes(live.BytesWritten));
                    builder.AddContent(368, " written");
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(369, "div");
                builder.AddAttribute(370, "class", "small text-muted mb-1");
                builder.AddContent(371, L["ProgressRunning"]);
                builder.CloseElement();
                builder.AddMarkupContent(373, "<div class=\"progress\" style=\"height:5px\"><div class=\"progress-bar progress-bar-striped progress-bar-animated bg-info\" style=\"width:100%\"></div></div>");
            }

            builder.CloseElement();
        }

        // Footer: run / stop buttons and the actions menu
        builder.OpenElement(374, "div");
        builder.AddAttribute(375, "class", "card-footer bg-transparent border-0 d-flex gap-2 align-items-center");
        // Any click in the footer closes an open menu. The menu wrapper below stops propagation,
        // so the toggle click does not reach this handler and close the menu it just opened.
        builder.AddAttribute(376, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDropdown));

        // The button follows stored state first: Stop while the latest run is Running, then the
        // disabled Queued button, otherwise Run now, which is disabled while starting.
        if (runningInHistory)
        {
            builder.OpenElement(377, "button");
            builder.AddAttribute(378, "class", "btn btn-danger btn-sm");
            builder.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StopRun(ws)));
            builder.AddAttribute(380, "disabled", _stoppingNow.Contains(ws.Id));
            builder.AddContent(381, _stoppingNow.Contains(ws.Id) ? L["BtnStopping"].Value : L["BtnStop"].Value);
            builder.CloseElement();
        }
        else if (_queuedNow.Contains(ws.Id))
        {
            builder.OpenElement(382, "button");
            builder.AddAttribute(383, "class", "btn btn-warning btn-sm text-dark");
            builder.AddAttribute(384, "disabled");
            builder.AddContent(385, L["BtnQueued"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(386, "button");
            builder.AddAttribute(387, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(388, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunNow(ws)));
            builder.AddAttribute(389, "disabled", _runningNow.Contains(ws.Id));
            builder.AddContent(390, _runningNow.Contains(ws.Id) ? L["BtnStarting"].Value : L["BtnRunNow"].Value);
            builder.CloseElement();
        }

        builder.OpenElement(391, "div");
        builder.AddAttribute(392, "class", "ms-auto");
        builder.AddAttribute(393, "style", "position:relative;display:inline-block");
        builder.AddEventStopPropagationAttribute(394, "onclick", true);
        builder.OpenElement(395, "button");
        builder.AddAttribute(396, "class", "btn btn-sm btn-outline-secondary px-2");
        builder.AddAttribute(397, "style", "line-height:1");
        builder.AddAttribute(398, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // Clicking the open card's toggle closes its menu; clicking another card's toggle
            // opens that menu and closes the first.
            _openDropdownId = _openDropdownId == ws.Id ? null : ws.Id;
        }));
        builder.AddAttribute(399, "title", "Actions");
        builder.AddMarkupContent(400, "⋮");
        builder.CloseElement();

        if (_openDropdownId == ws.Id)
        {
            builder.OpenElement(401, "ul");
            builder.AddAttribute(402, "class", "dropdown-menu show shadow");
            // The menu opens upward from the toggle, aligned to its right edge.
            builder.AddAttribute(403, "style", "position:absolute;right:0;bottom:100%;z-index:1050;min-width:190px;margin-bottom:2px");

            builder.OpenElement(404, "li");
            builder.OpenElement(405, "a");
            builder.AddAttribute(406, "class", "dropdown-item");
            builder.AddAttribute(407, "href", $"/workspaces/{ws.Id}/edit");
            builder.AddContent(408, L["MenuEdit"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(410, "li");
            builder.OpenElement(411, "a");
            builder.AddAttribute(412, "class", "dropdown-item");
            builder.AddAttribute(413, "href", $"/workspaces/{ws.Id}/history");
            builder.AddContent(414, L["MenuHistory"]);
            builder.CloseElement();
            builder.CloseElement();

            // Restore is offered only for incremental workspaces, as is the restore link in the
            // onboarding modal.
            if (ws.BackupMethod == BackupMethod.Incremental)
            {
                builder.OpenElement(415, "li");
                builder.OpenElement(416, "a");
                builder.AddAttribute(417, "class", "dropdown-item");
                builder.AddAttribute(418, "href", $"/workspaces/{ws.Id}/restore");
                builder.AddContent(419, L["MenuRestore"]);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(420, "li");
            builder.OpenElement(421, "button");
            builder.AddAttribute(422, "class", "dropdown-item");
            builder.AddEventStopPropagationAttribute(423, "onclick", true);
            builder.AddAttribute(424, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DashCloneWorkspace(ws.Id)));
            builder.AddContent(425, L["MenuClone"]);
            builder.CloseElement();
            builder.CloseElement();

            // Pause or Resume appears only while the stored latest run is Running; which of the
            // two depends on the _pausedNow mark.
            if (runningInHistory)
            {
                builder.AddMarkupContent(426, "<li><hr class=\"dropdown-divider\"></li>");
                if (_pausedNow.Contains(ws.Id))
                {
                    builder.OpenElement(427, "li");
                    builder.OpenElement(428, "button");
                    builder.AddAttribute(429, "class", "dropdown-item text-success");
                    builder.AddEventStopPropagationAttribute(430, "onclick", true);
                    builder.AddAttribute(431, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResumeRunFromMenu(ws.Id)));
                    builder.AddContent(432, L["MenuResume"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(433, "li");
                    builder.OpenElement(434, "button");
                    builder.AddAttribute(435, "class", "dropdown-item");
                    builder.AddEventStopPropagationAttribute(436, "onclick", true);
                    builder.AddAttribute(437, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PauseRunFromMenu(ws.Id)));
                    builder.AddContent(438, L["MenuPause"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.AddMarkupContent(439, "<li><hr class=\"dropdown-divider\"></li>");
            builder.OpenElement(440, "li");
            builder.OpenElement(441, "button");
            builder.AddAttribute(442, "class", "dropdown-item text-danger");
            builder.AddEventStopPropagationAttribute(443, "onclick", true);
            builder.AddAttribute(444, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _openDropdownId = null;
                // Delete only sets the target; the modal asks for confirmation before
                // DashExecuteDelete runs.
                _dashDeleteTarget = ws;
            }));
            builder.AddContent(445, L["MenuDelete"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRecentRuns(RenderTreeBuilder builder)
    {
        builder.OpenElement(446, "h2");
        builder.AddAttribute(447, "class", "h5 mb-3");
        builder.AddContent(448, L["RecentActivity"]);
        builder.CloseElement();

        builder.OpenElement(450, "div");
        builder.AddAttribute(451, "class", "table-responsive");
        builder.OpenElement(452, "table");
        builder.AddAttribute(453, "class", "table table-sm table-hover align-middle");

        builder.OpenElement(454, "thead");
        builder.AddAttribute(455, "class", "table-light");
        builder.OpenElement(456, "tr");
        builder.OpenElement(457, "th");
        builder.AddContent(458, L["ColBackup"]);
        builder.CloseElement();
        builder.OpenElement(460, "th");
        builder.AddContent(461, L["ColStarted"]);
        builder.CloseElement();
        builder.OpenElement(463, "th");
        builder.AddContent(464, L["ColDuration"]);
        builder.CloseElement();
        builder.OpenElement(466, "th");
        builder.AddContent(467, L["ColStatus"]);
        builder.CloseElement();
        builder.OpenElement(469, "th");
        builder.AddAttribute(470, "class", "text-end");
        builder.AddContent(471, L["ColWritten"]);
        builder.CloseElement();
        builder.OpenElement(473, "th");
        builder.AddAttribute(474, "class", "text-end");
        builder.AddContent(475, L["ColDeleted"]);
        builder.CloseElement();
        builder.OpenElement(477, "th");
        builder.AddAttribute(478, "class", "text-end");
        builder.AddContent(479, L["ColData"]);
        builder.CloseElement();
        builder.AddMarkupContent(480, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(482, "tbody");
        foreach (var run in _recentRuns)
        {
            // Runs can belong to trashed workspaces, so the lookup uses the index that includes
            // deleted ones; a run whose workspace is in neither list gets no badge.
            var workspace = _workspaceIndex.GetValueOrDefault(run.WorkspaceId);
            var isDeleted = workspace?.IsDeleted ?? false;
            // The run's own WorkspaceName takes precedence over the workspace record, and "-" is
            // shown when both are null.
            var name = run.WorkspaceName ?? workspace?.Name ?? "-";

            builder.OpenElement(483, "tr");

            builder.OpenElement(484, "td");
            builder.AddAttribute(485, "class", "small fw-semibold");
            builder.AddContent(486, name);
            if (isDeleted)
                builder.AddMarkupContent(487, "<span class=\"badge bg-secondary ms-1\" style=\"font-size:.65rem\">Deleted</span>");
            builder.CloseElement();

            builder.OpenElement(489, "td");
            builder.AddAttribute(490, "class", "small text-nowrap text-muted");
            builder.AddContent(491, run.StartedAt.LocalDateTime.ToString("dd MMM HH:mm:ss"));
            builder.CloseElement();

            builder.OpenElement(493, "td");
            builder.AddAttribute(494, "class", "small text-nowrap");
            builder.AddContent(495, run.Duration.HasValue ? run.Duration.Value.ToString(@"mm\:ss") : "-");
            builder.CloseElement();

            builder.OpenElement(497, "td");
            builder.OpenElement(498, "span");
            builder.AddAttribute(499, "class", "badge " + StatusClass(run));
            builder.AddContent(500, StatusLabel(run));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(502, "td");
            builder.AddAttribute(503, "class", "text-end small");
            builder.AddContent(504, run.FilesWritten);
            builder.CloseElement();

            builder.OpenElement(506, "td");
            builder.AddAttribute(507, "class", "text-end small");
            builder.AddContent(508, run.FilesDeleted);
            builder.CloseElement();

            builder.OpenElement(510, "td");
            builder.AddAttribute(511, "class", "text-end small text-nowrap");
            builder.AddContent(512, FormatBytes(run.BytesWritten));
            builder.CloseElement();

            builder.OpenElement(514, "td");
            builder.AddAttribute(515, "class", "text-end");
            builder.OpenElement(516, "a");
            builder.AddAttribute(517, "href", $"/workspaces/{run.WorkspaceId}/history");
            builder.AddAttribute(518, "class", "btn btn-outline-secondary btn-sm py-0 px-2 small");
            builder.AddMarkupContent(519, "History");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Failed runs get a translated detail row, and Interrupted or Succeeded runs with a
            // message get it unchanged in a warning row; colspan 8 matches the eight header cells.
            if (run.Status == BackupRunStatus.Failed && run.ErrorMessage is not null)
            {
                builder.OpenElement(520, "tr");
                builder.AddAttribute(521, "class", "table-danger");
                builder.OpenElement(522, "td");
                builder.AddAttribute(523, "colspan", "8");
                builder.AddAttribute(524, "class", "small text-danger py-1 ps-3");
                builder.AddMarkupContent(525, "↳ ");
                builder.AddContent(526, BackupErrorTranslator.Translate(run.ErrorMessage));
                builder.CloseElement();
                builder.CloseElement();
            }

            if ((run.Status == BackupRunStatus.Interrupted || run.Status == BackupRunStatus.Succeeded) && run.ErrorMessage is not null)
            {
                builder.OpenElement(527, "tr");
                builder.AddAttribute(528, "class", "table-warning");
                builder.OpenElement(529, "td");
                builder.AddAttribute(530, "colspan", "8");
                builder.AddAttribute(531, "class", "small py-1 ps-3");
                builder.AddMarkupContent(532, "↳ ");
                builder.AddContent(533, run.ErrorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(535, "p");
        builder.AddAttribute(536, "class", "text-muted small");
        // The localised format string receives the number of rows shown, at most 30.
        builder.AddContent(537, string.Format(L["ShowingLastRuns"].Value, _recentRuns.Count));
        builder.CloseElement();
    }

    private void RenderOnboardingSuccessModal(RenderTreeBuilder builder, BackupRun run, Workspace ws)
    {
        // Drawn as a plain div with d-block and a dark backdrop style instead of through
        // Bootstrap's script, and it stays until DismissOnboardingSuccess clears the flag.
        builder.OpenElement(538, "div");
        builder.AddAttribute(539, "class", "modal d-block");
        builder.AddAttribute(540, "tabindex", "-1");
        builder.AddAttribute(541, "style", "background:rgba(0,0,0,.5)");
        builder.OpenElement(542, "div");
        builder.AddAttribute(543, "class", "modal-dialog modal-dialog-centered");
        builder.AddAttribute(544, "style", "max-width:460px");
        builder.OpenElement(545, "div");
        builder.AddAttribute(546, "class", "modal-content");
        builder.OpenElement(547, "div");
        builder.AddAttribute(548, "class", "modal-body p-4");

        builder.OpenElement(549, "h4");
        builder.AddAttribute(550, "class", "fw-semibold mb-1");
        builder.AddContent(551, L["SuccessModalHeading"]);
        builder.CloseElement();

        builder.OpenElement(553, "p");
        builder.AddAttribute(554, "class", "text-muted small mb-3");
        builder.AddContent(555, run.FilesWritten);
        builder.AddMarkupContent(556, " files · ");
        builder.AddContent(557, FormatBytes(run.BytesWritten));
        builder.AddMarkupContent(558, " · completed in ");
        // This duration uses m\:ss, so a 5-second run prints 0:05 and hours are not shown.
        builder.AddContent(559, run.Duration?.ToString(@"m\:ss") ?? "-");
        builder.CloseElement();

        builder.OpenElement(561, "p");
        builder.AddAttribute(562, "class", "mb-3");
        builder.AddMarkupContent(563, "Your files are safe on ");
        builder.OpenElement(564, "strong");
        builder.AddContent(565, DestinationLabel(ws));
        builder.CloseElement();
        builder.AddMarkupContent(566, ".");
        builder.CloseElement();

        builder.OpenElement(568, "a");
        builder.AddAttribute(569, "href", $"/workspaces/{ws.Id}/history");
        builder.AddAttribute(570, "class", "btn btn-outline-secondary btn-sm mt-2");
        // Each link both navigates and dismisses the modal through its click callback.
        builder.AddAttribute(571, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissOnboardingSuccess));
        builder.AddMarkupContent(572, "Verify your first backup →");
        builder.CloseElement();

        if (ws.BackupMethod == BackupMethod.Incremental)
        {
            builder.OpenElement(573, "div");
            builder.AddAttribute(574, "class", "alert alert-light border mb-3 py-2 px-3");
            builder.AddMarkupContent(575, "<p class=\"small mb-1 fw-semibold\">Want to verify your backup is working?</p>");
            builder.OpenElement(576, "a");
            builder.AddAttribute(577, "href", $"/workspaces/{ws.Id}/restore");
            builder.AddAttribute(578, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(579, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissOnboardingSuccess));
            builder.AddMarkupContent(580, "Restore a test file");
            builder.CloseElement();
            builder.AddMarkupContent(582, "<p class=\"text-muted mb-0\" style=\"font-size:.75rem;margin-top:.35rem\">Restores one file to a temporary location so you can confirm it opens correctly.</p>");
            builder.CloseElement();
        }

        builder.OpenElement(583, "p");
        builder.AddAttribute(584, "class", "text-muted small mb-3");
        builder.AddContent(585, L["SuccessModalScheduleNudge"]);
        builder.CloseElement();

        builder.OpenElement(587, "div");
        builder.AddAttribute(588, "class", "d-flex gap-2 flex-wrap");
        builder.OpenElement(589, "a");
        builder.AddAttribute(590, "href", $"/workspaces/{ws.Id}/edit");
        builder.AddAttribute(591, "class", "btn btn-outline-primary btn-sm");
        builder.AddAttribute(592, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissOnboardingSuccess));
        builder.AddContent(593, L["SuccessModalSetSchedule"]);
        builder.CloseElement();
        builder.OpenElement(595, "button");
        builder.AddAttribute(596, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(597, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissOnboardingSuccess));
        builder.AddContent(598, L["SuccessModalDone"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDeleteModal(RenderTreeBuilder builder, Workspace target)
    {
        builder.OpenElement(599, "div");
        // Same hand-drawn modal pattern: Cancel clears the target and Confirm calls
        // DashExecuteDelete.
        builder.AddAttribute(600, "class", "modal d-block");
        builder.AddAttribute(601, "tabindex", "-1");
        builder.AddAttribute(602, "style", "background:rgba(0,0,0,.5)");
        builder.OpenElement(603, "div");
        builder.AddAttribute(604, "class", "modal-dialog modal-dialog-centered");
        builder.OpenElement(605, "div");
        builder.AddAttribute(606, "class", "modal-content");

        builder.OpenElement(607, "div");
        builder.AddAttribute(608, "class", "modal-header");
        builder.OpenElement(609, "h5");
        builder.AddAttribute(610, "class", "modal-title");
        builder.AddContent(611, L["ModalMoveToTrashTitle"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(613, "div");
        builder.AddAttribute(614, "class", "modal-body");
        builder.OpenElement(615, "p");
        builder.OpenElement(616, "strong");
        builder.AddContent(617, target.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(619, "<p class=\"text-muted small mb-0\">The backup configuration and full run history are preserved - you can restore or permanently delete it from the Trash at any time. No files will be removed from your backup destination.</p>");
        builder.CloseElement();

        builder.OpenElement(621, "div");
        builder.AddAttribute(622, "class", "modal-footer");
        builder.OpenElement(623, "button");
        builder.AddAttribute(624, "class", "btn btn-secondary");
        builder.AddAttribute(625, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDelete));
        builder.AddContent(626, L["ModalMoveToTrashCancel"]);
        builder.CloseElement();
        builder.OpenElement(628, "button");
        builder.AddAttribute(629, "class", "btn btn-danger");
        builder.AddAttribute(630, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DashExecuteDelete));
        builder.AddContent(631, L["ModalMoveToTrashConfirm"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lets the class-level attribute select interactive server rendering with prerendering off;
    /// the framework reads Mode to decide how to render this component.
    /// </summary>
    private sealed class InteractiveServerWithoutPrerenderAttribute : RenderModeAttribute
    {
        /// <summary>
        /// A new render mode instance is built on each read.
        /// </summary>
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(prerender: false);
    }
}
