/*
 * Stores and reads backup run records through the shared EF Core context. Reads filter by
 * workspace or status in the database, then sort by StartedAt and apply limits in memory. Each add
 * or update calls SaveChanges at once.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace QuasaVo.Infrastructure.Repositories;

public sealed class BackupRunRepository : IBackupRunRepository
{
    private readonly QuasaVoDbContext _db;

    public BackupRunRepository(QuasaVoDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Loads every run of the workspace, then sorts newest StartedAt first and keeps at most limit.
    /// With limit 50 and 120 runs, 120 rows are read and 50 returned.
    /// </summary>
    public async Task<IReadOnlyList<BackupRun>> GetByWorkspaceAsync(Guid workspaceId, int limit = 50, CancellationToken ct = default)
        => (await _db.BackupRuns
            .AsNoTracking()
            .Where(r => r.WorkspaceId == workspaceId)
            .ToListAsync(ct))
            .OrderByDescending(r => r.StartedAt)
            .Take(limit)
            .ToList();

    public async Task<BackupRun?> GetLatestAsync(Guid workspaceId, CancellationToken ct = default)
        => (await _db.BackupRuns
            .AsNoTracking()
            .Where(r => r.WorkspaceId == workspaceId)
            .ToListAsync(ct))
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefault();

    public async Task<IReadOnlyList<BackupRun>> GetRecentAsync(int limit = 30, CancellationToken ct = default)
        => (await _db.BackupRuns
            .AsNoTracking()
            .ToListAsync(ct))
            .OrderByDescending(r => r.StartedAt)
            .Take(limit)
            .ToList();

    /// <summary>
    /// Unlike the other reads, this query is tracked, so the returned runs stay attached to the
    /// context and its next SaveChanges also writes any change made to them.
    /// </summary>
    public async Task<IReadOnlyList<BackupRun>> GetRunningAsync(CancellationToken ct = default)
        => await _db.BackupRuns
            .Where(r => r.Status == BackupRunStatus.Running)
            .ToListAsync(ct);

    public async Task AddAsync(BackupRun run, CancellationToken ct = default)
    {
        await _db.BackupRuns.AddAsync(run, ct);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(BackupRun run, CancellationToken ct = default)
    {
        _db.BackupRuns.Update(run);
        await _db.SaveChangesAsync(ct);
    }
}
