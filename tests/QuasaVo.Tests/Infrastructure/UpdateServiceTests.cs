/*
 * Runs the update service as the infrastructure registration builds it, against a loopback HTTP
 * server that serves bytes from an in-memory map keyed by path. Service stores the version
 * document at /version.json and points Update:VersionUrl at it, so each test controls what
 * CheckAsync sees. Extra paths, such as the installer, go into the same map. The tests cover a
 * newer version being offered and downloaded, the About page and layout banner reacting to a check
 * and to Dismiss, and equal or malformed documents offering nothing.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuasaVo.Core.Abstractions;
using QuasaVo.Dashboard.Components.Layout;
using QuasaVo.Dashboard.Components.Pages;
using QuasaVo.Infrastructure;
using QuasaVo.Infrastructure.Services;
using QuasaVo.Tests.Dashboard;
using QuasaVo.Tests.Engine;

namespace QuasaVo.Tests.Infrastructure;

/// <summary>The update check as AddInfrastructure builds it, reading version files from a loopback server.</summary>
[Collection(nameof(DataDirectory))]
public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// Answers each request with the bytes stored in _files under the request path; Dispose closes
    /// it.
    /// </summary>
    private readonly HttpListener _server = new();
    private readonly Dictionary<string, byte[]> _files = [];
    private readonly string _url;

    public UpdateServiceTests()
    {
        // Binding to port 0 lets the OS pick a free port. The port is released again and reused
        // for the HttpListener prefix.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        _server.Prefixes.Add(_url);
        _server.Start();
        // Handles requests one after another in the background, writing the stored bytes and
        // closing each response.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await _server.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(_files[context.Request.Url!.AbsolutePath]);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _server.Close();

    /// <summary>
    /// Builds a fresh provider on each call, so the update service sees this call's version
    /// document. MemorySettings is used unless the test passes a settings service.
    /// </summary>
    private IUpdateService Service(string versionJson, IAppSettingsService? settings = null)
    {
        _files["/version.json"] = Encoding.UTF8.GetBytes(versionJson);
        return new ServiceCollection().AddLogging().AddSingleton(settings ?? new MemorySettings())
            .AddSingleton<IConfiguration>(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Update:VersionUrl"] = _url + "version.json" }).Build())
            .AddInfrastructure(Path.Combine(TestEnvironment.NewFolder(), "quasavo.db"))
            .BuildServiceProvider().GetRequiredService<IUpdateService>();
    }

    [Fact]
    public async Task A_newer_version_is_offered_and_its_installer_downloads()
    {
        _files["/setup.exe"] = [1, 2, 3, 4];
        // 999.1.0 is picked to be newer than the running assembly, so an update is offered.
        var updates = Service($$"""{ "latest": "999.1.0", "url": "{{_url}}setup.exe", "releaseNotes": "{{_url}}notes.html" }""");

        await updates.CheckAsync();
        Assert.True(updates.UpdateAvailable);
        Assert.Equal(("999.1.0", _url + "notes.html"), (updates.LatestVersion, updates.ReleaseNotesUrl));

        var installer = await updates.DownloadInstallerAsync();
        // The installer's file name is built from the latest version.
        Assert.EndsWith("QuasaVo-999.1.0-Setup.exe", installer);
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(installer));
        File.Delete(installer);
    }

    [Fact]
    public void About_check_shows_a_newer_version_with_the_banner_and_Dismiss_hides_that_version()
    {
        using var ctx = new DashboardContext();
        // Giving the service the dashboard context's settings lets Dismiss write to the same
        // settings that the layout and the About page read.
        ctx.Services.AddSingleton(Service($$"""{ "latest": "999.1.0", "url": "{{_url}}setup.exe" }""", ctx.Get<IAppSettingsService>()));
        var about = ctx.Render<About>();
        // Renders a new layout on each call, so the banner reflects the update state at that
        // moment.
        IRenderedComponent<MainLayout> Layout() => ctx.Render<MainLayout>(p => p.Add(l => l.Body, (RenderFragment)(_ => { })));

        about.FindAll("button").Single(b => b.TextContent.Contains("Check for Updates")).Click();
        about.WaitForAssertion(() => Assert.Contains("999.1.0", about.Find(".about-update-card").TextContent));
        Assert.Contains("QuasaVo 999.1.0 is available.", Layout().Find(".update-banner").TextContent);

        // Dismiss saves the settings file from the renderer's context (it deadlocked there once).
        Assert.True(Task.Run(() => about.FindAll(".about-update-card button").Single(b => b.TextContent.Contains("Dismiss")).Click())
            .Wait(TimeSpan.FromSeconds(10)));
        // After Dismiss, the dismissed version is no longer offered, so the About page reports the
        // running version as the latest.
        about.WaitForAssertion(() => Assert.Contains("You are running the latest version.", about.Markup));
        Assert.Empty(Layout().FindAll(".update-banner"));
        // A new settings service reads the file, which proves the dismissed version was saved to
        // disk.
        Assert.Equal("999.1.0", new AppSettingsService().Current.DismissedUpdateVersion);
    }

    [Theory]
    [InlineData("equal")]
    [InlineData("{ \"latest\": ")]
    public async Task An_equal_or_malformed_version_file_offers_no_update(string versionJson)
    {
        // The entry assembly's version is the running version, so offering the same version as
        // latest must not count as an update.
        var current = Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
        var updates = Service(versionJson == "equal" ? $$"""{ "latest": "{{current}}", "url": "{{_url}}setup.exe" }""" : versionJson);

        await updates.CheckAsync();

        Assert.False(updates.UpdateAvailable);
        // An equal version is still recorded as LatestVersion, while an unparseable document
        // leaves it null.
        Assert.Equal(versionJson == "equal" ? current : null, updates.LatestVersion);
    }
}
