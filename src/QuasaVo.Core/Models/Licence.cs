namespace QuasaVo.Core.Models;

/// <summary>
/// Represents the licensing tier that determines feature access in QuasaVo.
/// </summary>
public enum LicenceTier
{
    /// <summary>
    /// Free tier with 3 workspace limit and basic features.
    /// </summary>
    Free,

    /// <summary>
    /// Personal tier with unlimited workspaces and core features.
    /// </summary>
    Personal,

    /// <summary>
    /// Pro tier with all features including multi-destination, scheduling, and VSS.
    /// </summary>
    Pro,
}

/// <summary>
/// Describes why an offline licence activation was rejected.
/// Used by <see cref="Licence.TryActivateOffline"/> to give the UI a richer error message
/// than a simple boolean.
/// </summary>
public enum LicenceActivationError
{
    /// <summary>
    /// The signature did not verify against the embedded public key, the payload was
    /// malformed JSON, or it was missing required fields. Don't disclose which.
    /// </summary>
    InvalidKey,

    /// <summary>
    /// The signature was valid but the payload's expiry has passed.
    /// </summary>
    KeyExpired,
}
