namespace QuasaVo.Core.Models;

/// <summary>
/// When a workspace backs up on its own: every N hours, daily or weekly at a local time of day.
/// </summary>
public sealed class BackupSchedule
{
    /// <summary>How often the schedule fires.</summary>
    public ScheduleFrequency Frequency { get; set; } = ScheduleFrequency.None;

    /// <summary>Hourly only: fire every this many hours.</summary>
    public int Every { get; set; } = 1;

    /// <summary>Daily and Weekly: local hour of day (0-23).</summary>
    public int TimeOfDayHour { get; set; }

    /// <summary>Daily and Weekly: minute of the hour (0-59).</summary>
    public int TimeOfDayMinute { get; set; }

    /// <summary>Weekly: day of week as <see cref="System.DayOfWeek"/> (0 = Sunday).</summary>
    public int DayOfWeek { get; set; } = 1;

    /// <summary>
    /// The next time after <paramref name="now"/> the schedule fires, or null when it never does.
    /// </summary>
    public DateTimeOffset? GetNextFireTime(DateTimeOffset now)
    {
        if (Frequency == ScheduleFrequency.Hourly)
            return now.AddHours(Math.Max(1, Every));
        if (Frequency is not (ScheduleFrequency.Daily or ScheduleFrequency.Weekly))
            return null;

        var local = now.ToLocalTime();
        var next = new DateTimeOffset(local.Date.AddHours(TimeOfDayHour).AddMinutes(TimeOfDayMinute), local.Offset);
        if (Frequency == ScheduleFrequency.Weekly)
            next = next.AddDays(((DayOfWeek - (int)local.DayOfWeek) % 7 + 7) % 7);
        if (next <= local)
            next = next.AddDays(Frequency == ScheduleFrequency.Weekly ? 7 : 1);
        return next.ToUniversalTime();
    }
}
