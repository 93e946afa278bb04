/*
 * Defines the process catalog that catalog JSON deserializes into, in which each process has
 * subprocesses and weighted positive and negative phrase signals. It also provides a validator
 * that collects every broken rule as a message instead of stopping at the first.
 */
namespace ObroVex.CatalogMatching;

/// <summary>
/// The process catalog as read from catalog.json or matching-catalog.json.
/// </summary>
public sealed class SelectionListCatalog
{
    public List<SelectionListProcess> Processes { get; set; } = new();

    /// <summary>
    /// Names the text normalization of the catalog; SelectionListMatcher.NormalizeForMatch has one.
    /// </summary>
    public string? Normalization { get; set; }
}

public sealed class SelectionListProcess
{
    public string ProcessKey { get; set; } = "";
    public List<SelectionListSubprocess> Subprocesses { get; set; } = new();
    public SelectionListEnrichment Enrichment { get; set; } = new();
}

public sealed class SelectionListSubprocess
{
    public string SubprocessKey { get; set; } = "";
    public string? SourceRecordId { get; set; }
    public string Name { get; set; } = "";
}

public sealed class SelectionListEnrichment
{
    public List<SelectionListSignal> PositiveSignals { get; set; } = new();
    public List<SelectionListSignal> NegativeSignals { get; set; } = new();
    /// <summary>
    /// Names groups that Validate requires at least one positive signal of the process to carry.
    /// </summary>
    public List<string> RequiredSignalGroups { get; set; } = new();
}

public sealed class SelectionListSignal
{
    public string Id { get; set; } = "";
    public string Phrase { get; set; } = "";
    public double Weight { get; set; }
    /// <summary>
    /// Optional group name that links a signal to RequiredSignalGroups.
    /// </summary>
    public string? Group { get; set; }
}

public static class SelectionListCatalogLoader
{
    /// <summary>
    /// Returns every error found; an empty list means the catalog is valid.
    /// </summary>
    public static List<string> Validate(SelectionListCatalog catalog)
    {
        var errors = new List<string>();
        var processKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var process in catalog.Processes)
        {
            var key = process.ProcessKey;
            // Keys compare ordinally, so "Billing" and "billing" are distinct; a repeated key is
            // reported each time it recurs.
            if (string.IsNullOrWhiteSpace(key) || !processKeys.Add(key)) errors.Add($"Blank or repeated process key '{key}'.");
            var subprocessKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var subprocess in process.Subprocesses)
                if (string.IsNullOrWhiteSpace(subprocess.SubprocessKey) || !subprocessKeys.Add(subprocess.SubprocessKey))
                    errors.Add($"Blank or repeated subprocess key '{subprocess.SubprocessKey}' in '{key}'.");
            // Signal ids must be unique within one process across both lists; the same id in two
            // processes is allowed.
            var signalIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var signal in process.Enrichment.PositiveSignals.Concat(process.Enrichment.NegativeSignals))
            {
                if (string.IsNullOrWhiteSpace(signal.Id) || !signalIds.Add(signal.Id)) errors.Add($"Blank or repeated signal id '{signal.Id}' in '{key}'.");
                if (string.IsNullOrWhiteSpace(signal.Phrase)) errors.Add($"Blank phrase of signal '{signal.Id}' in '{key}'.");
                // Weights must be positive in both lists; a negative signal's sign comes from the
                // list it sits in, not from its weight.
                if (!double.IsFinite(signal.Weight) || signal.Weight <= 0) errors.Add($"Weight of signal '{signal.Id}' in '{key}' is not finite and positive.");
            }
            // Only positive signals satisfy a required group; a negative signal with that group
            // does not.
            foreach (var group in process.Enrichment.RequiredSignalGroups)
                if (!process.Enrichment.PositiveSignals.Any(s => s.Group == group))
                    errors.Add($"Required group '{group}' of '{key}' has no positive signal.");
        }
        // Errors come in process order, so the first message points to the earliest offending
        // process.
        return errors;
    }
}
