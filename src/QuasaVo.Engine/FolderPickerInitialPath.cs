using System;
using System.IO;

namespace QuasaVo.Engine;

/// <summary>
/// Chooses where the folder picker opens. Also compiled into the net48 tray.
/// </summary>
public static class FolderPickerInitialPath
{
    /// <summary>
    /// The requested folder when it exists, else its nearest existing parent, else the user's
    /// Documents folder (also for a path that cannot be parsed).
    /// </summary>
    public static string Resolve(string? initialPath)
    {
        try
        {
            for (var path = initialPath?.Trim(); !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path))
            {
                if (Directory.Exists(path))
                    return path!;
            }
        }
        catch (ArgumentException)
        {
        }
        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}
