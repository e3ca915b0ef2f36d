namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Limits how many backup runs may execute concurrently across the whole application.
/// </summary>
public interface IGlobalRunLimiter
{
    /// <summary>Returns true if a slot was acquired; false if already at the cap.</summary>
    public bool TryAcquire();

    /// <summary>Releases one previously acquired slot.</summary>
    public void Release();

    /// <summary>Number of slots currently in use.</summary>
    public int ActiveCount { get; }
}
