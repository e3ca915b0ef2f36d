namespace QuasaVo.Core.Models;

/// <summary>
/// Represents the status of a backup run.
/// </summary>
public enum BackupRunStatus
{
    /// <summary>
    /// The backup run is currently in progress.
    /// </summary>
    Running,

    /// <summary>
    /// The backup run completed successfully.
    /// </summary>
    Succeeded,

    /// <summary>
    /// The backup run failed due to an error.
    /// </summary>
    Failed,

    /// <summary>
    /// The backup run was cancelled by the user.
    /// </summary>
    Cancelled,

    /// <summary>
    /// The backup run is paused because NAS destinations are not reachable.
    /// Will auto-resume via the scheduler when connectivity is restored.
    /// </summary>
    WaitingForDestination,

    /// <summary>
    /// The backup run was interrupted by an app restart or crash.
    /// Treated as a failure so the UI surfaces it honestly.
    /// </summary>
    Interrupted,
}
