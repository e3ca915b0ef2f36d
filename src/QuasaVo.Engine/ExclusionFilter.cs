using System.Text.RegularExpressions;
using QuasaVo.Core.Models;

namespace QuasaVo.Engine;

/// <summary>
/// Decides which scanned files a workspace's exclusion rules leave out of a run. A file is
/// excluded when any rule matches it; extensions, names and patterns compare case-insensitively.
/// </summary>
public sealed class ExclusionFilter
{
    /// <summary>Extensions of each media category the dashboard offers.</summary>
    private static readonly Dictionary<string, string[]> MediaCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Photos"]    = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".heif", ".webp"],
        ["RawPhotos"] = [".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".dng", ".raf", ".orf", ".rw2", ".pef", ".srw", ".3fr", ".iiq"],
        ["Videos"]    = [".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".mpg", ".mpeg", ".mts", ".m2ts", ".mxf", ".webm", ".braw", ".r3d"],
        ["Audio"]     = [".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".aif", ".aiff", ".wma", ".opus"],
        ["Design"]    = [".psd", ".psb", ".ai", ".indd", ".idml", ".eps", ".svg", ".xd", ".fig", ".sketch", ".afdesign", ".afphoto", ".afpub"],
        ["Documents"] = [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".rtf", ".txt", ".md", ".csv"],
    };

    private readonly List<Func<string, string, bool>> _matchers = [];
    private readonly HashSet<string> _folderNames = new(StringComparer.OrdinalIgnoreCase);

    public ExclusionFilter(IEnumerable<ExclusionRule> rules)
        : this(rules.Select(r => (r.Type, r.Value))) { }

    /// <summary>
    /// Rules with a blank or unreadable value, and the Dashboard-only backup-history and
    /// backup-space types, match nothing and are dropped. Day rules count from now.
    /// </summary>
    internal ExclusionFilter(IEnumerable<(ExclusionRuleType Type, string Value)> rules)
    {
        var now = DateTime.UtcNow;
        foreach (var (type, raw) in rules)
        {
            var value = raw?.Trim() ?? string.Empty;
            if (value.Length == 0) continue;
            switch (type)
            {
                case ExclusionRuleType.FileExtension:
                    var extensions = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(e => e.StartsWith('.') ? e : "." + e).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    _matchers.Add((full, _) => extensions.Contains(Path.GetExtension(full)));
                    break;
                case ExclusionRuleType.FolderName:
                    _folderNames.Add(value);
                    _matchers.Add((_, rel) => rel.Split('/', '\\').SkipLast(1).Any(s => s.Equals(value, StringComparison.OrdinalIgnoreCase)));
                    break;
                case ExclusionRuleType.GlobPattern:
                    // "**/" spans any folders, "*" and "?" stay within one name; a pattern without
                    // a slash is matched against the file name alone.
                    var glob = value.Replace('\\', '/');
                    var regex = new Regex("^" + Regex.Escape(glob).Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*")
                        .Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$", RegexOptions.IgnoreCase);
                    _matchers.Add(glob.Contains('/')
                        ? (_, rel) => regex.IsMatch(rel.Replace('\\', '/'))
                        : (full, _) => regex.IsMatch(Path.GetFileName(full)));
                    break;
                case ExclusionRuleType.MaxFileSizeBytes when long.TryParse(value, out var maxBytes):
                    _matchers.Add((full, _) => new FileInfo(full).Length > maxBytes);
                    break;
                case ExclusionRuleType.MediaCategory when MediaCategories.TryGetValue(value, out var media):
                    _matchers.Add((full, _) => media.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase));
                    break;
                case ExclusionRuleType.FileOlderThanDays when int.TryParse(value, out var olderDays):
                    _matchers.Add((full, _) => File.GetLastWriteTimeUtc(full) < now.AddDays(-olderDays));
                    break;
                case ExclusionRuleType.FileNewerThanDays when int.TryParse(value, out var newerDays):
                    _matchers.Add((full, _) => File.GetLastWriteTimeUtc(full) > now.AddDays(-newerDays));
                    break;
            }
        }
    }

    /// <summary>True when no rule can match, so callers may skip the filter.</summary>
    public bool IsEmpty => _matchers.Count == 0;

    /// <summary>True when any rule matches the file at <paramref name="fullPath"/>.</summary>
    public bool IsExcluded(string fullPath, string relativePath) => _matchers.Any(m => m(fullPath, relativePath));

    /// <summary>True when a folder-name rule names this folder, so its whole subtree can be skipped.</summary>
    public bool IsFolderExcluded(string folderName) => _folderNames.Contains(folderName);
}
