/*
 * Loads a model package from a folder, checks every required file against the manifest, and
 * answers process predictions and work-process recognitions from it. The constructor reads and
 * hash-checks the files first and only then builds the acceptance policy, text features, catalogs,
 * optional hybrid ranker and ONNX session, so each of them sees verified bytes. A prediction turns
 * the text into a feature vector, scores it through the session, optionally re-ranks with the
 * hybrid ranker, and then decides between automatic acceptance and review. The session is the only
 * resource released by Dispose.
 */
using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;

namespace ObroVex;

public sealed class ModelSnapshot : IDisposable
{
    private readonly InferenceSession session;
    private readonly Lazy<WorkProcessCatalogMatcher> workProcesses;
    private readonly ModelPackageMetadata metadata;
    public ModelManifest Manifest { get; }
    public AcceptancePolicy Acceptance { get; }
    public TextFeatures Features { get; }
    public byte[] CatalogBytes { get; }
    public string ManifestHash { get; }
    public string MainPredictionManifestHash { get; }
    public HybridRanker? Hybrid { get; }
    public WorkProcessCatalogMatcher WorkProcesses => workProcesses.Value;
    public RankedWorkProcessMatcher? RankedWorkProcesses { get; }

    public ModelSnapshot(string folder)
    {
        metadata = new ModelPackageMetadata(folder);
        Manifest = metadata.Manifest;
        ManifestHash = metadata.ManifestHash;
        MainPredictionManifestHash = metadata.MainPredictionManifestHash;
        var files = new Dictionary<string, byte[]>();
        foreach (var name in metadata.RequiredFiles)
        {
            var file = Path.Combine(folder, name);
            // The size is checked before ReadAllBytes, so a file that is too large is refused
            // without being read into memory.
            if (new FileInfo(file).Length > ModelPackageMetadata.MaximumFileLength) throw new InvalidDataException("MODEL_FILE_TOO_LARGE");
            var bytes = File.ReadAllBytes(file);
            if (!StringComparer.OrdinalIgnoreCase.Equals(ModelJson.Hash(bytes), Manifest.Files[name]))
                throw new InvalidDataException("MODEL_CHECKSUM_MISMATCH");
            files[name] = bytes;
        }
        // This runs only after every file has been read, so it covers the time during which the
        // bytes were loaded.
        metadata.EnsureUnchanged(folder);
        Acceptance = JsonSerializer.Deserialize<AcceptancePolicy>(files["acceptance.json"], ModelJson.Options)!;
        Acceptance.Validate(Manifest);
        Features = new TextFeatures(files["tfidf.json"]);
        // Schemas 3 and 4 tie the features and the ONNX model to SvmModelId, while other schemas
        // use ModelId. The same id is checked again against the session metadata below.
        var expectedModelId = Manifest.Schema is 3 or 4 ? Manifest.SvmModelId : Manifest.ModelId;
        // At least two distinct classes are needed, because the margin is taken between the first
        // and second ranked scores.
        if (Features.ModelId != expectedModelId || Features.Classes.Length < 2 ||
            Features.Classes.Distinct().Count() != Features.Classes.Length) throw new InvalidDataException("INVALID_MODEL_CLASSES");
        CatalogBytes = files["catalog.json"];
        if (Manifest.WorkProcessRulesSha256 is not null)
            RankedWorkProcesses = new RankedWorkProcessMatcher(files["work-process-rules.json"], CatalogBytes);
        // The matcher is built on the first read of WorkProcesses. It uses matching-catalog.json
        // when the package has that file and the main catalog otherwise.
        workProcesses = new(() => new WorkProcessCatalogMatcher(
            files.GetValueOrDefault("matching-catalog.json") ?? CatalogBytes,
            CatalogBytes));
        using var catalog = JsonDocument.Parse(CatalogBytes);
        // The catalog labels are the processKey values of its processes. Every feature class must
        // appear among them.
        var labels = Property(catalog.RootElement, "processes").EnumerateArray()
            .Select(p => Property(p, "processKey").GetString()!).ToHashSet(StringComparer.Ordinal);
        if (Features.Classes.Any(c => !labels.Contains(c)))
            throw new InvalidDataException("PROCESS_OUTSIDE_CATALOG");
        // Schemas 2 to 4 require hybrid.json and matching-catalog.json. The label set of the
        // hybrid matcher must be exactly the catalog's, not just a subset of it.
        if (Manifest.Schema is 2 or 3 or 4)
        {
            Hybrid = new HybridRanker(files["hybrid.json"], files["matching-catalog.json"], Manifest.ModelId, Features.Classes,
                files.GetValueOrDefault("additional-signals.json"));
            if (!labels.SetEquals(Hybrid.Matcher.Labels)) throw new InvalidDataException("MATCHING_CATALOG_LABEL_MISMATCH");
        }
        OrtEnv.Instance().DisableTelemetryEvents();
        using var options = new SessionOptions { IntraOpNumThreads = 4, InterOpNumThreads = 1 };
        session = new InferenceSession(files["model.onnx"], options);
        // The constructor can still throw at this point, and then the caller never gets an object
        // to dispose, so the session is disposed here before the exception is rethrown.
        try
        {
            // The model must name the same source model and the same tfidf hash. It must take a
            // 2-D double input whose width is Features.Size and give one score per class. A
            // missing metadata key also throws and ends in the catch.
            if (session.ModelMetadata.CustomMetadataMap["source_model_id"] != expectedModelId ||
                session.ModelMetadata.CustomMetadataMap["tfidf_sha256"] != ModelJson.Hash(files["tfidf.json"]) ||
                session.InputMetadata["features"].ElementType != typeof(double) ||
                session.InputMetadata["features"].Dimensions.Length != 2 ||
                session.InputMetadata["features"].Dimensions[1] != Features.Size ||
                session.OutputMetadata["scores"].Dimensions[1] != Features.Classes.Length)
                throw new InvalidDataException("MODEL_PREPROCESSOR_MISMATCH");
        }
        catch { session.Dispose(); throw; }
    }

