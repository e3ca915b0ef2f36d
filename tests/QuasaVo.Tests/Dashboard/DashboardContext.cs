using Bunit;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuasaVo.Core;

namespace QuasaVo.Tests.Dashboard;

/// <summary>
/// A bUnit context whose services are the host's own (Program.cs registrations), resolved in one
/// scope of a started host; bUnit supplies only the browser side (JS interop, navigation).
/// Each context starts from an empty data folder (no settings, no database).
/// </summary>
public sealed class DashboardContext : BunitContext
{
    private readonly WebApplicationFactory<Program> _host;
    private readonly IServiceScope _scope;

    public DashboardContext()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(QuasaVoPaths.DataDirectory))
            Directory.Delete(QuasaVoPaths.DataDirectory, recursive: true);
        _host = new WebApplicationFactory<Program>();
        _scope = _host.Services.CreateScope();
        Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        // A scope a page creates itself (IServiceScopeFactory) falls back to the host's services too.
        var hostScopes = _scope.ServiceProvider.GetRequiredService<IServiceScopeFactory>();
        Services.UseServiceProviderFactory(services => new HostScopes(services.BuildServiceProvider(), hostScopes));
        JSInterop.Mode = JSRuntimeMode.Loose;
    }

    /// <summary>Resolves a service the way the pages get it.</summary>
    public T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _scope.Dispose();
        // The program's own app.Run stops and disposes the host once the application stops. The
        // factory's Dispose would stop it a second time at once, running each hosted service's
        // StopAsync twice in parallel (dotnet/aspnetcore#40271), so the host is left to app.Run.
        _host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        SpinWait.SpinUntil(() =>
        {
            try { _host.Services.GetService<IHostApplicationLifetime>(); return false; }
            catch (ObjectDisposedException) { return true; }
        }, TimeSpan.FromSeconds(30));
    }
}

/// <summary>
/// bUnit's own services as a provider and its scopes. A scope made from a scope, as a page makes one with
/// IServiceScopeFactory, also reaches a scope of the host, where the repositories are.
/// </summary>
internal sealed class HostScopes(IServiceProvider services, IServiceScopeFactory hostScopes, IServiceScope? scope = null, IServiceScope? hostScope = null)
    : IServiceProvider, IServiceScopeFactory, IServiceScope
{
    public IServiceProvider ServiceProvider => this;

    public object? GetService(Type serviceType) => serviceType == typeof(IServiceScopeFactory)
        ? this : services.GetService(serviceType) ?? hostScope?.ServiceProvider.GetService(serviceType);

    public IServiceScope CreateScope()
    {
        var inner = services.CreateScope();
        return new HostScopes(inner.ServiceProvider, hostScopes, inner, scope is null ? null : hostScopes.CreateScope());
    }

    public void Dispose()
    {
        hostScope?.Dispose();
        (scope ?? services as IDisposable)?.Dispose();
    }
}

/// <summary>Tests that use the app's one data folder (settings.json, the host's database) run one at a time.</summary>
[CollectionDefinition(nameof(DataDirectory), DisableParallelization = true)]
public sealed class DataDirectory;
