namespace QuasaVo.Core.Models;

/// <summary>
/// Metadata about the latest available application release, sourced from an update manifest.
/// </summary>
public sealed class UpdateInfo
{
    /// <summary>Semantic version string of the latest release.</summary>
    public string Latest { get; init; } = string.Empty;

    /// <summary>Download URL for the latest release package.</summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>When true the user must upgrade before continuing to use the application.</summary>
    public bool Mandatory { get; init; }

    /// <summary>Human readable release notes displayed in the update notification.</summary>
    public string ReleaseNotes { get; init; } = string.Empty;
}
