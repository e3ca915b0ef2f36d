namespace QuasaVo.Engine;

/// <summary>
/// Pauses one backup run at its next file: the run awaits <see cref="WaitIfPausedAsync"/> before
/// each file, which holds it while paused, until resumed or cancelled.
/// </summary>
public sealed class PauseTokenSource : IDisposable
{
    private TaskCompletionSource? _paused;

    /// <summary>Makes the next <see cref="WaitIfPausedAsync"/> wait; no effect when already paused.</summary>
    public Task PauseAsync()
    {
        Interlocked.CompareExchange(ref _paused, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), null);
        return Task.CompletedTask;
    }

    /// <summary>Lets a waiting run go on.</summary>
    public void Resume() => Interlocked.Exchange(ref _paused, null)?.TrySetResult();

    /// <summary>Completes at once unless paused; then when resumed, or cancelled with <paramref name="ct"/>.</summary>
    public Task WaitIfPausedAsync(CancellationToken ct) => Volatile.Read(ref _paused)?.Task.WaitAsync(ct) ?? Task.CompletedTask;

    /// <summary>Releases a run still waiting.</summary>
    public void Dispose() => Resume();
}
