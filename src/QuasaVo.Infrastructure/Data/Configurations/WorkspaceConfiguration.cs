/*
 * Maps the Workspace entity to its table for Entity Framework Core. Scalar columns get required
 * flags, length limits and database defaults. The retention policy and schedule are owned types,
 * stored as prefixed columns in the same row. The three list properties are stored as JSON text,
 * and each converter is paired with a value comparer so that change tracking notices edits made
 * inside a list, not only a new list being assigned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuasaVo.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace QuasaVo.Infrastructure.Data.Configurations;

internal sealed class WorkspaceConfiguration : IEntityTypeConfiguration<Workspace>
{
    /// <summary>
    /// Shared by all three list converters, so any enum value inside the lists is written as its
    /// name rather than a number.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Lists are equal only when neither is null and they hold the same strings in the same order,
    /// so reordering folders counts as a change. The hash folds each string's hash into a seed of
    /// 0. The snapshot is a new list, so later edits to the tracked list can be compared against
    /// it.
    /// </summary>
    private static readonly ValueComparer<List<string>> _folderComparer = new(
        (a, b) => a != null && b != null && a.SequenceEqual(b),
        list => list.Aggregate(0, (hash, v) => HashCode.Combine(hash, v.GetHashCode())),
        list => list.ToList());

    /// <summary>
    /// Rules are compared position by position on Type and Value only. Label is left out of both
    /// equality and the hash, although the snapshot copies it into each new rule.
    /// </summary>
    private static readonly ValueComparer<List<ExclusionRule>> _exclusionComparer = new(
        (a, b) => a != null && b != null && a.Count == b.Count &&
                  a.Zip(b).All(p => p.First.Type == p.Second.Type && p.First.Value == p.Second.Value),
        list => list.Aggregate(0, (hash, r) => HashCode.Combine(hash, r.Type.GetHashCode(), r.Value.GetHashCode())),
        list => list.Select(r => new ExclusionRule(r.Type, r.Value, r.Label)).ToList());

    /// <summary>
    /// Uses the same comparison, hash and copy scheme as the exclusion comparer, applied to
    /// inclusion rules.
    /// </summary>
    private static readonly ValueComparer<List<InclusionRule>> _inclusionComparer = new(
        (a, b) => a != null && b != null && a.Count == b.Count &&
                  a.Zip(b).All(p => p.First.Type == p.Second.Type && p.First.Value == p.Second.Value),
        list => list.Aggregate(0, (hash, r) => HashCode.Combine(hash, r.Type.GetHashCode(), r.Value.GetHashCode())),
        list => list.Select(r => new InclusionRule(r.Type, r.Value, r.Label)).ToList());

    public void Configure(EntityTypeBuilder<Workspace> builder)
    {
        builder.HasKey(w => w.Id);

        builder.Property(w => w.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(w => w.NasDestinationPath)
            .IsRequired()
            .HasMaxLength(500);

        // The whole list is one JSON array in a TEXT column, and a stored JSON null reads back as
        // an empty list.
        builder.Property(w => w.SourceFolders)
            .HasConversion(
                folders => JsonSerializer.Serialize(folders, _jsonOptions),
                json => JsonSerializer.Deserialize<List<string>>(json, _jsonOptions) ?? new List<string>())
            .HasColumnType("TEXT")
            .IsRequired()
            .Metadata.SetValueComparer(_folderComparer);

        // The retention values live in Retention-prefixed columns of the workspace row rather than
        // in a separate table.
        builder.OwnsOne(w => w.RetentionPolicy, rp =>
        {
            // Always sent on insert, so 0 (unlimited) is not taken for unset and stored as 10.
            rp.Property(r => r.MaxVersions)
                .HasDefaultValue(10)
                .ValueGeneratedNever()
                .HasColumnName("RetentionMaxVersions");

            rp.Property(r => r.MaxAgeDays)
                .HasColumnName("RetentionMaxAgeDays");
        });

        // The schedule is stored the same way, as Schedule-prefixed columns, with Frequency saved
        // as its enum name.
        builder.OwnsOne(w => w.Schedule, s =>
        {
            s.Property(x => x.Frequency)
                .HasConversion<string>()
                .HasDefaultValue(ScheduleFrequency.None)
                .HasColumnName("ScheduleFrequency");

            s.Property(x => x.Every)
                .HasDefaultValue(1)
                .HasColumnName("ScheduleEvery");

            s.Property(x => x.TimeOfDayHour)
                .HasDefaultValue(0)
                .HasColumnName("ScheduleTimeOfDayHour");

            s.Property(x => x.TimeOfDayMinute)
                .HasDefaultValue(0)
                .HasColumnName("ScheduleTimeOfDayMinute");

            // Default 1 applies only to rows written without the column: the value is always sent on
            // insert, so Sunday (0) is kept.
            s.Property(x => x.DayOfWeek)
                .HasDefaultValue(1)
                .ValueGeneratedNever()
                .HasColumnName("ScheduleDayOfWeek");
        });

        builder.Property(w => w.TriggerOnFileChanges)
            .HasDefaultValue(true);

        builder.Property(w => w.CreatedAt)
            .IsRequired();

        builder.Property(w => w.IsDeleted)
            .HasDefaultValue(false);

        // The column default is the serialized empty list, and reading works as it does for
        // folders.
        builder.Property(w => w.ExclusionRules)
            .HasConversion(
                rules => JsonSerializer.Serialize(rules, _jsonOptions),
                json => JsonSerializer.Deserialize<List<ExclusionRule>>(json, _jsonOptions) ?? new List<ExclusionRule>())
            .HasColumnType("TEXT")
            .HasDefaultValue(new List<ExclusionRule>())
            .Metadata.SetValueComparer(_exclusionComparer);

        builder.Property(w => w.InclusionRules)
            .HasConversion(
                rules => JsonSerializer.Serialize(rules, _jsonOptions),
                json => JsonSerializer.Deserialize<List<InclusionRule>>(json, _jsonOptions) ?? new List<InclusionRule>())
            .HasColumnType("TEXT")
            .HasDefaultValue(new List<InclusionRule>())
            .Metadata.SetValueComparer(_inclusionComparer);

        builder.Property(w => w.UseVss)
            .HasDefaultValue(false);

        builder.Property(w => w.IsDesignated)
            .HasDefaultValue(false);
    }
}
