/*
 * Turns JSON-RPC style request text into JSON response text for a tool-serving endpoint. Tools are
 * registered by name. ProcessMessageAsync deserializes a request, dispatches on its method to a
 * handshake, a tool listing or a tool call, and serializes either the result or an error. A tool
 * call pulls a tool name and a flattened argument map from the parameters and wraps the outcome as
 * one text content item with an error flag.
 */
namespace DraroMex.Core.Protocol;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Protocol handler for NBP (DraroMex Protocol) - JSON-RPC compatible
/// </summary>
public class ProtocolHandler
{
    private readonly Dictionary<string, IToolHandler> _tools = new();
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly ILogger<ProtocolHandler> _logger;

    public ProtocolHandler(ILogger<ProtocolHandler> logger)
    {
        _logger = logger;
        // Camel case applies to the anonymous result objects, while explicit JsonPropertyName
        // attributes on the protocol types take precedence over it.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }

    public void RegisterTool(IToolHandler tool)
    {
        // Registering a second tool with the same name silently replaces the first.
        _tools[tool.Name] = tool;
        _logger.LogInformation("Tool: {Name}", tool.Name);
    }

    /// <summary>
    /// Process incoming JSON message and return response
    /// </summary>
    public async Task<string> ProcessMessageAsync(string messageJson, CancellationToken ct = default)
    {
        NBPRequest? request = null;
        try
        {
            // A malformed document throws JsonException here while request is still null, so the
            // filtered catch below reports a parse error; a literal JSON null deserializes to null
            // and is handled directly.
            request = JsonSerializer.Deserialize<NBPRequest>(messageJson, _jsonOptions);
            if (request == null)
            {
                return CreateError(null, -32700, "Parse error");
            }

            // An unknown or missing method name throws NBPException with the JSON-RPC
            // method-not-found code, which the first catch converts using the parsed request's id.
            var result = request.Method switch
            {
                "initialize" => new { protocolVersion = "2024-11-05", capabilities = new NBPCapabilities(), serverInfo = new NBPServerInfo() },
                "tools/list" => new { tools = _tools.Values.Select(t => new NBPTool { Name = t.Name, Description = t.Description, InputSchema = t.InputSchema }) },
                "tools/call" => await HandleToolCall(request, ct),
                _ => throw new NBPException(-32601, "Method: " + request.Method)
            };

            return CreateSuccess(request.Id, result);
        }
        catch (NBPException ex)
        {
            // Error responses carry the request id whenever the request parsed.
            return CreateError(request?.Id, ex.ErrorCode, ex.Message);
        }
        catch (JsonException) when (request is null)
        {
            // The when filter limits this branch to deserialization failures; a JsonException
            // raised after parsing falls through to the internal-error branch.
            return CreateError(null, -32700, "Parse error");
        }
        catch (Exception ex)
        {
            // Anything else, including exceptions thrown by a tool's ExecuteAsync, becomes the
            // JSON-RPC internal-error code with the exception message.
            return CreateError(request?.Id, -32603, ex.Message);
        }
    }

    private async Task<object> HandleToolCall(NBPRequest request, CancellationToken ct)
    {
        var toolName = GetParamString(request.Params, "name");
        // A missing, empty or unregistered name all report method-not-found, with the message
        // naming whatever was supplied.
        if (string.IsNullOrEmpty(toolName) || !_tools.TryGetValue(toolName, out var tool))
        {
            throw new NBPException(-32601, "Tool: " + toolName);
        }

        var arguments = GetParamDict(request.Params, "arguments");
        var result = await tool.ExecuteAsync(arguments, ct);
        // A failed tool result is still a successful protocol response: the failure travels in
        // isError and the Error text, or "Unknown error" when Error is null.
        var content = result.Success ? result.Content : (result.Error ?? "Unknown error");

        return new
        {
            content = new[] { new { type = "text", text = content } },
            isError = !result.Success
        };
    }

    private static string? GetParamString(Dictionary<string, object>? param, string key)
    {
        if (param == null || !param.TryGetValue(key, out var val)) return null;
        if (val is JsonElement element)
            return element.GetString();
        return val?.ToString();
    }

    private static Dictionary<string, object> GetParamDict(Dictionary<string, object>? param, string key)
    {
        // Absent params or an absent arguments key yield an empty map, so tools never receive
        // null.
        if (param == null || !param.TryGetValue(key, out var val)) return new();
        
        if (val is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                var dict = new Dictionary<string, object>();
                foreach (var prop in element.EnumerateObject())
                {
                    // Flattens one level: strings stay strings, numbers keep their raw text (42
                    // becomes "42"), booleans become bool, and nested objects, arrays and null
                    // become raw JSON text such as "null".
                    dict[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString()!,
                        JsonValueKind.Number => prop.Value.GetRawText(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => prop.Value.GetRawText()
                    };
                }
                return dict;
            }
        }
        
        // A JsonElement that is not an object, such as an array, is not a dictionary either, so it
        // also yields an empty map.
        return val as Dictionary<string, object> ?? new Dictionary<string, object>();
    }

    private string CreateSuccess(string id, object result)
    {
        var response = new NBPResponse { Id = id, Result = result };
        return JsonSerializer.Serialize(response, _jsonOptions);
    }

    private string CreateError(string? id, int code, string msg)
    {
        var response = new NBPResponse { Id = id, Error = new NBPError { Code = code, Message = msg } };
        return JsonSerializer.Serialize(response, _jsonOptions);
    }
}

public interface IToolHandler
{
    string Name { get; }
    string Description { get; }
    /// <summary>
    /// Default interface implementation: a tool that does not override it advertises a fresh, empty
    /// object schema on each access.
    /// </summary>
    NBPSchema InputSchema => new();
    Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default);
}

public class ToolResult
{
    public string Content { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public class NBPException : Exception
{
    public int ErrorCode { get; }

    public NBPException(int code, string msg) : base(msg)
    {
        ErrorCode = code;
    }
}

public class NBPSchema
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "object";

    [JsonPropertyName("properties")]
    public Dictionary<string, NBPProperty> Properties { get; set; } = new();

    [JsonPropertyName("required")]
    public List<string> Required { get; set; } = new();
}

public class NBPCapabilities
{
    [JsonPropertyName("tools")]
    public NBPToolsCapabilities Tools { get; set; } = new();
}

public class NBPToolsCapabilities
{
    [JsonPropertyName("listChanged")]
    public bool ListChanged { get; set; }
}

public class NBPServerInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "DraroMex";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    [JsonPropertyName("capabilities")]
    public NBPCapabilities Capabilities { get; set; } = new();
}
