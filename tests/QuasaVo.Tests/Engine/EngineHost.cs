/*
 * Gives tests a built service provider plus helpers that save workspaces, run the engine, read run
 * rows, and wait for or pause runs through the event bus. Settings live in memory and the lifetime
 * is stopped by hand, so tests can change retry and concurrency values and simulate shutdown. Each
 * repository or engine call opens its own async scope, so scoped services such as the engine and
 * strategies are new per call. Singletons such as the bus, run limiter and watcher manager are
 * shared for the host's whole life. Passing an earlier host's database path lets a new host see
 * the runs it stored.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Engine;
using QuasaVo.Engine.Services;
using QuasaVo.Engine.Strategies;
using QuasaVo.Engine.Vss;
using QuasaVo.Engine.Watching;
using QuasaVo.Infrastructure;
using QuasaVo.Infrastructure.Data;

namespace QuasaVo.Tests.Engine;

/// <summary>The engine's services joined as the host joins them, on a SQLite file in a temporary folder.</summary>
internal sealed class EngineHost : IAsyncDisposable
{
    /// <summary>
    /// Each host gets a new folder, and the default database file lives inside it.
    /// </summary>
    public readonly string Dir = TestEnvironment.NewFolder();
    public readonly MemorySettings Settings = new();
    public readonly Lifetime Lifetime = new();
    public readonly ServiceProvider Services;

    /// <summary>
    /// dbPath lets a second host reopen a database written by an earlier host.
    /// </summary>
    public EngineHost(string? dbPath = null)
    {
        var services = new ServiceCollection().AddLogging().AddInfrastructure(dbPath ?? Path.Combine(Dir, "quasavo.db"))
            .AddSingleton<IAppSettingsService>(Settings).AddSingleton<IHostApplicationLifetime>(Lifetime)
            .AddSingleton<IBackupEventBus, BackupEventBus>().AddSingleton<IGlobalRunLimiter, GlobalRunLimiter>()
            .AddSingleton<IAppShutdownMonitor, AppShutdownMonitor>().AddSingleton<IWorkspacePathNormalizer, WorkspacePathNormalizer>()
            .AddSingleton<IVssService, VssService>().AddScoped<MirrorBackupStrategy>().AddScoped<IncrementalBackupStrategy>()
            .AddScoped<IBackupEngine, BackupEngine>().AddSingleton<FileWatcherManager>()
            .AddSingleton<IFileWatcherManager>(sp => sp.GetRequiredService<FileWatcherManager>())
            .AddSingleton<IBackupTrigger>(sp => sp.GetRequiredService<FileWatcherManager>())
            .AddSingleton<EngineHostedService>();
        Services = services.BuildServiceProvider();
        using var scope = Services.CreateScope();
        // EnsureCreated builds the schema when it is missing and leaves an existing database, such
        // as a reopened one, as it is.
        scope.ServiceProvider.GetRequiredService<QuasaVoDbContext>().Database.EnsureCreated();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();
    public IBackupEventBus Bus => Get<IBackupEventBus>();
    public IBackupTrigger Trigger => Get<IBackupTrigger>();

    /// <summary>Saves a mirror workspace backing up a new "src" folder to a "dest" folder beside it.</summary>
    public async Task<Workspace> AddWorkspaceAsync(Action<Workspace>? edit = null)
    {
        var root = TestEnvironment.NewFolder();
        var ws = new Workspace
        {
            Name = Path.GetFileName(root), SourceFolders = [Directory.CreateDirectory(Path.Combine(root, "src")).FullName],
            NasDestinationPath = Path.Combine(root, "dest"), TriggerOnFileChanges = false,
        };
        // The edit runs before the save, so its changes are stored. Changes made later to the
        // returned object only affect the runs that object is passed to.
        edit?.Invoke(ws);
        await using var scope = Services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IWorkspaceRepository>().AddAsync(ws);
        return ws;
    }

    /// <summary>One run of the workspace through the engine, as a watcher makes it.</summary>
    public async Task<BackupRun> RunAsync(Workspace ws)
    {
        // Scoped services are disposed when each run ends, so every run gets a new engine.
        await using var scope = Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IBackupEngine>().RunAsync(ws);
    }

    public async Task<BackupRun?> LatestRunAsync(Guid workspaceId)
    {
        await using var scope = Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IBackupRunRepository>().GetLatestAsync(workspaceId);
    }

    /// <summary>The workspace's next RunCompleted event.</summary>
    public Task<BackupRun> NextCompletedAsync(Guid workspaceId)
    {
        // Continuations run asynchronously, so test code awaiting this task does not run inline
        // inside the bus handler. The handler is never removed, and TrySetResult ignores
        // completions after the first.
        var done = new TaskCompletionSource<BackupRun>(TaskCreationOptions.RunContinuationsAsynchronously);
        Bus.RunCompleted += run => { if (run.WorkspaceId == workspaceId) done.TrySetResult(run); };
        // WaitAsync throws a TimeoutException after 30 seconds instead of hanging the test.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>Pauses the workspace's next run as it starts, before its first file; completes once paused.</summary>
    public Task PauseOnStart(Guid workspaceId)
    {
        var paused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Bus.RunStarted += run =>
        {
            // Only the first matching run is paused, because later RunStarted events find the task
            // already completed.
            if (run.WorkspaceId != workspaceId || paused.Task.IsCompleted) return;
            // Blocking inside the handler holds back the run that raised RunStarted until the
            // pause is registered, so no file is processed first.
            Trigger.PauseRunAsync(workspaceId).Wait();
            paused.TrySetResult();
        };
        return paused.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    public ValueTask DisposeAsync() => Services.DisposeAsync();

    public static void Write(string path, string text, double daysAgo = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // A zero age keeps the write time, and a fractional number of days is allowed.
        if (daysAgo != 0) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
    }

    /// <summary>The files under a folder as sorted relative paths with forward slashes.</summary>
    public static string[] Files(string dir) => Directory.Exists(dir)
        ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).Order().ToArray()
        : [];
}

/// <summary>Settings kept in memory, so runs that count successes do not write the shared settings.json.</summary>
internal sealed class MemorySettings : IAppSettingsService
{
    public AppSettings Current { get; private set; } = new();
    /// <summary>
    /// The object passed in becomes Current without being copied, and tests also change Current
    /// directly.
    /// </summary>
    public Task SaveAsync(AppSettings settings) { Current = settings; return Task.CompletedTask; }
    /// <summary>
    /// The empty accessors drop every subscriber, so no change notification is ever raised.
    /// </summary>
    public event Action? SettingsChanged { add { } remove { } }
}

/// <summary>The host's lifetime, stopped by the test.</summary>
internal sealed class Lifetime : IHostApplicationLifetime
{
    /// <summary>
    /// Only ApplicationStopping can be cancelled, and StopApplication is what cancels it.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    public CancellationToken ApplicationStarted => CancellationToken.None;
    public CancellationToken ApplicationStopping => _stopping.Token;
    public CancellationToken ApplicationStopped => CancellationToken.None;
    public void StopApplication() => _stopping.Cancel();
}
