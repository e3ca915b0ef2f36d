/*
 * Lays out onboarding pages as a single centred card holding the routed body, with a brand mark
 * above it, a localized tagline below and the standard error bar. Unlike the other layout
 * components here, it adds no scope attribute to its elements or markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

#pragma warning disable CS8618

namespace QuasaVo.Dashboard.Components.Layout;

public class OnboardingLayout : LayoutComponentBase
{
    [Inject] private IStringLocalizer<OnboardingLayout> L { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // min-vh-100 with flex centring keeps the card in the middle of the viewport; the card's
        // width is capped at 540px by the inline style below.
        builder.AddAttribute(1, "class", "onboarding-shell d-flex flex-column align-items-center justify-content-center min-vh-100 px-3 py-5");
        builder.AddMarkupContent(2,
            "<div class=\"mb-4 d-flex align-items-center justify-content-center gap-2\">" +
            "<svg width=\"40\" height=\"40\" viewBox=\"0 0 64 64\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\" style=\"flex-shrink:0\">" +
            "<path d=\"M14 28 A18 18 0 0 1 50 28\" stroke=\"#1e293b\" stroke-width=\"3.5\" stroke-linecap=\"round\"></path>\n            " +
            "<rect x=\"14\" y=\"32\" width=\"36\" height=\"8\" rx=\"2\" fill=\"#E8961A\"></rect>\n            " +
            "<rect x=\"14\" y=\"43\" width=\"36\" height=\"8\" rx=\"2\" fill=\"#1e293b\"></rect>\n            " +
            "<rect x=\"14\" y=\"54\" width=\"36\" height=\"5\" rx=\"2\" fill=\"rgba(30,41,59,0.35)\"></rect></svg>\n        " +
            "<span class=\"fw-semibold fs-5 align-middle\" style=\"color:#1e293b; letter-spacing:-.3px\">QuasaVo</span></div>\n\n    \n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card border-0 shadow-sm w-100");
        builder.AddAttribute(5, "style", "max-width:540px");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body p-4 p-md-5");
        // The page content sits inside the card body, so every page using this layout is limited
        // to the card's width.
        builder.AddContent(8, Body);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(9, "\n\n    ");
        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "text-muted small mt-4");
        builder.AddAttribute(12, "style", "opacity:.6");
        // The tagline text comes from the localizer key Tagline and is read again on each render.
        builder.AddContent(13, L["Tagline"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(14, "\n\n");
        // The error bar matches the one in the main layout, but takes its text from this
        // component's own localizer keys UnhandledError and Reload.
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "id", "blazor-error-ui");
        builder.AddAttribute(17, "data-nosnippet");
        builder.AddContent(18, L["UnhandledError"].Value);
        builder.AddMarkupContent(19, "\n    ");
        builder.OpenElement(20, "a");
        builder.AddAttribute(21, "href", ".");
        builder.AddAttribute(22, "class", "reload");
        builder.AddContent(23, L["Reload"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n    ");
        builder.AddMarkupContent(25, "<span class=\"dismiss\">🗙</span>");
        builder.CloseElement();
    }
}
