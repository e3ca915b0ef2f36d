using QuasaVo.Core.Models;

namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Persists and queries <see cref="BackupRun"/> history.
/// </summary>
public interface IBackupRunRepository
{
    /// <summary>
    /// Returns recent runs for a specific workspace, newest first.
    /// </summary>
    /// <param name="workspaceId">The workspace whose history to fetch.</param>
    /// <param name="limit">Maximum rows to return. Defaults to 50.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Run history, most recent first.</returns>
    public Task<IReadOnlyList<BackupRun>> GetByWorkspaceAsync(Guid workspaceId, int limit = 50, CancellationToken ct = default);

    /// <summary>
    /// Returns the single most recent run for the given workspace, or null if none exist.
    /// </summary>
    /// <param name="workspaceId">The workspace whose latest run to fetch.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The latest run, or null.</returns>
    public Task<BackupRun?> GetLatestAsync(Guid workspaceId, CancellationToken ct = default);

    /// <summary>
    /// Returns the most recent runs across all workspaces, newest first.
    /// </summary>
    /// <param name="limit">Maximum rows to return. Defaults to 30.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Recent run history across all workspaces.</returns>
    public Task<IReadOnlyList<BackupRun>> GetRecentAsync(int limit = 30, CancellationToken ct = default);

    /// <summary>
    /// Returns all runs currently in <see cref="BackupRunStatus.Running"/> status across all workspaces.
    /// Used at startup to recover runs that were left in-progress by a previous crash or unclean shutdown.
    /// </summary>
    public Task<IReadOnlyList<BackupRun>> GetRunningAsync(CancellationToken ct = default);

    /// <summary>
    /// Inserts a new run record. Call once before the run starts (Status = Running).
    /// </summary>
    /// <param name="run">The run to insert.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that completes once persisted.</returns>
    public Task AddAsync(BackupRun run, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing run record with final statistics and status.
    /// </summary>
    /// <param name="run">The run to update.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that completes once persisted.</returns>
    public Task UpdateAsync(BackupRun run, CancellationToken ct = default);
}
