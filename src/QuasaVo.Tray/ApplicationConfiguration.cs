/*
 * Prepares Windows Forms styling and text rendering before any form is shown.
 */
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
