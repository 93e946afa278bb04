/*
 * Holds the acceptance thresholds and statistical certificate for a model and checks them against
 * its manifest in three layers: identity, then calibration, then certification. Certification
 * builds on calibration, and it recomputes the stored error bound with BinomialErrorUpperBound
 * instead of trusting it.
 */
namespace ObroVex;

using System.IO;

public sealed class AcceptancePolicy
{
    public int Schema { get; set; }
    public string ModelId { get; set; } = "";
    public string TextProfile { get; set; } = "";
    public string PredictionMethod { get; set; } = "svm";
    public double MaximumErrorRate { get; set; } = 0.01;
    public double ConfidenceLevel { get; set; } = 0.95;
    public bool Calibrated { get; set; }
    public bool Certified { get; set; }
    public double? MinimumScore { get; set; }
    public double? MinimumMargin { get; set; }
    public double? ErrorUpperBound { get; set; }
    public int Accepted { get; set; }
    public int Errors { get; set; }
    public bool FreshTest { get; set; }
    public string? CalibrationDatasetId { get; set; }
    public string? TestDatasetId { get; set; }
    public string Reason { get; set; } = "";

    public void Validate(ModelManifest manifest)
    {
        // Identity must match the manifest exactly, with schema 1. The maximum error rate must lie
        // in (0, 0.01] and the confidence level in [0.95, 1).
        if (Schema != 1 || ModelId != manifest.ModelId || TextProfile != manifest.TextProfile || PredictionMethod != manifest.PredictionMethod || MaximumErrorRate is not (> 0 and <= .01) || ConfidenceLevel is not (>= .95 and < 1))
            throw new InvalidDataException("MODEL_ACCEPTANCE_MISMATCH");
        // A calibrated policy needs a finite score, a finite non-negative margin, and a
        // calibration dataset equal to the manifest's.
        if (Calibrated && (MinimumScore is not double minimumScore || !double.IsFinite(minimumScore) || MinimumMargin is not double minimumMargin || !double.IsFinite(minimumMargin) || minimumMargin < 0 || string.IsNullOrWhiteSpace(CalibrationDatasetId) || CalibrationDatasetId != manifest.CalibrationDatasetId))
            throw new InvalidDataException("INVALID_ACCEPTANCE_THRESHOLDS");
        // A certificate needs a fresh test with 0 ≤ Errors ≤ Accepted and Accepted > 0. The stored
        // bound must agree with the recomputed bound to within 1e-10 and must not exceed
        // MaximumErrorRate. For example, 0 errors in 300 at 0.95 gives about 0.00994, which
        // passes.
        if (Certified && (!Calibrated || !FreshTest || Accepted <= 0 || Errors < 0 || Errors > Accepted || string.IsNullOrWhiteSpace(TestDatasetId) || TestDatasetId != manifest.TestDatasetId || ErrorUpperBound is not double errorUpperBound || !double.IsFinite(errorUpperBound) || Math.Abs(errorUpperBound - BinomialErrorUpperBound(Errors, Accepted, ConfidenceLevel)) > 1e-10 || errorUpperBound > MaximumErrorRate))
            throw new InvalidDataException("INVALID_STATISTICAL_CERTIFICATE");
    }

    /// <summary>
    /// Returns the exact one-sided binomial upper bound: the p at which P(X ≤ errors | count, p)
    /// equals 1 − confidence.
    /// </summary>
    public static double BinomialErrorUpperBound(int errors, int count, double confidence = .95)
    {
        if (count < 0 || errors is < 0 || count < errors || confidence is not (> 0 and < 1)) throw new ArgumentOutOfRangeException(nameof(count));
        // With no samples, or with every sample wrong, nothing bounds the rate, so the result is
        // 1.
        if (count == 0 || errors == count) return 1;
        // With zero errors the CDF is (1−p)^count, which gives this closed form.
        if (errors == 0) return 1 - Math.Pow(1 - confidence, 1.0 / count);
        double low = 0, high = 1, target = Math.Log(1 - confidence);
        // Eighty halvings shrink the interval below double precision.
        for (int i = 0; i < 80; i++) {
            double p = (low + high) / 2;
            double term = count * Math.Log(1 - p), value = term;
            // Each step turns C(n,k−1)p^(k−1)(1−p)^(n−k+1) into the next term using a log ratio. A
            // log-sum-exp then adds it to the CDF without underflow.
            for (int k = 1; k <= errors; k++) { term += Math.Log(count - k + 1) - Math.Log(k) + Math.Log(p) - Math.Log(1 - p); double max = Math.Max(value, term); value = max + Math.Log(Math.Exp(value - max) + Math.Exp(term - max)); }
            // The CDF falls as p rises, so a value above the target means the bound lies higher.
            if (value > target) low = p; else high = p;
        }
        return (low + high) / 2;
    }
}
