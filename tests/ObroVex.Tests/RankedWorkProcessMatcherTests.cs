/*
 * Tests the ranked matcher against an in-memory catalog and rule file. The catalog has billing
 * with three subprocesses and contracts with one subprocess, renew, which has no source record.
 * Six rules, all mapped to billing subprocesses, give strong or support evidence by phrase or
 * regex. The shared matcher is built with the catalog's own identity hash. The tests check its
 * status, reason, score, margin and evidence for single, conflicting, close, support-only,
 * duplicated and excluded hits, and for parents without rules.
 */
using System.Text.Json;
using ObroVex;

namespace ObroVex.Tests;

public class RankedWorkProcessMatcherTests
{
    static readonly byte[] Catalog = JsonSerializer.SerializeToUtf8Bytes(new
    {
        processes = new object[]
        {
            new { processKey = "billing", subprocesses = new[] { "approve", "dispute", "pay" }.Select(k => new { subprocessKey = k, sourceRecordId = "R-" + k, name = k }) },
            new { processKey = "contracts", subprocesses = new[] { new { subprocessKey = "renew", name = "renew" } } }
        }
    }, ModelJson.Options);

    /// <summary>
    /// Each rule names exactly one work-process key, matches as a phrase by default and has no
    /// exclusions unless given.
    /// </summary>
    static object Rule(string id, string family, string effect, string pattern, string key, string matchMode = "phrase", string[]? excludePatterns = null)
        => new { id, family, effect, pattern, matchMode, excludePatterns = excludePatterns ?? [], workProcessKeys = new[] { key } };

    static readonly object[] Rules =
    [
        Rule("approve", "approve", "strong", "approve the invoice", "approve"),
        Rule("approved", "approve", "strong", "Approved  for payment", "approve"),
        Rule("approval", "hint", "support", "approval", "approve"),
        Rule("dispute", "dispute", "strong", "dispute", "dispute", excludePatterns: ["no dispute"]),
        Rule("run", "run", "support", @"pay(ment)? run", "pay", "regex"),
        Rule("transfer", "transfer", "support", "bank transfer", "pay")
    ];

    /// <summary>
    /// Wraps the rules with the catalog identity that the matcher checks against the catalog it is
    /// given.
    /// </summary>
    static byte[] File(string identity) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        schema = 1, id = "rules", version = "1", catalogIdentitySha256 = identity, rules = Rules
    }, ModelJson.Options);

    /// <summary>
    /// The identity is computed from the same catalog bytes, so this constructor call succeeds.
    /// </summary>
    static readonly RankedWorkProcessMatcher Matcher = new(File(RankedWorkProcessMatcher.Identity(Catalog)), Catalog);

    /// <summary>
    /// Pages are numbered from 1 in the order given.
    /// </summary>
    static WorkProcessRecognition Recognize(string parent, params string[] pages)
        => Matcher.Recognize(parent, pages.Select((text, i) => (i, text)).ToDictionary(p => p.i + 1, p => p.text));

    [Fact]
    public void ResolvesOneStrongDistinctAction()
    {
        var result = Recognize("billing", "Please approve the invoice.");

        // One strong hit scores 3 and, with no other candidate, the margin is the full 3.
        Assert.Equal(("Resolved", "STRONG_DISTINCT_ACTION", 3d, 3d), (result.Status, result.Reason, result.Score, result.Margin));
        Assert.Equal(new WorkProcessSuggestion("approve", "R-approve", "approve"), result.Candidates.Single());
    }

    [Fact]
    public void TwoStrongCandidatesOrAShortMarginAreAmbiguous()
    {
        var conflict = Recognize("billing", "Approve the invoice. We dispute the rest.");
        // Approve gets a strong 3, and pay gets two support hits from the payment run and the bank
        // transfer. The margin between them is only 1, so both stay as candidates.
        var close = Recognize("billing", "Approve the invoice.", "Payment run on Monday by bank transfer.");

        Assert.Equal(("Ambiguous", "CONFLICTING_ACTIONS"), (conflict.Status, conflict.Reason));
        Assert.Equal(("Ambiguous", "INSUFFICIENT_MARGIN", 1d), (close.Status, close.Reason, close.Margin));
        Assert.Equal(["approve", "pay"], close.Candidates.Select(c => c.Key));
    }

    [Fact]
    public void SupportAloneIsInsufficient()
    {
        var result = Recognize("billing", "Approval pending.");

        Assert.Equal(("InsufficientEvidence", "NO_STRONG_EVIDENCE"), (result.Status, result.Reason));
    }

    [Fact]
    public void OnlyOneHitCountsForAFamily()
    {
        // Both approve phrases match, but they share a family. Only one is counted, so the score
        // stays 3, not 6.
        var result = Recognize("billing", "Approve the invoice. It is approved for payment.");

        Assert.Equal(3, result.Score);
        Assert.Equal(["COUNTED", "FAMILY_DEDUPLICATED"], result.Evidence.Select(e => e.Reason).Order());
    }

    [Fact]
    public void AnExcludedPassageGivesNoEvidence()
    {
        // The exclude pattern "no dispute" covers the hit, so it is recorded as evidence but adds
        // nothing.
        var result = Recognize("billing", "There is no dispute.");

        Assert.Equal(("InsufficientEvidence", "NO_EVIDENCE"), (result.Status, result.Reason));
        Assert.Equal("PASSAGE_EXCLUDED", result.Evidence.Single().Reason);
    }

    [Fact]
    public void AParentWithoutRulesIsNotConfigured()
    {
        // Contracts is in the catalog but has no rules, while an unknown parent is not in the
        // catalog at all.
        Assert.Equal("NotConfigured", Recognize("contracts", "renew").Status);
        Assert.Equal("NO_MAIN_PROCESS", Recognize("unknown", "renew").Reason);
    }

    [Fact]
    public void RefusesRulesBoundToAnotherCatalogIdentity()
    {
        // A rule file bound to any other identity hash is refused when the matcher is built.
        Assert.Throws<InvalidDataException>(() => new RankedWorkProcessMatcher(File(ModelJson.Hash("other")), Catalog));
    }
}
