/*
 * Runs the "Claude" client that LLMFactory builds against LlmTestServer. It checks the JSON sent
 * to /messages and how canned replies map into ChatResponse and StreamChunk. The shared
 * Conversation has a user turn, an assistant turn with two tool calls and two tool results, which
 * shows how this format groups calls and results.
 */
using DraroMex.LLM;
using Xunit;

namespace DraroMex.Tests.LLM;

/// <summary>
/// Tests in one xunit collection run one at a time, which matters because each LlmTestServer sets
/// the process-wide DRAROMEX_LLM_URL.
/// </summary>
[Collection("LLM")]
public class AnthropicClientTests
{
    [Fact]
    public async Task ChatWithTools_SendsMessagesShape_AndReadsTextAndToolUse()
    {
        using var server = new LlmTestServer
        {
            Reply = """
                {"stop_reason":"tool_use","usage":{"input_tokens":10,"output_tokens":5},"content":[
                  {"type":"text","text":"Let me look."},
                  {"type":"tool_use","id":"t1","name":"delete_lines","input":{"path":"a.cs","start_line":2,"force":false,"ids":[1,2]}}]}
                """
        };

        var response = await LlmTestServer.Client("Claude").ChatWithToolsAsync(LlmTestServer.Conversation(), LlmTestServer.Tools());

        Assert.Equal("/messages", server.Path);
        Assert.Equal("key-1", server.Headers["x-api-key"]);
        Assert.Equal("2023-06-01", server.Headers["anthropic-version"]);
        var body = server.Body;
        // The system prompt goes in a top-level "system" field, so the four conversation messages
        // become three: user, assistant, and one message holding both tool results.
        Assert.Equal("You are Gartevio.", body.GetProperty("system").GetString());
        var messages = body.GetProperty("messages");
        Assert.Equal(3, messages.GetArrayLength());
        // The empty assistant text is not sent as a block, so c1's tool_use sits at index 0 and
        // c2's at index 1. The call's arguments are sent as the "input" object.
        var toolUse = messages[1].GetProperty("content")[1];
        Assert.Equal("c2", toolUse.GetProperty("id").GetString());
        Assert.Equal(".", toolUse.GetProperty("input").GetProperty("path").GetString());
        // Both tool messages are merged into one content array with a tool_result block per call,
        // each keyed by tool_use_id.
        var results = messages[2].GetProperty("content");
        Assert.Equal(2, results.GetArrayLength());
        Assert.Equal("tool_result", results[1].GetProperty("type").GetString());
        Assert.Equal("c2", results[1].GetProperty("tool_use_id").GetString());
        Assert.Equal("a.cs", results[1].GetProperty("content").GetString());
        // The tool's Parameters become input_schema, with type "object" and the required list.
        var schema = body.GetProperty("tools")[0].GetProperty("input_schema");
        Assert.Equal("object", schema.GetProperty("type").GetString());
        Assert.Equal("path", schema.GetProperty("required")[0].GetString());

        Assert.False(response.IsError);
        Assert.Equal("Let me look.", response.Content);
        Assert.Equal("tool_use", response.StopReason);
        // Total tokens are input plus output: 10 + 5 = 15.
        Assert.Equal(15, response.Usage.TotalTokens);
        var call = Assert.Single(response.ToolCalls!);
        Assert.Equal(("t1", "delete_lines"), (call.Id, call.Name));
        // Argument values are mapped by kind: the string stays a string, the number 2 becomes "2",
        // the boolean stays a bool, and the array is kept as its raw JSON text "[1,2]".
        Assert.Equal("a.cs", call.Arguments["path"]);
        Assert.Equal("2", call.Arguments["start_line"]);
        Assert.Equal(false, call.Arguments["force"]);
        Assert.Equal("[1,2]", call.Arguments["ids"]);
    }

    [Fact]
    public async Task Chat_TextCutOff_KeepsMaxTokensStopReason()
    {
        using var server = new LlmTestServer
        {
            Reply = """{"stop_reason":"max_tokens","usage":{"input_tokens":3,"output_tokens":4},"content":[{"type":"text","text":"Half"}]}"""
        };

        var response = await LlmTestServer.Client("Claude").ChatAsync(LlmTestServer.Conversation());

        // ChatAsync sends no tools field. A max_tokens stop reason passes through unchanged, and
        // ToolCalls stays null when no tool_use block arrives.
        Assert.False(server.Body.TryGetProperty("tools", out _));
        Assert.Equal("Half", response.Content);
        Assert.Null(response.ToolCalls);
        Assert.Equal("max_tokens", response.StopReason);
    }

    [Fact]
    public async Task ChatStream_YieldsTextDeltas_ThenUsageChunk()
    {
        using var server = new LlmTestServer
        {
            Reply = LlmTestServer.Sse(
                """{"type":"message_start","message":{"usage":{"input_tokens":20,"output_tokens":1}}}""",
                """{"type":"content_block_start","index":0,"content_block":{"type":"text","text":""}}""",
                """{"type":"content_block_delta","index":0,"delta":{"type":"text_delta","text":"Hel"}}""",
                """{"type":"content_block_delta","index":0,"delta":{"type":"text_delta","text":"lo"}}""",
                """{"type":"message_delta","delta":{"stop_reason":"end_turn"},"usage":{"output_tokens":6}}""",
                """{"type":"message_stop"}""")
        };

        var chunks = new List<StreamChunk>();
        await foreach (var chunk in LlmTestServer.Client("Claude").ChatStreamAsync(LlmTestServer.Conversation()))
            chunks.Add(chunk);

        Assert.True(server.Body.GetProperty("stream").GetBoolean());
        // Only text deltas become content chunks. The closing total is 20 input tokens plus 6
        // output tokens, giving 26, so message_delta's output count replaces the 1 from
        // message_start.
        Assert.Equal(new[] { "Hel", "lo" }, chunks.Where(c => !c.IsComplete).Select(c => c.Content));
        Assert.True(chunks[^1].IsComplete);
        Assert.Equal(26, chunks[^1].Usage!.TotalTokens);
    }
}
