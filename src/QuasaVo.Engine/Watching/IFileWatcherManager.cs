using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;

namespace QuasaVo.Engine.Watching;

/// <summary>
/// Engine-side file-watcher manager. Owns one <see cref="System.IO.FileSystemWatcher"/>
/// per registered workspace, debounces change events in a rolling window, and fires a
/// <see cref="BackupTrigger.FileWatcher"/>-tagged backup after each quiet interval.
///
/// Implementations MUST be safe to call <see cref="IDisposable.Dispose"/> multiple times and
/// from any thread. Calling <see cref="StartAllAsync"/> on an already-started manager is a
/// no-op (logged warning), so <c>EngineHostedService.StartAsync</c> can be safely re-entered.
/// </summary>
public interface IFileWatcherManager : IBackupTrigger, IDisposable
{
    /// <summary>
    /// Initial sweep — enumerates all workspaces with <see cref="Workspace.IsEnabled"/>
    /// = <c>true</c>, creates a watcher per workspace, and subscribes its events. Safe to call
    /// once at startup; idempotent on repeat calls. Propagates <paramref name="ct"/>
    /// cancellation — the caller (<c>EngineHostedService.StopAsync</c>) is expected to wait
    /// for the sweep to complete before tearing down watchers.
    /// </summary>
    Task StartAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Stops every active watcher and clears the watcher dictionary. Pending debounce tasks
    /// are cancelled (a stop event must NOT fire a backup, otherwise app-shutdown would race
    /// with the queue being flushed). Safe to call INSIDE an <see cref="Events.AppEvents.SubscribeAsync{TEvent}"/>
    /// handler — implementations must run cleanup synchronously without awaiting the in-flight
    /// debounce task (that would self-deadlock).
    /// </summary>
    void StopAll();

    /// <summary>
    /// Adds a watcher for a single workspace, or replaces the existing one if the workspace's
    /// folder paths / exclusion rules / debounce settings changed. No-op when
    /// <see cref="Workspace.IsEnabled"/> is <c>false</c> — but a previously-running
    /// watcher is stopped (so toggling watch from on → off from the UI takes effect without
    /// an app restart).
    /// </summary>
    void AddOrReplace(Workspace workspace);

    /// <summary>
    /// Stops and disposes the watcher for the named workspace. No-op for unknown ids.
    /// Wired to <see cref="Events.AppEvents"/>' <c>WorkspaceDeletedEvent</c> so a deleted
    /// workspace doesn't keep watching a folder it no longer manages.
    /// </summary>
    void Remove(Guid workspaceId);

    /// <summary>
    /// Returns whether a watcher is currently registered for the named workspace. Used by the
    /// only-when-inactive gate — a busy or disabled workspace cannot fire a trigger-driven run.
    /// </summary>
    bool HasActiveWatcher(Guid workspaceId);

    /// <summary>
    /// Waits, for at most <paramref name="timeout"/>, until pending work has drained.
    /// </summary>
    Task DrainAsync(TimeSpan timeout);
}
