/*
 * Tests the watcher layer that starts, pauses, resumes, cancels, queues and reruns backups,
 * driving it through IBackupTrigger on a host whose EngineHostedService has been started.
 * StartedAsync saves one workspace with a single source file and then starts the service. Most
 * tests register PauseOnStart and NextCompletedAsync before triggering, because both listen for
 * bus events raised during the run. The last two tests build a WorkspaceWatcher themselves on a
 * workspace saved as disabled, so they can drive disposal and a trigger during a run on that
 * watcher alone.
 */
using Microsoft.Extensions.Logging.Abstractions;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Engine.Watching;
using static QuasaVo.Tests.Engine.EngineHost;

namespace QuasaVo.Tests.Engine;

public class FileWatcherManagerTests
{
    /// <summary>A host with its watchers started and one workspace holding a file to back up.</summary>
    private static async Task<(EngineHost Host, Workspace Ws)> StartedAsync(Action<Workspace>? edit = null, string? dbPath = null)
    {
        var host = new EngineHost(dbPath);
        var ws = await host.AddWorkspaceAsync(edit);
        Write(Path.Combine(ws.SourceFolders[0], "a.txt"), "a");
        // The service is started after the file is written and the workspace saved, so it finds
        // both.
        await host.Get<EngineHostedService>().StartAsync(CancellationToken.None);
        return (host, ws);
    }

    [Fact]
    public async Task Pause_holds_a_running_backup_until_resume()
    {
        var (host, ws) = await StartedAsync();
        await using var _ = host;
        // Both listeners are attached before the trigger, so neither event can be missed.
        var paused = host.PauseOnStart(ws.Id);
        var completed = host.NextCompletedAsync(ws.Id);

        await host.Trigger.TriggerNowAsync(ws.Id);
        await paused;
        // The delay gives a run that was not paused time to copy; the empty destination afterwards
        // shows the pause held.
        await Task.Delay(300);
        Assert.Contains(ws.Id, host.Trigger.GetPausedWorkspaceIds());
        Assert.Empty(Files(ws.NasDestinationPath));
        // The paused run's row still reads Running.
        Assert.Equal(BackupRunStatus.Running, (await host.LatestRunAsync(ws.Id))!.Status);

        await host.Trigger.ResumeRunAsync(ws.Id);
        Assert.Equal(BackupRunStatus.Succeeded, (await completed).Status);
        Assert.Equal(["a.txt"], Files(ws.NasDestinationPath));
        Assert.Empty(host.Trigger.GetPausedWorkspaceIds());
    }

    [Fact]
    public async Task Cancel_ends_the_run_Cancelled()
    {
        var (host, ws) = await StartedAsync();
        await using var _ = host;
        var paused = host.PauseOnStart(ws.Id);
        var completed = host.NextCompletedAsync(ws.Id);
        await host.Trigger.TriggerNowAsync(ws.Id);
        await paused;

        await host.Trigger.CancelRunAsync(ws.Id);

        Assert.Equal(BackupRunStatus.Cancelled, (await completed).Status);
        Assert.Equal(BackupRunStatus.Cancelled, (await host.LatestRunAsync(ws.Id))!.Status);
        // Cancelling before the first file leaves nothing copied.
        Assert.Empty(Files(ws.NasDestinationPath));
    }

    [Fact]
    public async Task Host_shutdown_interrupts_the_run_and_the_next_start_runs_it_again()
    {
        var (host, ws) = await StartedAsync();
        // The path is kept so a second host can reopen this host's database after it is disposed.
        var dbPath = Path.Combine(host.Dir, "quasavo.db");
        await using (host)
        {
            var paused = host.PauseOnStart(ws.Id);
            var interrupted = host.NextCompletedAsync(ws.Id);
            await host.Trigger.TriggerNowAsync(ws.Id);
            await paused;

            // ApplicationStopping is cancelled before the service stops, which makes the run end
            // as Interrupted instead of Cancelled.
            host.Lifetime.StopApplication();
            await host.Get<EngineHostedService>().StopAsync(CancellationToken.None);

            Assert.Equal(BackupRunStatus.Interrupted, (await interrupted).Status);
        }

        // The new host reopens the same database, and the workspace paths are absolute, so its
        // rerun copies into the same destination.
        await using var next = new EngineHost(dbPath);
        var rerun = next.NextCompletedAsync(ws.Id);
        await next.Get<EngineHostedService>().StartAsync(CancellationToken.None);
        Assert.Equal(BackupRunStatus.Succeeded, (await rerun).Status);
        Assert.Equal(["a.txt"], Files(ws.NasDestinationPath));
    }

