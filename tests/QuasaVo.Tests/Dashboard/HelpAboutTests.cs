/*
 * Checks three things on the Help and About pages and in the upgrade prompt: what the page shows,
 * what it sends to the browser through JS interop, and what it leaves on disk or hands to the
 * desktop. Each test builds its own DashboardContext and disposes it at the end. The upgrade test
 * makes xdg-open route the pricing link to a small shell script that writes its argument to a
 * file. The test then reads that file to see which URL was opened.
 */
using Bunit;
using QuasaVo.Core;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Pages;
using QuasaVo.Dashboard.Components.Shared;

namespace QuasaVo.Tests.Dashboard;

/// <summary>
/// Joining the DataDirectory collection keeps these tests from running in parallel with the other
/// classes that share the same data folder, licence file and environment.
/// </summary>
[Collection(nameof(DataDirectory))]
public class HelpAboutTests
{
    [Fact]
    public void Help_copies_the_diagnostics_to_the_clipboard()
    {
        using var ctx = new DashboardContext();
        var page = ctx.Render<Help>();

        page.Find("#diagnostics button").Click();

        // The button text changes only after the clipboard call finishes, so the assertion is
        // retried until the re-render shows it.
        page.WaitForAssertion(() => Assert.Equal("✓ Copied!", page.Find("#diagnostics button").TextContent));
        // VerifyInvoke fails the test if writeText was never called; its first argument is the
        // whole diagnostics text.
        var text = (string)ctx.JSInterop.VerifyInvoke("navigator.clipboard.writeText").Arguments[0]!;
        Assert.StartsWith("=== QuasaVo Diagnostics ===", text);
        Assert.Contains("Workspaces : 0 total, 0 enabled", text);
    }

    [Fact]
    public void About_shows_the_version()
    {
        using var ctx = new DashboardContext();
        var page = ctx.Render<About>();

        Assert.Matches(@"^v\d+\.\d+\.\d+$", page.Find(".about-version-badge").TextContent);
    }

    [Fact]
    public void About_refuses_a_wrong_licence_key_with_its_message()
    {
        using var ctx = new DashboardContext();
        var page = ctx.Render<About>();

        // The key has the expected grouped shape but is not a valid key, so the refusal comes from
        // validation and not from a format check.
        page.Find("input.font-monospace").Input("EVKP-AAAA-BBBB-CCCC-DDDD-EEEE");
        page.FindAll("button").First(b => b.TextContent.Trim() == "Activate").Click();

        page.WaitForAssertion(() => Assert.Equal("Invalid key - check for typos or copy it directly from your email.", page.Find("p.text-danger").TextContent));
        Assert.Equal(LicenceTier.Free, ctx.Get<ILicenceService>().CurrentTier);
        // A refused key must not leave a licence file behind, or a later start could read it.
        Assert.False(File.Exists(QuasaVoPaths.LicenceFilePath));
    }

    [Fact]
    public void Upgrade_button_opens_the_pricing_page_through_xdg_open()
    {
        using var ctx = new DashboardContext();
        var dir = TestEnvironment.NewFolder();
        var opened = Path.Combine(dir, "opened.txt");
        var browser = Path.Combine(dir, "browser.sh");
        // The script writes its first argument to opened.txt, so the URL that reaches the browser
        // can be read back from a file.
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" > {opened}\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // xdg-open's default browser: this desktop entry when there is a display, $BROWSER when there is none.
        Directory.CreateDirectory(Path.Combine(dir, "applications"));
        // The %u placeholder passes the URL to the script as its first argument.
        File.WriteAllText(Path.Combine(dir, "applications", "test-browser.desktop"), $"[Desktop Entry]\nType=Application\nName=Test\nExec={browser} %u\n");
        File.WriteAllText(Path.Combine(TestEnvironment.Root, "mimeapps.list"), "[Default Applications]\nx-scheme-handler/https=test-browser.desktop\n");
        // These variables apply to the whole test process, which is one reason the tests run in
        // the shared collection.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("BROWSER", browser);
        var prompt = ctx.Render<UpgradePrompt>(p => p.Add(x => x.RequiredTier, LicenceTier.Pro).Add(x => x.Benefit, "Email alerts"));

        prompt.Find("button").Click();

        // The browser is launched as a separate process, so the file is polled for up to 10
        // seconds; the length check waits until echo has written its line.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, 10_000));
        Assert.Equal("https://vendor.example/pricing", File.ReadAllText(opened).Trim());
    }
}
