/*
 * Enumerates the prediction methods and the work-process recognition modes, and records a label's
 * training support counts.
 */
namespace ObroVex;

public enum PredictionMethod
{
    Svm,
    Hybrid
}

public enum WorkProcessRecognitionMode
{
    Off,
    Catalog,
    RankedCatalog
}

public sealed record TrainingLabelSupport(string Label, int Documents, int Families);
