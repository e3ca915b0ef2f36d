namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Abstracts the OS file system watching mechanism so the platform implementation
/// can be swapped or tested without depending on FileSystemWatcher directly.
/// </summary>
public interface IFileWatcher : IDisposable
{
    /// <summary>
    /// Persistent identity for this watcher. Used to tie a watcher back to a specific workspace.
    /// </summary>
    public Guid WorkspaceId { get; }

    /// <summary>
    /// Raised when a file change is detected. Subscribers receive the changed file path.
    /// </summary>
    public event EventHandler<string> FileChanged;

    /// <summary>
    /// Starts watching the specified folders with the given debounce interval in seconds.
    /// </summary>
    public void Start(IEnumerable<string> folders, int debounceSeconds);

    /// <summary>
    /// Stops all active watchers.
    /// </summary>
    public void Stop();
}
