namespace ObroVex;

/// <summary>
/// additional-signals.json: schema 1, mode "rerank" or "shadow", and its rules.
/// </summary>
public sealed class AdditionalSignalConfiguration
{
    public int Schema { get; set; }
    public string Mode { get; set; } = "";
    public AdditionalSignalRule[] Rules { get; set; } = [];
}

public sealed class AdditionalSignalRule
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>
    /// "support" or "oppose".
    /// </summary>
    public string Effect { get; set; } = "";
    public double Weight { get; set; }
    public string[] ProcessKeys { get; set; } = [];
    /// <summary>
    /// One-based pages the rule reads; empty means every page.
    /// </summary>
    public int[] Pages { get; set; } = [];
    public int MaximumSpan { get; set; }
    public int MinimumDistinctMatches { get; set; }
    public int ContextRadius { get; set; }
    public string[] RequiredContext { get; set; } = [];
    public string[] ExcludedContext { get; set; } = [];
    public AdditionalSignalDetector Detector { get; set; } = new();
}

/// <summary>
/// Kind "phrases" or "patterns" matches its values; "fieldLookup" finds a field label among its
/// values and then an entry's code after it.
/// </summary>
public sealed class AdditionalSignalDetector
{
    public string Kind { get; set; } = "";
    public string[] Values { get; set; } = [];
    public AdditionalSignalLookupEntry[] Entries { get; set; } = [];
}

public sealed class AdditionalSignalLookupEntry
{
    public string Code { get; set; } = "";
    public string[] ProcessKeys { get; set; } = [];
}

public sealed record AdditionalSignalEvidence(string Algorithm, string ConfigurationSha256, string Mode,
    AdditionalSignalCandidate[] Candidates, AdditionalSignalHit[] Hits)
{
    public AdditionalSignalRuleDiagnostic[]? RuleDiagnostics { get; init; }
}

public sealed record AdditionalSignalHit(string RuleRef, string CategoryRef, string[] ProcessKeys, int Page, string Effect, double Weight);

public sealed record AdditionalSignalCandidate(string Label, double Support, double Oppose, int SupportRules, int OpposeRules,
    int StructuredSupport, int Categories);
