using System.Text;
using DraroMex.Core.Embeddings;

namespace DraroMex.VectorDB;

/// <summary>
/// Hash-based embeddings: each lower-cased word is hashed into a fixed-size vector, which is then
/// L2-normalised. Used when no semantic model is available.
/// </summary>
public class SimpleEmbeddingService : IEmbeddingService
{
    public int EmbeddingSize => 384;

    public Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken ct = default)
    {
        var vector = new float[EmbeddingSize];
        var word = new StringBuilder();
        foreach (var c in text + " ")
        {
            if (char.IsLetterOrDigit(c))
            {
                word.Append(char.ToLowerInvariant(c));
            }
            else if (word.Length > 0)
            {
                vector[StableHash(word.ToString()) % (uint)EmbeddingSize] += 1f;
                word.Clear();
            }
        }
        Normalize(vector);
        return Task.FromResult(vector);
    }

    public async Task<List<float[]>> GenerateEmbeddingsAsync(IEnumerable<string> texts, CancellationToken ct = default)
    {
        var result = new List<float[]>();
        foreach (var text in texts)
            result.Add(await GenerateEmbeddingAsync(text, ct));
        return result;
    }

    public float CosineSimilarity(float[] a, float[] b)
    {
        float dot = 0, normA = 0, normB = 0;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        return normA == 0 || normB == 0 ? 0 : dot / (MathF.Sqrt(normA) * MathF.Sqrt(normB));
    }

    internal static void Normalize(float[] vector)
    {
        var norm = MathF.Sqrt(vector.Sum(v => v * v));
        if (norm == 0) return;
        for (var i = 0; i < vector.Length; i++)
            vector[i] /= norm;
    }

    /// <summary>
    /// FNV-1a over the UTF-8 bytes: unlike string.GetHashCode it is the same in every process.
    /// </summary>
    private static uint StableHash(string word)
    {
        var hash = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(word))
            hash = (hash ^ b) * 16777619;
        return hash;
    }
}
