namespace DraroMex.LLM;

/// <summary>
/// One call to the model: system prompt, conversation and sampling settings.
/// </summary>
public class ChatRequest
{
    public string? SystemPrompt { get; set; }
    public List<Message> Messages { get; set; } = new();
    public float Temperature { get; set; } = 0.7f;
    public int MaxTokens { get; set; } = 4096;
}

/// <summary>
/// A conversation message. Role is "user", "assistant" or "tool"; assistant messages may carry
/// ToolCalls, tool messages answer one call through ToolCallId.
/// </summary>
public class Message
{
    public string Role { get; set; } = "";
    public string? Content { get; set; }
    public string? ToolCallId { get; set; }
    public string? Name { get; set; }
    public List<ToolCall>? ToolCalls { get; set; }
}

/// <summary>
/// A tool call asked for by the model. Argument values are string, bool, or raw JSON text for
/// numbers, objects and arrays.
/// </summary>
public class ToolCall
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public Dictionary<string, object> Arguments { get; set; } = new();
}

/// <summary>
/// The model's answer, or an error (IsError, ErrorMessage). Usage is never null.
/// </summary>
public class ChatResponse
{
    public string? Content { get; set; }
    public List<ToolCall>? ToolCalls { get; set; }
    /// <summary>"max_tokens" when the answer was cut off, for every provider.</summary>
    public string? StopReason { get; set; }
    public bool IsError { get; set; }
    public string? ErrorMessage { get; set; }
    public TokenUsage Usage { get; set; } = new();
}

/// <summary>
/// Token count of one call (prompt plus answer).
/// </summary>
public class TokenUsage
{
    public int TotalTokens { get; set; }
}

/// <summary>
/// A piece of a streamed answer; the last one has IsComplete set and carries the Usage.
/// </summary>
public class StreamChunk
{
    public string Content { get; set; } = "";
    public bool IsComplete { get; set; }
    public TokenUsage? Usage { get; set; }
}
