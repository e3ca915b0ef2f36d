/*
 * Blocks the dashboard with a terms-of-use dialog until the user accepts, then records the
 * acceptance in the application settings. On initialization the component copies
 * AppSettings.Current.TermsAccepted into _termsAccepted, and the whole render tree depends on that
 * field: when it is true nothing is rendered. A link in the summary sets _showTermsPanel, which
 * adds a second overlay with the full terms text and a back button that clears it. Both accept
 * buttons call AcceptTermsAsync, which updates the shared settings object and the local flags
 * before saving, so the dialog disappears whether or not the save succeeds.
 */
using QuasaVo.Core.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace QuasaVo.Dashboard.Components.Layout
{
    /// <summary>
    /// Runs the component interactively on the server without prerendering, so OnInitialized and
    /// the click handlers all run inside the live circuit rather than once during a static pass.
    /// </summary>
    [TermsModal.ServerRenderMode]
    public class TermsModal : ComponentBase
    {
        /// <summary>
        /// Local copy of the persisted acceptance flag; it starts false, is loaded in OnInitialized
        /// and afterwards is only ever set to true, so once hidden the dialog does not come back
        /// during this component's lifetime.
        /// </summary>
        private bool _termsAccepted;
        /// <summary>
        /// Controls the full-terms overlay; it only matters while _termsAccepted is false, because
        /// the overlay is rendered inside that branch.
        /// </summary>
        private bool _showTermsPanel;

        [Inject] private IStringLocalizer<TermsModal> L { get; set; } = null!;
        /// <summary>
        /// Supplies Current, the settings object this component both reads and mutates, and
        /// SaveAsync, which persists it.
        /// </summary>
        [Inject] private IAppSettingsService AppSettings { get; set; } = null!;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
            // With the terms already accepted the method emits nothing at all, not even an empty
            // container, so the component takes no space on the page.
            if (!_termsAccepted)
            {
                // The outer div is the modal backdrop; role dialog, aria-modal and aria-labelledby
                // pointing at the heading's id let assistive technology announce it as a modal
                // titled by that heading.
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "terms-overlay");
                __builder.AddAttribute(2, "role", "dialog");
                __builder.AddAttribute(3, "aria-modal", "true");
                __builder.AddAttribute(4, "aria-labelledby", "terms-title");
                __builder.AddAttribute(5, "b-dz2u6gefot");
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "class", "terms-modal");
                __builder.AddAttribute(8, "b-dz2u6gefot");
                // Fixed brand markup added as one raw HTML chunk; the renderer treats it as a
                // single node, so nothing inside it can carry event handlers or dynamic values.
                __builder.AddMarkupContent(9, "<div class=\"terms-modal-brand\" b-dz2u6gefot><svg width=\"36\" height=\"36\" viewBox=\"0 0 64 64\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\" b-dz2u6gefot><path class=\"keeper-arc\" d=\"M14 28 A18 18 0 0 1 50 28\" stroke=\"#1C2E40\" stroke-width=\"3.5\" stroke-linecap=\"round\" b-dz2u6gefot></path>\n                    <rect x=\"14\" y=\"32\" width=\"36\" height=\"8\" rx=\"2\" fill=\"#E8961A\" b-dz2u6gefot></rect>\n                    <rect class=\"keeper-bar-navy\" x=\"14\" y=\"43\" width=\"36\" height=\"8\" rx=\"2\" fill=\"#1C2E40\" b-dz2u6gefot></rect>\n                    <rect class=\"keeper-bar-deep\" x=\"14\" y=\"54\" width=\"36\" height=\"5\" rx=\"2\" fill=\"#3A5876\" b-dz2u6gefot></rect></svg>\n                <span class=\"terms-modal-wordmark\" b-dz2u6gefot>QuasaVo</span></div>\n\n            ");
                __builder.OpenElement(10, "h1");
                __builder.AddAttribute(11, "class", "terms-modal-title");
                // This id must match the aria-labelledby value on the backdrop.
                __builder.AddAttribute(12, "id", "terms-title");
                __builder.AddAttribute(13, "b-dz2u6gefot");
                // Keys such as ModalTitle and AcceptButton must exist in the TermsModal resources
                // for each supported culture; with the standard localizer a missing key renders as
                // the key name itself.
                __builder.AddContent(14, L["ModalTitle"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(15, "\n            ");
                __builder.OpenElement(16, "p");
                __builder.AddAttribute(17, "class", "terms-modal-subtitle");
                __builder.AddAttribute(18, "b-dz2u6gefot");
                __builder.AddContent(19, L["ModalSubtitle"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(20, "\n\n            \n            ");
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "terms-modal-summary");
                __builder.AddAttribute(23, "b-dz2u6gefot");
                // The three fixed summary points are raw markup and so are not localized, unlike
                // the title, subtitle and button texts, which go through L.
                __builder.AddMarkupContent(24, "<div class=\"terms-modal-point\" b-dz2u6gefot><span class=\"terms-modal-point-icon\" aria-hidden=\"true\" b-dz2u6gefot>🔒</span>\n                    <span b-dz2u6gefot><strong b-dz2u6gefot>Your files stay yours.</strong> QuasaVo copies files only to destinations you configure. Nothing is sent to any external server.</span></div>\n                ");
                __builder.AddMarkupContent(25, "<div class=\"terms-modal-point\" b-dz2u6gefot><span class=\"terms-modal-point-icon\" aria-hidden=\"true\" b-dz2u6gefot>📊</span>\n                    <span b-dz2u6gefot><strong b-dz2u6gefot>No telemetry.</strong> QuasaVo collects no usage data, no analytics, and no personally identifiable information.</span></div>\n                ");
                __builder.AddMarkupContent(26, "<div class=\"terms-modal-point\" b-dz2u6gefot><span class=\"terms-modal-point-icon\" aria-hidden=\"true\" b-dz2u6gefot>⚠\uFE0F</span>\n                    <span b-dz2u6gefot><strong b-dz2u6gefot>No warranty.</strong> QuasaVo is provided as-is. Verify your backups regularly and maintain more than one copy of critical work.</span></div>\n                ");
                __builder.OpenElement(27, "div");
                __builder.AddAttribute(28, "class", "terms-modal-point");
                __builder.AddAttribute(29, "b-dz2u6gefot");
                __builder.AddMarkupContent(30, "<span class=\"terms-modal-point-icon\" aria-hidden=\"true\" b-dz2u6gefot>📄</span>\n                    ");
                __builder.OpenElement(31, "span");
                __builder.AddAttribute(32, "b-dz2u6gefot");
                __builder.OpenElement(33, "button");
                __builder.AddAttribute(34, "type", "button");
                __builder.AddAttribute(35, "class", "btn btn-link terms-modal-link p-0");
                // Opens the full-terms overlay; after the handler returns, the component
                // re-renders automatically through the EventCallback created for this instance, so
                // ShowTermsPanel needs no explicit StateHasChanged.
                __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTermsPanel));
                __builder.AddAttribute(37, "b-dz2u6gefot");
                __builder.AddContent(38, L["ReadFullTerms"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(39, "\n\n            ");
                __builder.OpenElement(40, "button");
                __builder.AddAttribute(41, "class", "btn btn-primary terms-modal-accept");
                // Because AcceptTermsAsync sets the flags before its first await, the render that
                // follows when the handler first yields already removes the dialog, before the
                // save completes.
                __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptTermsAsync));
                __builder.AddAttribute(43, "b-dz2u6gefot");
                __builder.AddContent(44, L["AcceptButton"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(45, "\n\n            ");
                __builder.OpenElement(46, "p");
                __builder.AddAttribute(47, "class", "terms-modal-note");
                __builder.AddAttribute(48, "b-dz2u6gefot");
                __builder.AddContent(49, L["AcceptNote"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();

                // The full-terms overlay is nested in the same branch, so it is emitted after the
                // summary dialog in document order and leaves the summary in place rather than
                // replacing it; its sequence numbers continue from 50, so they never collide with
                // the summary's 0 to 49.
                if (_showTermsPanel)
                {
                    __builder.OpenElement(50, "div");
                    __builder.AddAttribute(51, "class", "terms-panel-overlay");
                    __builder.AddAttribute(52, "role", "dialog");
                    __builder.AddAttribute(53, "aria-modal", "true");
                    // The overlay's accessible name is a fixed English string, while the visible
                    // heading comes from the localizer under PanelTitle.
                    __builder.AddAttribute(54, "aria-label", "Terms of Use");
                    __builder.AddAttribute(55, "b-dz2u6gefot");
                    __builder.OpenElement(56, "div");
                    __builder.AddAttribute(57, "class", "terms-panel");
                    __builder.AddAttribute(58, "b-dz2u6gefot");
                    __builder.OpenElement(59, "div");
                    __builder.AddAttribute(60, "class", "terms-panel-header");
                    __builder.AddAttribute(61, "b-dz2u6gefot");
                    __builder.OpenElement(62, "button");
                    __builder.AddAttribute(63, "type", "button");
                    __builder.AddAttribute(64, "class", "btn btn-sm btn-outline-secondary");
                    // Back only clears _showTermsPanel, returning to the summary without recording
                    // anything.
                    __builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideTermsPanel));
                    __builder.AddAttribute(66, "b-dz2u6gefot");
                    __builder.AddContent(67, L["PanelBack"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(68, "\n                    ");
                    __builder.OpenElement(69, "span");
                    __builder.AddAttribute(70, "class", "terms-panel-heading");
                    __builder.AddAttribute(71, "b-dz2u6gefot");
                    __builder.AddContent(72, L["PanelTitle"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(73, "\n                    ");
                    __builder.AddMarkupContent(74, "<span class=\"text-muted small ms-auto\" b-dz2u6gefot>QuasaVo v1.0 · May 2026</span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(75, "\n\n                ");
                    // The full terms body is one static markup block, so its wording changes only
                    // by editing this string, and it appears in the same language whatever the
                    // localizer's culture.
                    __builder.AddMarkupContent(76, "<div class=\"terms-panel-body\" b-dz2u6gefot><p class=\"terms-panel-intro\" b-dz2u6gefot>\n                        Please read these terms before using QuasaVo. By using the software you agree to these terms.\n                    </p>\n\n                    <div class=\"terms-panel-section\" b-dz2u6gefot><h2 class=\"terms-panel-section-title\" b-dz2u6gefot>1. What QuasaVo is</h2>\n                        <p b-dz2u6gefot>QuasaVo is a personal backup application that runs on your Windows PC and copies files from folders you specify to destinations you choose - such as a network drive (NAS) or an external drive. QuasaVo does not use any cloud service, does not store your files anywhere other than where you direct it, and does not require an account or internet connection to function.</p></div>\n\n                    <div class=\"terms-panel-section\" b-dz2u6gefot><h2 class=\"terms-panel-section-title\" b-dz2u6gefot>2. Licence grant</h2>\n                        <p b-dz2u6gefot>Subject to these terms, you are granted a non-exclusive, non-transferable licence to install and use QuasaVo on the number of devices permitted by your licence tier (Free: 1 device; Personal: up to 3 devices; PRO: unlimited personal devices you own or control - this licence is for individual use; commercial deployment across an organisation requires a separate business licence). Personal and PRO licences require activation using a Paddle-issued licence key provided at the time of purchase. Device activations are tracked via Paddle's licensing system; you may manage and transfer activations through your Paddle account. You may make a backup copy for archival purposes.</p>\n                        <p style=\"margin-top:0.5rem;\" b-dz2u6gefot>You may not sublicense, sell, rent, or distribute QuasaVo to third parties, nor reverse-engineer or modify it except to the extent permitted by applicable law.</p>\n                        <p style=\"margin-top:0.75rem;\" b-dz2u6gefot><strong b-dz2u6gefot>PRO Tier - Subscription and Auto-Renewal.</strong> The PRO tier is a subscription that renews automatically at the end of each billing period at the then-current price. You may cancel at any time through your Paddle account dashboard. Cancellation takes effect at the end of the current billing period - your access continues until then. You will be notified in advance of any price change; continued use after a price-change notice constitutes acceptance of the new price. EU customers: by purchasing and accessing the PRO tier immediately upon payment, you expressly consent to waive your 14-day statutory withdrawal right (EU Consumer Rights Directive, Art. 16(m)), as acknowledged at checkout.</p>\n                        <p style=\"margin-top:0.75rem;\" b-dz2u6gefot><strong b-dz2u6gefot>Refunds.</strong> Our voluntary refund terms are set out in the Refund Policy (vendor.example/refund), incorporated by reference into this Agreement. In summary: a 14-day refund window applies to Personal licences and the first PRO charge, where the software does not function as described on this website or in the product documentation. The Refund Policy prevails in the event of any inconsistency with this Agreement on the topic of refunds.</p></div>\n\n                    <div class=\"terms-panel-section\" b-dz2u6gefot><h2 class=\"terms-panel-section-title\" b-dz2u6gefot>3. Your data</h2>\n                        <p b-dz2u6gefot>Your files belong to you. QuasaVo copies them only to the destinations you configure. No data is transmitted to any server operated by QuasaVo or any third party as part of normal operation.</p>\n                        <p style=\"margin-top:0.5rem;\" b-dz2u6gefot>QuasaVo does not collect telemetry, usage statistics, or any personally identifiable information. The only data written to your system is the SQLite database and log files at <code b-dz2u6gefot>%AppData%\\QuasaVo\\</code>.</p></div>\n\n                    <div class=\"terms-panel-section\" b-dz2u6gefot><h2 class=\"terms-panel-section-title\" b-dz2u6gefot>4. Your responsibilities</h2>\n                        <p b-dz2u6gefot>You are responsible for: configuring backups correctly and verifying they complete as expected; maintaining sufficient storage space at your backup destination; ensuring your destination is reliable and accessible; and periodically confirming that backed-up files can be restored successfully.</p></div>\n\n                    <div class=\"terms-panel-section\" b-dz2u6gefot><h2 class=\"terms-panel-section-title\" b-dz2u6gefot>5. No warranty</h2>\n                        <p b-dz2u6gefot>QuasaVo is provided <strong b-dz2u6gefot>\"as is\"</strong>, without warranty of any kind, express or implied. While every effort has been made to ensure QuasaVo works correctly, software can contain bugs. Always maintain more than one copy of critical work.</p>\n                        <p style=\"margin-top:0.5rem;\" b-dz2u6gefot>QuasaVo includes optional backup integrity checks that verify files are readable at the time the check runs. These checks do not predict future hardware failure and are not a substitute for maintaining redundant copies of your data.</p></div>\n\n                    <div class=\"terms-panel-section\" b-dz2u6gefot><h2 class=\"terms-panel-section-title\" b-dz2u6gefot>6. Limitation of liability</h2>\n                        <p b-dz2u6gefot>To the maximum extent permitted by applicable law, the author of QuasaVo shall not be liable for any indirect, incidental, special, exemplary, or consequential damages - including loss of data, loss of profits, or business interruption - even if advised of the possibility of such damages.</p></div>\n\n                    <div class=\"terms-panel-section\" b-dz2u6gefot><h2 class=\"terms-panel-section-title\" b-dz2u6gefot>7. Updates to these terms</h2>\n                        <p b-dz2u6gefot>These terms may be updated with new versions of QuasaVo. The current version is always available via About → Terms of Use within the application, and significant changes will be noted in the release changelog. Continued use after a terms update constitutes acceptance of the revised terms.</p></div>\n\n                    <div class=\"terms-panel-section\" b-dz2u6gefot><h2 class=\"terms-panel-section-title\" b-dz2u6gefot>8. Contact</h2>\n                        <p b-dz2u6gefot>Questions about these terms: <a href=\"mailto:hello@vendor.example\" b-dz2u6gefot>hello@vendor.example</a></p></div></div>\n\n                ");
                    __builder.OpenElement(77, "div");
                    __builder.AddAttribute(78, "class", "terms-panel-footer");
                    __builder.AddAttribute(79, "b-dz2u6gefot");
                    __builder.OpenElement(80, "button");
                    __builder.AddAttribute(81, "class", "btn btn-primary terms-modal-accept");
                    // This footer button shares AcceptTermsAsync with the summary's accept button,
                    // so accepting from either view has the same effect.
                    __builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptTermsAsync));
                    __builder.AddAttribute(83, "b-dz2u6gefot");
                    __builder.AddContent(84, L["AcceptButton"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(85, "\n                    ");
                    __builder.OpenElement(86, "p");
                    __builder.AddAttribute(87, "class", "terms-modal-note mt-2 mb-0");
                    __builder.AddAttribute(88, "b-dz2u6gefot");
                    __builder.AddContent(89, L["AcceptNote"]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
        }

        /// <summary>
        /// Runs once per component instance and takes the acceptance state from
        /// AppSettings.Current; whatever that object holds at this moment decides whether the
        /// dialog renders at all.
        /// </summary>
        protected override void OnInitialized()
        {
            _termsAccepted = AppSettings.Current.TermsAccepted;
        }

        /// <summary>
        /// Invoked only from the ReadFullTerms link button; setting the flag while it is already
        /// true changes nothing.
        /// </summary>
        private void ShowTermsPanel()
        {
            _showTermsPanel = true;
        }

        /// <summary>
        /// Invoked only by the panel's back button.
        /// </summary>
        private void HideTermsPanel()
        {
            _showTermsPanel = false;
        }

        /// <summary>
        /// Mutates the shared settings object first and then saves it: a click sets TermsAccepted
        /// to true and TermsAcceptedDate to the current time on Current, hides both overlays, and
        /// only then awaits SaveAsync. If the save throws, Current still holds the accepted values
        /// in memory, so any later reader of Current sees the terms as accepted even though they
        /// were not written.
        /// </summary>
        private async Task AcceptTermsAsync()
        {
            AppSettings.Current.TermsAccepted = true;
            // The acceptance time is recorded in UTC, not local time.
            AppSettings.Current.TermsAcceptedDate = DateTime.UtcNow;
            _termsAccepted = true;
            // Clearing the panel flag too leaves no stale state behind; with _termsAccepted true,
            // neither overlay renders anyway.
            _showTermsPanel = false;
            try
            {
                // Any exception from SaveAsync is caught and dropped here without logging or
                // retry, so a failed save does not fault the click handler and no error reaches
                // the user.
                await AppSettings.SaveAsync(AppSettings.Current);
            }
            catch
            {
                // Keep the UI usable even if persistence fails transiently.
            }
        }

        /// <summary>
        /// Private attribute applied to TermsModal itself; Mode is read when the render mode is
        /// resolved, and ModeImpl builds a new InteractiveServerRenderMode on each read, passing
        /// false to turn off prerendering.
        /// </summary>
        private sealed class ServerRenderModeAttribute : RenderModeAttribute
        {
            private static IComponentRenderMode ModeImpl => new InteractiveServerRenderMode(false);

            public override IComponentRenderMode Mode => ModeImpl;
        }
    }
}
