using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace LuckyCharm;

/// Defensive readers over the effect catalog. A malformed or missing value
/// degrades to a default instead of throwing.
public static class FxData
{
    public const int Version = 1;

    /// fx itself is probed like any subtree: a hand-edited fx that is not
    /// an object, or one claiming a future version, reads as nothing at
    /// all rather than raising on each field.
    public static JsonElement? Usable(JsonElement? fx)
    {
        // A missing "v" counts as version 1, so only an explicit version above Version rejects the
        // whole fx.
        if (fx is not { ValueKind: JsonValueKind.Object } o || F(o, "v", 1) > Version) return null;
        return o;
    }

    /// Object member lookup tolerating a missing or non-object parent.
    public static bool Has(JsonElement? o, string key, out JsonElement value)
    {
        if (o is { ValueKind: JsonValueKind.Object } e) return e.TryGetProperty(key, out value);
        value = default;
        return false;
    }

    public static double F(JsonElement? o, string key, double otherwise)
    {
        // Only JSON numbers count; a numeric string such as "3" falls back to otherwise.
        return Has(o, key, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : otherwise;
    }

    public static bool Bool(JsonElement? o, string key)
    {
        // Only a literal true reads as true; false, 1, "true" or a missing key all read as false.
        return Has(o, key, out var v) && v.ValueKind == JsonValueKind.True;
    }

    public static string? Str(JsonElement? o, string key)
    {
        return Has(o, key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    public static JsonElement? Obj(JsonElement? o, string key)
    {
        return Has(o, key, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;
    }

    private static double Num(JsonElement e)
    {
        // Non-numeric array entries read as 0 rather than being dropped, so positions in an array
        // stay aligned.
        return e.ValueKind == JsonValueKind.Number ? e.GetDouble() : 0;
    }

    /// A single number or [min, max], degrading to two defaults.
    public static (double Min, double Max) Range(JsonElement o, string key, double a, double b)
    {
        // An array longer than two keeps its first two entries; a one-element array or any other
        // kind falls back to (a, b). A bare number gives a zero-width range, e.g. 4 reads as (4,
        // 4).
        if (Has(o, key, out var v))
            if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() >= 2) return (Num(v[0]), Num(v[1]));
            else if (v.ValueKind == JsonValueKind.Number) return (v.GetDouble(), v.GetDouble());
        return (a, b);
    }

    public static double[]? Floats(JsonElement? o, string key)
    {
        return Has(o, key, out var v) && v.ValueKind == JsonValueKind.Array
            ? [.. v.EnumerateArray().Select(Num)]
            : null;
    }

    public static double[] Point(JsonElement? o, string key, double x, double y)
    {
        var p = Floats(o, key);
        // An array with fewer than two entries is replaced whole by (x, y); extra entries beyond
        // two are kept.
        return p is { Length: >= 2 } ? p : [x, y];
    }

    /// Ragged grids stay ragged; a row that is not an array reads as empty.
    public static double[][] Grid(JsonElement? o, string key)
    {
        return Has(o, key, out var v) && v.ValueKind == JsonValueKind.Array
            ? [.. v.EnumerateArray().Select(r => r.ValueKind == JsonValueKind.Array ? r.EnumerateArray().Select(Num).ToArray() : [])]
            : [];
    }

    private static readonly Dictionary<string, uint> named = new()
    {
        ["gold"] = 0xFFC85A, ["white"] = 0xFFF4DC, ["orange"] = 0xFF9A3C, ["red"] = 0xFF4D4D,
        ["green"] = 0x63F27E, ["blue"] = 0x72A8FF, ["pink"] = 0xFF6FCB, ["silver"] = 0xE6ECF6,
        ["yellow"] = 0xFFE45A, ["purple"] = 0xC57EFF, ["teal"] = 0x2FD3C0, ["grey"] = 0x8A8580,
        ["paper"] = 0xD8322E,
    };

    public static uint Color(JsonElement e, uint otherwise)
    {
        if (e.ValueKind != JsonValueKind.String) return otherwise;
        var s = e.GetString()!;
        if (named.TryGetValue(s, out var n)) return n;
        // Only "#" plus six hex digits is accepted, e.g. "#FF8000" gives 0xFF8000; names are
        // matched case-sensitively before this check.
        return s.Length == 7 && s[0] == '#' && uint.TryParse(s[1..], System.Globalization.NumberStyles.HexNumber, null, out var h)
            ? h
            : otherwise;
    }

    public static uint Color(JsonElement? o, string key, uint otherwise)
    {
        return Has(o, key, out var v) ? Color(v, otherwise) : otherwise;
    }

    /// Anything unusable inside a palette reads as white; an empty palette
    /// keeps the effect's built-in colors.
    public static uint[]? Colors(JsonElement? o, string key, uint[]? otherwise = null)
    {
        return Has(o, key, out var v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0
            ? [.. v.EnumerateArray().Select(c => Color(c, 0xFFFFFF))]
            : otherwise;
    }

    /// Collects every sound a node names, at any depth: "sound" and "loop"
    /// strings as they stand, "engine" strings as their engine_ bed.
    public static void SoundsIn(JsonElement? node, HashSet<string> output)
    {
        // A null node adds nothing; scalar values other than the named keys are ignored.
        if (node is not { } n) return;
        if (n.ValueKind == JsonValueKind.Object)
            foreach (var p in n.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.String && (p.Name == "sound" || p.Name == "loop"))
                    output.Add(p.Value.GetString()!);
                else if (p.Value.ValueKind == JsonValueKind.String && p.Name == "engine")
                    output.Add("engine_" + p.Value.GetString());
                else SoundsIn(p.Value, output);
            }
        else if (n.ValueKind == JsonValueKind.Array)
            foreach (var e in n.EnumerateArray()) SoundsIn(e, output);
    }
}
