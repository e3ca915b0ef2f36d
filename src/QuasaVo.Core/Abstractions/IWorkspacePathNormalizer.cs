namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Interface for normalizing workspace paths.
/// </summary>
public interface IWorkspacePathNormalizer
{
    /// <summary>
    /// Normalizes the specified path.
    /// </summary>
    /// <param name="path">The path to normalize.</param>
    /// <param name="ct">A cancellation token to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the normalized path.</returns>
    Task<string> NormalizeAsync(string path, CancellationToken ct = default);
}
