/*
 * Runs a five-step setup wizard at /onboarding that gathers a workspace name and profile, a source
 * folder, a destination folder, and a backup method with exclusion rules, then offers licence
 * activation. Each GoTo method validates the current step's input into flag and message fields,
 * and advances _step only when that input passes. Step 4 has three exits: save an enabled
 * workspace and trigger a backup, save a disabled one, or skip without saving. Each exit sets
 * _postLicenceUrl, which step 5 uses when it navigates away. Saving resolves paths, stores the
 * workspace through a repository from a fresh scope, notifies the trigger and marks onboarding
 * completed in app settings.
 */
using System.IO;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Layout;
using QuasaVo.Dashboard.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace QuasaVo.Dashboard.Components.Pages;

[Route("/onboarding")]
[Layout(typeof(OnboardingLayout))]
public partial class Onboarding : ComponentBase
{
    [Inject] 
    private ILicenceService Licence { get; set; } = null!;
    [Inject] 
    private IStringLocalizer<Onboarding> L { get; set; } = null!;
    [Inject] 
    private NavigationManager Nav { get; set; } = null!;
    [Inject] 
    private IBackupTrigger Trigger { get; set; } = null!;
    [Inject] 
    private IAppSettingsService AppSettingsSvc { get; set; } = null!;
    [Inject] 
    private IFolderPicker FolderPicker { get; set; } = null!;
    [Inject] 
    private IServiceScopeFactory ScopeFactory { get; set; } = null!;

    /// <summary>
    /// Current wizard step, from 1 to 5. Only the GoTo methods and the step-4 and step-5 actions
    /// change it.
    /// </summary>
    private int _step = 1;

    // Step 1
    private string _name = string.Empty;
    private WorkspaceProfile _selectedProfile = WorkspaceProfile.General;
    private bool _nameInvalid;
    /// <summary>
    /// Set once _name has been filled from a chip label. While it is set, choosing another
    /// non-General chip replaces the name.
    /// </summary>
    private bool _nameAutoFilled;
    
    /// <summary>
    /// The "Other" chip maps to General, and SelectProfile never copies its label into the name.
    /// </summary>
    private static readonly (string Icon, string Label, WorkspaceProfile Profile)[] _profileChips =
    [
        ("📷", "Photography", WorkspaceProfile.Photography),
        ("🎬", "Videography", WorkspaceProfile.Videography),
        ("🎵", "Audio", WorkspaceProfile.Audio),
        ("📁", "Other", WorkspaceProfile.General),
    ];

    // Step 2
    private string _sourceFolder = string.Empty;
    private bool _sourceInvalid;
    /// <summary>
    /// Holds the validator's message, or null when the path passed.
    /// </summary>
    private string _sourcePathError;
    /// <summary>
    /// Shared by both Browse methods, so the latest picker outcome replaces any earlier hint.
    /// </summary>
    private string _pickerHint;

    // Step 3
    private string _destFolder = string.Empty;
    private bool _destInvalid;
    private string _destPathError;
    private bool _sameDriveWarning;
    /// <summary>
    /// Set for a UNC destination or one on a removable drive.
    /// </summary>
    private bool _networkDestNote;
    private bool _sourceEqualsDestError;

    // Step 4 - advanced
    private BackupMethod _backupMethod = BackupMethod.Incremental;
    /// <summary>
    /// Rules whose value is blank stay in this list, but BuildWorkspace drops them.
    /// </summary>
    private List<ExclusionRule> _exclusionRules = new();
    private bool _showAdvanced;

    // Step 4 - running
    private bool _saving;
    // The workspace once stored, so a retry after a later step threw does not store a second one.
    private Workspace? _savedWorkspace;

    // Step 5
    private string _licenceKey = string.Empty;
    private string _licenceError;
    private string _licenceSuccess;
    private bool _activatingLicence;

    // Redirect targets set when entering Step 5
    private string _postLicenceUrl = "/";

    protected override async Task OnInitializedAsync()
    {
        // The first redirect keeps the history entry, while the later two replace it.
        if (!AppSettingsSvc.Current.TermsAccepted)
        {
            Nav.NavigateTo("/", forceLoad: false, replace: false);
            return;
        }

        if (AppSettingsSvc.Current.OnboardingSkipped)
        {
            Nav.NavigateTo("/", forceLoad: false, replace: true);
            return;
        }

        // The repository comes from a scope created and disposed within this method.
        await using var scope = ScopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
        // Any existing workspace means setup has already happened, so the page redirects home.
        if ((await repo.GetAllAsync()).Count >= 1)
        {
            Nav.NavigateTo("/", forceLoad: false, replace: true);
        }
    }

