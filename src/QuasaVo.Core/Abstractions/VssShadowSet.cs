namespace QuasaVo.Core.Abstractions;

/// <summary>
/// The remapped source folders produced by a VSS snapshot and the shadow copy object ids
/// needed to delete the snapshot when the run completes.
/// </summary>
public sealed class VssShadowSet
{
    /// <summary>
    /// Source folder paths rewritten to their device object equivalents, for example
    /// <c>\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy5\Users\...</c>.
    /// Indexes parallel <see cref="ShadowIds"/>.
    /// </summary>
    public IReadOnlyList<string> RemappedSourceFolders { get; init; } = Array.Empty<string>();

    /// <summary>Shadow copy object ids (for example <c>{GUID}</c>) used to delete the snapshots.</summary>
    public IReadOnlyList<string> ShadowIds { get; init; } = Array.Empty<string>();
}
