/*
 * Runs both work-process matchers twice for each document, once under the predicted parent and
 * once under the expected parent, and then summarizes the results. Summary keeps only the rows
 * with an expected work process. Its local Metrics function computes counts and rates for each of
 * the four recognitions. The oracle variants treat the parent stage as always correct.
 */
namespace ObroVex;

public static class WorkProcessEvaluation
{
    /// <summary>
    /// The ranked matcher is optional, so its two results are null when the model has none, and
    /// Metrics then leaves those rows out.
    /// </summary>
    public static WorkProcessComparison Compare(ModelSnapshot model, string predictedParent,
        string expectedParent, string expectedWork, IReadOnlyDictionary<int, string> pages) =>
        new(expectedParent, predictedParent, expectedWork,
            model.WorkProcesses.Recognize(predictedParent, pages),
            model.WorkProcesses.Recognize(expectedParent, pages),
            model.RankedWorkProcesses?.Recognize(predictedParent, pages),
            model.RankedWorkProcesses?.Recognize(expectedParent, pages));

    public static object Summary(IEnumerable<WorkProcessComparison> comparisons)
    {
        // Rows with a blank expected work process are excluded from all four metric groups.
        var rows = comparisons.Where(r => !string.IsNullOrWhiteSpace(r.ExpectedWork)).ToArray();
        return new
        {
            Catalog = Metrics(r => r.Catalog),
            Ranked = Metrics(r => r.Ranked),
            CatalogOracle = Metrics(r => r.CatalogOracle, oracle: true),
            RankedOracle = Metrics(r => r.RankedOracle, oracle: true),
            Approved = false,
            Disclaimer = "Same document pages and main predictions. Golden-parent evaluation is diagnostic only; no labels enter production recognition. Catalog has no ranked top three."
        };

        object Metrics(Func<WorkProcessComparison, WorkProcessRecognition?> select, bool oracle = false)
        {
            // Available is false when every row's recognition is null for this selector.
            var scored = rows.Where(r => select(r) is not null).ToArray();
            bool CatalogStageMade(WorkProcessComparison r) => oracle || r.ExpectedParent == r.PredictedParent;
            bool Resolved(WorkProcessComparison r) => select(r)!.Status == "Resolved";
            // Single throws unless a Resolved recognition holds exactly one candidate; the catalog
            // matcher sets Resolved only in that case.
            bool Correct(WorkProcessComparison r) => CatalogStageMade(r) && Resolved(r) &&
                                                    select(r)!.Candidates.Single().Key == r.ExpectedWork;
            bool Considered(WorkProcessComparison r) => CatalogStageMade(r) && Resolved(r);
            bool Ranked(WorkProcessComparison r) => CatalogStageMade(r) && select(r)!.RankedCandidates
                .Any(c => c.Key == r.ExpectedWork);
            // Resolved counts every resolved row, even one whose parent was wrong. With 10 scored
            // rows, 7 resolved, 8 with a correct parent, 6 considered and 5 correct, the rates
            // are: correct 0.5, precision 5/7, accuracy after the catalog stage 0.625, effective
            // accuracy 5/6 and coverage 0.75.
            var resolved = scored.Count(Resolved);
            var correct = scored.Count(Correct);
            var catalogStage = scored.Count(CatalogStageMade);
            var considered = scored.Count(Considered);
            // TopThreeRecall is null unless some row came from the ranked method. Pairs labels
            // unresolved rows as "__Status__", for example "__Ambiguous__", and sorts them by
            // count descending, then by name.
            return new
            {
                Available = scored.Length != 0,
                Records = scored.Length,
                Resolved = resolved,
                ResolvedCorrect = correct,
                ResolvedCorrectRate = Rate(correct, scored.Length),
                ResolvedPrecision = Rate(correct, resolved),
                ResolvedRate = Rate(resolved, scored.Length),
                CatalogStageCorrect = catalogStage,
                AccuracyAfterCatalogStage = Rate(correct, catalogStage),
                EffectiveAccuracy = Rate(correct, considered),
                EffectiveCoverage = Rate(considered, catalogStage),
                TopThreeRecall = scored.Any(r => select(r)!.Method == "RankedCatalog")
                    ? Rate(scored.Count(Ranked), scored.Length)
                    : null,
                Categories = scored.GroupBy(r => select(r)!.Status).OrderBy(g => g.Key).ToDictionary(g => g.Key, g => g.Count()),
                Pairs = scored.GroupBy(r => (
                        ExpectedWork: r.ExpectedWork,
                        Selected: Resolved(r) ? select(r)!.Candidates.Single().Key : $"__{select(r)!.Status}__"))
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.ExpectedWork, StringComparer.Ordinal)
                    .ThenBy(g => g.Key.Selected, StringComparer.Ordinal)
                    .Select(g => new { Expected = g.Key.ExpectedWork, Selected = g.Key.Selected, Records = g.Count() })
                    .ToArray()
            };
        }
    }

    /// <summary>
    /// Returns null rather than dividing by zero, so Rate(3, 0) is null and Rate(1, 4) is 0.25.
    /// </summary>
    internal static double? Rate(int n, int d) => d == 0 ? null : n / (double)d;
}
