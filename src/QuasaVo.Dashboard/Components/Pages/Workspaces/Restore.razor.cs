/*
 * Code-behind for a Blazor page that lets a user browse the timestamped snapshot folders of an
 * incremental-backup workspace on the NAS, preview a file inside one, and copy it back into the
 * workspace's source folders. Initialization loads the workspace and its snapshot list. Selecting
 * a snapshot lists its files and clears the preview, and selecting a file fills the preview
 * fields. ConfirmRestore stages a file and ExecuteRestore copies it, and both use
 * FindDestinationPath to choose where the file lands. The private fields carry state between these
 * handlers, and the static helpers turn sizes, extensions and snapshot folder names into display
 * text.
 */
using QuasaVo.Core.Abstractions;
using QuasaVo.Core.Models;
using QuasaVo.Engine.Strategies;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace QuasaVo.Dashboard.Components.Pages.Workspaces;

[Route("/workspaces/{Id:guid}/restore")]
public partial class Restore : ComponentBase
{
    /// <summary>
    /// Bound from the route segment, which the guid constraint only matches for a valid Guid.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    [Inject] IStringLocalizer<Restore>  L              { get; set; } = null!;
    [Inject] INasClient                  NasClient      { get; set; } = null!;
    [Inject] IWorkspaceRepository        WorkspaceRepo  { get; set; } = null!;

    /// <summary>
    /// Stays null when no workspace has this Id, which makes ExecuteRestore and FindDestinationPath
    /// do nothing.
    /// </summary>
    private Workspace?     _workspace;
    private List<string>   _snapshots         = [];   // snapshot folder paths, newest first
    private string?        _selectedSnapshot;         // path of selected _snapshots/TIMESTAMP folder
    private List<string>   _snapshotFiles     = [];   // all files inside the selected snapshot (relative paths)
    private string?        _confirmFile;              // file path staged for restore
    private string?        _confirmRelativePath;      // relative path of that file
    private bool           _confirmFileExistsInSource; // true = restoring an older version; false = restoring a deleted file
    /// <summary>
    /// Starts true so the page is in its loading state until OnInitializedAsync finishes.
    /// </summary>
    private bool           _loading      = true;
    private bool           _restoring    = false;
    private string?        _restoreMessage;
    private bool           _restoreError = false;

    // File preview state
    private string?        _previewFile;                           // full path of the currently previewed file
    private NasFileInfo?   _previewInfo;                           // metadata from NAS
    private bool           _previewLoading      = false;           // true while fetching preview data
    private string?        _previewImageUrl;                       // relative web URL for image preview
    private string?        _previewText;                           // text content for text file preview
    private string?        _previewContentMessage;                 // explanation when preview is unavailable

    protected override async Task OnInitializedAsync()
    {
        // If the workspace is missing or not incremental, _snapshots stays empty.
        _workspace = await WorkspaceRepo.GetByIdAsync(Id);
        if (_workspace is not null && _workspace.BackupMethod == BackupMethod.Incremental)
        {
            var snapshotsRoot  = Path.Combine(_workspace.NasDestinationPath, IncrementalBackupStrategy.SnapshotFolderName);
            var snapshotDirs   = await NasClient.ListDirectoriesAsync(snapshotsRoot);
            // Paths share the same root, so this string sort effectively orders by folder name;
            // with names starting yyyyMMdd_HHmmss, descending text order is newest first.
            _snapshots         = snapshotDirs.OrderByDescending(d => d).ToList();
        }
        _loading = false;
    }

    private async Task SelectSnapshot(string snapshotPath)
    {
        _selectedSnapshot = snapshotPath;
        _restoreMessage   = null;
        // Cleared before the await so the previous snapshot's list and preview are not shown while
        // the new listing loads.
        _snapshotFiles    = [];
        _previewFile           = null;
        _previewInfo           = null;
        _previewImageUrl       = null;
        _previewText           = null;
        _previewContentMessage = null;
        var files = await NasClient.ListFilesAsync(snapshotPath);
        _snapshotFiles = files.OrderBy(f => f).ToList();
    }

