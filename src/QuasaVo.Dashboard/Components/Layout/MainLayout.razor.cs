/*
 * Builds the main page shell: a sidebar with the navigation menu, and a main area that can show a
 * licence-expiry alert and an update banner above the routed page body. After these come the error
 * bar and two shared components. The licence and update services are read on every render, so the
 * banners show whatever the services report at that moment. The component subscribes to the
 * licence change event on initialisation and unsubscribes on disposal, so expiry changes cause a
 * re-render. After each render it pushes the stored theme to the browser through a script call.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using QuasaVo.Core.Abstractions;
using QuasaVo.Dashboard.Components.Shared;

#pragma warning disable CS8618

namespace QuasaVo.Dashboard.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Added as a bare attribute to each element this component opens, and also written literally
    /// inside the raw markup strings below, so a change here must be repeated in those strings.
    /// </summary>
    private const string Scope = "b-75tvbjln72";

    [Inject] private ILogger<MainLayout> Logger { get; set; }
    [Inject] private IStringLocalizer<MainLayout> L { get; set; }
    [Inject] private IJSRuntime JS { get; set; }
    [Inject] private ILicenceService Licence { get; set; }
    [Inject] private IUpdateService UpdateService { get; set; }
    [Inject] private IAppSettingsService AppSettings { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page");
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sidebar");
        builder.AddAttribute(5, Scope);
        builder.OpenComponent<NavMenu>(6);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(7, "\n\n    ");
        builder.OpenElement(8, "main");
        builder.AddAttribute(9, Scope);

        // DaysUntilExpiry is nullable; the pattern below is false for null, so no alert is
        // rendered when the service reports no expiry.
        var daysLeft = Licence.DaysUntilExpiry;
        if (daysLeft is <= 15)
        {
            // Two days or fewer switches the alert to the danger style and bold text: for example,
            // 2 gives alert-danger and 10 gives alert-warning.
            var urgent = daysLeft.Value <= 2;
            var alertClass = urgent ? "alert-danger" : "alert-warning";
            // 0 and 1 get words; any other value, such as 5, yields "in 5 days (on " followed by
            // the expiry date as day, short month name and year.
            var when = daysLeft.Value switch
            {
                0 => "today",
                1 => "tomorrow",
                _ => $"in {daysLeft.Value} days (on {Licence.CurrentInfo.ExpiresAt:d MMM yyyy})"
            };

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "alert " + alertClass + " d-flex align-items-center justify-content-between py-2 px-3 mb-0 rounded-0");
            builder.AddAttribute(12, "role", "alert");
            builder.AddAttribute(13, "style", "font-size:.875rem;");
            builder.AddAttribute(14, Scope);

            builder.OpenElement(15, "span");
            builder.AddAttribute(16, Scope);
            // The two branches use distinct sequence numbers, so the diff treats the strong and
            // span wrappers as different nodes when urgency changes between renders.
            if (urgent)
            {
                builder.OpenElement(17, "strong");
                builder.AddAttribute(18, Scope);
                builder.AddContent(19, "Your PRO licence expires ");
                builder.AddContent(20, when);
                builder.AddContent(21, ".");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, Scope);
                builder.AddContent(24, "Your PRO licence expires ");
                builder.AddContent(25, when);
                builder.AddContent(26, ".");
                builder.CloseElement();
            }
            builder.AddMarkupContent(27, "                    Renew to keep your PRO features.\n                ");
            builder.CloseElement();

            builder.AddMarkupContent(28, "\n                ");
            // Raw markup is emitted as-is, so the scope attribute inside it is hard-coded rather
            // than taken from the constant.
            builder.AddMarkupContent(29,
                "<a href=\"https://customer.paddle.com\" target=\"_blank\" rel=\"noopener noreferrer\" class=\"alert-link ms-3 text-nowrap\" b-75tvbjln72>\n" +
                "                    Manage subscription -&gt;\n                </a>");
            builder.CloseElement();
        }

        // The banner appears whenever the service reports an update; the dismiss button below is
        // this component's only way of changing that state.
        if (UpdateService.UpdateAvailable)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "update-banner");
            builder.AddAttribute(32, Scope);

            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "update-banner-text");
            builder.AddAttribute(35, Scope);
            builder.OpenElement(36, "strong");
            builder.AddAttribute(37, Scope);
            builder.AddContent(38, "QuasaVo ");
            builder.AddContent(39, UpdateService.LatestVersion);
            builder.AddContent(40, " is available.");
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n                    Go to About to install.\n                ");
            builder.CloseElement();

            builder.AddMarkupContent(42, "\n                ");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "update-banner-actions");
            builder.AddAttribute(45, Scope);
            builder.AddMarkupContent(46, "<a href=\"/about\" class=\"update-banner-btn-primary\" b-75tvbjln72>See update</a>\n                    ");
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "class", "update-banner-btn-dismiss");
            // Creating the callback with this component as receiver lets the framework's event
            // dispatch re-render it after the handler returns.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdate));
            builder.AddAttribute(50, Scope);
            builder.AddContent(51, "Dismiss");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(52, "article");
        builder.AddAttribute(53, "class", "content px-4");
        builder.AddAttribute(54, Scope);
        // Body is the routed page content supplied to the layout; it sits below both optional
        // banners inside main.
        builder.AddContent(55, Body);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(56, "\n\n");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "id", "blazor-error-ui");
        builder.AddAttribute(59, "data-nosnippet");
        builder.AddAttribute(60, Scope);
        // The error bar is always rendered; its text comes from the localizer keys UnhandledError
        // and Reload, and the reload link points at the current directory via href ".".
        builder.AddContent(61, L["UnhandledError"].Value);
        builder.AddMarkupContent(62, "\n    ");
        builder.OpenElement(63, "a");
        builder.AddAttribute(64, "href", ".");
        builder.AddAttribute(65, "class", "reload");
        builder.AddAttribute(66, Scope);
        builder.AddContent(67, L["Reload"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n    ");
        builder.AddMarkupContent(69, "<span class=\"dismiss\" b-75tvbjln72>🗙</span>");
        builder.CloseElement();

        builder.AddMarkupContent(70, "\n\n");
        // TermsModal and DowngradeGate are placed last, outside the page div, and are rendered on
        // every pass regardless of licence or update state.
        builder.OpenComponent<TermsModal>(71);
        builder.CloseComponent();
        builder.AddMarkupContent(72, "\n");
        builder.OpenComponent<DowngradeGate>(73);
        builder.CloseComponent();
    }

    /// <summary>
    /// Paired with Dispose; without the unsubscribe, the licence service would keep a reference to
    /// this layout and keep calling into it after removal.
    /// </summary>
    protected override void OnInitialized() => Licence.LicenceChanged += OnLicenceChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, which is required when the
    /// event is raised from a thread other than the render thread.
    /// </summary>
    private void OnLicenceChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Runs after every render, not only the first, so the theme is reapplied each time the layout
    /// re-renders; firstRender is not used.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            await JS.InvokeVoidAsync("setTheme", AppSettings.Current.Theme);
        }
        catch (Exception ex) when (ex is JSDisconnectedException or JSException or OperationCanceledException)
        {
            // Disconnected circuits, script errors and cancellations are logged at debug level and
            // swallowed so a failed setTheme call does not break rendering; any other exception
            // still propagates.
            Logger.LogDebug("setTheme skipped ({ExType}) - continuing", ex.GetType().Name);
        }
    }

    private void DismissUpdate()
    {
        // The re-render reads UpdateAvailable again, so the banner goes away only if the service
        // reports false after dismissal.
        UpdateService.DismissCurrentUpdate();
        StateHasChanged();
    }

    /// <summary>
    /// Removes the handler added in OnInitialized; it must name the same method so the delegate
    /// matches and is actually removed.
    /// </summary>
    public void Dispose() =>
        Licence.LicenceChanged -= OnLicenceChanged;
}
