using System.Numerics;
using System.Text;
using System.Text.Json;

namespace HoverGame.Core.Content;

// Writes the track editor's edits back into a track's JSON file. As with CraftJsonEditor, a whole-file
// serializer round trip would re-flow every number and drop the // comments, so only the edited values are
// spliced in place and the rest of the text stays as it was. Keys are located with a JSON reader, not a text
// search: "waypoints" also names every branch's points and "position" every obstacle's, so only the root
// object's own key (or the field of one array element) may match.
public static class TrackJsonEditor
{
    private static readonly JsonReaderOptions Reader = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    // false when the file has no "waypoints" array (a centreline track derives its line) or is no JSON object;
    // `result` then stays the input.
    public static bool ReplaceWaypoints(string json, IReadOnlyList<Vector3> waypoints, out string result)
        => ReplaceArray(json, "waypoints", waypoints.Select(Vec).ToList(), insert: false, out result);

    // The Replace* below rewrite the whole array (an absent one becomes the first top-level key); an element's
    // fields that the record doesn't hold are dropped. false only when the text is no JSON object.
    public static bool ReplaceObstacles(string json, IReadOnlyList<ObstacleData> obstacles, out string result)
        => ReplaceArray(json, "obstacles", obstacles.Select(o =>
            $"{{ \"position\": {Vec(o.Position)}, \"radius\": {Num(o.Radius)}, \"height\": {Num(o.Height)}, \"kind\": {Str(o.Kind)} }}").ToList(),
            insert: true, out result);

    public static bool ReplaceScenery(string json, IReadOnlyList<SceneryData> scenery, out string result)
        => ReplaceArray(json, "scenery", scenery.Select(s =>
            $"{{ \"center\": {Vec(s.Center)}, \"radius\": {Num(s.Radius)}, \"count\": {s.Count}, \"kind\": {Str(s.Kind)}, " +
            $"\"minScale\": {Num(s.MinScale)}, \"maxScale\": {Num(s.MaxScale)}, \"seed\": {s.Seed} }}").ToList(),
            insert: true, out result);

    public static bool ReplaceWaterfalls(string json, IReadOnlyList<WaterfallVolume> waterfalls, out string result)
        => ReplaceArray(json, "waterfalls", waterfalls.Select(w =>
            $"{{ \"position\": {Vec(w.Position)}, \"width\": {Num(w.Width)}, \"height\": {Num(w.Height)}, " +
            $"\"thickness\": {Num(w.Thickness)}, \"yawDeg\": {Num(w.YawDeg)}, \"mistDrag\": {Num(w.MistDrag)} }}").ToList(),
            insert: true, out result);

    // Sets `fieldKey` of the elements of the top-level array `arrayKey` whose index `moves` holds, keeping every
    // other field of them (hand-set scale, count, tint). An element without the field is left alone. false when
    // the array is absent or the text is no JSON object.
    public static bool MovePositions(string json, string arrayKey, string fieldKey, IReadOnlyDictionary<int, Vector3> moves, out string result)
    {
        result = json;
        try
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(json);
            var (start, end, _) = Member(utf8, 0, arrayKey);
            if (start < 0 || utf8[start] != (byte)'[') return false;
            var edits = new List<(int, int, string)>();
            var r = new Utf8JsonReader(utf8.AsSpan(start, end - start), Reader);
            r.Read();
            for (int i = 0; r.Read() && r.TokenType != JsonTokenType.EndArray; i++)
            {
                int at = start + (int)r.TokenStartIndex;
                bool isObject = r.TokenType == JsonTokenType.StartObject;
                r.Skip();
                if (!isObject || !moves.TryGetValue(i, out var p)) continue;
                var (fs, fe, _) = Member(utf8, at, fieldKey);
                if (fs >= 0) edits.Add((fs, fe, Vec(p)));
            }
            result = Splice(utf8, edits);
            return true;
        }
        catch (JsonException) { return false; }
    }

    private static bool ReplaceArray(string json, string key, IReadOnlyList<string> items, bool insert, out string result)
    {
        result = json;
        try
        {
            byte[] utf8 = Encoding.UTF8.GetBytes(json);
            var (start, end, firstKey) = Member(utf8, 0, key);
            if (firstKey < 0 || (start < 0 && !insert)) return false;
            // the first top-level key's indentation is the top-level indent — reuse it for the array
            string indent = Indent(utf8, firstKey);
            string array = ArrayText(items, indent);
            result = start >= 0
                ? Splice(utf8, [(start, end, array)])
                : Splice(utf8, [(firstKey, firstKey, $"\"{key}\": {array},\n{indent}")]);
            return true;
        }
        catch (JsonException) { return false; }
    }

    // In the object opening at byte `at`: the byte span of `key`'s value ((-1, -1) when absent) and where its
    // first key starts (-1 when it has none). Throws JsonException when no object opens there.
    private static (int Start, int End, int FirstKey) Member(byte[] utf8, int at, string key)
    {
        var r = new Utf8JsonReader(utf8.AsSpan(at), Reader);
        if (!r.Read() || r.TokenType != JsonTokenType.StartObject) throw new JsonException("Expected a JSON object.");
        int firstKey = -1;
        while (r.Read() && r.TokenType == JsonTokenType.PropertyName)
        {
            if (firstKey < 0) firstKey = at + (int)r.TokenStartIndex;
            bool hit = r.ValueTextEquals(key);
            r.Read();
            int start = at + (int)r.TokenStartIndex;
            r.Skip();
            if (hit) return (start, at + (int)r.BytesConsumed, firstKey);
        }
        return (-1, -1, firstKey);
    }

    // the blanks before `at` when they open its line, else none
    private static string Indent(byte[] utf8, int at)
    {
        int s = at;
        while (s > 0 && (utf8[s - 1] == ' ' || utf8[s - 1] == '\t')) s--;
        return s == 0 || utf8[s - 1] == '\n' ? Encoding.UTF8.GetString(utf8, s, at - s) : "";
    }

    // one element per line, like the hand-kept files
    private static string ArrayText(IReadOnlyList<string> items, string indent)
    {
        if (items.Count == 0) return "[]";
        var b = new StringBuilder("[\n");
        for (int i = 0; i < items.Count; i++)
            b.Append(indent).Append("  ").Append(items[i]).Append(i + 1 < items.Count ? ",\n" : "\n");
        return b.Append(indent).Append(']').ToString();
    }

    // `edits` in file order, each replacing the bytes [start, end) with its text
    private static string Splice(byte[] utf8, IEnumerable<(int Start, int End, string Text)> edits)
    {
        var b = new StringBuilder();
        int at = 0;
        foreach (var (start, end, text) in edits)
        {
            b.Append(Encoding.UTF8.GetString(utf8, at, start - at)).Append(text);
            at = end;
        }
        return b.Append(Encoding.UTF8.GetString(utf8, at, utf8.Length - at)).ToString();
    }

    private static string Vec(Vector3 v) => $"[{Num(v.X)}, {Num(v.Y)}, {Num(v.Z)}]";

    private static string Num(float f) => CraftJsonEditor.Num(f);

    private static string Str(string s) => JsonSerializer.Serialize(s);
}
