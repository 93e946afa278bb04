/*
 * Checks catalog matching and work-process recognition on a three-process sample: ranking and
 * margin, whole-phrase matching, negative signals and required groups, channel diagnostics,
 * subprocess recognition statuses, and the refusal of invalid or mismatched catalogs.
 */
using System.Text.Json;
using ObroVex;

namespace ObroVex.Tests;

public class CatalogMatchingTests
{
    static object Signal(string id, string phrase, double weight, string? group = null) => new { id, phrase, weight, group };

    /// <summary>
    /// Subprocess keys are the process key plus "-" and the index, and source record ids are "R"
    /// plus the index.
    /// </summary>
    static object Process(string key, object[] positive, object[]? negative = null, string[]? required = null, params string[] subprocesses) => new
    {
        processKey = key,
        subprocesses = subprocesses.Select((name, i) => new { subprocessKey = key + "-" + i, sourceRecordId = "R" + i, name }),
        enrichment = new { positiveSignals = positive, negativeSignals = negative ?? [], requiredSignalGroups = required ?? [] }
    };

    static byte[] Catalog(params object[] processes) => JsonSerializer.SerializeToUtf8Bytes(new { processes }, ModelJson.Options);

    /// <summary>
    /// billing requires group "doc", which only "invoice number" carries; contracts has no
    /// subprocesses and service has one.
    /// </summary>
    static readonly byte[] Sample = Catalog(
        Process("billing", [Signal("number", "invoice number", 3, "doc"), Signal("due", "amount due", 2), Signal("inbound", "inbound", 1)],
            [Signal("credit", "credit note", 2)], ["doc"], "Invoice approval", "Invoice dispute"),
        Process("contracts", [Signal("contract", "contract", 2), Signal("art", "art", 1)]),
        Process("service", [Signal("complaint", "complaint", 1)], null, null, "Refund request"));

    static Dictionary<int, string> Pages(params string[] pages) => pages.Select((text, i) => (i, text)).ToDictionary(p => p.i + 1, p => p.text);

    [Fact]
    public void RanksProcessesByScoreWithTheMarginOverTheSecond()
    {
        // Billing scores 3 + 2 + 1 = 6 and contracts scores 2 for "contract", so the margin is 6 -
        // 2 = 4.
        var evidence = new ModelCatalogMatcher(Sample).Match(Pages("Invoice  number 7, AMOUNT DUE 5 under the contract."));

        Assert.Equal(["billing", "contracts"], evidence.Candidates.Select(c => c.Label));
        Assert.Equal([1, 2], evidence.Candidates.Select(c => c.Rank));
        // The original path "Inbound" is a channel of its own, so "inbound" counts too.
        Assert.Equal(6, evidence.Candidates[0].Raw);
        // Three distinct positive signals, two of which were found in page text.
        Assert.Equal(3, evidence.Candidates[0].Positive);
        Assert.Equal(2, evidence.Candidates[0].Content);
        Assert.True(evidence.Candidates[0].Required);
        Assert.Equal(4, evidence.Margin);
    }

    [Fact]
    public void MatchesAPhraseOnlyWhereItStandsWhole()
    {
        var matcher = new ModelCatalogMatcher(Sample);

        // "art" appears only inside "smart" and "artists", so contracts gets no hit.
        Assert.DoesNotContain(matcher.Match(Pages("a smart party of artists")).Candidates, c => c.Label == "contracts");
        Assert.Contains(matcher.Match(Pages("modern art, here")).Candidates, c => c.Label == "contracts");
    }

    [Fact]
    public void NegativeSignalLowersTheScoreAndAMissingRequiredGroupClearsTheFlag()
    {
        // 2 for "amount due" plus 1 for "inbound" minus 2 for "credit note" gives 1, and without
        // "invoice number" the group "doc" is missing.
        var candidate = new ModelCatalogMatcher(Sample).Match(Pages("amount due on the credit note")).Candidates.Single(c => c.Label == "billing");

        Assert.Equal(1, candidate.Raw);
        Assert.False(candidate.Required);
    }

    [Fact]
    public void DiagnosticsNameTheChannelsAndStages()
    {
        var diagnostic = new ModelCatalogMatcher(Sample).MatchWithDiagnostics(Pages("invoice number", "", "", "x", "amount due"));

        var billing = diagnostic.Processes.Single(p => p.ProcessKey == "billing");
        // Signals follow the catalog order number, due, inbound, each tagged with the channel it
        // was found in.
        Assert.Equal(["page1", "remaining", "other"], billing.Signals.Select(s => s.Channel));
        // A signal reference is the hash of the process key and the signal id joined by a newline.
        Assert.Equal(ModelJson.Hash("billing\nnumber"), billing.Signals[0].SignalRef);
        Assert.Equal((1, "ranked", 1), (billing.Rank, billing.Stage, billing.RequiredSignalGroupsPresent));
        // service finds no phrase, so it gets rank 0 and the stage "no evidence".
        Assert.Equal((0, "no evidence"), diagnostic.Processes.Where(p => p.ProcessKey == "service").Select(p => (p.Rank, p.Stage)).Single());
    }

    [Fact]
    public void RecognizesTheWorkProcessByItsName()
    {
        var matcher = new WorkProcessCatalogMatcher(Sample);

        var resolved = matcher.Recognize("billing", Pages("cover", "Request: invoice approval."));
        Assert.Equal("Resolved", resolved.Status);
        Assert.Equal(new WorkProcessSuggestion("billing-0", "R0", "Invoice approval"), resolved.Candidates.Single());
        // Naming both subprocesses is ambiguous.
        Assert.Equal("Ambiguous", matcher.Recognize("billing", Pages("invoice approval", "invoice dispute")).Status);
        // "approvals" does not hold "approval" whole.
        Assert.Equal("InsufficientEvidence", matcher.Recognize("billing", Pages("invoice approvals")).Status);
        // The single subprocess is not implied when its name is absent.
        Assert.Equal("InsufficientEvidence", matcher.Recognize("service", Pages("a refund")).Status);
        Assert.Equal("InsufficientEvidence", matcher.Recognize("unknown", Pages("invoice approval")).Status);
        // contracts has no subprocesses, so recognition is not configured for it.
        Assert.Equal("NotConfigured", matcher.Recognize("contracts", Pages("invoice approval")).Status);
    }

    [Fact]
    public void RefusesAnInvalidCatalogAndAMatchingCatalogWithOtherIdentities()
    {
        var repeated = Catalog(Process("a", [Signal("s", "x", 1)]), Process("a", [Signal("s", "y", 1)]));
        // A blank phrase, a zero weight and required group "h" with no signal each break
        // validation.
        var badSignal = Catalog(Process("a", [Signal("s", " ", 0, "g")], null, ["h"]));
        var renamed = Catalog(Process("billing", [Signal("number", "invoice number", 3)], null, null, "Invoice approval"));

        Assert.Throws<InvalidDataException>(() => new ModelCatalogMatcher(repeated));
        Assert.Contains("Required group 'h'", Assert.Throws<InvalidDataException>(() => new WorkProcessCatalogMatcher(badSignal)).Message);
        // This matching catalog differs from Sample in its processes and signals, so the pair is
        // refused.
        Assert.Throws<InvalidDataException>(() => new WorkProcessCatalogMatcher(renamed, Sample));
    }
}
