/*
 * Feeds raw JSON-RPC strings to a fresh ProtocolHandler that has one echo tool registered, then
 * checks the parsed replies. It covers the answers to initialize, tools/list and tools/call, the
 * method-not-found code for unknown methods and tools, and the parse-error code for broken JSON.
 */
using System.Text.Json;
using DraroMex.Core.Protocol;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DraroMex.Tests.Core;

public class ProtocolHandlerTests
{
    private sealed class EchoTool : IToolHandler
    {
        public string Name => "echo";
        public string Description => "Echoes text";
        public Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default) =>
            Task.FromResult(new ToolResult { Success = true, Content = "said " + parameters["text"] });
    }

    /// <summary>
    /// Builds a new handler for every message, so no state carries over between the calls in one
    /// test.
    /// </summary>
    private static async Task<JsonElement> Send(string json)
    {
        var handler = new ProtocolHandler(NullLogger<ProtocolHandler>.Instance);
        handler.RegisterTool(new EchoTool());
        return JsonDocument.Parse(await handler.ProcessMessageAsync(json)).RootElement;
    }

    [Fact]
    public async Task InitializeListAndCallAnswerWithTheRequestId()
    {
        var init = await Send("""{"id":"1","method":"initialize"}""");
        Assert.Equal("2.0", init.GetProperty("jsonrpc").GetString());
        Assert.Equal("1", init.GetProperty("id").GetString());
        Assert.Equal("DraroMex", init.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        Assert.False(init.GetProperty("result").GetProperty("capabilities").GetProperty("tools").GetProperty("listChanged").GetBoolean());

        var list = await Send("""{"id":"2","method":"tools/list"}""");
        Assert.Equal("echo", list.GetProperty("result").GetProperty("tools")[0].GetProperty("name").GetString());

        // The echo tool puts said in front of arguments.text, so hi must come back as said hi in
        // the first content item, with isError false.
        var call = await Send("""{"id":"3","method":"tools/call","params":{"name":"echo","arguments":{"text":"hi"}}}""");
        var result = call.GetProperty("result");
        Assert.False(result.GetProperty("isError").GetBoolean());
        Assert.Equal("said hi", result.GetProperty("content")[0].GetProperty("text").GetString());
    }

    /// <summary>
    /// Both an unknown method and a tools/call naming an unregistered tool must give -32601 and
    /// still echo the request id 7.
    /// </summary>
    [Theory]
    [InlineData("""{"id":"7","method":"nope"}""")]
    [InlineData("""{"id":"7","method":"tools/call","params":{"name":"missing"}}""")]
    public async Task UnknownMethodOrToolIsMethodNotFoundWithTheId(string json)
    {
        var response = await Send(json);
        Assert.Equal(-32601, response.GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal("7", response.GetProperty("id").GetString());
    }

    [Fact]
    public async Task MalformedJsonIsParseError()
    {
        // The JSON is cut off after method:, so parsing fails before the message can be read.
        var error = (await Send("{\"id\":\"1\",\"method\":")).GetProperty("error");
        Assert.Equal(-32700, error.GetProperty("code").GetInt32());
        Assert.Equal("Parse error", error.GetProperty("message").GetString());
    }
}
