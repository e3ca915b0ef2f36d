namespace QuasaVo.Core.Email;

/// <summary>
/// One workspace line in the weekly summary email.
/// </summary>
/// <param name="WorkspaceName">Display name of the workspace.</param>
/// <param name="RunCount">Number of runs during the week.</param>
/// <param name="BytesWritten">Total bytes written during the week.</param>
/// <param name="LastRunAt">Time of the most recent run, or null if none.</param>
/// <param name="HasError">True when any run in the week failed.</param>
public record WeeklyWorkspaceRow(
    string WorkspaceName,
    int RunCount,
    long BytesWritten,
    DateTimeOffset? LastRunAt,
    bool HasError);
