/*
 * Runs the library once on a package folder and page texts given on the command line, and prints
 * one JSON object with the model identity, the SVM and hybrid predictions and two work-process
 * recognitions. Fewer than two arguments print the usage line and exit with code 2.
 */
using System.Text.Json;
using ObroVex;

// The library's start: dotnet run --project example -- samples/package "page 1 text" "page 2 text" ...
if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <package folder> <page 1 text> [<page 2 text> ...]");
    return 2;
}
var folder = args[0];
// Page numbers are one-based in argument order, so the texts "a" "b" give {1: "a", 2: "b"}.
var pages = args.Skip(1).Select((text, index) => (Page: index + 1, text)).ToDictionary(p => p.Page, p => p.text);
var text = ModelCatalogMatcher.Text(pages);
using var lease = ModelCache.Acquire(folder, Console.Error.WriteLine);
var model = lease.Snapshot;
ModelConfigurationValidator.Validate(folder, PredictionMethod.Hybrid, WorkProcessRecognitionMode.RankedCatalog);
var svm = model.Predict(text, true, model.Manifest.TextProfile, PredictionMethod.Svm, pages);
var hybrid = model.Predict(text, true, model.Manifest.TextProfile, PredictionMethod.Hybrid, pages);
// The hybrid's first label becomes the parent process; with no labels it is the empty string.
var parent = hybrid.TopThree.FirstOrDefault() ?? "";
Console.WriteLine(JsonSerializer.Serialize(new
{
    model.Manifest.ModelId,
    model.Manifest.VersionId,
    Svm = svm,
    Hybrid = hybrid,
    WorkProcess = new
    {
        Parent = parent,
        Catalog = model.RecognizeWorkProcess(WorkProcessRecognitionMode.Catalog, parent, pages),
        RankedCatalog = model.RecognizeWorkProcess(WorkProcessRecognitionMode.RankedCatalog, parent, pages)
    }
}, ModelJson.Options));
ModelCache.Clear();
return 0;
