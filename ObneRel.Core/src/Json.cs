using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObneRel.Core;

/// <summary>Reading fields out of page messages, and the options every message is written with.</summary>
public static class Json
{
    /// <summary>camelCase, not indented: what the pages and the settings file read.</summary>
    public static JsonSerializerOptions Compact { get; } = new(JsonSerializerDefaults.Web);

    private static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string Serialize(object value, bool indented) => JsonSerializer.Serialize(value, indented ? Indented : Compact);

    /// <summary>The key's value when it is a JSON string; null when missing or of another kind.</summary>
    public static string? Str(JsonNode? node, string key) =>
        Field(node, key) is { } v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    public static double? Num(JsonNode? node, string key) =>
        Field(node, key) is { } v && v.GetValueKind() == JsonValueKind.Number
        && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static bool? Bool(JsonNode? node, string key) => Field(node, key)?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    };

    private static JsonValue? Field(JsonNode? node, string key) => node is JsonObject o ? o[key] as JsonValue : null;
}
