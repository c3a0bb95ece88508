/*
 * One row of the CodeChunk table; sqlite-net assigns Id on insert, and EmbeddingJson holds the
 * chunk's vector serialized as JSON.
 */
using SQLite;

namespace DraroMex.VectorDB;

public class CodeChunk
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string EmbeddingJson { get; set; } = string.Empty;
    public int LineStart { get; set; }
    public int LineEnd { get; set; }
    public DateTime LastModified { get; set; }
}
