/*
 * Scores catalog processes against a document by finding each signal's normalized phrase, standing
 * whole, in every normalized text channel. The constructor normalizes all phrases once, builds one
 * regex per signal and marks the signals whose phrase no other process uses. Match then normalizes
 * the channels, scores each allowed process, ranks those with a positive score and reports a
 * diagnostic for every scored process. A separate resolver picks a chosen process's subprocesses
 * by finding their names in field texts.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ObroVex.CatalogMatching;

/// <summary>
/// A document to match: named text channels, plus the file name, original path and metadata.
/// </summary>
public sealed class SelectionListDocument
{
    public string FileName { get; init; } = "";
    public string OriginalPath { get; init; } = "";
    public string Metadata { get; init; } = "";
    public IReadOnlyDictionary<string, string> Channels { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<int, string> Pages { get; init; } = new Dictionary<int, string>();
}

public sealed record SelectionListEvidence(string SignalId, string Channel, bool Negative, double Contribution);

public sealed class SelectionListCandidate
{
    public SelectionListProcess Process { get; init; } = new();
    public double RuleRawScore { get; init; }
    public int RuleDistinctPositiveSignals { get; init; }
    public int RuleUniquePositiveSignals { get; init; }
    public int ContentPositiveSignals { get; init; }
    public int RequiredSignalGroupsPresent { get; init; }
    public IReadOnlySet<string> MatchedGroups { get; init; } = new HashSet<string>();
    public SelectionListEvidence[] Evidence { get; init; } = [];
}

public sealed record SelectionListProcessDiagnostic(string ProcessKey, string Stage, int Rank, double RuleRawScore,
    int RuleDistinctPositiveSignals, int RuleUniquePositiveSignals, int ContentPositiveSignals,
    int RequiredSignalGroupsPresent, SelectionListEvidence[] Evidence);

public sealed record SelectionListMatchResult(SelectionListCandidate[] Candidates, double ScoreMargin,
    SelectionListProcessDiagnostic[] ProcessDiagnostics);

public sealed class SelectionListMatcher
{
    static readonly string[] ContentChannels = ["page1", "page2", "page3", "remaining"];
    readonly SelectionListCatalog catalog;
    readonly Func<string, string> normalize;
    /// <summary>
    /// Keyed by signal object, so lookups in Score need the same instances the catalog holds.
    /// </summary>
    readonly Dictionary<SelectionListSignal, Regex> phrases = new();
    readonly HashSet<SelectionListSignal> unique = new();

    /// <summary>
    /// A null normalizer uses NormalizeForMatch with the catalog's normalization.
    /// </summary>
    public SelectionListMatcher(SelectionListCatalog catalog, Func<string, string>? normalize)
    {
        this.catalog = catalog;
        this.normalize = normalize ?? (text => NormalizeForMatch(text, catalog.Normalization));
        var signals = catalog.Processes.SelectMany(p => p.Enrichment.PositiveSignals.Concat(p.Enrichment.NegativeSignals)
            .Select(s => (Process: p, Signal: s, Phrase: this.normalize(s.Phrase)))).ToArray();
        foreach (var signal in signals) phrases[signal.Signal] = WholePhrase(signal.Phrase);
        // A signal is unique when no other process carries its phrase.
        unique.UnionWith(signals.GroupBy(s => s.Phrase, StringComparer.Ordinal)
            .Where(g => g.Select(s => s.Process).Distinct().Count() == 1).SelectMany(g => g.Select(s => s.Signal)));
    }

    /// <summary>
    /// NFKC, invariant lowercase, each whitespace run one space, trimmed.
    /// </summary>
    public static string NormalizeForMatch(string text, string? normalization)
        => Regex.Replace(text.Normalize(NormalizationForm.FormKC).ToLowerInvariant(), @"\s+", " ").Trim();

    /// <summary>
    /// Matches a normalized phrase only where it stands whole, not inside a longer word.
    /// </summary>
    internal static Regex WholePhrase(string phrase)
        => new(@"(?<![\p{L}\p{N}_])" + Regex.Escape(phrase) + @"(?![\p{L}\p{N}_])", RegexOptions.CultureInvariant);

    /// <summary>
    /// Ranks the catalog processes on the document. Only the given process keys are matched when
    /// processKeys is not null; contentOnly keeps the page channels alone.
    /// </summary>
    public SelectionListMatchResult Match(SelectionListDocument document, int maxCandidates,
        IReadOnlySet<string>? processKeys, bool contentOnly)
    {
        // A null channel value becomes empty text before normalizing.
        var channels = document.Channels.ToDictionary(c => c.Key, c => normalize(c.Value ?? ""));
        // These three names overwrite any channel of the same name in Channels.
        channels["fileName"] = normalize(document.FileName);
        channels["originalPath"] = normalize(document.OriginalPath);
        channels["metadata"] = normalize(document.Metadata);
        if (contentOnly) channels = channels.Where(c => ContentChannels.Contains(c.Key)).ToDictionary();
        var scored = catalog.Processes.Where(p => processKeys is null || processKeys.Contains(p.ProcessKey))
            .Select(p => Score(p, channels)).ToArray();
        // Only processes scoring above zero rank. Ties fall to the process with more distinct
        // positive signals, then to the ordinal process key, and maxCandidates caps the list.
        var candidates = scored.Where(c => c.RuleRawScore > 0).OrderByDescending(c => c.RuleRawScore)
            .ThenByDescending(c => c.RuleDistinctPositiveSignals)
            .ThenBy(c => c.Process.ProcessKey, StringComparer.Ordinal).Take(maxCandidates).ToArray();
        // Scores 6 and 2 give a margin of 4; a lone candidate's margin is its whole score, and no
        // candidates give 0.
        var margin = candidates.Length == 0 ? 0 : candidates[0].RuleRawScore - (candidates.ElementAtOrDefault(1)?.RuleRawScore ?? 0);
        var diagnostics = scored.Select(c =>
        {
            // IndexOf finds the candidate by reference; an unranked process gets rank 0.
            var rank = Array.IndexOf(candidates, c) + 1;
            // "unranked" covers a process that has evidence but scored zero or fell below the
            // maxCandidates cut.
            var stage = rank > 0 ? "ranked" : c.Evidence.Length > 0 ? "unranked" : "no evidence";
            return new SelectionListProcessDiagnostic(c.Process.ProcessKey, stage, rank, c.RuleRawScore,
                c.RuleDistinctPositiveSignals, c.RuleUniquePositiveSignals, c.ContentPositiveSignals,
                c.RequiredSignalGroupsPresent, c.Evidence);
        }).ToArray();
        return new(candidates, margin, diagnostics);
    }

    SelectionListCandidate Score(SelectionListProcess process, Dictionary<string, string> channels)
    {
        var evidence = new List<SelectionListEvidence>();
        var found = new List<(SelectionListSignal Signal, string Channel)>();
        // Each signal is tested against every channel, so a phrase found in two channels adds its
        // weight twice: weight 3 found in page1 and in fileName contributes 6.
        foreach (var (signals, negative) in new[] { (process.Enrichment.PositiveSignals, false), (process.Enrichment.NegativeSignals, true) })
            foreach (var signal in signals)
                foreach (var channel in channels.Where(c => phrases[signal].IsMatch(c.Value)))
                {
                    evidence.Add(new(signal.Id, channel.Key, negative, negative ? -signal.Weight : signal.Weight));
                    if (!negative) found.Add((signal, channel.Key));
                }
        // Distinct counts a signal once, however many channels it appears in.
        var positive = found.Select(f => f.Signal).Distinct().ToArray();
        var groups = positive.Where(s => s.Group is not null).Select(s => s.Group!).ToHashSet(StringComparer.Ordinal);
        return new()
        {
            Process = process,
            RuleRawScore = Math.Max(0, evidence.Sum(e => e.Contribution)),
            RuleDistinctPositiveSignals = positive.Length,
            RuleUniquePositiveSignals = positive.Count(unique.Contains),
            ContentPositiveSignals = found.Where(f => ContentChannels.Contains(f.Channel)).Select(f => f.Signal).Distinct().Count(),
            RequiredSignalGroupsPresent = process.Enrichment.RequiredSignalGroups.Count(groups.Contains),
            MatchedGroups = groups,
            Evidence = evidence.ToArray()
        };
    }
}

public sealed record SelectionListSubprocessResolution(SelectionListSubprocess[] Subprocesses);

public sealed class SelectionListSubprocessResolver(Func<string, string> normalize)
{
    /// <summary>
    /// Finds the candidate's subprocesses whose normalized name stands whole in a field's
    /// normalized text. Without explicitEvidenceOnly, a process with a single subprocess implies
    /// it when no name is found.
    /// </summary>
    public SelectionListSubprocessResolution Resolve(SelectionListCandidate candidate,
        IReadOnlyDictionary<string, string> fields, bool explicitEvidenceOnly)
    {
        var subprocesses = candidate.Process.Subprocesses;
        // Blank names are skipped; each other name is normalized and must stand whole in at least
        // one field value, which is used as given.
        var found = subprocesses.Where(s => !string.IsNullOrWhiteSpace(s.Name) &&
            fields.Values.Any(SelectionListMatcher.WholePhrase(normalize(s.Name)).IsMatch)).ToArray();
        // The lone-subprocess fallback applies only without explicitEvidenceOnly and only when no
        // name matched.
        if (found.Length == 0 && !explicitEvidenceOnly && subprocesses.Count == 1) found = [subprocesses[0]];
        return new(found);
    }
}
