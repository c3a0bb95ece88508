/*
 * Searches the web by requesting an HTML results page, scraping result titles, links and snippets
 * out of it with regular expressions, and formatting up to count of them as a numbered list. Parse
 * pairs each title link with the snippet after it, and TargetUrl unwraps redirect links so the
 * listed URL is the destination.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;

namespace DraroMex.Tools.Web;

/// <summary>
/// Tool that searches the web through DuckDuckGo's HTML results page (or the endpoint in
/// DRAROMEX_SEARCH_URL) and lists each result's title, URL and snippet.
/// </summary>
public class WebSearchTool : IToolHandler
{
    private const string DefaultEndpoint = "https://html.duckduckgo.com/html/";

    // A result title is an element whose class list holds result__a; its snippet holds result__snippet.
    private static readonly Regex ResultElement = new(
        @"<(?<tag>a|div|span|td)\b(?<attrs>[^>]*?\bclass\s*=\s*(?<q>[""'])[^""']*?\bresult__(?<kind>a|snippet)\b[^""']*\k<q>[^>]*)>(?<text>.*?)</\k<tag>\s*>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Href = new(@"\bhref\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.IgnoreCase);

    private readonly ILogger<WebSearchTool> _logger;

    /// <inheritdoc />
    public string Name => "web_search";

    /// <inheritdoc />
    public string Description => "Search the web using DuckDuckGo. Returns titles, URLs, and snippets.";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties =
        {
            ["query"] = new() { Description = "Search query" },
            ["count"] = new() { Type = "integer", Description = "Number of results (default 5, max 20)" }
        },
        Required = { "query" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="WebSearchTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public WebSearchTool(ILogger<WebSearchTool> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        try
        {
            var query = parameters.GetValueOrDefault("query")?.ToString();
            if (string.IsNullOrWhiteSpace(query))
                return new ToolResult { Success = false, Error = "Missing required parameter: query" };

            // The value is clamped rather than rejected: count 50 becomes 20, and 0 or a negative
            // value becomes 1. An absent or null count gives 5.
            var count = parameters.TryGetValue("count", out var c) && c != null ? Math.Clamp(Convert.ToInt32(c), 1, 20) : 5;
            var endpoint = Environment.GetEnvironmentVariable("DRAROMEX_SEARCH_URL");
            if (string.IsNullOrWhiteSpace(endpoint))
                endpoint = DefaultEndpoint;
            // The query is percent-escaped and joined with & when the endpoint already carries a
            // query string, so an override keeps its own parameters.
            var url = endpoint + (endpoint.Contains('?') ? "&" : "?") + "q=" + Uri.EscapeDataString(query);

            using var response = await WebHelper.Http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return new ToolResult { Success = false, Error = $"Search failed: HTTP {(int)response.StatusCode} {response.ReasonPhrase}" };

            // Take runs after Parse, so the whole page is always scraped even when fewer results
            // are wanted.
            var results = Parse(await response.Content.ReadAsStringAsync(ct)).Take(count).ToList();
            _logger.LogInformation("web_search '{Query}': {Count} result(s)", query, results.Count);
            if (results.Count == 0)
                return new ToolResult { Success = true, Content = $"No results found for: {query}" };

            var sb = new StringBuilder();
            for (var i = 0; i < results.Count; i++)
            {
                sb.AppendLine($"{i + 1}. {results[i].Title}");
                sb.AppendLine($"   URL: {results[i].Url}");
                if (results[i].Snippet.Length > 0)
                    sb.AppendLine($"   {results[i].Snippet}");
                sb.AppendLine();
            }
            return new ToolResult { Success = true, Content = sb.ToString() };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = ex.Message };
        }
    }

    // Each snippet belongs to the title link before it.
    private static List<(string Title, string Url, string Snippet)> Parse(string html)
    {
        var results = new List<(string Title, string Url, string Snippet)>();
        foreach (Match m in ResultElement.Matches(html))
        {
            var text = Regex.Replace(WebHelper.ToText(m.Groups["text"].Value), @"\s+", " ");
            if (m.Groups["kind"].Value.Equals("a", StringComparison.OrdinalIgnoreCase))
            {
                var href = Href.Match(m.Groups["attrs"].Value);
                // A title element without an href adds no result. A snippet after it then attaches
                // to the result before, if that result has no snippet yet.
                if (href.Success)
                    results.Add((text, TargetUrl(WebUtility.HtmlDecode(href.Groups["v"].Value)), ""));
            }
            else if (results.Count > 0 && results[^1].Snippet.Length == 0)
            {
                // Only the first snippet after a title is kept, and snippets that come before any
                // title are dropped. The tuple is a value, so the with copy has to be written back
                // into the list.
                results[^1] = results[^1] with { Snippet = text };
            }
        }
        return results;
    }

    // A redirect link (absolute, protocol-relative or relative) carries the target in uddg=.
    private static string TargetUrl(string href)
    {
        // Takes the text after the first ? up to any #, then looks for a uddg pair. For an href
        // like /r?uddg=abc%2Fdef&x=1, the pair uddg=abc%2Fdef is found and URL-decoded to abc/def.
        var query = href.IndexOf('?') is var q and >= 0 ? href[(q + 1)..].Split('#')[0] : "";
        foreach (var pair in query.Split('&'))
        {
            if (pair.StartsWith("uddg=", StringComparison.OrdinalIgnoreCase))
                return WebUtility.UrlDecode(pair[5..]);
        }
        // Links without uddg are returned as they are, except protocol-relative ones, which get
        // https: in front.
        return href.StartsWith("//") ? "https:" + href : href;
    }
}
