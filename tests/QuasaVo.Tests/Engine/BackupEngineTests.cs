/*
 * Runs the backup engine end to end on real temporary folders through EngineHost, covering the
 * mirror and incremental strategies, exclusion and inclusion rules, an unreachable destination,
 * bus events and the stored run rows. Each test saves a workspace with a src and a dest folder and
 * writes files with chosen modification ages. It then runs the engine in a fresh scope and
 * compares the run's counts with the sorted relative paths that Files returns. Some tests
 * subscribe to ProgressUpdated so they can delete a source file or cancel at a chosen phase of a
 * run.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Engine.Strategies;
using QuasaVo.Infrastructure.NasClient;
using static QuasaVo.Tests.Engine.EngineHost;

namespace QuasaVo.Tests.Engine;

public class BackupEngineTests
{
    [Fact]
    public async Task Mirror_copies_new_and_changed_files_skips_unchanged_and_deletes_extras_unless_preserved()
    {
        await using var host = new EngineHost();
        var ws = await host.AddWorkspaceAsync();
        // gone.txt exists only at the destination, so a mirror run must delete it.
        string src = ws.SourceFolders[0], dest = ws.NasDestinationPath;
        Write(Path.Combine(src, "a.txt"), "a");
        Write(Path.Combine(src, "sub", "b.txt"), "b");
        Write(Path.Combine(dest, "gone.txt"), "old");

        // The first run writes a.txt and sub/b.txt (2 written), skips nothing, and deletes
        // gone.txt (1).
        var first = await host.RunAsync(ws);
        Assert.Equal((BackupRunStatus.Succeeded, 2, 0, 1), (first.Status, first.FilesWritten, first.FilesSkipped, first.FilesDeleted));
        Assert.Equal(["a.txt", "sub/b.txt"], Files(dest));
        // The mirror copies the source's modification time onto the copy, which lets later runs
        // see the file as unchanged.
        Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(src, "a.txt")), File.GetLastWriteTimeUtc(Path.Combine(dest, "a.txt")));

        // Rewriting a.txt changes its content and time, so the second run writes it again and
        // skips only sub/b.txt.
        Write(Path.Combine(src, "a.txt"), "a changed");
        var second = await host.RunAsync(ws);
        Assert.Equal((1, 1, 0), (second.FilesWritten, second.FilesSkipped, second.FilesDeleted));
        Assert.Equal("a changed", File.ReadAllText(Path.Combine(dest, "a.txt")));

        // The flag is changed only on the object passed to RunAsync and is not saved, so the run
        // reads it from that object.
        ws.MirrorPreserveExtraAtDest = true;
        File.Delete(Path.Combine(src, "sub", "b.txt"));
        var third = await host.RunAsync(ws);
        Assert.Equal(0, third.FilesDeleted);
        // Because the extras are preserved, sub/b.txt stays at the destination even though it was
        // deleted from the source.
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
        // Snapshot folders are named from a UTC time in the yyyyMMdd_HHmmss form.
        var snapshots = Path.Combine(ws.NasDestinationPath, "_snapshots");
        string Snapshot(TimeSpan age) => Path.Combine(snapshots, DateTimeOffset.UtcNow.Subtract(age).ToString("yyyyMMdd_HHmmss"));
        var src = ws.SourceFolders[0];
        Write(Path.Combine(src, "same.txt"), "same", daysAgo: 5);
        Write(Path.Combine(src, "new.txt"), "new");
        var previous = Snapshot(TimeSpan.FromMinutes(1));
        // The newer snapshot already holds a copy of same.txt with the same age, so the run skips
        // it and writes only new.txt.
        Write(Path.Combine(previous, "same.txt"), "same", daysAgo: 5);
        var tooOld = Snapshot(TimeSpan.FromDays(3));          // within MaxVersions, past MaxAgeDays
        var beyondCount = Path.Combine(snapshots, "19990101_unparsed");   // never aged out, fourth by name
        Directory.CreateDirectory(tooOld);
        Directory.CreateDirectory(beyondCount);

        // Once the new snapshot exists there are four folders. MaxVersions 3 keeps the three
        // newest by name (new, previous, tooOld), and the fourth, 19990101_unparsed, is dropped.
        // tooOld is then dropped because it is 3 days old against MaxAgeDays 1, leaving two.
        var run = await host.RunAsync(ws);

        Assert.Equal((BackupRunStatus.Succeeded, 1, 1), (run.Status, run.FilesWritten, run.FilesSkipped));
        var kept = Directory.GetDirectories(snapshots).Order().ToArray();
        Assert.Equal(2, kept.Length);
        Assert.Equal(previous, kept[0]);
        // The new snapshot holds only the changed file, not a full copy of the source.
        Assert.Equal(["new.txt"], Files(kept[1]));
    }

    [Fact]
    public async Task Exclusion_and_inclusion_rules_decide_which_files_a_run_copies()
    {
        await using var host = new EngineHost();
        // The extension rule lists "tmp" without its dot next to ".bak", so both spellings must
        // work.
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
        // At 101 bytes, big.txt is one byte over the 100-byte limit, so it is excluded.
        Write(Path.Combine(excluding.SourceFolders[0], "big.txt"), new string('x', 101), 10);

        var including = await host.AddWorkspaceAsync(w => w.InclusionRules =
            [new(ExclusionRuleType.MediaCategory, "Photos"), new(ExclusionRuleType.GlobPattern, "docs/*.md")]);
        foreach (var file in new[] { "a.JPG", "docs/r.md", "b.txt", "other/docs/c.md", "docs/sub/d.md" })
            Write(Path.Combine(including.SourceFolders[0], file), file);

        var run = await host.RunAsync(excluding);
        await host.RunAsync(including);

        // keep.txt survives every rule: it is 10 days old (not older than 30, not newer than 5),
        // only 8 bytes, and a text file.
        Assert.Equal(["keep.txt"], Files(excluding.NasDestinationPath));
        // The seven excluded files are a.TMP (case ignored), b.bak, logs/deep/y.log, clip.mp4,
        // old.txt (60 days), fresh.txt (0 days) and big.txt.
        Assert.Equal(7, run.FilesExcluded);   // the pruned cache folder is never listed, so not counted
        // a.JPG passes through Photos regardless of case. other/docs/c.md and docs/sub/d.md do not
        // match the glob, and b.txt matches no rule.
        Assert.Equal(["a.JPG", "docs/r.md"], Files(including.NasDestinationPath));
    }

    [Fact]
    public async Task A_destination_that_cannot_be_reached_fails_the_run_after_the_start_retries()
    {
        await using var host = new EngineHost();
        // A single attempt with no delay keeps the failure quick, and the attempt count appears in
        // the error message.
        host.Settings.Current.NetworkStartRetryCount = 1;
        host.Settings.Current.NetworkStartRetryDelaySec = 0;
        // The destination sits under an "offline" folder that does not exist, so it cannot be
        // reached.
        var ws = await host.AddWorkspaceAsync(w => w.NasDestinationPath = Path.Combine(w.NasDestinationPath, "offline", "share"));
        Write(Path.Combine(ws.SourceFolders[0], "a.txt"), "a");

        var run = await host.RunAsync(ws);

        Assert.Equal(BackupRunStatus.Failed, run.Status);
        Assert.Contains("not accessible after 1 attempt(s)", run.ErrorMessage);
        Assert.Equal(BackupRunStatus.Failed, (await host.LatestRunAsync(ws.Id))!.Status);
        // The engine does not create the unreachable destination path.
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
        // orphan.txt exists only at the destination and gets deleted, while skip.tmp is excluded.
        // Neither counts toward FilesTotal.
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
        // FilesTotal is 2 (new.txt and same.txt). BytesWritten is 3, the length of "new", and the
        // final event reports 100 percent.
        Assert.Equal((ws.Id, ws.Name, 2, 2, 1, 1, 3L, 100),
            (last.WorkspaceId, last.WorkspaceName, last.FilesTotal, last.FilesChecked, last.FilesWritten, last.FilesSkipped, last.BytesWritten, last.PercentComplete));
        // RunCompleted passes the same object that RunAsync returns.
        Assert.Same(run, Assert.Single(completed));
        var row = (await host.LatestRunAsync(ws.Id))!;
        Assert.Equal((run.Id, BackupRunStatus.Succeeded, 1, 1, 1, 1, 3L),
            (row.Id, row.Status, row.FilesWritten, row.FilesSkipped, row.FilesExcluded, row.FilesDeleted, row.BytesWritten));
        Assert.NotNull(row.CompletedAt);
        // There is one detail per file, and each names its operation, which covers all four
        // outcomes.
        Assert.Equal(["Deleted orphan.txt", "Excluded skip.tmp", "Skipped same.txt", "Written new.txt"],
            row.GetFileDetails().Select(d => $"{d.Operation} {d.RelativePath}").Order());
    }

    [Fact]
    public async Task Mirror_keeps_the_backup_of_a_folder_named_like_the_source_a_file_gone_after_the_scan_and_a_missing_source()
    {
        await using var host = new EngineHost();
        var ws = await host.AddWorkspaceAsync();
        string src = ws.SourceFolders[0], dest = ws.NasDestinationPath;
        // The source contains a subfolder with the same name as the source folder, and its backup
        // at dest/src must not be treated as something to remove.
        Write(Path.Combine(src, "src", "y.txt"), "y");     // a subfolder named like the source folder
        Write(Path.Combine(src, "gone.txt"), "gone");
        await host.RunAsync(ws);
        // gone.txt is deleted once copying starts, after the scan has already listed it.
        host.Bus.ProgressUpdated += p => { if (p.Phase == "Copying" && p.FilesChecked == 0) File.Delete(Path.Combine(src, "gone.txt")); };

        var second = await host.RunAsync(ws);

        // y.txt is unchanged and gone.txt has vanished, so nothing is written, yet the run still
        // succeeds.
        Assert.Equal((BackupRunStatus.Succeeded, 0), (second.Status, second.FilesWritten));
        // The mirror keeps the destination copy of gone.txt, because that file was in the scan
        // even though it could not be copied.
        Assert.Equal(["gone.txt", "src/y.txt"], Files(dest));
        // The source folder is moved away, and the strategy is then called directly on the missing
        // source path.
        Directory.Move(src, src + "-unplugged");
        var mirror = new MirrorBackupStrategy(new NasLocalClient(), NullLogger<MirrorBackupStrategy>.Instance);
        await mirror.ExecuteAsync([src], dest, (_, _) => Task.CompletedTask, null, CancellationToken.None);
        // A missing source leaves the destination as it was, with nothing deleted.
        Assert.Equal(["gone.txt", "src/y.txt"], Files(dest));
    }

    [Fact]
    public async Task Incremental_compares_with_every_snapshot_keeps_snapshots_holding_the_only_copy_and_a_cancel_while_pruning_keeps_the_new_one()
    {
        await using var host = new EngineHost();
        var ws = await host.AddWorkspaceAsync(w =>
        {
            w.BackupMethod = BackupMethod.Incremental;
            w.RetentionPolicy = new RetentionPolicy { MaxVersions = 1 };
        });
        var src = ws.SourceFolders[0];
        var snapshots = Path.Combine(ws.NasDestinationPath, "_snapshots");
        Write(Path.Combine(src, "b.txt"), "b");
        using var cts = new CancellationTokenSource();
        async Task<BackupRun> Run(string a)
        {
            await Task.Delay(1100);     // snapshot names are to the second
            Write(Path.Combine(src, "a.txt"), a);
            await using var scope = host.Services.CreateAsyncScope();
            // Each run passes the shared token, so the last run can be cancelled from an event
            // handler.
            return await scope.ServiceProvider.GetRequiredService<IBackupEngine>().RunAsync(ws, cts.Token);
        }

        await Run("a");
        // The second run writes the new a.txt and skips b.txt, because the first snapshot holds
        // it.
        var second = await Run("a2");
        // The third run also skips b.txt, even though the newest snapshot only holds a.txt, so
        // comparison covers every snapshot.
        var third = await Run("a33");

        Assert.Equal((1, 1, 1, 1), (second.FilesWritten, second.FilesSkipped, third.FilesWritten, third.FilesSkipped));
        // MaxVersions 1 would keep only the third snapshot, but the first is kept because it holds
        // the only copy of b.txt. The second, which held only an older a.txt, is removed.
        Assert.Equal(["a.txt b.txt", "a.txt"], Directory.GetDirectories(snapshots).Order().Select(d => string.Join(" ", Files(d))));
        // Cancellation fires once every file has been checked, that is, during pruning after the
        // new snapshot has been written.
        host.Bus.ProgressUpdated += p => { if (p.FilesTotal > 0 && p.FilesChecked == p.FilesTotal) cts.Cancel(); };
        Assert.Equal(BackupRunStatus.Cancelled, (await Run("a444")).Status);
        Assert.Equal("a444", File.ReadAllText(Path.Combine(Directory.GetDirectories(snapshots).Max()!, "a.txt")));
    }

    [Fact]
    public async Task Incremental_layout_migration_keeps_a_second_sources_differing_file_and_a_file_gone_after_the_scan_fails_alone()
    {
        await using var host = new EngineHost();
        var ws = await host.AddWorkspaceAsync(w => w.BackupMethod = BackupMethod.Incremental);
        var src = ws.SourceFolders[0];
        // The second source is added only to the in-memory workspace given to the run. It is an
        // empty folder named other.
        ws.SourceFolders.Add(Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(src)!, "other")).FullName);
        var old = Path.Combine(ws.NasDestinationPath, "_snapshots", DateTimeOffset.UtcNow.AddMinutes(-1).ToString("yyyyMMdd_HHmmss"));
        // This old snapshot keeps each source's files under a folder named after that source, and
        // the two a.txt copies have different content and times.
        Write(Path.Combine(old, "src", "a.txt"), "one");
        Write(Path.Combine(old, "other", "a.txt"), "two", daysAgo: 1);
        Write(Path.Combine(src, "c.txt"), "c");
        Write(Path.Combine(old, "c.txt"), "c");
        // c.txt disappears after the scan, and that failure must not fail the run.
        host.Bus.ProgressUpdated += p => { if (p.Phase == "Copying" && p.FilesChecked == 0) File.Delete(Path.Combine(src, "c.txt")); };

        var run = await host.RunAsync(ws);

        Assert.Equal(BackupRunStatus.Succeeded, run.Status);
        // After the run, the src copy sits at the snapshot root beside c.txt, while the differing
        // other/a.txt stays in its folder.
        Assert.Equal(["a.txt", "c.txt", "other/a.txt"], Files(old));
    }
}
