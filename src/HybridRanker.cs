/*
 * Checks a fitted logistic ranker's parameters against the matching catalog, model id, SVM class
 * list and optional additional-signals configuration, and throws on any mismatch. It then scores
 * candidate labels for one document. Evidence and Enrich attach signal matches to catalog evidence
 * when signals are configured. Rank then builds the candidate set from SVM scores, catalog
 * candidates and, in rerank mode, supported signal labels. For each label it builds a feature
 * vector and returns a linear logit: the intercept plus each standardized feature times its
 * coefficient. No sigmoid is applied.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObroVex;

/// <summary>Deterministic catalog evidence plus a fitted logistic ranker.</summary>
public sealed class HybridRanker
{
    /// <summary>
    /// Must equal parameters.Algorithm when signals are absent or their mode is not "rerank".
    /// </summary>
    public const string Algorithm = "catalog-svm-top8-logistic-v1";
    public const string SignalsAlgorithm = "catalog-svm-signals-logistic-v1";
    /// <summary>
    /// Order is part of the contract: parameters.Features must match element by element, and the
    /// array literal in Rank fills the same 20 positions.
    /// </summary>
    public static readonly string[] FeatureNames =
    [
        "svm_available","svm_score","svm_distance_from_top","svm_reciprocal_rank",
        "catalog_available","catalog_log_raw","catalog_relative_raw","catalog_reciprocal_rank",
        "catalog_log_positive","catalog_log_unique","catalog_log_content","catalog_required_groups",
        "log_training_documents","log_training_families","both_rank_first",
        "svm_top_margin","catalog_top_margin","top1_agreement",
        "svm_rank_supported_by_families","catalog_rank_single_family"
    ];
    /// <summary>
    /// Appended after FeatureNames only in rerank mode, in the order Rank concatenates them.
    /// </summary>
    public static readonly string[] SignalFeatureNames =
    [
        "additional_log_support","additional_log_oppose","additional_log_support_rules",
        "additional_log_opposing_rules","additional_log_structured_support","additional_conflict",
        "additional_log_categories"
    ];
    private readonly HybridParameters parameters;
    public ModelCatalogMatcher Matcher { get; }
    public AdditionalSignals? Signals { get; }
    /// <summary>
    /// Labels are sorted ordinally. Indexing Families cannot miss, because the constructor requires
    /// Counts and Families to have the same key set.
    /// </summary>
    public TrainingLabelSupport[] TrainingSupport => parameters.Counts.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new TrainingLabelSupport(p.Key, p.Value, parameters.Families[p.Key])).ToArray();
    /// <summary>
    /// True only when trainingGrouping deserialized to a JSON object; a missing value or any other
    /// JSON kind gives false.
    /// </summary>
    public bool AutomaticGroupingApplied => parameters.TrainingGrouping?.ValueKind == JsonValueKind.Object;

    public HybridRanker(byte[] json, byte[] catalog, string modelId, string[] svmClasses) : this(json, catalog, modelId, svmClasses, null) { }
    public HybridRanker(byte[] json, byte[] catalog, string modelId, string[] svmClasses, byte[]? additionalSignals)
    {
        parameters = JsonSerializer.Deserialize<HybridParameters>(json, ModelJson.Options) ?? throw new InvalidDataException("INVALID_HYBRID_MODEL");
        Matcher = new ModelCatalogMatcher(catalog);
        Signals = additionalSignals is null ? null : new AdditionalSignals(additionalSignals, catalog);
        // Signals in any other mode still force schema 2 and matching hash and mode, but keep the
        // base algorithm and the 20 base features.
        var enabled = Signals?.Mode == "rerank";
        var expectedFeatures = enabled ? FeatureNames.Concat(SignalFeatureNames).ToArray() : FeatureNames;
        // Schema is 1 without signals and 2 with them. Mean, Scale and Coef must each be finite
        // and as long as the feature list. Scale must be strictly positive because Rank divides by
        // it. Every SVM class must be a catalog class, with at least one training document and
        // between 1 and Counts family entries.
        if (parameters.Schema != (Signals is null ? 1 : 2) || parameters.ModelId != modelId ||
            parameters.Algorithm != (enabled ? SignalsAlgorithm : Algorithm) ||
            parameters.AdditionalSignalsSha256 != Signals?.ConfigurationHash ||
            parameters.AdditionalSignalsMode != Signals?.Mode ||
            parameters.CatalogAlgorithm != ModelCatalogMatcher.Algorithm || parameters.CatalogSha256 != Matcher.CatalogHash ||
            !parameters.Classes.SequenceEqual(Matcher.Labels) || !parameters.Features.SequenceEqual(expectedFeatures) ||
            !double.IsFinite(parameters.Intercept) || new[] { parameters.Mean, parameters.Scale, parameters.Coef }.Any(a => a.Length != expectedFeatures.Length || a.Any(v => !double.IsFinite(v))) ||
            parameters.Scale.Any(s => s <= 0) || !svmClasses.ToHashSet(StringComparer.Ordinal).SetEquals(parameters.Counts.Keys) ||
            !svmClasses.ToHashSet(StringComparer.Ordinal).SetEquals(parameters.Families.Keys) ||
            svmClasses.Any(c => !parameters.Classes.Contains(c, StringComparer.Ordinal) || parameters.Counts[c] < 1 || parameters.Families[c] < 1 || parameters.Families[c] > parameters.Counts[c]))
            throw new InvalidDataException("HYBRID_CONTRACT_MISMATCH");
    }

    public CatalogEvidence Evidence(IReadOnlyDictionary<int, string> pages) => Enrich(Matcher.Match(pages), pages);
    /// <summary>
    /// The with-expression returns a copy carrying the signal matches; with no Signals the evidence
    /// is returned unchanged.
    /// </summary>
    public CatalogEvidence Enrich(CatalogEvidence evidence, IReadOnlyDictionary<int, string> pages) => Signals is null ? evidence : evidence with { AdditionalSignals = Signals.Match(pages) };
    public CatalogEvidence EnrichWithDiagnostics(CatalogEvidence evidence, IReadOnlyDictionary<int, string> pages) => Signals is null ? evidence : evidence with { AdditionalSignals = Signals.MatchWithDiagnostics(pages) };

    // Rank the union of the first eight SVM classes and catalog labels, plus supported signal labels when reranking.
    public HybridRankingResult Rank(string[] svmClasses, double[] scores, CatalogEvidence evidence)
    {
        // At least two scores are required because topGap reads the second-best score.
        if (svmClasses.Length != scores.Length || scores.Length < 2 || scores.Any(s => !double.IsFinite(s)))
            throw new InvalidDataException("INVALID_SVM_SCORES_FOR_HYBRID");

        // Ties on score are broken by original index, so equal scores keep input order and ranking
        // is deterministic.
        var svmOrder = Enumerable.Range(0, scores.Length).OrderByDescending(i => scores[i]).ThenBy(i => i).ToArray();
        // Ranks are 1-based; a duplicate SVM class label makes ToDictionary throw.
        var svmRank = svmOrder.Select((index, rank) => (Label: svmClasses[index], Score: scores[index], Rank: rank + 1)).ToDictionary(x => x.Label, StringComparer.Ordinal);
        var catalogRank = evidence.Candidates.ToDictionary(x => x.Label, StringComparer.Ordinal);
        if (catalogRank.Keys.Any(k => !parameters.Classes.Contains(k, StringComparer.Ordinal)) ||
            evidence.Candidates.Any(v => v.Rank < 1 || !double.IsFinite(v.Raw) || v.Raw < 0 || v.Positive < 0 || v.Unique < 0 || v.Content < 0) || !double.IsFinite(evidence.Margin))
            throw new InvalidDataException("INVALID_CATALOG_EVIDENCE");
        var addEvidence = evidence.AdditionalSignals;
        // When signals are configured, the evidence must come from the same signal algorithm,
        // configuration hash and mode as this ranker.
        if (Signals is not null && (addEvidence?.Algorithm != AdditionalSignals.Algorithm || addEvidence.ConfigurationSha256 != Signals.ConfigurationHash || addEvidence.Mode != Signals.Mode))
            throw new InvalidDataException("ADDITIONAL_SIGNALS_EVIDENCE_MISMATCH");
        // Signal candidates are validated even when not in rerank mode, but they only affect
        // features when enabled.
        var additionalSignals = addEvidence?.Candidates.ToDictionary(c => c.Label, StringComparer.Ordinal) ?? new Dictionary<string, AdditionalSignalCandidate>();
        if (additionalSignals.Keys.Any(k => !parameters.Classes.Contains(k, StringComparer.Ordinal)) ||
            additionalSignals.Values.Any(v => !double.IsFinite(v.Support) || !double.IsFinite(v.Oppose) || v.Support < 0 || v.Oppose < 0 || v.SupportRules < 0 || v.OpposeRules < 0 || v.StructuredSupport < 0 || v.Categories < 0))
            throw new InvalidDataException("INVALID_ADDITIONAL_SIGNALS_EVIDENCE");
        var enabled = Signals?.Mode == "rerank";
        // Union removes duplicates and the ordinal sort makes output order independent of input
        // order. For example, SVM top eight A–H plus catalog candidates A and Z gives nine labels.
        var labels = svmOrder.Take(8).Select(i => svmClasses[i]).Union(evidence.Candidates.Take(8).Select(v => v.Label))
            .Union(enabled ? additionalSignals.Values.Where(v => v.Support > 0).Select(v => v.Label) : Array.Empty<string>()).Order(StringComparer.Ordinal).ToArray();
        // topGap is never negative. maxRaw is floored at 1e-12, so the relative-raw division stays
        // finite when there are no candidates or every Raw is zero.
        double topScore = scores[svmOrder[0]], topGap = topScore - scores[svmOrder[1]], maxRaw = Math.Max(1e-12, evidence.Candidates.Select(v => v.Raw).DefaultIfEmpty(0).Max());
        // An empty candidate list gives null, which never matches, so agreement is 0.
        bool topAgree = evidence.Candidates.FirstOrDefault()?.Label == svmClasses[svmOrder[0]];
        var values = new List<double[]>();
        var scoresOut = new List<double>();
        foreach (var label in labels)
        {
            bool hasSvm = svmRank.TryGetValue(label, out var svm);
            catalogRank.TryGetValue(label, out var cat);
            // A rank offset of 5 damps the reciprocal rank: rank 1 gives 1/6 ≈ 0.167, rank 3 gives
            // 0.125, and an absent label gives 0.
            double sr = hasSvm ? 1.0 / (5 + svm.Rank) : 0, cr = cat is null ? 0 : 1.0 / (5 + cat.Rank);
            // Labels never seen in training, such as catalog-only labels, get family 0.
            int family = parameters.Families.GetValueOrDefault(label);
            // Missing SVM data uses -5 as both score and distance from the top. The last two
            // features halve the SVM reciprocal rank for single-family labels and keep the catalog
            // reciprocal rank only for labels with at most one family. For example, SVM rank 1
            // with family 1 gives 1/6 × 0.5 ≈ 0.083.
            double[] final =
            [
                hasSvm ? 1 : 0, hasSvm ? svm.Score : -5, hasSvm ? svm.Score - topScore : -5, sr,
                cat is null ? 0 : 1, Math.Log(1 + (cat?.Raw ?? 0)), (cat?.Raw ?? 0) / maxRaw, cr,
                Math.Log(1 + (cat?.Positive ?? 0)), Math.Log(1 + (cat?.Unique ?? 0)), Math.Log(1 + (cat?.Content ?? 0)), (cat?.Required ?? false) ? 1 : 0,
                Math.Log(1 + parameters.Counts.GetValueOrDefault(label)), Math.Log(1 + family),
                hasSvm && svm.Rank == 1 && cat?.Rank == 1 ? 1 : 0, topGap, evidence.Margin, topAgree ? 1 : 0,
                sr * Math.Min(family / 2.0, 1), cr * (family <= 1 ? 1 : 0)
            ];
            // The conflict flag is 1 only when a signal candidate has both positive support and
            // positive opposition.
            if (enabled)
            {
                additionalSignals.TryGetValue(label, out var add);
                final = final.Concat(
                [
                    Math.Log(1 + (add?.Support ?? 0)), Math.Log(1 + (add?.Oppose ?? 0)), Math.Log(1 + (add?.SupportRules ?? 0)),
                    Math.Log(1 + (add?.OpposeRules ?? 0)), Math.Log(1 + (add?.StructuredSupport ?? 0)),
                    add is not null && add.Support > 0 && add.Oppose > 0 ? 1 : 0, Math.Log(1 + (add?.Categories ?? 0))
                ]).ToArray();
            }
            double raw = parameters.Intercept;
            // Example: value 2, mean 1, scale 0.5 and coefficient 0.3 add (2−1)/0.5×0.3 = 0.6 to
            // the logit.
            for (int i = 0; i < final.Length; i++) raw += (final[i] - parameters.Mean[i]) / parameters.Scale[i] * parameters.Coef[i];
            // Extreme SVM scores or coefficients can overflow, and a non-finite score would
            // otherwise be returned silently.
            if (!double.IsFinite(raw)) throw new InvalidDataException("INVALID_HYBRID_SCORE");
            values.Add(final); scoresOut.Add(raw);
        }
        // Labels, scores and feature vectors share one index, in ordinal label order rather than
        // score order.
        return new HybridRankingResult(labels, scoresOut.ToArray(), values.ToArray());
    }
}
