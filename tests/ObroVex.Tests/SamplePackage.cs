/*
 * Provides the fixed sample package and tools for editing copies of it. The folder is found by
 * climbing from the test output directory. Two page sets are supplied: a clear one expected to
 * match and a weak one. Copy makes a fresh temp folder per call. After editing a copy, Refresh
 * rewrites its manifest so that its hashes match the files again.
 */
using ObroVex;

namespace ObroVex.Tests;

/// <summary>
/// The sample package in samples/package, its pages, and copies of it whose checksums a test may
/// rewrite.
/// </summary>
static class SamplePackage
{
    /// <summary>
    /// Found once per test run and shared by every test, so it must stay read-only.
    /// </summary>
    public static readonly string Folder = Find(AppContext.BaseDirectory);

    public static readonly Dictionary<int, string> Clear = new()
    {
        [1] = "Invoice number 4711 from Example Supplies. Process code: AP-17. Amount due: 1200 EUR including VAT.",
        [2] = "Please approve the invoice for payment. Invoice approval requested by accounting."
    };

    public static readonly Dictionary<int, string> Weak = new() { [1] = "Please see the attached agreement." };

    /// <summary>
    /// Walks up one parent directory per call until a samples/package folder is found.
    /// </summary>
    static string Find(string folder)
        => Directory.Exists(Path.Combine(folder, "samples", "package")) ? Path.Combine(folder, "samples", "package") : Find(Path.GetDirectoryName(folder)!);

    public static string Copy()
    {
        var copy = Directory.CreateTempSubdirectory("obrovex-").FullName;
        // Only top-level files are copied.
        foreach (var file in Directory.GetFiles(Folder)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        return copy;
    }

    /// <summary>
    /// Applies a change to the copy's manifest and rewrites its checksums.
    /// </summary>
    public static void Refresh(string folder, Action<ModelManifest>? change = null)
    {
        var path = Path.Combine(folder, "manifest.json");
        var manifest = ModelJson.Read<ModelManifest>(path);
        change?.Invoke(manifest);
        // Only the names already listed in Files are rehashed. A change that removes an entry
        // drops that file from the checks.
        manifest.Files = manifest.Files.Keys.ToDictionary(name => name, name => ModelJson.Hash(File.ReadAllBytes(Path.Combine(folder, name))));
        // Keeps the separate rules hash equal to the fresh hash of the rules file.
        if (manifest.WorkProcessRulesSha256 is not null) manifest.WorkProcessRulesSha256 = manifest.Files["work-process-rules.json"];
        ModelJson.Write(path, manifest);
    }
}
