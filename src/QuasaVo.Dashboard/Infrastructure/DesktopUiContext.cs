namespace QuasaVo.Dashboard.Infrastructure;

/// <summary>
/// Texts the pages show about the desktop folder dialog.
/// </summary>
public static class DesktopUiContext
{
    /// <summary>The hint shown when the folder dialog closed without a choice; the field keeps <paramref name="currentPath"/>.</summary>
    public static string PickCancelledHint(string? currentPath) => string.IsNullOrWhiteSpace(currentPath)
        ? "No folder was selected. Click Browse again, or type or paste the full path in the text field above."
        : $"No folder was selected, so the field still shows {currentPath}.";
}
