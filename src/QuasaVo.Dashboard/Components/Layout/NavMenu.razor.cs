/*
 * Renders the sidebar navigation: a static brand header, a checkbox that acts as a toggle, and a
 * list of localized links built by one helper per route, with a divider before the last two. Each
 * link is a NavLink, so the framework marks the entry matching the current address as active.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;

#pragma warning disable CS8618

namespace QuasaVo.Dashboard.Components.Layout;

public class NavMenu : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute to every element opened here and repeated literally in the markup
    /// strings, so the two must stay in step.
    /// </summary>
    private const string Scope = "b-mhavh2riu3";

    [Inject] private IStringLocalizer<NavMenu> L { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<div class=\"top-row ps-3 navbar navbar-dark\" b-mhavh2riu3><div class=\"container-fluid\" b-mhavh2riu3>" +
            "<a class=\"navbar-brand d-flex align-items-center gap-2\" href b-mhavh2riu3>" +
            "<svg width=\"24\" height=\"24\" viewBox=\"0 0 64 64\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\" style=\"flex-shrink:0\" b-mhavh2riu3>" +
            "<path d=\"M14 28 A18 18 0 0 1 50 28\" stroke=\"white\" stroke-width=\"3.5\" stroke-linecap=\"round\" b-mhavh2riu3></path>\n                " +
            "<rect x=\"14\" y=\"32\" width=\"36\" height=\"8\" rx=\"2\" fill=\"#E8961A\" b-mhavh2riu3></rect>\n                " +
            "<rect x=\"14\" y=\"43\" width=\"36\" height=\"8\" rx=\"2\" fill=\"white\" b-mhavh2riu3></rect>\n                " +
            "<rect x=\"14\" y=\"54\" width=\"36\" height=\"5\" rx=\"2\" fill=\"rgba(255,255,255,0.35)\" b-mhavh2riu3></rect></svg>\n            " +
            "QuasaVo\n        </a></div></div>\n\n");

        // The checkbox has no binding; its checked state is held only by the browser and changes
        // on direct clicks or the scripted click below.
        builder.OpenElement(1, "input");
        builder.AddAttribute(2, "type", "checkbox");
        builder.AddAttribute(3, "title", L["NavToggleTitle"].Value);
        builder.AddAttribute(4, "class", "navbar-toggler");
        builder.AddAttribute(5, Scope);
        builder.CloseElement();

        builder.AddMarkupContent(6, "\n\n");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "nav-scrollable");
        // This is a plain string, not an event callback, so the browser runs it as inline script:
        // any click inside the scrollable area clicks the first element with the toggler class,
        // flipping the checkbox.
        builder.AddAttribute(9, "onclick", "document.querySelector('.navbar-toggler').click()");
        builder.AddAttribute(10, Scope);
        builder.OpenElement(11, "nav");
        builder.AddAttribute(12, "class", "nav flex-column");
        builder.AddAttribute(13, Scope);

        // Only the dashboard link passes NavLinkMatch.All, because its empty href would otherwise
        // prefix-match every route and stay active everywhere.
        RenderNavItem(builder, 14, "", "bi-house-door-fill-nav-menu", "NavDashboard", NavLinkMatch.All);
        RenderNavItem(builder, 15, "workspaces", "bi-folder2-open-nav-menu", "NavWorkspaces");
        RenderNavItem(builder, 16, "settings", "bi-gear-fill-nav-menu", "NavSettings");
        RenderNavItem(builder, 17, "logs", "bi-journal-text-nav-menu", "NavLogs");

        builder.AddMarkupContent(18, "\n\n        <div class=\"nav-divider mx-3\" b-mhavh2riu3></div>\n\n        ");

        RenderNavItem(builder, 19, "help", "bi-question-circle-nav-menu", "NavHelp");
        RenderNavItem(builder, 20, "about", "bi-info-circle-nav-menu", "NavAbout");

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion gives each call its own sequence space, so the inner numbers 0 to 8 can repeat
    /// across items; the outer sequence passed by the caller must differ per call, as 14 to 17, 19
    /// and 20 do.
    /// </summary>
    private void RenderNavItem(RenderTreeBuilder builder, int sequence, string href, string icon, string labelKey, NavLinkMatch? match = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-item px-3");
        builder.AddAttribute(2, Scope);
        builder.OpenComponent<NavLink>(3);
        builder.AddComponentParameter(4, "class", "nav-link");
        builder.AddComponentParameter(5, "href", href);
        // When match is null, the Match parameter is left out and NavLink falls back to its
        // default prefix matching.
        if (match.HasValue)
        {
            builder.AddComponentParameter(6, "Match", match.Value);
        }
        // The fragment captures icon and labelKey, so the label is looked up in the localizer each
        // time the NavLink renders its content.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(child =>
        {
            child.AddMarkupContent(0, $"<span class=\"bi {icon}\" aria-hidden=\"true\" b-mhavh2riu3></span> ");
            child.AddContent(1, L[labelKey].Value);
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n        ");
        builder.CloseRegion();
    }
}
