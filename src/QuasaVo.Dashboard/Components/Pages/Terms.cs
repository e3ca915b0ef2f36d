/*
 * Renders the static Terms of Use page as a routed Blazor component by building its render tree by
 * hand instead of from Razor markup. BuildRenderTree emits, in order, a page title, one wrapper
 * div holding the heading, intro and numbered terms sections as fixed HTML strings, and a
 * footer-links component. Nothing on the page depends on state or parameters, so every render
 * produces the same tree. The only shared value is the scope attribute, which ties the rendered
 * elements to the component's scoped stylesheet.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using QuasaVo.Dashboard.Components.Layout;

namespace QuasaVo.Dashboard.Components.Pages;

/// <summary>
/// The page is served at "/terms", and with prerender disabled it is rendered only once the
/// interactive server connection is up, with no static HTML pass first.
/// </summary>
[Route("/terms")]
[RenderModeInteractiveServer(prerender: false)]
public class Terms : ComponentBase
{
    /// <summary>
    /// Blazor's scoped CSS matches elements that carry this attribute, so it must be on every
    /// element that scoped rules target. The markup strings below repeat the same identifier as
    /// literal text, so changing only this constant would leave those elements unstyled.
    /// </summary>
    private const string ScopeAttribute = "b-s2ndl5mbpp";

    /// <summary>
    /// Sequence numbers 0 to 11 are fixed literals that the renderer's diff uses to match frames
    /// between renders. They must stay constant per call and rise in source order, so any inserted
    /// call needs its own new number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title text is supplied as a child-content fragment. Sequence 2 belongs to the
        // fragment's own builder, so it does not clash with the outer sequence numbers.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            titleBuilder.AddContent(2, "Terms of Use - QuasaVo")));
        builder.CloseComponent();
        // This adds only whitespace between the title component and the page body, so removing it
        // changes no visible content.
        builder.AddMarkupContent(3, "\n\n");

        // The wrapper div opened here is closed by the final CloseElement, after the footer
        // component, so the footer links render inside it and pick up its class and scope
        // attribute.
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "terms-page");
        // The overload with only a name adds a boolean attribute, which renders with no value.
        // This matches the valueless form used in the markup strings.
        builder.AddAttribute(6, ScopeAttribute);
        // Markup strings go into the DOM as raw HTML with no encoding, so entities such as &nbsp;
        // and the escaped quotes must stay valid HTML as written.
        builder.AddMarkupContent(7, "<div class=\"mb-4\" b-s2ndl5mbpp><h1 class=\"h3 mb-0\" b-s2ndl5mbpp>Terms of Use</h1>\n        <p class=\"text-muted small mt-1\" b-s2ndl5mbpp>Last updated: May 2026 &nbsp;·&nbsp; QuasaVo v1.0</p></div>\n\n    ");
        // The intro is a separate markup frame rather than part of the header string. Because each
        // string is one frame, editing the text of one block leaves the others untouched.
        builder.AddMarkupContent(8, "<div class=\"terms-intro\" b-s2ndl5mbpp><p b-s2ndl5mbpp>\n            Please read these terms before using QuasaVo. By using the software you\n            agree to these terms. If you do not agree, do not use QuasaVo.\n        </p></div>\n\n    ");
        // All eight numbered sections live in this single string, so changing any wording means
        // editing this literal and keeping its tags balanced and each element's scope attribute in
        // place. The section 7 link points back to this page's own route.
        builder.AddMarkupContent(9, "<div class=\"terms-body\" b-s2ndl5mbpp><div class=\"terms-section\" b-s2ndl5mbpp><h2 class=\"terms-section-title\" b-s2ndl5mbpp>1. What QuasaVo is</h2>\n            <p b-s2ndl5mbpp>\n                QuasaVo is a personal backup application that runs on your Windows PC and\n                copies files from folders you specify to destinations you choose - such as a\n                NAS (network-attached storage) or an external drive. QuasaVo does not use\n                any cloud service, does not store your files anywhere other than where you\n                direct it, and does not require an account or internet connection to function.\n            </p></div>\n\n        <div class=\"terms-section\" b-s2ndl5mbpp><h2 class=\"terms-section-title\" b-s2ndl5mbpp>2. Licence grant</h2>\n            <p b-s2ndl5mbpp>\n                Subject to these terms, you are granted a non-exclusive, non-transferable\n                licence to install and use QuasaVo on a single user-controlled Windows device for personal or\n                professional use. You may make a backup copy of the software for archival\n                purposes.\n            </p>\n            <p b-s2ndl5mbpp>\n                You may not sublicense, sell, rent, or distribute QuasaVo to third parties,\n                nor reverse-engineer or modify it except to the extent permitted by applicable law.\n            </p></div>\n\n        <div class=\"terms-section\" b-s2ndl5mbpp><h2 class=\"terms-section-title\" b-s2ndl5mbpp>3. Your data</h2>\n            <p b-s2ndl5mbpp>\n                Your files belong to you. QuasaVo copies them only to the destinations you\n                configure. No data is transmitted to any server operated by QuasaVo or any\n                third party as part of normal operation.\n            </p>\n            <p b-s2ndl5mbpp>\n                QuasaVo does not collect telemetry, usage statistics, or any personally\n                identifiable information. The only data written to your system is the SQLite\n                database and log files stored at\n                <code b-s2ndl5mbpp>%AppData%\\QuasaVo\\</code>, which record your workspace configuration\n                and backup history. This data stays on your PC.\n            </p></div>\n\n        <div class=\"terms-section\" b-s2ndl5mbpp><h2 class=\"terms-section-title\" b-s2ndl5mbpp>4. Your responsibilities</h2>\n            <p b-s2ndl5mbpp>\n                You are responsible for:\n            </p>\n            <ul class=\"terms-list\" b-s2ndl5mbpp><li b-s2ndl5mbpp>Configuring backups correctly and verifying that your backups are completing as expected.</li>\n                <li b-s2ndl5mbpp>Maintaining sufficient storage space at your backup destination.</li>\n                <li b-s2ndl5mbpp>Ensuring that your backup destination is reliable and accessible when backups are scheduled to run.</li>\n                <li b-s2ndl5mbpp>Periodically confirming that backed-up files can be restored successfully.</li></ul>\n            <p b-s2ndl5mbpp>\n                QuasaVo is a tool that helps you back up your files. It does not guarantee\n                that your data will be protected in all circumstances - no backup tool can.\n                A backup is only as reliable as the hardware and network it runs on.\n            </p></div>\n\n        <div class=\"terms-section\" b-s2ndl5mbpp><h2 class=\"terms-section-title\" b-s2ndl5mbpp>5. No warranty</h2>\n            <p b-s2ndl5mbpp>\n                QuasaVo is provided <strong b-s2ndl5mbpp>\"as is\"</strong>, without warranty of any kind,\n                express or implied. This includes but is not limited to warranties of\n                merchantability, fitness for a particular purpose, and non-infringement.\n            </p>\n            <p b-s2ndl5mbpp>\n                While every effort has been made to ensure QuasaVo works correctly,\n                software can contain bugs. You should always maintain more than one copy of\n                critical work and not rely on any single backup tool as your sole safety net.\n            </p>\n            <p b-s2ndl5mbpp>\n                QuasaVo includes optional backup integrity checks that verify files are readable\n                at the time the check runs. These checks do not predict future hardware failure and\n                are not a substitute for maintaining redundant copies of your data.\n            </p></div>\n\n        <div class=\"terms-section\" b-s2ndl5mbpp><h2 class=\"terms-section-title\" b-s2ndl5mbpp>6. Limitation of liability</h2>\n            <p b-s2ndl5mbpp>\n                To the maximum extent permitted by applicable law, the author of QuasaVo\n                shall not be liable for any indirect, incidental, special, exemplary, or\n                consequential damages arising out of or in connection with your use of, or\n                inability to use, this software - including but not limited to loss of data,\n                loss of profits, or business interruption - even if advised of the possibility\n                of such damages.\n            </p></div>\n\n        <div class=\"terms-section\" b-s2ndl5mbpp><h2 class=\"terms-section-title\" b-s2ndl5mbpp>7. Updates to these terms</h2>\n            <p b-s2ndl5mbpp>\n                These terms may be updated with new versions of QuasaVo. The current\n                version is always available at <a href=\"/terms\" b-s2ndl5mbpp>About → Terms of Use</a> within\n                the application, and significant changes will be noted in the release changelog.\n                Continued use of the software after a terms update constitutes acceptance of the\n                revised terms.\n            </p></div>\n\n        <div class=\"terms-section\" b-s2ndl5mbpp><h2 class=\"terms-section-title\" b-s2ndl5mbpp>8. Contact</h2>\n            <p b-s2ndl5mbpp>\n                Questions or concerns about these terms or about QuasaVo can be directed to\n                <a href=\"mailto:hello@backup-contact.example\" b-s2ndl5mbpp>hello@backup-contact.example</a>.\n            </p></div></div>\n\n    ");

        // The footer receives the current route as "/terms", which must match the Route attribute
        // above if the page's path ever changes.
        builder.OpenComponent<PageFooterLinks>(10);
        builder.AddComponentParameter(11, "CurrentPage", "/terms");
        builder.CloseComponent();
        // This closes the wrapper div from sequence 4. Every OpenElement needs a matching
        // CloseElement, or the render tree is malformed.
        builder.CloseElement();
    }
}
