using Microsoft.Extensions.Logging;

namespace DraroMex.LLM;

/// <summary>
/// Creates the client for a configured provider. DRAROMEX_LLM_URL, when set, replaces the
/// provider's base URL.
/// </summary>
public static class LLMFactory
{
    public static ILLMClient Create(LLMConfig config, ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger("DraroMex.LLM");
        return config.Provider?.Trim().ToLowerInvariant() switch
        {
            "openai" => new OpenAIClient(BaseUrl("https://api.openai.com/v1"), config.ApiKey, ModelOr(config, "gpt-4"), logger),
            "kimi" => new OpenAIClient(BaseUrl("https://api.moonshot.ai/v1"), config.ApiKey, ModelOr(config, "kimi-latest"), logger),
            "claude" => new AnthropicClient(BaseUrl("https://api.anthropic.com/v1"), config.ApiKey, ModelOr(config, "claude-sonnet-4-6"), logger),
            _ => throw new NotSupportedException($"Unknown LLM provider '{config.Provider}'. Use OpenAI, Kimi or Claude.")
        };
    }

    private static string BaseUrl(string providerUrl)
    {
        var custom = Environment.GetEnvironmentVariable("DRAROMEX_LLM_URL");
        return (string.IsNullOrWhiteSpace(custom) ? providerUrl : custom).TrimEnd('/');
    }

    // A hand-edited config.json may leave out the model; the wizard's default is used then.
    private static string ModelOr(LLMConfig config, string fallback) =>
        string.IsNullOrWhiteSpace(config.Model) ? fallback : config.Model;
}
