namespace DraroMex.VectorDB;

/// <summary>
/// One chunk found by a vector search, with its similarity score.
/// </summary>
public class CodeSearchResult
{
    public string FilePath { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public float Score { get; set; }
    public int LineStart { get; set; }
    public int LineEnd { get; set; }
}
