namespace QuasaVo.Core.Models;

/// <summary>
/// A rule that limits a backup to matching files.
/// </summary>
public sealed class InclusionRule
{
    /// <summary>An empty rule, filled by its properties.</summary>
    public InclusionRule() { }

    /// <summary>A rule of <paramref name="type"/> matching <paramref name="value"/>.</summary>
    public InclusionRule(ExclusionRuleType type, string value, string? label = null)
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
