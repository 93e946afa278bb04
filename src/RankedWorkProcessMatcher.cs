using System.Security.Cryptography;
using System.Text.Json;

namespace ObroVex;

public sealed class WorkProcessRules
{
    /// <summary>
    /// Default schema version for rules files that omit it.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string CatalogIdentitySha256 { get; set; } = "";
    /// <summary>
    /// Default score and margin floors used when the rules file gives none.
    /// </summary>
    public double MinimumScore { get; set; } = 3;
    public double MinimumMargin { get; set; } = 2;
    public List<WorkProcessRule> Rules { get; set; } = new();
}

public sealed class WorkProcessRule
{
    public string Id { get; set; } = "";
    public string Family { get; set; } = "";
    /// <summary>
    /// Defaults applied when a rule omits effect or match mode.
    /// </summary>
    public string Effect { get; set; } = "support";
    public string MatchMode { get; set; } = "phrase";
    public string Pattern { get; set; } = "";
    public List<string> ExcludePatterns { get; set; } = new();
    /// <summary>
    /// Process keys that this rule's evidence applies to.
    /// </summary>
    public List<string> WorkProcessKeys { get; set; } = new();
    public string Source { get; set; } = "";
    public string ReviewStatus { get; set; } = "";
}

/// <summary>
/// StrongEvidence marks a candidate backed by strong rule evidence rather than score alone.
/// </summary>
public sealed record RankedWorkProcessCandidate(string Key, string SourceRecordId, string Name, double Score, bool StrongEvidence);

public sealed record WorkProcessRuleEvidence(
    string RuleRef,
    string WorkProcessKey,
    string FamilyRef,
    int Page,
    double Contribution,
    string Reason);
