namespace QuasaVo.Dashboard.Infrastructure;

/// <summary>
/// Display labels of the media categories the exclusion and inclusion rules offer.
/// </summary>
public static class MediaCategoryInfo
{
    /// <summary>Category value → label, as the rule dropdowns show them.</summary>
    public static IReadOnlyDictionary<string, string> Labels { get; } = new Dictionary<string, string>
    {
        ["Photos"] = "📷 Photos",
        ["RawPhotos"] = "📷 RAW Photos",
        ["Videos"] = "🎬 Videos",
        ["Audio"] = "🎵 Audio",
        ["Design"] = "🎨 Design files",
        ["Documents"] = "📄 Documents",
    };
}
