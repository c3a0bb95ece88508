/*
 * Checks the indexing and search tools against a real SQLite vector store whose database sits in
 * its own temporary folder, apart from the indexed project. The store is initialized before any
 * tool touches it. One test indexes through the reindex tool; the other indexes through the store
 * directly and reads hits back through the search tools.
 */
using DraroMex.Tools.Indexing;
using DraroMex.Tools.Search;
using DraroMex.VectorDB;
using Xunit;
using static DraroMex.Tests.Tools.Run;

namespace DraroMex.Tests.Tools;

public class IndexAndSearchToolsTests
{
    /// <summary>
    /// The project is one small class, so it indexes as a single file and the code search has one
    /// obvious hit.
    /// </summary>
    private const string Code = "namespace Demo;\n\npublic class Calculator\n{\n    public int Add(int a, int b)\n    {\n        return a + b;\n    }\n}\n";

    private static async Task<SQLiteVectorStore> NewStoreAsync(TempDir db)
    {
        var store = new SQLiteVectorStore(Path.Combine(db.Path, "vectors.db"));
        await store.InitializeAsync();
        return store;
    }

    [Fact]
    public async Task ReindexAndStats_ReportTheIndex()
    {
        using var project = new TempDir();
        using var db = new TempDir();
        project.File("Calculator.cs", Code);
        var store = await NewStoreAsync(db);

        Assert.Contains("NOT indexed", (await new GetIndexStatsTool(store).ExecuteAsync(new())).Content);
        // force is passed as the string "true", so the tool is expected to read a text value and
        // not only a bool.
        var reindex = await new ReindexProjectTool(store, project.Path).ExecuteAsync(Args(("force", "true")));
        Assert.True(reindex.Success, reindex.Error);
        Assert.Contains("Full reindex complete", reindex.Content);

        var stats = await new GetIndexStatsTool(store).ExecuteAsync(new());
        Assert.Contains("- Files: 1", stats.Content);
        Assert.Contains("Simple (hash-based)", stats.Content);
    }

    [Fact]
    public async Task SearchCodeAndKnowledge_ListHits()
    {
        using var project = new TempDir();
        using var db = new TempDir();
        project.File("Calculator.cs", Code);
        var store = await NewStoreAsync(db);
        await store.IndexProjectAsync(project.Path);

        // topK goes in as an int here and as the string "1" further down, covering both argument
        // forms.
        var code = await new SemanticSearchTool(store, Log<SemanticSearchTool>()).ExecuteAsync(Args(("query", "add two numbers"), ("topK", 5)));
        Assert.True(code.Success, code.Error);
        Assert.Contains("1. " + Path.Combine(project.Path, "Calculator.cs"), code.Content);
        Assert.Contains("public int Add", code.Content);

        var knowledge = new SearchKnowledgeTool(store, Log<SearchKnowledgeTool>());
        // Asked before any knowledge is indexed, the tool reports an empty knowledge base instead
        // of failing.
        Assert.Contains("knowledge base is empty", (await knowledge.ExecuteAsync(Args(("query", "logging")))).Content);
        project.File("kb/logging.md", "## Logging\nUse structured logging with message templates.\n");
        await store.IndexKnowledgeAsync(Path.Combine(project.Path, "kb"));
        var hit = await knowledge.ExecuteAsync(Args(("query", "logging"), ("topK", "1")));
        // Knowledge hits are labelled with kb: and the file name without its extension, not with a
        // path.
        Assert.Contains("1. kb:logging", hit.Content);
        Assert.Contains("structured logging", hit.Content);
    }
}
