using Microsoft.Extensions.Logging;
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;

namespace QuasaVo.Engine;

/// <summary>
/// Copies and deletes at the destination. A failure while the destination is reachable is that
/// file's error; a failure while it is away sets the run to WaitingForDestination, checks every
/// <see cref="RetryIntervalSeconds"/> until it is back (status Running again, operation retried)
/// and aborts the run once <see cref="MaxWaitMinutes"/> have passed.
/// </summary>
public static class NasOperationRetry
{
    /// <summary>Seconds between reachability checks while the destination is away.</summary>
    public static int RetryIntervalSeconds { get; set; } = 30;

    /// <summary>Minutes to wait for the destination before the run is aborted; 0 aborts at once.</summary>
    public static int MaxWaitMinutes { get; set; } = 10;

    /// <summary>Copies one file, reporting a "Written" or an "Error" entry.</summary>
    public static async Task CopyWithRetryAsync(
        INasClient nas, string localPath, string nasPath, string relativePath, string destinationPath,
        Func<BackupRunStatus, CancellationToken, Task> onStatusChange, Action<BackupRunFileEntry> onSuccess,
        Action<string> onError, ILogger logger, CancellationToken ct)
    {
        if (await RunAsync(() => nas.CopyFileAsync(localPath, nasPath, ct), nas, relativePath, destinationPath,
                onStatusChange, onSuccess, onError, logger, ct))
            onSuccess(new BackupRunFileEntry(relativePath, "Written", new FileInfo(localPath).Length));
    }

    /// <summary>Deletes one destination file, reporting a "Deleted" or an "Error" entry; true when deleted.</summary>
    public static async Task<bool> DeleteWithRetryAsync(
        INasClient nas, string nasPath, string relativePath, string destinationPath,
        Func<BackupRunStatus, CancellationToken, Task> onStatusChange, Action<BackupRunFileEntry> onSuccess,
        Action<string> onError, ILogger logger, CancellationToken ct)
    {
        if (!await RunAsync(() => nas.DeleteFileAsync(nasPath, ct), nas, relativePath, destinationPath,
                onStatusChange, onSuccess, onError, logger, ct))
            return false;
        onSuccess(new BackupRunFileEntry(relativePath, "Deleted", 0));
        return true;
    }

    private static async Task<bool> RunAsync(
        Func<Task> operation, INasClient nas, string relativePath, string destinationPath,
        Func<BackupRunStatus, CancellationToken, Task> onStatusChange, Action<BackupRunFileEntry> onEntry,
        Action<string> onError, ILogger logger, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                await operation();
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (await nas.TestConnectionAsync(destinationPath, ct))
                {
                    logger.LogWarning(ex, "Could not process {File}", relativePath);
                    onEntry(new BackupRunFileEntry(relativePath, "Error", 0, ex.Message));
                    onError($"{relativePath}: {ex.Message}");
                    return false;
                }

                logger.LogWarning("Destination {Dest} unreachable - waiting up to {Minutes} min for it to return",
                    destinationPath, MaxWaitMinutes);
                await onStatusChange(BackupRunStatus.WaitingForDestination, ct);
                var deadline = DateTime.UtcNow.AddMinutes(MaxWaitMinutes);
                while (!await nas.TestConnectionAsync(destinationPath, ct))
                {
                    if (DateTime.UtcNow >= deadline)
                        throw new IOException($"Destination '{destinationPath}' was unreachable for more than {MaxWaitMinutes} minute(s); backup aborted.", ex);
                    await Task.Delay(TimeSpan.FromSeconds(RetryIntervalSeconds), ct);
                }
                logger.LogInformation("Destination {Dest} is back - resuming", destinationPath);
                await onStatusChange(BackupRunStatus.Running, ct);
            }
        }
    }
}
