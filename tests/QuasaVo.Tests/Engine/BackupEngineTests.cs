using QuasaVo.Core.Models;
using static QuasaVo.Tests.Engine.EngineHost;

namespace QuasaVo.Tests.Engine;

public class BackupEngineTests
{
    [Fact]
    public async Task Mirror_copies_new_and_changed_files_skips_unchanged_and_deletes_extras_unless_preserved()
    {
        await using var host = new EngineHost();
        var ws = await host.AddWorkspaceAsync();
        string src = ws.SourceFolders[0], dest = ws.NasDestinationPath;
        Write(Path.Combine(src, "a.txt"), "a");
        Write(Path.Combine(src, "sub", "b.txt"), "b");
        Write(Path.Combine(dest, "gone.txt"), "old");

        var first = await host.RunAsync(ws);
        Assert.Equal((BackupRunStatus.Succeeded, 2, 0, 1), (first.Status, first.FilesWritten, first.FilesSkipped, first.FilesDeleted));
        Assert.Equal(["a.txt", "sub/b.txt"], Files(dest));
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(src, "a.txt")), File.GetLastWriteTimeUtc(Path.Combine(dest, "a.txt")));

        Write(Path.Combine(src, "a.txt"), "a changed");
        var second = await host.RunAsync(ws);
        Assert.Equal((1, 1, 0), (second.FilesWritten, second.FilesSkipped, second.FilesDeleted));
        Assert.Equal("a changed", File.ReadAllText(Path.Combine(dest, "a.txt")));

        ws.MirrorPreserveExtraAtDest = true;
        File.Delete(Path.Combine(src, "sub", "b.txt"));
        var third = await host.RunAsync(ws);
        Assert.Equal(0, third.FilesDeleted);
        Assert.Equal(["a.txt", "sub/b.txt"], Files(dest));
    }

    [Fact]
    public async Task Incremental_writes_changed_files_to_a_new_snapshot_and_prunes_by_count_and_age()
    {
        await using var host = new EngineHost();
        var ws = await host.AddWorkspaceAsync(w =>
        {
            w.BackupMethod = BackupMethod.Incremental;
            w.RetentionPolicy = new RetentionPolicy { MaxVersions = 3, MaxAgeDays = 1 };
        });
        var snapshots = Path.Combine(ws.NasDestinationPath, "_snapshots");
        string Snapshot(TimeSpan age) => Path.Combine(snapshots, DateTimeOffset.UtcNow.Subtract(age).ToString("yyyyMMdd_HHmmss"));
        var src = ws.SourceFolders[0];
        Write(Path.Combine(src, "same.txt"), "same", daysAgo: 5);
        Write(Path.Combine(src, "new.txt"), "new");
        var previous = Snapshot(TimeSpan.FromMinutes(1));
        Write(Path.Combine(previous, "same.txt"), "same", daysAgo: 5);
        var tooOld = Snapshot(TimeSpan.FromDays(3));          // within MaxVersions, past MaxAgeDays
        var beyondCount = Path.Combine(snapshots, "19990101_unparsed");   // never aged out, fourth by name
        Directory.CreateDirectory(tooOld);
        Directory.CreateDirectory(beyondCount);

        var run = await host.RunAsync(ws);

        Assert.Equal((BackupRunStatus.Succeeded, 1, 1), (run.Status, run.FilesWritten, run.FilesSkipped));
        var kept = Directory.GetDirectories(snapshots).Order().ToArray();
        Assert.Equal(2, kept.Length);
        Assert.Equal(previous, kept[0]);
        Assert.Equal(["new.txt"], Files(kept[1]));
    }

    [Fact]
    public async Task Exclusion_and_inclusion_rules_decide_which_files_a_run_copies()
    {
        await using var host = new EngineHost();
        var excluding = await host.AddWorkspaceAsync(w => w.ExclusionRules =
        [
            new(ExclusionRuleType.FileExtension, "tmp, .bak"), new(ExclusionRuleType.FolderName, "cache"),
            new(ExclusionRuleType.GlobPattern, "**/*.log"), new(ExclusionRuleType.MaxFileSizeBytes, "100"),
            new(ExclusionRuleType.MediaCategory, "Videos"), new(ExclusionRuleType.FileOlderThanDays, "30"),
            new(ExclusionRuleType.FileNewerThanDays, "5"), new(ExclusionRuleType.BackupHistoryOlderThanDays, "1"),
        ]);
        foreach (var (file, daysAgo) in new[] { ("keep.txt", 10), ("a.TMP", 10), ("b.bak", 10), ("cache/x.txt", 10),
                     ("logs/deep/y.log", 10), ("clip.mp4", 10), ("old.txt", 60), ("fresh.txt", 0) })
            Write(Path.Combine(excluding.SourceFolders[0], file), file, daysAgo);
        Write(Path.Combine(excluding.SourceFolders[0], "big.txt"), new string('x', 101), 10);

        var including = await host.AddWorkspaceAsync(w => w.InclusionRules =
            [new(ExclusionRuleType.MediaCategory, "Photos"), new(ExclusionRuleType.GlobPattern, "docs/*.md")]);
        foreach (var file in new[] { "a.JPG", "docs/r.md", "b.txt", "other/docs/c.md", "docs/sub/d.md" })
            Write(Path.Combine(including.SourceFolders[0], file), file);

        var run = await host.RunAsync(excluding);
        await host.RunAsync(including);

        Assert.Equal(["keep.txt"], Files(excluding.NasDestinationPath));
        Assert.Equal(7, run.FilesExcluded);   // the pruned cache folder is never listed, so not counted
        Assert.Equal(["a.JPG", "docs/r.md"], Files(including.NasDestinationPath));
    }

    [Fact]
    public async Task A_destination_that_cannot_be_reached_fails_the_run_after_the_start_retries()
    {
        await using var host = new EngineHost();
        host.Settings.Current.NetworkStartRetryCount = 1;
        host.Settings.Current.NetworkStartRetryDelaySec = 0;
        var ws = await host.AddWorkspaceAsync(w => w.NasDestinationPath = Path.Combine(w.NasDestinationPath, "offline", "share"));
        Write(Path.Combine(ws.SourceFolders[0], "a.txt"), "a");

        var run = await host.RunAsync(ws);

        Assert.Equal(BackupRunStatus.Failed, run.Status);
        Assert.Contains("not accessible after 1 attempt(s)", run.ErrorMessage);
        Assert.Equal(BackupRunStatus.Failed, (await host.LatestRunAsync(ws.Id))!.Status);
        Assert.False(Directory.Exists(ws.NasDestinationPath));
    }

    [Fact]
    public async Task The_run_row_and_the_started_progress_and_completed_events_carry_the_counts()
    {
        await using var host = new EngineHost();
        var ws = await host.AddWorkspaceAsync(w => w.ExclusionRules = [new(ExclusionRuleType.FileExtension, ".tmp")]);
        string src = ws.SourceFolders[0], dest = ws.NasDestinationPath;
        Write(Path.Combine(src, "new.txt"), "new");
        Write(Path.Combine(src, "same.txt"), "same", daysAgo: 1);
        Write(Path.Combine(dest, "same.txt"), "same", daysAgo: 1);
        Write(Path.Combine(src, "skip.tmp"), "tmp");
        Write(Path.Combine(dest, "orphan.txt"), "orphan");
        var started = new List<(Guid, BackupRunStatus)>();
        var progress = new List<BackupProgress>();
        var completed = new List<BackupRun>();
        host.Bus.RunStarted += r => started.Add((r.Id, r.Status));
        host.Bus.ProgressUpdated += progress.Add;
        host.Bus.RunCompleted += completed.Add;

        var run = await host.RunAsync(ws);

        Assert.Equal([(run.Id, BackupRunStatus.Running)], started);
        var last = progress[^1];
        Assert.Equal((ws.Id, ws.Name, 2, 2, 1, 1, 3L, 100),
            (last.WorkspaceId, last.WorkspaceName, last.FilesTotal, last.FilesChecked, last.FilesWritten, last.FilesSkipped, last.BytesWritten, last.PercentComplete));
        Assert.Same(run, Assert.Single(completed));
        var row = (await host.LatestRunAsync(ws.Id))!;
        Assert.Equal((run.Id, BackupRunStatus.Succeeded, 1, 1, 1, 1, 3L),
            (row.Id, row.Status, row.FilesWritten, row.FilesSkipped, row.FilesExcluded, row.FilesDeleted, row.BytesWritten));
        Assert.NotNull(row.CompletedAt);
        Assert.Equal(["Deleted orphan.txt", "Excluded skip.tmp", "Skipped same.txt", "Written new.txt"],
            row.GetFileDetails().Select(d => $"{d.Operation} {d.RelativePath}").Order());
    }
}
