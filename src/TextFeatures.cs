/*
 * Turns text into a fixed-length numeric vector as described by a JSON preprocessor spec. The
 * constructor loads the code-point tables and two vocabulary branches and checks them. Transform
 * lowercases the text and builds word n-grams or character n-grams for each branch. It writes
 * sublinear TF-IDF weights into that branch's slice of the vector. Each slice is L2-normalized on
 * its own, and state is only written during construction. The closing record groups an expected
 * and a predicted parent, an expected work and four recognition results.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ObroVex;

public sealed class TextFeatures
{
    /// <summary>
    /// Maps a code point to the sequence that replaces it when lowercasing; a value may hold more
    /// than one code point, so the output can be longer than the input.
    /// </summary>
    private readonly Dictionary<int, int[]> lower;
    /// <summary>
    /// Each of these tables is a list of inclusive [start, end] pairs, searched by Contains, so
    /// they must be sorted and must not overlap.
    /// </summary>
    private readonly int[][] word;
    private readonly int[][] space;
    private readonly int[][] cased;
    private readonly int[][] ignorable;
    private readonly List<Branch> branches = [];
    public int Size { get; }
    public string[] Classes { get; }
    public string ModelId { get; }

    public TextFeatures(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        if (root.GetProperty("schema").GetInt32() != 1 ||
            root.GetProperty("algorithm").GetString() != "word-1-2_char-wb-3-5_sublinear-tf_independent-l2_float64")
            throw new InvalidDataException("UNSUPPORTED_PREPROCESSOR");
        // The upper bound rejects oversized specs before any allocation of the Size-length output
        // vector.
        Size = root.GetProperty("features").GetInt32();
        if (Size is <= 0 or > 180_000) throw new InvalidDataException("INVALID_PREPROCESSOR_SIZE");
        Classes = JsonSerializer.Deserialize<string[]>(root.GetProperty("classes"))!;
        ModelId = root.GetProperty("source_model_id").GetString()!;
        var unicode = root.GetProperty("unicode");
        lower = unicode.GetProperty("lower").EnumerateObject()
            .ToDictionary(p => int.Parse(p.Name), p => JsonSerializer.Deserialize<int[]>(p.Value)!);
        word = JsonSerializer.Deserialize<int[][]>(unicode.GetProperty("word"))!;
        space = JsonSerializer.Deserialize<int[][]>(unicode.GetProperty("space"))!;
        cased = JsonSerializer.Deserialize<int[][]>(unicode.GetProperty("cased"))!;
        ignorable = JsonSerializer.Deserialize<int[][]>(unicode.GetProperty("case_ignorable"))!;
        foreach (var v in root.GetProperty("vectors").EnumerateArray())
        {
            var vocabulary = JsonSerializer.Deserialize<Dictionary<string, int>>(v.GetProperty("vocabulary"))!;
            var idf = JsonSerializer.Deserialize<double[]>(v.GetProperty("idf"))!;
            int offset = v.GetProperty("offset").GetInt32();
            // Together these checks require the vocabulary indices to be exactly 0..n-1 with no
            // gaps or repeats. They also require every IDF weight to be finite and positive and
            // the branch slice [offset, offset + n) to fit inside Size.
            if (vocabulary.Count != idf.Length || idf.Any(r => !double.IsFinite(r) || r <= 0) ||
                offset < 0 || offset + idf.Length > Size ||
                vocabulary.Values.Distinct().Count() != idf.Length ||
                vocabulary.Values.Any(i => i < 0 || i >= idf.Length))
                throw new InvalidDataException("INVALID_PREPROCESSOR");
            // A branch produces word n-grams only when its name is exactly "word"; any other name
            // produces character n-grams.
            branches.Add(new(offset, vocabulary, idf, v.GetProperty("name").GetString() == "word"));
        }

        // The C# inference path is only defined for the contracted two-branch
        // vocabulary layout: lexical word[1,2] features followed immediately by
        // character[3,5] features occupying the complete [0, Size) range.
        if (branches.Count != 2 || !branches[0].Word || branches[1].Word ||
            branches[0].Offset != 0 || branches[1].Offset != branches[0].Idf.Length ||
            Size != branches.Sum(b => b.Idf.Length))
            throw new InvalidDataException("INVALID_PREPROCESSOR");
    }
    private sealed record Branch(int Offset, Dictionary<string, int> Vocabulary, double[] Idf, bool Word);

    /// <summary>
    /// Runs a binary search over the sorted ranges and returns true when the point lies within any
    /// pair. An empty table gives high = -1, so the result is false.
    /// </summary>
    private static bool Contains(int[][] ranges, int point)
    {
        int low = 0, high = ranges.Length - 1;
        while (low <= high)
        {
            int mid = (low + high) / 2;
            if (point < ranges[mid][0]) high = mid - 1;
            else if (point > ranges[mid][1]) low = mid + 1;
            else return true;
        }
        return false;
    }

    private int[] Lower(string text)
    {
        var raw = new List<int>();
        for (int i = 0; i < text.Length;)
        {
            // Decodes one scalar at a time so that surrogate pairs count as one point. A lone
            // surrogate stops the whole call with an exception.
            if (Rune.DecodeFromUtf16(text.AsSpan(i), out Rune rune, out int chars) != OperationStatus.Done)
                throw new ArgumentException("INVALID_UNICODE_TEXT");
            raw.Add(rune.Value); i += chars;
        }
        var points = raw.ToArray();
        var output = new List<int>(points.Length);
        for (int i = 0; i < points.Length; i++)
        {
            int point = points[i];
            // This code point is lowered by context. Neighbours that are case-ignorable are
            // skipped in both directions. The result is 0x3C2 only when a cased point comes before
            // it and none comes after, otherwise 0x3C3.
            if (point == 0x3A3)
            {
                int previous = i - 1;
                while (previous >= 0 && Contains(ignorable, points[previous])) previous--;
                int next = i + 1;
                while (next < points.Length && Contains(ignorable, points[next])) next++;
                bool before = previous >= 0 && Contains(cased, points[previous]);
                bool after = next < points.Length && Contains(cased, points[next]);
                output.Add(before && !after ? 0x3C2 : 0x3C3);
            }
            else output.AddRange(lower.TryGetValue(point, out var mapped) ? mapped : [point]);
        }
        return output.ToArray();
    }

    private static string Encode(IEnumerable<int> points)
    {
        var builder = new StringBuilder();
        // Points come from decoded runes or from the lower table, so the Rune constructor expects
        // them to be valid scalars.
        foreach (int point in points) builder.Append(new Rune(point).ToString());
        return builder.ToString();
    }

    private IEnumerable<string> WordGrams(int[] points)
    {
        var tokens = new List<string>();
        for (int i = 0; i < points.Length;)
        {
            // Tokens are maximal runs of word-class points. Runs shorter than two points are
            // dropped, so in "a bc de" only "bc" and "de" remain.
            if (!Contains(word, points[i])) { i++; continue; }
            int start = i;
            while (i < points.Length && Contains(word, points[i])) i++;
            if (i - start >= 2) tokens.Add(Encode(points.Skip(start).Take(i - start)));
        }
        foreach (string token in tokens) yield return token;
        // Bigrams join neighbours in the filtered token list, so "bc de" is produced even when a
        // dropped one-point token sat between them.
        for (int i = 0; i + 1 < tokens.Count; i++) yield return tokens[i] + " " + tokens[i + 1];
    }

    private IEnumerable<string> CharacterGrams(int[] points)
    {
        for (int i = 0; i < points.Length;)
        {
            if (Contains(space, points[i])) { i++; continue; }
            int start = i;
            while (i < points.Length && !Contains(space, points[i])) i++;
            // Each whitespace-separated run is padded with one space on each side, so "ab" becomes
            // " ab ".
            var token = new[] { 32 }.Concat(points.Skip(start).Take(i - start)).Append(32).ToArray();
            for (int size = 3; size <= 5; size++)
            {
                // For " ab " this gives " ab" and "ab " at size 3, then " ab " at size 4, then the
                // loop stops. A token shorter than the size yields itself once through offset 0.
                for (int offset = 0; offset <= Math.Max(0, token.Length - size); offset++)
                    yield return Encode(token.Skip(offset).Take(size));
                if (token.Length <= size) break;
            }
        }
    }

    public double[] Transform(string text)
    {
        var values = new double[Size];
        int[] points = Lower(text);
        foreach (var branch in branches)
        {
            var counts = new Dictionary<int, int>();
            var grams = branch.Word ? WordGrams(points) : CharacterGrams(points);
            foreach (string gram in grams)
                if (branch.Vocabulary.TryGetValue(gram, out int index))
                    counts[index] = counts.GetValueOrDefault(index) + 1;
            double sum = 0;
            // Summing in ascending index order keeps the floating-point norm independent of the
            // dictionary's enumeration order.
            foreach (int index in counts.Keys.Order())
            {
                // Sublinear term frequency: a gram seen 3 times with IDF 2 gets (1 + ln 3) × 2 ≈
                // 4.197.
                double value = (1 + Math.Log(counts[index])) * branch.Idf[index];
                values[branch.Offset + index] = value;
                sum += value * value;
            }
            double norm = Math.Sqrt(sum);
            // A branch with no vocabulary hits keeps a zero slice and is not divided.
            if (norm > 0) foreach (int index in counts.Keys)
                values[branch.Offset + index] /= norm;
        }
        return values;
    }

    /// <summary>
    /// Checks the raw text against the space table only, without lowercasing, so text made only of
    /// space-class points counts as empty.
    /// </summary>
    public bool HasContent(string text) => text.EnumerateRunes().Any(r => !Contains(space, r.Value));
}

/// <summary>
/// Holds the expected and predicted parent names and the expected work, with four recognition
/// results kept side by side for comparison.
/// </summary>
public sealed record WorkProcessComparison(
    string ExpectedParent, string PredictedParent, string ExpectedWork,
    WorkProcessRecognition Catalog, WorkProcessRecognition CatalogOracle,
    WorkProcessRecognition Ranked, WorkProcessRecognition RankedOracle);