    [Fact]
    public async Task A_run_waits_while_the_global_run_limit_is_reached_then_runs()
    {
        var (host, ws) = await StartedAsync();
        await using var _ = host;
        // The limit is changed on the in-memory settings after the service has started.
        host.Settings.Current.MaxConcurrentRuns = 1;
        var limiter = host.Get<IGlobalRunLimiter>();
        // Taking the only slot by hand stands in for a run of another workspace.
        Assert.True(limiter.TryAcquire());          // another workspace's run holds the only slot
        var completed = host.NextCompletedAsync(ws.Id);

        await host.Trigger.TriggerNowAsync(ws.Id);
        Assert.Contains(ws.Id, host.Trigger.GetQueuedWorkspaceIds());
        await Task.Delay(300);
        // While it waits for a slot, the queued workspace has no run row.
        Assert.Null(await host.LatestRunAsync(ws.Id));

        limiter.Release();
        Assert.Equal(BackupRunStatus.Succeeded, (await completed).Status);
        Assert.Empty(host.Trigger.GetQueuedWorkspaceIds());
        // An ActiveCount of zero shows that the run gave its slot back when it finished.
        Assert.Equal(0, limiter.ActiveCount);
    }

    [Fact]
    public async Task A_file_change_in_a_watched_source_starts_a_run_after_the_debounce()
    {
        // DebounceSeconds 1 is meant to delay the run by about a second after the write.
        var (host, ws) = await StartedAsync(w => { w.TriggerOnFileChanges = true; w.DebounceSeconds = 1; });
        await using var _ = host;
        var completed = host.NextCompletedAsync(ws.Id);
        var started = DateTime.UtcNow;
        DateTime? runStarted = null;
        // ??= records only the first start.
        host.Bus.RunStarted += r => runStarted ??= DateTime.UtcNow;

        Write(Path.Combine(ws.SourceFolders[0], "b.txt"), "b");

        Assert.Equal(BackupRunStatus.Succeeded, (await completed).Status);
        // The 0.9-second bound leaves a small margin under the one-second debounce for timer
        // coarseness.
        Assert.True(runStarted - started >= TimeSpan.FromSeconds(0.9));
        Assert.Equal(["a.txt", "b.txt"], Files(ws.NasDestinationPath));
    }

    [Fact]
    public async Task A_watcher_disposed_mid_run_by_a_workspace_edit_ends_its_run_without_error()
    {
        var (host, ws) = await StartedAsync(w => w.IsEnabled = false);
        await using var _ = host;
        var watcher = new WorkspaceWatcher(ws, host.Services, NullLogger<WorkspaceWatcher>.Instance, host.Get<IGlobalRunLimiter>());
        var completed = host.NextCompletedAsync(ws.Id);
        // What FileWatcherManager.AddOrReplace does to the old watcher when the workspace is saved mid-run.
        host.Bus.RunStarted += _ => watcher.Dispose();

        await watcher.TriggerNowAsync();

        // WaitForCurrentRunAsync still returns after disposal, and the run ends Cancelled instead
        // of failing.
        await watcher.WaitForCurrentRunAsync();
        Assert.Equal(BackupRunStatus.Cancelled, (await completed).Status);
    }

    [Fact]
    public async Task A_trigger_during_a_run_leaves_WaitForCurrentRunAsync_on_that_run()
    {
        var (host, ws) = await StartedAsync(w => w.IsEnabled = false);
        await using var _ = host;
        using var watcher = new WorkspaceWatcher(ws, host.Services, NullLogger<WorkspaceWatcher>.Instance, host.Get<IGlobalRunLimiter>());
        var paused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the first run is paused; the guard lets the follow-up run start freely.
        host.Bus.RunStarted += _ => { if (paused.Task.IsCompleted) return; watcher.PauseAsync().Wait(); paused.SetResult(); };
        await watcher.TriggerNowAsync();
        await paused.Task;

        await watcher.TriggerNowAsync();     // meets the run holding the lock: a follow-up is noted
        var wait = watcher.WaitForCurrentRunAsync();
        await Task.Delay(300);

        // The wait stays pending while the paused run holds.
        Assert.False(wait.IsCompleted);
        watcher.ResumeRun();
        await wait;
        // A second wait covers the follow-up run that the trigger noted, so the latest row belongs
        // to that completed run.
        await watcher.WaitForCurrentRunAsync();
        Assert.Equal(BackupRunStatus.Succeeded, (await host.LatestRunAsync(ws.Id))!.Status);
    }
}
