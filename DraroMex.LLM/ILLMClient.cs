namespace DraroMex.LLM;

/// <summary>
/// A chat client for one model provider. Failed calls come back as a ChatResponse with IsError
/// set; only the stream may throw.
/// </summary>
public interface ILLMClient
{
    Task<ChatResponse> ChatAsync(ChatRequest request);

    Task<ChatResponse> ChatWithToolsAsync(ChatRequest request, List<ToolDefinition> tools);

    /// <summary>
    /// Yields text chunks, then one chunk with IsComplete set that carries the usage.
    /// </summary>
    IAsyncEnumerable<StreamChunk> ChatStreamAsync(ChatRequest request);
}
