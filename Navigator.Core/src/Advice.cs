/*
 * Turns an assistant reply into a tip, a map flag and up to twelve pins. ParseAll takes the span
 * from the first '{' to the last '}', requires a non-blank "tip", and keeps only valid pins,
 * scaling their 0–1000 coordinates to 0–1. If the JSON does not parse, Parse falls back to
 * scanning for a top-level "tip" string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Navigator.Core;

public record Pin(string Kind, string Name, double X, double Y);
public record Advice(string Tip, bool Map, List<Pin> Pins)
{
    public static Advice Parse(string raw)
    {
        try { return ParseAll(raw); }
        catch (JsonException)
        {
            // Reads the reply token by token from its first '{', so a top-level tip that comes before
            // any malformed part is still recovered; pins and the map flag are dropped.
            Utf8JsonReader r = new(System.Text.Encoding.UTF8.GetBytes(raw[raw.IndexOf('{')..]));
            while (r.Read())
                if (r.CurrentDepth == 1 && r.TokenType == JsonTokenType.PropertyName && r.ValueTextEquals("tip")
                    && r.Read() && r.TokenType == JsonTokenType.String && !string.IsNullOrWhiteSpace(r.GetString()))
                    return new(r.GetString()!, false, []);
            // When the scan ends without a tip, the original exception is rethrown.
            throw;
        }
    }

    static Advice ParseAll(string raw)
    {
        int start = raw.IndexOf('{'), end = raw.LastIndexOf('}');
        // Text with no '{' becomes the tip; blank text falls through to the next check and throws,
        // because -1 is not after -1.
        if (start < 0 && !string.IsNullOrWhiteSpace(raw)) return new(raw.Trim(), false, []);
        if (end <= start) throw new FormatException();
        using JsonDocument json = JsonDocument.Parse(raw[start..(end + 1)]);
        JsonElement root = json.RootElement;
        if (!root.TryGetProperty("tip", out JsonElement tip) || string.IsNullOrWhiteSpace(tip.GetString())) throw new FormatException();
        List<Pin> pins = new();
        if (root.TryGetProperty("pins", out JsonElement array) && array.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in array.EnumerateArray().Take(12))
            {
                // Only the first 12 items are examined, and each is skipped unless it is an object
                // with an allowed string kind, a non-blank string name and both coordinates in range.
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("kind", out JsonElement kindValue)
                    || kindValue.ValueKind != JsonValueKind.String || kindValue.GetString() is not ("team" or "poi" or "self" or "resource")
                    || !item.TryGetProperty("name", out JsonElement nameValue) || nameValue.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(nameValue.GetString())
                    || !Coord(item, "x", out double nx) || !Coord(item, "y", out double ny)) continue;
                string name = nameValue.GetString()!.Trim();
                // Names are trimmed and cut to 22 characters, and x 500 becomes 0.5.
                pins.Add(new(kindValue.GetString()!, name[..Math.Min(22, name.Length)], nx / 1000.0, ny / 1000.0));
            }
        // The map flag is set only by a JSON true; a missing value or the string "true" leaves it
        // false.
        return new(tip.GetString()!.Trim(), root.TryGetProperty("map", out JsonElement flag) && flag.ValueKind == JsonValueKind.True, pins);
    }

    static bool Coord(JsonElement item, string key, out double n)
    {
        n = 0;
        return item.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out n) && n is >= 0 and <= 1000;
    }
}
