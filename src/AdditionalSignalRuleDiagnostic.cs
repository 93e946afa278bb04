/*
 * Carries diagnostics for one rule: three identifying strings fixed at construction and a set of
 * integer counters that only code in the same assembly can update.
 */
namespace ObroVex;

public sealed class AdditionalSignalRuleDiagnostic
{
    /// <summary>
    /// These strings default to empty rather than null, so readers need no null checks; they can be
    /// set only in an object initializer.
    /// </summary>
    public string RuleRef { get; init; } = "";
    public string CategoryRef { get; init; } = "";
    public string DetectorKind { get; init; } = "";
    /// <summary>
    /// Every counter starts at zero, and nothing here checks ranges or relations between counters.
    /// </summary>
    public int SuppliedPages { get; internal set; }
    public int EligiblePages { get; internal set; }
    public int NonemptyEligiblePages { get; internal set; }
    public int PatternMatches { get; internal set; }
    public int MatchesOverMaximumSpan { get; internal set; }
    public int MaximumDistinctValuesOnPage { get; internal set; }
    public int WindowStartsEvaluated { get; internal set; }
    public int MaximumDistinctValuesInWindow { get; internal set; }
    public int InsufficientDistinctWindows { get; internal set; }
    public int FieldAnchorMatches { get; internal set; }
    public int FieldCodeMatches { get; internal set; }
    public int FieldWindowsWithoutCode { get; internal set; }
    public int ContextChecks { get; internal set; }
    public int RequiredContextRejected { get; internal set; }
    public int ExcludedContextRejected { get; internal set; }
    public int AcceptedWindows { get; internal set; }
    public int MatchedProcesses { get; internal set; }
}
