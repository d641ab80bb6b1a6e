using System.Globalization;
using System.Text;

namespace HoverGame.Core.Content;

// Writes the per-instance collider edits of the shape editor back into CraftTuning.json.
// The `socketOverrides` block is hand-maintained, with nested arrays on one line per socket — a whole-file
// serializer round trip re-flows every number (0.900000005960464) and drops the // comments beside each override.
// This splices the next generation of the block in place instead: touched sockets change, hand-placed comments stay.
public static class CraftJsonEditor
{
    // false when the JSON has no root object or the existing block's braces don't close; `result` then stays the input.
    public static bool WriteSocketOverrides(string json, IReadOnlyDictionary<string, float[]> overrides, out string result)
    {
        result = json;
        int root = json.IndexOf('{');
        if (root < 0) return false;

        // every top-level key closes its line on the example file ("socketOverrides": {), so the indentation
        // of the first quote after the root brace is the top-level indent — reuse it for the block.
        int firstQuote = json.IndexOf('"', root + 1);
        int lineStart = firstQuote >= 0 ? json.LastIndexOf('\n', firstQuote) : -1;
        string indent = lineStart >= 0 && firstQuote > lineStart ? json.Substring(lineStart + 1, firstQuote - lineStart - 1) : "  ";

        string block = BuildObject(overrides, indent);
        int keyIx = FindKey(json, "socketOverrides");
        if (keyIx >= 0)
        {
            int open = json.IndexOf('{', keyIx);
            if (open < 0) return false;
            int close = MatchBrace(json, open);
            if (close < 0) return false;
            result = json.Substring(0, open) + block + json.Substring(close + 1);
            return true;
        }

        // key absent: insert the block as the first top-level key
        result = json.Substring(0, root + 1) + $"\n{indent}\"socketOverrides\": {block}," + json.Substring(root + 1);
        return true;
    }

    // a quoted key that is really a key (a colon follows)
    private static int FindKey(string json, string name)
    {
        string quoted = "\"" + name + "\"";
        int from = 0;
        while (true)
        {
            int ix = json.IndexOf(quoted, from, StringComparison.Ordinal);
            if (ix < 0) return -1;
            int p = ix + quoted.Length;
            while (p < json.Length && char.IsWhiteSpace(json[p])) p++;
            if (p < json.Length && json[p] == ':') return ix;
            from = ix + 1;
        }
    }

    // `{ "socket": [x, y, z], ... }` with each key on its own line; one pair per line on the file reads fine
    private static string BuildObject(IReadOnlyDictionary<string, float[]> ov, string indent)
    {
        if (ov.Count == 0) return "{}";
        string inner = indent + "  ";
        var b = new StringBuilder("{\n");
        var keys = ov.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(); // stable, diff-friendly key order
        for (int i = 0; i < keys.Count; i++)
        {
            float[] v = ov[keys[i]];
            int dim = Math.Max(3, v.Length);
            b.Append(inner).Append('"').Append(keys[i]).Append("\": [");
            for (int k = 0; k < dim; k++) b.Append(k > 0 ? ", " : "").Append(Num(k < v.Length ? v[k] : 0f));
            b.Append(']').Append(i + 1 < keys.Count ? ",\n" : "\n");
        }
        b.Append(indent).Append('}');
        return b.ToString();
    }

    private static int MatchBrace(string json, int open)
    {
        int depth = 0;
        for (int i = open; i < json.Length; i++)
        {
            if (json[i] == '{') depth++;
            else if (json[i] == '}') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    internal static string Num(float f) => MathF.Round(f, 3).ToString("0.0###", CultureInfo.InvariantCulture);
}
