/*
 * Runs the "OpenAI" and "Kimi" clients from LLMFactory against LlmTestServer. It checks the
 * chat/completions request body and how replies map into ChatResponse and StreamChunk, including
 * tool-call arguments that arrive as a JSON string and must come back as plain values.
 */
using System.Text.Json;
using DraroMex.LLM;
using Xunit;

namespace DraroMex.Tests.LLM;

[Collection("LLM")]
public class OpenAIClientTests
{
    [Fact]
    public async Task ChatWithTools_SendsOpenAIShape_AndReadsToolCallWithPlainArgumentValues()
    {
        using var server = new LlmTestServer
        {
            Reply = """
                {"choices":[{"finish_reason":"tool_calls","message":{"content":null,"tool_calls":[
                  {"id":"c3","type":"function","function":{"name":"insert_at_line",
                   "arguments":"{\"path\":\"a.cs\",\"line_number\":3,\"regex\":true,\"opts\":{\"x\":[1]}}"}}]}}],
                 "usage":{"prompt_tokens":30,"completion_tokens":12,"total_tokens":42}}
                """
        };

        var response = await LlmTestServer.Client("OpenAI").ChatWithToolsAsync(LlmTestServer.Conversation(), LlmTestServer.Tools());

        Assert.Equal("/chat/completions", server.Path);
        Assert.Equal("Bearer key-1", server.Headers["Authorization"]);
        var body = server.Body;
        // MaxTokens 100 from Conversation is sent as max_tokens.
        Assert.Equal(100, body.GetProperty("max_tokens").GetInt32());
        var messages = body.GetProperty("messages");
        // There are five messages: the system prompt leads as a "system" message, then come user,
        // assistant, and one message per tool result. The assistant is therefore at index 2 and
        // c2's result at index 4.
        Assert.Equal(5, messages.GetArrayLength());
        Assert.Equal("system", messages[0].GetProperty("role").GetString());
        Assert.Equal("You are Gartevio.", messages[0].GetProperty("content").GetString());
        var call = messages[2].GetProperty("tool_calls")[0];
        Assert.Equal("c1", call.GetProperty("id").GetString());
        Assert.Equal("read_file", call.GetProperty("function").GetProperty("name").GetString());
        // Outgoing arguments are serialized to a JSON string, not sent as an object.
        Assert.Equal("""{"path":"a.cs"}""", call.GetProperty("function").GetProperty("arguments").GetString());
        Assert.Equal("c2", messages[4].GetProperty("tool_call_id").GetString());
        // Each tool is wrapped with type "function", and its schema goes under
        // function.parameters.
        var tool = body.GetProperty("tools")[0];
        Assert.Equal("function", tool.GetProperty("type").GetString());
        var parameters = tool.GetProperty("function").GetProperty("parameters");
        Assert.Equal("object", parameters.GetProperty("type").GetString());
        Assert.Equal("path", parameters.GetProperty("required")[0].GetString());

        Assert.False(response.IsError);
        Assert.Equal("tool_calls", response.StopReason);
        // Here 42 equals both total_tokens and prompt plus completion, 30 + 12.
        Assert.Equal(42, response.Usage.TotalTokens);
        var result = Assert.Single(response.ToolCalls!);
        Assert.Equal(("c3", "insert_at_line"), (result.Id, result.Name));
        // The arguments string is parsed: "a.cs" stays a string, 3 becomes "3", true stays a bool,
        // and the nested object is kept as its raw JSON text.
        Assert.Equal("a.cs", result.Arguments["path"]);
        Assert.Equal("3", result.Arguments["line_number"]);
        Assert.Equal(true, result.Arguments["regex"]);
        Assert.Equal("""{"x":[1]}""", result.Arguments["opts"]);
    }

    [Fact]
    public async Task Chat_TextCutOffByLength_ReportsMaxTokens()
    {
        using var server = new LlmTestServer
        {
            Reply = """{"choices":[{"finish_reason":"length","message":{"content":"Half an ans"}}],"usage":{"total_tokens":9}}"""
        };

        var response = await LlmTestServer.Client("Kimi").ChatAsync(LlmTestServer.Conversation());

        // ChatAsync sends no tools. A finish_reason of "length" is reported as "max_tokens", the
        // same value the Claude client passes through.
        Assert.False(server.Body.TryGetProperty("tools", out _));
        Assert.Equal("Half an ans", response.Content);
        Assert.Null(response.ToolCalls);
        Assert.Equal("max_tokens", response.StopReason);
    }

    [Fact]
    public async Task ChatStream_YieldsDeltas_ThenUsageChunk()
    {
        using var server = new LlmTestServer
        {
            Reply = LlmTestServer.Sse(
                """{"choices":[{"delta":{"role":"assistant","content":""}}]}""",
                """{"choices":[{"delta":{"content":"Hel"}}]}""",
                """{"choices":[{"delta":{"content":"lo"},"finish_reason":"stop"}]}""",
                """{"choices":[],"usage":{"total_tokens":7}}""",
                "[DONE]")
        };

        var chunks = new List<StreamChunk>();
        await foreach (var chunk in LlmTestServer.Client("OpenAI").ChatStreamAsync(LlmTestServer.Conversation()))
            chunks.Add(chunk);

        // Streaming requests ask for usage through stream_options. The empty first delta yields no
        // content chunk, and the closing chunk carries the 7 tokens from the event whose choices
        // array is empty.
        Assert.True(server.Body.GetProperty("stream").GetBoolean());
        Assert.True(server.Body.GetProperty("stream_options").GetProperty("include_usage").GetBoolean());
        Assert.Equal(new[] { "Hel", "lo" }, chunks.Where(c => !c.IsComplete).Select(c => c.Content));
        Assert.True(chunks[^1].IsComplete);
        Assert.Equal(7, chunks[^1].Usage!.TotalTokens);
    }
}
