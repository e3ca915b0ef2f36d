/*
 * Drives the workspace Edit page through bUnit against the host's real services, then checks what
 * the workspace repository holds. SeedAsync stores a workspace with two new source folders and a
 * new destination. RenderEdit opens that workspace and waits until its name shows, and each test
 * then changes inputs and submits the form. Elements are found by placeholder, visible text or
 * position, so a changed label, option text or field order breaks these lookups. The DataDirectory
 * collection runs the tests one at a time, because each DashboardContext empties the shared data
 * folder.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Pages.Workspaces;

namespace QuasaVo.Tests.Dashboard;

[Collection(nameof(DataDirectory))]
public class EditTests
{
    /// <summary>
    /// Compares the whole trimmed text, so a longer label that merely contains it is not picked;
    /// First throws when no button matches.
    /// </summary>
    private static IElement Button(IRenderedComponent<Edit> page, string text) =>
        page.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>
    /// Picks a select by the text of any of its options; nth counts only among the selects that
    /// contain that text.
    /// </summary>
    private static IElement Select(IRenderedComponent<Edit> page, string option, int nth = 0) =>
        page.FindAll("select").Where(s => s.TextContent.Contains(option)).ElementAt(nth);

    private static async Task<Workspace> SeedAsync(DashboardContext ctx, string name, Action<Workspace>? change = null)
    {
        var ws = new Workspace { Name = name, SourceFolders = [TestEnvironment.NewFolder(), TestEnvironment.NewFolder()],
            NasDestinationPath = TestEnvironment.NewFolder() };
        // The change runs before the add, so values it sets, such as the backup method, are stored
        // with the workspace.
        change?.Invoke(ws);
        await ctx.Get<IWorkspaceRepository>().AddAsync(ws);
        return ws;
    }

    private static IRenderedComponent<Edit> RenderEdit(DashboardContext ctx, Workspace ws)
    {
        var page = ctx.Render<Edit>(p => p.Add(e => e.Id, ws.Id));
        // The page loads the workspace asynchronously; waiting until the name input shows the
        // seeded name ensures later lookups see the loaded form and not an empty one.
        page.WaitForAssertion(() => Assert.Equal(ws.Name, page.Find("input[placeholder='e.g. Client photos']").GetAttribute("value")));
        return page;
    }

    [Fact]
    public async Task Create_saves_sources_destination_method_schedule_retention_and_rules()
    {
        using var ctx = new DashboardContext();
        string src1 = TestEnvironment.NewFolder(), src2 = TestEnvironment.NewFolder(), dest = TestEnvironment.NewFolder();
        // Without an Id the page starts a new workspace.
        var page = ctx.Render<Edit>();

        page.Find("input[placeholder='e.g. Client photos']").Change("Docs");
        page.FindAll(".card.h-100")[1].Click();                       // Version History (Incremental)
        Button(page, "+ Add folder").Click();
        Button(page, "+ Add folder").Click();
        // Indexes 0 and 1 take the two sources and index 2 the destination, matching the saved
        // sources and destination asserted below.
        page.FindAll("input.font-monospace")[0].Change(src1);
        page.FindAll("input.font-monospace")[1].Change(src2);
        page.FindAll("input.font-monospace")[2].Change(dest);
        page.Find("#triggerSchedule").Change(true);
        Select(page, "Hourly").Change("Weekly");
        // Weekday options carry numeric values; "3" is saved as DayOfWeek 3.
        Select(page, "Monday").Change("3");
        // The time value splits into hour 21 and minute 30 on the schedule.
        page.Find("input[type=time]").Change("21:30:00");
        // The min='0' attribute singles out the max-versions field, which is saved as
        // RetentionPolicy.MaxVersions 5.
        page.Find("input[type=number][min='0']").Change("5");
        Button(page, "Add inclusion rule").Click();
        Button(page, "Add exclusion rule").Click();
        // With the inclusion rule added first, the first select offering "Folder name" belongs to
        // the inclusion rule and the second to the exclusion rule.
        Select(page, "Folder name", 0).Change("FileExtension");
        Select(page, "Folder name", 1).Change("FolderName");
        // Each value input is found by a placeholder prefix that follows its rule's chosen type:
        // ".tmp" for the extension rule, "node_modules" for the folder-name rule.
        page.Find("input[placeholder^='.tmp']").Change(".txt");
        page.Find("input[placeholder^='node_modules']").Change("cache");
        await page.Find("form").SubmitAsync();

        // A successful save navigates to the workspace list.
        Assert.EndsWith("/workspaces", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        var ws = Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
        Assert.Equal(("Docs", BackupMethod.Incremental, dest), (ws.Name, ws.BackupMethod, ws.NasDestinationPath));
        Assert.Equal([src1, src2], ws.SourceFolders);
        Assert.Equal((ScheduleFrequency.Weekly, 3, 21, 30), (ws.Schedule.Frequency, ws.Schedule.DayOfWeek, ws.Schedule.TimeOfDayHour, ws.Schedule.TimeOfDayMinute));
        Assert.Equal(5, ws.RetentionPolicy.MaxVersions);
        // Inclusion rules are stored with the ExclusionRuleType enum as well.
        Assert.Equal((ExclusionRuleType.FileExtension, ".txt"), (ws.InclusionRules.Single().Type, ws.InclusionRules.Single().Value));
        Assert.Equal((ExclusionRuleType.FolderName, "cache"), (ws.ExclusionRules.Single().Type, ws.ExclusionRules.Single().Value));
    }

    [Fact]
    public async Task Edit_saves_the_changed_fields_of_a_workspace()
    {
        using var ctx = new DashboardContext();
        var seeded = await SeedAsync(ctx, "Docs", w => w.BackupMethod = BackupMethod.Incremental);
        var page = RenderEdit(ctx, seeded);

        page.Find("input[placeholder='e.g. Client photos']").Change("Docs edited");
        // Removing the entry in the second input group leaves only the first source folder, as the
        // last assertion checks.
        page.FindAll(".input-group")[1].QuerySelector("button.btn-outline-danger")!.Click();
        // The min='5' attribute singles out the debounce field, which is saved as DebounceSeconds
        // 45.
        page.Find("input[type=number][min='5']").Change("45");
        // The no-age-limit toggle saves RetentionPolicy.MaxAgeDays as null.
        page.Find("#noAgeLimitToggle").Change(true);
        page.Find("#vssToggle").Change(true);
        await page.Find("form").SubmitAsync();

        var ws = Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
        Assert.Equal(("Docs edited", 45, true, (int?)null), (ws.Name, ws.DebounceSeconds, ws.UseVss, ws.RetentionPolicy.MaxAgeDays));
        Assert.Equal([seeded.SourceFolders[0]], ws.SourceFolders);
    }

    [Fact]
    public async Task Free_tier_allows_one_workspace_and_hides_paid_rules_and_presets()
    {
        using var ctx = new DashboardContext();
        var seeded = await SeedAsync(ctx, "Docs");
        var nav = ctx.Services.GetRequiredService<NavigationManager>();

        // With one workspace already stored, the Free tier sends a new-workspace page straight
        // back to the list.
        var fresh = ctx.Render<Edit>();
        fresh.WaitForAssertion(() => Assert.EndsWith("/workspaces", nav.Uri));

        // SourceId opens a copy of the seeded workspace, with "Copy of" in front of its name.
        var copy = ctx.Render<Edit>(p => p.Add(e => e.SourceId, seeded.Id));
        copy.WaitForAssertion(() => Assert.Contains("Copy of Docs", copy.Markup));
        Button(copy, "Add exclusion rule").Click();
        // The rule editor offers no glob-pattern type and no quick presets here.
        Assert.DoesNotContain(ExclusionRuleType.GlobPattern.ToString(), copy.Markup);
        Assert.DoesNotContain("Quick presets", copy.Markup);
        await copy.Find("form").SubmitAsync();

        // Submitting the copy shows the limit message and stores nothing, so only the seeded
        // workspace remains.
        Assert.Contains("Back up as many folders as you need", copy.Markup);
        Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
    }

    [Fact]
    public async Task A_name_another_workspace_has_is_refused()
    {
        using var ctx = new DashboardContext();
        await SeedAsync(ctx, "Docs");
        var other = await SeedAsync(ctx, "Other");   // two workspaces, as a downgraded Free user has
        var page = RenderEdit(ctx, other);

        // Names are compared without regard to case, so "DOCS" clashes with "Docs".
        page.Find("input[placeholder='e.g. Client photos']").Change("DOCS");
        await page.Find("form").SubmitAsync();

        Assert.Contains("A backup named \"DOCS\" already exists", page.Markup);
        // The refused save leaves both stored names unchanged.
        Assert.Equal(["Docs", "Other"], (await ctx.Get<IWorkspaceRepository>().GetAllAsync()).Select(w => w.Name));
    }

    [Theory]
    [InlineData("Keep content at destination")]
    [InlineData("Move content elsewhere")]
    [InlineData("Delete content at destination")]
    public async Task A_non_empty_destination_is_kept_moved_or_emptied_before_saving(string choice)
    {
        using var ctx = new DashboardContext();
        var seeded = await SeedAsync(ctx, "Docs");
        string full = TestEnvironment.NewFolder(), elsewhere = Path.Combine(TestEnvironment.NewFolder(), "old");
        // A file in the new destination makes it non-empty, so submitting opens the prompt and
        // does not save yet.
        File.WriteAllText(Path.Combine(full, "old.txt"), "old");
        var page = RenderEdit(ctx, seeded);

        // The last monospace input is the destination.
        page.FindAll("input.font-monospace").Last().Change(full);
        await page.Find("form").SubmitAsync();
        Assert.Contains("This backup destination already has files in it.", page.Markup);
        Button(page, choice).Click();
        if (choice.StartsWith("Move"))
        {
            page.Find("input[placeholder*='OldFiles']").Input(elsewhere);
            Button(page, "Move and save").Click();
        }
        else if (choice.StartsWith("Delete"))
            Button(page, "Yes, delete permanently").Click();

        // The clicks return before the save (and the move or delete) finish on the thread pool: the address is polled.
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // Polls up to 100 times at 100 ms, about 10 seconds, before the assertion below fails.
        for (var i = 0; i < 100 && !nav.Uri.EndsWith("/workspaces"); i++) await Task.Delay(100);
        Assert.EndsWith("/workspaces", nav.Uri);
        var ws = Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
        // Only Keep marks the workspace to preserve extra files at the destination; the old file
        // stays only with Keep and reaches the other folder only with Move.
        Assert.Equal((full, choice.StartsWith("Keep")), (ws.NasDestinationPath, ws.MirrorPreserveExtraAtDest));
        Assert.Equal(choice.StartsWith("Keep"), File.Exists(Path.Combine(full, "old.txt")));
        Assert.Equal(choice.StartsWith("Move"), File.Exists(Path.Combine(elsewhere, "old.txt")));
    }

    [Fact]
    public async Task Keep_content_shows_the_save_stopping_on_a_source_folder_gone_meanwhile()
    {
        using var ctx = new DashboardContext();
        var seeded = await SeedAsync(ctx, "Docs");
        var full = TestEnvironment.NewFolder();
        File.WriteAllText(Path.Combine(full, "old.txt"), "old");
        var page = RenderEdit(ctx, seeded);

        page.FindAll("input.font-monospace").Last().Change(full);
        await page.Find("form").SubmitAsync();
        Directory.Delete(seeded.SourceFolders[0]);   // as when its drive is unplugged while the prompt is open
        // ClickAsync awaits the handler, so the save's source-folder check runs after the folder
        // has been deleted.
        await Button(page, "Keep content at destination").ClickAsync(new());

        // The save stops with the missing-source message and leaves no spinner behind.
        page.WaitForAssertion(() => Assert.Contains("Source folder doesn't exist.", page.Markup));
        Assert.Empty(page.FindAll(".spinner-border"));
    }

    [Fact]
    public async Task Content_moved_to_another_volume_arrives_with_its_folders()
    {
        using var ctx = new DashboardContext();
        var seeded = await SeedAsync(ctx, "Docs");
        var full = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(full, "sub", "empty"));
        File.WriteAllText(Path.Combine(full, "sub", "old.txt"), "old");
        // A directory cannot simply be renamed onto another volume, so this checks that files and
        // an empty subfolder both arrive and that the old destination ends up empty.
        var elsewhere = Path.Combine("/dev/shm", "quasavo-" + Guid.NewGuid().ToString("N"));   // tmpfs, not the temp folder's volume
        var page = RenderEdit(ctx, seeded);

        page.FindAll("input.font-monospace").Last().Change(full);
        await page.Find("form").SubmitAsync();
        Button(page, "Move content elsewhere").Click();
        page.Find("input[placeholder*='OldFiles']").Input(elsewhere);
        await Button(page, "Move and save").ClickAsync(new());

        Assert.EndsWith("/workspaces", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Equal("old", File.ReadAllText(Path.Combine(elsewhere, "sub", "old.txt")));
        Assert.True(Directory.Exists(Path.Combine(elsewhere, "sub", "empty")));
        Assert.Empty(Directory.GetFileSystemEntries(full));
        // The moved tree is deleted by the test itself.
        Directory.Delete(elsewhere, recursive: true);
    }
}
