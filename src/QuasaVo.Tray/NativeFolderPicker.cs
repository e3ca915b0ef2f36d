/*
 * Shows a modal folder browser that starts where FolderPickerInitialPath.Resolve points from the
 * caller's hint, and returns the selected path on OK or null on any other result.
 */
using System.Windows.Forms;
using QuasaVo.Engine;

namespace QuasaVo.Tray;

internal static class NativeFolderPicker
{
    public static string? Pick(string title, string? initialPath)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var startPath = FolderPickerInitialPath.Resolve(initialPath);

        using var dialog = new FolderBrowserDialog
        {
            Description = title,
            ShowNewFolderButton = true,
            SelectedPath = startPath
        };

        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    }
}
