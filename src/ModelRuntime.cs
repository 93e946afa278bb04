/*
 * Builds a content matcher from catalog JSON bytes, then ranks the catalog's processes against the
 * text of a document's physical pages. The constructor hashes the bytes, deserializes and
 * validates the catalog, and keeps the sorted process keys as labels. Page texts are split into
 * channels before matching, and the results become ranked candidate evidence, optionally with
 * per-signal diagnostics. The two further types hold model parameters and ranking scores.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ObroVex;
using ObroVex.CatalogMatching;

public sealed class ModelCatalogMatcher
{
    public const string Algorithm = "octobox-catalog-content-v1";
    readonly SelectionListMatcher matcher;
    public string[] Labels { get; }
    public string CatalogHash { get; }
    public ModelCatalogMatcher(byte[] bytes)
    {
        // The hash is taken over the raw bytes before parsing, so it identifies the exact input
        // rather than the parsed catalog.
        CatalogHash=ModelJson.Hash(bytes);
        var catalog=JsonSerializer.Deserialize<SelectionListCatalog>(bytes,ModelJson.Options)??throw new InvalidDataException("INVALID_MATCHING_CATALOG");
        var errors=SelectionListCatalogLoader.Validate(catalog);
        if(errors.Count>0)throw new InvalidDataException("Invalid matching catalog: "+string.Join("; ",errors));
        // A catalog that passes validation is still rejected unless at least one process has a
        // positive signal.
        if(!catalog.Processes.Any(p=>p.Enrichment.PositiveSignals.Count>0))throw new InvalidDataException("The matching catalog must contain enriched positive matching signals.");
        // Ordinal sorting keeps label order independent of culture; the label count also sets how
        // many candidates MatchCore requests.
        Labels=catalog.Processes.Select(p=>p.ProcessKey).Order(StringComparer.Ordinal).ToArray();
        matcher=new(catalog,null);
    }
    public CatalogEvidence Match(IReadOnlyDictionary<int,string> pages)=>ToEvidence(MatchCore(pages));
    public CatalogMatchDiagnostic MatchWithDiagnostics(IReadOnlyDictionary<int,string> pages)
    {
        var result=MatchCore(pages);
        // Each signal id is reported only as a hash of the process key and the id, and any channel
        // outside page1 to page3 and remaining is reported as "other".
        return new(ToEvidence(result),result.ProcessDiagnostics.Select(p=>new CatalogProcessDiagnostic(
            p.ProcessKey,p.Stage,p.Rank,p.RuleRawScore,p.RuleDistinctPositiveSignals,p.RuleUniquePositiveSignals,p.ContentPositiveSignals,p.RequiredSignalGroupsPresent,
            p.Evidence.Select(e=>new CatalogSignalDiagnostic(ModelJson.Hash(p.ProcessKey+"\n"+e.SignalId),e.Channel is "page1" or "page2" or "page3" or "remaining" ? e.Channel : "other",e.Negative,e.Contribution)).ToArray())).ToArray());
    }
    SelectionListMatchResult MatchCore(IReadOnlyDictionary<int,string> pages)
    {
        // Page numbers start at 1; a single key below 1 rejects the whole input.
        if(pages.Keys.Any(p=>p<1))throw new InvalidDataException("INVALID_PHYSICAL_PAGE_NUMBER");
        var channels=pages.Where(p=>p.Key<=3).ToDictionary(p=>"page"+p.Key,p=>p.Value);
        // Pages 4 and above are joined in page order with CRLF, so pages {5,4} give "p4\r\np5"; if
        // the result is empty or whitespace, no remaining channel is added.
        var rest=string.Join("\r\n",pages.Where(p=>p.Key>3).OrderBy(p=>p.Key).Select(p=>p.Value));
        if(!string.IsNullOrWhiteSpace(rest))channels["remaining"]=rest;
        return matcher.Match(new(){FileName="document.pdf",OriginalPath="Inbound",Metadata="",Channels=channels,Pages=pages.ToDictionary(p=>p.Key,p=>p.Value)},Labels.Length,null,false);
    }
    /// <summary>
    /// Rank is the 1-based position in the matcher's candidate order; the flag is true when every
    /// required group matched, including when none are required.
    /// </summary>
    static CatalogEvidence ToEvidence(SelectionListMatchResult result)=>new(result.Candidates.Select((c,i)=>new CatalogCandidate(c.Process.ProcessKey,i+1,c.RuleRawScore,c.RuleDistinctPositiveSignals,c.RuleUniquePositiveSignals,c.ContentPositiveSignals,c.Process.Enrichment.RequiredSignalGroups.All(c.MatchedGroups.Contains))).ToArray(),result.ScoreMargin);
    public static string Text(IReadOnlyDictionary<int,string> pages)=>string.Join("\n\n",pages.OrderBy(p=>p.Key).Select(p=>p.Value));
}

public sealed class HybridParameters
{
    public int Schema { get; set; }
    public string ModelId { get; set; } = "";
    public string Algorithm { get; set; } = "";
    public string CatalogAlgorithm { get; set; } = "";
    public string CatalogSha256 { get; set; } = "";
    public string[] Classes { get; set; } = Array.Empty<string>();
    public string[] Features { get; set; } = Array.Empty<string>();
    public double Intercept { get; set; }
    public double[] Mean { get; set; } = Array.Empty<double>();
    public double[] Scale { get; set; } = Array.Empty<double>();
    public double[] Coef { get; set; } = Array.Empty<double>();
    public Dictionary<string,int> Counts { get; set; } = new();
    public Dictionary<string,int> Families { get; set; } = new();
    public JsonElement? TrainingGrouping { get; set; }
    public string? AdditionalSignalsSha256 { get; set; }
    public string? AdditionalSignalsMode { get; set; }
}

public sealed record HybridRankingResult(string[] Labels,double[] Scores,double[][] Features)
{
    /// <summary>
    /// Equal scores keep the lower index first, and fewer than three labels returns all of them.
    /// </summary>
    public string[] TopThree=>Enumerable.Range(0,Labels.Length).OrderByDescending(i=>Scores[i]).ThenBy(i=>i).Take(3).Select(i=>Labels[i]).ToArray();
}
