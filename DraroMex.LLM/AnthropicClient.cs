/*
 * Translates the shared chat request into the Anthropic Messages format and back. For each
 * request, HttpChatClient calls AddHeaders and BuildBody, and it calls ParseResponse on a
 * successful reply. Streaming reuses BuildBody without tools and reads the events through
 * StreamEventsAsync. The system prompt travels as a top-level field rather than a message. Tool
 * results are grouped into user messages, and assistant tool calls become tool_use blocks. Token
 * usage is always reported as input plus output.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace DraroMex.LLM;

/// <summary>
/// Client for the Anthropic Messages API (Claude): POST {base}/messages.
/// </summary>
internal sealed class AnthropicClient : HttpChatClient
{
    private readonly string _apiKey;
    private readonly string _model;

    public AnthropicClient(string baseUrl, string apiKey, string model, ILogger logger)
        : base(baseUrl + "/messages", logger)
    {
        _apiKey = apiKey;
        _model = model;
    }

    protected override void AddHeaders(HttpRequestHeaders headers)
    {
        headers.Add("x-api-key", _apiKey);
        headers.Add("anthropic-version", "2023-06-01");
    }

    protected override JsonObject BuildBody(ChatRequest request, List<ToolDefinition>? tools)
    {
        var body = new JsonObject
        {
            ["model"] = _model,
            ["max_tokens"] = request.MaxTokens,
            ["temperature"] = request.Temperature,
            ["messages"] = ToMessages(request.Messages)
        };
        // A null or empty system prompt leaves the field out entirely.
        if (!string.IsNullOrEmpty(request.SystemPrompt))
            body["system"] = request.SystemPrompt;
        // The tools field is only added when at least one tool exists, so a null or empty list
        // sends none.
        if (tools is { Count: > 0 })
            body["tools"] = new JsonArray(tools.Select(t => (JsonNode?)new JsonObject
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["input_schema"] = LlmJson.Schema(t.Parameters)
            }).ToArray());
        return body;
    }

    /// <summary>
    /// Tool messages become tool_result blocks; consecutive ones share one user message.
    /// </summary>
    private static JsonArray ToMessages(List<Message> source)
    {
        var messages = new JsonArray();
        // results points at the content array of the user message built for the latest run of tool
        // messages, so each further tool message joins it. Any other role resets it, so the next
        // tool message opens a new user message. Example: assistant, tool, tool, user gives three
        // messages, and the second holds two tool_result blocks.
        JsonArray? results = null;
        foreach (var m in source)
        {
            if (m.Role == "tool")
            {
                if (results == null)
                {
                    results = new JsonArray();
                    messages.Add(new JsonObject { ["role"] = "user", ["content"] = results });
                }
                results.Add(new JsonObject
                {
                    ["type"] = "tool_result",
                    ["tool_use_id"] = m.ToolCallId,
                    ["content"] = m.Content ?? ""
                });
                continue;
            }

            results = null;
            // Only assistant messages with tool calls get block content. Every other message is
            // sent with plain string content, where null becomes an empty string.
            if (m.Role == "assistant" && m.ToolCalls is { Count: > 0 })
            {
                var blocks = new JsonArray();
                // Text beside the tool calls is kept as a leading text block, placed before the
                // tool_use blocks.
                if (!string.IsNullOrEmpty(m.Content))
                    blocks.Add(new JsonObject { ["type"] = "text", ["text"] = m.Content });
                // The input of each tool_use block is the arguments dictionary serialized as a
                // JSON value, not as a string.
                foreach (var tc in m.ToolCalls)
                    blocks.Add(new JsonObject
                    {
                        ["type"] = "tool_use",
                        ["id"] = tc.Id,
                        ["name"] = tc.Name,
                        ["input"] = JsonSerializer.SerializeToNode(tc.Arguments)
                    });
                messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = blocks });
            }
            else
                messages.Add(new JsonObject { ["role"] = m.Role, ["content"] = m.Content ?? "" });
        }
        return messages;
    }

    protected override ChatResponse ParseResponse(JsonElement root)
    {
        var text = "";
        var calls = new List<ToolCall>();
        // Text from all text blocks is concatenated in order, tool_use blocks become ToolCalls,
        // and other block types are skipped. Missing or non-array content yields empty text and no
        // calls.
        if (root.Prop("content") is { ValueKind: JsonValueKind.Array } blocks)
            foreach (var block in blocks.EnumerateArray())
            {
                if (block.Str("type") == "text")
                    text += block.Str("text");
                else if (block.Str("type") == "tool_use")
                    calls.Add(new ToolCall
                    {
                        Id = block.Str("id") ?? "",
                        Name = block.Str("name") ?? "",
                        Arguments = LlmJson.Arguments(block.Prop("input"))
                    });
            }

        // A missing usage object reads as 0 for both counts. Example: 120 input and 45 output
        // tokens give a total of 165.
        var usage = root.Prop("usage");
        return new ChatResponse
        {
            Content = text,
            ToolCalls = calls.Count > 0 ? calls : null,
            StopReason = root.Str("stop_reason"),
            Usage = new TokenUsage { TotalTokens = usage.Int("input_tokens") + usage.Int("output_tokens") }
        };
    }

    public override async IAsyncEnumerable<StreamChunk> ChatStreamAsync(ChatRequest request)
    {
        // message_start supplies the starting counts, and each message_delta replaces output with
        // its running count. Only text_delta blocks yield chunks, so tool input deltas are
        // dropped. An error event throws, and message_stop ends the loop.
        int input = 0, output = 0;
        await foreach (var e in StreamEventsAsync(BuildBody(request, null)))
        {
            var type = e.Str("type");
            if (type == "message_start")
            {
                input = e.Prop("message").Prop("usage").Int("input_tokens");
                output = e.Prop("message").Prop("usage").Int("output_tokens");
            }
            else if (type == "message_delta")
                output = e.Prop("usage").Int("output_tokens");
            else if (type == "content_block_delta" && e.Prop("delta").Str("type") == "text_delta")
                yield return new StreamChunk { Content = e.Prop("delta").Str("text") ?? "" };
            else if (type == "error")
                throw new HttpRequestException($"Stream error: {e.Prop("error").Str("message")}");
            else if (type == "message_stop")
                break;
        }
        // After message_stop or the end of the stream, one final chunk marks completion and
        // carries input plus output tokens.
        yield return new StreamChunk { IsComplete = true, Usage = new TokenUsage { TotalTokens = input + output } };
    }
}
