// Writes the sample package's model.onnx from the readable weights in samples/svm-weights.json and
// refreshes the checksums that hybrid.json and manifest.json carry. Run it after any change to the
// sample: dotnet run --project samples/PackageTool -- samples/package samples/svm-weights.json
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Google.Protobuf;
using ObroVex;
using Onnx;

// Takes the package folder and the weights file by position; neither argument is checked, so both
// must be given.
var folder = args[0];
var weights = JsonNode.Parse(File.ReadAllText(args[1]))!;
var tfidfBytes = File.ReadAllBytes(Path.Combine(folder, "tfidf.json"));
var tfidf = JsonNode.Parse(tfidfBytes)!;
int size = (int)tfidf["features"]!, classes = tfidf["classes"]!.AsArray().Count;
// A linear SVM: scores = features x coefficients + intercepts, in double.
var coefficients = new double[size * classes];
// Each weight key is "vector:term" and its row holds one coefficient per class. The row lands at
// the vector's offset plus the term's vocabulary index and is stored row-major: with offset 100,
// index 5 and 3 classes, class c goes to slot 315 + c.
foreach (var (key, row) in weights["weights"]!.AsObject())
{
    // Splitting at the first colon only keeps any colon inside the term.
    var parts = key.Split(':', 2);
    var vector = tfidf["vectors"]!.AsArray().First(v => (string)v!["name"]! == parts[0])!;
    var index = (int)vector["offset"]! + (int)vector["vocabulary"]![parts[1]]!;
    for (int c = 0; c < classes; c++) coefficients[index * classes + c] = (double)row![c]!;
}
var graph = new GraphProto { Name = "linear-svm" };
graph.Initializer.Add(Tensor("coefficients", [size, classes], coefficients));
graph.Initializer.Add(Tensor("intercepts", [1, classes], weights["bias"].Deserialize<double[]>()!));
// A [1, size] feature row times the [size, classes] coefficients gives [1, classes], and Add then
// adds the intercepts of the same shape.
graph.Node.Add(Node("MatMul", ["features", "coefficients"], "product"));
graph.Node.Add(Node("Add", ["product", "intercepts"], "scores"));
graph.Input.Add(Value("features", size));
graph.Output.Add(Value("scores", classes));
var model = new ModelProto { IrVersion = 8, ProducerName = "ObroVex sample", Graph = graph };
model.OpsetImport.Add(new OperatorSetIdProto { Version = 13 });
model.MetadataProps.Add(new StringStringEntryProto { Key = "source_model_id", Value = (string)tfidf["source_model_id"]! });
// The hash covers the exact tfidf.json bytes read above, which ties the ONNX file to that
// vectorizer file.
model.MetadataProps.Add(new StringStringEntryProto { Key = "tfidf_sha256", Value = ModelJson.Hash(tfidfBytes) });
File.WriteAllBytes(Path.Combine(folder, "model.onnx"), model.ToByteArray());

// hybrid.json is rewritten before the manifest hashes are taken, so the manifest records its
// refreshed contents.
Refresh("hybrid.json", "catalogSha256", Hash("matching-catalog.json"));
Refresh("hybrid.json", "additionalSignalsSha256", Hash("additional-signals.json"));
var manifestPath = Path.Combine(folder, "manifest.json");
var manifest = JsonNode.Parse(File.ReadAllText(manifestPath))!;
var files = new JsonObject();
// Every file but the manifest is hashed in ordinal name order, including the model.onnx just
// written.
foreach (var name in Directory.GetFiles(folder).Select(Path.GetFileName).Where(n => n != "manifest.json").Order(StringComparer.Ordinal))
    files[name!] = Hash(name!);
manifest["files"] = files;
if (files.ContainsKey("work-process-rules.json")) manifest["workProcessRulesSha256"] = Hash("work-process-rules.json");
File.WriteAllText(manifestPath, manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");

string Hash(string name) => ModelJson.Hash(File.ReadAllBytes(Path.Combine(folder, name)));

// Replaces one hash in place, so the file keeps its layout.
void Refresh(string name, string property, string value)
{
    var path = Path.Combine(folder, name);
    // The pattern needs the property, a colon, exactly one space and a quote; with any other
    // layout nothing is replaced. "${1}" keeps the group reference apart from a value that starts
    // with a digit, which "$1" would read as a higher group number.
    File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), $"(\"{property}\": \")[0-9a-f]*", "${1}" + value));
}

static TensorProto Tensor(string name, long[] dims, double[] values)
{
    var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Double };
    tensor.Dims.Add(dims);
    tensor.DoubleData.Add(values);
    return tensor;
}

static NodeProto Node(string operation, string[] inputs, string output)
{
    var node = new NodeProto { Name = operation, OpType = operation };
    node.Input.Add(inputs);
    node.Output.Add(output);
    return node;
}

static ValueInfoProto Value(string name, long width)
{
    var shape = new TensorShapeProto();
    // The first dimension is fixed at 1, so the model takes one document row at a time.
    shape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = 1 });
    shape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = width });
    var tensor = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Double, Shape = shape };
    return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = tensor } };
}
