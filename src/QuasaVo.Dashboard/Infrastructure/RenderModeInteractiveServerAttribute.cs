using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace QuasaVo.Dashboard.Infrastructure;

/// <summary>
/// Renders the component it marks in interactive server mode, with or without prerendering.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RenderModeInteractiveServerAttribute(bool prerender = true) : RenderModeAttribute
{
    /// <inheritdoc />
    public override IComponentRenderMode Mode { get; } = new InteractiveServerRenderMode(prerender);
}
