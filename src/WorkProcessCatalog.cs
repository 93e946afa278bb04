/*
 * Loads a work-process catalog from JSON, validates it and indexes its parent processes by key,
 * optionally refusing to start when a second catalog lists different parent, subprocess and
 * source-record identities. Recognize finds the parent, runs the subprocess resolver on each
 * page's normalized text in ascending page order using explicit evidence only, and merges hits by
 * subprocess key. The number of distinct hits picks the status: none is InsufficientEvidence, one
 * is Resolved, more are Ambiguous.
 */
using System.Text.Json;
using ObroVex.CatalogMatching;

namespace ObroVex;

public sealed record WorkProcessSuggestion(string Key, string SourceRecordId, string Name);

public sealed record WorkProcessRecognition(string Status, WorkProcessSuggestion[] Candidates)
{
    public string Method { get; init; } = "Catalog";
    public string Reason { get; init; } = "";
    public double? Score { get; init; }
    public double? Margin { get; init; }
    public RankedWorkProcessCandidate[] RankedCandidates { get; init; } = [];
    public WorkProcessRuleEvidence[] Evidence { get; init; } = [];

    /// <summary>
    /// Shared instance with no candidates and Method "Off", for callers where recognition is
    /// switched off.
    /// </summary>
    public static WorkProcessRecognition Disabled { get; } = new(
        "Disabled", []) { Method = "Off" };
}

public sealed class WorkProcessCatalogMatcher
{
    readonly SelectionListCatalog catalog;
    readonly Dictionary<string, SelectionListProcess> parents;

    public WorkProcessCatalogMatcher(byte[] catalogBytes, byte[]? canonicalCatalogBytes = null)
    {
        catalog = JsonSerializer.Deserialize<SelectionListCatalog>(catalogBytes, ModelJson.Options)
            ?? throw new InvalidDataException("INVALID_WORK_PROCESS_CATALOG");
        var errors = SelectionListCatalogLoader.Validate(catalog);
        if (errors.Count > 0) throw new InvalidDataException("INVALID_WORK_PROCESS_CATALOG: " +
            string.Join("; ", errors));
        // ToDictionary throws if two processes share a ProcessKey.
        parents = catalog.Processes.ToDictionary(p => p.ProcessKey, StringComparer.Ordinal);

        // Builds one tab-joined parent, subprocess and source-record triple per subprocess, sorted
        // ordinally so that catalog order does not matter; duplicates are kept, so the counts must
        // match as well.
        static string[] Identity(SelectionListCatalog value) =>
            value.Processes.SelectMany(p => p.Subprocesses.Select(s =>
                p.ProcessKey + "\t" + s.SubprocessKey + "\t" + s.SourceRecordId))
            .Order(StringComparer.Ordinal).ToArray();
        if (canonicalCatalogBytes is not null)
        {
            var canonical = JsonSerializer.Deserialize<SelectionListCatalog>(
                canonicalCatalogBytes, ModelJson.Options);
            if (!Identity(catalog).SequenceEqual(Identity(canonical!), StringComparer.Ordinal))
                throw new InvalidDataException("Matching catalog work process identities differ from the "
                    + "model catalog. Keep parent keys, work process keys and source record IDs unchanged.");
        }
    }

    string Normalize(string text) => SelectionListMatcher.NormalizeForMatch(text, catalog.Normalization);

    public WorkProcessRecognition Recognize(string? parentKey, IReadOnlyDictionary<int, string> pages)
    {
        // A null or unknown parent yields InsufficientEvidence rather than an exception.
        if (parentKey is null || !parents.TryGetValue(parentKey, out var parent))
            return new("InsufficientEvidence", []);
        // A known parent with no subprocesses is reported as NotConfigured, which is kept apart
        // from having no evidence.
        if (parent.Subprocesses.Count == 0) return new("NotConfigured", []);
        var resolver = new SelectionListSubprocessResolver(Normalize);
        var found = new Dictionary<string, SelectionListSubprocess>(StringComparer.Ordinal);
        foreach (var page in pages.OrderBy(p => p.Key))
        {
            // Pages 1 to 3 get their own field names and every later page is named "remaining", so
            // page 5 resolves under "remaining"; keys of 3 or less, including 0, become "page"
            // plus the number.
            var fields = new Dictionary<string, string> { [page.Key <= 3 ? $"page{page.Key}" : "remaining"] = Normalize(page.Value) };
            foreach (var subprocess in resolver.Resolve(new() { Process = parent }, fields, explicitEvidenceOnly: true).Subprocesses)
                found[subprocess.SubprocessKey] = subprocess;
        }
        // Ordinal key order keeps candidate order stable whatever the page order; a null source
        // record ID becomes an empty string.
        var candidates = found.Values.OrderBy(c => c.SubprocessKey, StringComparer.Ordinal)
            .Select(c => new WorkProcessSuggestion(c.SubprocessKey, c.SourceRecordId ?? "", c.Name))
            .ToArray();
        return new(candidates.Length == 0 ? "InsufficientEvidence"
                : candidates.Length == 1 ? "Resolved" : "Ambiguous",
            candidates);
    }
}
