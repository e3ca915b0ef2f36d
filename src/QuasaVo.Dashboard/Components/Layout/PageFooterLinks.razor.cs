using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

#pragma warning disable CS8618

namespace QuasaVo.Dashboard.Components.Layout;

public class PageFooterLinks : ComponentBase
{
    private const string Scope = "b-pmqxv6d33d";

    [Inject] private IStringLocalizer<PageFooterLinks> L { get; set; }
    [Parameter] public string CurrentPage { get; set; } = "";

    /// <summary>
    /// Label is a string; the localized values below convert implicitly to their text when each
    /// record is built.
    /// </summary>
    private record FooterLink(string Href, string Label);

    /// <summary>
    /// Lazily yields the six links in display order, looking up the labels again on each
    /// enumeration.
    /// </summary>
    private IEnumerable<FooterLink> Links()
    {
        yield return new("/about", L["LinkAbout"]);
        yield return new("/changelog", L["LinkChangelog"]);
        yield return new("/terms", L["LinkTerms"]);
        yield return new("/eula", L["LinkEula"]);
        yield return new("/privacy", L["LinkPrivacy"]);
        yield return new("/help", L["LinkHelp"]);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pfl-wrapper");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pfl-links");
        builder.AddAttribute(5, Scope);
        var needsSeparator = false;
        // Exact, case-sensitive comparison: CurrentPage "/terms" leaves five links and four
        // separators, while the default empty string removes none.
        foreach (var link in Links().Where(l => l.Href != CurrentPage))
        {
            // False on the first link, so a separator comes before every link except the first.
            if (needsSeparator)
            {
                builder.AddMarkupContent(6, "<span class=\"pfl-sep\" aria-hidden=\"true\" b-pmqxv6d33d>·</span>");
            }
            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "href", link.Href);
            builder.AddAttribute(9, "class", "pfl-link");
            builder.AddAttribute(10, Scope);
            builder.AddContent(11, link.Label);
            builder.CloseElement();
            needsSeparator = true;
        }
        builder.CloseElement();

        builder.AddMarkupContent(12, "\n    ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "pfl-copy");
        builder.AddAttribute(15, Scope);
        builder.AddContent(16, L["Copyright"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }
}