    /// <summary>
    /// Property names are matched ignoring case. First throws if no property with that name exists.
    /// </summary>
    static JsonElement Property(JsonElement root, string name)
        => root.EnumerateObject().First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// The vector is wrapped as a 1 × Features.Size tensor. The span over the output is copied with
    /// ToArray before the output is disposed. A wrong length, NaN or infinity is rejected.
    /// </summary>
    public double[] Scores(double[] vector)
    {
        using var input = OrtValue.CreateTensorValueFromMemory(vector, [1, Features.Size]);
        using var run = new RunOptions();
        using var output = session.Run(run, new Dictionary<string, OrtValue> { ["features"] = input }, ["scores"]);
        var scores = output[0].GetTensorDataAsSpan<double>().ToArray();
        if (scores.Length != Features.Classes.Length || scores.Any(s => !double.IsFinite(s)))
            throw new InvalidDataException("INVALID_MODEL_SCORES");
        return scores;
    }

    public void ValidateMethod(PredictionMethod method) => metadata.ValidateMethod(method);
    public void ValidateWorkProcessMode(WorkProcessRecognitionMode mode) => metadata.ValidateWorkProcessMode(mode);
    public WorkProcessRecognition RecognizeWorkProcess(
        WorkProcessRecognitionMode mode,
        string parent,
        IReadOnlyDictionary<int, string>? pages)
    {
        // Off disables recognition and Catalog uses the lazy catalog matcher. Every other mode
        // goes to the ranked matcher.
        ValidateWorkProcessMode(mode);
        return mode switch
        {
            WorkProcessRecognitionMode.Off => WorkProcessRecognition.Disabled,
            WorkProcessRecognitionMode.Catalog => WorkProcesses.Recognize(parent, pages),
            _ => RankedWorkProcesses!.Recognize(parent, pages)
        };
    }

    public ModelPrediction Predict(string text, bool enableAutomaticAcceptance, string textProfile,
        PredictionMethod method = PredictionMethod.Svm, IReadOnlyDictionary<int, string>? pages = null)
        => PredictCore(text, enableAutomaticAcceptance, textProfile, method, pages, diagnostics: false);

    /// <summary>Like <see cref="Predict"/> but always computes the hybrid diagnostics, independent of
    /// the prediction method.</summary>
    public ModelPrediction PredictWithDiagnostics(string text, bool enableAutomaticAcceptance, string textProfile,
        PredictionMethod method, IReadOnlyDictionary<int, string>? pages)
        => PredictCore(text, enableAutomaticAcceptance, textProfile, method, pages, diagnostics: true);

