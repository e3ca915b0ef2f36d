/*
 * Gates content by licence tier. When the injected licence service reports the required tier or
 * higher, the child content renders unchanged; otherwise a lock notice with the Benefit text and
 * an upgrade button renders in its place. The check runs on every render, so the output follows
 * the licence service's current answer each time the parent re-renders.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace QuasaVo.Dashboard.Components.Shared;

/// <summary>
/// Renders contextual upgrade copy for a minimum required licence tier,
/// or the child content when the current licence already meets it.
/// </summary>
public class UpgradePrompt : ComponentBase
{
    [Inject]
    private ILicenceService Licence { get; set; } = default!;

    [Parameter]
    [EditorRequired]
    public LicenceTier RequiredTier { get; set; }

    [Parameter]
    [EditorRequired]
    public string Benefit { get; set; } = string.Empty;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Returning right after the child content keeps the prompt markup out of the tree; with no
        // ChildContent, nothing is rendered.
        if (Licence.IsAtLeast(RequiredTier))
        {
            __builder.AddContent(0, ChildContent);
            return;
        }

        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "upgrade-prompt d-flex align-items-start gap-2 p-3 rounded small");
        __builder.AddAttribute(3, "style", "border-left: 3px solid #3a7bd5; background: var(--bs-body-bg);");
        __builder.AddMarkupContent(4, "<span class=\"text-muted\" style=\"font-size:16px; margin-top:1px;\" aria-hidden=\"true\">🔒</span>\n        ");
        __builder.OpenElement(5, "div");
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "fw-semibold mb-1");
        __builder.AddContent(8, Benefit);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n            ");
        __builder.OpenElement(10, "button");
        __builder.AddAttribute(11, "class", "btn btn-sm btn-primary");
        __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUpgrade));
        __builder.AddAttribute(13, "type", "button");
        // Pro as the required tier gets a Pro-only label; any other tier gets a label that offers
        // both Personal and Pro.
        __builder.AddContent(14, RequiredTier == LicenceTier.Pro ? "Upgrade to Pro - €12/yr →" : "Upgrade to Personal - €29, once or Pro - €12/yr →");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    private static void OpenUpgrade()
    {
        // UseShellExecute lets the operating system open the page in the default browser of the
        // machine running this server process.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://vendor.example/pricing") { UseShellExecute = true });
    }
}
