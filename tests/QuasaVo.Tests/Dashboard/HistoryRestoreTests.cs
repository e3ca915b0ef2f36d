/*
 * Runs the History and Restore pages against real backups made by the engine, plus two cases
 * seeded straight into the run repository. TwoRunsAsync adds an incremental workspace, backs it up
 * once, changes notes.txt and backs it up again. It returns the two snapshot folders in name
 * order. The tests then click runs, snapshots and file rows, and check the counts, the text and
 * image previews, the filters, and that a file is copied back to the source.
 */
using Bunit;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Pages.Workspaces;

namespace QuasaVo.Tests.Dashboard;

[Collection(nameof(DataDirectory))]
public class HistoryRestoreTests
{
    /// <summary>An incremental workspace backed up twice, notes.txt changed in between; files last written an hour ago.</summary>
    private static async Task<(Workspace Ws, string[] Snapshots)> TwoRunsAsync(DashboardContext ctx)
    {
        // Incremental mode is what makes the engine write one dated folder per run under
        // _snapshots.
        var ws = new Workspace { Name = "Docs", BackupMethod = BackupMethod.Incremental,
            SourceFolders = [TestEnvironment.NewFolder()], NasDestinationPath = TestEnvironment.NewFolder() };
        await ctx.Get<IWorkspaceRepository>().AddAsync(ws);
        Write(ws, "notes.txt", "v1");
        Write(ws, "red.png", "png");
        await ctx.Get<IBackupEngine>().RunAsync(ws);
        // Without this wait both runs could start in the same second and compete for one snapshot
        // folder name.
        await Task.Delay(1100);   // snapshot folders are named to the second
        Write(ws, "notes.txt", "v2 longer");
        await ctx.Get<IBackupEngine>().RunAsync(ws);
        // The name order matches the run order, so index 0 is the first run, which holds v1 of
        // notes.txt and red.png.
        return (ws, Directory.GetDirectories(Path.Combine(ws.NasDestinationPath, "_snapshots")).Order().ToArray());
    }

    private static void Write(Workspace ws, string name, string text)
    {
        var path = Path.Combine(ws.SourceFolders[0], name);
        File.WriteAllText(path, text);
        // Every write moves the file's timestamp one hour into the past, shifted from the clock
        // time of that write.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1));
    }

