/*
 * Checks the additional-signal rules through small rerank configurations built in code:
 * normalization, span and distinct-value limits, field lookup, context filters, page filters,
 * per-stage diagnostics and the refusal of bad configurations.
 */
using System.Text.Json;
using ObroVex;

namespace ObroVex.Tests;

public class AdditionalSignalsTests
{
    /// <summary>
    /// A catalog of two bare process keys, against which each rule's process keys are checked.
    /// </summary>
    static readonly byte[] Catalog = JsonSerializer.SerializeToUtf8Bytes(new
    {
        processes = new[] { "billing", "contracts" }.Select(processKey => new { processKey })
    }, ModelJson.Options);

    /// <summary>
    /// Every rule has weight 1.5 and context radius 10; the span defaults to 40 and the
    /// distinct-match count to 1.
    /// </summary>
    static object Rule(object detector, string effect = "support", int span = 40, int distinct = 1, int[]? pages = null,
        string[]? required = null, string[]? excluded = null) => new
    {
        id = "rule", category = "billing", effect, weight = 1.5, processKeys = new[] { "billing" }, pages = pages ?? [],
        maximumSpan = span, minimumDistinctMatches = distinct, contextRadius = 10,
        requiredContext = required ?? [], excludedContext = excluded ?? [], detector
    };

    static object Phrases(params string[] values) => new { kind = "phrases", values };

    static AdditionalSignals Signals(params object[] rules)
        => new(JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, mode = "rerank", rules }, ModelJson.Options), Catalog);

    static AdditionalSignalEvidence Match(object rule, params string[] pages)
        => Signals(rule).Match(pages.Select((text, i) => (i, text)).ToDictionary(p => p.i + 1, p => p.text));

    [Fact]
    public void PhrasesRuleSupportsItsProcessWhenEnoughDistinctValuesStandWithinTheSpan()
    {
        var rule = Rule(Phrases("amount due", "VAT"), distinct: 2);

        // A full-width A, a double space and upper case all normalize away, so "amount due" and
        // "vat" are two distinct values within the span, giving support 1.5 from one rule in one
        // category.
        var evidence = Match(rule, "Ａmount  DUE: 5 incl. vat");
        Assert.Equal(new AdditionalSignalCandidate("billing", 1.5, 0, 1, 0, 0, 1), evidence.Candidates.Single());
        Assert.Equal((AdditionalSignals.Algorithm, "rerank", 1), (evidence.Algorithm, evidence.Mode, evidence.Hits.Single().Page));
        // Forty filler characters put the second value beyond the 40-character span.
        Assert.Empty(Match(rule, "amount due " + new string('x', 40) + " vat").Candidates);
        // One value twice is a single distinct value, short of the two required.
        Assert.Empty(Match(rule, "amount due, amount due").Candidates);
        Assert.Equal("amount due: 5 vat", AdditionalSignals.Normalize("Ａmount  DUE:\n5 vat"));
    }

    [Fact]
    public void FieldLookupFindsACodeAfterItsLabel()
    {
        var rule = Rule(new { kind = "fieldLookup", values = new[] { "process code:?" }, entries = new[] { new { code = @"ap-\d+", processKeys = new[] { "contracts" } } } });

        // A field lookup hit counts as structured support, unlike the phrase hits above.
        Assert.Equal(new AdditionalSignalCandidate("contracts", 1.5, 0, 1, 0, 1, 1), Match(rule, "Process code: AP-17").Candidates.Single());
        // The code must come after its label, not before it.
        Assert.Empty(Match(rule, "AP-17 is the process code").Candidates);
    }

    [Fact]
    public void ContextMustHoldTheRequiredAndNotTheExcludedPatterns()
    {
        var rule = Rule(Phrases("invoice"), required: ["total"], excluded: ["draft"]);

        Assert.Single(Match(rule, "invoice total 5").Hits);
        // Twenty filler characters push "total" beyond the context radius of 10.
        Assert.Empty(Match(rule, "invoice " + new string('x', 20) + " total").Hits);
        Assert.Empty(Match(rule, "draft invoice total").Hits);
    }

    [Fact]
    public void OpposeRuleAndPageFilter()
    {
        // Only page 2 is eligible, and an oppose rule's weight lands in Oppose.
        var evidence = Match(Rule(Phrases("invoice"), effect: "oppose", pages: [2]), "invoice", "an invoice");

        Assert.Equal(new AdditionalSignalCandidate("billing", 0, 1.5, 0, 1, 0, 1), evidence.Candidates.Single());
        Assert.Equal(2, evidence.Hits.Single().Page);
    }

    [Fact]
    public void DiagnosticsCountEachStageOfARule()
    {
        var pages = new Dictionary<int, string> { [1] = "invoice, invoice total", [2] = "" , [3] = "invoice" };

        var stage = Signals(Rule(Phrases("invoice"), pages: [1, 2], required: ["total"])).MatchWithDiagnostics(pages).RuleDiagnostics!.Single();

        // Three pages are supplied; pages 1 and 2 are eligible, only page 1 is nonempty, and it
        // holds two "invoice" matches.
        Assert.Equal((3, 2, 1, 2), (stage.SuppliedPages, stage.EligiblePages, stage.NonemptyEligiblePages, stage.PatternMatches));
        // Both matches start a window and get a context check; one lacks "total" and is rejected,
        // which leaves one accepted window.
        Assert.Equal((2, 2, 1, 1, 1), (stage.WindowStartsEvaluated, stage.ContextChecks, stage.RequiredContextRejected, stage.AcceptedWindows, stage.MatchedProcesses));
        Assert.Equal(ModelJson.Hash("rule"), stage.RuleRef);
    }

    [Fact]
    public void RefusesAnUnknownProcessKeyAnUnknownMemberAndAPatternMatchingEmptyText()
    {
        var unknownKey = new { id = "r", category = "c", effect = "support", weight = 1, processKeys = new[] { "nowhere" }, maximumSpan = 5, minimumDistinctMatches = 1, detector = Phrases("x") };

        Assert.Throws<InvalidDataException>(() => Signals(unknownKey));
        Assert.Throws<InvalidDataException>(() => Signals(new { id = "r", colour = "red" }));
        // "a*" matches empty text, so it is refused.
        Assert.Throws<InvalidDataException>(() => Signals(Rule(new { kind = "patterns", values = new[] { "a*" } })));
    }
}
