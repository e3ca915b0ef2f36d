using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace QuasaVo.Infrastructure.Repositories;

public sealed class FileCacheRepository : IFileCacheRepository
{
    private readonly QuasaVoDbContext _db;

    public FileCacheRepository(QuasaVoDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// ToListAsync pulls the workspace's rows from the database, then the case-insensitive
    /// dictionary is built in memory.
    /// </summary>
    public async Task<Dictionary<string, FileStateCache>> GetByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default)
    {
        // Paths differing only by case collide in the dictionary, and ToDictionary then throws on
        // the duplicate key.
        var rows = await _db.FileStateCaches
            .AsNoTracking()
            .Where(f => f.WorkspaceId == workspaceId)
            .ToListAsync(ct);

        return rows.ToDictionary(f => f.RelativePath, f => f, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bulk upsert: one tracked lookup of the workspace's existing rows decides which
    /// entries become updates and which become inserts; a single SaveChanges persists both.
    /// </summary>
    public async Task UpsertBatchAsync(Guid workspaceId, IEnumerable<FileStateCache> entries, CancellationToken ct = default)
    {
        // One timestamp is taken for the whole batch, so every row touched here gets the same
        // LastSeenAt.
        var now = DateTimeOffset.UtcNow;
        // The input is enumerated once only, so a lazy source is not re-run.
        var entryList = entries.ToList();

        // Tracked (non-NoTracking) query intentionally -- SaveChanges below persists the mutations on these same instances.
        var existing = await _db.FileStateCaches
            .Where(f => f.WorkspaceId == workspaceId)
            .ToDictionaryAsync(f => f.RelativePath, StringComparer.OrdinalIgnoreCase, ct);

        foreach (var e in entryList)
        {
            // The match ignores case, so an entry whose path differs only by case updates the
            // existing row and keeps its stored RelativePath spelling.
            if (existing.TryGetValue(e.RelativePath, out var row))
            {
                row.SourceSizeBytes = e.SourceSizeBytes;
                row.SourceLastWriteUtc = e.SourceLastWriteUtc;
                row.LastSeenAt = now;
            }
            else
            {
                // The new row joins the lookup, so a later entry of the batch with the same path in
                // any case updates it instead of adding a second row.
                _db.FileStateCaches.Add(existing[e.RelativePath] = new FileStateCache
                {
                    WorkspaceId = workspaceId,
                    RelativePath = e.RelativePath,
                    SourceSizeBytes = e.SourceSizeBytes,
                    SourceLastWriteUtc = e.SourceLastWriteUtc,
                    LastSeenAt = now
                });
            }
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Deletes cache rows whose relative path is not in the live working set, so a removed source
    /// file doesn't leave a stale entry behind. The stale Ids are deleted in chunks of 900 to stay
    /// below SQLite's parameter limit.
    /// </summary>
    public async Task DeleteStaleAsync(Guid workspaceId, IReadOnlySet<string> currentRelativePaths, CancellationToken ct = default)
    {
        // Only Id and RelativePath are projected, so the full rows are never loaded or tracked.
        var rows = await _db.FileStateCaches
            .Where(f => f.WorkspaceId == workspaceId)
            .Select(f => new { f.Id, f.RelativePath })
            .ToListAsync(ct);

        // Membership follows the comparer of the passed set. For example, with an ordinal set,
        // "A.txt" stored and "a.txt" live counts as stale.
        var staleIds = rows
            .Where(p => !currentRelativePaths.Contains(p.RelativePath))
            .Select(p => p.Id)
            .ToList();

        // An empty set of live paths marks every row in the workspace as stale.
        if (staleIds.Count == 0) return;

        const int sqliteSafeChunk = 900;
        for (var i = 0; i < staleIds.Count; i += sqliteSafeChunk)
        {
            // For example, 2,000 stale ids give chunks of 900, 900 and 200.
            var chunk = staleIds.GetRange(i, Math.Min(sqliteSafeChunk, staleIds.Count - i));
            // ExecuteDeleteAsync runs directly in the database, bypassing the change tracker, so
            // instances already tracked by this context are not updated.
            await _db.FileStateCaches
                .Where(f => chunk.Contains(f.Id))
                .ExecuteDeleteAsync(ct);
        }
    }

    public async Task DeleteByWorkspaceAsync(Guid workspaceId, CancellationToken ct = default)
        => await _db.FileStateCaches
            .Where(f => f.WorkspaceId == workspaceId)
            .ExecuteDeleteAsync(ct);
}
