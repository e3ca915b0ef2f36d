/*
 * Settings page built in code rather than markup: it edits a working copy of the application
 * settings, saves it through the settings service, imports and exports workspaces as JSON, and
 * builds a text diagnostic report for download. OnInitialized copies SettingsService.Current into
 * _model field by field. Every input in the render tree binds to _model through a ValueChanged
 * callback, and SaveAsync clamps ranges before persisting. The async handlers set busy and status
 * fields (_saving, _saved, _exporting, _exportingDiag, _importMessage, _diagError), and the render
 * methods read them to disable buttons, show spinners and show alerts. Browser side effects go
 * through JS interop: setTheme applies a theme and downloadTextFile starts a download.
 */
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using QuasaVo.Core;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace QuasaVo.Dashboard.Components.Pages;

/// <summary>
/// Served at /settings. It renders interactively on the server without a prerender pass, through
/// the nested attribute class at the end of this class.
/// </summary>
[Route("/settings")]
[Settings.InteractiveServerNoPrerender]
public class Settings : ComponentBase
{
    /// <summary>
    /// The framework sets injected properties after the component is constructed and before
    /// OnInitialized runs. The null! initializers only silence nullable warnings, and none of these
    /// services can be used in a constructor.
    /// </summary>
    [Inject] private IAppSettingsService SettingsService { get; set; } = null!;
    [Inject] private IJSRuntime JS                       { get; set; } = null!;
    [Inject] private IWorkspaceRepository WorkspaceRepo  { get; set; } = null!;
    [Inject] private ILicenceService Licence             { get; set; } = null!;
    [Inject] private IStringLocalizer<Settings> L       { get; set; } = null!;

    /// <summary>
    /// Working copy that every input binds to. OnInitialized fills it, ResetAsync replaces it
    /// wholesale, and SaveAsync passes it to the settings service, so edits stay in this object
    /// until a save.
    /// </summary>
    private AppSettings _model = new();
    /// <summary>
    /// Disables the submit button and shows the spinner while a save is awaited. SaveAsync resets
    /// it in finally, even when saving throws.
    /// </summary>
    private bool  _saving    = false;
    /// <summary>
    /// Shows the saved confirmation. Each save clears it first, so the confirmation only appears
    /// after the latest save has completed.
    /// </summary>
    private bool  _saved     = false;
    /// <summary>
    /// Holds the message of any exception thrown while copying the current settings. When it is
    /// set, the page renders only the heading and an error alert, with no form.
    /// </summary>
    private string? _loadError;

    // Import / export state
    private bool    _exporting   = false;
    /// <summary>
    /// Shared by both export and import. The alert below the import and export buttons shows only
    /// while this is non-null.
    /// </summary>
    private string? _importMessage;
    /// <summary>
    /// Three states: null before any outcome, true on a successful import, false on any failure.
    /// The alert treats null as a failure colour.
    /// </summary>
    private bool?   _importSuccess;

    // Diagnostic report state
    private bool    _exportingDiag = false;
    /// <summary>
    /// Set only when building or downloading the diagnostic report fails. Each new attempt clears
    /// it.
    /// </summary>
    private string? _diagError;

    /// <summary>
    /// Raw markup inserted before a button's text while that button's operation runs; aria-hidden
    /// keeps screen readers from announcing the spinner.
    /// </summary>
    private const string SpinnerMarkup =
        "<span class=\"spinner-border spinner-border-sm me-1\" aria-hidden=\"true\"></span>";

