/*
 * Reads the Logs page against the host's real log folder. It checks the default choice of today's
 * file, then switching to an older daily file and filtering its lines by level and by text.
 */
using Bunit;
using QuasaVo.Core;
using QuasaVo.Dashboard.Components.Pages;

namespace QuasaVo.Tests.Dashboard;

[Collection(nameof(DataDirectory))]
public class LogsTests
{
    [Fact]
    public void Todays_file_shows_the_hosts_lines()
    {
        using var ctx = new DashboardContext();
        var page = ctx.Render<Logs>();

        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("pre span")));
        // Today's file is selected by default and labelled as such.
        Assert.EndsWith("(today)", page.Find("option[selected]").TextContent);
        Assert.Contains(page.FindAll("pre span"), line => line.TextContent.Contains("[INF] QuasaVo."));
    }

    [Fact]
    public void Another_days_file_is_picked_and_filtered_by_level_and_text()
    {
        using var ctx = new DashboardContext();
        // The file name follows the daily pattern quasavo-yyyyMMdd.log, so the page lists it as
        // another day.
        var older = Path.Combine(QuasaVoPaths.LogsDirectory, "quasavo-20200101.log");
        Directory.CreateDirectory(QuasaVoPaths.LogsDirectory);
        File.WriteAllLines(older, [
            "2020-01-01 09:00:00.000 +00:00 [INF] Backup started for Photos",
            "2020-01-01 09:00:05.000 +00:00 [WRN] Destination slow for Photos",
            "2020-01-01 09:00:09.000 +00:00 [ERR] Backup failed for Archive"]);
        var page = ctx.Render<Logs>();
        // Skips the 31-character prefix "2020-01-01 09:00:00.000 +00:00 " (10 for the date, 1
        // space, 12 for the time, 1 space, 6 for the offset, 1 space), so each line starts at its
        // level tag.
        string[] Lines() => page.FindAll("pre span").Select(s => s.TextContent[31..]).ToArray();
        // Two options mean today's file and the older one are both offered.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("option").Count));

        page.Find("select").Change(older);
        // Lines are shown newest first, the reverse of the order in the file.
        page.WaitForAssertion(() => Assert.Equal(["[ERR] Backup failed for Archive", "[WRN] Destination slow for Photos", "[INF] Backup started for Photos"], Lines()));

        page.FindAll("button").First(b => b.TextContent == "Warning").Click();
        page.WaitForAssertion(() => Assert.Equal(["[WRN] Destination slow for Photos"], Lines()));

        page.FindAll("button").First(b => b.TextContent == "All").Click();
        page.Find("input[type=search]").Input("photos");
        // The text filter ignores case, so "photos" matches both Photos lines and drops the
        // Archive line.
        page.WaitForAssertion(() => Assert.Equal(["[WRN] Destination slow for Photos", "[INF] Backup started for Photos"], Lines()));
    }
}