    // -- Navigation ---------------------------------------------------------

    private void GoToStep2()
    {
        // A whitespace-only name counts as empty.
        if (string.IsNullOrWhiteSpace(_name))
        {
            _nameInvalid = true;
            return;
        }
        _step = 2;
    }

    private async Task GoToStep3()
    {
        // Earlier errors are cleared first, so a corrected path does not keep an old message.
        _sourceInvalid = false;
        _sourcePathError = null;

        if (string.IsNullOrWhiteSpace(_sourceFolder))
        {
            _sourceInvalid = true;
            return;
        }

        _sourcePathError = await WorkspacePathValidation.ValidateWorkspacePathAsync(_sourceFolder);
        if (_sourcePathError != null)
        {
            _sourceInvalid = true;
            return;
        }

        _step = 3;
    }

    private async Task GoToStep4()
    {
        // Only an empty string sets _destInvalid here; whitespace-only text goes on to the
        // validator.
        if (string.IsNullOrEmpty(_destFolder))
        {
            _destInvalid = true;
            _destPathError = null;
            return;
        }

        _destPathError = await WorkspacePathValidation.ValidateWorkspacePathAsync(_destFolder);
        if (_destPathError != null)
            return;

        // Source and destination that resolve to the same folder block the step, while the other
        // warnings only inform.
        EvaluateDestinationWarnings();
        if (_sourceEqualsDestError)
            return;

        _step = 4;
    }

    // -- Step 1 helpers -----------------------------------------------------

    private void SelectProfile(WorkspaceProfile profile, string label)
    {
        _selectedProfile = profile;

        // Choosing General leaves the name as it is.
        if (profile == WorkspaceProfile.General)
            return;

        // Example: with a blank name, Photography sets "Photography"; choosing Audio next replaces
        // it with "Audio" because the flag is still set.
        if (string.IsNullOrWhiteSpace(_name) || _nameAutoFilled)
        {
            _name = label;
            _nameAutoFilled = true;
        }
    }

    // -- Step 2 helpers -----------------------------------------------------

    private void OnSourcePathChanged(ChangeEventArgs e)
    {
        // Validation is deferred to GoToStep3; this only stores the text and clears the errors.
        _sourceFolder = e.Value?.ToString() ?? string.Empty;
        _sourceInvalid = false;
        _sourcePathError = null;
    }

    private async Task BrowseSource()
    {
        // When no picker is available, a hint asks for a typed path instead.
        if (!FolderPicker.IsAvailable)
        {
            _pickerHint =
                "The folder browser could not be opened. Type or paste the full path in the text field above.";
            return;
        }

        _pickerHint = null;
        var path = await FolderPicker.PickAsync("Select the folder you want to back up",
            _sourceFolder);
        if (path is not null)
        {
            _sourceFolder = path;
            _sourceInvalid = false;
        }
        else
        {
            // On cancel, the hint is built from the folder currently entered.
            _pickerHint = DesktopUiContext.PickCancelledHint(_sourceFolder);
        }
    }

    // -- Step 3 helpers -----------------------------------------------------

    private async Task BrowseDest()
    {
        if (!FolderPicker.IsAvailable)
        {
            _pickerHint =
                "The folder browser could not be opened. Type or paste the full path in the text field above.";
            return;
        }

        _pickerHint = null;
        var path = await FolderPicker.PickAsync("Select the backup destination folder",
            _destFolder);
        if (path is not null)
        {
            _destFolder = path;
            _destInvalid = false;
            // Unlike the source picker, a picked destination is validated immediately and its
            // warnings are recomputed.
            _destPathError = await WorkspacePathValidation.ValidateWorkspacePathAsync(_destFolder);
            EvaluateDestinationWarnings();
        }
        else
        {
            _pickerHint = DesktopUiContext.PickCancelledHint(_destFolder);
        }
    }

    private async Task OnDestTextChanged(ChangeEventArgs e)
    {
        _destFolder = e.Value?.ToString() ?? string.Empty;
        _destInvalid = false;
        // A blank entry clears the error without calling the validator.
        _destPathError = string.IsNullOrWhiteSpace(_destFolder)
            ? null
            : await WorkspacePathValidation.ValidateWorkspacePathAsync(_destFolder);
        EvaluateDestinationWarnings();
    }

