using QuasaVo.Core.Models;

namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Executes a single backup pass for a given <see cref="Workspace"/> and persists a <see cref="BackupRun"/> record.
/// </summary>
public interface IBackupEngine
{
    /// <summary>
    /// Runs one backup pass for the given workspace, respecting cancellation and an optional pause check.
    /// </summary>
    /// <param name="workspace">The workspace describing sources, destination, and retention policy.</param>
    /// <param name="ct">Token to cancel the run.</param>
    /// <param name="checkPause">
    /// Optional callback invoked before each file copy. Return only after work may resume.
    /// </param>
    /// <returns>A <see cref="BackupRun"/> describing the outcome.</returns>
    public Task<BackupRun> RunAsync(
        Workspace workspace,
        CancellationToken ct = default,
        Func<CancellationToken, Task> checkPause = null);
}
