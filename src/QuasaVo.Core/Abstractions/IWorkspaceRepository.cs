using QuasaVo.Core.Models;

namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Defines a repository for managing workspaces.
/// </summary>
public interface IWorkspaceRepository
{
    /// <summary>
    /// Retrieves all active workspaces.
    /// </summary>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>A read-only list of workspaces.</returns>
    Task<IReadOnlyList<Workspace>> GetAllAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Retrieves all soft-deleted workspaces.
    /// </summary>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>A read-only list of soft-deleted workspaces.</returns>
    Task<IReadOnlyList<Workspace>> GetDeletedAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Retrieves a workspace by its unique identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the workspace.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The workspace if found; otherwise, null.</returns>
    Task<Workspace?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Adds a new workspace.
    /// </summary>
    /// <param name="workspace">The workspace to add.</param>
    /// <param name="ct">A cancellation token.</param>
    Task AddAsync(Workspace workspace, CancellationToken ct = default);

    /// <summary>
    /// Updates an existing workspace.
    /// </summary>
    /// <param name="workspace">The workspace to update.</param>
    /// <param name="ct">A cancellation token.</param>
    Task UpdateAsync(Workspace workspace, CancellationToken ct = default);

    /// <summary>
    /// Sets the specified workspace as the designated workspace.
    /// </summary>
    /// <param name="keepId">The unique identifier of the workspace to set as designated.</param>
    /// <param name="ct">A cancellation token.</param>
    Task SetDesignatedWorkspaceAsync(Guid keepId, CancellationToken ct = default);

    /// <summary>
    /// Soft-deletes a workspace by its unique identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the workspace to delete.</param>
    /// <param name="ct">A cancellation token.</param>
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Restores a soft-deleted workspace.
    /// </summary>
    /// <param name="id">The unique identifier of the workspace to restore.</param>
    /// <param name="ct">A cancellation token.</param>
    Task RestoreAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Permanently deletes a workspace by its unique identifier.
    /// </summary>
    /// <param name="id">The unique identifier of the workspace to permanently delete.</param>
    /// <param name="ct">A cancellation token.</param>
    Task PermanentDeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Checks if a workspace with the specified name exists.
    /// </summary>
    /// <param name="name">The name to check.</param>
    /// <param name="excludeId">An optional workspace ID to exclude from the check.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>True if a workspace with the name exists; otherwise, false.</returns>
    Task<bool> ExistsWithNameAsync(
        string name,
        Guid? excludeId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Clones an existing workspace.
    /// </summary>
    /// <param name="id">The unique identifier of the workspace to clone.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The cloned workspace.</returns>
    Task<Workspace> CloneAsync(Guid id, CancellationToken ct = default);
}
