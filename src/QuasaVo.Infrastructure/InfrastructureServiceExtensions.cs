/*
 * Registers the infrastructure layer for dependency injection: an EF Core context over a SQLite
 * file, scoped repositories and NAS client, and singleton update and email services. The caller
 * passes the database file path, and the returned collection allows chaining.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Infrastructure.Data;
using QuasaVo.Infrastructure.Email;
using QuasaVo.Infrastructure.NasClient;
using QuasaVo.Infrastructure.Repositories;
using QuasaVo.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace QuasaVo.Infrastructure;

public static class InfrastructureServiceExtensions
{
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        string dbPath)
    {
        // Both the context and its options are scoped, so each scope gets its own context over the
        // same file, and that scope's repositories share it.
        services.AddDbContext<QuasaVoDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"),
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

        services.AddScoped<IWorkspaceRepository, WorkspaceRepository>();
        services.AddScoped<IBackupRunRepository, BackupRunRepository>();
        services.AddScoped<IFileCacheRepository, FileCacheRepository>();
        services.AddScoped<INasClient, NasLocalClient>();

        services.AddHttpClient("UpdateCheck", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("QuasaVo/1");
        });

        // Built by a factory on first resolution, so the single HttpClient created here lives as
        // long as the singleton. DefaultVersionUrl is used only when the Update:VersionUrl key is
        // absent.
        services.AddSingleton<IUpdateService>(sp => new UpdateService(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("UpdateCheck"),
            sp.GetRequiredService<IAppSettingsService>(),
            sp.GetRequiredService<ILogger<UpdateService>>(),
            sp.GetRequiredService<IConfiguration>()["Update:VersionUrl"] ?? UpdateService.DefaultVersionUrl));

        services.AddSingleton<IEmailService, SmtpEmailService>();

        return services;
    }
}