    // ── Layout ───────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title. Every sequence number below is a fixed literal
        // that Blazor uses to match frames between renders, so each must stay unique and unchanged
        // for its source position; gaps such as 3 or 9 are harmless.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["PageTitle"])));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "mb-4");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "h3 mb-0");
        builder.AddContent(8, L["Heading"]);
        builder.CloseElement();
        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "class", "text-muted small mt-1");
        builder.AddContent(12, L["SubHeading"]);
        builder.CloseElement();
        builder.CloseElement();

        // Early return: when loading failed, no EditForm is built, so nothing can save a
        // half-initialised model.
        if (_loadError != null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-danger");
            builder.OpenElement(15, "strong");
            builder.AddContent(16, L["LoadFailed"]);
            builder.CloseElement();
            builder.AddContent(17, " ");
            builder.AddContent(18, _loadError);
            builder.CloseElement();
            return;
        }

        // EditForm calls OnValidSubmit only after validation passes, so SaveAsync never runs while
        // data-annotation errors are present on _model.
        builder.OpenComponent<EditForm>(19);
        builder.AddComponentParameter(20, "Model", _model);
        builder.AddComponentParameter(21, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        // The lambda ignores its EditContext argument and returns BuildFormContent as the
        // fragment. Inputs and validators still find the EditContext through the cascading value
        // EditForm supplies.
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // Hooks data-annotation validation of _model into the EditContext. The ValidationMessage
        // components added below display its results.
        builder.OpenComponent<DataAnnotationsValidator>(23);
        builder.CloseComponent();

        builder.OpenElement(25, "div");

        // General
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "card mb-4");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card-header fw-semibold");
        builder.AddContent(30, L["SectionGeneral"]);
        builder.CloseElement();
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "card-body d-flex flex-column gap-4");

        builder.OpenElement(34, "div");
        builder.OpenElement(35, "label");
        builder.AddAttribute(36, "class", "form-label fw-semibold mb-1");
        builder.AddContent(37, L["LabelLanguage"]);
        // AddTip wraps its output in a region, so it uses only sequence 38 in this method; the
        // next literal can jump to 47 without any clash.
        AddTip(builder, 38, L["TipLanguage"]);
        builder.CloseElement();
        // The language select has one option. ValueExpression tells the input which model field it
        // stands for, so validation state and messages can be tied to that field.
        builder.OpenComponent<InputSelect<string>>(47);
        builder.AddComponentParameter(48, "class", "form-select");
        builder.AddComponentParameter(49, "style", "max-width:220px");
        builder.AddComponentParameter(50, "Value", _model.Language);
        // Passing this as the receiver makes Blazor re-render the page after the setter runs.
        // Dependent output such as the weekly-summary block therefore updates at once.
        builder.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Language = value));
        builder.AddComponentParameter(52, "ValueExpression", (Expression<Func<string>>)(() => _model.Language));
        builder.AddComponentParameter(53, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenElement(54, "option");
            options.AddAttribute(55, "value", "en");
            options.AddContent(56, L["OptionEnglish"]);
            options.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(58, "div");
        builder.OpenElement(59, "label");
        builder.AddAttribute(60, "class", "form-label fw-semibold mb-2");
        builder.AddContent(61, L["LabelAppearance"]);
        AddTip(builder, 62, L["TipAppearance"]);
        builder.CloseElement();
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "d-flex gap-2 flex-wrap");
        // Each option is a region with its own starting sequence (73, 86, 99), so the helper's
        // inner numbers 0–11 are reused safely. The selected option is derived from _model.Theme.
        AddThemeOption(builder, 73, "light", L["ThemeLight"]);
        AddThemeOption(builder, 86, "dark", L["ThemeDark"]);
        AddThemeOption(builder, 99, "system", L["ThemeSystem"]);
        builder.CloseElement();
        builder.CloseElement();

        // Bound switch for StartWithWindows, with a hint line; AddSwitch handles the checkbox, its
        // label and the optional hint.
        AddSwitch(builder, 112, "form-check form-switch", "chkAutoStart",
            _model.StartWithWindows, value => _model.StartWithWindows = value, () => _model.StartWithWindows,
            L["LabelStartWithWindows"], L["HintStartWithWindows"]);

        builder.CloseElement();
        builder.CloseElement();

        // Backups
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "card mb-4");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "card-header fw-semibold");
        builder.AddContent(134, L["SectionBackups"]);
        builder.CloseElement();
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "card-body d-flex flex-column gap-4");

        AddSwitch(builder, 138, "form-check form-switch", "chkSleep",
            _model.PreventSleep, value => _model.PreventSleep = value, () => _model.PreventSleep,
            L["LabelPreventSleep"], L["HintPreventSleep"]);

        builder.OpenElement(156, "div");
        builder.OpenElement(157, "label");
        builder.AddAttribute(158, "class", "form-label fw-semibold mb-1");
        builder.AddAttribute(159, "for", "numMaxRuns");
        builder.AddContent(160, L["LabelMaxConcurrent"]);
        AddTip(builder, 161, L["TipMaxConcurrent"]);
        builder.CloseElement();
        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "d-flex align-items-center gap-3");
        // min and max become plain HTML attributes that only limit the browser's number spinner.
        // SaveAsync enforces the same 1–10 range on the server by clamping.
        AddNumberInput(builder, 172, "form-control", "numMaxRuns", "max-width:100px", "1", "10",
            _model.MaxConcurrentRuns, value => _model.MaxConcurrentRuns = value, () => _model.MaxConcurrentRuns);
        builder.OpenElement(182, "span");
        builder.AddAttribute(183, "class", "text-muted small");
        builder.AddContent(184, L["HintMaxConcurrent"]);
        builder.CloseElement();
        builder.CloseElement();
        // Shows any validation error for MaxConcurrentRuns under the input row, outside the flex
        // row, so it wraps on its own line.
        AddValidationMessage(builder, 186, () => _model.MaxConcurrentRuns);
        builder.CloseElement();

        builder.OpenElement(190, "div");
        builder.OpenElement(191, "label");
        builder.AddAttribute(192, "class", "form-label fw-semibold mb-1");
        builder.AddAttribute(193, "for", "numDebounce");
        builder.AddContent(194, L["LabelDebounce"]);
        AddTip(builder, 195, L["TipDebounce"]);
        builder.CloseElement();
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "d-flex align-items-center gap-3");
        // The browser hint range 5–3600 matches the clamp SaveAsync applies to
        // DefaultDebounceSeconds.
        AddNumberInput(builder, 206, "form-control", "numDebounce", "max-width:100px", "5", "3600",
            _model.DefaultDebounceSeconds, value => _model.DefaultDebounceSeconds = value, () => _model.DefaultDebounceSeconds);
        builder.OpenElement(216, "span");
        builder.AddAttribute(217, "class", "text-muted small");
        builder.AddContent(218, L["HintDebounceSeconds"]);
        builder.CloseElement();
        builder.CloseElement();
        AddValidationMessage(builder, 220, () => _model.DefaultDebounceSeconds);
        builder.CloseElement();

        builder.OpenElement(224, "div");
        builder.OpenElement(225, "label");
        builder.AddAttribute(226, "class", "form-label fw-semibold mb-1");
        builder.AddContent(227, L["LabelScheduleTime"]);
        AddTip(builder, 228, L["TipScheduleTime"]);
        builder.CloseElement();
        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "d-flex align-items-center gap-2");
        builder.AddAttribute(239, "style", "max-width:220px");
        // No id is passed, so AddNumberInput omits the id parameter entirely. The hour and minute
        // boxes are bounded 0–23 and 0–59, the same ranges SaveAsync clamps to.
        AddNumberInput(builder, 240, "form-control text-center", null, "width:80px", "0", "23",
            _model.DefaultScheduleHour, value => _model.DefaultScheduleHour = value, () => _model.DefaultScheduleHour);
        builder.AddMarkupContent(249, "<span class=\"fw-bold\">:</span>");
        AddNumberInput(builder, 250, "form-control text-center", null, "width:80px", "0", "59",
            _model.DefaultScheduleMinute, value => _model.DefaultScheduleMinute = value, () => _model.DefaultScheduleMinute);
        builder.OpenElement(259, "span");
        builder.AddAttribute(260, "class", "text-muted small");
        builder.AddContent(261, L["HintScheduleHhMm"]);
        builder.CloseElement();
        builder.CloseElement();
        // Each part of the time has its own message, so an error on the minute does not appear
        // against the hour.
        AddValidationMessage(builder, 263, () => _model.DefaultScheduleHour);
        AddValidationMessage(builder, 267, () => _model.DefaultScheduleMinute);
        builder.OpenElement(271, "div");
        builder.AddAttribute(272, "class", "text-muted small mt-1");
        builder.AddContent(273, "Current default: ");
        // Zero-padded preview of the live values. Hour 7 and minute 5 render as "07:05", and the
        // preview refreshes as either input changes because the callbacks re-render the page.
        builder.AddContent(274, $"{_model.DefaultScheduleHour:D2}:{_model.DefaultScheduleMinute:D2}");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Network drives
        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "card mb-4");
        // This card's header, intro and labels are literal markup, not strings from L.
        builder.AddMarkupContent(278, "<div class=\"card-header fw-semibold\">Network drives</div>");
        builder.OpenElement(279, "div");
        builder.AddAttribute(280, "class", "card-body d-flex flex-column gap-4");
        builder.AddMarkupContent(281,
            "<p class=\"text-muted small mb-0\">When a network drive goes offline mid-backup, QuasaVo waits and retries " +
            "automatically. Configure how long to wait between retries and the maximum " +
            "total wait time before the backup is aborted.</p>");

        builder.OpenElement(282, "div");
        builder.AddMarkupContent(283,
            "<label class=\"form-label fw-semibold mb-1\" for=\"numNasInterval\">Retry interval " +
            "<span class=\"ch-tip\" tabindex=\"0\">ⓘ <span class=\"ch-tip-body\">How many seconds to wait between each connectivity check when " +
            "the destination is unreachable.</span></span></label>");
        builder.OpenElement(284, "div");
        builder.AddAttribute(285, "class", "d-flex align-items-center gap-3");
        // The interval range 10–300 seconds matches the clamp on NasRetryIntervalSeconds in
        // SaveAsync.
        AddNumberInput(builder, 286, "form-control", "numNasInterval", "max-width:100px", "10", "300",
            _model.NasRetryIntervalSeconds, value => _model.NasRetryIntervalSeconds = value, () => _model.NasRetryIntervalSeconds);
        builder.AddMarkupContent(296, "<span class=\"text-muted small\">seconds (10-300)</span>");
        builder.CloseElement();
        AddValidationMessage(builder, 298, () => _model.NasRetryIntervalSeconds);
        builder.CloseElement();

        builder.OpenElement(302, "div");
        builder.AddMarkupContent(303,
            "<label class=\"form-label fw-semibold mb-1\" for=\"numNasMaxWait\">Maximum wait time " +
            "<span class=\"ch-tip\" tabindex=\"0\">ⓘ <span class=\"ch-tip-body\">If the destination remains unreachable for this long, the backup " +
            "is aborted. Set to 0 to abort immediately on the first failure.</span></span></label>");
        builder.OpenElement(304, "div");
        builder.AddAttribute(305, "class", "d-flex align-items-center gap-3");
        // The lower bound is 0, so the field accepts the abort-immediately setting described in
        // the tooltip above. SaveAsync clamps to 0–120.
        AddNumberInput(builder, 306, "form-control", "numNasMaxWait", "max-width:100px", "0", "120",
            _model.NasRetryMaxWaitMinutes, value => _model.NasRetryMaxWaitMinutes = value, () => _model.NasRetryMaxWaitMinutes);
        builder.AddMarkupContent(316, "<span class=\"text-muted small\">minutes (0-120)</span>");
        builder.CloseElement();
        AddValidationMessage(builder, 318, () => _model.NasRetryMaxWaitMinutes);
        builder.CloseElement();

        builder.AddMarkupContent(322,
            "<p class=\"text-muted small mb-0 mt-2\">If a source folder or destination is unreachable when a backup starts, " +
            "QuasaVo retries before aborting the run.</p>");

        builder.OpenElement(323, "div");
        builder.AddMarkupContent(324,
            "<label class=\"form-label fw-semibold mb-1\" for=\"numNetworkStartRetries\">Max retries before aborting (start of run)</label>");
        builder.OpenElement(325, "div");
        builder.AddAttribute(326, "class", "d-flex align-items-center gap-3");
        // The start-of-run retry count and delay have no ValidationMessage. Out-of-range values
        // are brought to 0–20 and 0–60 by SaveAsync.
        AddNumberInput(builder, 327, "form-control", "numNetworkStartRetries", "max-width:100px", "0", "20",
            _model.NetworkStartRetryCount, value => _model.NetworkStartRetryCount = value, () => _model.NetworkStartRetryCount);
        builder.AddMarkupContent(337, "<span class=\"text-muted small\">attempts (0-20, 0 = fail immediately)</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(339, "div");
        builder.AddMarkupContent(340,
            "<label class=\"form-label fw-semibold mb-1\" for=\"numNetworkStartDelay\">Retry delay, seconds (start of run)</label>");
        builder.OpenElement(341, "div");
        builder.AddAttribute(342, "class", "d-flex align-items-center gap-3");
        AddNumberInput(builder, 343, "form-control", "numNetworkStartDelay", "max-width:100px", "0", "60",
            _model.NetworkStartRetryDelaySec, value => _model.NetworkStartRetryDelaySec = value, () => _model.NetworkStartRetryDelaySec);
        builder.AddMarkupContent(353, "<span class=\"text-muted small\">seconds (0-60)</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Dashboard
        builder.OpenElement(355, "div");
        builder.AddAttribute(356, "class", "card mb-4");
        builder.OpenElement(357, "div");
        builder.AddAttribute(358, "class", "card-header fw-semibold");
        builder.AddContent(359, L["SectionDashboard"]);
        builder.CloseElement();
        builder.OpenElement(361, "div");
        builder.AddAttribute(362, "class", "card-body");
        // Single switch controlling whether the dashboard keeps its filter selection.
        AddSwitch(builder, 363, "form-check form-switch", "chkRememberFilter",
            _model.RememberDashboardFilter, value => _model.RememberDashboardFilter = value, () => _model.RememberDashboardFilter,
            L["LabelRememberFilter"], L["HintRememberFilter"]);
        builder.CloseElement();
        builder.CloseElement();

        // Notifications
        builder.OpenElement(381, "div");
        builder.AddAttribute(382, "class", "card mb-4");
        builder.OpenElement(383, "div");
        builder.AddAttribute(384, "class", "card-header fw-semibold");
        builder.AddContent(385, L["SectionNotifications"]);
        builder.CloseElement();
        builder.OpenElement(387, "div");
        builder.AddAttribute(388, "class", "card-body");
        builder.OpenElement(389, "label");
        builder.AddAttribute(390, "class", "form-label fw-semibold mb-1");
        builder.AddAttribute(391, "for", "selNotif");
        builder.AddContent(392, L["LabelWinNotifications"]);
        AddTip(builder, 393, L["TipWinNotifications"]);
        builder.CloseElement();
        builder.OpenComponent<InputSelect<string>>(402);
        builder.AddComponentParameter(403, "class", "form-select");
        builder.AddComponentParameter(404, "id", "selNotif");
        builder.AddComponentParameter(405, "style", "max-width:260px");
        // The saved value is the option's value attribute ("All", "FailuresOnly" or "Off"), not
        // the localized text shown to the user.
        builder.AddComponentParameter(406, "Value", _model.NotificationLevel);
        builder.AddComponentParameter(407, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.NotificationLevel = value));
        builder.AddComponentParameter(408, "ValueExpression", (Expression<Func<string>>)(() => _model.NotificationLevel));
        builder.AddComponentParameter(409, "ChildContent", (RenderFragment)(options =>
        {
            options.OpenElement(410, "option");
            options.AddAttribute(411, "value", "All");
            options.AddContent(412, L["NotifAll"]);
            options.CloseElement();
            options.OpenElement(414, "option");
            options.AddAttribute(415, "value", "FailuresOnly");
            options.AddContent(416, L["NotifFailuresOnly"]);
            options.CloseElement();
            options.OpenElement(418, "option");
            options.AddAttribute(419, "value", "Off");
            options.AddContent(420, L["NotifOff"]);
            options.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // E-mail
        builder.OpenElement(422, "div");
        builder.AddAttribute(423, "class", "card mb-4");
        builder.OpenElement(424, "div");
        builder.AddAttribute(425, "class", "card-header fw-semibold");
        builder.AddContent(426, L["SectionEmail"]);
        builder.CloseElement();
        builder.OpenElement(428, "div");
        builder.AddAttribute(429, "class", "card-body d-flex flex-column gap-4");
        // The email fields are passed as ChildContent to UpgradePrompt with Pro as the required
        // tier; that component decides what lower tiers see.
        builder.OpenComponent<UpgradePrompt>(430);
        builder.AddComponentParameter(431, "RequiredTier", LicenceTier.Pro);
        builder.AddComponentParameter(432, "Benefit", "Get notified by email when a backup fails");
        builder.AddComponentParameter(433, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(434, "p");
            content.AddAttribute(435, "class", "text-muted small mb-0");
            content.AddContent(436, L["EmailIntro"]);
            content.CloseElement();

            content.OpenElement(438, "div");
            content.AddAttribute(439, "style", "max-width:400px");
            content.OpenElement(440, "label");
            content.AddAttribute(441, "class", "form-label fw-semibold mb-1");
            content.AddAttribute(442, "for", "smtpTo");
            content.AddContent(443, L["LabelEmailAddress"]);
            AddTip(content, 444, L["TipEmailAddress"]);
            content.CloseElement();
            content.OpenComponent<InputText>(453);
            content.AddComponentParameter(454, "class", "form-control");
            content.AddComponentParameter(455, "id", "smtpTo");
            // .Value passes the plain localized text, not the LocalizedString object, as the
            // placeholder attribute.
            content.AddComponentParameter(456, "placeholder", L["PlaceholderEmail"].Value);
            content.AddComponentParameter(457, "Value", _model.SmtpToAddress);
            content.AddComponentParameter(458, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.SmtpToAddress = value));
            content.AddComponentParameter(459, "ValueExpression", (Expression<Func<string>>)(() => _model.SmtpToAddress));
            content.CloseComponent();
            content.CloseElement();

            // No hint is passed, so AddSwitch renders only the checkbox and its label.
            AddSwitch(content, 461, "form-check form-switch", "chkEmailFailure",
                _model.EmailOnFailure, value => _model.EmailOnFailure = value, () => _model.EmailOnFailure,
                L["LabelEmailOnFailure"], null);

            content.OpenElement(475, "div");
            AddSwitch(content, 476, "form-check form-switch mb-2", "chkWeeklySummary",
                _model.WeeklySummaryEnabled, value => _model.WeeklySummaryEnabled = value, () => _model.WeeklySummaryEnabled,
                L["LabelWeeklySummary"], null);
            // The send-hour input exists only while the weekly summary is on. Toggling the switch
            // re-renders the page, so the block appears or disappears at once.
            if (_model.WeeklySummaryEnabled)
            {
                content.OpenElement(489, "div");
                content.AddAttribute(490, "class", "d-flex align-items-center gap-2 ms-4 ps-1");
                content.AddAttribute(491, "style", "max-width:200px");
                content.OpenElement(492, "label");
                content.AddAttribute(493, "class", "form-label small mb-0");
                content.AddContent(494, L["LabelSendAt"]);
                content.CloseElement();
                // Only an hour is offered. SaveAsync still clamps WeeklySummaryHour to 0–23 even
                // when this input is hidden.
                AddNumberInput(content, 496, "form-control form-control-sm", null, "width:70px", "0", "23",
                    _model.WeeklySummaryHour, value => _model.WeeklySummaryHour = value, () => _model.WeeklySummaryHour);
                content.OpenElement(505, "span");
                content.AddAttribute(506, "class", "text-muted small");
                content.AddContent(507, L["HintSendAtColon"]);
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Import / export
        builder.OpenElement(509, "div");
        builder.AddAttribute(510, "class", "card mb-4");
        builder.OpenElement(511, "div");
        builder.AddAttribute(512, "class", "card-header fw-semibold");
        builder.AddContent(513, L["SectionImportExport"]);
        builder.CloseElement();
        builder.OpenElement(515, "div");
        builder.AddAttribute(516, "class", "card-body d-flex flex-column gap-3");
        builder.OpenElement(517, "p");
        builder.AddAttribute(518, "class", "text-muted small mb-0");
        builder.AddContent(519, L["ImportExportIntro"]);
        builder.CloseElement();

        builder.OpenElement(521, "div");
        builder.AddAttribute(522, "class", "d-flex gap-2 flex-wrap align-items-center");

        builder.OpenElement(523, "button");
        builder.AddAttribute(524, "type", "button");
        builder.AddAttribute(525, "class", "btn btn-outline-primary");
        // Clicks are ignored while an export runs because the button is disabled through
        // _exporting. The button shows the spinner for that time.
        builder.AddAttribute(526, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportWorkspacesAsync));
        builder.AddAttribute(527, "disabled", _exporting);
        if (_exporting)
            builder.AddMarkupContent(528, SpinnerMarkup);
        builder.AddContent(529, L["BtnExport"]);
        builder.CloseElement();

        builder.OpenElement(531, "label");
        builder.AddAttribute(532, "class", "btn btn-outline-secondary mb-0");
        builder.AddAttribute(533, "style", "cursor:pointer");
        builder.AddContent(534, L["BtnImport"]);
        // The InputFile is hidden inside a label styled as a button, so clicking the label opens
        // the file picker. accept=".json" only filters the picker, and the import still parses
        // whatever file is chosen.
        builder.OpenComponent<InputFile>(536);
        builder.AddComponentParameter(537, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportWorkspacesAsync));
        builder.AddComponentParameter(538, "accept", ".json");
        builder.AddComponentParameter(539, "style", "display:none");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(541, "button");
        builder.AddAttribute(542, "type", "button");
        builder.AddAttribute(543, "class", "btn btn-outline-secondary");
        // The diagnostic report button has its own busy flag, so it can run while a workspace
        // export is in progress.
        builder.AddAttribute(544, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadDiagnosticReportAsync));
        builder.AddAttribute(545, "disabled", _exportingDiag);
        if (_exportingDiag)
            builder.AddMarkupContent(546, SpinnerMarkup);
        builder.AddContent(547, " Download diagnostic report");
        builder.CloseElement();

        builder.CloseElement();

        if (_importMessage != null)
        {
            builder.OpenElement(548, "div");
            // GetValueOrDefault turns a null _importSuccess into false, so any message without a
            // known outcome shows in red.
            builder.AddAttribute(549, "class", "alert " + (_importSuccess.GetValueOrDefault() ? "alert-success" : "alert-danger") + " py-2 mb-0");
            builder.AddContent(550, _importMessage);
            builder.CloseElement();
        }
        if (_diagError != null)
        {
            builder.OpenElement(551, "div");
            builder.AddAttribute(552, "class", "alert alert-danger py-2 mb-0");
            builder.AddContent(553, _diagError);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Save / reset
        builder.OpenElement(555, "div");
        builder.AddAttribute(556, "class", "d-flex align-items-center gap-3 flex-wrap");
        builder.OpenElement(557, "button");
        // A submit button, so clicking it goes through EditForm validation before SaveAsync.
        builder.AddAttribute(558, "type", "submit");
        builder.AddAttribute(559, "class", "btn btn-primary");
        builder.AddAttribute(560, "disabled", _saving);
        if (_saving)
            builder.AddMarkupContent(561, SpinnerMarkup);
        builder.AddContent(562, L["BtnSave"]);
        builder.CloseElement();
        builder.OpenElement(564, "button");
        builder.AddAttribute(565, "type", "button");
        builder.AddAttribute(566, "class", "btn btn-outline-secondary");
        // Reset is a plain button, not a submit, so it bypasses validation and persists defaults
        // immediately through ResetAsync.
        builder.AddAttribute(567, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetAsync));
        builder.AddContent(568, L["BtnReset"]);
        builder.CloseElement();
        if (_saved)
        {
            builder.OpenElement(569, "span");
            builder.AddAttribute(570, "class", "text-success fw-semibold small");
            builder.AddContent(571, L["SavedConfirmation"]);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion starts a new sequence space, so the fixed inner numbers 0–7 never collide with
    /// the caller's numbers, and the helper can be called many times. It is static because it reads
    /// no instance state.
    /// </summary>
    private static void AddTip(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, " ");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "ch-tip");
        builder.AddAttribute(3, "tabindex", "0");
        builder.AddMarkupContent(4, "ⓘ ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "ch-tip-body");
        builder.AddContent(7, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The onchange lambda captures value, so each radio reports its own theme. The checked
    /// attribute and ThemeClass both compare against _model.Theme, so only the current choice looks
    /// selected.
    /// </summary>
    private void AddThemeOption(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "d-flex align-items-center gap-2 border rounded px-3 py-2 " + ThemeClass(value));
        builder.AddAttribute(2, "style", "cursor:pointer;min-width:100px");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "radio");
        builder.AddAttribute(5, "name", "theme");
        builder.AddAttribute(6, "class", "form-check-input m-0");
        builder.AddAttribute(7, "value", value);
        builder.AddAttribute(8, "checked", _model.Theme == value);
        // The event argument is ignored; the value is known from the closure, and OnThemeChanged
        // both updates the model and previews the theme.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => OnThemeChanged(value)));
        builder.CloseElement();
        builder.AddMarkupContent(10, " ");
        builder.AddContent(11, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a Bootstrap-style switch: an InputCheckbox bound through the given setter and
    /// expression, a label tied to it by id, and an optional hint line. A null hint drops the hint
    /// element.
    /// </summary>
    private void AddSwitch(RenderTreeBuilder builder, int sequence, string cssClass, string id,
        bool value, Action<bool> setter, Expression<Func<bool>> expression, string label, string? hint)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenComponent<InputCheckbox>(2);
        builder.AddComponentParameter(3, "class", "form-check-input");
        builder.AddComponentParameter(4, "id", id);
        builder.AddComponentParameter(5, "Value", value);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, setter));
        builder.AddComponentParameter(7, "ValueExpression", expression);
        builder.CloseComponent();
        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "form-check-label");
        builder.AddAttribute(10, "for", id);
        builder.AddContent(11, label);
        builder.CloseElement();
        if (hint != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "text-muted small mt-1");
            builder.AddContent(14, hint);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps InputNumber&lt;int&gt; in a region so each call needs one caller sequence. When id is
    /// null, sequence 2 is skipped, which Blazor allows because sequences only need to increase
    /// within the region.
    /// </summary>
    private void AddNumberInput(RenderTreeBuilder builder, int sequence, string cssClass, string? id, string style,
        string min, string max, int value, Action<int> setter, Expression<Func<int>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<InputNumber<int>>(0);
        builder.AddComponentParameter(1, "class", cssClass);
        if (id != null)
            builder.AddComponentParameter(2, "id", id);
        builder.AddComponentParameter(3, "style", style);
        builder.AddComponentParameter(4, "min", min);
        builder.AddComponentParameter(5, "max", max);
        builder.AddComponentParameter(6, "Value", value);
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, setter));
        builder.AddComponentParameter(8, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Accepts only int field expressions, since ValidationMessage&lt;int&gt; is its only use here;
    /// it renders the errors the EditContext holds for that field.
    /// </summary>
    private static void AddValidationMessage(RenderTreeBuilder builder, int sequence, Expression<Func<int>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<ValidationMessage<int>>(0);
        builder.AddComponentParameter(1, "For", expression);
        builder.AddComponentParameter(2, "class", "text-danger small");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Copies the current settings into a fresh AppSettings one property at a time, so edits on
    /// this page change only _model until saved. Any exception's message goes to _loadError, which
    /// switches the page to its error view.
    /// </summary>
    protected override void OnInitialized()
    {
        try
        {
            // Read once per component instance; later changes made elsewhere are not reflected
            // until the page is opened again.
            var current = SettingsService.Current;
            _model = new AppSettings
            {
                Language                = current.Language,
                Theme                   = current.Theme,
                StartWithWindows        = current.StartWithWindows,
                PreventSleep            = current.PreventSleep,
                MaxConcurrentRuns       = current.MaxConcurrentRuns,
                DefaultDebounceSeconds       = current.DefaultDebounceSeconds,
                NasRetryIntervalSeconds      = current.NasRetryIntervalSeconds,
                NasRetryMaxWaitMinutes       = current.NasRetryMaxWaitMinutes,
                NetworkStartRetryCount       = current.NetworkStartRetryCount,
                NetworkStartRetryDelaySec    = current.NetworkStartRetryDelaySec,
                DefaultScheduleHour     = current.DefaultScheduleHour,
                DefaultScheduleMinute   = current.DefaultScheduleMinute,
                RememberDashboardFilter = current.RememberDashboardFilter,
                NotificationLevel       = current.NotificationLevel,
                // SMTP
                SmtpHost            = current.SmtpHost,
                SmtpPort            = current.SmtpPort,
                SmtpUseSsl          = current.SmtpUseSsl,
                SmtpUsername        = current.SmtpUsername,
                SmtpPassword        = current.SmtpPassword,
                SmtpFromAddress     = current.SmtpFromAddress,
                SmtpToAddress       = current.SmtpToAddress,
                EmailOnFailure      = current.EmailOnFailure,
                WeeklySummaryEnabled = current.WeeklySummaryEnabled,
                WeeklySummaryHour    = current.WeeklySummaryHour,
                // Hidden user state - must round-trip or Saving the General page wipes them.
                TermsAccepted               = current.TermsAccepted,
                TermsAcceptedDate           = current.TermsAcceptedDate,
                OnboardingCompleted         = current.OnboardingCompleted,
                OnboardingSkipped           = current.OnboardingSkipped,
                SchedulingNudgeCount        = current.SchedulingNudgeCount,
                OnboardingUsedAdvancedSetup = current.OnboardingUsedAdvancedSetup,
                ReviewPromptDismissed       = current.ReviewPromptDismissed,
                DismissedUpdateVersion      = current.DismissedUpdateVersion,
                SuccessfulBackupCount       = current.SuccessfulBackupCount,
            };
        }
        catch (Exception ex)
        {
            // Only the message is kept; the form is not built while _loadError is set.
            _loadError = ex.Message;
        }
    }

    /// <summary>
    /// Clamps every ranged integer and then persists _model. There is no catch, so if SaveAsync
    /// throws, finally clears _saving, _saved stays false, and the exception propagates to the
    /// framework.
    /// </summary>
    private async Task SaveAsync()
    {
        _saving = true;
        _saved  = false;
        try
        {
            // Clamping guards against values that got past the browser's min and max attributes.
            // For example, MaxConcurrentRuns 0 becomes 1, and 25 becomes 10.
            _model.MaxConcurrentRuns          = Math.Clamp(_model.MaxConcurrentRuns, 1, 10);
            _model.DefaultDebounceSeconds     = Math.Clamp(_model.DefaultDebounceSeconds, 5, 3600);
            _model.NasRetryIntervalSeconds    = Math.Clamp(_model.NasRetryIntervalSeconds, 10, 300);
            _model.NasRetryMaxWaitMinutes     = Math.Clamp(_model.NasRetryMaxWaitMinutes, 0, 120);
            _model.NetworkStartRetryCount     = Math.Clamp(_model.NetworkStartRetryCount, 0, 20);
            _model.NetworkStartRetryDelaySec  = Math.Clamp(_model.NetworkStartRetryDelaySec, 0, 60);
            _model.DefaultScheduleHour        = Math.Clamp(_model.DefaultScheduleHour, 0, 23);
            _model.DefaultScheduleMinute      = Math.Clamp(_model.DefaultScheduleMinute, 0, 59);
            // Applied whether or not the weekly summary is enabled, so a hidden stale hour is
            // still kept in range.
            _model.WeeklySummaryHour          = Math.Clamp(_model.WeeklySummaryHour, 0, 23);

            // _saved is set only after this await completes; a throw here skips it.
            await SettingsService.SaveAsync(_model);
            _saved = true;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Replaces the settings with what a new AppSettings instance holds, carrying over only the
    /// hidden user-state fields listed. It then saves at once and applies the default theme in the
    /// browser.
    /// </summary>
    private async Task ResetAsync()
    {
        var defaults = new AppSettings
        {
            TermsAccepted               = SettingsService.Current.TermsAccepted,
            TermsAcceptedDate           = SettingsService.Current.TermsAcceptedDate,
            OnboardingCompleted         = SettingsService.Current.OnboardingCompleted,
            OnboardingSkipped           = SettingsService.Current.OnboardingSkipped,
            SchedulingNudgeCount        = SettingsService.Current.SchedulingNudgeCount,
            OnboardingUsedAdvancedSetup = SettingsService.Current.OnboardingUsedAdvancedSetup,
            ReviewPromptDismissed       = SettingsService.Current.ReviewPromptDismissed,
            DismissedUpdateVersion      = SettingsService.Current.DismissedUpdateVersion,
            SuccessfulBackupCount       = SettingsService.Current.SuccessfulBackupCount,
        };
        // Assigned before the awaits, so the re-render after this handler shows the default values
        // in every input.
        _model = defaults;
        await SettingsService.SaveAsync(defaults);
        // Without this call, the page would keep showing the previously chosen theme until the
        // next reload, even though the default theme is now saved.
        await JS.InvokeVoidAsync("setTheme", defaults.Theme);
        _saved = true;
    }

    /// <summary>
    /// Previews the theme in the browser immediately. The choice is persisted only when the form is
    /// saved.
    /// </summary>
    private async Task OnThemeChanged(string theme)
    {
        _model.Theme = theme;
        await JS.InvokeVoidAsync("setTheme", theme);
    }

    /// <summary>
    /// Gives the selected theme card the primary border and tint, and a subtle border to the
    /// others.
    /// </summary>
    private string ThemeClass(string value) =>
        _model.Theme == value
            ? "border-primary bg-primary bg-opacity-10 text-primary"
            : "border-secondary-subtle";

    // ── Import / Export ──────────────────────────────────────────────────────

    private async Task ExportWorkspacesAsync()
    {
        // Clears any earlier import or export message, so a stale import result is not shown next
        // to a new export. _importSuccess is left as is because the alert only appears while a
        // message is set.
        _exporting      = true;
        _importMessage  = null;
        try
        {
            var all = await WorkspaceRepo.GetAllAsync();
            // Soft-deleted workspaces are left out. Enum values are written as their names through
            // ToString, so the file is readable, and import turns them back into enums with
            // Enum.TryParse.
            var package = new WorkspacesExportPackage
            {
                ExportedAt = DateTimeOffset.UtcNow,
                Workspaces = all.Where(w => !w.IsDeleted).Select(ws => new WorkspaceExportDto
                {
                    Name               = ws.Name,
                    Profile            = ws.Profile.ToString(),
                    BackupMethod       = ws.BackupMethod.ToString(),
                    SourceFolders      = ws.SourceFolders,
                    NasDestinationPath = ws.NasDestinationPath,
                    DebounceSeconds    = ws.DebounceSeconds,
                    TriggerOnFileChanges = ws.TriggerOnFileChanges,
                    IsEnabled          = ws.IsEnabled,
                    UseVss             = ws.UseVss,
                    ScheduleFrequency  = ws.Schedule.Frequency.ToString(),
                    ScheduleEvery      = ws.Schedule.Every,
                    ScheduleTimeOfDayHour   = ws.Schedule.TimeOfDayHour,
                    ScheduleTimeOfDayMinute = ws.Schedule.TimeOfDayMinute,
                    ScheduleDayOfWeek       = ws.Schedule.DayOfWeek,
                    RetentionMaxVersions    = ws.RetentionPolicy.MaxVersions,
                    RetentionMaxAgeDays     = ws.RetentionPolicy.MaxAgeDays,
                    ExclusionRules = ws.ExclusionRules.Select(r => new ExclusionRuleExportDto
                    {
                        Type  = r.Type.ToString(),
                        Value = r.Value,
                        Label = r.Label,
                    }).ToList(),
                }).ToList(),
            };

            // Indented for human reading; null properties are omitted rather than written as null.
            var json = JsonSerializer.Serialize(package, new JsonSerializerOptions
            {
                WriteIndented        = true,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            });
            // Named from the local date and time to the minute, so two exports within the same
            // minute produce the same file name.
            var filename = $"QuasaVo-workspaces-{DateTimeOffset.Now:yyyyMMdd-HHmm}.json";
            // Hands file name, MIME type and text to the browser-side function registered as
            // downloadTextFile, which performs the actual download.
            await JS.InvokeVoidAsync("downloadTextFile", filename, "application/json", json);
        }
        catch (Exception ex)
        {
            // Shown through the shared import alert, in red.
            _importSuccess = false;
            _importMessage = "Export failed: " + ex.Message;
        }
        finally
        {
            _exporting = false;
        }
    }

    /// <summary>
    /// Reads an uploaded package and adds each valid, non-duplicate workspace, counting added and
    /// skipped entries. Every imported workspace is stored disabled. It stops early when the
    /// licence limit is reached and reports every outcome through _importMessage and
    /// _importSuccess.
    /// </summary>
    private async Task ImportWorkspacesAsync(InputFileChangeEventArgs e)
    {
        _importSuccess = null;
        _importMessage = null;
        try
        {
            // Caps the upload at 5 * 1024 * 1024 = 5,242,880 bytes; reading a larger file fails
            // and ends in the catch below.
            await using var stream = e.File.OpenReadStream(maxAllowedSize: 5 * 1024 * 1024);
            // Case-insensitive matching lets files whose property names differ in casing still
            // bind.
            var package = await JsonSerializer.DeserializeAsync<WorkspacesExportPackage>(
                stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Covers a file whose JSON is null, a package without a Workspaces list, and an empty
            // list.
            if (package?.Workspaces is null || package.Workspaces.Count == 0)
            {
                _importSuccess = false;
                _importMessage = "The file contained no workspaces.";
                return;
            }

            int imported = 0, skipped = 0;
            foreach (var dto in package.Workspaces)
            {
                // A workspace needs both a name and a destination path; entries missing either are
                // counted as skipped rather than ending the import.
                if (string.IsNullOrWhiteSpace(dto.Name) || string.IsNullOrWhiteSpace(dto.NasDestinationPath))
                {
                    skipped++;
                    continue;
                }

                // Workspaces whose name is already in the repository are skipped, so importing the
                // same file twice adds nothing the second time.
                bool nameExists = await WorkspaceRepo.ExistsWithNameAsync(dto.Name);
                if (nameExists) { skipped++; continue; }

                // Below Personal only one workspace may exist, the limit the Edit page applies.
                if (!Licence.IsAtLeast(LicenceTier.Personal) && (await WorkspaceRepo.GetAllAsync()).Count >= 1)
                {
                    // Reached only for a valid, non-duplicate entry, and the count is re-read on
                    // each pass. For example, on the Free plan with an empty repository and three
                    // valid entries, the first is added, the second sees a count of 1 and stops
                    // with "Imported 1".
                    _importSuccess = false;
                    _importMessage = $"Imported {imported} workspace(s). The Free plan allows one backup - upgrade to Personal to import more.";
                    return;
                }

                // A failed parse leaves the out variable at default(T), the enum's zero value,
                // instead of rejecting the entry.
                Enum.TryParse<WorkspaceProfile>(dto.Profile, out var profile);
                Enum.TryParse<BackupMethod>(dto.BackupMethod, out var method);
                Enum.TryParse<ScheduleFrequency>(dto.ScheduleFrequency, out var freq);

                // Fallbacks for non-positive numbers: DebounceSeconds becomes 30, Schedule.Every
                // becomes 1, and MaxVersions becomes 10. Schedule hour, minute, day and MaxAgeDays
                // are copied without range checks.
                var workspace = new Workspace
                {
                    Name               = dto.Name.Trim(),
                    Profile            = profile,
                    BackupMethod       = method,
                    SourceFolders      = dto.SourceFolders ?? [],
                    NasDestinationPath = dto.NasDestinationPath.Trim(),
                    DebounceSeconds    = dto.DebounceSeconds > 0 ? dto.DebounceSeconds : 30,
                    TriggerOnFileChanges = dto.TriggerOnFileChanges,
                    IsEnabled          = false, // import as inactive so user reviews before enabling
                    UseVss             = dto.UseVss,
                    Schedule = new BackupSchedule
                    {
                        Frequency      = freq,
                        Every          = dto.ScheduleEvery > 0 ? dto.ScheduleEvery : 1,
                        TimeOfDayHour  = dto.ScheduleTimeOfDayHour,
                        TimeOfDayMinute = dto.ScheduleTimeOfDayMinute,
                        DayOfWeek      = dto.ScheduleDayOfWeek,
                    },
                    RetentionPolicy = new RetentionPolicy
                    {
                        MaxVersions = dto.RetentionMaxVersions > 0 ? dto.RetentionMaxVersions : 10,
                        MaxAgeDays  = dto.RetentionMaxAgeDays,
                    },
                    ExclusionRules = (dto.ExclusionRules ?? []).Select(r =>
                    {
                        // As above, an unrecognised rule type falls back to the enum's zero value,
                        // and a null Value becomes an empty string.
                        Enum.TryParse<ExclusionRuleType>(r.Type, out var rt);
                        return new ExclusionRule { Type = rt, Value = r.Value ?? string.Empty, Label = r.Label };
                    }).ToList(),
                };

                // Each workspace is stored as soon as it is built, so workspaces added before a
                // later exception stay in the repository.
                await WorkspaceRepo.AddAsync(workspace);
                imported++;
            }

            // The message text depends only on whether anything was skipped; imported may be 0
            // when every entry was skipped.
            _importSuccess = true;
            _importMessage = skipped == 0
                ? $"Imported {imported} workspace(s) successfully. All imported workspaces are set to Inactive - enable them from the Backups page when ready."
                : $"Imported {imported} workspace(s). Skipped {skipped} (already exist or invalid). All imported workspaces are set to Inactive.";
        }
        catch (Exception ex)
        {
            // Covers oversized files, malformed JSON and repository failures alike; only the
            // exception message is shown.
            _importSuccess = false;
            _importMessage = "Import failed: " + ex.Message;
        }
    }
    // ── Diagnostic report ──────────────────────────────────────────────
    private async Task DownloadDiagnosticReportAsync()
    {
        // Clears the previous error so a retry starts with no red alert.
        _exportingDiag = true;
        _diagError     = null;
        try
        {
            var version  = "1.0.0";
            var os       = Environment.OSVersion.ToString();
            var machine  = Environment.MachineName;
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Only today's log file is read; earlier days' logs are not included.
            var logPath  = QuasaVoPaths.TodaysLogPath;

            var sb = new StringBuilder();
            sb.AppendLine("QuasaVo Diagnostic Report");
            sb.AppendLine("=============================");
            sb.AppendLine($"Generated : {timestamp}");
            sb.AppendLine($"Version   : {version}");
            sb.AppendLine($"OS        : {os}");
            sb.AppendLine($"Machine   : {machine}");
            sb.AppendLine($"Log file  : {logPath}");
            sb.AppendLine();

            // When the file is missing, the report still downloads, with a note in place of the
            // log section.
            if (File.Exists(logPath))
            {
                // Open FileStream directly with FileShare.ReadWrite to avoid locking the live log
                string[] lines;
                // The whole file is read into memory before the tail is taken, so large log files
                // cost memory in proportion to their size.
                await using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs))
                {
                    var raw = await reader.ReadToEndAsync();
                    // Normalises line endings in two steps, "\r\n" first and then lone "\r", so
                    // "a\r\nb" becomes "a\nb" and not "a\n\nb".
                    lines = raw.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                }
                // Keeps the last 200 entries. With 350 lines, the range ^200.. takes indexes 150
                // to 349. A trailing newline yields an empty final entry that counts toward the
                // 200.
                var tail = lines.Length > 200 ? lines[^200..] : lines;
                sb.AppendLine("=== Log (last 200 lines) ===");
                foreach (var l in tail)
                    sb.AppendLine(l);
            }
            else
            {
                sb.AppendLine("=== Log ===");
                sb.AppendLine($"(No log file found at {logPath})");
            }

            // Built from local time to the minute, like the workspace export file name.
            var filename = $"quasavo-diagnostic-{DateTime.Now:yyyyMMdd-HHmm}.txt";
            await JS.InvokeVoidAsync("downloadTextFile", filename, "text/plain", sb.ToString());
        }
        catch (Exception ex)
        {
            // Any failure, in file access or in the download interop, is reported here, and no
            // partial report is downloaded.
            _diagError = "Failed to generate report: " + ex.Message;
        }
        finally
        {
            _exportingDiag = false;
        }
    }

    /// <summary>
    /// Render-mode attribute used on this page. It selects interactive server rendering with
    /// prerender off, so the page renders once the circuit is connected and OnInitialized runs once
    /// rather than also during a static prerender pass.
    /// </summary>
    private sealed class InteractiveServerNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(prerender: false);
    }
}
