/*
 * Validates and identifies a pairing of an SVM model with a BERT model whose scores are fused, and
 * carries per-text scores and the resulting ranking. BertFusionBinding checks its recipe, hashes,
 * profiles and labels before deriving any identifier, so PairId and ModelId throw
 * InvalidDataException instead of hashing an invalid binding. Both identifiers serialize an
 * anonymous object with ModelJson.Options and pass the JSON to ModelJson.Hash. ModelId also covers
 * the recipe and development dataset, so bindings differing only in weight share a PairId but not
 * a ModelId.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ObroVex;

public static class BertFusion
{
    public static void ValidateLabels(string[] labels)
    {
        // Labels compare ordinally, so "A" and "a" are distinct; null, an empty array, a blank
        // entry or a duplicate all throw.
        if (labels is null || labels.Length == 0 || labels.Any(string.IsNullOrWhiteSpace) ||
            labels.Distinct(StringComparer.Ordinal).Count() != labels.Length) throw new InvalidDataException("INVALID_BERT_FUSION_LABELS");
    }

    /// <summary>
    /// The active labels may be empty; each must be one of the labels, once.
    /// </summary>
    public static void ValidateCoverage(string[] labels, string[] activeLabels)
    {
        // Membership and duplicates both use ordinal comparison; Validate runs ValidateLabels
        // first, so labels is non-null and unique when reached from there.
        if (activeLabels is null || activeLabels.Any(label => !labels.Contains(label, StringComparer.Ordinal)) ||
            activeLabels.Distinct(StringComparer.Ordinal).Count() != activeLabels.Length) throw new InvalidDataException("INVALID_BERT_FUSION_COVERAGE");
    }
}

public sealed record BertFusionRecipe(double BertWeight, double RankConstant = 60)
{
    public const string Algorithm = "svm-bert-covered-top3-rank-v2";

    public void Validate()
    {
        // BertWeight must lie in [0, 1) and RankConstant in [1, 1000]; e.g. weight 0.3 passes, 1.0
        // fails, and NaN or infinity fails on IsFinite.
        if (!double.IsFinite(BertWeight) || BertWeight < 0 || BertWeight >= 1 ||
            !double.IsFinite(RankConstant) || RankConstant is < 1 or > 1000) throw new InvalidDataException("INVALID_BERT_FUSION_RECIPE");
    }
}

public sealed record BertFusionBinding(
    string SvmManifestSha256,
    string BertFilesSha256,
    string CatalogSha256,
    string SvmTextProfile,
    string BertTextProfile,
    string[] Labels,
    BertFusionRecipe Recipe,
    string DevelopmentDatasetId)
{
    /// <summary>
    /// Validate accepts only "svm" or "hybrid" here.
    /// </summary>
    public string SourceMethod { get; init; } = "svm";
    public string[] BertActiveLabels { get; init; } = [];

    public string PairId
    {
        get
        {
            Validate();
            // Coverage is sorted ordinally, so listing active labels in another order gives the
            // same PairId, while Labels keep their given order and reordering them changes it.
            return ModelJson.Hash(JsonSerializer.Serialize(new
            {
                algorithm = BertFusionRecipe.Algorithm,
                svm = SvmManifestSha256,
                bert = BertFilesSha256,
                catalog = CatalogSha256,
                svmProfile = SvmTextProfile,
                bertProfile = BertTextProfile,
                labels = Labels,
                source = SourceMethod,
                coverage = BertActiveLabels.OrderBy(label => label, StringComparer.Ordinal).ToArray()
            }, ModelJson.Options));
        }
    }

    public string ModelId
    {
        get
        {
            Validate();
            return ModelJson.Hash(JsonSerializer.Serialize(new
            {
                algorithm = BertFusionRecipe.Algorithm,
                svm = SvmManifestSha256,
                bert = BertFilesSha256,
                catalog = CatalogSha256,
                svmProfile = SvmTextProfile,
                bertProfile = BertTextProfile,
                labels = Labels,
                recipe = Recipe,
                dataset = DevelopmentDatasetId,
                source = SourceMethod,
                coverage = BertActiveLabels.OrderBy(label => label, StringComparer.Ordinal).ToArray()
            }, ModelJson.Options));
        }
    }

    /// <summary>
    /// Joins the two profiles with a newline before hashing; unlike the ids, this does not run
    /// Validate.
    /// </summary>
    public string TextProfile => ModelJson.Hash(SvmTextProfile + "\n" + BertTextProfile);

    public void Validate()
    {
        Recipe.Validate();
        // Each hash must be exactly 64 ASCII hex characters, upper or lower case.
        if (new[] { SvmManifestSha256, BertFilesSha256, CatalogSha256 }.Any(value => value is null ||
                value.Length != 64 || value.Any(c => !char.IsAsciiHexDigit(c))) ||
            string.IsNullOrWhiteSpace(SvmTextProfile) || string.IsNullOrWhiteSpace(BertTextProfile) ||
            string.IsNullOrWhiteSpace(DevelopmentDatasetId) || SourceMethod is not ("svm" or "hybrid"))
            throw new InvalidDataException("INVALID_BERT_FUSION_BINDING");
        // Coverage is checked after labels, so active labels are compared against a non-empty,
        // duplicate-free list.
        BertFusion.ValidateLabels(Labels);
        BertFusion.ValidateCoverage(Labels, BertActiveLabels);
    }

    /// <summary>
    /// Reading ModelId runs Validate, so building a manifest throws for an invalid binding.
    /// </summary>
    public ModelManifest AcceptanceManifest(string versionId, string calibrationId, string testId) =>
        new()
        {
            ModelId = ModelId,
            VersionId = versionId,
            TextProfile = TextProfile,
            PredictionMethod = "svm-bert-fusion",
            CalibrationDatasetId = calibrationId,
            TestDatasetId = testId
        };
}

public sealed record BertFusionEvidence(
    string[] Labels,
    double[] SvmScores,
    double[] BertScores,
    bool BertUnknown = false)
{
    public bool SvmAvailable { get; init; } = true;
    public bool BertAvailable { get; init; } = true;
    public string[] BertActiveLabels { get; init; } = [];
}

public sealed record BertFusionRanking(
    string[] Labels,
    double[] Scores,
    string SvmTop,
    string BertTop,
    bool Agreement,
    bool BertUnknown)
{
    /// <summary>
    /// Indices by descending score, ties broken by ordinal label; e.g. scores [0.2, 0.5, 0.5] with
    /// labels [c, b, a] give [2, 1, 0].
    /// </summary>
    public int[] Order => Enumerable.Range(0, Scores.Length).OrderByDescending(i => Scores[i])
        .ThenBy(i => Labels[i], StringComparer.Ordinal).ToArray();
}
