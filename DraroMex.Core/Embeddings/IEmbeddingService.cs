namespace DraroMex.Core.Embeddings;

/// <summary>
/// Embedding service for converting text to vectors
/// </summary>
public interface IEmbeddingService
{
    /// <summary>
    /// Dimension of the embedding vectors
    /// </summary>
    int EmbeddingSize { get; }

    /// <summary>
    /// Generate embedding for a single text
    /// </summary>
    Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken ct = default);

    /// <summary>
    /// Generate embeddings for multiple texts
    /// </summary>
    Task<List<float[]>> GenerateEmbeddingsAsync(IEnumerable<string> texts, CancellationToken ct = default);

    /// <summary>
    /// Calculate cosine similarity between two vectors
    /// </summary>
    float CosineSimilarity(float[] a, float[] b);
}
