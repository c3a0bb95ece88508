namespace DraroMex.VectorDB;

/// <summary>
/// Represents a chunk of code before it's stored in the database.
/// </summary>
public class CodeChunkInfo
{
    public string Content { get; set; } = string.Empty;
    public int StartLine { get; set; }
    public int EndLine { get; set; }
}