    private ModelPrediction PredictCore(string text,
        bool enableAutomaticAcceptance,
        string textProfile,
        PredictionMethod method,
        IReadOnlyDictionary<int, string>? pages,
        bool diagnostics)
    {
        ValidateMethod(method);
        // Every method except Hybrid is reported as "svm".
        var normalizedMethod = method == PredictionMethod.Hybrid ? "hybrid" : "svm";
        // Hybrid ranking and diagnostics read the physical pages, and those pages must join to
        // exactly the text that the SVM scores.
        if ((method == PredictionMethod.Hybrid || diagnostics) &&
            (pages is null || ModelCatalogMatcher.Text(pages) != text))
            throw new InvalidDataException("Hybrid inference requires physical pages matching the SVM text.");
        var features = Features.Transform(text);
        var catalogDiagnostic = diagnostics ? Hybrid?.Matcher.MatchWithDiagnostics(pages) : null;
        // Evidence is only built when a hybrid ranker exists and is needed. With diagnostics it is
        // enriched from the diagnostic match, so the page matching is not run a second time.
        var evidence = Hybrid is not null && (method == PredictionMethod.Hybrid || diagnostics)
            ? (diagnostics ? Hybrid.EnrichWithDiagnostics(catalogDiagnostic!.Evidence, pages)
                : Hybrid.Enrich(Hybrid.Matcher.Match(pages), pages))
            : null;
        // An all-zero vector means no term was found. The result is Unmatched with no candidates,
        // and the ONNX model is not run.
        if (!features.Any(x => x != 0d))
        {
            var noFeatures = new ModelPrediction(null, [], [], null, null, "Unmatched", "NO_USABLE_FEATURES", Manifest.ModelId, Manifest.VersionId)
            { Method = normalizedMethod };
            if (diagnostics)
            {
                noFeatures = noFeatures with { Diagnostics = new(Features.Classes, [], null, catalogDiagnostic!, 0)
                    { AdditionalSignals = evidence?.AdditionalSignals } };
            }
            return noFeatures;
        }
        var scores = Scores(features);
        var labels = Features.Classes;
        var hybrid = Hybrid is not null && (method == PredictionMethod.Hybrid || diagnostics)
            ? Hybrid.Rank(labels, scores, evidence) : null;
        // The diagnostic is built before the hybrid swap below, so it records the raw SVM scores
        // next to the hybrid result.
        var hybridDiagnostic = diagnostics
            ? new ModelPredictionDiagnostic(labels, scores, hybrid, catalogDiagnostic!, features.Count(v => v != 0))
                { AdditionalSignals = evidence?.AdditionalSignals } : null;
        if (method == PredictionMethod.Hybrid) { labels = hybrid!.Labels; scores = hybrid.Scores; }
        // Indices are ordered by score, highest first, and ties go to the lower index. For scores
        // [0.2, 0.7, 0.7] the order is [1, 2, 0], so top is 0.7 and margin is 0.
        var ranked = Enumerable.Range(0, scores.Length).OrderByDescending(i => scores[i]).ThenBy(i => i).ToArray();
        var top = scores[ranked[0]];
        var margin = top - scores[ranked[1]];
        var methodAccepted = normalizedMethod == Manifest.PredictionMethod;
        // The first failing check sets the reason: review-only settings, then the method, then the
        // text profile, then certification, then the thresholds.
        var reason = !enableAutomaticAcceptance || !Manifest.AllowAutomaticAcceptance ? "REVIEW_ONLY" :
            !methodAccepted ? "ACCEPTANCE_METHOD_MISMATCH" :
            textProfile != Manifest.TextProfile ? "TEXT_PROFILE_MISMATCH" :
            !Acceptance.Certified ? Acceptance.Reason :
            top < Acceptance.MinimumScore || margin < Acceptance.MinimumMargin ? "BELOW_ACCEPTANCE_THRESHOLD" : "CERTIFIED_MATCH";
        // This repeats the checks of the reason chain. Automatic acceptance needs all of them to
        // pass, with the top score and the margin at or above their minimums.
        var automatic = methodAccepted && enableAutomaticAcceptance && Manifest.AllowAutomaticAcceptance &&
            textProfile == Manifest.TextProfile && Acceptance.Certified &&
            top >= Acceptance.MinimumScore && margin >= Acceptance.MinimumMargin;
        // A label is only chosen on automatic acceptance. The top three candidates and the full
        // score vector are always returned.
        return new ModelPrediction(
            automatic ? labels[ranked[0]] : null,
            ranked.Take(3).Select(i => labels[i]).ToArray(),
            scores,
            top,
            margin,
            automatic ? "AutoMatch" : "Review",
            reason,
            Manifest.ModelId,
            Manifest.VersionId)
        { Method = normalizedMethod, ScoreLabels = labels, Diagnostics = hybridDiagnostic };
    }

    public void Dispose() => session.Dispose();
}
