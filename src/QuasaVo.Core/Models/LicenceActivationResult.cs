namespace QuasaVo.Core.Models;

/// <summary>
/// Outcome of validating or activating a licence key: the tier and expiry on success, the reason on failure.
/// </summary>
public sealed class LicenceActivationResult
{
    /// <summary>True when the key was accepted.</summary>
    public bool IsSuccess { get; private init; }

    /// <summary>Why the key was refused; null on success.</summary>
    public LicenceActivationError? Error { get; private init; }

    /// <summary>The tier the key grants; Free on failure.</summary>
    public LicenceTier Tier { get; private init; }

    /// <summary>When the key expires; null for a lifetime key or on failure.</summary>
    public DateTimeOffset? ExpiresAt { get; private init; }

    /// <summary>An accepted key granting <paramref name="tier"/> until <paramref name="expiresAt"/>.</summary>
    public static LicenceActivationResult Success(LicenceTier tier, DateTimeOffset? expiresAt)
        => new() { IsSuccess = true, Tier = tier, ExpiresAt = expiresAt };

    /// <summary>A refused key.</summary>
    public static LicenceActivationResult Fail(LicenceActivationError error)
        => new() { Error = error };
}
