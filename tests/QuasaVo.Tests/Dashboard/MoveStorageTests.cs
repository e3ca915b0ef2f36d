using Bunit;
using Microsoft.Extensions.DependencyInjection;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Pages.Workspaces;

namespace QuasaVo.Tests.Dashboard;

[Collection(nameof(DataDirectory))]
public class MoveStorageTests
{
    [Fact]
    public async Task Move_storage_moves_every_backed_up_file_and_points_the_workspace_at_the_new_folder()
    {
        using var ctx = new DashboardContext();
        var ws = new Workspace { Name = "Docs", SourceFolders = [TestEnvironment.NewFolder()], NasDestinationPath = TestEnvironment.NewFolder() };
        // Added through the repository the page gets, which keeps tracking it, as after an earlier page's save.
        await ctx.Services.GetRequiredService<IWorkspaceRepository>().AddAsync(ws);
        string[] files = ["a.txt", Path.Combine("_snapshots", "20260101_000000", "sub", "b.txt")];
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(ws.NasDestinationPath, file))!);
            File.WriteAllText(Path.Combine(ws.NasDestinationPath, file), file);
        }
        var newFolder = Path.Combine(TestEnvironment.NewFolder(), "moved");
        var page = ctx.Render<MoveStorage>(p => p.Add(m => m.Id, ws.Id));
        page.WaitForAssertion(() => page.Find("input[placeholder*='NewFolder']"));

        page.Find("input[placeholder*='NewFolder']").Change(newFolder);
        await page.Find("button.btn-primary").ClickAsync(new());

        Assert.Contains("All backed-up files were moved.", page.Markup);
        Assert.All(files, f => Assert.Equal(f, File.ReadAllText(Path.Combine(newFolder, f))));
        Assert.False(Directory.Exists(ws.NasDestinationPath));
        Assert.Equal(newFolder, (await ctx.Get<IWorkspaceRepository>().GetAllAsync()).Single().NasDestinationPath);
    }
}
