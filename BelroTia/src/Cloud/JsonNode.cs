using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BelroTia.Cloud;

/// <summary>
/// A forgiving read-only view of parsed JSON: indexing a missing key or a non-object gives a
/// null node instead of throwing, so callers chain lookups and pick a fallback at the end.
/// </summary>
public sealed class JsonNode
{
    private readonly JsonElement? _value;

    public JsonNode(JsonElement? value) { _value = value; }

    /// <summary>Throws FormatException on malformed text.</summary>
    public static JsonNode Parse(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return new JsonNode(doc.RootElement.Clone());
        }
        catch (JsonException e) { throw new FormatException(e.Message, e); }
    }

    /// <summary>Compact JSON of dictionaries, lists, strings, numbers, bools and null.</summary>
    public static string Write(object? value) => JsonSerializer.Serialize(value);

    public JsonNode this[string key] =>
        _value is { ValueKind: JsonValueKind.Object } v && v.TryGetProperty(key, out var p) ? new JsonNode(p) : new JsonNode(null);

    public string? Str => _value is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    public string StrOr(string fallback) => Str ?? fallback;

    public bool Bool => _value is { ValueKind: JsonValueKind.True };

    public long? Long => _value is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : null;

    public double? Num => _value is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;

    public bool IsNull => _value is null || _value.Value.ValueKind == JsonValueKind.Null;

    public IEnumerable<JsonNode> Items =>
        _value is { ValueKind: JsonValueKind.Array } v
            ? v.EnumerateArray().Select(e => new JsonNode(e)).ToList()
            : Enumerable.Empty<JsonNode>();
}
