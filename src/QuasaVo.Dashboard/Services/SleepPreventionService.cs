/*
 * Bus handlers count active runs and, when the count goes from 0 to 1 or falls back to 0,
 * recompute a volatile flag and signal an event. A background worker wakes on that signal, or
 * after 60 seconds, and applies the flag with SetThreadExecutionState. Execution state belongs to
 * the calling thread, so every call happens on the worker. StopAsync sets _stopping and signals,
 * and the loop releases the state on its way out. Dispose frees the event, so it belongs after
 * StopAsync.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuasaVo.Dashboard.Services;

/// <summary>
/// Keeps the system awake for the duration of any running backup when the
/// PreventSleep setting is enabled, using SetThreadExecutionState.
/// A dedicated thread holds the execution state and re-asserts it
/// periodically until all runs have completed.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SleepPreventionService : IHostedService, IDisposable
{
    private readonly IBackupEventBus _bus;
    private readonly IAppSettingsService _settings;
    private readonly ILogger<SleepPreventionService> _logger;
    private int _activeRuns;
    /// <summary>
    /// Set by UpdateSleepState or StopAsync and reset by the worker after each wake.
    /// </summary>
    private readonly ManualResetEventSlim _stateChanged = new(false);
    /// <summary>
    /// Written by the event handlers and read by the worker; volatile so the worker sees the latest
    /// value.
    /// </summary>
    private volatile bool _shouldPreventSleep;
    private volatile bool _stopping;
    private Thread? _workerThread;

    [Flags]
    private enum EXECUTION_STATE : uint
    {
        /// <summary>
        /// ES_CONTINUOUS keeps the flags in force until the next call: paired with
        /// ES_SYSTEM_REQUIRED it holds off idle sleep, and passed alone it clears that requirement.
        /// </summary>
        ES_CONTINUOUS       = 0x80000000,
        ES_SYSTEM_REQUIRED  = 0x00000001,
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

    public SleepPreventionService(IBackupEventBus bus,
        IAppSettingsService settings, ILogger<SleepPreventionService> logger)
    {
        _bus = bus;
        _settings = settings;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _bus.RunStarted += OnRunStarted;
        _bus.RunCompleted += OnRunCompleted;
        
        _workerThread = new Thread(WorkerLoop) 
        { 
            IsBackground = true, 
            Name = "SleepPrevention" 
        };
        _workerThread.Start();
        
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _bus.RunStarted -= OnRunStarted;
        _bus.RunCompleted -= OnRunCompleted;
        
        _stopping = true;
        _stateChanged.Set();
        
        // Waits at most 2 seconds; the thread is a background thread, so it cannot keep the
        // process alive past that.
        _workerThread?.Join(TimeSpan.FromSeconds(2));
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _stateChanged.Dispose();
    }

    private void OnRunStarted(BackupRun _)
    {
        // Only the first of overlapping runs recomputes, and PreventSleep is read at that moment,
        // so a change mid-run applies from the next 0 to 1 transition.
        if (Interlocked.Increment(ref _activeRuns) == 1)
            UpdateSleepState();
    }

    private void OnRunCompleted(BackupRun _)
    {
        var remaining = Interlocked.Decrement(ref _activeRuns);
        // Recomputes only when the count reaches zero. An extra completion that drives it negative
        // is clamped back to 0, unless a run has started since.
        if (remaining <= 0)
        {
            // Resets only if the count still equals remaining: at -1 it becomes 0, but if a start
            // already raised it to 0 the exchange does nothing.
            Interlocked.CompareExchange(ref _activeRuns, 0, remaining);
            UpdateSleepState();
        }
    }

    private void UpdateSleepState()
    {
        // With two runs active and PreventSleep true this is true; at zero runs it is false
        // regardless of the setting.
        _shouldPreventSleep = _activeRuns > 0 && _settings.Current.PreventSleep;
        _stateChanged.Set();
    }

    private void WorkerLoop()
    {
        bool currentlyActive = false;
        
        while (!_stopping)
        {
            // Wakes on a signal or after 60 seconds, so an active request is re-asserted at least
            // once a minute.
            _stateChanged.Wait(TimeSpan.FromSeconds(60));
            _stateChanged.Reset();
            
            if (_shouldPreventSleep)
            {
                if (!currentlyActive)
                {
                    _logger.LogInformation(
                        "SleepPrevention: engaging - system will stay awake during backup");
                }
                
                SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED);
                currentlyActive = true;
            }
            else
            {
                if (currentlyActive)
                {
                    _logger.LogInformation(
                        "SleepPrevention: releasing - system may sleep normally");
                        
                    // Cleared only on the active-to-inactive change, so idle wakeups make no
                    // system call.
                    SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
                    currentlyActive = false;
                }
            }
        }
        
        // Clean up before exiting worker loop
        SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
    }
}
