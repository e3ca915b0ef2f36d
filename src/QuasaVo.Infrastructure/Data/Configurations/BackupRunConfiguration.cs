/*
 * Configures how EF Core stores BackupRun rows: the key, text length limits, a required start
 * time, and an index for per-workspace queries.
 */
using QuasaVo.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuasaVo.Infrastructure.Data.Configurations;

internal sealed class BackupRunConfiguration : IEntityTypeConfiguration<BackupRun>
{
    public void Configure(EntityTypeBuilder<BackupRun> builder)
    {
        builder.HasKey(r => r.Id);

        builder.Property(r => r.WorkspaceName).HasMaxLength(200);
        builder.Property(r => r.ErrorMessage).HasMaxLength(2000);
        builder.Property(r => r.StartedAt).IsRequired();

        // Computed in the model - no column needed
        builder.Ignore(r => r.Duration);

        // WorkspaceId leads this index, so it serves queries that filter by workspace and then
        // range over or sort by StartedAt.
        builder.HasIndex(r => new { r.WorkspaceId, r.StartedAt });
    }
}