    private async Task SelectFile(string fullPath)
    {
        // Toggle off if already selected
        if (_previewFile == fullPath)
        {
            // A second click on the previewed file closes the preview by resetting every preview
            // field.
            _previewFile           = null;
            _previewInfo           = null;
            _previewImageUrl       = null;
            _previewText           = null;
            _previewContentMessage = null;
            return;
        }

        _previewFile           = fullPath;
        _previewInfo           = null;
        _previewImageUrl       = null;
        _previewText           = null;
        _previewContentMessage = null;
        // The finally block resets this flag on every exit, including the early returns and any
        // exception from GetFileInfoAsync, which is not caught here.
        _previewLoading        = true;

        try
        {
            _previewInfo = await NasClient.GetFileInfoAsync(fullPath);

            if (_previewInfo is null)
            {
                _previewContentMessage = "File not found in this snapshot.";
                return;
            }

            // The limit is 5 MiB (5,242,880 bytes); a 6,000,000-byte file gets "File too large to
            // preview (5.7 MB)".
            if (_previewInfo.SizeBytes > 5 * 1024 * 1024)
            {
                _previewContentMessage = $"File too large to preview ({FormatBytes(_previewInfo.SizeBytes)}).";
                return;
            }

            var ext = Path.GetExtension(fullPath).ToLowerInvariant();

            if (IsPreviewableImage(ext))
            {
                // The image is not read here; the path is URL-escaped into a query string so the
                // preview endpoint can fetch it.
                _previewImageUrl = $"/api/file-preview?path={Uri.EscapeDataString(fullPath)}";
            }
            else if (IsTextFile(ext))
            {
                // Text is read straight from the file system at fullPath, not through NasClient.
                _previewText = await File.ReadAllTextAsync(fullPath);
            }
            else
            {
                // ext[1..] drops the leading dot, so ".exe" gives "EXE"; a file with no extension
                // gets "this".
                var typeName = ext.Length > 1 ? ext[1..].ToUpperInvariant() : "this";
                _previewContentMessage = $"Preview not available for {typeName} files.";
            }
        }
        finally
        {
            _previewLoading = false;
        }
    }

    /// <summary>
    /// The caller lower-cases the extension, so ".PNG" matches too.
    /// </summary>
    private static bool IsPreviewableImage(string ext) => ext is
        ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or ".tif" or ".tiff" or ".svg";

    private static bool IsTextFile(string ext) => ext is
        ".txt" or ".log" or ".csv" or ".json" or ".xml" or ".cfg" or ".ini" or ".yml" or ".yaml" or ".md";

    private void ConfirmRestore(string fullPath, string relativePath)
    {
        _confirmFile         = fullPath;
        _confirmRelativePath = relativePath;
        _restoreMessage      = null;
        // Determine whether we're restoring an older version of a live file or recovering a deleted one.
        var destPath = FindDestinationPath(relativePath);
        // FindDestinationPath returns an existing copy first, so this is true only when some
        // source folder still holds the file; its fallback path normally does not exist, which
        // yields false.
        _confirmFileExistsInSource = destPath is not null && File.Exists(destPath);
    }

    private void CancelRestore()
    {
        _confirmFile         = null;
        _confirmRelativePath = null;
    }

    private async Task ExecuteRestore()
    {
        // Nothing is staged, or the workspace failed to load.
        if (_confirmFile is null || _workspace is null) return;
        _restoring = true;
        try
        {
            // The destination is recomputed here rather than taken from ConfirmRestore, so it
            // reflects the source folders as they are at the moment of the copy.
            var destination = FindDestinationPath(_confirmRelativePath!);

            if (destination is null)
            {
                _restoreMessage = $"Could not determine destination: no source folder matches '{_confirmRelativePath}'.";
                _restoreError   = true;
                return;
            }

            // The parent folder may no longer exist when a deleted file is recovered, so it is
            // created before copying.
            var destDir = Path.GetDirectoryName(destination)!;
            await NasClient.EnsureDirectoryAsync(destDir);
            await NasClient.CopyFileAsync(_confirmFile, destination);

            _restoreMessage = $"Restored: {_confirmRelativePath}";
            _restoreError   = false;
        }
        catch (Exception ex)
        {
            // The exception text is shown to the user; the page stays usable for another attempt.
            _restoreMessage = $"Restore failed: {ex.Message}";
            _restoreError   = true;
        }
        finally
        {
            // Clearing the staged file in every outcome closes the confirmation after success,
            // failure, or a missing destination alike.
            _restoring           = false;
            _confirmFile         = null;
            _confirmRelativePath = null;
        }
    }

