using QuasaVo.Core.Models;

namespace QuasaVo.Engine;

/// <summary>
/// Limits a run to the files a workspace's inclusion rules name: a file is included when any rule
/// matches it, with the same rule types and matching as <see cref="ExclusionFilter"/>.
/// </summary>
public sealed class InclusionFilter
{
    private readonly ExclusionFilter _rules;

    public InclusionFilter(IEnumerable<InclusionRule> rules)
        => _rules = new ExclusionFilter(rules.Select(r => (r.Type, r.Value)));

    /// <summary>True when no rule can match, so every file is included.</summary>
    public bool IsEmpty => _rules.IsEmpty;

    /// <summary>True when any rule matches the file at <paramref name="fullPath"/>.</summary>
    public bool IsIncluded(string fullPath, string relativePath) => _rules.IsExcluded(fullPath, relativePath);
}
