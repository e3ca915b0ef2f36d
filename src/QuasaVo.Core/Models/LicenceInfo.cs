namespace QuasaVo.Core.Models;

/// <summary>
/// The licence in force, as saved in the licence file.
/// </summary>
public sealed class LicenceInfo
{
    /// <summary>The tier the licence grants.</summary>
    public LicenceTier Tier { get; set; } = LicenceTier.Free;

    /// <summary>The activated key; null on the Free tier.</summary>
    public string? LicenceKey { get; set; }

    /// <summary>When the key was activated.</summary>
    public DateTimeOffset ActivatedAt { get; set; }

    /// <summary>When the key expires; null for a lifetime key.</summary>
    public DateTimeOffset? ExpiresAt { get; set; }
}
