using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace QuasaVo.Dashboard.Components.Shared;

/// <summary>
/// Prerendering is turned off for this component; see the attribute class below.
/// </summary>
[DowngradeGate.ServerRenderMode]
public class DowngradeGate : ComponentBase, IAsyncDisposable
{
    [Inject] ILogger<DowngradeGate>  Logger       { get; set; } = default!;
    [Inject] IBackupTrigger          Trigger      { get; set; } = default!;
    [Inject] NavigationManager       Nav          { get; set; } = default!;
    [Inject] QuasaVo.Dashboard.Services.DowngradeService DowngradeSvc { get; set; } = default!;
    [Inject] ILicenceService         Licence      { get; set; } = default!;
    [Inject] IWorkspaceRepository    WorkspaceRepo { get; set; } = default!;

    private DowngradeModal? _downgradeModal;
    private bool _startupCheckDone = false;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The modal is always part of the tree and only hidden, so its reference is captured on
        // the first render and can be used in OnAfterRenderAsync(firstRender).
        __builder.OpenComponent<DowngradeModal>(0);
        __builder.AddComponentParameter(1, "OnConfirm", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Guid>>(EventCallback.Factory.Create<Guid>((object) this, new Func<Guid, Task>(HandleDowngradeConfirm))));
        // The reference is assigned only after a render. Until then _downgradeModal is null, and
        // CheckDowngradeAsync checks for that.
        __builder.AddComponentReferenceCapture(2, (__value) => {
#pragma warning disable CS8601
            _downgradeModal = (DowngradeModal) __value;
#pragma warning restore CS8601
        });
        __builder.CloseComponent();
    }

    /// <summary>
    /// On the first render, the order is: subscribe, strip rules, then check. Stripping runs before
    /// the modal can appear, so the workspaces it shows are already cleaned.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Subscribe to future downgrade triggers.
            DowngradeSvc.TriggerFired += OnTriggerFired;

            // Strip prohibited rules from all workspaces unconditionally on startup.
            // A user below Pro should never keep Pro-only workspace rules
            // from a previous licence period.
            await StripProhibitedRulesAsync();

            // Startup check: modal ref is now available (rendered on initial pass).
            if (!_startupCheckDone)
            {
                // Set before the awaits, so the startup check runs at most once per component
                // instance, even if it throws.
                _startupCheckDone = true;
                if (DowngradeSvc.PendingModalTrigger)
                {
                    // A queue-start-blocked-downgrade happened before Blazor finished its first render.
                    // This first browser consumes the flag so secondary browsers that open the app
                    // later skip the modal entirely.
                    await CheckDowngradeAsync(onlyIfMultipleEnabled: false);
                }
                else
                {
                    // No downgrade pending — normal startup check.
                    // Show modal if >1 workspace is enabled (real downgrade in progress).
                    await CheckDowngradeAsync(onlyIfMultipleEnabled: true);
                }
            }
        }
        else if (DowngradeSvc.PendingModalTrigger)
        {
            // Later renders re-check only while the shared flag is set. Below Personal,
            // CheckDowngradeAsync clears it. At Personal or above it stays set, and each render
            // returns early.
            await CheckDowngradeAsync(onlyIfMultipleEnabled: false);
        }
    }

    private void OnTriggerFired()
    {
        // The event can be raised outside the renderer's context, and InvokeAsync moves the check
        // onto it. The returned task is discarded, so exceptions from the check are not observed
        // here.
        _ = InvokeAsync(() => CheckDowngradeAsync(onlyIfMultipleEnabled: false));
    }

    public ValueTask DisposeAsync()
    {
        // Unsubscribe so the service no longer holds this component or calls into it after
        // disposal.
        DowngradeSvc.TriggerFired -= OnTriggerFired;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Checks whether a Free-tier licence has multiple enabled workspaces.
    /// If so, shows the DowngradeModal so the user can nominate which one to keep.
    /// </summary>
    private async Task CheckDowngradeAsync(bool onlyIfMultipleEnabled)
    {
        Logger.LogDebug("[DowngradeCheck] Enter - onlyIfMultipleEnabled={OnlyIfMultiple}", onlyIfMultipleEnabled);
        // A workspace limit is enforced only below Personal.
        if (Licence.IsAtLeast(LicenceTier.Personal))
        {
            return; // Personal+ — no downgrade or lapsed-licence state to handle
        }

        // Consume the flag so secondary browsers opening later skip the modal.
        DowngradeSvc.PendingModalTrigger = false;

        var workspaces = (await WorkspaceRepo.GetAllAsync()).ToList();
        var enabledCount = workspaces.Count(w => w.IsEnabled);
        // All() is true for an empty list. The workspaces.Count > 1 test below keeps zero
        // workspaces from counting as a lapsed licence.
        bool noneDesignated = workspaces.All(w => !w.IsDesignated);

        // Modal fires when running genuinely over-limit:
        //   onlyIfMultipleEnabled=true  — normal startup, multiple enabled = live downgrade overspill
        //   onlyIfMultipleEnabled=false — user-initiated (queue block), at least one workspace
        // Exception: lapsed licence (no workspace ever designated) — fires regardless of enabled count
        bool shouldShow = onlyIfMultipleEnabled
            ? enabledCount > 1 || (workspaces.Count > 1 && noneDesignated)  // normal startup: >1 enabled OR lapsed licence with multiple workspaces
            : workspaces.Count >= 1;                                         // user/startup trigger: at least 1
        if (shouldShow && _downgradeModal != null)
        {
            await _downgradeModal.ShowAsync(workspaces);
        }
        else if (shouldShow && _downgradeModal == null)
        {
            // The pending flag is already cleared, so this case is not retried on later renders.
            // Only a new trigger shows the modal.
            Logger.LogWarning("[DowngradeCheck] Modal not ready - shouldShow=true but DowngradeModal ref is null");
        }
    }

    /// <summary>
    /// Removes exclusion rules of types prohibited by the current licence tier
    /// from all workspaces.
    /// </summary>
    private async Task StripProhibitedRulesAsync()
    {
        // A tier that passes both checks prohibits nothing and returns before loading workspaces.
        // One that fails both loses all four rule types.
        bool hasDesktopFolderInstall = Licence.IsAtLeast(LicenceTier.Pro);
        bool hasPersonal             = Licence.IsAtLeast(LicenceTier.Personal);

        var prohibited = new HashSet<ExclusionRuleType>();
        if (!hasDesktopFolderInstall)
        {
            prohibited.Add(ExclusionRuleType.BackupHistoryOlderThanDays);
            prohibited.Add(ExclusionRuleType.BackupHistoryOlderThanDateTime);
        }
        if (!hasPersonal)
        {
            prohibited.Add(ExclusionRuleType.TotalBackupSpaceOlderThanDays);
            prohibited.Add(ExclusionRuleType.TotalBackupSpaceOlderThanDateTime);
        }

        if (prohibited.Count == 0) return;

        var workspaces = await WorkspaceRepo.GetAllAsync();
        foreach (var ws in workspaces)
        {
            // Materialised first, so the removals below do not change ExclusionRules while it is
            // being enumerated.
            var toRemove = ws.ExclusionRules.Where(r => prohibited.Contains(r.Type)).ToList();
            // Workspaces with nothing to remove are not written back.
            if (toRemove.Count == 0) continue;

            Logger.LogDebug("[DowngradeCheck] Stripping {Count} prohibited rule(s) from workspace {Id}",
                toRemove.Count, ws.Id);
            foreach (var rule in toRemove)
                ws.ExclusionRules.Remove(rule);
            await WorkspaceRepo.UpdateAsync(ws);
        }
    }

    /// <summary>Called when the user confirms which workspace to keep.</summary>
    private async Task HandleDowngradeConfirm(Guid keepId)
    {
        // Designate the chosen workspace and disable all others.
        await WorkspaceRepo.SetDesignatedWorkspaceAsync(keepId);

        // Strip any prohibited exclusion rules from all workspaces
        // so the editor opens without locked rule types.
        await StripProhibitedRulesAsync();

        // Refresh watchers and restart queues on all affected workspaces.
        var workspaces = await WorkspaceRepo.GetAllAsync();
        // Every workspace is notified, not only the kept one, because the designation can change
        // the enabled state of each.
        foreach (var ws in workspaces)
        {
            await Trigger.NotifyWorkspaceChangedAsync(ws);
        }

        // Navigate back home so the designated workspace's editor opens.
        Nav.NavigateTo("/", forceLoad: false);
    }

    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Prerender is off, so no static pass runs before the circuit exists. The event
        /// subscription and modal reference are only ever set up in a live circuit.
        /// </summary>
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(prerender: false);
    }
}
