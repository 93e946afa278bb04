/*
 * Tests a sample model package from end to end. The areas covered are package checks, rules-only
 * updates, a schema-one package without the hybrid model, cache fallback, SVM and hybrid
 * decisions, diagnostics, work-process recognition, the evaluation summary and the acceptance
 * bound. Every test reads through one shared ModelSnapshot of the untouched sample folder. A test
 * that edits files works on a SamplePackage.Copy. It calls Refresh after its edits so the manifest
 * hashes match the new bytes, unless a stale hash is what the test checks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ObroVex;

namespace ObroVex.Tests;

public class ModelPackageTests
{
    /// <summary>
    /// The snapshot is shared by all tests and reads SamplePackage.Folder directly, so no test may
    /// write into that folder.
    /// </summary>
    static readonly ModelSnapshot Model = new(SamplePackage.Folder);
    static readonly string Profile = Model.Manifest.TextProfile;

    /// <summary>
    /// The joined page text and the page dictionary are both passed. This lets the model use the
    /// text as a whole and also the individual pages. Predictions are automatic unless a test says
    /// otherwise.
    /// </summary>
    static ModelPrediction Predict(Dictionary<int, string> pages, PredictionMethod method, bool automatic = true)
        => Model.Predict(ModelCatalogMatcher.Text(pages), automatic, Profile, method, pages);

    /// <summary>
    /// Returns the exception message so that a test can compare the error code string itself.
    /// </summary>
    static string Refused(Action action) => Assert.Throws<InvalidDataException>(action).Message;

    [Fact]
    public void PackageChecksPassAndAChangedFileIsRefused()
    {
        // The untouched package passes the strictest combination, hybrid prediction with ranked
        // recognition, without throwing.
        ModelConfigurationValidator.Validate(SamplePackage.Folder, PredictionMethod.Hybrid, WorkProcessRecognitionMode.RankedCatalog);
        var copy = SamplePackage.Copy();
        // The file gets one extra space and Refresh is not called, so the manifest keeps the old
        // hash. Even SVM with recognition off is then refused.
        File.AppendAllText(Path.Combine(copy, "catalog.json"), " ");

        Assert.Equal("MODEL_CHECKSUM_MISMATCH", Refused(() => ModelConfigurationValidator.Validate(copy, PredictionMethod.Svm, WorkProcessRecognitionMode.Off)));
    }

    [Fact]
    public void RulesOnlyUpdateMustLeaveTheMainModelUnchanged()
    {
        var copy = SamplePackage.Copy();
        byte[] main = [];
        // The manifest is serialized before VersionId changes. The embedded main manifest
        // therefore describes the same model and differs only in its version and embedded field,
        // which counts as a rules-only update.
        SamplePackage.Refresh(copy, m => { main = JsonSerializer.SerializeToUtf8Bytes(m, ModelJson.Options); m.WorkProcessMainManifest = main; m.VersionId = "rules-2"; });

        // The loaded snapshot exposes the hash of exactly the embedded bytes.
        using (var updated = new ModelSnapshot(copy)) Assert.Equal(ModelJson.Hash(main), updated.MainPredictionManifestHash);
        var changed = JsonNode.Parse(main)!;
        // Changing the text profile in the embedded copy makes it describe a different main model.
        changed["textProfile"] = "other";
        SamplePackage.Refresh(copy, m => m.WorkProcessMainManifest = JsonSerializer.SerializeToUtf8Bytes(changed));
        Assert.Equal("WORK_RULES_CHANGED_MAIN_MODEL", Refused(() => ModelConfigurationValidator.Validate(copy, PredictionMethod.Hybrid, WorkProcessRecognitionMode.Off)));
    }

    [Fact]
    public void SchemaOnePackageRefusesTheHybridMethod()
    {
        var copy = SamplePackage.Copy();
        // The acceptance file is rewritten before Refresh so that its new hash gets recorded.
        var acceptance = ModelJson.Read<AcceptancePolicy>(Path.Combine(copy, "acceptance.json"));
        acceptance.ModelId = "obrovex-sample-svm-1";
        acceptance.PredictionMethod = "svm";
        ModelJson.Write(Path.Combine(copy, "acceptance.json"), acceptance);
        SamplePackage.Refresh(copy, m =>
        {
            (m.Schema, m.ModelId, m.PredictionMethod) = (1, "obrovex-sample-svm-1", "svm");
            // Dropping these names from Files means Refresh no longer hashes those files, even
            // though they stay on disk.
            foreach (var name in new[] { "hybrid.json", "matching-catalog.json", "additional-signals.json" }) m.Files.Remove(name);
        });

        // Without the hybrid files, SVM with ranked recognition still validates.
        ModelConfigurationValidator.Validate(copy, PredictionMethod.Svm, WorkProcessRecognitionMode.RankedCatalog);
        // This refusal is checked by its message text, not by an error code.
        Assert.StartsWith("This version has no hybrid model", Refused(() => ModelConfigurationValidator.Validate(copy, PredictionMethod.Hybrid, WorkProcessRecognitionMode.Off)));
    }

    [Fact]
    public void CacheKeepsTheOldVersionWhenTheNewOneIsInvalidAndReloadsAValidOne()
    {
        var copy = SamplePackage.Copy();
        var warnings = new List<string>();
        // The first lease stays open for the whole test, so its snapshot remains in use while the
        // files change.
        using var first = ModelCache.Acquire(copy, warnings.Add);
        // A blank VersionId makes the manifest invalid.
        SamplePackage.Refresh(copy, m => m.VersionId = " ");

        // The cache hands back the very same snapshot object and reports exactly one warning.
        using (var kept = ModelCache.Acquire(copy, warnings.Add)) Assert.Same(first.Snapshot, kept.Snapshot);
        Assert.StartsWith("New model rejected; retaining version sample-1: INVALID_MANIFEST", Assert.Single(warnings));
        SamplePackage.Refresh(copy, m => m.VersionId = "sample-2");
        // This call passes no warning callback, and a valid new version is loaded.
        using (var reloaded = ModelCache.Acquire(copy)) Assert.Equal("sample-2", reloaded.Snapshot.Manifest.VersionId);
        // The snapshot from the first lease still predicts after the reload.
        Assert.Equal("AutoMatch", first.Snapshot.Predict(ModelCatalogMatcher.Text(SamplePackage.Clear), true, Profile, PredictionMethod.Hybrid, SamplePackage.Clear).DecisionStatus);
    }

    [Fact]
    public void HybridPredictionAcceptsAClearDocumentAndReviewsAWeakOne()
    {
        var clear = Predict(SamplePackage.Clear, PredictionMethod.Hybrid);
        var weak = Predict(SamplePackage.Weak, PredictionMethod.Hybrid);

        Assert.Equal(("accounts-payable", "AutoMatch", "CERTIFIED_MATCH", "hybrid"), (clear.ProcessKey, clear.DecisionStatus, clear.Reason, clear.Method));
        // A weak document names no process, but its ranking still lists contract-management first.
        Assert.Equal((null, "Review", "BELOW_ACCEPTANCE_THRESHOLD", "contract-management"), (weak.ProcessKey, weak.DecisionStatus, weak.Reason, weak.TopThree[0]));
        // These are the fixed counts recorded for the first training label of the sample package.
        Assert.Equal(new TrainingLabelSupport("accounts-payable", 40, 6), Model.Hybrid!.TrainingSupport[0]);
    }

    [Fact]
    public void SvmPredictionIsReviewedAndTextWithoutKnownTermsIsUnmatched()
    {
        var svm = Predict(SamplePackage.Clear, PredictionMethod.Svm);
        // Turning automatic off forces review even for the clear document.
        var reviewOnly = Predict(SamplePackage.Clear, PredictionMethod.Hybrid, automatic: false);
        var unmatched = Predict(new() { [1] = "Hello there." }, PredictionMethod.Svm);

        // SVM still ranks accounts-payable first over three scores. It is reviewed because its
        // method does not match the acceptance policy's method.
        Assert.Equal(("Review", "ACCEPTANCE_METHOD_MISMATCH", "accounts-payable", 3), (svm.DecisionStatus, svm.Reason, svm.TopThree[0], svm.Scores.Length));
        Assert.Equal(("Review", "REVIEW_ONLY"), (reviewOnly.DecisionStatus, reviewOnly.Reason));
        Assert.Equal(("Unmatched", "NO_USABLE_FEATURES"), (unmatched.DecisionStatus, unmatched.Reason));
    }

    [Fact]
    public void DiagnosticsCarryTheSvmHybridCatalogAndSignalDetails()
    {
        var pages = SamplePackage.Clear;
        // Even an SVM prediction carries hybrid, catalog and additional-signal diagnostics.
        var diagnostics = Model.PredictWithDiagnostics(ModelCatalogMatcher.Text(pages), true, Profile, PredictionMethod.Svm, pages).Diagnostics!;
        var unmatched = Model.PredictWithDiagnostics("Hello there.", true, Profile, PredictionMethod.Svm, new Dictionary<int, string> { [1] = "Hello there." });

        Assert.Equal(3, diagnostics.SvmScores.Length);
        // Every hybrid feature vector in the diagnostics has 27 entries.
        Assert.All(diagnostics.Hybrid.Features, f => Assert.Equal(27, f.Length));
        Assert.Equal("ranked", diagnostics.Catalog.Processes.Single(p => p.ProcessKey == "accounts-payable").Stage);
        Assert.Equal("accounts-payable", diagnostics.Catalog.Evidence.Candidates[0].Label);
        Assert.Equal(3, diagnostics.AdditionalSignals!.RuleDiagnostics!.Length);
        Assert.Contains(diagnostics.AdditionalSignals.Candidates, c => c.Label == "accounts-payable" && c.Support == 3.5);
        // Text with no usable features still reports all three rule diagnostics.
        Assert.Equal(("NO_USABLE_FEATURES", 3), (unmatched.Reason, unmatched.Diagnostics!.AdditionalSignals!.RuleDiagnostics!.Length));
    }

    [Fact]
    public void RecognizesTheWorkProcessFromTheCatalogAndFromRanking()
    {
        var catalog = Model.RecognizeWorkProcess(WorkProcessRecognitionMode.Catalog, "accounts-payable", SamplePackage.Clear);
        var ranked = Model.RecognizeWorkProcess(WorkProcessRecognitionMode.RankedCatalog, "accounts-payable", SamplePackage.Clear);

        Assert.Equal(("Resolved", "ap-approve"), (catalog.Status, catalog.Candidates.Single().Key));
        Assert.Equal(("Resolved", "STRONG_DISTINCT_ACTION", "ap-approve"), (ranked.Status, ranked.Reason, ranked.Candidates.Single().Key));
        Assert.Equal("NotConfigured", Model.RecognizeWorkProcess(WorkProcessRecognitionMode.Catalog, "customer-service", SamplePackage.Clear).Status);
        // Off returns the shared Disabled instance rather than a new result.
        Assert.Same(WorkProcessRecognition.Disabled, Model.RecognizeWorkProcess(WorkProcessRecognitionMode.Off, "accounts-payable", SamplePackage.Clear));
    }

    [Fact]
    public void EvaluationSummarizesTheComparisons()
    {
        // The third comparison has an empty expected key and is left out of the counts, which is
        // why Records is 2.
        var comparisons = new[]
        {
            WorkProcessEvaluation.Compare(Model, "accounts-payable", "accounts-payable", "ap-approve", SamplePackage.Clear),
            WorkProcessEvaluation.Compare(Model, "contract-management", "accounts-payable", "ap-approve", SamplePackage.Clear),
            WorkProcessEvaluation.Compare(Model, "accounts-payable", "accounts-payable", "", SamplePackage.Clear)
        };

        var summary = JsonSerializer.SerializeToNode(WorkProcessEvaluation.Summary(comparisons))!;

        // One of the two records resolves correctly. That gives ResolvedCorrectRate 1/2 = 0.5 and
        // ResolvedRate 0.5, while ResolvedPrecision is 1/1 = 1.
        Assert.Equal("{\"Available\":true,\"Records\":2,\"Resolved\":1,\"ResolvedCorrect\":1,\"ResolvedCorrectRate\":0.5,\"ResolvedPrecision\":1,\"ResolvedRate\":0.5,\"CatalogStageCorrect\":1,\"AccuracyAfterCatalogStage\":1,\"EffectiveAccuracy\":1,\"EffectiveCoverage\":1,\"TopThreeRecall\":null,\"Categories\":{\"InsufficientEvidence\":1,\"Resolved\":1},\"Pairs\":[{\"Expected\":\"ap-approve\",\"Selected\":\"__InsufficientEvidence__\",\"Records\":1},{\"Expected\":\"ap-approve\",\"Selected\":\"ap-approve\",\"Records\":1}]}",
            summary["Catalog"]!.ToJsonString());
        Assert.Equal((2, 0.5), ((int)summary["RankedOracle"]!["ResolvedCorrect"]!, (double)summary["Ranked"]!["TopThreeRecall"]!));
    }

    [Fact]
    public void AcceptanceBoundIsRecomputedAndAStoredBoundThatDiffersIsRefused()
    {
        var bound = AcceptancePolicy.BinomialErrorUpperBound(2, 300);
        // At the bound, the chance of two errors or fewer in 300 is 1 - confidence.
        var tail = Enumerable.Range(0, 3).Sum(k => Math.Exp(LogChoose(300, k) + k * Math.Log(bound) + (300 - k) * Math.Log(1 - bound)));
        var policy = ModelJson.Read<AcceptancePolicy>(Path.Combine(SamplePackage.Folder, "acceptance.json"));

        // With zero errors the bound solves (1 - p)^300 = 0.05. That gives p = 1 - exp(ln 0.05 /
        // 300), which is about 0.00994.
        Assert.Equal(0.00994, AcceptancePolicy.BinomialErrorUpperBound(0, 300), 5);
        Assert.Equal(0.05, tail, 9);
        // A stored bound that differs from the recomputed one makes Validate refuse the policy.
        policy.ErrorUpperBound = 0.005;
        Assert.Equal("INVALID_STATISTICAL_CERTIFICATE", Refused(() => policy.Validate(Model.Manifest)));
    }

    /// <summary>
    /// Computes ln C(n, k) as the sum of ln((n - k + i) / i). For example, C(300, 2) = 299 · 150 =
    /// 44850, and k = 0 gives 0.
    /// </summary>
    static double LogChoose(int n, int k) => Enumerable.Range(1, k).Sum(i => Math.Log(n - k + i) - Math.Log(i));
}
