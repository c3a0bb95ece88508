/*
 * The constructor starts listening and sets the URL before it returns, so a client made afterwards
 * can reach the listener. ServeAsync runs unawaited and overwrites Path, Headers and Body for each
 * request, and tests read them only after awaiting the client call. Client, Conversation, Tools
 * and Sse build the inputs shared by the provider tests. Dispose puts the earlier URL back and
 * closes the listener.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using DraroMex.LLM;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraroMex.Tests.LLM;

/// <summary>
/// A loopback HttpListener that DRAROMEX_LLM_URL points at while it lives. It answers every
/// request with Status and Reply and keeps the last request.
/// </summary>
internal sealed class LlmTestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Read when the instance is created, before the constructor sets the variable, so Dispose can
    /// restore the earlier value.
    /// </summary>
    private readonly string? _previousUrl = Environment.GetEnvironmentVariable("DRAROMEX_LLM_URL");

    public int Status { get; set; } = 200;
    public string Reply { get; set; } = "{}";
    public string? Path { get; private set; }
    public NameValueCollection Headers { get; private set; } = new();
    public JsonElement Body { get; private set; }

    public LlmTestServer()
    {
        // HttpListener prefixes must end with a slash.
        var url = $"http://127.0.0.1:{TempDir.FreePort()}/";
        _listener.Prefixes.Add(url);
        _listener.Start();
        Environment.SetEnvironmentVariable("DRAROMEX_LLM_URL", url);
        // The task is discarded, and the loop runs until the listener closes.
        _ = ServeAsync();
    }

    /// <summary>
    /// Every provider test uses the same key and model, which the header assertions rely on. An
    /// unknown provider makes Create throw NotSupportedException.
    /// </summary>
    public static ILLMClient Client(string provider) =>
        LLMFactory.Create(new LLMConfig { Provider = provider, ApiKey = "key-1", Model = "m-1" }, NullLoggerFactory.Instance);

    /// <summary>A system prompt, a user turn, two tool calls and both their results.</summary>
    public static ChatRequest Conversation() => new()
    {
        SystemPrompt = "You are Gartevio.",
        Temperature = 0.3f,
        MaxTokens = 100,
        Messages = new()
        {
            new() { Role = "user", Content = "read a.cs" },
            new()
            {
                Role = "assistant", Content = "",
                ToolCalls = new()
                {
                    new() { Id = "c1", Name = "read_file", Arguments = new() { ["path"] = "a.cs" } },
                    new() { Id = "c2", Name = "list_directory", Arguments = new() { ["path"] = "." } }
                }
            },
            new() { Role = "tool", ToolCallId = "c1", Name = "read_file", Content = "class A {}" },
            new() { Role = "tool", ToolCallId = "c2", Name = "list_directory", Content = "a.cs" }
        }
    };

    /// <summary>
    /// One tool with a single required string parameter is enough to show how each client wraps a
    /// parameter schema.
    /// </summary>
    public static List<ToolDefinition> Tools() => new()
    {
        new()
        {
            Name = "read_file", Description = "Read a file",
            Parameters = new()
            {
                Properties = new() { ["path"] = new() { Type = "string", Description = "Path" } },
                Required = new() { "path" }
            }
        }
    };

    /// <summary>Server-sent events: one "data:" line per payload.</summary>
    public static string Sse(params string[] data) => string.Concat(data.Select(d => $"data: {d}\n\n"));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, and returning here ends the
            // loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using (var reader = new StreamReader(ctx.Request.InputStream))
                Body = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone();
            Path = ctx.Request.Url!.AbsolutePath;
            Headers = ctx.Request.Headers;
            var bytes = Encoding.UTF8.GetBytes(Reply);
            ctx.Response.StatusCode = Status;
            // A reply built with Sse starts with "data:" and is served as an event stream. Any
            // other reply is served as JSON.
            ctx.Response.ContentType = Reply.StartsWith("data:") ? "text/event-stream" : "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DRAROMEX_LLM_URL", _previousUrl);
        _listener.Close();
    }
}
