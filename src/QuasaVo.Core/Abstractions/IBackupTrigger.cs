using QuasaVo.Core.Models;

namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Allows callers to trigger an immediate or debounced backup for a workspace,
/// and retrieve the set of workspaces currently waiting for execution.
/// </summary>
public interface IBackupTrigger
{
    /// <summary>
    /// Immediately schedules a backup run for the given workspace, bypassing any pending debounce.
    /// </summary>
    public Task TriggerNowAsync(Guid workspaceId);

    /// <summary>
    /// Cancels an in progress backup run for the given workspace. If the workspace is queued
    /// awaiting a global slot it is simply removed from the queue. No effect when the workspace
    /// is idle.
    /// </summary>
    public Task CancelRunAsync(Guid workspaceId);

    /// <summary>
    /// Enqueues a debounced run for the given workspace.
    /// The orchestrator collapses rapid successive events into exactly one run.
    /// </summary>
    public Task NotifyWorkspaceChangedAsync(Workspace workspace);

    /// <summary>
    /// Returns the current snapshot of workspace ids waiting in the run queue for a global slot.
    /// </summary>
    public IReadOnlySet<Guid> GetQueuedWorkspaceIds();

    /// <summary>Pauses the run for the given workspace (at the next file copy point). No-op if not running.</summary>
    public Task PauseRunAsync(Guid workspaceId);

    /// <summary>Resumes a paused run.</summary>
    public Task ResumeRunAsync(Guid workspaceId);

    /// <summary>Returns the current set of workspace ids that have paused (uncommitted) runs.</summary>
    public IReadOnlySet<Guid> GetPausedWorkspaceIds();
}
