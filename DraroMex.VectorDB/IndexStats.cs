namespace DraroMex.VectorDB;

/// <summary>
/// Statistics about the current vector index.
/// </summary>
public class IndexStats
{
    public bool IsIndexed { get; set; }
    public int ChunkCount { get; set; }
    public int FileCount { get; set; }
    public DateTime LastIndexed { get; set; }
    public long DatabaseSize { get; set; }
    public string EmbeddingType { get; set; } = string.Empty;
}
