/*
 * Checks the SVM-BERT fusion binding: its two identities, its acceptance manifest, its refusal of
 * bad input and the tie-break in its ranking order.
 */
using ObroVex;

namespace ObroVex.Tests;

public class BertFusionTests
{
    static readonly BertFusionBinding Binding = new(new string('a', 64), new string('b', 64), new string('c', 64),
        "svm-profile", "bert-profile", ["billing", "contracts", "service"], new BertFusionRecipe(0.4), "development-1")
    { BertActiveLabels = ["billing", "service"] };

    [Fact]
    public void ModelIdFollowsTheRecipeAndDataSetWhilePairIdDoesNot()
    {
        // The with-copies keep every other member of the shared binding.
        var retuned = Binding with { Recipe = new BertFusionRecipe(0.5), DevelopmentDatasetId = "development-2" };
        var reordered = Binding with { BertActiveLabels = ["service", "billing"] };

        Assert.Equal(Binding.PairId, retuned.PairId);
        Assert.NotEqual(Binding.ModelId, retuned.ModelId);
        // Reordering the active labels changes neither identity.
        Assert.Equal((Binding.PairId, Binding.ModelId), (reordered.PairId, reordered.ModelId));
    }

    [Fact]
    public void AcceptanceManifestCarriesTheFusionIdentity()
    {
        var manifest = Binding.AcceptanceManifest("v1", "calibration", "test");

        Assert.Equal((Binding.ModelId, Binding.TextProfile, "svm-bert-fusion", "v1"), (manifest.ModelId, manifest.TextProfile, manifest.PredictionMethod, manifest.VersionId));
        // TextProfile is the hash of the SVM and BERT profiles joined by a newline.
        Assert.Equal(ModelJson.Hash("svm-profile\nbert-profile"), manifest.TextProfile);
    }

    [Fact]
    public void RefusesABadHashARepeatedLabelAndAnActiveLabelOutsideTheLabels()
    {
        Assert.Equal("INVALID_BERT_FUSION_BINDING", Assert.Throws<InvalidDataException>(() => (Binding with { CatalogSha256 = "c" }).Validate()).Message);
        // The labels check fires on reading PairId, and the coverage check fires on reading
        // ModelId.
        Assert.Equal("INVALID_BERT_FUSION_LABELS", Assert.Throws<InvalidDataException>(() => (Binding with { Labels = ["billing", "billing"], BertActiveLabels = [] }).PairId).Message);
        Assert.Equal("INVALID_BERT_FUSION_COVERAGE", Assert.Throws<InvalidDataException>(() => (Binding with { BertActiveLabels = ["other"] }).ModelId).Message);
        Assert.Equal("INVALID_BERT_FUSION_RECIPE", Assert.Throws<InvalidDataException>(() => new BertFusionRecipe(1).Validate()).Message);
    }

    [Fact]
    public void RankingOrderBreaksATieByOrdinalLabel()
    {
        var ranking = new BertFusionRanking(["b", "a", "c"], [0.5, 0.5, 0.9], "c", "c", true, false);

        // c scores 0.9 and leads; a and b tie at 0.5 and a comes first by ordinal label, giving
        // the indexes 2, 1, 0.
        Assert.Equal([2, 1, 0], ranking.Order);
    }
}
