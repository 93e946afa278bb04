/*
 * Holds the model manifest data shape, the shared JSON options and SHA-256 hashing used across
 * model loading. Properties are written camelCase, read case-insensitively and written indented.
 * Hash returns lowercase hex.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ObroVex;

public sealed class ModelManifest
{
    public string ModelId { get; set; } = "";
    public string VersionId { get; set; } = "";
    public string TextProfile { get; set; } = "";
    public string PredictionMethod { get; set; } = "svm";
    public string TrainingDatasetId { get; set; } = "";
    public string[] TrainingHashes { get; set; } = Array.Empty<string>();
    public double Regularization { get; set; } = 1.0;
    public bool AllowAutomaticAcceptance { get; set; } = true;
    public Dictionary<string, string> Files { get; set; } = new();
    /// <summary>
    /// Defaults to 0 when absent, which fails the 1–4 schema range check during validation.
    /// </summary>
    public int Schema { get; set; }
    public string? SvmModelId { get; set; }
    public string? SourceVersionId { get; set; }
    public string? SourceManifestSha256 { get; set; }
    public string? CalibrationDatasetId { get; set; }
    public string? TestDatasetId { get; set; }
    public string? WorkProcessRulesSha256 { get; set; }
    public string? WorkProcessSourceVersionId { get; set; }
    /// <summary>
    /// System.Text.Json reads a byte array from a base64 string.
    /// </summary>
    public byte[]? WorkProcessMainManifest { get; set; }
}

public static class ModelJson
{
    public static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Throws when the file contains the JSON literal null.
    /// </summary>
    public static T Read<T>(string path) => JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8), Options) ?? throw new InvalidDataException("Empty JSON: " + Path.GetFileName(path));
    /// <summary>
    /// UTF8Encoding(false) writes no byte-order mark.
    /// </summary>
    public static void Write<T>(string path, T value) => System.IO.File.WriteAllText(path, JsonSerializer.Serialize(value, Options), new System.Text.UTF8Encoding(false));
    /// <summary>
    /// Lowercase output, so comparisons against uppercase hex must ignore case.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    public static string Hash(string value) => Hash(System.Text.Encoding.UTF8.GetBytes(value));
}
