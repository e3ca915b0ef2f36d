using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using QuasaVo.Infrastructure.Data;

namespace QuasaVo.Tests;

/// <summary>Points the app's data folder at a temporary folder and makes SQLite databases there.</summary>
internal static class TestEnvironment
{
    /// <summary>The temporary folder the tests run in.</summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "quasavo-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        // QuasaVoPaths.DataDirectory derives from ApplicationData, which is XDG_CONFIG_HOME on Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    /// <summary>A new empty folder under <see cref="Root"/>.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A context on a new SQLite file with the schema created.</summary>
    public static QuasaVoDbContext NewDb(string? dbPath = null)
    {
        var options = new DbContextOptionsBuilder<QuasaVoDbContext>()
            .UseSqlite($"Data Source={dbPath ?? Path.Combine(NewFolder(), "quasavo.db")}")
            .Options;
        var db = new QuasaVoDbContext(options);
        db.Database.EnsureCreated();
        return db;
    }
}
