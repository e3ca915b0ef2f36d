/*
 * Backs the Blazor page that creates, edits, clones and deletes a backup workspace. The route
 * parameters choose the mode at load. SourceId copies an existing workspace into a new, disabled
 * one, Id loads a workspace for editing, and with neither the form starts blank with defaults
 * taken from app settings. The form edits a flat WorkspaceFormModel, which converts to and from
 * the stored Workspace, including the megabyte-to-byte conversion for size rules. Save runs a
 * chain of checks that can stop early with an error or a prompt. The folder-warning and
 * non-empty-destination prompts continue by calling Save again with flags set, and a successful
 * save or delete notifies the backup trigger and returns to the list.
 */
using System.ComponentModel.DataAnnotations;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Engine;
using QuasaVo.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace QuasaVo.Dashboard.Components.Pages.Workspaces;

[Route("/workspaces/new")]
[Route("/workspaces/{Id:guid}/edit")]
[Route("/workspaces/clone/{SourceId:guid}")]
public partial class Edit : ComponentBase
{
    /// <summary>
    /// Creation is gated by licence tier: below Personal, only one workspace may exist. The check
    /// is made on load and made again on save.
    /// </summary>
    [Inject] private ILicenceService Licence { get; set; } = default!;
    [Inject] private IStringLocalizer<Edit> L { get; set; } = default!;
    [Inject] private IBackupTrigger Trigger { get; set; } = default!;
    [Inject] private IAppSettingsService AppSettings { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IFolderPicker FolderPicker { get; set; } = default!;
    /// <summary>
    /// Save and DeleteWorkspace take their repository from a new async scope built here, while page
    /// loading uses the injected WorkspaceRepo.
    /// </summary>
    [Inject] private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    [Inject] private IWorkspaceRepository WorkspaceRepo { get; set; } = default!;

    /// <summary>
    /// Id and SourceId come from the route templates above; the ":guid" constraint means that, when
    /// set, they always hold parsed Guid values.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }
    [Parameter] public Guid? SourceId { get; set; }

    private WorkspaceFormModel _model = new();
    /// <summary>
    /// True for both blank creation and cloning. It decides whether Save adds or updates, whether
    /// the tier gate applies, and whether a profile change resets the debounce.
    /// </summary>
    private bool _isNew;
    private bool _isClone;
    private bool _notFound;
    private bool _saving;
    private bool _confirmingDelete;
    private bool _deleting;
    private string? _errorMessage;
    /// <summary>
    /// Set by Save when the tier limit blocks a new workspace, so the upgrade prompt is shown
    /// instead of an error text.
    /// </summary>
    private bool _showTierUpgrade;
    private bool _sourceFolderInvalid;
    private bool _destFolderInvalid;
    /// <summary>
    /// Non-null after Save found missing folders. While it is non-null Save skips the folder
    /// existence probe, which is how ConfirmSaveDespiteWarnings lets the second attempt through.
    /// </summary>
    private FolderWarnings? _folderWarnings;
    private Guid? _loadedEditId; // tracks which Id was last loaded in edit mode, guards against spurious OnParametersSet re-loads
    /// <summary>
    /// When non-null, the mirror destination at this path already has content, and the page waits
    /// for the user to keep, delete, move or replace it; each of those choices clears it.
    /// </summary>
    private string? _destNonEmptyPath;
    /// <summary>
    /// Once true, Save skips the non-empty destination check for the rest of the page's life; only
    /// OnDestPickNewFolder sets it back to false.
    /// </summary>
    private bool _destConflictResolved;
    /// <summary>
    /// Copied into MirrorPreserveExtraAtDest on save, but only when the conflict was resolved; it
    /// is true when the user chose to keep the existing content.
    /// </summary>
    private bool _destPreserveExisting;
    private bool _destConfirmDelete;
    private bool _destShowMoveInput;
    private string? _destMoveError;
    private bool _destMoveInProgress;
    /// <summary>
    /// Guidance text shown when the folder picker is unavailable or was cancelled; each browse
    /// clears it first.
    /// </summary>
    private string? _pickerHint;

    protected override async Task OnInitializedAsync()
    {
        // OnInitializedAsync runs before the first OnParametersSetAsync, so in edit mode the load
        // there finds _loadedEditId already matching and skips.
        await LoadPageAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        // OnParametersSet is called both on first init AND when route params change
        // while the component is already mounted; only an existing workspace in edit mode is reloaded here.
        if (!SourceId.HasValue && Id.HasValue && !_isNew && !_isClone)
        {
            // In edit mode: only reload if we haven't already loaded this specific Id.
            // OnParametersSet fires on every parameter refresh (including EditContext validation
            // updates), which would otherwise wipe the form back to the DB state mid-edit.
            if (_loadedEditId == Id) return;
            // Reached only when the route moves to a different Id while the page stays mounted,
            // for example going from one workspace's edit page to another's.
            await LoadExistingWorkspaceAsync();
        }
    }

    /// <summary>Shared initial load logic. Called from OnInitializedAsync.</summary>
    private async Task LoadPageAsync()
    {
        if (SourceId.HasValue)
        {
            // A clone counts as new, so Save adds rather than updates and applies the tier gate,
            // which this method returns before reaching.
            _isNew = true;
            _isClone = true;
            var source = await WorkspaceRepo.GetByIdAsync(SourceId.Value);
            // A missing source workspace leaves _model at its blank defaults and only flags the
            // page as not found.
            if (source is null) { _notFound = true; return; }
            _model = WorkspaceFormModel.From(source);
            // Example: cloning "Photos" gives "Copy of Photos"; Save's unique-name check still
            // rejects it if that name is already taken.
            _model.Name = "Copy of " + source.Name;
            _model.IsEnabled = false; // clone starts disabled
            return;
        }

        // Neither SourceId nor Id means a blank workspace; otherwise Id selects an existing one.
        _isNew = !Id.HasValue;

        if (_isNew)
        {
            var settings = AppSettings.Current;
            // Only these three fields come from app settings; every other field keeps the
            // WorkspaceFormModel initializer defaults.
            _model.DebounceSeconds = settings.DefaultDebounceSeconds;
            _model.ScheduleTimeOfDayHour = settings.DefaultScheduleHour;
            _model.ScheduleTimeOfDayMinute = settings.DefaultScheduleMinute;
        }
        else
        {
            await LoadExistingWorkspaceAsync();
        }

        // A user below the Personal tier who already has one workspace is sent back to the list.
        // replace: true replaces the current history entry, so Back does not return to this page.
        if (_isNew && !Licence.IsAtLeast(LicenceTier.Personal))
        {
            var existing = await WorkspaceRepo.GetAllAsync();
            if (existing.Count >= 1) Nav.NavigateTo("/workspaces", replace: true);
        }
    }

    /// <summary>Loads the existing workspace for Id into _model and records which Id was loaded.</summary>
    private async Task LoadExistingWorkspaceAsync()
    {
        // Cleared first, so a successful reload after an earlier not-found result shows the form
        // again.
        _notFound = false;
        var ws = await WorkspaceRepo.GetByIdAsync(Id!.Value);
        // The Id is recorded even when the workspace is not found, so later parameter refreshes
        // don't query the repository again for the same missing Id.
        if (ws is null) { _notFound = true; _loadedEditId = Id; return; }
        _model = WorkspaceFormModel.From(ws);
        // Remembered so Save can tell whether an edited mirror workspace's destination changed,
        // which decides whether the non-empty destination check runs.
        _originalDestPath = ws.NasDestinationPath;
        _loadedEditId = Id;
    }

    /// <summary>
    /// Converts any mapped drive letters (e.g. T:\, Z:) to their UNC equivalent before saving,
    /// because the backup engine may run as a different user account where the mapped drive doesn't exist.
    /// UNC paths (\\server\share) are stored as-is so no conversion needed.
    /// </summary>
    private async Task NormalizeMappedPathsAsync()
    {
        // Normalize any mapped drive letters to UNC paths
        for (int i = 0; i < _model.SourceFolders.Count; i++)
        {
            // Blank rows are skipped here and stay in the list; the checks in Save and the
            // conversion in ToWorkspace or ApplyTo filter them out later.
            if (!string.IsNullOrWhiteSpace(_model.SourceFolders[i]))
                _model.SourceFolders[i] = await PathResolution.ResolveToUncIfNeededAsync(_model.SourceFolders[i]);
        }
        // The resolved paths are written back into _model, so the form shows the UNC form even if
        // Save stops on a later check.
        if (!string.IsNullOrWhiteSpace(_model.NasDestinationPath))
            _model.NasDestinationPath = await PathResolution.ResolveToUncIfNeededAsync(_model.NasDestinationPath);
    }

    /// <summary>
    /// Progress text shown during Save; each stage sets a localized message and re-renders before
    /// its slow step.
    /// </summary>
    private string _savingStatus = string.Empty;
    /// <summary>
    /// Folder the user types or picks for OnDestMoveContent; it is trimmed before use.
    /// </summary>
    private string _destMoveTarget = string.Empty;
    /// <summary>
    /// Destination path as loaded in edit mode; it stays empty for new and cloned workspaces.
    /// </summary>
    private string _originalDestPath = string.Empty;

    // Holds folder warning state so the pre-save check runs only once (first attempt).
    // The second attempt sees _folderWarnings != null and skips the check, saving directly.


    // ── Save ─────────────────────────────────────────────────────────────
    private async Task Save()
    {
        // This flag stops a second save (a second click or submit) from starting while one is in
        // progress.
        if (_saving) return;
        // Every return inside the try still runs the finally block, so this flag and the status
        // text are reset whenever Save exits.
        _saving = true;
        _savingStatus = L["SavingStatusPreparing"].Value;
        _errorMessage = null;
        _showTierUpgrade = false;
        _sourceFolderInvalid = false;
        _destFolderInvalid = false;
        // Rendering now shows the preparing status and the cleared errors before the first awaited
        // repository call.
        await InvokeAsync(StateHasChanged);

        try
        {
            // The scope and its repository are disposed when Save exits, whichever return or
            // exception ends it.
            await using var scope = ScopeFactory.CreateAsyncScope();
            var workspaceRepo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();

            // Tier gate for new workspaces
            if (_isNew && !Licence.IsAtLeast(LicenceTier.Personal))
            {
                var existing = await workspaceRepo.GetAllAsync();
                // Matches the gate in LoadPageAsync, so a page opened before another workspace was
                // added is still blocked at save; clones reach this check too.
                if (existing.Count >= 1) { _showTierUpgrade = true; return; }
            }

            // Normalize any mapped drive letters (T:, Z:, etc.) to UNC before saving.
            _savingStatus = L["SavingStatusCheckingPaths"].Value;
            await InvokeAsync(StateHasChanged);
            // Normalizing first means every check below, including the same-folder and
            // duplicate-destination comparisons, sees the UNC form of a mapped drive path.
            await NormalizeMappedPathsAsync();

            // Blank rows left by AddFolder are ignored, so a form with only empty source rows
            // counts as having no source.
            var nonEmptySources = _model.SourceFolders.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            if (nonEmptySources.Count == 0)
            {
                _sourceFolderInvalid = true;
                _errorMessage = "At least one source folder is required. Add the folder you want to back up.";
                return;
            }
            if (string.IsNullOrWhiteSpace(_model.NasDestinationPath))
            {
                _destFolderInvalid = true;
                _errorMessage = "A backup storage folder is required. Enter the path to your network drive or external drive.";
                return;
            }

            // Unified path validation - rejects system folders, UNC admin shares, etc.
            foreach (var src in nonEmptySources)
            {
                // A non-null result is the error text to show; the first invalid source stops the
                // save.
                if (await WorkspacePathValidation.ValidateWorkspacePathAsync(src) is { } bad)
                {
                    _sourceFolderInvalid = true;
                    _errorMessage = bad;
                    return;
                }
            }
            if (await WorkspacePathValidation.ValidateWorkspacePathAsync(_model.NasDestinationPath) is { } badDest)
            {
                _destFolderInvalid = true;
                _errorMessage = badDest;
                return;
            }

            // Reject if any source folder is identical to the destination folder -
            // this would cause infinite live-sync recursion and corrupt the backup.
            var destNorm = _model.NasDestinationPath.Trim()
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The comparison is case-insensitive after trimming whitespace and trailing
            // separators, so "D:\Photos\" and "d:\photos" count as the same folder.
            foreach (var src in nonEmptySources)
            {
                var srcNorm = src.Trim()
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (string.Equals(srcNorm, destNorm, StringComparison.OrdinalIgnoreCase))
                {
                    _sourceFolderInvalid = true;
                    _destFolderInvalid = true;
                    _errorMessage = "A source folder and the backup destination cannot be the same folder - "
                        + "files would be backed up on top of themselves.";
                    return;
                }
            }

            // Unique name check, then duplicate destination check - each workspace must have a unique NasDestinationPath
            var currentId = _isNew ? (Guid?)null : Id;
            // currentId excludes the workspace being edited, so it can keep its own name; for new
            // and cloned workspaces every existing name counts.
            var nameTaken = await workspaceRepo.ExistsWithNameAsync(_model.Name, currentId);
            if (nameTaken)
            {
                _errorMessage = $"A backup named \"{_model.Name}\" already exists. Please choose a different name.";
                return;
            }

            var allWorkspaces = await workspaceRepo.GetAllAsync();
            // Stored paths get the same trailing-separator trim, so "\\nas\backup\" in another
            // workspace conflicts with "\\nas\backup" here. The edited workspace itself is skipped
            // by Id.
            var conflicting = allWorkspaces.FirstOrDefault(w =>
                (currentId == null || w.Id != currentId) &&
                string.Equals(
                    w.NasDestinationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    destNorm,
                    StringComparison.OrdinalIgnoreCase));
            if (conflicting is not null)
            {
                _destFolderInvalid = true;
                _errorMessage = $"The folder \"{destNorm}\" is already used by backup \"{conflicting.Name}\". "
                    + "Each backup must have its own destination folder to avoid overwriting each other's files.";
                return;
            }

            // Folder existence warnings (shown once before first save)
            if (_folderWarnings is null)
            {
                // Any non-null _folderWarnings, however it was set, skips this probe block.
                var destTrimmed = _model.NasDestinationPath.Trim();
                var destMissing = false;
                if (!string.IsNullOrWhiteSpace(destTrimmed))
                {
                    // Only a definite NotFound counts as missing; any other probe result lets the
                    // save go ahead.
                    destMissing = await NetworkPathHelper.ProbeDirectoryExistsAsync(destTrimmed) == NetworkPathHelper.PathProbeResult.NotFound;
                    // Unknown = NAS sleeping or slow; don't warn - just save and let engine retry
                }

                var srcMissing = new List<string>();
                foreach (var src in _model.SourceFolders.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    var trimmed = src.Trim();
                    if (await NetworkPathHelper.ProbeDirectoryExistsAsync(trimmed) == NetworkPathHelper.PathProbeResult.NotFound)
                        srcMissing.Add(trimmed);
                }

                // Stopping here saves nothing. The page shows the warnings, and the user either
                // confirms, which calls Save again, or cancels, which clears them.
                if (destMissing || srcMissing.Count > 0)
                {
                    _folderWarnings = new FolderWarnings { DestinationMissing = destMissing, SourcesMissing = srcMissing };
                    return;
                }
            }

            // Non-empty destination check - for Smart Sync (mirror) backups only.
            // Skip if already resolved in this form session, if destination is unchanged
            // (editing an existing backup), or if destination does not exist yet.
            if (!_destConflictResolved
                && _model.BackupMethod == BackupMethod.Mirror)
            {
                var destCheck = _model.NasDestinationPath.Trim();
                // A new or cloned workspace always counts as changed. An edited one counts only
                // when its trimmed path differs, case-insensitively, from the loaded path, so
                // re-saving a mirror backup over its own files does not prompt.
                var destChanged = _isNew || !string.Equals(
                    destCheck, _originalDestPath, StringComparison.OrdinalIgnoreCase);
                if (destChanged && Directory.Exists(destCheck))
                {
                    try
                    {
                        // A single file or subfolder at the top level is enough to prompt. If
                        // enumeration throws, the empty catch below lets the save continue without
                        // the prompt.
                        var hasFiles = Directory.EnumerateFileSystemEntries(destCheck).Any();
                        if (hasFiles)
                        {
                            _destNonEmptyPath = destCheck;
                            StateHasChanged();
                            return; // show the warning - user must choose an action
                        }
                    }
                    catch { }
                }
            }

            // Cleared only after all checks pass, so a later Save on this page would probe the
            // folders again.
            _folderWarnings = null;

            _savingStatus = L["SavingStatusSaving"].Value;
            await InvokeAsync(StateHasChanged);

            Workspace? savedWorkspace;
            if (_isNew)
            {
                savedWorkspace = _model.ToWorkspace();
                // When no conflict was resolved, MirrorPreserveExtraAtDest keeps whatever value
                // ToWorkspace leaves it with.
                if (_destConflictResolved) savedWorkspace.MirrorPreserveExtraAtDest = _destPreserveExisting;
                await workspaceRepo.AddAsync(savedWorkspace);
            }
            else
            {
                // The workspace is read again in this scope and only the form's fields are copied
                // onto it, so properties the form does not hold keep their stored values.
                var ws = await workspaceRepo.GetByIdAsync(Id!.Value);
                // If the workspace no longer exists, the page shows not found and nothing is
                // written.
                if (ws is null) { _notFound = true; return; }
                _model.ApplyTo(ws);
                if (_destConflictResolved) ws.MirrorPreserveExtraAtDest = _destPreserveExisting;
                await workspaceRepo.UpdateAsync(ws);
                savedWorkspace = ws;
            }

            // The trigger is told about the saved workspace before navigation. If this call
            // throws, the catch shows its message although the repository write has already
            // happened.
            await Trigger.NotifyWorkspaceChangedAsync(savedWorkspace);
            Nav.NavigateTo("/workspaces");
        }
        catch (Exception ex) { _errorMessage = ex.Message; }
        finally
        {
            _saving = false;
            _savingStatus = string.Empty;
        }
    }

    /// <summary>User acknowledged the folder warnings and wants to save anyway.</summary>
    private async Task ConfirmSaveDespiteWarnings()
    {
        // Keep _folderWarnings non-null so Save() skips the folder existence check.
        _folderWarnings ??= new FolderWarnings();
        // Save is awaited, so the page renders its final state (saving cleared, _errorMessage
        // set when it stops or throws) once it returns.
        await Save();
    }

    private void CancelFolderWarnings()
    {
        // Clearing the warnings means the next Save probes the folders again.
        _folderWarnings = null;
        // Nothing saved - Save() already aborted before writing to DB.
        // The form is unchanged; the user can fix folder paths and re-save.
    }


    /// <summary>
    /// Marks the conflict resolved with the existing content kept, then runs the whole of Save
    /// again; the earlier checks repeat, but the non-empty check is skipped.
    /// </summary>
    private async Task OnDestKeepContent()
    {
        _destPreserveExisting = true;
        _destConflictResolved = true;
        _destNonEmptyPath = null;
        await Save();
    }

    /// <summary>
    /// Clears the destination so the user enters a new one. Save fails the required-destination
    /// check until they do, and the non-empty check runs again for the new path.
    /// </summary>
    private void OnDestPickNewFolder()
    {
        _model.NasDestinationPath = string.Empty;
        _destNonEmptyPath = null;
        _destConflictResolved = false;
    }

    private async Task OnDestDeleteContent()
    {
        // Returns without doing anything once the prompt has already been resolved.
        if (_destNonEmptyPath is null) return;
        try
        {
            var path = _destNonEmptyPath;
            // The file system work runs on a thread-pool thread through Task.Run. Only the
            // top-level entries are listed, and subfolders are removed recursively.
            await Task.Run(() =>
            {
                foreach (var entry in Directory.GetFileSystemEntries(path))
                {
                    if (File.Exists(entry)) File.Delete(entry);
                    else if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                }
            });
            // These flags are set only after every entry is deleted. On any exception the prompt
            // stays open and the message goes to _destMoveError, while entries deleted before the
            // failure stay deleted.
            _destPreserveExisting = false;
            _destConflictResolved = true;
            _destNonEmptyPath = null;
            _destConfirmDelete = false;
            await Save();
        }
        catch (Exception ex) { _destMoveError = ex.Message; _destConfirmDelete = false; }
    }

    private async Task OnDestMoveContent()
    {
        // Does nothing until a move target has been entered or picked.
        if (_destNonEmptyPath is null || string.IsNullOrWhiteSpace(_destMoveTarget)) return;
        _destMoveInProgress = true;
        _destMoveError = null;
        try
        {
            var src = _destNonEmptyPath;
            var dst = _destMoveTarget.Trim();
            await Task.Run(() =>
            {
                // Creates the target and any missing parent folders; a target that already exists
                // is reused.
                Directory.CreateDirectory(dst);
                foreach (var entry in Directory.GetFileSystemEntries(src))
                {
                    var name = Path.GetFileName(entry);
                    var dstPath = Path.Combine(dst, name);
                    // overwrite: false makes a file name clash throw, which ends the move and
                    // shows the error.
                    if (File.Exists(entry)) File.Move(entry, dstPath, overwrite: false);
                    else if (Directory.Exists(entry))
                    {
                        // Directory.Move cannot cross volumes: there the folder's files are moved
                        // one by one (File.Move copies across), then the emptied folder is removed.
                        try { Directory.Move(entry, dstPath); }
                        catch (IOException) when (!Path.Exists(dstPath))
                        {
                            // The when filter enters this fallback only if nothing exists at
                            // dstPath, so a name clash still throws. Prepend(entry) adds the root
                            // itself, whose relative path "." creates dstPath, and empty
                            // subfolders are recreated as well.
                            foreach (var dir in Directory.GetDirectories(entry, "*", SearchOption.AllDirectories).Prepend(entry))
                                Directory.CreateDirectory(Path.Combine(dstPath, Path.GetRelativePath(entry, dir)));
                            foreach (var file in Directory.GetFiles(entry, "*", SearchOption.AllDirectories))
                                File.Move(file, Path.Combine(dstPath, Path.GetRelativePath(entry, file)));
                            // Runs only after every file has moved, when only empty folders remain
                            // under entry.
                            Directory.Delete(entry, recursive: true);
                        }
                    }
                }
            });
            // As in the delete path, content moved before a failure stays moved and the prompt
            // remains open.
            _destPreserveExisting = false;
            _destConflictResolved = true;
            _destNonEmptyPath = null;
            _destMoveInProgress = false;
            await Save();
        }
        catch (Exception ex) { _destMoveError = ex.Message; _destMoveInProgress = false; }
    }

    private async Task BrowseDestMoveTargetFolder()
    {
        // With no picker available this returns silently, unlike the source and destination browse
        // buttons, which set a hint.
        if (!FolderPicker.IsAvailable) return;
        var picked = await FolderPicker.PickAsync("Select folder to move existing destination content into");
        if (picked is not null) { _destMoveTarget = picked; _destMoveError = null; }
    }
    private async Task DeleteWorkspace()
    {
        // Only an existing workspace can be deleted; the new and clone routes carry no Id.
        if (!Id.HasValue) return;
        _deleting = true;
        try
        {
            // Any backup run for this workspace is cancelled before its record is removed.
            await Trigger.CancelRunAsync(Id.Value);
            await using var scope = ScopeFactory.CreateAsyncScope();
            var repo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
            await repo.DeleteAsync(Id.Value);
            // NotifyWorkspaceChangedAsync with a disabled stub so the trigger stops watching this workspace.
            var stub = new Workspace { Id = Id.Value, IsEnabled = false, Name = _model.Name,
                SourceFolders = [], NasDestinationPath = string.Empty };
            await Trigger.NotifyWorkspaceChangedAsync(stub);
            Nav.NavigateTo("/workspaces");
        }
        catch (Exception ex) { _errorMessage = ex.Message; _deleting = false; _confirmingDelete = false; }
    }

    // ── Folder list helpers ───────────────────────────────────────────────
    private void AddFolder() => _model.SourceFolders.Add(string.Empty);
    /// <summary>
    /// The index comes from the rendered row. Removing the last row leaves an empty list, which
    /// Save then reports as a missing source.
    /// </summary>
    private void RemoveFolder(int idx) => _model.SourceFolders.RemoveAt(idx);

    // ── Form models ───────────────────────────────────────────────────────

    private sealed class FolderWarnings
    {
        public bool DestinationMissing { get; init; }
        /// <summary>
        /// Trimmed paths of source folders whose probe returned NotFound, in form order.
        /// </summary>
        public List<string> SourcesMissing { get; init; } = [];
    }

    /// <summary>
    /// Flat, mutable form state bound to the inputs. Schedule and retention are split into separate
    /// fields, and size rules are held in megabytes and converted back to bytes on save.
    /// </summary>
    private sealed class WorkspaceFormModel
    {
        [Required(ErrorMessage = "Name is required.")]
        [MaxLength(200)] public string Name { get; set; } = string.Empty;

        public WorkspaceProfile Profile { get; set; } = WorkspaceProfile.Archive;
        public BackupMethod BackupMethod { get; set; } = BackupMethod.Mirror;
        public List<string> SourceFolders { get; set; } = [];
        public string NasDestinationPath { get; set; } = string.Empty;
        /// <summary>
        /// These initializers are the blank-form defaults; LoadPageAsync then replaces the debounce
        /// and schedule time with the app settings values.
        /// </summary>
        public int DebounceSeconds { get; set; } = 30;
        public bool TriggerOnFileChanges { get; set; } = true;
        public bool IsEnabled { get; set; } = true;

        // Schedule
        public ScheduleFrequency ScheduleFrequency { get; set; } = ScheduleFrequency.None;
        public int ScheduleEvery { get; set; } = 1;
        public int ScheduleTimeOfDayHour { get; set; } = 2;
        public int ScheduleTimeOfDayMinute { get; set; } = 0;
        public int ScheduleDayOfWeek { get; set; } = 1;

        // Retention
        public int RetentionMaxVersions { get; set; } = 10;
        /// <summary>
        /// Kept even when RetentionNoAgeLimit is true, so unticking that option brings back a
        /// number; BuildRetentionPolicy ignores this field in that case.
        /// </summary>
        public int RetentionMaxAgeDays { get; set; } = 90;
        public bool RetentionNoAgeLimit { get; set; }

        public List<ExclusionRule> ExclusionRules { get; set; } = [];
        public List<InclusionRule> InclusionRules { get; set; } = [];
        public bool UseVss { get; set; }

        private BackupSchedule BuildSchedule() => new()
        {
            Frequency = ScheduleFrequency,
            Every = ScheduleEvery,
            TimeOfDayHour = ScheduleTimeOfDayHour,
            TimeOfDayMinute = ScheduleTimeOfDayMinute,
            DayOfWeek = ScheduleDayOfWeek
        };

        /// <summary>
        /// Example: with NoAgeLimit false and 90 days, MaxAgeDays is 90; with NoAgeLimit true,
        /// MaxAgeDays is null whatever RetentionMaxAgeDays holds.
        /// </summary>
        private RetentionPolicy BuildRetentionPolicy() => new()
        {
            MaxVersions = RetentionMaxVersions,
            MaxAgeDays = RetentionNoAgeLimit ? null : RetentionMaxAgeDays
        };

        /// <summary>
        /// Reverses ToWorkspace. An empty source list becomes one blank row so the form has an
        /// input, and a null MaxAgeDays becomes 90 days with no-age-limit ticked. Size rules show
        /// whole megabytes: 1,572,864 bytes shows as 1, because integer division truncates, and an
        /// unparseable value is shown unchanged.
        /// </summary>
        public static WorkspaceFormModel From(Workspace ws) => new()
        {
            Name = ws.Name,
            Profile = ws.Profile,
            BackupMethod = ws.BackupMethod,
            SourceFolders = ws.SourceFolders.Any() ? ws.SourceFolders.ToList() : [string.Empty],
            NasDestinationPath = ws.NasDestinationPath,
            DebounceSeconds = ws.DebounceSeconds,
            TriggerOnFileChanges = ws.TriggerOnFileChanges,
            IsEnabled = ws.IsEnabled,
            ScheduleFrequency = ws.Schedule.Frequency,
            ScheduleEvery = ws.Schedule.Every,
            ScheduleTimeOfDayHour = ws.Schedule.TimeOfDayHour,
            ScheduleTimeOfDayMinute = ws.Schedule.TimeOfDayMinute,
            ScheduleDayOfWeek = ws.Schedule.DayOfWeek,
            RetentionMaxVersions = ws.RetentionPolicy.MaxVersions,
            RetentionMaxAgeDays = ws.RetentionPolicy.MaxAgeDays ?? 90,
            RetentionNoAgeLimit = ws.RetentionPolicy.MaxAgeDays is null,
            ExclusionRules = ws.ExclusionRules.Select(r => new ExclusionRule
            {
                Type  = r.Type,
                // Display MB instead of raw byte count in the UI.
                Value = r.Type == ExclusionRuleType.MaxFileSizeBytes
                    ? (long.TryParse(r.Value, out var b) ? (b / 1_048_576).ToString() : r.Value)
                    : r.Value,
                Label = r.Label
            }).ToList(),
            InclusionRules = ws.InclusionRules.Select(r => new InclusionRule
            {
                Type = r.Type,
                Value = r.Type == ExclusionRuleType.MaxFileSizeBytes
                    ? (long.TryParse(r.Value, out var b) ? (b / 1_048_576).ToString() : r.Value)
                    : r.Value,
                Label = r.Label
            }).ToList(),
            UseVss = ws.UseVss
        };

        /// <summary>
        /// Used for new workspaces: blank source rows are dropped, and the name and destination are
        /// trimmed.
        /// </summary>
        public Workspace ToWorkspace() => new()
        {
            Name = Name.Trim(),
            Profile = Profile,
            BackupMethod = BackupMethod,
            SourceFolders = SourceFolders.Where(f => !string.IsNullOrWhiteSpace(f)).ToList(),
            NasDestinationPath = NasDestinationPath.Trim(),
            DebounceSeconds = DebounceSeconds,
            TriggerOnFileChanges = TriggerOnFileChanges,
            IsEnabled = IsEnabled,
            Schedule = BuildSchedule(),
            RetentionPolicy = BuildRetentionPolicy(),
            ExclusionRules = BuildExclusionRules(),
            InclusionRules = BuildInclusionRules(),
            UseVss = UseVss
        };

        /// <summary>
        /// Same mapping as ToWorkspace but onto an existing entity, so its Id and any property not
        /// assigned here keep their values.
        /// </summary>
        public void ApplyTo(Workspace ws)
        {
            ws.Name = Name.Trim();
            ws.Profile = Profile;
            ws.BackupMethod = BackupMethod;
            ws.SourceFolders = SourceFolders.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            ws.NasDestinationPath = NasDestinationPath.Trim();
            ws.DebounceSeconds = DebounceSeconds;
            ws.TriggerOnFileChanges = TriggerOnFileChanges;
            ws.IsEnabled = IsEnabled;
            ws.Schedule = BuildSchedule();
            ws.RetentionPolicy = BuildRetentionPolicy();
            ws.ExclusionRules = BuildExclusionRules();
            ws.InclusionRules = BuildInclusionRules();
            ws.UseVss = UseVss;
        }

        /// <summary>
        /// Rules with a blank value are dropped. Example: a size rule of "100" is stored as
        /// 104857600 bytes, while an unparseable size stays as typed; values of other types are
        /// trimmed.
        /// </summary>
        private List<InclusionRule> BuildInclusionRules() =>
            InclusionRules.Where(r => !string.IsNullOrWhiteSpace(r.Value))
                .Select(r => new InclusionRule
                {
                    Type = r.Type,
                    Value = r.Type == ExclusionRuleType.MaxFileSizeBytes
                        ? (long.TryParse(r.Value, out var m) ? (m * 1_048_576).ToString() : r.Value)
                        : r.Value.Trim(),
                    Label = r.Label
                }).ToList();

        /// <summary>
        /// Same conversion as BuildInclusionRules, applied to the exclusion list.
        /// </summary>
        private List<ExclusionRule> BuildExclusionRules() =>
            ExclusionRules.Where(r => !string.IsNullOrWhiteSpace(r.Value))
                .Select(r => new ExclusionRule
                {
                    Type = r.Type,
                    // MaxFileSizeBytes stores raw bytes internally - convert MB input back.
                    Value = r.Type == ExclusionRuleType.MaxFileSizeBytes
                        ? (long.TryParse(r.Value, out var mb) ? (mb * 1_048_576).ToString() : r.Value)
                        : r.Value.Trim(),
                    Label = r.Label
                }).ToList();
    }

    // ── Exclusion presets ─────────────────────────────────────────────────

    private static IReadOnlyList<ExclusionRule> LightroomPreset() =>
    [
        new ExclusionRule(ExclusionRuleType.FolderName, "Lightroom Catalog Previews.lrdata", "LR preview cache"),
        new ExclusionRule(ExclusionRuleType.FolderName, "Smart Previews.lrdata",             "LR smart previews"),
        new ExclusionRule(ExclusionRuleType.FolderName, "Lightroom Catalog Temp.lrdata",     "LR temp cache"),
        new ExclusionRule(ExclusionRuleType.GlobPattern, "**/*.lrcat-journal",                "LR journal lock"),
    ];

    /// <summary>
    /// Each preset call builds a fresh list, and ApplyPreset adds copies, so the form never holds
    /// these instances.
    /// </summary>
    private static IReadOnlyList<ExclusionRule> PremierePreset() =>
    [
        new ExclusionRule(ExclusionRuleType.FolderName, "Adobe Premiere Pro Preview Files", "Premiere preview cache"),
        new ExclusionRule(ExclusionRuleType.FolderName, "Media Cache Files",                "Premiere media cache"),
        new ExclusionRule(ExclusionRuleType.FolderName, "Media Cache",                      "Premiere cache DB"),
        new ExclusionRule(ExclusionRuleType.FileExtension, ".cfa",                          "Premiere conform audio"),
        new ExclusionRule(ExclusionRuleType.FileExtension, ".pek",                          "Premiere peak data"),
    ];

    private static IReadOnlyList<ExclusionRule> DaVinciPreset() =>
    [
        new ExclusionRule(ExclusionRuleType.FolderName, "CacheClip",           "Resolve clip cache"),
        new ExclusionRule(ExclusionRuleType.FolderName, "Fusion",              "Resolve Fusion cache"),
        new ExclusionRule(ExclusionRuleType.FolderName, ".gallery",            "Resolve gallery"),
        new ExclusionRule(ExclusionRuleType.GlobPattern, "**/*.drx",           "Resolve project lock"),
    ];

    /// <summary>
    /// Adds only rules whose type and value, compared case-insensitively, are not already present,
    /// so applying a preset twice adds nothing the second time. Existing rules and their order are
    /// left as they are.
    /// </summary>
    private void ApplyPreset(IReadOnlyList<ExclusionRule> preset)
    {
        foreach (var rule in preset)
        {
            var exists = _model.ExclusionRules.Any(r =>
                r.Type == rule.Type &&
                string.Equals(r.Value, rule.Value, StringComparison.OrdinalIgnoreCase));
            if (!exists)
                _model.ExclusionRules.Add(new ExclusionRule(rule.Type, rule.Value, rule.Label));
        }
    }

    // ── Inclusion rule helpers ────────────────────────────────────────────

    private void AddInclusionRule() =>
        _model.InclusionRules.Add(new InclusionRule { Type = ExclusionRuleType.MediaCategory, Value = "Photos" });

    private void RemoveInclusionRule(int idx) => _model.InclusionRules.RemoveAt(idx);

    /// <summary>
    /// An unparseable type leaves the rule unchanged. Otherwise the rule is replaced by a new one
    /// holding the default value for its new type, where "100" means 100 MB because the form holds
    /// sizes in megabytes.
    /// </summary>
    private void OnInclusionTypeChanged(int idx, ChangeEventArgs e)
    {
        if (Enum.TryParse<ExclusionRuleType>(e.Value?.ToString(), out var newType))
        {
            _model.InclusionRules[idx] = new InclusionRule
            {
                Type = newType,
                Value = newType switch
                {
                    ExclusionRuleType.MaxFileSizeBytes    => "100",
                    ExclusionRuleType.MediaCategory    => "Photos",
                    ExclusionRuleType.FileOlderThanDays => "90",
                    ExclusionRuleType.FileNewerThanDays => "7",
                    _ => string.Empty
                }
            };
        }
    }

    /// <summary>
    /// Replaces the entry with a new rule of the same type holding the typed text; a null value
    /// becomes empty, and BuildInclusionRules later drops it.
    /// </summary>
    private void OnInclusionValueChanged(int idx, ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? string.Empty;
        var r = _model.InclusionRules[idx];
        _model.InclusionRules[idx] = new InclusionRule { Type = r.Type, Value = val };
    }

    // ── Exclusion rule helpers ────────────────────────────────────────────

    private void AddExclusionRule() =>
        _model.ExclusionRules.Add(new ExclusionRule { Type = ExclusionRuleType.MediaCategory, Value = "Videos" });

    private void RemoveExclusionRule(int idx) => _model.ExclusionRules.RemoveAt(idx);

    /// <summary>
    /// Works like OnInclusionTypeChanged, except that a media-category rule defaults to "Videos"
    /// rather than "Photos".
    /// </summary>
    private void OnExclusionTypeChanged(int idx, ChangeEventArgs e)
    {
        if (Enum.TryParse<ExclusionRuleType>(e.Value?.ToString(), out var newType))
        {
            _model.ExclusionRules[idx] = new ExclusionRule
            {
                Type = newType,
                Value = newType switch
                {
                    ExclusionRuleType.MaxFileSizeBytes    => "100",
                    ExclusionRuleType.MediaCategory   => "Videos",
                    ExclusionRuleType.FileOlderThanDays => "90",
                    ExclusionRuleType.FileNewerThanDays => "7",
                    _ => string.Empty
                }
            };
        }
    }

    /// <summary>
    /// Works like OnInclusionValueChanged, for the exclusion list.
    /// </summary>
    private void OnExclusionValueChanged(int idx, ChangeEventArgs e)
    {
        var val = e.Value?.ToString() ?? string.Empty;
        var r = _model.ExclusionRules[idx];
        _model.ExclusionRules[idx] = new ExclusionRule { Type = r.Type, Value = val };
    }

    /// <summary>
    /// Types without an example here get an empty placeholder.
    /// </summary>
    private static string ExclusionPlaceholder(ExclusionRuleType type) => type switch
    {
        ExclusionRuleType.FileExtension => ".tmp  or  .psd, .raw",
        ExclusionRuleType.FolderName    => "node_modules  or  .git",
        ExclusionRuleType.GlobPattern   => "**/*.log  or  **/Thumbs.db",
        _                               => ""
    };

    /// <summary>
    /// Values missing from MediaCategoryInfo.Labels are shown as stored.
    /// </summary>
    private static string MediaCategoryDisplayLabel(string value)
        => MediaCategoryInfo.Labels.TryGetValue(value, out var label) ? label : value;


    // ── Browse source folder ──────────────────────────────────────────────
    private async Task BrowseSourceFolder(int idx)
    {
        if (!FolderPicker.IsAvailable)
        {
            _pickerHint = "The folder browser could not be opened. Type or paste the full path in the text field above.";
            return;
        }
        _pickerHint = null;

        // The current path, when it is not empty, is passed to the picker as the starting folder.
        var current = _model.SourceFolders[idx];
        var picked = await FolderPicker.PickAsync(
            "Select a source folder to back up",
            string.IsNullOrEmpty(current) ? null : current);

        if (picked is not null)
        {
            // A pick clears both folder error flags and the error text, since the earlier message
            // may no longer apply.
            _model.SourceFolders[idx] = picked;
            _sourceFolderInvalid = false;
            _destFolderInvalid = false;
            _errorMessage = null;
        }
        else
        {
            // A null result counts as a cancel; the hint is built from this row's current value.
            _pickerHint = DesktopUiContext.PickCancelledHint(_model.SourceFolders[idx]);
        }
    }

    // ── Browse destination folder ─────────────────────────────────────────
    private async Task BrowseDestinationFolder()
    {
        // Follows the same flow as BrowseSourceFolder, for the single destination path.
        if (!FolderPicker.IsAvailable)
        {
            _pickerHint = "The folder browser could not be opened. Type or paste the full path in the text field above.";
            return;
        }
        _pickerHint = null;

        var current = _model.NasDestinationPath;
        var picked = await FolderPicker.PickAsync(
            "Select backup storage folder (network drive or external drive)",
            string.IsNullOrEmpty(current) ? null : current);

        if (picked is not null)
        {
            _model.NasDestinationPath = picked;
            _sourceFolderInvalid = false;
            _destFolderInvalid = false;
            _errorMessage = null;
        }
        else
        {
            _pickerHint = DesktopUiContext.PickCancelledHint(_model.NasDestinationPath);
        }
    }
    // Handles the On-schedule switch: on selects a daily schedule, off disables scheduling.
    private void OnScheduleToggle(ChangeEventArgs e)
    {
        // Only a boxed true counts as checked; any other value, null included, turns scheduling
        // off.
        var isChecked = e.Value is true;
        _model.ScheduleFrequency = isChecked ? ScheduleFrequency.Daily : ScheduleFrequency.None;
        // Turning the switch off leaves the other schedule fields as they were, and
        // SchedulePreview then shows "-".
        if (isChecked) OnFrequencyChanged();
    }

    /// <summary>Reset stale schedule options and default the time to the app Settings
    /// fallback (AppSettingsService.Current defaults) when the user switches frequency.</summary>
    private void OnFrequencyChanged()
    {
        // Every resets to 1 on any frequency change. Example: a daily schedule at 00:00 switched
        // to weekly takes the settings' default hour and minute, while a time other than exactly
        // 00:00, or an hourly frequency, keeps its current value.
        _model.ScheduleEvery = 1;
        if (_model.ScheduleFrequency != ScheduleFrequency.Hourly
            && _model.ScheduleTimeOfDayHour == 0
            && _model.ScheduleTimeOfDayMinute == 0)
        {
            var settings = AppSettings.Current;
            _model.ScheduleTimeOfDayHour = settings.DefaultScheduleHour;
            _model.ScheduleTimeOfDayMinute = settings.DefaultScheduleMinute;
        }
    }

    /// <summary>TimeOnly view of the model's hour and minute fields, bound to the time input.</summary>
    private TimeOnly TimeValue { get => new(_model.ScheduleTimeOfDayHour, _model.ScheduleTimeOfDayMinute);
        // The getter builds a TimeOnly, which throws for an hour outside 0-23 or a minute outside
        // 0-59, so these fields must stay in those ranges; OnTimeChanged clamps to them.
        set { _model.ScheduleTimeOfDayHour = value.Hour; _model.ScheduleTimeOfDayMinute = value.Minute; } }

    // Parses an "HH:mm" value into the model's two-integer time fields.
    private void OnTimeChanged(ChangeEventArgs e)
    {
        // Example: "07:05" sets 7 and 5, "25:70" is clamped to 23:59, and a value without exactly
        // one colon or with non-numeric parts leaves the time unchanged.
        var timeStr = e.Value?.ToString() ?? "00:00";
        var parts = timeStr.Split(':');
        if (parts.Length == 2
            && int.TryParse(parts[0], out var hour)
            && int.TryParse(parts[1], out var minute))
        {
            _model.ScheduleTimeOfDayHour = Math.Clamp(hour, 0, 23);
            _model.ScheduleTimeOfDayMinute = Math.Clamp(minute, 0, 59);
        }
    }

    // Returns a human-readable "next backup" preview based on current schedule fields.
    // Uses the existing BackupSchedule.GetNextFireTime helper.
    private string SchedulePreview()
    {
        if (_model.ScheduleFrequency == ScheduleFrequency.None) return "-";
        // Built from the unsaved form fields, so the preview follows edits before any save.
        var sched = new BackupSchedule
        {
            Frequency = _model.ScheduleFrequency,
            Every = _model.ScheduleEvery,
            TimeOfDayHour = _model.ScheduleTimeOfDayHour,
            TimeOfDayMinute = _model.ScheduleTimeOfDayMinute,
            DayOfWeek = _model.ScheduleDayOfWeek
        };
        var next = sched.GetNextFireTime(DateTimeOffset.UtcNow);
        if (next is null) return "-";
        var local = next.Value.ToLocalTime();
        var delta = next.Value - DateTimeOffset.UtcNow;
        // Example: 2 hours 30 minutes away gives "in 2h 30m", and 45 minutes away gives "in 45m";
        // the remainder is truncated, not rounded.
        var relative = delta.TotalHours >= 1 ? $"in {(int)delta.TotalHours}h {delta.Minutes}m" : $"in {(int)delta.TotalMinutes}m";
        // The date part is in local time, and its day and month names follow the current culture.
        return $"{local:ddd d MMM HH:mm} ({relative})";
    }

    // ── Backup method ─────────────────────────────────────────────────────

    private BackupMethod RecommendedMethod() => _model.Profile switch
    {
        WorkspaceProfile.Photography => BackupMethod.Incremental,   // Photography -> Version History (raw archive)
        WorkspaceProfile.HybridArchive => BackupMethod.Incremental,   // Hybrid archive -> Version History
        WorkspaceProfile.Development => BackupMethod.Incremental,   // Developer -> Version History
        _ => BackupMethod.Mirror
    };

    // Called after the Profile dropdown changes. Switches method, debounce,
    // and retention to the best defaults for the selected profile.
    private void ApplyProfileDefaults()
    {
        // The method and the retention fields are replaced in edit mode too; only the debounce is
        // left alone there. Example: Photography gives Incremental, a 15-second debounce on a new
        // workspace, 30 versions and no age limit.
        _model.BackupMethod = RecommendedMethod();

        // Overwrite _model.DebounceSeconds unless a value was explicitly loaded
        // from the database in edit mode (per workspace persisted value).
        if (_isNew)
        {
            // Defaults are 120 seconds for Videography, 15 for Photography and 30 for every other
            // profile.
            _model.DebounceSeconds = _model.Profile switch
            {
                WorkspaceProfile.Videography => 120,
                WorkspaceProfile.Photography => 15,
                _ => 30
            };
        }

        (_model.RetentionMaxVersions, _model.RetentionMaxAgeDays, _model.RetentionNoAgeLimit) =
            _model.Profile switch
            {
                WorkspaceProfile.Videography => (5, 30, false),
                WorkspaceProfile.Photography => (30, 90, true),
                WorkspaceProfile.HybridArchive => (30, 90, true),
                _ => (10, 90, false)
            };
    }
}
