/*
 * Runs the real host on an in-memory test server and checks three endpoints: a page request
 * returns the app shell, the file preview endpoint serves image files and answers 404 for anything
 * else, and a POST to the tray shutdown endpoint stops the application. The shutdown test builds
 * its own factory, so stopping that host leaves the shared one running for the other tests.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace QuasaVo.Tests.Host;

/// <summary>The host as Program.cs builds it, with its own registrations, on a test server.</summary>
[Collection(nameof(QuasaVo.Tests.Dashboard.DataDirectory))]
public class HostTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Supplied by the class fixture, so every test in the class shares one host.
    /// </summary>
    private readonly WebApplicationFactory<Program> _host;

    public HostTests(WebApplicationFactory<Program> host) => _host = host;

    [Fact]
    public async Task Host_starts_and_serves_a_page()
    {
        var html = await _host.CreateClient().GetStringAsync("/counter");

        // The pages render over the interactive circuit; the first response is the app's shell.
        Assert.Contains("_framework/blazor.web", html);
        Assert.Contains("data-bs-theme=", html);
    }

    [Fact]
    public async Task File_preview_serves_images_only()
    {
        var folder = TestEnvironment.NewFolder();
        var image = Path.Combine(folder, "photo.png");
        var text = Path.Combine(folder, "notes.txt");
        await File.WriteAllBytesAsync(image, [0x89, 0x50, 0x4E, 0x47]);
        await File.WriteAllTextAsync(text, "secret");
        var client = _host.CreateClient();

        var response = await client.GetAsync("/api/file-preview?path=" + Uri.EscapeDataString(image));
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], await response.Content.ReadAsByteArrayAsync());

        // A file that exists but is not an image is refused with 404, just like a missing file.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/file-preview?path=" + Uri.EscapeDataString(text))).StatusCode);
        // Appending .png to the existing image path gives a name with an image extension but no
        // file behind it, which must also yield 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/file-preview?path=" + Uri.EscapeDataString(image + ".png"))).StatusCode);
    }

    [Fact]
    public async Task Tray_shutdown_stops_the_host()
    {
        // This factory is disposed at the end of the test because the test stops its host, and the
        // fixture's host must stay up for the other tests.
        using var host = new WebApplicationFactory<Program>();
        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();

        var response = await host.CreateClient().PostAsync("/api/tray/shutdown", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Stopping is signalled only after the response arrives, so the test waits up to ten
        // seconds on the ApplicationStopping handle instead of checking it at once.
        Assert.True(lifetime.ApplicationStopping.WaitHandle.WaitOne(TimeSpan.FromSeconds(10)));
    }
}
