/*
 * Serves a localized counter page at /counter that runs interactively on the server. The render
 * tree takes every visible string from the injected localizer. The button's click callback
 * increments a private field, and because the callback targets this component, Blazor re-renders
 * afterwards so the status paragraph shows the new count.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace QuasaVo.Dashboard.Components.Pages;

/// <summary>
/// Localised demo counter. The inline count is not persisted.
/// </summary>
[Route("/counter")]
[Counter.ServerRenderMode]
public class Counter : ComponentBase
{
    /// <summary>
    /// Held only in this component instance, so it starts at zero whenever the component is created
    /// again.
    /// </summary>
    private int currentCount;

    /// <summary>
    /// Injected localizer derived from this component's type.
    /// </summary>
    [Inject]
    private IStringLocalizer<Counter> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["PageTitle"].Value)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenElement(4, "h1");
        __builder.AddContent(5, L["Heading"].Value);
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\n\n");
        __builder.OpenElement(7, "p");
        __builder.AddAttribute(8, "role", "status");
        // The CurrentCount resource is used as a composite format string: a value such as "Count:
        // {0}" with currentCount 3 renders as "Count: 3".
        __builder.AddContent(9, string.Format(L["CurrentCount"].Value, currentCount));
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\n\n");
        __builder.OpenElement(11, "button");
        __builder.AddAttribute(12, "class", "btn btn-primary");
        __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IncrementCount));
        __builder.AddContent(14, L["ClickMe"].Value);
        __builder.CloseElement();
    }

    /// <summary>
    /// Click handler. Increments the inline counter on every click; wired
    /// to the button's <c>onclick</c>.
    /// </summary>
    private void IncrementCount()
    {
        currentCount++;
    }

    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Interactive server mode keeps the component and its count on the server, and click
        /// events travel over the circuit.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
