using Microsoft.Extensions.Hosting;

namespace QuasaVo.Engine.Watching;

/// <summary>
/// Starts the workspace watchers with the host and, when the host stops, stops them and lets
/// running backups save their state.
/// </summary>
public sealed class EngineHostedService : IHostedService
{
    /// <summary>Within the host's default 30-second shutdown timeout.</summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(25);

    private readonly IFileWatcherManager _watchers;

    public EngineHostedService(IFileWatcherManager watchers) => _watchers = watchers;

    public Task StartAsync(CancellationToken cancellationToken) => _watchers.StartAllAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _watchers.StopAll();
        return _watchers.DrainAsync(DrainTimeout);
    }
}
