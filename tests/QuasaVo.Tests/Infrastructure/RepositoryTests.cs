/*
 * Exercises the workspace, backup-run and file-cache repositories against a real SQLite file.
 * Every repository call gets a fresh context over the same database path, so each read comes from
 * the database and not from a context's tracked entities. The workspace tests cover nested
 * settings and list members, soft delete with restore, cloning, the designated-workspace rule and
 * case-insensitive name checks. The other two tests cover run ordering queries and the cache's
 * case-insensitive upserts and stale-row deletion.
 */
using QuasaVo.Core.Models;
using QuasaVo.Infrastructure.Repositories;

namespace QuasaVo.Tests.Infrastructure;

public class RepositoryTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own database file
    /// and starts empty.
    /// </summary>
    private readonly string _dbPath = Path.Combine(TestEnvironment.NewFolder(), "quasavo.db");

    /// <summary>
    /// Returns a repository over a new context on each call, and the tests call it once per step,
    /// so no change tracking carries over between steps.
    /// </summary>
    private WorkspaceRepository Workspaces() => new(TestEnvironment.NewDb(_dbPath));

    /// <summary>
    /// Sets the schedule, retention policy and both rule lists to non-default values so a round
    /// trip shows whether each of them is persisted.
    /// </summary>
    private static Workspace NewWorkspace(string name) => new()
    {
        Name = name,
        SourceFolders = ["/src/a", "/src/b"],
        NasDestinationPath = "/dest",
        Schedule = new BackupSchedule { Frequency = ScheduleFrequency.Weekly, TimeOfDayHour = 3, DayOfWeek = 5 },
        RetentionPolicy = new RetentionPolicy { MaxVersions = 4, MaxAgeDays = null },
        ExclusionRules = [new ExclusionRule(ExclusionRuleType.FileExtension, ".tmp", "temp")],
        InclusionRules = [new InclusionRule(ExclusionRuleType.MediaCategory, "Photos")],
    };

    [Fact]
    public async Task Workspace_is_added_updated_and_read_back_with_its_owned_and_json_columns()
    {
        var ws = NewWorkspace("Photos");
        await Workspaces().AddAsync(ws);

        var loaded = (await Workspaces().GetByIdAsync(ws.Id))!;
        loaded.Name = "Pictures";
        // Changing lists in place on the loaded entity checks that UpdateAsync saves additions to
        // collections as well as scalar changes.
        loaded.SourceFolders.Add("/src/c");
        loaded.ExclusionRules.Add(new ExclusionRule(ExclusionRuleType.FolderName, "cache"));
        await Workspaces().UpdateAsync(loaded);

        var again = (await Workspaces().GetByIdAsync(ws.Id))!;
        Assert.Equal("Pictures", again.Name);
        Assert.Equal(["/src/a", "/src/b", "/src/c"], again.SourceFolders);
        Assert.Equal(ScheduleFrequency.Weekly, again.Schedule.Frequency);
        Assert.Equal(5, again.Schedule.DayOfWeek);
        Assert.Equal(4, again.RetentionPolicy.MaxVersions);
        // A null maximum age must come back as null, not as zero.
        Assert.Null(again.RetentionPolicy.MaxAgeDays);
        Assert.Equal([".tmp", "cache"], again.ExclusionRules.Select(r => r.Value));
        Assert.Equal(ExclusionRuleType.MediaCategory, Assert.Single(again.InclusionRules).Type);
    }

    [Fact]
    public async Task Workspace_added_with_values_equal_to_the_CLR_defaults_keeps_them()
    {
        var ws = NewWorkspace("Sundays");
        // Zero for DayOfWeek and the Unlimited policy's MaxVersions of 0 (asserted below) both
        // equal CLR defaults; the test checks they are stored and read back exactly as set.
        ws.Schedule.DayOfWeek = 0;
        ws.RetentionPolicy = RetentionPolicy.Unlimited;
        await Workspaces().AddAsync(ws);

        var loaded = (await Workspaces().GetByIdAsync(ws.Id))!;
        Assert.Equal((0, 0), (loaded.Schedule.DayOfWeek, loaded.RetentionPolicy.MaxVersions));
    }

    [Fact]
    public async Task Soft_delete_hides_and_restore_brings_back_disabled_then_permanent_delete_removes()
    {
        var ws = NewWorkspace("Docs");
        await Workspaces().AddAsync(ws);

        // DeleteAsync is a soft delete: the row stays and is listed by GetDeletedAsync, but
        // GetAllAsync and the name check no longer see it.
        await Workspaces().DeleteAsync(ws.Id);
        Assert.DoesNotContain(await Workspaces().GetAllAsync(), w => w.Id == ws.Id);
        Assert.Contains(await Workspaces().GetDeletedAsync(), w => w.Id == ws.Id);
        // The name of a soft-deleted workspace no longer counts as taken.
        Assert.False(await Workspaces().ExistsWithNameAsync("Docs"));

        // Restore clears DeletedAt but leaves the workspace disabled, as the two asserts below
        // check.
        await Workspaces().RestoreAsync(ws.Id);
        var restored = Assert.Single(await Workspaces().GetAllAsync(), w => w.Id == ws.Id);
        Assert.False(restored.IsEnabled);
        Assert.Null(restored.DeletedAt);

        // PermanentDeleteAsync removes the row, so even GetByIdAsync returns null.
        await Workspaces().PermanentDeleteAsync(ws.Id);
        Assert.Null(await Workspaces().GetByIdAsync(ws.Id));
    }

    [Fact]
    public async Task Clone_copies_settings_disabled_under_a_new_name_and_id()
    {
        var ws = NewWorkspace("Video");
        await Workspaces().AddAsync(ws);

        // The clone gets a new id, the name with "Copy of " in front and IsEnabled false, and it
        // copies the source folders and the schedule.
        var clone = await Workspaces().CloneAsync(ws.Id);

        var loaded = (await Workspaces().GetByIdAsync(clone.Id))!;
        Assert.NotEqual(ws.Id, loaded.Id);
        Assert.Equal("Copy of Video", loaded.Name);
        Assert.False(loaded.IsEnabled);
        Assert.Equal(ws.SourceFolders, loaded.SourceFolders);
        Assert.Equal(ScheduleFrequency.Weekly, loaded.Schedule.Frequency);
        // Cloning an id that does not exist throws InvalidOperationException instead of returning
        // null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Workspaces().CloneAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Designating_a_workspace_disables_the_others()
    {
        var keep = NewWorkspace("Keep");
        var other = NewWorkspace("Other");
        await Workspaces().AddAsync(keep);
        await Workspaces().AddAsync(other);

        // The chosen workspace ends up designated and enabled, and the other ends up undesignated
        // and disabled.
        await Workspaces().SetDesignatedWorkspaceAsync(keep.Id);

        var all = await Workspaces().GetAllAsync();
        Assert.True(all.Single(w => w.Id == keep.Id) is { IsDesignated: true, IsEnabled: true });
        Assert.True(all.Single(w => w.Id == other.Id) is { IsDesignated: false, IsEnabled: false });
    }

    [Fact]
    public async Task Name_exists_ignores_case_and_the_excluded_id()
    {
        var ws = NewWorkspace("Music");
        await Workspaces().AddAsync(ws);

        // The name check trims spaces and ignores case, so " music " matches "Music".
        Assert.True(await Workspaces().ExistsWithNameAsync(" music "));
        // Passing the workspace's own id excludes it, so a workspace is not reported as clashing
        // with itself.
        Assert.False(await Workspaces().ExistsWithNameAsync("Music", ws.Id));
        Assert.False(await Workspaces().ExistsWithNameAsync("Musik"));
    }

    [Fact]
    public async Task Backup_runs_latest_recent_and_running()
    {
        // Runs are written through this context and read through a separate one below, so the
        // reads come from the database.
        var runs = new BackupRunRepository(TestEnvironment.NewDb(_dbPath));
        var wsId = Guid.NewGuid();
        var start = DateTimeOffset.UtcNow.AddHours(-3);
        // old and newer belong to wsId and started three and two hours ago. running belongs to
        // another workspace, started one hour ago and has no status or completion time set.
        var old = new BackupRun { WorkspaceId = wsId, StartedAt = start, Status = BackupRunStatus.Succeeded, CompletedAt = start.AddMinutes(2) };
        var newer = new BackupRun { WorkspaceId = wsId, StartedAt = start.AddHours(1), Status = BackupRunStatus.Failed };
        var running = new BackupRun { WorkspaceId = Guid.NewGuid(), StartedAt = start.AddHours(2) };
        foreach (var r in new[] { old, newer, running }) await runs.AddAsync(r);

        // Changing the error after AddAsync checks that UpdateAsync writes later changes to the
        // stored row.
        newer.ErrorMessage = "disk full";
        await runs.UpdateAsync(newer);

        var reader = new BackupRunRepository(TestEnvironment.NewDb(_dbPath));
        var latest = (await reader.GetLatestAsync(wsId))!;
        Assert.Equal((newer.Id, "disk full"), (latest.Id, latest.ErrorMessage));
        // Across all workspaces, newest start first: running (start+2h) comes before newer
        // (start+1h), and the count of 2 cuts off old.
        Assert.Equal([running.Id, newer.Id], (await reader.GetRecentAsync(2)).Select(r => r.Id));
        // The run created without a status is the only one returned, so a new BackupRun's default
        // status counts as running.
        Assert.Equal(running.Id, Assert.Single(await reader.GetRunningAsync()).Id);
        // old is the last run for wsId, and its Duration is CompletedAt minus StartedAt: two
        // minutes.
        Assert.Equal(TimeSpan.FromMinutes(2), (await reader.GetByWorkspaceAsync(wsId)).Last().Duration);
        Assert.Null(await reader.GetLatestAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task File_cache_upserts_ignoring_case_and_deletes_stale_rows()
    {
        var wsId = Guid.NewGuid();
        // A fixed UTC time keeps the stored and compared timestamps exact.
        var t = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        await new FileCacheRepository(TestEnvironment.NewDb(_dbPath)).UpsertBatchAsync(wsId,
        [
            new FileStateCache { RelativePath = "a.txt", SourceSizeBytes = 1, SourceLastWriteUtc = t },
            new FileStateCache { RelativePath = "b.txt", SourceSizeBytes = 2, SourceLastWriteUtc = t },
        ]);
        // A.TXT matches a.txt when case is ignored, so this batch updates that row to size 10 and
        // the next day instead of adding a row.
        await new FileCacheRepository(TestEnvironment.NewDb(_dbPath)).UpsertBatchAsync(wsId,
            [new FileStateCache { RelativePath = "A.TXT", SourceSizeBytes = 10, SourceLastWriteUtc = t.AddDays(1) }]);

        // c.txt and C.txt in one batch collapse to one row, and the later entry wins with size 4.
        await new FileCacheRepository(TestEnvironment.NewDb(_dbPath)).UpsertBatchAsync(wsId,
        [
            new FileStateCache { RelativePath = "c.txt", SourceSizeBytes = 3, SourceLastWriteUtc = t },
            new FileStateCache { RelativePath = "C.txt", SourceSizeBytes = 4, SourceLastWriteUtc = t },
        ]);

        var cache = new FileCacheRepository(TestEnvironment.NewDb(_dbPath));
        var rows = await cache.GetByWorkspaceAsync(wsId);
        // Three rows remain: a.txt, b.txt and a single c.txt.
        Assert.Equal(3, rows.Count);
        Assert.Equal(4L, rows["c.txt"].SourceSizeBytes);
        Assert.Equal((10L, t.AddDays(1)), (rows["a.txt"].SourceSizeBytes, rows["a.txt"].SourceLastWriteUtc));

        // The set holds the paths still present, and every other row of the workspace is deleted,
        // which leaves only b.txt.
        await cache.DeleteStaleAsync(wsId, new HashSet<string> { "b.txt" });
        Assert.Equal(["b.txt"], (await cache.GetByWorkspaceAsync(wsId)).Keys);
        // An unknown workspace yields an empty result, not null.
        Assert.Empty(await cache.GetByWorkspaceAsync(Guid.NewGuid()));
    }
}
