namespace DraroMex.LLM;

/// <summary>
/// The provider settings stored in config.json: provider name ("OpenAI", "Kimi" or "Claude"),
/// API key and model id.
/// </summary>
public class LLMConfig
{
    public string Provider { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "";
}
