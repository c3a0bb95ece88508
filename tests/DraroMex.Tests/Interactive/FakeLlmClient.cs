/*
 * Replays ChatResponse objects in the order given and returns a "done" response once the queue is
 * empty. ChatAsync goes through ChatWithToolsAsync, so both are recorded, while ChatStreamAsync
 * records nothing and always yields StreamedAnswer word by word, then a completion chunk.
 */
using DraroMex.LLM;

namespace DraroMex.Tests.Interactive;

/// <summary>
/// Test double of the LLM service: answers from a queue and records every request.
/// </summary>
internal sealed class FakeLlmClient : ILLMClient
{
    private readonly Queue<ChatResponse> _responses;
    public List<ChatRequest> Requests { get; } = new();
    public string StreamedAnswer { get; set; } = "Final answer";

    public FakeLlmClient(params ChatResponse[] responses) => _responses = new(responses);

    public Task<ChatResponse> ChatAsync(ChatRequest request) => ChatWithToolsAsync(request, new());

    public Task<ChatResponse> ChatWithToolsAsync(ChatRequest request, List<ToolDefinition> tools)
    {
        // Messages is copied with ToList, so later changes to the caller's list cannot alter what
        // a test inspects.
        Requests.Add(new ChatRequest { SystemPrompt = request.SystemPrompt, Messages = request.Messages.ToList() });
        return Task.FromResult(_responses.Count > 0 ? _responses.Dequeue() : new ChatResponse { Content = "done" });
    }

    public async IAsyncEnumerable<StreamChunk> ChatStreamAsync(ChatRequest request)
    {
        await Task.Yield();
        foreach (var word in StreamedAnswer.Split(' '))
            yield return new StreamChunk { Content = word + " " };
        yield return new StreamChunk { IsComplete = true, Usage = new TokenUsage { TotalTokens = 7 } };
    }

    /// <summary>
    /// Passing "max_tokens" as stopReason is how the tests model a tool call that was cut off.
    /// </summary>
    public static ChatResponse Call(string tool, Dictionary<string, object> args, string? stopReason = null) => new()
    {
        ToolCalls = new() { new ToolCall { Id = "call_" + tool, Name = tool, Arguments = args } },
        StopReason = stopReason
    };
}
