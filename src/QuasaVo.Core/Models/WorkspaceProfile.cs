namespace QuasaVo.Core.Models;

/// <summary>
/// Represents the storage workspace profile. Used to category workspaces while browsing and later for 
/// intelligently suggesting exclusion rule packs. Photography is the initial profile since that's the core audience.
/// </summary>
public enum WorkspaceProfile
{
    /// <summary>
    /// Optimized for still-image storage and backup (RAW files, PSDs, JPEGs).
    /// </summary>
    Photography,

    /// <summary>
    /// Optimized for video production and archival (RAW video, project caches).
    /// </summary>
    Videography,

    /// <summary>
    /// Optimized for print, UI, and creative-design projects.
    /// </summary>
    Design,

    /// <summary>
    /// Optimized for audio and music-production source material (stems, sessions).
    /// </summary>
    Audio,

    /// <summary>
    /// Catch-all profile with no media-specific assumptions.
    /// </summary>
    General,

    /// <summary>
    /// Long-term storage of finished material that rarely changes.
    /// </summary>
    Archive,

    /// <summary>
    /// A working archive: finished material kept beside material that still changes.
    /// </summary>
    HybridArchive,

    /// <summary>
    /// Source code and developer projects (build output and dependency folders are noise).
    /// </summary>
    Development,
}
