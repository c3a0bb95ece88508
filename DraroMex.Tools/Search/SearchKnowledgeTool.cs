using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;
using DraroMex.VectorDB;

namespace DraroMex.Tools.Search;

/// <summary>
/// Tool that searches the knowledge base (.md files indexed under "kb:" topics).
/// </summary>
public class SearchKnowledgeTool : IToolHandler
{
    private readonly SQLiteVectorStore _vectorStore;
    private readonly ILogger<SearchKnowledgeTool> _logger;

    /// <inheritdoc />
    public string Name => "search_knowledge";

    /// <inheritdoc />
    public string Description => "Search the knowledge base for best practices, patterns, and common errors";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties =
        {
            ["query"] = new() { Description = "What to search for" },
            ["topK"] = new() { Type = "integer", Description = "Number of results (default 3)" }
        },
        Required = { "query" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="SearchKnowledgeTool"/> class.
    /// </summary>
    /// <param name="vectorStore">The store holding the knowledge chunks.</param>
    /// <param name="logger">Logger instance.</param>
    public SearchKnowledgeTool(SQLiteVectorStore vectorStore, ILogger<SearchKnowledgeTool> logger)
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

            var topK = parameters.TryGetValue("topK", out var k) && k != null ? Convert.ToInt32(k) : 3;
            var results = await _vectorStore.SearchKnowledgeAsync(query, topK);
            _logger.LogInformation("search_knowledge '{Query}': {Count} hit(s)", query, results.Count);
            // Every stored chunk is ranked, so no hits means no knowledge chunks are stored.
            return new ToolResult
            {
                Success = true,
                Content = SemanticSearchTool.Format(results, "The knowledge base is empty: add .md files to .draromex/knowledge/ and reindex.")
            };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = ex.Message };
        }
    }
}
