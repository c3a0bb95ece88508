/*
 * Rebuilds the project's search index in the vector store, fully when force is set and
 * incrementally otherwise, then reads the store's stats to report totals. Indexing exceptions are
 * caught and returned as a failed result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DraroMex.Core.Protocol;
using DraroMex.VectorDB;

namespace DraroMex.Tools.Indexing;

/// <summary>
/// Tool for re-indexing the project.
/// </summary>
public class ReindexProjectTool : IToolHandler
{
    private readonly SQLiteVectorStore _vectorStore;
    private readonly string _projectPath;

    public string Name => "reindex_project";
    public string Description => "Re-indexes the project for semantic search. Use after creating/editing multiple files, or when search results seem outdated. Set force=true for full reindex, false (default) for incremental.";

    public ReindexProjectTool(SQLiteVectorStore vectorStore, string projectPath)
    {
        _vectorStore = vectorStore;
        _projectPath = projectPath;
    }

    public async Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        // force counts only as a bool true or as a string equal to "true" in any case; a missing
        // key or any other value selects the incremental path.
        var force = parameters.TryGetValue("force", out var f) && (f is bool b ? b : f?.ToString()?.Equals("true", StringComparison.OrdinalIgnoreCase) == true);

        try
        {
            if (force)
            {
                // Progress reports from the full reindex are discarded.
                await _vectorStore.IndexProjectAsync(_projectPath, new Progress<string>(_ => { }));
                var stats = _vectorStore.GetStats();
                return new ToolResult { Success = true, Content = $"Full reindex complete. {stats.ChunkCount} chunks from {stats.FileCount} files. Embeddings: {stats.EmbeddingType}" };
            }

            // Incremental
            var filesUpdated = await _vectorStore.IndexProjectIncrementalAsync(_projectPath, null);
            // Stats are read after indexing so the totals reflect the updated index.
            var updatedStats = _vectorStore.GetStats();

            // A return of 0 updated files is reported as an up-to-date index rather than as an
            // error.
            return new ToolResult
            {
                Success = true,
                Content = filesUpdated > 0
                    ? $"Incremental reindex: {filesUpdated} files updated. Total: {updatedStats.ChunkCount} chunks from {updatedStats.FileCount} files."
                    : "Index is up-to-date, no changes detected."
            };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = $"Reindex failed: {ex.Message}" };
        }
    }
}
