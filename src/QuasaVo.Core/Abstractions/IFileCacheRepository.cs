using QuasaVo.Core.Models;

namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Persists and queries the per workspace FileStateCache table that backs the changed since last run detection.
/// </summary>
public interface IFileCacheRepository
{
    /// <summary>
    /// Returns every cache row scoped to the given workspace, keyed by relative file path.
    /// Use <see cref="UpsertBatchAsync"/> to persist updates.
    /// </summary>
    /// <param name="workspaceId">The workspace whose cache to load.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A dictionary keyed by relative file path, or an empty dictionary if no rows exist.</returns>
    public Task<Dictionary<string, FileStateCache>> GetByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);

    /// <summary>
    /// Inserts or updates each entry in the batch.
    /// </summary>
    /// <param name="workspaceId">The workspace to scope the upserts to.</param>
    /// <param name="entries">The cache rows to apply.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that completes once all entries are persisted.</returns>
    public Task UpsertBatchAsync(Guid workspaceId, IEnumerable<FileStateCache> entries, CancellationToken ct = default);

    /// <summary>
    /// Removes cache rows for files that no longer exist in the source set, keeping the cache tidy.
    /// </summary>
    /// <param name="workspaceId">The workspace to scope the deletion to.</param>
    /// <param name="currentRelativePaths">All relative paths that currently exist in the source set.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that completes once stale rows are removed.</returns>
    public Task DeleteStaleAsync(Guid workspaceId, IReadOnlySet<string> currentRelativePaths, CancellationToken ct = default);

    /// <summary>
    /// Deletes all cache rows scoped to the given workspace. Call when a workspace is removed.
    /// </summary>
    /// <param name="workspaceId">The workspace whose cache rows should be purged.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that completes once the rows are deleted.</returns>
    public Task DeleteByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);
}
