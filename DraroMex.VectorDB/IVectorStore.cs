/*
 * Contract for a code index: initialize it, fill it from a project, then query by text or by file.
 */
using DraroMex.Core.Embeddings;

namespace DraroMex.VectorDB;

public interface IVectorStore
{
    Task InitializeAsync();
    Task IndexProjectAsync(string projectPath, IProgress<string>? progress = null);
    Task<List<CodeSearchResult>> SearchAsync(string query, int topK = 5);
    Task<List<CodeSearchResult>> SearchSimilarAsync(string filePath, int topK = 5);
}
