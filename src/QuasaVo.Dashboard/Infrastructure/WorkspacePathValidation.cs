namespace QuasaVo.Dashboard.Infrastructure;

/// <summary>
/// The check every source and destination path passes before a workspace is saved.
/// </summary>
public static class WorkspacePathValidation
{
    private static readonly Environment.SpecialFolder[] SystemFolders =
    [
        Environment.SpecialFolder.Windows,
        Environment.SpecialFolder.System,
        Environment.SpecialFolder.ProgramFiles,
        Environment.SpecialFolder.ProgramFilesX86,
    ];

    /// <summary>
    /// Returns null for a usable path, otherwise the message to show: the path must be a full
    /// path, not an administrative share (\\server\C$) and not inside a system folder.
    /// </summary>
    public static Task<string?> ValidateWorkspacePathAsync(string path)
    {
        var trimmed = path.Trim().TrimEnd('\\', '/');
        var parts = trimmed.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        string? error = null;
        if (trimmed.StartsWith(@"\\") && parts.Length > 1 && parts[1].EndsWith('$'))
            error = $"{path} is an administrative share. Use a normal shared folder, such as \\\\NAS\\Backups.";
        else if (!trimmed.StartsWith(@"\\") && !Path.IsPathFullyQualified(trimmed + Path.DirectorySeparatorChar))
            error = $"{path} is not a full path. Enter a full path, such as D:\\Backups or \\\\NAS\\Backups.";
        else if (SystemFolders.Select(Environment.GetFolderPath).Any(sys => sys.Length > 0 &&
                     (trimmed.Equals(sys, StringComparison.OrdinalIgnoreCase) ||
                      trimmed.StartsWith(sys + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))))
            error = $"{path} is a system folder and can't be used for backups. Choose another folder.";
        return Task.FromResult(error);
    }
}
