/*
 * Tests the Settings page. Saving and resetting must keep the hidden fields such as the dismissed
 * update version and the accepted terms. Theme changes go to setTheme at once, and the saved theme
 * reaches a fresh host's HTML. Export, import, the diagnostic report download and the Pro gate on
 * email settings are also checked. Downloads are checked through bUnit's recorded downloadTextFile
 * invocations, whose arguments are the file name, the MIME type and the content.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Mvc.Testing;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Dashboard.Components.Pages;
using QuasaVo.Infrastructure.Services;

namespace QuasaVo.Tests.Dashboard;

[Collection(nameof(DataDirectory))]
public class SettingsTests
{
    private static IRenderedComponent<Settings> Render(DashboardContext ctx) => ctx.Render<Settings>();

    private static void ClickButton(IRenderedComponent<Settings> page, string text) =>
        page.FindAll("button").First(b => b.TextContent.Contains(text)).Click();

    [Fact]
    public async Task Save_stores_the_settings_in_the_settings_file_and_keeps_the_hidden_state()
    {
        using var ctx = new DashboardContext();
        // The dismissed version is stored first and is not a form field, so the test can see
        // whether saving the form keeps it.
        await ctx.Get<IAppSettingsService>().SaveAsync(new AppSettings { DismissedUpdateVersion = "9.9.9" });
        var page = Render(ctx);

        page.Find("#numMaxRuns").Change("4");
        page.Find("form").Submit();

        page.WaitForAssertion(() => Assert.Contains("Saved", page.Markup));
        // A new AppSettingsService instance is created for each check, so the values are read from
        // the saved file rather than from the page's own service.
        Assert.Equal(4, new AppSettingsService().Current.MaxConcurrentRuns);
        Assert.Equal("9.9.9", new AppSettingsService().Current.DismissedUpdateVersion);
    }

    [Fact]
    public async Task Reset_restores_the_defaults_but_keeps_the_accepted_terms_and_hidden_state()
    {
        using var ctx = new DashboardContext();
        var settings = ctx.Get<IAppSettingsService>();
        await settings.SaveAsync(new AppSettings { MaxConcurrentRuns = 7, Theme = "dark", TermsAccepted = true, DismissedUpdateVersion = "9.9.9" });
        var page = Render(ctx);

        ClickButton(page, "Reset to defaults");

        // Reset brings MaxConcurrentRuns back to its default of 2, the stored 7 is gone, and the
        // theme falls back to "system".
        page.WaitForAssertion(() => Assert.Equal(2, settings.Current.MaxConcurrentRuns));
        Assert.True(settings.Current.TermsAccepted);
        Assert.Equal("9.9.9", settings.Current.DismissedUpdateVersion);
        Assert.Equal("system", ctx.JSInterop.VerifyInvoke("setTheme").Arguments[0]);
    }

    [Fact]
    public async Task Theme_shows_at_once_and_the_saved_one_is_rendered_on_the_next_page_load()
    {
        using (var ctx = new DashboardContext())
        {
            var page = Render(ctx);
            // Choosing the radio calls setTheme straight away, before the form is saved.
            page.Find("input[name=theme][value=dark]").Change(true);
            Assert.Equal("dark", ctx.JSInterop.VerifyInvoke("setTheme").Arguments[0]);
            page.Find("form").Submit();
            page.WaitForAssertion(() => Assert.Equal("dark", ctx.Get<IAppSettingsService>().Current.Theme));
        }

        // The first context is disposed first. A fresh host built from the real app then serves a
        // page whose HTML must carry the saved theme.
        using var host = new WebApplicationFactory<Program>();
        Assert.Contains("data-bs-theme=\"dark\"", await host.CreateClient().GetStringAsync("/counter"));
    }

    [Fact]
    public async Task Export_downloads_the_workspaces_as_json()
    {
        using var ctx = new DashboardContext();
        await ctx.Get<IWorkspaceRepository>().AddAsync(new Workspace { Name = "Photos", SourceFolders = ["/src"], NasDestinationPath = "/dst" });
        var page = Render(ctx);

        ClickButton(page, "Export");

        page.WaitForAssertion(() => Assert.Single(ctx.JSInterop.Invocations["downloadTextFile"]));
        var args = ctx.JSInterop.Invocations["downloadTextFile"][0].Arguments;
        Assert.Equal("application/json", args[1]);
        // The exported JSON has a top-level Workspaces array with the stored fields under their
        // property names.
        var json = JsonDocument.Parse((string)args[2]!).RootElement.GetProperty("Workspaces")[0];
        Assert.Equal("Photos", json.GetProperty("Name").GetString());
        Assert.Equal("/dst", json.GetProperty("NasDestinationPath").GetString());
    }

    [Fact]
    public async Task Import_on_the_Free_tier_stops_at_one_workspace()
    {
        using var ctx = new DashboardContext();
        var page = Render(ctx);
        // The file holds two workspaces, one more than the Free plan allows.
        const string file = """
            {"Workspaces":[{"Name":"Photos","NasDestinationPath":"/dst1","SourceFolders":["/src1"]},
                           {"Name":"Videos","NasDestinationPath":"/dst2","SourceFolders":["/src2"]}]}
            """;

        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(file, "backups.json"));

        page.WaitForAssertion(() => Assert.Contains("The Free plan allows one backup", page.Find(".alert").TextContent));
        var stored = Assert.Single(await ctx.Get<IWorkspaceRepository>().GetAllAsync());
        Assert.Equal("Photos", stored.Name);
        // Only the first workspace is imported, and it is stored switched off.
        Assert.False(stored.IsEnabled);
    }

    [Fact]
    public void Diagnostic_report_downloads_as_a_text_file()
    {
        using var ctx = new DashboardContext();
        var page = Render(ctx);

        ClickButton(page, "Download diagnostic report");

        page.WaitForAssertion(() => Assert.Single(ctx.JSInterop.Invocations["downloadTextFile"]));
        var args = ctx.JSInterop.Invocations["downloadTextFile"][0].Arguments;
        // The file name starts with a fixed prefix followed by a suffix that varies.
        Assert.StartsWith("quasavo-diagnostic-", (string)args[0]!);
        Assert.Equal("text/plain", args[1]);
        Assert.StartsWith("QuasaVo Diagnostic Report", (string)args[2]!);
    }

    [Fact]
    public void Email_settings_stay_behind_the_Pro_gate_on_the_Free_tier()
    {
        using var ctx = new DashboardContext();
        var page = Render(ctx);

        // On the Free tier the recipient field and the failure checkbox are not rendered at all;
        // an upgrade prompt takes their place.
        Assert.Empty(page.FindAll("#smtpTo"));
        Assert.Empty(page.FindAll("#chkEmailFailure"));
        Assert.Contains("Upgrade to Pro", page.Find(".upgrade-prompt button").TextContent);
    }
}
