/*
 * Checks each provider client against failing endpoints. An HTTP error status or an unreachable
 * address gives a ChatResponse marked IsError, with a message and a non-null Usage. Streaming
 * surfaces the HTTP error as an HttpRequestException, and the factory refuses a provider name it
 * does not know.
 */
using DraroMex.LLM;
using Xunit;

namespace DraroMex.Tests.LLM;

[Collection("LLM")]
public class LlmFailureTests
{
    [Theory]
    [InlineData("OpenAI", "/chat/completions")]
    [InlineData("Kimi", "/chat/completions")]
    [InlineData("Claude", "/messages")]
    public async Task HttpError_GivesErrorResponse_AndFailsTheStream(string provider, string path)
    {
        // ErrorMessage must contain both the status code and the body. The expected path shows
        // that "Kimi" uses the same /chat/completions route as "OpenAI".
        using var server = new LlmTestServer { Status = 401, Reply = """{"error":"invalid api key"}""" };
        var client = LlmTestServer.Client(provider);

        var response = await client.ChatWithToolsAsync(LlmTestServer.Conversation(), LlmTestServer.Tools());

        Assert.Equal(path, server.Path);
        Assert.True(response.IsError);
        Assert.Contains("401", response.ErrorMessage);
        Assert.Contains("invalid api key", response.ErrorMessage);
        Assert.NotNull(response.Usage);
        await Assert.ThrowsAsync<HttpRequestException>(async () =>
        {
            await foreach (var _ in client.ChatStreamAsync(LlmTestServer.Conversation())) { }
        });
    }

    [Fact]
    public async Task NoServer_GivesErrorResponse()
    {
        // No server is started here. The variable points at a port from TempDir.FreePort with
        // nothing listening, and finally restores it. Usage must still be present, with zero
        // tokens.
        var previous = Environment.GetEnvironmentVariable("DRAROMEX_LLM_URL");
        Environment.SetEnvironmentVariable("DRAROMEX_LLM_URL", $"http://127.0.0.1:{TempDir.FreePort()}");
        try
        {
            var response = await LlmTestServer.Client("Claude").ChatAsync(LlmTestServer.Conversation());

            Assert.True(response.IsError);
            Assert.False(string.IsNullOrEmpty(response.ErrorMessage));
            Assert.Equal(0, response.Usage.TotalTokens);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRAROMEX_LLM_URL", previous);
        }
    }

    [Fact]
    public void Create_UnknownProvider_Throws()
    {
        var ex = Assert.Throws<NotSupportedException>(() => LlmTestServer.Client("Gemini"));
        Assert.Contains("Gemini", ex.Message);
    }
}