    // -- Step 4 helpers -----------------------------------------------------

    private void AddOnboardingExclusionRule()
    {
        // New rules start as the Videos media category.
        _exclusionRules.Add(new ExclusionRule { Type = ExclusionRuleType.MediaCategory, Value = "Videos" });
    }

    private void OnOnboardingExclusionTypeChanged(int idx, ChangeEventArgs e)
    {
        // Values that do not parse to a rule type leave the list unchanged. Changing the type
        // discards the old value, resetting it to "Videos" for MediaCategory and to empty
        // otherwise.
        if (Enum.TryParse<ExclusionRuleType>(e.Value?.ToString(), out var t))
        {
            _exclusionRules[idx] = new ExclusionRule
            {
                Type = t,
                Value = t == ExclusionRuleType.MediaCategory ? "Videos" : string.Empty,
            };
        }
    }

    private void OnOnboardingExclusionValueChanged(int idx, ChangeEventArgs e)
    {
        var r = _exclusionRules[idx];
        // Rules are replaced rather than edited, keeping the rule's type and taking the new value.
        _exclusionRules[idx] = new ExclusionRule
        {
            Type = r.Type,
            Value = e.Value?.ToString() ?? string.Empty,
        };
    }

    private void EvaluateDestinationWarnings()
    {
        // With either path empty, all three flags are cleared.
        if (string.IsNullOrEmpty(_sourceFolder) || string.IsNullOrEmpty(_destFolder))
        {
            _sameDriveWarning = false;
            _networkDestNote = false;
            _sourceEqualsDestError = false;
            return;
        }

        // Example: "D:\Photos\" and "d:\photos" both trim to the same text ignoring case, so the
        // equality error is set. The Length check keeps a path that trims to nothing from matching
        // another empty path.
        var src = _sourceFolder.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var dest = _destFolder.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        _sourceEqualsDestError =
            src.Length > 0 && string.Equals(src, dest, StringComparison.OrdinalIgnoreCase);

        try
        {
            var srcRoot = Path.GetPathRoot(_sourceFolder) ?? string.Empty;
            var dstRoot = Path.GetPathRoot(_destFolder) ?? string.Empty;
            // Example: "C:\Photos" and "C:\Backup" share the root "C:\", so the same-drive warning
            // is set; it is suppressed when the folders are equal.
            _sameDriveWarning = !_sourceEqualsDestError
                                && srcRoot.Length > 0
                                && string.Equals(srcRoot, dstRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception from the root lookup leaves the warning off.
            _sameDriveWarning = false;
        }

        _networkDestNote = _destFolder.StartsWith(@"\\") || IsRemovableDrive(_destFolder);
    }

    private static bool IsRemovableDrive(string path)
    {
        try
        {
            // Paths without a root, such as relative ones, are never treated as removable.
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(root))
                return false;
            return new DriveInfo(root).DriveType == DriveType.Removable;
        }
        catch
        {
            return false;
        }
    }

    private async Task ToggleAdvanced()
    {
        _showAdvanced = !_showAdvanced;
        // The OnboardingUsedAdvancedSetup setting is written only the first time the panel opens.
        if (_showAdvanced && !AppSettingsSvc.Current.OnboardingUsedAdvancedSetup)
        {
            var s = AppSettingsSvc.Current;
            s.OnboardingUsedAdvancedSetup = true;
            await AppSettingsSvc.SaveAsync(s);
        }
    }

    // -- Step 4 actions -----------------------------------------------------

