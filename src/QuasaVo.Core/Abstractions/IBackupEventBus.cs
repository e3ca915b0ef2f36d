using QuasaVo.Core.Models;

namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Allows background services to communicate backup progress to the UI without a direct reference to UI classes.
/// </summary>
public interface IBackupEventBus
{
    /// <summary>
    /// Each event is paired with the Publish method below it; subscribers listen to the event while
    /// background services call the Publish method.
    /// </summary>
    event Action<BackupRun> RunStarted;
    void PublishRunStarted(BackupRun run);

    event Action<BackupRun> RunCompleted;
    void PublishRunCompleted(BackupRun run);

    event Action<BackupProgress> ProgressUpdated;
    void PublishProgressUpdated(BackupProgress progress);

    /// <summary>
    /// Raised when a queued run is about to begin execution. The tuple carries the workspace id
    /// and name so the UI can show which workspace is currently being backed up.
    /// </summary>
    event Action<(Guid WorkspaceId, string WorkspaceName)> WorkspaceQueued;
    void PublishWorkspaceQueued(Guid workspaceId, string workspaceName);
}
