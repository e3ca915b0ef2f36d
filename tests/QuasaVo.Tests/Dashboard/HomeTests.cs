/*
 * Drives the Home page through running, pausing, resuming and stopping a backup, switching
 * workspaces on and off under a filter, cloning, deleting, and the Free tier limits. SeedAsync
 * stores a one-file mirror workspace and tells the backup trigger about it. RunHeld blocks the
 * engine inside a progress event until the test releases a ManualResetEventSlim, so the test can
 * press buttons while a run is in progress. The Ui helpers click through the component's
 * dispatcher and read the destination folder to see what was copied.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Pages;
using QuasaVo.Dashboard.Components.Pages.Workspaces;

namespace QuasaVo.Tests.Dashboard;

[Collection(nameof(DataDirectory))]
public class HomeTests
{
    /// <summary>Runs Run now while the engine is held before its first file until <paramref name="held"/> is set.</summary>
    private static async Task<IRenderedComponent<Home>> RunHeld(DashboardContext ctx, ManualResetEventSlim held)
    {
        var home = ctx.Render<Home>();
        // The handler runs on the thread that raises the event, so it stops the engine at the
        // start of copying, before any file is checked, for up to 10 seconds or until held is set.
        // After held is set, later events pass straight through.
        ctx.Get<IBackupEventBus>().ProgressUpdated += p => { if (p is { Phase: "Copying", FilesChecked: 0 }) held.Wait(10_000); };
        await home.Tap(p => p.Button("Run now"));
        // The Stop button appears only while a run is active, so finding it shows the run has
        // started and is being held.
        home.WaitForAssertion(() => home.Button("Stop"), TimeSpan.FromSeconds(10));
        return home;
    }

    /// <summary>A switched-off backup has no watcher: Run now runs it directly, as "Do it later" suggests.</summary>
    [Fact]
    public async Task Run_now_pause_and_resume_show_live_progress_then_the_last_and_recent_runs()
    {
        using var ctx = new DashboardContext();
        var ws = await ctx.SeedAsync(enabled: false);
        using var held = new ManualResetEventSlim();
        var home = await RunHeld(ctx, held);

        // Pause sits in the actions menu, which must be opened first.
        await home.Tap(p => p.Find("button[title=Actions]"));
        await home.Tap(p => p.Button("Pause"));
        // The engine is released only after Pause, so it must honour the pause before it copies
        // anything.
        held.Set();
        // Gives a run that ignored the pause enough time to copy a.txt, so an empty destination
        // means something.
        await Task.Delay(300);
        Assert.Empty(Ui.Files(ws));
        // The Paused label sits next to the progress bar, in its parent element.
        Assert.Contains("Paused", home.Find(".card .progress").ParentElement!.TextContent);

        await home.Tap(p => p.Find("button[title=Actions]"));
        await home.Tap(p => p.Button("Resume"));
        // A resumed run goes on to finish, and the card then shows the last successful run.
        home.WaitForAssertion(() => Assert.Contains("Last successful run", home.Find(".card").TextContent), TimeSpan.FromSeconds(10));
        Assert.Equal(["a.txt"], Ui.Files(ws));
        Assert.Contains("OK", home.Find("table").TextContent);
    }

    [Fact]
    public async Task Stop_ends_the_run_of_a_switched_off_backup_Cancelled()
    {
        using var ctx = new DashboardContext();
        var ws = await ctx.SeedAsync(enabled: false);
        using var held = new ManualResetEventSlim();
        var home = await RunHeld(ctx, held);

        // Stop is pressed while the engine is still held, so the run ends before copying and is
        // recorded as Cancelled.
        await home.Tap(p => p.Button("Stop"));
        held.Set();

        home.WaitForAssertion(() => Assert.Contains("Cancelled", home.Find(".card").TextContent), TimeSpan.FromSeconds(10));
        Assert.Empty(Ui.Files(ws));
    }

    [Fact]
    public async Task Disable_and_enable_follow_the_filter()
    {
        using var ctx = new DashboardContext();
        var ws = await ctx.SeedAsync();
        var home = ctx.Render<Home>();

        // Tapping the enabled badge switches the workspace off, and the change is saved to the
        // repository.
        await home.Tap(p => p.Find(".badge-ws-enabled"));
        home.WaitForAssertion(() => home.Find(".badge-ws-disabled"));
        Assert.False((await ctx.Get<IWorkspaceRepository>().GetByIdAsync(ws.Id))!.IsEnabled);
        // The Enabled filter now hides the only workspace.
        await home.Tap(p => p.Button("Enabled"));
        Assert.Contains("No backups match this filter.", home.Markup);
        await home.Tap(p => p.Button("Disabled"));
        Assert.Equal(ws.Name, home.Find(".card-title").TextContent);

        // Switching it back on while the Disabled filter is active makes it drop out of the list
        // again.
        await home.Tap(p => p.Find(".badge-ws-disabled"));
        home.WaitForAssertion(() => Assert.Contains("No backups match this filter.", home.Markup));
        Assert.True((await ctx.Get<IWorkspaceRepository>().GetByIdAsync(ws.Id))!.IsEnabled);
    }

    [Fact]
    public async Task Clone_on_Free_opens_the_copy_form_whose_save_shows_the_upgrade_prompt()
    {
        using var ctx = new DashboardContext();
        var ws = await ctx.SeedAsync();
        var home = ctx.Render<Home>();

        await home.Tap(p => p.Find("button[title=Actions]"));
        await home.Tap(p => p.Button("Clone"));
        // Clone only navigates. The form is then rendered directly with SourceId set to the id
        // from that route.
        Assert.EndsWith($"/workspaces/clone/{ws.Id}", ctx.Services.GetRequiredService<NavigationManager>().Uri);

        var form = ctx.Render<Edit>(p => p.Add(e => e.SourceId, ws.Id));
        form.Find("form").Submit();
        form.WaitForAssertion(() => Assert.Contains("Back up as many folders as you need", form.Markup));
        // Saving the copy on the Free tier shows the upgrade prompt and adds no second workspace.
        Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
    }

    [Fact]
    public async Task Delete_moves_the_workspace_to_the_trash()
    {
        using var ctx = new DashboardContext();
        var ws = await ctx.SeedAsync();
        var home = ctx.Render<Home>();

        await home.Tap(p => p.Find("button[title=Actions]"));
        await home.Tap(p => p.Button("Move to Trash"));
        // The move only happens after the danger button in the confirmation modal is pressed.
        await home.Tap(p => p.Find(".modal .btn-danger"));

        // The workspace goes to the deleted list rather than being removed, and Home then shows
        // its empty state.
        Assert.Equal(ws.Id, Assert.Single(await ctx.Get<IWorkspaceRepository>().GetDeletedAsync()).Id);
        Assert.Contains("No backups yet.", home.Markup);
    }

    [Fact]
    public async Task Free_tier_keeps_one_enabled_workspace_and_no_new_backup()
    {
        using var ctx = new DashboardContext();
        await ctx.SeedAsync();
        // The second workspace starts switched off, so the Free tier's one enabled workspace is
        // already taken.
        var second = await ctx.SeedAsync("Second", enabled: false);
        var home = ctx.Render<Home>();

        Assert.Empty(home.FindAll("a[href='/workspaces/new']"));
        // Trying to switch the second workspace on is refused with a licence message, and it stays
        // disabled.
        await home.Tap(p => p.FindAll(".card").Single(c => c.TextContent.Contains("Second")).QuerySelector(".badge-ws-disabled")!);

        Assert.Contains("requires a Personal licence", home.Markup);
        Assert.False((await ctx.Get<IWorkspaceRepository>().GetByIdAsync(second.Id))!.IsEnabled);
    }
}

/// <summary>Shared steps of the dashboard page tests.</summary>
internal static class Ui
{
    /// <summary>
    /// Matches the trimmed text exactly and throws if no button matches, so "Enabled" does not also
    /// match "Disabled".
    /// </summary>
    public static IElement Button<T>(this IRenderedComponent<T> page, string text) where T : IComponent
        => page.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>Finds and clicks on the page's dispatcher, so a re-render in between cannot take the handler away.</summary>
    public static Task Tap<T>(this IRenderedComponent<T> page, Func<IRenderedComponent<T>, IElement> find) where T : IComponent
        => page.InvokeAsync(() => find(page).ClickAsync(new()));

    /// <summary>Saves a mirror workspace of one file, as the program saves and watches it.</summary>
    public static async Task<Workspace> SeedAsync(this DashboardContext ctx, string name = "Photos", bool enabled = true)
    {
        var root = TestEnvironment.NewFolder();
        var src = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
        File.WriteAllText(Path.Combine(src, "a.txt"), "a");
        // The destination sits next to src but is not created, so Files returns an empty array
        // until a run copies something.
        var ws = new Workspace { Name = name, SourceFolders = [src], NasDestinationPath = Path.Combine(root, "dest"), IsEnabled = enabled, TriggerOnFileChanges = false };
        await ctx.Get<IWorkspaceRepository>().AddAsync(ws);
        await ctx.Get<IBackupTrigger>().NotifyWorkspaceChangedAsync(ws);
        return ws;
    }

    /// <summary>
    /// Returns bare file names from every subfolder; for a finished mirror run of the seed this is
    /// just a.txt.
    /// </summary>
    public static string[] Files(Workspace ws) => Directory.Exists(ws.NasDestinationPath)
        ? Directory.GetFiles(ws.NasDestinationPath, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray()!
        : [];

    public static async Task Until(Func<bool> condition)
    {
        // Checks the condition up to 200 times, 50 ms apart (about 10 seconds), then asserts it
        // one last time so a timeout fails with a clear message.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
