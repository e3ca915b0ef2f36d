/*
 * Renders the dialog shown while the browser's connection to the server circuit is lost, together
 * with a module script loaded beside it. The dialog holds one paragraph or button per connection
 * state: first retry, repeated retries, failure, pause and failed resume. Each is tagged with a
 * state class and emitted unconditionally, so choosing which one is visible is left to styling and
 * the loaded script. All visible text comes from the injected localizer, looked up by resource
 * key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace QuasaVo.Dashboard.Components.Layout
{
    public class ReconnectModal : ComponentBase
    {
        [Inject]
        private IStringLocalizer<ReconnectModal> L { get; set; } = null!;

        /// <summary>
        /// The integer passed to each builder call is the sequence number the renderer uses to
        /// match nodes between renders; numbers must stay unique and increasing in source order, so
        /// new nodes should take unused numbers rather than shifting the existing ones.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            __builder.OpenElement(0, "script");
            __builder.AddAttribute(1, "type", "module");
            // Assets maps the relative path to the URL under which the static asset is served, so
            // this path must match the script's location next to the component.
            __builder.AddAttribute(2, "src", Assets["Components/Layout/ReconnectModal.razor.js"]);
            __builder.AddAttribute(3, "b-hm98fqtwss");
            __builder.CloseElement();
            __builder.AddMarkupContent(4, "\n\n");
            __builder.OpenElement(5, "dialog");
            __builder.AddAttribute(6, "id", "components-reconnect-modal");
            // data-nosnippet asks search engines not to quote this dialog's text in result
            // snippets.
            __builder.AddAttribute(7, "data-nosnippet");
            __builder.AddAttribute(8, "b-hm98fqtwss");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "components-reconnect-container");
            __builder.AddAttribute(11, "b-hm98fqtwss");
            __builder.AddMarkupContent(12, "<div class=\"components-rejoining-animation\" aria-hidden=\"true\" b-hm98fqtwss><div b-hm98fqtwss></div>\n            <div b-hm98fqtwss></div></div>\n        ");
            __builder.OpenElement(13, "p");
            __builder.AddAttribute(14, "class", "components-reconnect-first-attempt-visible");
            __builder.AddAttribute(15, "b-hm98fqtwss");
            __builder.AddContent(16, L["RejoiningServer"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\n        ");
            __builder.OpenElement(18, "p");
            __builder.AddAttribute(19, "class", "components-reconnect-repeated-attempt-visible");
            __builder.AddAttribute(20, "b-hm98fqtwss");
            __builder.AddContent(21, L["RejoinFailedRetrying"]);
            // The countdown span is emitted empty; its id is the handle by which the remaining
            // seconds are written between the two localized phrases.
            __builder.AddMarkupContent(22, " <span id=\"components-seconds-to-next-attempt\" b-hm98fqtwss></span> ");
            __builder.AddContent(23, L["Seconds"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n        ");
            __builder.OpenElement(25, "p");
            __builder.AddAttribute(26, "class", "components-reconnect-failed-visible");
            __builder.AddAttribute(27, "b-hm98fqtwss");
            __builder.AddContent(28, L["FailedToRejoin"]);
            __builder.AddMarkupContent(29, "<br b-hm98fqtwss>");
            __builder.AddContent(30, L["RetryOrReload"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\n        ");
            __builder.OpenElement(32, "button");
            __builder.AddAttribute(33, "id", "components-reconnect-button");
            __builder.AddAttribute(34, "class", "components-reconnect-failed-visible");
            __builder.AddAttribute(35, "b-hm98fqtwss");
            __builder.AddContent(36, L["Retry"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(37, "\n        ");
            __builder.OpenElement(38, "p");
            __builder.AddAttribute(39, "class", "components-pause-visible");
            __builder.AddAttribute(40, "b-hm98fqtwss");
            __builder.AddContent(41, L["SessionPaused"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(42, "\n        ");
            __builder.OpenElement(43, "p");
            __builder.AddAttribute(44, "class", "components-resume-failed-visible");
            __builder.AddAttribute(45, "b-hm98fqtwss");
            __builder.AddContent(46, L["FailedToResume"]);
            __builder.AddMarkupContent(47, "<br b-hm98fqtwss>");
            __builder.AddContent(48, L["RetryOrReload"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(49, "\n        ");
            __builder.OpenElement(50, "button");
            __builder.AddAttribute(51, "id", "components-resume-button");
            __builder.AddAttribute(52, "class", "components-pause-visible components-resume-failed-visible");
            __builder.AddAttribute(53, "b-hm98fqtwss");
            __builder.AddContent(54, L["Resume"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
