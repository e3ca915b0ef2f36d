/*
 * Tests the Move Storage page. One test moves a workspace's backup folder, including nested
 * snapshot files, to a new location and checks that the files arrive, the old folder is gone and
 * the workspace now points at the new path. The other gives a target that is the current folder or
 * a folder inside it, and checks that the page refuses it and leaves both the files and the stored
 * path as they were.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Pages.Workspaces;

namespace QuasaVo.Tests.Dashboard;

[Collection(nameof(DataDirectory))]
public class MoveStorageTests
{
    /// <summary>Also from a current folder written with a trailing separator, as a drive root is.</summary>
    [Theory]
    [InlineData("")]
    [InlineData("/")]
    public async Task Move_storage_moves_every_backed_up_file_and_points_the_workspace_at_the_new_folder(string trailing)
    {
        using var ctx = new DashboardContext();
        // The trailing separator, when present, checks that a current path ending in "/" is still
        // moved and removed correctly.
        var ws = new Workspace { Name = "Docs", SourceFolders = [TestEnvironment.NewFolder()], NasDestinationPath = TestEnvironment.NewFolder() + trailing };
        // Added through the repository the page gets, which keeps tracking it, as after an earlier page's save.
        await ctx.Services.GetRequiredService<IWorkspaceRepository>().AddAsync(ws);
        // One file at the top level and one nested inside a snapshot folder, so the move must
        // carry whole subtrees.
        string[] files = ["a.txt", Path.Combine("_snapshots", "20260101_000000", "sub", "b.txt")];
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(ws.NasDestinationPath, file))!);
            File.WriteAllText(Path.Combine(ws.NasDestinationPath, file), file);
        }
        var newFolder = Path.Combine(TestEnvironment.NewFolder(), "moved");
        var page = ctx.Render<MoveStorage>(p => p.Add(m => m.Id, ws.Id));
        // The input only appears once the page has loaded the workspace.
        page.WaitForAssertion(() => page.Find("input[placeholder*='NewFolder']"));

        page.Find("input[placeholder*='NewFolder']").Change(newFolder);
        await page.Find("button.btn-primary").ClickAsync(new());

        Assert.Contains("All backed-up files were moved.", page.Markup);
        // Each file was written with its own relative path as its content, so a match shows the
        // file ended up at the same relative place.
        Assert.All(files, f => Assert.Equal(f, File.ReadAllText(Path.Combine(newFolder, f))));
        Assert.False(Directory.Exists(ws.NasDestinationPath));
        // The repository now returns the workspace with the new folder as its destination.
        Assert.Equal(newFolder, (await ctx.Get<IWorkspaceRepository>().GetAllAsync()).Single().NasDestinationPath);
    }

    [Theory]
    [InlineData("sub")]
    [InlineData("")]
    public async Task A_new_folder_inside_the_current_one_is_refused_and_the_files_stay(string sub)
    {
        using var ctx = new DashboardContext();
        var ws = new Workspace { Name = "Docs", SourceFolders = [TestEnvironment.NewFolder()], NasDestinationPath = TestEnvironment.NewFolder() };
        await ctx.Get<IWorkspaceRepository>().AddAsync(ws);
        File.WriteAllText(Path.Combine(ws.NasDestinationPath, "a.txt"), "a");
        var page = ctx.Render<MoveStorage>(p => p.Add(m => m.Id, ws.Id));
        page.WaitForAssertion(() => page.Find("input[placeholder*='NewFolder']"));

        // With "sub" the target is a child of the current folder; with "" it is the current folder
        // plus a trailing "/", which must still count as the same folder.
        page.Find("input[placeholder*='NewFolder']").Change(ws.NasDestinationPath + "/" + sub);
        await page.Find("button.btn-primary").ClickAsync(new());

        Assert.Contains("The new folder cannot be the current one or a folder inside it.", page.Markup);
        Assert.Equal("a", File.ReadAllText(Path.Combine(ws.NasDestinationPath, "a.txt")));
        Assert.Equal(ws.NasDestinationPath, (await ctx.Get<IWorkspaceRepository>().GetAllAsync()).Single().NasDestinationPath);
    }
}
