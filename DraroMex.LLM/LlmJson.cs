/*
 * Shared JSON helpers for both provider clients. Schema builds a tool's JSON schema from its
 * parameters, and Arguments turns tool-call input into a dictionary. Str, Int and Prop are
 * tolerant readers that return null, 0 or a default element instead of throwing when a property is
 * missing or of another kind. Because Prop returns a default element, reads can be chained, as in
 * e.Prop("message").Prop("usage").Int("input_tokens"), and still give 0 at any gap.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraroMex.LLM;

/// <summary>
/// JSON pieces both providers share: tool schemas and tool-call arguments.
/// </summary>
internal static class LlmJson
{
    public static JsonObject Schema(ToolParameters parameters)
    {
        // Each property keeps only its type and description, and the required names become a
        // string array.
        var properties = new JsonObject();
        foreach (var (name, p) in parameters.Properties)
            properties[name] = new JsonObject { ["type"] = p.Type, ["description"] = p.Description };
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(parameters.Required.Select(r => (JsonNode?)r).ToArray())
        };
    }

    /// <summary>
    /// Strings stay strings, true/false become bool, numbers, objects and arrays their raw JSON
    /// text. Malformed text (e.g. cut off at max_tokens) gives no arguments.
    /// </summary>
    public static Dictionary<string, object> Arguments(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only JsonException is caught; it covers text that fails to parse.
            return Arguments(doc.RootElement);
        }
        catch (JsonException)
        {
            return new();
        }
    }

    public static Dictionary<string, object> Arguments(JsonElement obj)
    {
        var args = new Dictionary<string, object>();
        // An array, string or null at the top level gives an empty dictionary. Example:
        // {"n":3,"s":"x","b":true,"z":null} gives n "3", s "x", b true and z "null".
        if (obj.ValueKind != JsonValueKind.Object) return args;
        foreach (var prop in obj.EnumerateObject())
        {
            args[prop.Name] = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString()!,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => prop.Value.GetRawText()
            };
        }
        return args;
    }

    public static string? Str(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// A number that does not fit an Int32, such as 1.5, makes GetInt32 throw.
    /// </summary>
    public static int Int(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt32() : 0;

    /// <summary>
    /// The default element has ValueKind Undefined, so any Str, Int or Prop call on it returns
    /// null, 0 or default again.
    /// </summary>
    public static JsonElement Prop(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
}