    /// <summary>
    /// Returns the path where the restored file should land.
    /// Prefers the source folder that already contains the file (overwrite case);
    /// falls back to SourceFolders[0] for files that were deleted from the source.
    /// </summary>
    private string? FindDestinationPath(string relativePath)
    {
        // Example: with SourceFolders ["D:\A", "E:\B"] and "x\y.jpg", if only E:\B\x\y.jpg exists
        // it is returned; if neither exists, D:\A\x\y.jpg is; with no source folders the result is
        // null, which ExecuteRestore reports as an error.
        if (_workspace is null) return null;

        foreach (var sourceFolder in _workspace.SourceFolders)
        {
            var candidate = Path.Combine(sourceFolder, relativePath);
            if (File.Exists(candidate)) return candidate;
        }

        return _workspace.SourceFolders.Count > 0
            ? Path.Combine(_workspace.SourceFolders[0], relativePath)
            : null;
    }

    /// <summary>
    /// Maps an extension, lower-cased so matching ignores case, to a readable type name; unknown
    /// extensions fall through to the upper-cased extension, e.g. ".xyz" gives "XYZ file".
    /// </summary>
    private static string FileTypeLabel(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg"           => "JPEG image",
            ".png"                      => "PNG image",
            ".gif"                      => "GIF image",
            ".raw" or ".rw2" or ".cr2"
                or ".cr3" or ".nef"
                or ".arw" or ".orf"     => "RAW image",
            ".dng"                      => "DNG image",
            ".tif" or ".tiff"           => "TIFF image",
            ".heic" or ".heif"          => "HEIC image",
            ".psd"                      => "Photoshop file",
            ".ai"                       => "Illustrator file",
            ".mp3"                      => "MP3 audio",
            ".flac"                     => "FLAC audio",
            ".wav"                      => "WAV audio",
            ".aif" or ".aiff"           => "AIFF audio",
            ".aac"                      => "AAC audio",
            ".m4a"                      => "M4A audio",
            ".mp4"                      => "MP4 video",
            ".mov"                      => "QuickTime video",
            ".avi"                      => "AVI video",
            ".mkv"                      => "MKV video",
            ".prproj"                   => "Premiere project",
            ".aep"                      => "After Effects project",
            ".lrcat"                    => "Lightroom catalog",
            ".pdf"                      => "PDF document",
            ".docx"                     => "Word document",
            ".xlsx"                     => "Excel spreadsheet",
            ".rar" or ".zip" or ".7z"   => "Archive",
            ""                          => "File (no extension)",
            _                           => $"{ext[1..].ToUpperInvariant()} file",
        };
    }

    /// <summary>
    /// Uses binary units with one decimal below a gigabyte and two above: 1536 gives "1.5 KB",
    /// 3,221,225,472 gives "3.00 GB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024             => $"{bytes} B",
        < 1024 * 1024      => $"{bytes / 1024.0:F1} KB",
        < 1024 * 1024 * 1024 => $"{bytes / 1048576.0:F1} MB",
        _                  => $"{bytes / 1073741824.0:F2} GB",
    };

    /// <summary>
    /// Formats a snapshot folder name (yyyyMMdd_HHmmss) → "Wed 14 Jan 2026, 20:15:00"
    /// </summary>
    private static string FormatSnapshotDate(string? snapshotPath)
    {
        // A missing selection displays as "-".
        if (snapshotPath is null) return "-";

        // Only the first 15 characters are parsed, so a "_01" suffix is ignored. AssumeUniversal
        // without AdjustToUniversal yields local time, so the text shows the local clock; the null
        // provider makes parsing and day/month names use the current culture.
        var name = Path.GetFileName(snapshotPath);
        // Accept both: "20260314_201500" and "20260314_201500_01"
        if (name.Length >= 15 && DateTime.TryParseExact(
                name[..15], "yyyyMMdd_HHmmss", null, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
            return dt.ToString("ddd d MMM yyyy, HH:mm:ss");
        // Names that do not fit the pattern are shown unchanged.
        return name;
    }

    /// <summary>Returns a "x ago" string based on snapshot folder name.</summary>
    private static string FormatRelativeAge(string snapshotPath)
    {
        // Parsed the same way as FormatSnapshotDate; converting back to UTC before subtracting
        // keeps the age correct in any time zone.
        var name = Path.GetFileName(snapshotPath);
        if (name.Length >= 15 && DateTime.TryParseExact(
                name[..15], "yyyyMMdd_HHmmss", null, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
        {
            // The engine names snapshots in UTC; the parsed time is that moment in local time.
            var diff = DateTime.UtcNow - dt.ToUniversalTime();
            // Each unit is truncated: 90 minutes gives "1h ago", 45 days gives "1mo ago" because a
            // month is counted as 30 days.
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours   < 24) return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays    < 30) return $"{(int)diff.TotalDays}d ago";
            return $"{(int)(diff.TotalDays / 30)}mo ago";
        }
        // An unparseable name yields no age text at all.
        return "";
    }
}
