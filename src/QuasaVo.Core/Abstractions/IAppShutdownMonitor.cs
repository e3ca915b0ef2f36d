namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Provides a thread safe signal indicating whether the host application is in its shutdown sequence.
/// Callers should check this before recording history or emitting events that would otherwise produce
/// spurious completion entries after cancellation.
/// </summary>
public interface IAppShutdownMonitor
{
    /// <summary>
    /// Gets a value indicating whether the host application has entered its shutdown sequence.
    /// </summary>
    public bool IsShuttingDown { get; }
}
