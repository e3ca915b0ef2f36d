using Microsoft.Extensions.Hosting;
using QuasaVo.Core.Abstractions;

namespace QuasaVo.Engine.Services;

/// <summary>
/// Reports shutdown from the host's lifetime: true once the host has begun stopping, which comes
/// before the hosted services are stopped and their runs cancelled.
/// </summary>
public sealed class AppShutdownMonitor : IAppShutdownMonitor
{
    private readonly IHostApplicationLifetime _lifetime;

    public AppShutdownMonitor(IHostApplicationLifetime lifetime) => _lifetime = lifetime;

    public bool IsShuttingDown => _lifetime.ApplicationStopping.IsCancellationRequested;
}
