using QuasaVo.Core.Models;

namespace QuasaVo.Core.Abstractions;

/// <summary>
/// Interface for interacting with a network-attached storage (NAS).
/// </summary>
public interface INasClient
{
    /// <summary>
    /// Tests the connection to the specified path.
    /// </summary>
    /// <param name="path">The path to test.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>True if the connection is successful, false otherwise.</returns>
    Task<bool> TestConnectionAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Ensures that the directory at the specified path exists.
    /// </summary>
    /// <param name="path">The path to the directory.</param>
    /// <param name="ct">A cancellation token.</param>
    Task EnsureDirectoryAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Copies a file from one path to another.
    /// </summary>
    /// <param name="sourcePath">The source file path.</param>
    /// <param name="destinationPath">The destination file path.</param>
    /// <param name="ct">A cancellation token.</param>
    Task CopyFileAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken ct = default);

    /// <summary>
    /// Deletes the file at the specified path.
    /// </summary>
    /// <param name="path">The path to the file.</param>
    /// <param name="ct">A cancellation token.</param>
    Task DeleteFileAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Lists all files in the specified directory.
    /// </summary>
    /// <param name="path">The path to the directory.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>A list of file paths.</returns>
    Task<IReadOnlyList<string>> ListFilesAsync(
        string path, CancellationToken ct = default);

    /// <summary>
    /// Gets the last write time of the file at the specified path.
    /// </summary>
    /// <param name="path">The path to the file.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The last write time, or null if not found.</returns>
    Task<DateTimeOffset?> GetLastWriteTimeAsync(
        string path, CancellationToken ct = default);

    /// <summary>
    /// Lists all directories in the specified directory.
    /// </summary>
    /// <param name="path">The path to the directory.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>A list of directory paths.</returns>
    Task<IReadOnlyList<string>> ListDirectoriesAsync(
        string path, CancellationToken ct = default);

    /// <summary>
    /// Deletes the directory at the specified path.
    /// </summary>
    /// <param name="path">The path to the directory.</param>
    /// <param name="ct">A cancellation token.</param>
    Task DeleteDirectoryAsync(string path, CancellationToken ct = default);

    /// <summary>
    /// Gets the information for the file at the specified path.
    /// </summary>
    /// <param name="path">The path to the file.</param>
    /// <param name="ct">A cancellation token.</param>
    /// <returns>The file information.</returns>
    Task<NasFileInfo> GetFileInfoAsync(string path, CancellationToken ct = default);
}
