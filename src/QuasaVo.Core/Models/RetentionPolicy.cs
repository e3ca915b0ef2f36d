namespace QuasaVo.Core.Models;

/// <summary>
/// Defines how many historical backup versions to keep and for how long.
/// </summary>
public sealed class RetentionPolicy
{
    /// <summary>Maximum number of dated version subfolders to retain. Zero means unlimited.</summary>
    public int MaxVersions { get; init; } = 10;

    /// <summary>Maximum age in days for any retained version. Null means no age limit.</summary>
    public int? MaxAgeDays { get; init; } = 90;

    /// <summary>Built in default policy used when none is explicitly configured.</summary>
    public static RetentionPolicy Default => new()
    {
        MaxVersions = 10,
        MaxAgeDays  = 90,
    };

    /// <summary>Keeps up to 30 versions with no age limit, suitable for frequently changing files.</summary>
    public static RetentionPolicy HighFrequency => new()
    {
        MaxVersions = 30,
        MaxAgeDays  = null,
    };

    /// <summary>Keeps only the 5 most recent versions from the last 30 days.</summary>
    public static RetentionPolicy Compact => new()
    {
        MaxVersions = 5,
        MaxAgeDays  = 30,
    };

    /// <summary>Retains every version indefinitely with no cap.</summary>
    public static RetentionPolicy Unlimited => new()
    {
        MaxVersions = 0,
        MaxAgeDays  = null,
    };
}
