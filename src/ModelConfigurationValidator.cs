/*
 * Checks a model folder before use. It reads the manifest, confirms the requested prediction
 * method and work-process mode are supported, then streams each required file to check its size
 * and SHA-256 against the manifest. The acceptance policy is also deserialized and checked against
 * the manifest. Finally it re-hashes the manifest to detect a change during validation.
 * ModelPackageMetadata derives the required file set from the schema and rejects inconsistent
 * manifest fields.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObroVex;

public static class ModelConfigurationValidator
{
    public static void Validate(string folder, PredictionMethod method, WorkProcessRecognitionMode workProcessMode)
    {
        var package = new ModelPackageMetadata(folder);
        package.ValidateMethod(method);
        package.ValidateWorkProcessMode(workProcessMode);
        foreach (var file in package.RequiredFiles)
        {
            using var stream = new FileStream(Path.Combine(folder, file), FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
            // The size is checked before hashing, so files over 512 MiB are rejected without being
            // read.
            if (stream.Length > ModelPackageMetadata.MaximumFileLength)
                throw new InvalidDataException("MODEL_FILE_TOO_LARGE");
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            // The comparison ignores case because ToHexString yields uppercase, while
            // ModelJson.Hash produces lowercase.
            if (!StringComparer.OrdinalIgnoreCase.Equals(actual, package.Manifest.Files[file]))
                throw new InvalidDataException("MODEL_CHECKSUM_MISMATCH");
            if (file == "acceptance.json")
            {
                // Hashing consumed the stream, so it must be rewound before deserializing.
                stream.Position = 0;
                var policy = JsonSerializer.Deserialize<AcceptancePolicy>(stream, ModelJson.Options) ?? throw new InvalidDataException("MODEL_ACCEPTANCE_MISMATCH");
                policy.Validate(package.Manifest);
            }
        }
        package.EnsureUnchanged(folder);
    }
}

internal sealed class ModelPackageMetadata
{
    internal const long MaximumFileLength = 512L * 1024 * 1024;
    internal ModelManifest Manifest { get; }
    internal string ManifestHash { get; }
    internal string MainPredictionManifestHash { get; }
    /// <summary>
    /// The five base files; the constructor adds schema- and rules-dependent files before the exact
    /// set comparison.
    /// </summary>
    internal HashSet<string> RequiredFiles { get; } = ["model.onnx", "tfidf.json", "catalog.json", "acceptance.json", "weights.npz"];

    internal ModelPackageMetadata(string folder)
    {
        var manifestBytes = File.ReadAllBytes(Path.Combine(folder, "manifest.json"));
        ManifestHash = ModelJson.Hash(manifestBytes);
        Manifest = JsonSerializer.Deserialize<ModelManifest>(manifestBytes, ModelJson.Options) ?? throw new InvalidDataException("INVALID_MANIFEST");
        // Defaults to this manifest's own hash and is replaced by the embedded main manifest's
        // hash when one is present.
        MainPredictionManifestHash = ManifestHash;
        if (Manifest.WorkProcessMainManifest is not null)
        {
            // The current and embedded manifests must be equal once the work-process fields and
            // the rules file entry are stripped, so only the work-process rules may differ.
            if (Manifest.WorkProcessRulesSha256 is null ||
                !JsonNode.DeepEquals(Without(manifestBytes), Without(Manifest.WorkProcessMainManifest)))
                throw new InvalidDataException("WORK_RULES_CHANGED_MAIN_MODEL");
            MainPredictionManifestHash = ModelJson.Hash(Manifest.WorkProcessMainManifest);
        }
        if (Manifest.WorkProcessRulesSha256 is not null) RequiredFiles.Add("work-process-rules.json");
        // For example, schema 4 with work-process rules requires nine files.
        if (Manifest.Schema is 2 or 3 or 4) RequiredFiles.UnionWith(["hybrid.json", "matching-catalog.json"]);
        if (Manifest.Schema == 4) RequiredFiles.Add("additional-signals.json");
        // The Files keys must equal the required set exactly, so an extra or missing file fails.
        // Schema 3, or schema 4 with a source version, also needs an SVM model id, a source
        // version id and a 64-character source manifest hash.
        bool invalid = Manifest.Schema is < 1 or > 4 || Manifest.Files is null || !RequiredFiles.SetEquals(Manifest.Files.Keys) ||
                       Manifest.PredictionMethod != (Manifest.Schema is 2 or 3 or 4 ? "hybrid" : "svm") ||
                       Manifest.Schema == 4 && string.IsNullOrWhiteSpace(Manifest.SvmModelId) ||
                       ((Manifest.Schema == 3 || Manifest.Schema == 4 && Manifest.SourceVersionId is not null) &&
                       (string.IsNullOrWhiteSpace(Manifest.SvmModelId) || string.IsNullOrWhiteSpace(Manifest.SourceVersionId) || Manifest.SourceManifestSha256?.Length != 64) ||
                       string.IsNullOrWhiteSpace(Manifest.VersionId) || string.IsNullOrWhiteSpace(Manifest.TextProfile));
        if (invalid) throw new InvalidDataException("INVALID_MANIFEST");
        // The declared rules hash must equal that file's checksum entry as an exact string.
        if (Manifest.WorkProcessRulesSha256 is not null && Manifest.WorkProcessRulesSha256 != Manifest.Files!["work-process-rules.json"])
            throw new InvalidDataException("WORK_PROCESS_RULES_CHECKSUM_MISMATCH");
    }

    internal void EnsureUnchanged(string folder)
    {
        if (ModelJson.Hash(File.ReadAllBytes(Path.Combine(folder, "manifest.json"))) != ManifestHash) throw new IOException("MODEL_CHANGED_DURING_LOAD");
    }

    internal void ValidateMethod(PredictionMethod method)
    {
        if (!Enum.IsDefined(method)) throw new InvalidDataException("INVALID_PREDICTION_METHOD");
        // Only schema 1 lacks the hybrid files, so requesting hybrid there fails.
        if (method == PredictionMethod.Hybrid && Manifest.Schema == 1)
            throw new InvalidDataException("This version has no hybrid model. Train a version with catalog matching in SelectionListBuilder, or select SVM only.");
    }

    internal void ValidateWorkProcessMode(WorkProcessRecognitionMode mode)
    {
        if (!Enum.IsDefined(mode)) throw new InvalidDataException("INVALID_WORK_PROCESS_MODE");
        if (mode == WorkProcessRecognitionMode.RankedCatalog && Manifest.WorkProcessRulesSha256 is null)
            throw new InvalidDataException("This version has no ranked work process rules. In Builder, select this version and choose Update work process rules — preserve main model.");
    }

    internal static JsonNode Without(byte[] bytes)
    {
        // A JSON null root throws here; a non-object root makes AsObject throw.
        var root = JsonNode.Parse(bytes)?.AsObject() ?? throw new InvalidDataException("INVALID_MAIN_MANIFEST");
        // Removes the fields that legitimately differ when only work-process rules are updated.
        foreach (var property in new[] { "versionId", "workProcessRulesSha256", "workProcessSourceVersionId", "workProcessMainManifest" }) root.Remove(property);
        root["files"]?.AsObject().Remove("work-process-rules.json");
        return root;
    }
}
