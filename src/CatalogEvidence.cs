namespace ObroVex;

/// <summary>
/// Catalog evidence for the hybrid ranker: candidates in rank order and the first score's margin
/// over the second.
/// </summary>
public sealed record CatalogEvidence(CatalogCandidate[] Candidates, double Margin)
{
    public AdditionalSignalEvidence? AdditionalSignals { get; init; }
}

public sealed record CatalogCandidate(string Label, int Rank, double Raw, int Positive, int Unique, int Content, bool Required);

public sealed record CatalogMatchDiagnostic(CatalogEvidence Evidence, CatalogProcessDiagnostic[] Processes);

public sealed record CatalogProcessDiagnostic(string ProcessKey, string Stage, int Rank, double RuleRawScore,
    int RuleDistinctPositiveSignals, int RuleUniquePositiveSignals, int ContentPositiveSignals,
    int RequiredSignalGroupsPresent, CatalogSignalDiagnostic[] Signals);

public sealed record CatalogSignalDiagnostic(string SignalRef, string Channel, bool Negative, double Contribution);
