/*
 * Shows a blocking modal that lists workspaces and lets the user pick the single one to keep. A
 * caller passes the list to ShowAsync, which stores it, preselects one workspace and makes the
 * modal visible. The render tree then draws one clickable row per workspace. Confirm hides the
 * modal and hands the chosen id to OnConfirm, leaving the actual designation to the parent.
 */
using QuasaVo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace QuasaVo.Dashboard.Components.Shared;

public class DowngradeModal : ComponentBase
{
    [Inject]
    private ILogger<DowngradeModal> Logger { get; set; } = default!;

    /// <summary>
    /// Receives the Guid of the workspace the user chose; the parent decides what keeping it means.
    /// </summary>
    [Parameter]
    public EventCallback<Guid> OnConfirm { get; set; }

    /// <summary>
    /// Nothing is rendered until ShowAsync sets this, and Confirm clears it again.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// Guid.Empty means no choice, which disables the confirm button.
    /// </summary>
    private Guid _selectedId;
    private List<Workspace> _workspaces = new();

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_visible)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "modal d-block");
            __builder.AddAttribute(2, "tabindex", "-1");
            __builder.AddAttribute(3, "style", "background:rgba(0,0,0,.45)");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "modal-dialog modal-dialog-centered");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "modal-content");
            __builder.AddMarkupContent(8, "<div class=\"modal-header border-0 pb-0\"><h5 class=\"modal-title fw-semibold\">Your plan has changed</h5></div>\n                ");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "modal-body");
            __builder.AddMarkupContent(11, "<p class=\"text-muted small mb-3\">\n                        Your current plan supports <strong>1 workspace</strong>.\n                        Choose which workspace to keep - the others will be disabled\n                        and can be re-enabled if you upgrade again.\n                    </p>\n                    ");
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "d-flex flex-column gap-2");
            // Each workspace gets a row with a radio input and a label, and all radios share the
            // name downgrade-ws so the browser treats them as one group.
            for (int i = 0; i < _workspaces.Count; i++)
            {
                var ws = _workspaces[i];
                __builder.OpenElement(14, "div");
                // The highlight classes compare by Id against _selectedId, so the highlight
                // follows the component's selection rather than the radio's own state.
                __builder.AddAttribute(15, "class", "form-check border rounded p-2 " + (_selectedId == ws.Id ? "border-primary bg-primary bg-opacity-10" : ""));
                __builder.AddAttribute(16, "style", "cursor:pointer");
                // The row, the radio and the label each set the selection, so a click anywhere in
                // the row selects that workspace; ws is a fresh variable on each iteration, so
                // each lambda keeps its own workspace.
                __builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedId = ws.Id));
                __builder.OpenElement(18, "input");
                __builder.AddAttribute(19, "class", "form-check-input");
                __builder.AddAttribute(20, "type", "radio");
                __builder.AddAttribute(21, "id", "dg-" + ws.Id.ToString());
                __builder.AddAttribute(22, "name", "downgrade-ws");
                __builder.AddAttribute(23, "checked", _selectedId == ws.Id);
                __builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedId = ws.Id));
                __builder.CloseElement();
                __builder.AddMarkupContent(25, "\n                                ");
                __builder.OpenElement(26, "label");
                __builder.AddAttribute(27, "class", "form-check-label w-100");
                __builder.AddAttribute(28, "for", "dg-" + ws.Id.ToString());
                __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selectedId = ws.Id));
                __builder.OpenElement(30, "span");
                __builder.AddAttribute(31, "class", "fw-semibold");
                __builder.AddContent(32, ws.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(33, "\n                                    ");
                __builder.OpenElement(34, "span");
                __builder.AddAttribute(35, "class", "d-block text-muted small text-truncate");
                // Only the first source folder is shown; with none, FirstOrDefault yields null and
                // the span stays empty.
                __builder.AddContent(36, ws.SourceFolders.FirstOrDefault());
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(37, "\n                ");
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "modal-footer border-0 pt-0");
            __builder.OpenElement(40, "button");
            __builder.AddAttribute(41, "class", "btn btn-primary");
            __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            // Stays disabled while nothing is selected, for example when ShowAsync received an
            // empty list and FirstOrDefault returned Guid.Empty.
            __builder.AddAttribute(43, "disabled", _selectedId == Guid.Empty);
            __builder.AddMarkupContent(44, "\n                        Keep this workspace\n                    ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows the modal for the given workspaces, preselecting the one with
    /// the most recent backup.
    /// </summary>
    public async Task ShowAsync(List<Workspace> workspaces)
    {
        Logger.LogInformation("[DowngradeModal] ShowAsync called with {count} workspaces", workspaces.Count);
        _workspaces = workspaces;
        // Sorts by newest LastBackupAt first, and treats a workspace that was never backed up as
        // DateTimeOffset.MinValue so it sorts last. With backups at 10:00 and 12:00 plus one never
        // backed up, the 12:00 workspace is preselected. Ties keep list order because
        // OrderByDescending is stable.
        _selectedId = _workspaces
            .OrderByDescending(w => w.LastBackupAt ?? DateTimeOffset.MinValue)
            .Select(w => w.Id)
            .FirstOrDefault();
        _visible = true;
        Logger.LogInformation("[DowngradeModal] _visible=true, selected={id}, calling InvokeAsync(StateHasChanged)", _selectedId);
        // InvokeAsync runs StateHasChanged on this component's dispatcher, so the modal appears
        // even when ShowAsync is called from another component's code.
        await InvokeAsync(StateHasChanged);
        Logger.LogInformation("[DowngradeModal] InvokeAsync(StateHasChanged) returned");
    }

    private async Task Confirm()
    {
        // Hidden first so the re-render that follows this click removes the modal, whatever the
        // parent's callback then does.
        _visible = false;
        await OnConfirm.InvokeAsync(_selectedId);
    }
}