    /// <summary>
    /// Last picks the final matching row in document order, which is the row in the file detail
    /// table when an earlier table also mentions the text.
    /// </summary>
    private static Task ClickRow<T>(IRenderedComponent<T> page, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        page.FindAll("tr").Last(r => r.TextContent.Contains(text)).ClickAsync(new());

    [Fact]
    public async Task History_shows_runs_with_file_details_filters_and_previews()
    {
        using var ctx = new DashboardContext();
        var (ws, snapshots) = await TwoRunsAsync(ctx);
        var page = ctx.Render<History>(p => p.Add(h => h.Id, ws.Id));
        page.WaitForAssertion(() => Assert.Contains("Showing the last 2 runs.", page.Markup));

        var runs = page.FindAll("tbody > tr").Where(r => r.TextContent.Contains("Succeeded")).ToList();
        // Runs are listed newest first. The second run copied only the changed notes.txt and
        // skipped red.png, giving (1, 1). The first run copied both files and skipped none, giving
        // (2, 0).
        Assert.Equal([("1", "1"), ("2", "0")], runs.Select(r => (r.Children[4].TextContent, r.Children[5].TextContent)));
        runs[1].Click();                                     // the first run
        await ClickRow(page, "notes.txt");
        Assert.Equal("v1", page.Find("pre").TextContent);
        await ClickRow(page, "red.png");
        // Images are previewed through the file-preview endpoint, with the full path of the file
        // inside the first snapshot URL-escaped as the query value.
        Assert.Equal("/api/file-preview?path=" + Uri.EscapeDataString(Path.Combine(snapshots[0], "red.png")),
            page.Find("img").GetAttribute("src"));

        page.FindAll("tbody > tr").First(r => r.TextContent.Contains("Succeeded")).Click();   // the second run
        // In the second run red.png was unchanged, so the Skipped filter leaves it alone.
        page.Find("select").Change("Skipped");
        Assert.Equal(["red.png"], page.FindAll("td.font-monospace").Select(td => td.TextContent.Trim()));
        page.Find("select").Change("All");
        // The search is case-insensitive: "NOTES" still finds notes.txt.
        page.Find("input[type=search]").Input("NOTES");
        Assert.Equal(["notes.txt"], page.FindAll("td.font-monospace").Select(td => td.TextContent.Trim()));
    }

    [Fact]
    public async Task History_on_the_Free_tier_shows_the_last_30_runs_and_an_upgrade_prompt()
    {
        using var ctx = new DashboardContext();
        var ws = new Workspace { Name = "Docs", SourceFolders = [TestEnvironment.NewFolder()], NasDestinationPath = TestEnvironment.NewFolder() };
        await ctx.Get<IWorkspaceRepository>().AddAsync(ws);
        // Adds 31 successful runs an hour apart, one more than the Free tier shows.
        for (var i = 0; i < 31; i++)
            await ctx.Get<IBackupRunRepository>().AddAsync(new BackupRun { WorkspaceId = ws.Id, WorkspaceName = ws.Name,
                Status = BackupRunStatus.Succeeded, StartedAt = DateTimeOffset.UtcNow.AddHours(-i) });

        var page = ctx.Render<History>(p => p.Add(h => h.Id, ws.Id));

        page.WaitForAssertion(() => Assert.Contains("See your full backup history", page.Markup));
        // The oldest of the 31 runs is left out of the table.
        Assert.Equal(30, page.FindAll("tbody > tr").Count);
    }

    [Fact]
    public async Task History_names_the_drive_of_a_copy_that_failed_as_not_ready()
    {
        using var ctx = new DashboardContext();
        var ws = new Workspace { Name = "Docs", SourceFolders = [TestEnvironment.NewFolder()], NasDestinationPath = TestEnvironment.NewFolder() };
        await ctx.Get<IWorkspaceRepository>().AddAsync(ws);
        await ctx.Get<IBackupRunRepository>().AddAsync(new BackupRun { WorkspaceId = ws.Id, WorkspaceName = ws.Name,
            Status = BackupRunStatus.Failed, StartedAt = DateTimeOffset.UtcNow, ErrorMessage = @"Copy failed: E:\Photos\a.jpg - The device is not ready." });

        var page = ctx.Render<History>(p => p.Add(h => h.Id, ws.Id));

        page.WaitForAssertion(() => Assert.Contains(@"Drive E:\ isn't ready.", page.Markup));
    }

    [Fact]
    public async Task Restore_lists_snapshots_previews_a_file_and_copies_it_back_to_the_source()
    {
        using var ctx = new DashboardContext();
        var (ws, snapshots) = await TwoRunsAsync(ctx);
        var page = ctx.Render<Restore>(p => p.Add(r => r.Id, ws.Id));
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".list-group button").Count));

        // Snapshots are listed newest first, so the last button opens the first run's snapshot.
        await page.FindAll(".list-group button").Last().ClickAsync(new());   // newest first: the first run's snapshot
        await ClickRow(page, "red.png");
        Assert.Equal("/api/file-preview?path=" + Uri.EscapeDataString(Path.Combine(snapshots[0], "red.png")),
            page.Find("img").GetAttribute("src"));
        await ClickRow(page, "notes.txt");
        Assert.Equal("v1", page.Find("pre").TextContent);
        // The button inside the notes.txt row asks to restore that file; the modal's primary
        // button confirms it.
        await page.FindAll("tr").Last(r => r.TextContent.Contains("notes.txt")).QuerySelector("button")!.ClickAsync(new());
        await page.Find(".modal-footer .btn-primary").ClickAsync(new());

        Assert.Contains("Restored: notes.txt", page.Markup);
        // The source held "v2 longer" after the second run; restoring from the first snapshot puts
        // "v1" back.
        Assert.Equal("v1", File.ReadAllText(Path.Combine(ws.SourceFolders[0], "notes.txt")));
    }
}
