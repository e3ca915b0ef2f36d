namespace QuasaVo.Core.Models;

/// <summary>
/// A rule that leaves matching files out of a backup.
/// </summary>
public sealed class ExclusionRule
{
    /// <summary>An empty rule, filled by its properties.</summary>
    public ExclusionRule() { }

    /// <summary>A rule of <paramref name="type"/> matching <paramref name="value"/>.</summary>
    public ExclusionRule(ExclusionRuleType type, string value, string? label = null)
    {
        Type = type;
        Value = value;
        Label = label;
    }

    /// <summary>How <see cref="Value"/> is matched.</summary>
    public ExclusionRuleType Type { get; set; }

    /// <summary>The extension, folder name, glob, size, category or day count.</summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>Optional friendly label.</summary>
    public string? Label { get; set; }
}
