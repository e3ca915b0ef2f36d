/*
 * Drives the dashboard's terms modal and onboarding wizard through bUnit, then checks what they
 * store: settings.json for accepted terms and a skipped tutorial, and the workspace and run
 * repositories for how the wizard ends. Open sets terms accepted on the in-memory settings before
 * rendering the wizard. Next clicks Next and waits for a given step heading. ToStep4 walks through
 * the name, source and destination steps using a fresh source folder that holds one file. The
 * later tests start from that last step and either run now, defer, or skip the tutorial.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using QuasaVo.Core;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Layout;
using QuasaVo.Dashboard.Components.Pages;

namespace QuasaVo.Tests.Dashboard;

/// <summary>
/// xUnit does not run tests in the same collection in parallel, so these tests can read and write
/// the one settings.json in the data directory without racing other classes in the DataDirectory
/// collection.
/// </summary>
[Collection(nameof(DataDirectory))]
public class TermsAndOnboardingTests
{
    [Fact]
    public async Task Accept_is_saved_and_the_modal_stays_closed_after_reload()
    {
        using var ctx = new DashboardContext();
        var modal = ctx.Render<TermsModal>();

        await modal.Tap(p => p.Find("button.terms-modal-accept"));

        Assert.Empty(modal.Markup.Trim());
        // This is a text match on the saved JSON, so it depends on both the property name and the
        // spacing after the colon.
        Assert.Contains("\"TermsAccepted\": true", File.ReadAllText(Path.Combine(QuasaVoPaths.DataDirectory, "settings.json")));
        // Rendering a new modal acts as the reload: it reads the saved acceptance and renders
        // nothing.
        Assert.Empty(ctx.Render<TermsModal>().Markup.Trim());
    }

    private static IRenderedComponent<Onboarding> Open(DashboardContext ctx)
    {
        // Only the current in-memory settings object is changed; nothing is saved to disk here.
        ctx.Get<IAppSettingsService>().Current.TermsAccepted = true;
        return ctx.Render<Onboarding>();
    }

    private static async Task Next(IRenderedComponent<Onboarding> page, string heading)
    {
        await page.Tap(p => p.Button("Next"));
        // WaitForAssertion retries until the heading matches. Tests also pass the current step's
        // heading to check that Next was refused and the wizard stayed put.
        page.WaitForAssertion(() => Assert.Equal(heading, page.Find("h2").TextContent));
    }

    /// <summary>Fills the three steps with a new source folder of one file; returns the destination.</summary>
    private static async Task<string> ToStep4(IRenderedComponent<Onboarding> page)
    {
        var root = TestEnvironment.NewFolder();
        var src = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
        File.WriteAllText(Path.Combine(src, "a.txt"), "a");
        // The name field is set through its input event, and the folder fields below through their
        // change event.
        page.Find("input").Input("Photos");
        await Next(page, "What do you want to back up?");
        page.Find("input").Change(src);
        await Next(page, "Where should the backup go?");
        // The destination folder is not created beforehand; the wizard receives a path that does
        // not exist yet.
        page.Find("input").Change(Path.Combine(root, "dest"));
        await Next(page, "Ready to back up");
        return Path.Combine(root, "dest");
    }

    [Fact]
    public async Task Empty_fields_and_a_destination_equal_to_the_source_are_refused()
    {
        using var ctx = new DashboardContext();
        var page = Open(ctx);
        var src = TestEnvironment.NewFolder();

        await Next(page, "Name your first backup");
        Assert.Equal("Please enter a name for this backup.", page.Find(".invalid-feedback").TextContent);
        page.Find("input").Input("Photos");
        await Next(page, "What do you want to back up?");
        // Clicking Next with no source folder chosen must leave the wizard on the source step.
        await Next(page, "What do you want to back up?");
        Assert.Equal("Please choose a folder to back up.", page.Find(".text-danger").TextContent);
        page.Find("input").Change(src);
        await Next(page, "Where should the backup go?");
        await Next(page, "Where should the backup go?");
        Assert.Equal("Please choose where the backup should go.", page.Find(".text-danger").TextContent);
        // Because the value differs from the source only by a trailing slash, it must still be
        // refused as the same folder.
        page.Find("input").Change(src + "/");
        await Next(page, "Where should the backup go?");
        Assert.Contains("cannot be the same folder", page.Find(".alert-danger").TextContent);
    }

    [Fact]
    public async Task Run_first_backup_creates_the_workspace_and_its_files_arrive()
    {
        using var ctx = new DashboardContext();
        var page = Open(ctx);
        var dest = await ToStep4(page);

        await page.Tap(p => p.Button("Run first backup"));
        // The first run has to finish before the final step appears, so the wait is longer than
        // the default.
        page.WaitForAssertion(() => Assert.Equal("You're all set!", page.Find("h2").TextContent), TimeSpan.FromSeconds(10));

        var ws = Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
        Assert.True(ws.IsEnabled);
        await Ui.Until(() => Ui.Files(ws).Contains("a.txt"));
        Assert.Equal(dest, ws.NasDestinationPath);
    }

    [Fact]
    public async Task Do_it_later_saves_the_workspace_switched_off_without_a_run()
    {
        using var ctx = new DashboardContext();
        var page = Open(ctx);
        await ToStep4(page);

        await page.Tap(p => p.Button("Do it later"));
        await page.Tap(p => p.Button("Start backing up →"));

        // Deferring navigates to the home page with the onskip=1 query.
        Assert.EndsWith("/?onskip=1", ctx.Services.GetRequiredService<NavigationManager>().Uri);
        var ws = Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
        Assert.False(ws.IsEnabled);
        // No run row exists, which shows that deferring saved the workspace without starting it.
        Assert.Empty(await ctx.Get<IBackupRunRepository>().GetRecentAsync());
    }

    [Fact]
    public async Task Skip_tutorial_saves_no_workspace_and_is_remembered()
    {
        using var ctx = new DashboardContext();
        var page = Open(ctx);

        await page.Tap(p => p.Button("Skip tutorial"));
        await page.Tap(p => p.Button("Start backing up →"));

        Assert.Empty(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
        // The flag is checked both in memory and in the file on disk.
        Assert.True(ctx.Get<IAppSettingsService>().Current.OnboardingSkipped);
        Assert.Contains("\"OnboardingSkipped\": true", File.ReadAllText(Path.Combine(QuasaVoPaths.DataDirectory, "settings.json")));
    }
}
