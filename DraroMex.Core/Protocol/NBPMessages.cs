using System.Text.Json.Serialization;

namespace DraroMex.Core.Protocol;

/// <summary>
/// An incoming NBP (JSON-RPC) request.
/// </summary>
public class NBPRequest
{
    public string Id { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public Dictionary<string, object>? Params { get; set; }
}

/// <summary>
/// An outgoing NBP (JSON-RPC 2.0) response: either a result or an error.
/// </summary>
public class NBPResponse
{
    [JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; set; } = "2.0";
    public string? Id { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Result { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NBPError? Error { get; set; }
}

/// <summary>
/// The error member of an NBP response.
/// </summary>
public class NBPError
{
    public int Code { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// A tool as listed by tools/list.
/// </summary>
public class NBPTool
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NBPSchema InputSchema { get; set; } = new();
}

/// <summary>
/// One property of a tool's input schema.
/// </summary>
public class NBPProperty
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "string";

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
}
