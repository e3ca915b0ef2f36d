using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;

namespace QuasaVo.Dashboard.Components.Pages;

/// <summary>
/// Localised error page. Echoes the request id so a logged exception can be
/// correlated with what the user saw.
/// </summary>
[Route("/Error")]
public class Error : ComponentBase
{
    /// <summary>
    /// Cascaded request context. Used in <see cref="OnInitialized"/> to read
    /// <see cref="HttpContext.TraceIdentifier"/> for the request-id display.
    /// </summary>
    [CascadingParameter]
    private HttpContext? HttpContext { get; set; }
    /// <summary>
    /// Injected localizer for this page. Resource lookups drive every
    /// user-visible string on the page.
    /// </summary>
    [Inject]
    private IStringLocalizer<Error> L { get; set; } = default!;
    /// <summary>
    /// The trace identifier surfaced to the user for support correlation.
    /// Computed in <see cref="OnInitialized"/> as
    /// <c>Activity.Current?.Id ?? HttpContext?.TraceIdentifier</c>.
    /// </summary>
    private string? RequestId { get; set; }
    /// <summary>
    /// <c>true</c> when we have a non-empty <see cref="RequestId"/> to show.
    /// Controls the block around the "Request id: &lt;code&gt;...&lt;/code&gt;" markup.
    /// </summary>
    private bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A missing resource key yields the key name itself as the text, so a missing translation
        // shows keys such as "Heading" rather than failing.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["PageTitle"].Value)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenElement(4, "h1");
        __builder.AddAttribute(5, "class", "text-danger");
        __builder.AddContent(6, L["Heading"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\n");
        __builder.OpenElement(8, "h2");
        __builder.AddAttribute(9, "class", "text-danger");
        __builder.AddContent(10, L["Subheading"].Value);
        __builder.CloseElement();
        // Hidden for both null and an empty string.
        if (ShowRequestId)
        {
            __builder.OpenElement(11, "p");
            __builder.OpenElement(12, "strong");
            __builder.AddContent(13, L["RequestId"].Value);
            __builder.CloseElement();
            __builder.AddContent(14, " ");
            __builder.OpenElement(15, "code");
            __builder.AddContent(16, RequestId);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(17, "h3");
        __builder.AddContent(18, L["DevModeHeading"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n");
        __builder.OpenElement(20, "p");
        __builder.AddContent(21, L["DevModeBody1"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\n");
        __builder.OpenElement(23, "p");
        __builder.AddContent(24, L["DevModeBody2"].Value);
        __builder.CloseElement();
    }

    /// <summary>
    /// Resolves <see cref="RequestId"/> from the current <see cref="Activity"/>
    /// or the cascaded <see cref="HttpContext"/>'s trace identifier (LHS-null
    /// falls through to RHS).
    /// </summary>
    protected override void OnInitialized()
    {
        // A current Activity wins even when HttpContext is present. HttpContext is cascaded only
        // during static rendering, and this page sets no interactive render mode. If both are
        // null, RequestId stays null and the request-id paragraph is not rendered.
        RequestId = Activity.Current?.Id ?? HttpContext?.TraceIdentifier;
    }
}
