using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;

namespace QuasaVo.Engine.Services;

/// <summary>
/// Raises each published run, progress and queue event to its subscribers on the publishing thread.
/// </summary>
public sealed class BackupEventBus : IBackupEventBus
{
    public event Action<BackupRun>? RunStarted;
    public event Action<BackupRun>? RunCompleted;
    public event Action<BackupProgress>? ProgressUpdated;
    public event Action<(Guid WorkspaceId, string WorkspaceName)>? WorkspaceQueued;

    public void PublishRunStarted(BackupRun run) => RunStarted?.Invoke(run);
    public void PublishRunCompleted(BackupRun run) => RunCompleted?.Invoke(run);
    public void PublishProgressUpdated(BackupProgress progress) => ProgressUpdated?.Invoke(progress);
    public void PublishWorkspaceQueued(Guid workspaceId, string workspaceName) => WorkspaceQueued?.Invoke((workspaceId, workspaceName));
}