    private async Task RunFirstBackup()
    {
        // The finally resets _saving even when saving or triggering throws, and the page then
        // stays on step 4. If TriggerNowAsync throws, the workspace has already been saved, and a
        // retry reuses it.
        _saving = true;
        try
        {
            // The ??= stores the workspace on the first attempt only, and later attempts reuse the
            // saved one.
            var ws = _savedWorkspace ??= await CreateWorkspaceAsync(isEnabled: true);
            await Trigger.TriggerNowAsync(ws.Id);
            // The workspace id is passed in the query string of the home page reached after step
            // 5.
            _postLicenceUrl = $"/?obws={ws.Id}";
            _step = 5;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// This reaches step 5 without saving a workspace or setting OnboardingCompleted. It records
    /// OnboardingSkipped, so "Start backing up" does not lead back into the wizard.
    /// </summary>
    private async Task SkipTutorialAsync()
    {
        _postLicenceUrl = "/";
        AppSettingsSvc.Current.OnboardingSkipped = true;
        await AppSettingsSvc.SaveAsync(AppSettingsSvc.Current);
        _step = 5;
    }

    private async Task DoItLater()
    {
        _saving = true;
        try
        {
            // If RunFirstBackup already saved an enabled workspace, that workspace is kept as is
            // and no disabled copy is stored.
            _savedWorkspace ??= await CreateWorkspaceAsync(isEnabled: false);
            _postLicenceUrl = "/?onskip=1";
            _step = 5;
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task<Workspace> CreateWorkspaceAsync(bool isEnabled)
    {
        // Paths are resolved before building, so both the stored workspace and the page fields
        // hold the resolved values.
        await NormalizePathsAsync();
        var ws = BuildWorkspace(isEnabled);
        await using var scope = ScopeFactory.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>();
        // If the add throws, the trigger is not notified and OnboardingCompleted stays unset.
        await repo.AddAsync(ws);
        await Trigger.NotifyWorkspaceChangedAsync(ws);
        var s = AppSettingsSvc.Current; 
        s.OnboardingCompleted = true;
        await AppSettingsSvc.SaveAsync(s);
        return ws;
    }

    // -- Step 5 -------------------------------------------------------------

    private async Task ActivateLicenceFromStep5Async()
    {
        _licenceError = null;
        _licenceSuccess = null;
        _activatingLicence = true;
        // The key is trimmed so surrounding spaces from a pasted key do not affect activation.
        var result = await Licence.ActivateLicenceAsync(_licenceKey.Trim());
        _activatingLicence = false;

        if (result.IsSuccess)
        {
            // Only Pro shows an expiry date; any other successful tier gets the personal message.
            _licenceSuccess = result.Tier == LicenceTier.Pro
                ? $"PRO activated - valid until {result.ExpiresAt:MMM d, yyyy}."
                : "Personal licence activated.";
        }
        else
        {
            // Errors other than an invalid or expired key map to a generic retry message.
            _licenceError = result.Error switch
            {
                LicenceActivationError.InvalidKey =>
                    "Invalid key - check for typos or copy the key directly from your email.",
                LicenceActivationError.KeyExpired =>
                    "This key has expired. Please check your renewal email for a new key.",
                _ =>
                    "Activation failed. Please try again."
            };
        }
    }

    private void FinishOnboarding()
    {
        // A forced load reloads the app at the target instead of navigating within the page.
        Nav.NavigateTo(_postLicenceUrl, forceLoad: true);
    }

    private async Task SkipLicenceAsync()
    {
        // Both flags are set, so OnInitializedAsync sends any later visit straight home.
        var s = AppSettingsSvc.Current;
        s.OnboardingSkipped = true;
        s.OnboardingCompleted = true;
        await AppSettingsSvc.SaveAsync(s);
        // The history entry is replaced, so going back does not return to the wizard.
        Nav.NavigateTo(_postLicenceUrl, forceLoad: true, replace: true);
    }

    // -- Shared helpers -----------------------------------------------------

    private async Task NormalizePathsAsync()
    {
        // Both fields are overwritten with the resolved paths.
        _sourceFolder = await PathResolution.ResolveToUncIfNeededAsync(_sourceFolder);
        _destFolder = await PathResolution.ResolveToUncIfNeededAsync(_destFolder);
    }

    private Workspace BuildWorkspace(bool isEnabled)
    {
        // One source folder is stored, and file-change triggering follows isEnabled. Example: a
        // Videography workspace waits 120 seconds, Design waits 15, and every other profile waits
        // 30.
        return new Workspace
        {
            Name = _name.Trim(),
            Profile = _selectedProfile,
            SourceFolders = [_sourceFolder],
            NasDestinationPath = _destFolder,
            BackupMethod = _backupMethod,
            ExclusionRules = _exclusionRules.Where(r => !string.IsNullOrWhiteSpace(r.Value)).ToList(),
            IsEnabled = isEnabled,
            TriggerOnFileChanges = isEnabled,
            DebounceSeconds = _selectedProfile switch
            {
                WorkspaceProfile.Videography => 120,
                WorkspaceProfile.Design      => 15,
                _                            => 30,
            },
        };
    }
}
