/*
 * Manages workspace profiles through the EF Core context: listing, soft deletion and restore,
 * permanent removal, name checks, cloning and designating a single profile. Soft-deleted
 * workspaces stay in the table with IsDeleted set. They are left out of GetAllAsync, the name
 * check and the designation pass. The list and id reads return untracked copies, while the
 * changing methods load tracked entities and save at once.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace QuasaVo.Infrastructure.Repositories;

public sealed class WorkspaceRepository : IWorkspaceRepository
{
    private readonly QuasaVoDbContext _db;

    public WorkspaceRepository(QuasaVoDbContext db) => _db = db;

    public async Task<IReadOnlyList<Workspace>> GetAllAsync(CancellationToken ct = default)
        => await _db.Workspaces.AsNoTracking().Where(w => !w.IsDeleted).OrderBy(w => w.Name).ToListAsync(ct);

    /// <summary>
    /// All deleted rows are read, then sorted newest DeletedAt first in memory.
    /// </summary>
    public async Task<IReadOnlyList<Workspace>> GetDeletedAsync(CancellationToken ct = default)
        => (await _db.Workspaces.AsNoTracking().Where(w => w.IsDeleted).ToListAsync(ct))
            .OrderByDescending(w => w.DeletedAt)
            .ToList();

    /// <summary>
    /// There is no IsDeleted filter, so a soft-deleted workspace is still found by id.
    /// </summary>
    public async Task<Workspace?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => await _db.Workspaces.AsNoTracking().FirstOrDefaultAsync(w => w.Id == id, ct);

    public async Task AddAsync(Workspace workspace, CancellationToken ct = default)
    {
        await _db.Workspaces.AddAsync(workspace, ct);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Workspace workspace, CancellationToken ct = default)
    {
        _db.Workspaces.Update(workspace);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Makes keepId the only designated workspace and disables every other non-deleted one. If
    /// keepId is not among them, none ends up designated and all are disabled. Deleted workspaces
    /// keep their flags.
    /// </summary>
    public async Task SetDesignatedWorkspaceAsync(Guid keepId, CancellationToken ct = default)
    {
        var all = await _db.Workspaces.Where(w => !w.IsDeleted).ToListAsync(ct);
        foreach (var w in all)
        {
            w.IsDesignated = w.Id == keepId;
            if (w.Id != keepId) w.IsEnabled = false; // designation is exclusive - other profiles stop auto-triggering
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// This is a soft delete that RestoreAsync can undo. An unknown id does nothing.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var w = await _db.Workspaces.FindAsync([id], ct);
        if (w is not null)
        {
            w.IsDeleted = true;
            w.DeletedAt = DateTimeOffset.UtcNow;
            w.IsEnabled = false;   // an archived profile must leave the running set
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Clears the deleted flags but does not turn IsEnabled back on, so a restored workspace stays
    /// off until enabled again.
    /// </summary>
    public async Task RestoreAsync(Guid id, CancellationToken ct = default)
    {
        var w = await _db.Workspaces.FindAsync([id], ct);
        if (w is not null)
        {
            w.IsDeleted = false;
            w.DeletedAt = null;
            await _db.SaveChangesAsync(ct);
        }
    }

    public async Task PermanentDeleteAsync(Guid id, CancellationToken ct = default)
    {
        var w = await _db.Workspaces.FindAsync([id], ct);
        if (w is not null)
        {
            _db.Workspaces.Remove(w);
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Only the argument is trimmed, so " Home " matches a stored "home", but a stored " home" does
    /// not match "home". excludeId lets a rename skip the workspace's own row.
    /// </summary>
    public async Task<bool> ExistsWithNameAsync(string name, Guid? excludeId = null, CancellationToken ct = default)
    {
        var query = _db.Workspaces.Where(w => !w.IsDeleted && w.Name.ToLower() == name.ToLower().Trim());
        if (excludeId.HasValue)
            query = query.Where(w => w.Id != excludeId.Value);
        return await query.AnyAsync(ct);
    }

    /// <summary>
    /// Copies any workspace found by id, deleted or not, into a new disabled one named "Copy of"
    /// plus the original name. Schedule, retention policy and the folder list are new instances. An
    /// unknown id throws InvalidOperationException.
    /// </summary>
    public async Task<Workspace> CloneAsync(Guid id, CancellationToken ct = default)
    {
        var original = await _db.Workspaces.FindAsync([id], ct)
            ?? throw new InvalidOperationException($"Workspace {id} not found.");

        var clone = new Workspace
        {
            Name = $"Copy of {original.Name}",
            IsEnabled = false,
            LastBackupAt = null,
            Profile = original.Profile,
            BackupMethod = original.BackupMethod,
            SourceFolders = original.SourceFolders.ToList(),
            NasDestinationPath = original.NasDestinationPath,
            DebounceSeconds = original.DebounceSeconds,
            TriggerOnFileChanges = original.TriggerOnFileChanges,
            Schedule = new BackupSchedule
            {
                Frequency = original.Schedule.Frequency,
                Every = original.Schedule.Every,
                TimeOfDayHour = original.Schedule.TimeOfDayHour,
                TimeOfDayMinute = original.Schedule.TimeOfDayMinute,
                DayOfWeek = original.Schedule.DayOfWeek
            },
            RetentionPolicy = new RetentionPolicy
            {
                MaxVersions = original.RetentionPolicy.MaxVersions,
                MaxAgeDays = original.RetentionPolicy.MaxAgeDays
            }
        };

        await _db.Workspaces.AddAsync(clone, ct);
        await _db.SaveChangesAsync(ct);
        return clone;
    }
}
