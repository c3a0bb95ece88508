/*
 * Maps the shared request onto the chat-completions format used by OpenAI-compatible endpoints.
 * The system prompt becomes the first message, every message keeps its role, and tool calls carry
 * their arguments as a serialized JSON string. Replies are read from the first choice only. A
 * "length" finish is renamed "max_tokens" so callers see the same stop reason as from the
 * Anthropic client. Streaming asks for usage in the stream and yields only non-empty text deltas.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace DraroMex.LLM;

/// <summary>
/// Client for OpenAI-style chat completions (OpenAI and Kimi): POST {base}/chat/completions.
/// </summary>
internal sealed class OpenAIClient : HttpChatClient
{
    private readonly string _apiKey;
    private readonly string _model;

    public OpenAIClient(string baseUrl, string apiKey, string model, ILogger logger)
        : base(baseUrl + "/chat/completions", logger)
    {
        _apiKey = apiKey;
        _model = model;
    }

    /// <summary>
    /// The bearer token is set on each request, so the shared HttpClient holds no key.
    /// </summary>
    protected override void AddHeaders(HttpRequestHeaders headers) =>
        headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

    protected override JsonObject BuildBody(ChatRequest request, List<ToolDefinition>? tools)
    {
        // The system prompt must come before the conversation, so it is added first.
        var messages = new JsonArray();
        if (!string.IsNullOrEmpty(request.SystemPrompt))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = request.SystemPrompt });
        foreach (var m in request.Messages)
            messages.Add(ToJson(m));

        var body = new JsonObject
        {
            ["model"] = _model,
            ["messages"] = messages,
            ["temperature"] = request.Temperature,
            ["max_tokens"] = request.MaxTokens
        };
        // An empty tools array is rejected by the API, so none is sent.
        if (tools is { Count: > 0 })
            body["tools"] = new JsonArray(tools.Select(t => (JsonNode?)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["parameters"] = LlmJson.Schema(t.Parameters)
                }
            }).ToArray());
        return body;
    }

    private static JsonObject ToJson(Message m)
    {
        // Null content is sent as an empty string. Tool messages also carry the id of the call
        // they answer and, when set, a name.
        var json = new JsonObject { ["role"] = m.Role, ["content"] = m.Content ?? "" };
        if (m.Role == "tool")
        {
            json["tool_call_id"] = m.ToolCallId;
            if (m.Name != null) json["name"] = m.Name;
        }
        // Arguments go as a string, unlike the object the Anthropic client sends: {"path":"a.cs"}
        // becomes "{\"path\":\"a.cs\"}".
        if (m.ToolCalls is { Count: > 0 })
            json["tool_calls"] = new JsonArray(m.ToolCalls.Select(tc => (JsonNode?)new JsonObject
            {
                ["id"] = tc.Id,
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tc.Name,
                    ["arguments"] = JsonSerializer.Serialize(tc.Arguments)
                }
            }).ToArray());
        return json;
    }

    protected override ChatResponse ParseResponse(JsonElement root)
    {
        // With no choices, every read below gives null, so the response has null content and no
        // calls.
        var choice = FirstChoice(root);
        var message = choice.Prop("message");
        var finish = choice.Str("finish_reason");

        List<ToolCall>? calls = null;
        // An empty tool_calls array ends up as null, the same as a missing one.
        if (message.Prop("tool_calls") is { ValueKind: JsonValueKind.Array } toolCalls)
            calls = toolCalls.EnumerateArray().Select(c => new ToolCall
            {
                Id = c.Str("id") ?? "",
                Name = c.Prop("function").Str("name") ?? "",
                Arguments = LlmJson.Arguments(c.Prop("function").Str("arguments"))
            }).ToList();

        return new ChatResponse
        {
            Content = message.Str("content"),
            ToolCalls = calls is { Count: > 0 } ? calls : null,
            StopReason = finish == "length" ? "max_tokens" : finish,
            Usage = new TokenUsage { TotalTokens = root.Prop("usage").Int("total_tokens") }
        };
    }

    /// <summary>
    /// A missing, non-array or empty choices field gives the default element.
    /// </summary>
    private static JsonElement FirstChoice(JsonElement root) =>
        root.Prop("choices") is { ValueKind: JsonValueKind.Array } choices && choices.GetArrayLength() > 0
            ? choices[0] : default;

    public override async IAsyncEnumerable<StreamChunk> ChatStreamAsync(ChatRequest request)
    {
        var body = BuildBody(request, null);
        // With include_usage set, usage arrives in an event whose choices array is empty, which
        // FirstChoice handles.
        body["stream_options"] = new JsonObject { ["include_usage"] = true };
        var usage = new TokenUsage();

        await foreach (var e in StreamEventsAsync(body))
        {
            // Every event that carries usage overwrites the total, so the last one reported wins.
            if (e.Prop("usage").ValueKind == JsonValueKind.Object)
                usage.TotalTokens = e.Prop("usage").Int("total_tokens");
            // Role-only, tool-call and empty deltas yield nothing.
            if (FirstChoice(e).Prop("delta").Str("content") is { Length: > 0 } text)
                yield return new StreamChunk { Content = text };
        }
        // If no usage was ever reported, the final chunk carries a total of 0.
        yield return new StreamChunk { IsComplete = true, Usage = usage };
    }
}
