/*
 * Tests the row actions on the workspace list page against one seeded workspace: run now, clone on
 * the Free plan, move to trash, restore, and remove permanently. OpenAsync seeds the workspace and
 * renders the page. For the trash cases it first deletes the workspace through the repository and
 * then clicks the page's muted button before pressing the button in the row's last cell. Each test
 * then presses one named action and checks the repository and the page markup.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Index = QuasaVo.Dashboard.Components.Pages.Workspaces.Index;

namespace QuasaVo.Tests.Dashboard;

/// <summary>
/// Shares the DataDirectory collection, so these tests never run alongside other classes in that
/// collection.
/// </summary>
[Collection(nameof(DataDirectory))]
public class WorkspaceListTests
{
    private static async Task<(IRenderedComponent<Index> Page, Workspace Ws)> OpenAsync(DashboardContext ctx, bool trashed = false)
    {
        var ws = await ctx.SeedAsync();
        // The workspace is deleted before rendering, so the page loads it already in the trash.
        if (trashed) await ctx.Get<IWorkspaceRepository>().DeleteAsync(ws.Id);
        var page = ctx.Render<Index>();
        if (trashed) await page.Tap(p => p.Find("button.text-muted"));
        // The action buttons that the tests look up by label are found only after this click on
        // the row's last cell.
        await page.Tap(p => p.Find("td.text-end button"));
        return (page, ws);
    }

    [Fact]
    public async Task Run_now_runs_the_backup_and_opens_the_dashboard()
    {
        using var ctx = new DashboardContext();
        var (page, ws) = await OpenAsync(ctx);

        await page.Tap(p => p.Button("Run now"));

        await Ui.Until(() => Ui.Files(ws).Contains("a.txt"));
        // Run now ends on the root URL, which is the dashboard.
        Assert.EndsWith("/", ctx.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task Clone_on_Free_shows_the_upgrade_prompt_and_creates_nothing()
    {
        using var ctx = new DashboardContext();
        var (page, _) = await OpenAsync(ctx);
        var uri = ctx.Services.GetRequiredService<NavigationManager>().Uri;

        await page.Tap(p => p.Button("Clone"));

        page.WaitForAssertion(() => Assert.Contains("Upgrade to Personal to clone workspaces", page.Markup));
        // An unchanged URI means Clone opened no form, and the single repository entry means
        // nothing was copied.
        Assert.Equal(uri, ctx.Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
    }

    [Fact]
    public async Task Delete_moves_the_workspace_to_the_trash()
    {
        using var ctx = new DashboardContext();
        var (page, ws) = await OpenAsync(ctx);

        await page.Tap(p => p.Button("Move to Trash"));
        // Moving to trash only happens once the modal's danger button confirms it.
        await page.Tap(p => p.Find(".modal .btn-danger"));

        Assert.Equal(ws.Id, Assert.Single(await ctx.Get<IWorkspaceRepository>().GetDeletedAsync()).Id);
        // The page's trash count is updated without a reload.
        Assert.Contains("Trash (1)", page.Markup);
    }

    [Fact]
    public async Task Restore_brings_a_trashed_workspace_back()
    {
        using var ctx = new DashboardContext();
        var (page, ws) = await OpenAsync(ctx, trashed: true);

        await page.Tap(p => p.Button("Restore"));

        Assert.Equal(ws.Id, Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync()).Id);
        Assert.Contains(ws.Name, page.Find("table").TextContent);
    }

    [Fact]
    public async Task Remove_permanently_deletes_a_trashed_workspace()
    {
        using var ctx = new DashboardContext();
        var (page, ws) = await OpenAsync(ctx, trashed: true);

        await page.Tap(p => p.Button("Remove permanently"));
        await page.Tap(p => p.Find(".modal .btn-danger"));

        // After permanent removal the workspace can no longer be found by id, not even among the
        // deleted ones.
        Assert.Null(await ctx.Get<IWorkspaceRepository>().GetByIdAsync(ws.Id));
        Assert.Empty(await ctx.Get<IWorkspaceRepository>().GetDeletedAsync());
    }
}
