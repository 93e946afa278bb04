/*
 * Compiles a JSON rule set into regexes, checking it against the process keys of a selection-list
 * catalog. It then scans page texts for phrase, pattern or field-code evidence and turns accepted
 * matches into weighted support or oppose hits per process. The constructor validates every rule
 * and builds private Compiled records. Match and MatchWithDiagnostics both run MatchCore, which
 * normalizes pages, applies each rule in configuration order and sums the hits into candidates
 * sorted by process key. One operation counter and one stopwatch cap the work of each call.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ObroVex.CatalogMatching;
namespace ObroVex;
public sealed class AdditionalSignals
{
    /// <summary>
    /// Copied into every evidence result so callers can tell which matching scheme produced it.
    /// </summary>
    public const string Algorithm = "local-nfkc-signals-v1";
    /// <summary>
    /// 8 MiB cap checked on the configuration bytes before parsing.
    /// </summary>
    public const int MaximumBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Disallowing unmapped members turns any unknown property in the configuration into a
    /// JsonException, reported as INVALID_ADDITIONAL_SIGNALS; the catalog is read with the plain
    /// ModelJson options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(ModelJson.Options) { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Kept in configuration order, which fixes the order of hits and diagnostics.
    /// </summary>
    private readonly Compiled[] rules;
    public string ConfigurationHash { get; }
    public string Mode { get; }
    public int RuleCount { get => rules.Length; }
    /// <summary>
    /// Every failure, including wrapped JSON errors, surfaces as InvalidDataException.
    /// </summary>
    public AdditionalSignals(byte[] configuration, byte[] matchingCatalog)
    {
        if (configuration.Length > MaximumBytes) throw new InvalidDataException("Additional signal configuration is too large.");
        AdditionalSignalConfiguration file;
        SelectionListCatalog catalog;
        try
        {
            file = JsonSerializer.Deserialize<AdditionalSignalConfiguration>(configuration, JsonOptions)!;
            catalog = JsonSerializer.Deserialize<SelectionListCatalog>(matchingCatalog, ModelJson.Options)!;
        }
        catch (JsonException ex) { throw new InvalidDataException("INVALID_ADDITIONAL_SIGNALS: " + ex.Message, ex); }
        // A JSON literal null deserializes to null, hence the null checks; Mode is only stored and
        // echoed into results, never interpreted here.
        if (file is null || catalog is null || file.Schema != 1 || file.Mode is not ("rerank" or "shadow"))
            throw new InvalidDataException("INVALID_ADDITIONAL_SIGNALS");
        // Computed over the raw configuration bytes as supplied.
        ConfigurationHash = ModelJson.Hash(configuration);
        Mode = file.Mode;
        // Every rule process key and every credited target must appear in this ordinal set of
        // catalog keys.
        var processes = catalog.Processes.Select(p => p.ProcessKey).ToHashSet(StringComparer.Ordinal);
        // A repeated rule id makes ids.Add return false and rejects the rule.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        rules = file.Rules.Select(rule =>
        {
            var lookup = rule.Detector?.Kind == "fieldLookup";
            // Field lookups credit the processes of the code found; the other detectors credit the
            // rule's own process keys.
            var targets = (lookup ? rule.Detector!.Entries.SelectMany(e => e.ProcessKeys) : rule.ProcessKeys).Distinct(StringComparer.Ordinal).ToArray();
            // The short-circuit order matters: the Kind check rejects a null Detector before
            // Detector.Values is read. MinimumDistinctMatches must lie between 1 and the number of
            // detector values. A fieldLookup needs at least one entry, and rule.ProcessKeys must
            // exist in the catalog even for lookups, which do not credit them.
            if (string.IsNullOrWhiteSpace(rule.Id) || !ids.Add(rule.Id) || string.IsNullOrWhiteSpace(rule.Category) ||
                rule.Effect is not ("support" or "oppose") || !double.IsFinite(rule.Weight) || rule.Weight <= 0 ||
                rule.Pages.Any(p => p < 1) || rule.MaximumSpan <= 0 || rule.ContextRadius < 0 ||
                rule.Detector?.Kind is not ("phrases" or "patterns" or "fieldLookup") ||
                rule.MinimumDistinctMatches < 1 || rule.MinimumDistinctMatches > rule.Detector.Values.Length ||
                lookup && rule.Detector.Entries.Length == 0 || targets.Length == 0 ||
                rule.ProcessKeys.Concat(targets).Any(k => !processes.Contains(k)))
                throw new InvalidDataException("INVALID_ADDITIONAL_SIGNAL_RULE: " + rule.Id);
            // Phrase values go through Phrase, which normalizes and boundary-wraps them, while
            // other kinds compile raw through Pattern; each lookup entry becomes a code regex with
            // de-duplicated process keys.
            return new Compiled(rule, targets,
                rule.Detector.Values.Select(rule.Detector.Kind == "phrases" ? Phrase : (Func<string, Regex>)Pattern).ToArray(),
                rule.RequiredContext.Select(Pattern).ToArray(), rule.ExcludedContext.Select(Pattern).ToArray(),
                lookup ? rule.Detector.Entries.Select(e => (Pattern(e.Code), e.ProcessKeys.Distinct(StringComparer.Ordinal).ToArray())).ToArray() : []);
        }).ToArray();
    }
    /// <summary>
    /// Folds compatibility forms, lowercases invariantly and collapses whitespace runs to one
    /// space, so "Ａ\t\nB" becomes "a b"; it does not trim.
    /// </summary>
    public static string Normalize(string text)
        => Regex.Replace(text.Normalize(NormalizationForm.FormKC).ToLowerInvariant(), @"\s+", " ",
            RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Compiles case-insensitively with a 25 ms match timeout. Rejecting patterns that match empty
    /// text keeps every later Matches call free of zero-length hits.
    /// </summary>
    private static Regex Pattern(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4096)
            throw new InvalidDataException("Empty or oversized additional signal pattern.");
        var regex = new Regex(value, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(25));
        if (regex.IsMatch("")) throw new InvalidDataException("Additional signal patterns cannot match empty text.");
        return regex;
    }
    private static Regex Phrase(string value)
    {
        // Normalized like the page text, so phrases compare against the same folded form.
        var p = Normalize(value).Trim();
        if (p.Length is < 1 or > 512) throw new InvalidDataException("Empty or oversized additional signal phrase.");
        // The lookarounds forbid a letter, digit or underscore directly around the phrase, so
        // "tax" matches in "tax." but not inside "taxes".
        return Pattern(@"(?<![\p{L}\p{N}_])" + Regex.Escape(p) + @"(?![\p{L}\p{N}_])");
    }
    public AdditionalSignalEvidence Match(IReadOnlyDictionary<int, string> pages) => MatchCore(pages, false);
    public AdditionalSignalEvidence MatchWithDiagnostics(IReadOnlyDictionary<int, string> pages) => MatchCore(pages, true);
    private AdditionalSignalEvidence MatchCore(IReadOnlyDictionary<int, string> pages, bool diagnostics)
    {
        // Page numbers must be at least 1, with at most 10,000 pages and 4,000,000 characters in
        // total; null text counts as zero length.
        if (pages.Keys.Any(p => p < 1) || pages.Count > 10_000 || pages.Sum(p => (long)(p.Value?.Length ?? 0)) > 4_000_000)
            throw new InvalidDataException("Additional signal input exceeds the page/text limits.");
        // One budget covers all rules of this call.
        var watch = Stopwatch.StartNew(); int operations = 0;
        // Sorted by page number so each rule's hits follow page order; null texts become empty
        // strings.
        var normalized = pages.OrderBy(p => p.Key).Select(p => (p.Key, Normalize(p.Value ?? ""))).ToArray();
        var hits = new List<AdditionalSignalHit>();
        var ruleDiagnostics = diagnostics ? new List<AdditionalSignalRuleDiagnostic>(rules.Length) : null;
        // Maps a rule reference to whether its detector is not "phrases"; read when counting
        // structured support.
        var structured = new Dictionary<string, bool>();
        // Throws after 200,000 counted steps or 5 seconds; time spent inside one regex call is
        // bounded only by that regex's timeout.
        void Tick() { if (++operations > 200_000 || watch.ElapsedMilliseconds > 5_000)
                throw new InvalidDataException("ADDITIONAL_SIGNALS_WORK_LIMIT"); }
        bool Context(int start, int end, Compiled compiled, AdditionalSignalRule rule, AdditionalSignalRuleDiagnostic? stage,
            string text)
        {
            // The window spans radius characters on each side of the match, clamped to the text;
            // start 3, end 10, radius 5 gives characters 0 to 14.
            Tick(); var low = Math.Max(0, start - rule.ContextRadius);
            var high = Math.Min(text.Length, end + rule.ContextRadius);
            var window = text.Substring(low, high - low);
            if (stage is not null) stage.ContextChecks++;
            // Every required pattern must match the window, so an empty Required list always
            // passes, while any excluded match rejects it.
            if (!compiled.Required.All(x => x.IsMatch(window)))
            {
                if (stage is not null) stage.RequiredContextRejected++;
                return false;
            }
            if (compiled.Excluded.Any(x => x.IsMatch(window)))
            {
                if (stage is not null) stage.ExcludedContextRejected++;
                return false;
            }
            if (stage is not null) stage.AcceptedWindows++;
            return true;
        }
        void Add(string[] targets, int start, int end, Compiled compiled, AdditionalSignalRule rule, AdditionalSignalRuleDiagnostic? stage,
            HashSet<string> found, string reference, int page, string text)
        {
            if (!Context(start, end, compiled, rule, stage, text)) return;
            // found.Add keeps only targets this rule has not yet credited, so each process gets at
            // most one hit per rule. A rejected context leaves found unchanged, so later matches
            // can still credit.
            var fresh = targets.Where(found.Add).ToArray(); if (fresh.Length == 0) return;
            hits.Add(new(reference, ModelJson.Hash(rule.Category), fresh, page, rule.Effect, rule.Weight));
        }
        foreach (var compiled in rules)
        {
            Tick(); var rule = compiled.Rule; var reference = ModelJson.Hash(rule.Id);
            var stage = diagnostics ? new AdditionalSignalRuleDiagnostic
            {
                RuleRef = reference,
                CategoryRef = ModelJson.Hash(rule.Category),
                DetectorKind = rule.Detector.Kind,
                SuppliedPages = normalized.Length,
            } : null;
            if (stage is not null) ruleDiagnostics!.Add(stage);
            structured[reference] = rule.Detector.Kind != "phrases";
            // Shared across all pages, so credit on one page blocks repeats on later pages.
            var found = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (page, text) in normalized)
            {
                // An empty Pages list means every page is eligible.
                if (rule.Pages.Length != 0 && !rule.Pages.Contains(page)) continue;
                if (stage is not null)
                {
                    stage.EligiblePages++;
                    if (!string.IsNullOrWhiteSpace(text)) stage.NonemptyEligiblePages++;
                }
                if (rule.Detector.Kind == "fieldLookup")
                    foreach (var prefix in compiled.Values)
                        foreach (Match m in prefix.Matches(text))
                        {
                            Tick();
                            // The code is searched only in the MaximumSpan characters that follow
                            // the anchor match.
                            var low = m.Index + m.Length; var high = Math.Min(text.Length, low + rule.MaximumSpan);
                            var tail = text[low..high];
                            if (stage is not null) stage.FieldAnchorMatches++;
                            var matchedCode = false;
                            foreach (var (code, targets) in compiled.Entries)
                            {
                                // Only the first code match in the tail is used for each entry.
                                Tick(); if (code.Match(tail) is not { Success: true } p) continue;
                                matchedCode = true;
                                if (stage is not null) stage.FieldCodeMatches++;
                                // p.Index is relative to the tail, so an anchor at 10 of length 5
                                // with a code at tail index 3 of length 4 gives the span 10 to 22.
                                Add(targets, m.Index, m.Index + m.Length + p.Index + p.Length, compiled, rule, stage,
                                    found, reference, page, text);
                            }
                            if (!matchedCode && stage is not null) stage.FieldWindowsWithoutCode++;
                        }
                else
                {
                    var anchors = new List<(int Start, int End, int Token)>(); int matchedTokens = 0;
                    for (int i = 0; i < compiled.Values.Length; i++)
                    {
                        var any = false;
                        foreach (Match m in compiled.Values[i].Matches(text))
                        {
                            Tick();
                            if (m.Length == 0) throw new InvalidDataException("Additional signal patterns cannot produce empty matches.");
                            any = true;
                            if (stage is not null) stage.PatternMatches++;
                            // Oversized matches still count toward matchedTokens but never become
                            // anchors.
                            if (m.Length > rule.MaximumSpan)
                            {
                                if (stage is not null) stage.MatchesOverMaximumSpan++;
                                continue;
                            }
                            anchors.Add((m.Index, m.Index + m.Length, i));
                        }
                        if (any) matchedTokens++;
                    }
                    if (stage is not null) stage.MaximumDistinctValuesOnPage = Math.Max(
                        stage.MaximumDistinctValuesOnPage, matchedTokens);
                    anchors.Sort((a, b) => a.Start.CompareTo(b.Start));
                    // Add credits every remaining target at once, so after one accepted window
                    // found is full and scanning stops for this and later pages; a non-lookup rule
                    // yields at most one hit per call.
                    for (var i = 0; i < anchors.Count && found.Count < compiled.Targets.Length;)
                    {
                        var distinct = new HashSet<int>();
                        var end = anchors[i].End;
                        if (stage is not null) stage.WindowStartsEvaluated++;
                        // With MaximumSpan 50 and two distinct values required, anchors (0,5,token
                        // 0) and (20,28,token 1) both fit, and the window 0 to 28 goes to Add.
                        for (var j = i; j < anchors.Count
                            && anchors[j].Start - anchors[i].Start < rule.MaximumSpan; j++)
                        {
                            // Anchors that start inside the span but end beyond it are skipped;
                            // anchor i always fits because oversized matches were dropped.
                            if (anchors[j].End - anchors[i].Start > rule.MaximumSpan) continue;
                            Tick(); distinct.Add(anchors[j].Token); end = Math.Max(end, anchors[j].End);
                            if (distinct.Count >= rule.MinimumDistinctMatches)
                            {
                                Add(compiled.Targets, anchors[i].Start, end, compiled, rule, stage, found, reference, page, text);
                                break;
                            }
                        }
                        if (stage is not null)
                        {
                            stage.MaximumDistinctValuesInWindow = Math.Max(
                                stage.MaximumDistinctValuesInWindow, distinct.Count);
                            if (distinct.Count < rule.MinimumDistinctMatches)
                                stage.InsufficientDistinctWindows++;
                        }
                        i++;
                    }
                }
            }
            if (stage is not null) stage.MatchedProcesses = found.Count;
        }
        // Flattens hits into (process key, hit) pairs, groups them by key in ordinal order, and
        // sums weights and counts separately for support and oppose.
        var candidates = hits.SelectMany(h => h.ProcessKeys, (h, label) => (label, h)).GroupBy(x => x.label, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => new AdditionalSignalCandidate(g.Key,
                g.Where(x => x.h.Effect == "support").Sum(x => x.h.Weight),
                g.Where(x => x.h.Effect == "oppose").Sum(x => x.h.Weight),
                g.Count(x => x.h.Effect == "support"),
                g.Count(x => x.h.Effect == "oppose"),
                g.Count(x => x.h.Effect == "support" && structured[x.h.RuleRef]),
                g.Select(x => x.h.CategoryRef).Distinct().Count())).ToArray();
        // RuleDiagnostics stays null unless diagnostics were requested.
        return new(Algorithm, ConfigurationHash, Mode, candidates, hits.ToArray())
        {
            RuleDiagnostics = ruleDiagnostics?.ToArray(),
        };
    }
    /// <summary>
    /// For lookups, Targets is the union of all entries' keys, while each entry keeps its own list
    /// for crediting.
    /// </summary>
    private sealed record Compiled(AdditionalSignalRule Rule, string[] Targets, Regex[] Values, Regex[] Required,
        Regex[] Excluded, (Regex Code, string[] Targets)[] Entries);
}
