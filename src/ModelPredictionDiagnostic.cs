/*
 * Carries one model prediction: the top labels, scores, decision and model identity, plus optional
 * diagnostics. The diagnostics hold raw SVM output and the hybrid and catalog results, and they
 * are left out of JSON output.
 */
namespace ObroVex;

public sealed record ModelPrediction
{
    public ModelPrediction(string ProcessKey, string[] TopThree, double[] Scores, double? Score, double? Margin, string DecisionStatus, string Reason, string ModelId, string VersionId)
    {
        this.ProcessKey = ProcessKey;
        this.TopThree = TopThree;
        this.Scores = Scores;
        this.Score = Score;
        this.Margin = Margin;
        this.DecisionStatus = DecisionStatus;
        this.Reason = Reason;
        this.ModelId = ModelId;
        this.VersionId = VersionId;
        // The constructor sets Method to "svm". An object initializer can override it.
        Method = "svm";
    }

    public string ProcessKey { get; init; }
    public string[] TopThree { get; init; }
    public double[] Scores { get; init; }
    public double? Score { get; init; }
    public double? Margin { get; init; }
    public string DecisionStatus { get; init; }
    public string Reason { get; init; }
    public string ModelId { get; init; }
    public string VersionId { get; init; }
    public string Method { get; init; }
    public string[]? ScoreLabels { get; init; }
    /// <summary>
    /// System.Text.Json skips this property, so diagnostics stay in memory only.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public ModelPredictionDiagnostic? Diagnostics { get; init; }

    /// <summary>
    /// Yields the nine constructor values in constructor order. Method, ScoreLabels and Diagnostics
    /// are not included.
    /// </summary>
    public void Deconstruct(out string ProcessKey, out string[] TopThree, out double[] Scores, out double? Score, out double? Margin, out string DecisionStatus, out string Reason, out string ModelId, out string VersionId)
    {
        ProcessKey = this.ProcessKey;
        TopThree = this.TopThree;
        Scores = this.Scores;
        Score = this.Score;
        Margin = this.Margin;
        DecisionStatus = this.DecisionStatus;
        Reason = this.Reason;
        ModelId = this.ModelId;
        VersionId = this.VersionId;
    }
}

public sealed record ModelPredictionDiagnostic(
    string[] SvmLabels,
    double[] SvmScores,
    HybridRankingResult Hybrid,
    CatalogMatchDiagnostic Catalog,
    int NonzeroFeatures)
{
    /// <summary>
    /// Set with init, so it is absent unless it is supplied when the record is created.
    /// </summary>
    public AdditionalSignalEvidence? AdditionalSignals { get; init; }
}
