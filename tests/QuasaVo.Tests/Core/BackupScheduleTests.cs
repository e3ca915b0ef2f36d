/*
 * Checks BackupSchedule.GetNextFireTime for each frequency against a fixed Wednesday 10:30 local
 * time, comparing results as local wall-clock times.
 */
using QuasaVo.Core.Models;

namespace QuasaVo.Tests.Core;

public class BackupScheduleTests
{
    // A Wednesday, 10:30 local time.
    private static readonly DateTimeOffset Now = new DateTimeOffset(2026, 12, 16, 10, 30, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 12, 16)));

    [Fact]
    public void Next_fire_time_follows_the_frequency()
    {
        // Sets only the fields a case needs and converts the result to local time, so it compares
        // with Now's local date and hour.
        DateTimeOffset? Next(ScheduleFrequency f, int every = 1, int hour = 0, int minute = 0, int day = 1) =>
            new BackupSchedule { Frequency = f, Every = every, TimeOfDayHour = hour, TimeOfDayMinute = minute, DayOfWeek = day }
                .GetNextFireTime(Now)?.ToLocalTime();

        Assert.Null(Next(ScheduleFrequency.None));
        // Hourly adds Every hours to the current instant: every 3 gives 13:30 the same day, not a
        // time on the hour.
        Assert.Equal(Now.AddHours(3), Next(ScheduleFrequency.Hourly, every: 3));
        Assert.Equal(Now.Date.AddHours(11), Next(ScheduleFrequency.Daily, hour: 11)?.DateTime);          // later today
        Assert.Equal(Now.Date.AddDays(1).AddHours(2), Next(ScheduleFrequency.Daily, hour: 2)?.DateTime);  // passed: tomorrow
        // DayOfWeek uses the .NET numbering, where 3 is Wednesday and 5 is Friday.
        Assert.Equal(Now.Date.AddDays(2).AddHours(9), Next(ScheduleFrequency.Weekly, hour: 9, day: 5)?.DateTime);     // Friday
        Assert.Equal(Now.Date.AddDays(7).AddHours(9), Next(ScheduleFrequency.Weekly, hour: 9, day: 3)?.DateTime);     // today passed: next week
    }
}
