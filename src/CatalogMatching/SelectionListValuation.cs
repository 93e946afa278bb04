/*
 * Holds init-only data for valuing candidates in a selection list: one record per ranked
 * candidate, with its process, score, status and rules, and one record for a top-three result.
 */
using System;
using System.Collections.Generic;

namespace ObroVex.CatalogMatching;

public sealed class SelectionListCandidateValuation
{
    public int Rank { get; init; }

    public string ProcessKey { get; init; }

    public string ProcessTitle { get; init; }

    public double Score { get; init; }

    public SelectionListValuationStatus ValuationStatus { get; init; }

    public SelectionListValuationRule ValuationRule { get; init; }

    public SelectionListSubprocessStatus SubprocessStatus { get; init; }

    /// <summary>
    /// Starts as an empty array, so callers that never set it can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> ValuationRuleIds { get; init; } = Array.Empty<string>();
}

public sealed class SelectionListTopThreeValuation
{
    public SelectionListTopThreeValuationStatus Status { get; init; }

    public SelectionListValuationRule Rule { get; init; }

    /// <summary>
    /// Like ValuationRuleIds, it defaults to an empty array when not set.
    /// </summary>
    public IReadOnlyList<string> RuleIds { get; init; } = Array.Empty<string>();
}

public enum SelectionListValuationStatus
{
}

public enum SelectionListValuationRule
{
}

public enum SelectionListSubprocessStatus
{
}

public enum SelectionListTopThreeValuationStatus
{
}
