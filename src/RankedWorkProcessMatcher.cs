/*
 * Recognizes which work process of a known main process a document describes, using keyword and
 * regex rules read from JSON. The constructor reads the rules strictly, binds them to one catalog
 * identity hash, validates each rule, compiles it to regexes with a weight, and groups the rules
 * by parent process. Recognize splits each page into passages, normalizes them, runs the parent's
 * rules over them and records hits and excluded matches. It keeps one hit per work process and
 * rule family, sums their weights per candidate, and sets the status from the thresholds and from
 * any conflict of strong evidence.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ObroVex.CatalogMatching;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ObroVex;

/// <summary>
/// Without values in the JSON, a result needs a score of at least 3 and a lead of at least 2.
/// </summary>
public sealed class WorkProcessRules
{
    public int Schema { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string CatalogIdentitySha256 { get; set; } = "";
    public double MinimumScore { get; set; } = 3;
    public double MinimumMargin { get; set; } = 2;
    public List<WorkProcessRule> Rules { get; set; } = new();
}

public sealed class WorkProcessRule
{
    public string Id { get; set; } = "";
    public string Family { get; set; } = "";
    public string Effect { get; set; } = "support";
    public string MatchMode { get; set; } = "phrase";
    public string Pattern { get; set; } = "";
    public List<string> ExcludePatterns { get; set; } = new();
    public List<string> WorkProcessKeys { get; set; } = new();
    public string Source { get; set; } = "";
    public string ReviewStatus { get; set; } = "";
}

public sealed record RankedWorkProcessCandidate(string Key, string SourceRecordId, string Name, double Score, bool StrongEvidence);

public sealed record WorkProcessRuleEvidence(
    string RuleRef,
    string WorkProcessKey,
    string FamilyRef,
    int Page,
    double Contribution,
    string Reason);

public sealed class RankedWorkProcessMatcher {
 public const string FileName="work-process-rules.json",Algorithm="work-process-ranked-passages-v1";
 /// <summary>
 /// Any JSON member that has no matching property makes deserialization fail.
 /// </summary>
 static readonly JsonSerializerOptions StrictJson=new(ModelJson.Options){UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow};
 /// <summary>
 /// Passages are split after sentence punctuation followed by whitespace, at blank lines and at
 /// form feeds. Spaces collapses every run of whitespace.
 /// </summary>
 static readonly Regex Boundaries=new(@"(?<=[.!?;])\s+|\r?\n[\t ]*\r?\n|\f",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(250)),Spaces=new(@"\s+",RegexOptions.CultureInvariant|RegexOptions.NonBacktracking,TimeSpan.FromMilliseconds(250));
 /// <summary>
 /// Ref and FamilyRef are hashes of the rule id and family, and evidence reports only these hashes.
 /// </summary>
 sealed record CompiledRule(WorkProcessRule Rule,Regex Pattern,Regex[] Exclusions,string Ref,string FamilyRef,double Weight);
 sealed record Hit(CompiledRule Rule,string Key,int Page);
 readonly WorkProcessRules configuration;
 readonly Dictionary<string,SelectionListSubprocess[]> parents;
 readonly Dictionary<string,CompiledRule[]> parentRules;
 public string ConfigurationHash{get;}
 public RankedWorkProcessMatcher(byte[] configurationBytes,byte[] catalogBytes){
  configuration=JsonSerializer.Deserialize<WorkProcessRules>(configurationBytes,StrictJson)??throw new InvalidDataException("INVALID_WORK_PROCESS_RULES");
  ConfigurationHash=ModelJson.Hash(configurationBytes);
  var catalog=JsonSerializer.Deserialize<SelectionListCatalog>(catalogBytes,ModelJson.Options)??throw new InvalidDataException("INVALID_WORK_PROCESS_CATALOG");
  // The rules are bound to one catalog identity and refused against any other.
  if(configuration.Schema!=1||string.IsNullOrWhiteSpace(configuration.Id)||string.IsNullOrWhiteSpace(configuration.Version)||configuration.CatalogIdentitySha256!=Identity(catalogBytes)||!double.IsFinite(configuration.MinimumScore)||!double.IsFinite(configuration.MinimumMargin))throw new InvalidDataException("INVALID_WORK_PROCESS_RULES");
  // Rule keys may name any subprocess in the catalog. The ids set turns a repeated rule id into a
  // failure.
  var keys=catalog.Processes.SelectMany(p=>p.Subprocesses).Select(s=>s.SubprocessKey).ToHashSet(StringComparer.Ordinal);var ids=new HashSet<string>(StringComparer.Ordinal);
  var compiled=configuration.Rules.Select(r=>{
   // The error message includes the offending rule id.
   if(string.IsNullOrWhiteSpace(r.Id)||!ids.Add(r.Id)||string.IsNullOrWhiteSpace(r.Family)||string.IsNullOrWhiteSpace(r.Pattern)||r.Effect is not("strong" or "support" or "oppose")||r.MatchMode is not("phrase" or "regex")||r.WorkProcessKeys.Count==0||r.WorkProcessKeys.Any(k=>!keys.Contains(k)))throw new InvalidDataException("INVALID_WORK_PROCESS_RULE: "+r.Id);
   // Weight 3 marks strong evidence in Recognize.
   return new CompiledRule(r,Matcher(r,r.Pattern),r.ExcludePatterns.Select(x=>Matcher(r,x)).ToArray(),ModelJson.Hash(r.Id),ModelJson.Hash(r.Family),r.Effect switch{"strong"=>3,"support"=>1,_=>-1});}).ToArray();
  // ToDictionary throws if two processes share a key.
  parents=catalog.Processes.ToDictionary(p=>p.ProcessKey,p=>p.Subprocesses.ToArray(),StringComparer.Ordinal);
  // A parent gets each rule whose keys name at least one of its own subprocesses.
  parentRules=catalog.Processes.ToDictionary(p=>p.ProcessKey,p=>compiled.Where(r=>r.Rule.WorkProcessKeys.Any(k=>p.Subprocesses.Any(s=>s.SubprocessKey==k))).ToArray(),StringComparer.Ordinal);
 }
 // A phrase stands whole in the normalized passage; NonBacktracking has no lookarounds, so the
 // neighbouring characters are matched instead.
 static Regex Matcher(WorkProcessRule rule,string pattern)=>Compile(rule.MatchMode=="phrase"?@"(?:^|[^\p{L}\p{N}_])"+Regex.Escape(Normalize(pattern))+@"(?:$|[^\p{L}\p{N}_])":pattern);
 public string Version=>configuration.Version;public int RuleCount=>configuration.Rules.Count;
 public static string Identity(byte[] catalogBytes){
  var c=JsonSerializer.Deserialize<SelectionListCatalog>(catalogBytes,ModelJson.Options)??throw new InvalidDataException("INVALID_WORK_PROCESS_CATALOG");
  // The lines are sorted before hashing, so the order of the catalog does not change its identity.
  // Names do not take part in the hash.
  return ModelJson.Hash(string.Join("\n",c.Processes.SelectMany(p=>p.Subprocesses.Select(s=>p.ProcessKey+"\t"+s.SubprocessKey+"\t"+s.SourceRecordId)).Order(StringComparer.Ordinal)));
 }
 static Regex Compile(string pattern)=>new(pattern,RegexOptions.IgnoreCase|RegexOptions.CultureInvariant|RegexOptions.NonBacktracking,TimeSpan.FromMilliseconds(250));
 /// <summary>
 /// Text is put in NFKC form, each run of whitespace becomes one space, and the result is trimmed
 /// and lowercased.
 /// </summary>
 static string Normalize(string text)=>Spaces.Replace(text.Normalize(NormalizationForm.FormKC)," ").Trim().ToLowerInvariant();
 public WorkProcessRecognition Recognize(string parentKey,IReadOnlyDictionary<int,string> pages){
  if(pages.Keys.Any(p=>p<1))throw new InvalidDataException("INVALID_PHYSICAL_PAGE_NUMBER");
  // A missing or unknown parent gives no suggestions.
  if(parentKey is null||!parents.TryGetValue(parentKey,out var legal))return Result("InsufficientEvidence","NO_MAIN_PROCESS");
  if(legal.Length==0||parentRules[parentKey].Length==0)return Result("NotConfigured","NO_WORK_PROCESS_RULES");
  var children=legal.Select(c=>c.SubprocessKey).ToHashSet(StringComparer.Ordinal);var hits=new List<Hit>();var excludedEvidence=new List<WorkProcessRuleEvidence>();
  // Pages are read in ascending order. A passage that matches an exclusion gives zero-weight
  // evidence for each of the parent's keys on the rule instead of a hit. Any regex timeout
  // abandons the whole recognition.
  try{foreach(var page in pages.OrderBy(p=>p.Key))foreach(var raw in Boundaries.Split(page.Value??"")){var passage=Normalize(raw);if(passage.Length==0)continue;foreach(var r in parentRules[parentKey]){if(!r.Pattern.IsMatch(passage))continue;var excluded=r.Exclusions.Any(rx=>rx.IsMatch(passage));foreach(var key in r.Rule.WorkProcessKeys.Where(children.Contains)){if(excluded)excludedEvidence.Add(new(r.Ref,key,r.FamilyRef,page.Key,0,"PASSAGE_EXCLUDED"));else hits.Add(new(r,key,page.Key));}}}}catch(RegexMatchTimeoutException){return Result("InsufficientEvidence","RULE_TIMEOUT");}
  // For each key and family one hit is kept: the largest absolute weight first, then a positive
  // weight over a negative one, then the earliest page, then the rule id. Strong (3) and oppose
  // (-1) in one family count as 3.
  var counted=hits.GroupBy(h=>(h.Key,h.Rule.Rule.Family)).Select(g=>g.OrderByDescending(h=>Math.Abs(h.Rule.Weight)).ThenByDescending(h=>h.Rule.Weight).ThenBy(h=>h.Page).ThenBy(h=>h.Rule.Rule.Id,StringComparer.Ordinal).First()).ToArray();
  // Only children with a hit are ranked. The score is the sum of counted weights, so strong 3 plus
  // support 1 from another family gives 4.
  var ranked=legal.Where(c=>hits.Any(h=>h.Key==c.SubprocessKey)).Select(c=>{var h=counted.Where(x=>x.Key==c.SubprocessKey).ToArray();return new RankedWorkProcessCandidate(c.SubprocessKey,c.SourceRecordId??"",c.Name,h.Sum(x=>x.Rule.Weight),h.Any(x=>x.Rule.Weight==3));}).OrderByDescending(c=>c.Score).ThenBy(c=>c.Key,StringComparer.Ordinal).ToArray();
  // Each distinct rule, key and page hit is listed once, with its weight if it was counted and
  // zero with FAMILY_DEDUPLICATED otherwise.
  var evidence=excludedEvidence.Distinct().Concat(hits.DistinctBy(h=>(h.Rule.Ref,h.Key,h.Page)).Select(h=>new WorkProcessRuleEvidence(h.Rule.Ref,h.Key,h.Rule.FamilyRef,h.Page,counted.Contains(h)?h.Rule.Weight:0,counted.Contains(h)?"COUNTED":"FAMILY_DEDUPLICATED"))).OrderBy(e=>e.WorkProcessKey,StringComparer.Ordinal).ThenBy(e=>e.Page).ThenBy(e=>e.RuleRef,StringComparer.Ordinal).ToArray();
  if(ranked.Length==0)return Result("InsufficientEvidence","NO_EVIDENCE") with{Evidence=evidence};
  // The second score is clamped at zero: a top of 4 against -1 gives a margin of 4, and with no
  // second candidate the margin is the top score.
  var top=ranked[0];var margin=top.Score-Math.Max(0,ranked.ElementAtOrDefault(1)?.Score??0);
  // A conflict means two or more candidates have strong evidence. The result is ambiguous when
  // some candidate is strong and the top reaches the minimum score but its lead stays below the
  // minimum margin.
  bool conflict=ranked.Count(c=>c.StrongEvidence)>1,ambiguous=ranked.Any(c=>c.StrongEvidence)&&top.Score>=configuration.MinimumScore&&margin<configuration.MinimumMargin;
  string status=conflict|ambiguous?"Ambiguous":!top.StrongEvidence||top.Score<configuration.MinimumScore?"InsufficientEvidence":"Resolved";
  string reason=conflict?"CONFLICTING_ACTIONS":ambiguous?"INSUFFICIENT_MARGIN":!top.StrongEvidence?"NO_STRONG_EVIDENCE":top.Score<configuration.MinimumScore?"BELOW_MINIMUM_SCORE":"STRONG_DISTINCT_ACTION";
  // A resolved result suggests only the top candidate. Every other status suggests up to three.
  return new(status,(status=="Resolved"?ranked.Take(1):ranked.Take(3)).Select(c=>new WorkProcessSuggestion(c.Key,c.SourceRecordId,c.Name)).ToArray()){Method="RankedCatalog",Reason=reason,Score=top.Score,Margin=margin,RankedCandidates=ranked.Take(3).ToArray(),Evidence=evidence};
 }
 static WorkProcessRecognition Result(string status,string reason)=>new(status,[]){Method="RankedCatalog",Reason=reason};
}
