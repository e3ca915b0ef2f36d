/*
 * Runs the built tray executable in its helper modes, directly on Windows and through mono
 * elsewhere, and drives the host-side folder picker. RunTray passes the mode flag and a request
 * file path and returns the exit code. WriteRequest puts the JSON request in a fresh folder. The
 * picker test needs an X display and xdotool, which it uses to press a key in the dialog, found by
 * its unique title.
 */
using System.ComponentModel;
using System.Diagnostics;
using QuasaVo.Dashboard.Infrastructure;

namespace QuasaVo.Tests.Tray;

/// <summary>The built net48 tray's helper modes, run under mono off Windows.</summary>
public class TrayModeTests
{
    // The host's build leaves the tray beside its executable, and so in this assembly's folder too.
    private static readonly string TrayExe = TrayHelper.TrayPath;

    private static int RunTray(params string[] args)
    {
        // On Windows the executable starts directly, and elsewhere mono runs it. ArgumentList
        // keeps each argument whole without shell quoting.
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
            // Process.Start throws Win32Exception when the program cannot be found; here that
            // becomes a message naming the missing runtime.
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

        // The path is sent with spaces around it, and the tray writes it back trimmed and exits
        // with 0.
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
        // For a null request, the path points to a file that is never created.
        var file = request is null ? Path.Combine(TestEnvironment.NewFolder(), "missing.json") : WriteRequest(request);

        // Exit code 2 covers a missing file, unparseable JSON and a blank ResultFile alike.
        Assert.Equal(2, RunTray(mode, "--request", file));
    }

    [Fact]
    public async Task Host_picker_returns_the_chosen_folder_and_null_on_cancel()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")), "The dialog needs an X display: run under Xvfb (see .ci/run).");
        var folder = TestEnvironment.NewFolder();
        var picker = new TrayFolderPicker();

        Assert.True(picker.IsAvailable);
        // Return accepts the initial folder, which comes back as the result, while Escape cancels
        // and gives null.
        Assert.Equal(folder, await PickPressingAsync(picker, folder, "Return"));
        Assert.Null(await PickPressingAsync(picker, folder, "Escape"));
    }

    /// <summary>Opens the picker and presses <paramref name="key"/> in its dialog, as a user would.</summary>
    private static async Task<string?> PickPressingAsync(TrayFolderPicker picker, string folder, string key)
    {
        // A unique title lets xdotool find this dialog and no other window.
        var title = "Pick " + Guid.NewGuid().ToString("N");
        var pick = picker.PickAsync(title, folder);
        // Sends the key every 200 ms for up to 150 rounds, about 30 seconds, because the dialog
        // may not exist yet on the first attempts. It stops as soon as the pick completes.
        for (var i = 0; i < 150 && !pick.IsCompleted; i++)
        {
            await Task.Delay(200);
            // xdotool finds windows whose name matches the title and sends them the key; its
            // standard error is redirected.
            using var xdotool = Process.Start(new ProcessStartInfo("xdotool", ["search", "--name", title, "key", key]) { RedirectStandardError = true })!;
            await xdotool.WaitForExitAsync();
        }
        return await pick;
    }
}
