namespace QuasaVo.Core.Models;

/// <summary>
/// Metadata for a file or folder returned by <see cref="Abstractions.INasClient.GetFileInfoAsync"/>.
/// </summary>
/// <param name="Name">The file or folder name without path.</param>
/// <param name="SizeBytes">File size in bytes; zero for folder entries.</param>
/// <param name="LastModified">UTC timestamp of the last modification.</param>
public sealed record NasFileInfo(
    string Name,
    long SizeBytes,
    DateTimeOffset LastModified);
