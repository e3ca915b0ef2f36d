using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using QuasaVo.Core;
using QuasaVo.Core.Abstractions;
using QuasaVo.Dashboard.Components;
using QuasaVo.Dashboard.Infrastructure;
using QuasaVo.Dashboard.Services;
using QuasaVo.Engine;
using QuasaVo.Engine.Services;
using QuasaVo.Engine.Strategies;
using QuasaVo.Engine.Vss;
using QuasaVo.Engine.Watching;
using QuasaVo.Infrastructure;
using QuasaVo.Infrastructure.Data;
using QuasaVo.Infrastructure.Services;
using Serilog;

// The Windows service starts the host without arguments; the tray's Open Dashboard starts it
// with --run-host. Both run the same host.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args.Where(a => a != "--run-host").ToArray(),
    // A service starts in the system folder, so its content root is set to the program's folder.
    ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null,
});

builder.Host.UseWindowsService(o => o.ServiceName = "QuasaVo");
builder.Host.UseSerilog((_, config) => config
    .MinimumLevel.Information()
    // The Logs page shows QuasaVo's own lines; the framework's per-request lines would bury them.
    .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
    .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Information)
    .WriteTo.Console()
    .WriteTo.File(Path.Combine(QuasaVoPaths.LogsDirectory, "quasavo-.log"), rollingInterval: RollingInterval.Day,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}"));
// Serves wwwroot and the framework's scripts from a build that was not published, in any environment.
builder.WebHost.UseStaticWebAssets();

Directory.CreateDirectory(QuasaVoPaths.DataDirectory);
builder.Services.AddInfrastructure(Path.Combine(QuasaVoPaths.DataDirectory, "quasavo.db"));
builder.Services.AddSingleton<IAppSettingsService, AppSettingsService>();
builder.Services.AddSingleton<ILicenceService, LicenceService>();
builder.Services.AddHttpClient("LicencePoller");
builder.Services.AddHostedService<LicenceRenewalPoller>();

builder.Services.AddSingleton<IBackupEventBus, BackupEventBus>();
builder.Services.AddSingleton<IGlobalRunLimiter, GlobalRunLimiter>();
builder.Services.AddSingleton<IAppShutdownMonitor, AppShutdownMonitor>();
builder.Services.AddSingleton<IWorkspacePathNormalizer, WorkspacePathNormalizer>();
builder.Services.AddSingleton<IVssService, VssService>();
builder.Services.AddScoped<MirrorBackupStrategy>();
builder.Services.AddScoped<IncrementalBackupStrategy>();
builder.Services.AddScoped<IBackupEngine, BackupEngine>();
builder.Services.AddSingleton<FileWatcherManager>();
builder.Services.AddSingleton<IFileWatcherManager>(sp => sp.GetRequiredService<FileWatcherManager>());
builder.Services.AddSingleton<IBackupTrigger>(sp => sp.GetRequiredService<FileWatcherManager>());

builder.Services.AddSingleton<DowngradeService>();
builder.Services.AddSingleton<IFolderPicker, TrayFolderPicker>();
builder.Services.AddHostedService<SleepPreventionService>();
builder.Services.AddHostedService<EmailNotificationService>();
#if WINDOWS
builder.Services.AddHostedService<NotificationService>();
#endif
// Hosted services start in registration order and stop in reverse: the engine comes after the
// bus listeners above, so they hear the runs it interrupts and re-triggers.
builder.Services.AddHostedService<EngineHostedService>();

builder.Services.AddLocalization(o => o.ResourcesPath = "Resources");
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<QuasaVoDbContext>().Database.EnsureCreated();
}

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

// The tray's Exit QuasaVo posts here to stop the host, once the answer has been sent.
app.MapPost("/api/tray/shutdown", (HttpContext context, IHostApplicationLifetime lifetime) =>
{
    context.Response.OnCompleted(() => Task.Run(lifetime.StopApplication));
    return Results.Ok();
}).DisableAntiforgery();

// Image preview for the History and Restore pages: only the image types they preview are served.
string[] previewExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".svg"];
app.MapGet("/api/file-preview", (string path) =>
    previewExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && File.Exists(path)
        && new FileExtensionContentTypeProvider().TryGetContentType(path, out var contentType)
        ? Results.File(path, contentType)
        : Results.NotFound());

app.Run();

/// <summary>The host's entry point, named for the routing assembly lookup and for tests.</summary>
public partial class Program;
