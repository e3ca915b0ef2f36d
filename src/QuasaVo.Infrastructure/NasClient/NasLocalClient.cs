/*
 * Exposes the INasClient operations against a directory reached through the local file system,
 * running System.IO calls and returning already-completed tasks; only the file copy does
 * asynchronous work. Listing, time and info lookups return empty lists or null for paths that
 * don't exist, and deletes skip them. The cancellation token reaches only the stream copy.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;

namespace QuasaVo.Infrastructure.NasClient;

public sealed class NasLocalClient : INasClient
{
    public Task<bool> TestConnectionAsync(string path, CancellationToken ct = default)
    {
        // Any exception from the check becomes false, so a connection test never throws to its
        // caller.
        try { return Task.FromResult(Directory.Exists(path)); }
        catch { return Task.FromResult(false); }
    }

    public Task EnsureDirectoryAsync(string path, CancellationToken ct = default)
    {
        // CreateDirectory also creates missing parent folders and does nothing when the folder
        // already exists.
        Directory.CreateDirectory(path);
        return Task.CompletedTask;
    }

    public async Task CopyFileAsync(string sourcePath, string destinationPath, CancellationToken ct = default)
    {
        // A destination with no parent directory, such as a root path, stops the copy with an
        // exception before anything is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? throw new InvalidOperationException($"Cannot determine directory for: {destinationPath}"));
        await using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // FileMode.Create overwrites an existing destination, truncating it first.
        await using var dst = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await src.CopyToAsync(dst, ct);
        // Closed first: its last buffered write would otherwise move the time set below.
        await dst.DisposeAsync();
        // Preserve LastWriteTimeUtc
        // Copies the source's modified time to the copy so a later comparison through
        // GetLastWriteTimeAsync sees both files as equal and does not copy again.
        File.SetLastWriteTimeUtc(destinationPath, File.GetLastWriteTimeUtc(sourcePath));
    }

    public Task DeleteFileAsync(string path, CancellationToken ct = default)
    {
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> ListFilesAsync(string path, CancellationToken ct = default)
    {
        if (!Directory.Exists(path)) return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        // Returns full paths from every subfolder, while ListDirectoriesAsync returns only direct
        // children.
        return Task.FromResult<IReadOnlyList<string>>(Directory.GetFiles(path, "*", SearchOption.AllDirectories));
    }

    public Task<DateTimeOffset?> GetLastWriteTimeAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path)) return Task.FromResult<DateTimeOffset?>(null);
        // The UTC time gets a zero offset, matching the value GetFileInfoAsync reports for the
        // same file.
        return Task.FromResult<DateTimeOffset?>(new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero));
    }

    public Task<IReadOnlyList<string>> ListDirectoriesAsync(string path, CancellationToken ct = default)
    {
        if (!Directory.Exists(path)) return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        return Task.FromResult<IReadOnlyList<string>>(Directory.GetDirectories(path));
    }

    public Task DeleteDirectoryAsync(string path, CancellationToken ct = default)
    {
        // Deletes the folder together with all its contents.
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        return Task.CompletedTask;
    }

    public Task<NasFileInfo?> GetFileInfoAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path)) return Task.FromResult<NasFileInfo?>(null);
        var info = new FileInfo(path);
        return Task.FromResult<NasFileInfo?>(new NasFileInfo(info.Name, info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)));
    }
}
