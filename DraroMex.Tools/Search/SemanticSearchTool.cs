using System.Text;
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;
using DraroMex.VectorDB;

namespace DraroMex.Tools.Search;

/// <summary>
/// Tool that searches the indexed project code by meaning and lists the best-matching chunks.
/// </summary>
public class SemanticSearchTool : IToolHandler
{
    private readonly IVectorStore _vectorStore;
    private readonly ILogger<SemanticSearchTool> _logger;

    /// <inheritdoc />
    public string Name => "search_code";

    /// <inheritdoc />
    public string Description => "Search code semantically";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties =
        {
            ["query"] = new() { Description = "Natural language query" },
            ["topK"] = new() { Type = "integer", Description = "Number of results (default 5)" }
        },
        Required = { "query" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="SemanticSearchTool"/> class.
    /// </summary>
    /// <param name="vectorStore">The index to search.</param>
    /// <param name="logger">Logger instance.</param>
    public SemanticSearchTool(IVectorStore vectorStore, ILogger<SemanticSearchTool> logger)
    {
        _vectorStore = vectorStore;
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

            var topK = parameters.TryGetValue("topK", out var k) && k != null ? Convert.ToInt32(k) : 5;
            var results = await _vectorStore.SearchAsync(query, topK);
            _logger.LogInformation("search_code '{Query}': {Count} hit(s)", query, results.Count);
            return new ToolResult { Success = true, Content = Format(results, $"No code found for: {query}") };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Numbers each hit with its path, line range and score, followed by its content.
    /// </summary>
    internal static string Format(List<CodeSearchResult> results, string emptyMessage)
    {
        if (results.Count == 0)
            return emptyMessage;

        var sb = new StringBuilder();
        for (var i = 0; i < results.Count; i++)
        {
            var r = results[i];
            sb.AppendLine($"{i + 1}. {r.FilePath} (lines {r.LineStart}-{r.LineEnd}, score {r.Score:F2})");
            sb.AppendLine(r.Content.TrimEnd());
            sb.AppendLine();
        }
        return sb.ToString();
    }
}
