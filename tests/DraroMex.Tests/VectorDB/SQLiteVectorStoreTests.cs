/*
 * Tests SQLiteVectorStore indexing and search on a two-class project built under a temp folder. A
 * generated file in obj and a config in .draromex are also present, and both must stay out of the
 * index. Each test gets a fresh store, whose database lies inside the project's .draromex folder,
 * and calls InitializeAsync before using it.
 */
using DraroMex.VectorDB;
using Xunit;

namespace DraroMex.Tests.VectorDB;

public sealed class SQLiteVectorStoreTests : IDisposable
{
    private readonly TempDir _temp = new();
    private readonly string _project;
    private readonly SQLiteVectorStore _store;

    public SQLiteVectorStoreTests()
    {
        // The project lies under a folder named "bin": only folders inside the project are excluded.
        _project = Path.Combine(_temp.Path, "bin", "app");
        _temp.File("bin/app/Invoice.cs", "public class Invoice { public decimal Total; public decimal TaxRate; }");
        _temp.File("bin/app/Weather.cs", "public class Weather { public double Temperature; public double Humidity; }");
        // This file repeats the Invoice class name, so a leak from obj would show up as an extra
        // file and chunk.
        _temp.File("bin/app/obj/Generated.cs", "public class Invoice { }");
        _temp.File("bin/app/.draromex/config.json", """{ "apiKey": "secret" }""");
        // The database itself sits in .draromex, which indexing skips. The counts below therefore
        // include neither it nor the config.
        _store = new SQLiteVectorStore(Path.Combine(_project, ".draromex", "vectors.db"));
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task FullIndexFindsTheRightFileAndLeavesOutExcludedFolders()
    {
        await _store.InitializeAsync();
        await _store.IndexProjectAsync(_project);

        var top = (await _store.SearchAsync("weather temperature humidity", 1)).Single();
        Assert.EndsWith("Weather.cs", top.FilePath);

        var stats = _store.GetStats();
        Assert.True(stats.IsIndexed);
        Assert.Equal(2, stats.FileCount);
        // Each small file yields one chunk, so two files give two chunks.
        Assert.Equal(2, stats.ChunkCount);
    }

    [Fact]
    public async Task KnowledgeIsSplitAtHeadingsAndStoredUnderKb()
    {
        // Three headings give three chunks: the top section with its intro and the two
        // second-level sections.
        _temp.File("kb/Billing.md", "# Billing\nintro\n## Refunds\nrefund money back to customer\n## Invoices\ninvoice numbering scheme");
        await _store.InitializeAsync();
        await _store.IndexKnowledgeAsync(Path.Combine(_temp.Path, "kb"));

        var hits = await _store.SearchKnowledgeAsync("refund money", 5);
        // With topK 5 all three chunks come back, each labelled with kb: and the lowercased file
        // name, and the Refunds section ranks first.
        Assert.Equal(3, hits.Count);
        Assert.All(hits, h => Assert.Equal("kb:billing", h.FilePath));
        Assert.StartsWith("## Refunds", hits[0].Content);
        Assert.Equal(3, _store.GetStats().ChunkCount);
    }

    [Fact]
    public async Task IncrementalReindexTakesOnlyChangedFiles()
    {
        foreach (var file in Directory.GetFiles(_project, "*.cs"))
            File.SetLastWriteTime(file, DateTime.Now.AddHours(-1));
        await _store.InitializeAsync();
        // A fresh database holds none of the files, though they are all older than it.
        Assert.Equal(2, await _store.IndexProjectIncrementalAsync(_project));
        await _store.IndexProjectAsync(_project);

        var weather = _temp.File("bin/app/Weather.cs", "public class Forecast { public string Rainfall; }");
        // The future timestamp marks only Weather.cs as changed, so the count is 1.
        File.SetLastWriteTime(weather, DateTime.Now.AddHours(1));

        Assert.Equal(1, await _store.IndexProjectIncrementalAsync(_project));
        var top = (await _store.SearchAsync("forecast rainfall", 1)).Single();
        Assert.Contains("Rainfall", top.Content);
        // The old Weather chunk was replaced rather than kept beside the new one, so the total
        // stays at 2.
        Assert.Equal(2, _store.GetStats().ChunkCount);

        // A deleted file loses its chunks, even when nothing else changed.
        File.SetLastWriteTime(weather, DateTime.Now.AddHours(-1));
        File.Delete(Path.Combine(_project, "Invoice.cs"));
        // Here the single count comes from the deletion alone.
        Assert.Equal(1, await _store.IndexProjectIncrementalAsync(_project));
        Assert.Equal(1, _store.GetStats().FileCount);
    }

    [Fact]
    public async Task SearchSimilarLeavesOutTheSourceFile()
    {
        await _store.InitializeAsync();
        await _store.IndexProjectAsync(_project);
        var invoice = Path.Combine(_project, "Invoice.cs");

        var similar = await _store.SearchSimilarAsync(invoice, 5);

        // Only Weather.cs comes back: the source file is left out even though it would match
        // itself best.
        Assert.Equal(Path.Combine(_project, "Weather.cs"), Assert.Single(similar).FilePath);
    }
}
