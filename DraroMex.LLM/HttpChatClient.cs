/*
 * Base transport for the provider clients. Subclasses supply the headers, the request body and the
 * response parsing. ChatAsync and ChatWithToolsAsync build a body and post it through SendAsync,
 * which does not throw: it logs a warning and returns an error response instead. Streaming
 * subclasses call StreamEventsAsync, which posts the same way but throws on an HTTP error and
 * yields each event as JSON.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace DraroMex.LLM;

/// <summary>
/// HTTP transport shared by the provider clients: posts a JSON body, turns failures into error
/// responses, and reads server-sent events for streaming.
/// </summary>
internal abstract class HttpChatClient : ILLMClient
{
    /// <summary>
    /// One static HttpClient with a five-minute timeout serves every instance and endpoint. Keys
    /// are added to each request rather than to the client, so different providers never share
    /// headers.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly string _endpoint;
    private readonly ILogger _logger;

    protected HttpChatClient(string endpoint, ILogger logger)
    {
        _endpoint = endpoint;
        _logger = logger;
    }

    protected abstract void AddHeaders(HttpRequestHeaders headers);

    protected abstract JsonObject BuildBody(ChatRequest request, List<ToolDefinition>? tools);

    protected abstract ChatResponse ParseResponse(JsonElement root);

    public abstract IAsyncEnumerable<StreamChunk> ChatStreamAsync(ChatRequest request);

    public Task<ChatResponse> ChatAsync(ChatRequest request) => SendAsync(BuildBody(request, null));

    public Task<ChatResponse> ChatWithToolsAsync(ChatRequest request, List<ToolDefinition> tools) =>
        SendAsync(BuildBody(request, tools));

    private async Task<ChatResponse> SendAsync(JsonObject body)
    {
        try
        {
            using var request = CreateRequest(body);
            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // A non-success reply is not parsed; its status and raw body become the error, such as
            // "HTTP 429 (TooManyRequests): ...".
            if (!response.IsSuccessStatusCode)
                return Fail($"HTTP {(int)response.StatusCode} ({response.StatusCode}): {text}");
            using var doc = JsonDocument.Parse(text);
            return ParseResponse(doc.RootElement);
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and malformed JSON, whether from parsing or from
            // ParseResponse, all end here as an error response.
            return Fail(ex.Message);
        }
    }

    private ChatResponse Fail(string message)
    {
        _logger.LogWarning("LLM request to {Endpoint} failed: {Error}", _endpoint, message);
        return new ChatResponse { IsError = true, ErrorMessage = message };
    }

    /// <summary>
    /// Posts the body with "stream": true and yields each event's data as JSON, up to a
    /// "[DONE]" line or the end of the stream. An HTTP error throws.
    /// </summary>
    protected async IAsyncEnumerable<JsonElement> StreamEventsAsync(JsonObject body)
    {
        // The flag is set on the caller's body object itself, before CreateRequest serializes it.
        body["stream"] = true;
        using var request = CreateRequest(body);
        // ResponseHeadersRead returns as soon as the headers arrive, so events are read as they
        // come instead of after the whole body is buffered.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException($"HTTP {(int)response.StatusCode} ({response.StatusCode}): {error}");
        }

        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        while (await reader.ReadLineAsync() is { } line)
        {
            // Only data: lines carry payloads; event names, comments and blank separator lines are
            // skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var data = line[5..].Trim();
            if (data == "[DONE]") yield break;
            if (data.Length == 0) continue;
            using var doc = JsonDocument.Parse(data);
            // The element is cloned because the document is disposed once the loop moves on, and
            // the clone stays valid for the consumer.
            yield return doc.RootElement.Clone();
        }
    }

    private HttpRequestMessage CreateRequest(JsonObject body)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // Headers are added per request, so each call carries the subclass's current key.
        AddHeaders(request.Headers);
        return request;
    }
}
