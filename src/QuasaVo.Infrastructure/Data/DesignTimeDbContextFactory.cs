using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace QuasaVo.Infrastructure.Data;

/// <summary>Used by EF Core tooling (dotnet ef migrations) at design time.</summary>
public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<QuasaVoDbContext>
{
    /// <summary>
    /// The database file is created in the tooling's working directory, apart from the app's
    /// runtime database.
    /// </summary>
    public QuasaVoDbContext CreateDbContext(string[] args)
    {
        // Only the SQLite provider matters here, because migrations are generated for it.
        var options = new DbContextOptionsBuilder<QuasaVoDbContext>()
            .UseSqlite("Data Source=quasavo-design.db")
            .Options;
        return new QuasaVoDbContext(options);
    }
}
