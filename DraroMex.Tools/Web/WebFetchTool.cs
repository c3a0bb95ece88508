/*
 * Fetches one http or https URL through the shared WebHelper client, turns the body into plain
 * text with WebHelper.ToText and returns it, cut to a length the caller can choose. Bad input,
 * non-success status codes and exceptions all end as an unsuccessful ToolResult.
 */
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;

namespace DraroMex.Tools.Web;

/// <summary>
/// Tool that fetches an http(s) page and returns its readable text.
/// </summary>
public class WebFetchTool : IToolHandler
{
    private readonly ILogger<WebFetchTool> _logger;

    /// <inheritdoc />
    public string Name => "web_fetch";

    /// <inheritdoc />
    public string Description => "Fetch a URL and extract readable text content. Strips HTML tags, scripts, and styles.";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties =
        {
            ["url"] = new() { Description = "The URL to fetch (http or https)" },
            ["max_length"] = new() { Type = "integer", Description = "Maximum text length to return (default 8000)" }
        },
        Required = { "url" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="WebFetchTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public WebFetchTool(ILogger<WebFetchTool> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        try
        {
            var url = parameters.GetValueOrDefault("url")?.ToString();
            if (string.IsNullOrWhiteSpace(url))
                return new ToolResult { Success = false, Error = "Missing required parameter: url" };

            // Relative URLs and other schemes, such as file or ftp, are refused before any request
            // is made.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return new ToolResult { Success = false, Error = $"Only http and https URLs are allowed: {url}" };

            // Convert.ToInt32 accepts a number or a numeric string; a value it cannot convert
            // throws and lands in the catch below. A missing or null value means 8000.
            var maxLength = parameters.TryGetValue("max_length", out var m) && m != null ? Convert.ToInt32(m) : 8000;
            if (maxLength < 1)
                return new ToolResult { Success = false, Error = "max_length must be at least 1" };

            using var response = await WebHelper.Http.GetAsync(uri, ct);
            if (!response.IsSuccessStatusCode)
                return new ToolResult { Success = false, Error = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase} for {url}" };

            var text = WebHelper.ToText(await response.Content.ReadAsStringAsync(ct));
            _logger.LogInformation("Fetched {Url}: {Length} chars of text", url, text.Length);
            // The limit applies to the extracted text, not the raw HTML. With max_length 8000 and
            // 10000 characters of text, the first 8000 are kept and a note saying showing 8000 of
            // 10000 characters is appended, so Content can be longer than max_length by the length
            // of that note.
            if (text.Length > maxLength)
                text = text[..maxLength] + $"\n\n[truncated: showing {maxLength} of {text.Length} characters]";

            return new ToolResult { Success = true, Content = text };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = ex.Message };
        }
    }
}
