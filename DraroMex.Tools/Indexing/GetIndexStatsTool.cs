/*
 * Reports the vector store's index statistics as text, or a hint to run reindex_project when
 * nothing is indexed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DraroMex.Core.Protocol;
using DraroMex.VectorDB;

namespace DraroMex.Tools.Indexing;

/// <summary>
/// Tool for getting index statistics.
/// </summary>
public class GetIndexStatsTool : IToolHandler
{
    private readonly SQLiteVectorStore _vectorStore;

    public string Name => "get_index_stats";
    public string Description => "Returns statistics about the project search index: chunk count, file count, last update time, embedding type. Use this to check if the index might be outdated before searching.";

    public GetIndexStatsTool(SQLiteVectorStore vectorStore)
    {
        _vectorStore = vectorStore;
    }

    public Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        // There is no try/catch here, so an exception from GetStats is thrown by the call itself
        // instead of becoming an error result.
        var stats = _vectorStore.GetStats();

        // An unindexed project still counts as success, so callers must read the content to tell
        // the two cases apart.
        if (!stats.IsIndexed)
        {
            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = "Project is NOT indexed. Use reindex_project to create the index."
            });
        }

        // The raw string literal drops the indentation of its closing quotes, so each line starts
        // at column zero; the size is shown in kilobytes by dividing by 1024.
        var content = $"""
            Index Statistics:
            - Chunks: {stats.ChunkCount}
            - Files: {stats.FileCount}
            - Last Updated: {stats.LastIndexed:yyyy-MM-dd HH:mm:ss}
            - Database Size: {stats.DatabaseSize / 1024}KB
            - Embeddings: {stats.EmbeddingType}
            """;

        return Task.FromResult(new ToolResult { Success = true, Content = content });
    }
}
