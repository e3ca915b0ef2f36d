/*
 * EF Core context that exposes workspaces, backup runs and file state caches. Its model is built
 * by applying each IEntityTypeConfiguration found in this assembly.
 */
using QuasaVo.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace QuasaVo.Infrastructure.Data;

public sealed class QuasaVoDbContext : DbContext
{
    public QuasaVoDbContext(DbContextOptions<QuasaVoDbContext> options)
        : base(options) { }

    public DbSet<Workspace> Workspaces => Set<Workspace>();
    public DbSet<BackupRun> BackupRuns => Set<BackupRun>();
    public DbSet<FileStateCache> FileStateCaches => Set<FileStateCache>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // New configuration classes in this assembly take effect without being listed here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(QuasaVoDbContext).Assembly);
    }
}
