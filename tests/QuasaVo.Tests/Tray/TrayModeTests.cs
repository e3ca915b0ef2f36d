using System.ComponentModel;
using System.Diagnostics;

namespace QuasaVo.Tests.Tray;

/// <summary>The built net48 tray's helper modes, run under mono off Windows.</summary>
public class TrayModeTests
{
    // bin/<Configuration>/net10.0 of this assembly; the tray builds to 005_Tray/src/bin/<Configuration>/net48.
    private static readonly string TrayExe = Path.Combine(RepoRoot(new DirectoryInfo(AppContext.BaseDirectory)),
        "005_Tray", "src", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48", "QuasaVo.Tray.exe");

    private static string RepoRoot(DirectoryInfo dir) => File.Exists(Path.Combine(dir.FullName, "QuasaVo.sln")) ? dir.FullName : RepoRoot(dir.Parent!);

    private static int RunTray(params string[] args)
    {
        var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(TrayExe) : new ProcessStartInfo("mono") { ArgumentList = { TrayExe } };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(start)!;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Win32Exception e)
        {
            throw new InvalidOperationException("mono is not on PATH: install Debian's mono-devel (see .ci/run) to run the tray.", e);
        }
    }

    private static string WriteRequest(string json)
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "request.json");
        File.WriteAllText(file, json);
        return file;
    }

    [Fact]
    public void Resolve_path_writes_the_trimmed_path()
    {
        var folder = TestEnvironment.NewFolder();
        var result = Path.Combine(folder, "result.txt");

        Assert.Equal(0, RunTray("--resolve-path", "--request", WriteRequest($$"""{"Path":"  {{folder}}  ","ResultFile":"{{result}}"}""")));
        Assert.Equal(folder, File.ReadAllText(result));
    }

    [Theory]
    [InlineData("--resolve-path", null)]
    [InlineData("--resolve-path", "not json")]
    [InlineData("--pick-folder", null)]
    [InlineData("--pick-folder", "not json")]
    [InlineData("--pick-folder", """{"Title":"t","InitialPath":"/","ResultFile":" "}""")]
    public void Bad_or_missing_request_exits_2(string mode, string? request)
    {
        var file = request is null ? Path.Combine(TestEnvironment.NewFolder(), "missing.json") : WriteRequest(request);

        Assert.Equal(2, RunTray(mode, "--request", file));
    }
}
