using System.IO.Enumeration;

namespace QuasaVo.Engine;

/// <summary>
/// Lists every file under a source folder, hidden ones included, skipping folders it cannot read
/// and not descending into folders an exclusion folder-name rule names.
/// </summary>
public static class SourceFileEnumerator
{
    /// <summary>
    /// The inclusion filter prunes nothing: any folder may hold an included file, so the caller
    /// applies it file by file, as it does the exclusion filter.
    /// </summary>
    public static IEnumerable<string> EnumerateFiles(
        string folder, InclusionFilter? inclusionFilter, ExclusionFilter? exclusionFilter, CancellationToken ct)
    {
        var files = new FileSystemEnumerable<string>(folder, (ref FileSystemEntry e) => e.ToFullPath(),
            new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
        {
            ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory,
            ShouldRecursePredicate = (ref FileSystemEntry e) =>
                exclusionFilter is null || !exclusionFilter.IsFolderExcluded(e.FileName.ToString()),
        };
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            yield return file;
        }
    }
}
