namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Interface for a Volume Shadow Copy Service (VSS) service.
/// </summary>
public interface IVssService
{
    /// <summary>
    /// Tries to create a volume shadow copy of the specified source folders.
    /// </summary>
    /// <param name="sourceFolders">A read-only list of source folders to create shadow copies of.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>A task representing the asynchronous operation. The task result contains a <see cref="VssShadowSet"/> on success, or null on failure.</returns>
    Task<VssShadowSet?> TryCreateAsync(IReadOnlyList<string> sourceFolders, CancellationToken ct);

    /// <summary>
    /// Deletes volume shadow copies with the specified IDs.
    /// </summary>
    /// <param name="shadowIds">A read-only list of shadow copy IDs to delete.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task DeleteAsync(IReadOnlyList<string> shadowIds, CancellationToken ct);
}
