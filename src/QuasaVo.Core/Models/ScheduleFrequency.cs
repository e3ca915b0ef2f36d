namespace QuasaVo.Core.Models;

/// <summary>
/// Represents the frequency at which a backup schedule runs.
/// </summary>
public enum ScheduleFrequency
{
    /// <summary>
    /// No scheduling - backup must be triggered manually.
    /// </summary>
    None,

    /// <summary>
    /// Runs every hour.
    /// </summary>
    Hourly,

    /// <summary>
    /// Runs once per day.
    /// </summary>
    Daily,

    /// <summary>
    /// Runs once per week.
    /// </summary>
    Weekly,
}
