/*
 * Configures EF Core storage for FileStateCache rows so that there is at most one row per relative
 * path within each workspace.
 */
using QuasaVo.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuasaVo.Infrastructure.Data.Configurations;

internal sealed class FileStateCacheConfiguration : IEntityTypeConfiguration<FileStateCache>
{
    public void Configure(EntityTypeBuilder<FileStateCache> builder)
    {
        builder.HasKey(f => f.Id);
        builder.Property(f => f.RelativePath).IsRequired().HasMaxLength(1000);
        // A duplicate insert for the same workspace and path fails when saved.
        builder.HasIndex(f => new { f.WorkspaceId, f.RelativePath }).IsUnique();
    }
}
