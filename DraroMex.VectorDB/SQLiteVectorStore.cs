/*
 * Turns project files and markdown notes into line-ranged text chunks, embeds each one through the
 * embedding service, and stores text, vector (as JSON) and 1-based line range in one SQLite table.
 * InitializeAsync has to run first, because every index and search method throws while the
 * connection is null. Project indexing runs DiscoverFiles, then ChunkCode picks a chunker by
 * extension, then each chunk is embedded and inserted. Knowledge notes go through
 * SplitMarkdownSections instead and share the table under a "kb:" path prefix. Each search loads
 * its candidate rows, scores them by cosine similarity against one reference vector and returns
 * the best topK.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DraroMex.Core.Embeddings;
using SQLite;

namespace DraroMex.VectorDB;

public class SQLiteVectorStore : IVectorStore
{
    /// <summary>
    /// Also read as a timestamp: GetStats and the incremental pass use this file's last write time
    /// as the time of the last index.
    /// </summary>
    private readonly string _dbPath;
    private readonly IEmbeddingService _embeddingService;
    private SQLiteConnection? _db;

    public SQLiteVectorStore(string dbPath, IEmbeddingService? embeddingService = null)
    {
        _dbPath = dbPath;
        // With no service supplied, a SimpleEmbeddingService is created, so UsesSemanticEmbeddings
        // reports false.
        _embeddingService = embeddingService ?? new SimpleEmbeddingService();

        // Ensure directory exists
        var directory = Path.GetDirectoryName(_dbPath);
        // A bare file name has an empty directory part, so no folder is created.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Whether semantic embeddings are being used.
    /// </summary>
    public bool UsesSemanticEmbeddings => _embeddingService is OnnxEmbeddingService;

    public async Task InitializeAsync()
    {
        // Calling this again disposes the previous connection before opening a new one, so
        // repeated initialization does not leave connections open.
        _db?.Dispose();
        _db = new SQLiteConnection(_dbPath);
        // sqlite-net creates the CodeChunk table from the class's properties when it is missing;
        // an existing table keeps its rows.
        _db.CreateTable<CodeChunk>();
        await Task.CompletedTask;
    }

    public IndexStats GetStats()
    {
        if (_db is null || !File.Exists(_dbPath))
            return new IndexStats { IsIndexed = false };

        var chunkCount = _db.Table<CodeChunk>().Count();
        // Knowledge rows count here too: every "kb:topic" path adds one file.
        var fileCount = _db.Table<CodeChunk>().Select(c => c.FilePath).Distinct().Count();
        var fileInfo = new FileInfo(_dbPath);

        // LastIndexed and DatabaseSize come from the database file itself, not from the rows.
        return new IndexStats
        {
            IsIndexed = chunkCount > 0,
            ChunkCount = chunkCount,
            FileCount = fileCount,
            LastIndexed = fileInfo.LastWriteTime,
            DatabaseSize = fileInfo.Length,
            EmbeddingType = UsesSemanticEmbeddings ? "ONNX (all-MiniLM-L6-v2)" : "Simple (hash-based)"
        };
    }

    /// <summary>
    /// Incremental index: only re-index files changed since last index.
    /// Much faster than full re-index for large projects.
    /// </summary>
    public async Task<int> IndexProjectIncrementalAsync(string projectPath, IProgress<string>? progress = null)
    {
        if (_db is null)
            throw new InvalidOperationException("Call InitializeAsync first");

        // Read before any delete or insert below, because those writes move the file's write time
        // forward and would hide this run's cut-off.
        var lastIndexTime = new FileInfo(_dbPath).LastWriteTime;

        var allFiles = DiscoverFiles(projectPath);
        // A file with no chunks yet counts as changed, so a fresh database indexes every file.
        var indexedFiles = _db.QueryScalars<string>("SELECT DISTINCT FilePath FROM CodeChunk").ToHashSet();
        // A file is re-indexed when it has no rows yet or was written after the database file last
        // was.
        var changedFiles = allFiles
            .Where(f => !indexedFiles.Contains(f) || File.GetLastWriteTime(f) > lastIndexTime)
            .ToList();

        // Files gone from the project lose their chunks; "kb:" entries are not project files.
        var removedFiles = indexedFiles.Where(f => !f.StartsWith("kb:") && !allFiles.Contains(f)).ToList();
        // Paths are compared as exact strings, so the same form of projectPath must be passed on
        // every run; otherwise every file looks new and every old path looks removed.
        foreach (var file in removedFiles)
            _db.Execute("DELETE FROM CodeChunk WHERE FilePath = ?", file);

        if (changedFiles.Count == 0 && removedFiles.Count == 0)
        {
            progress?.Report("Index is up-to-date (no changes detected)");
            return 0;
        }

        progress?.Report($"Updating index: {changedFiles.Count} changed files...");

        // Each changed file loses its old rows before its new chunks are inserted, so a re-indexed
        // file never holds two sets of chunks.
        foreach (var file in changedFiles)
        {
            progress?.Report($"Re-indexing: {Path.GetFileName(file)}");

            // Remove old chunks for this file
            _db.Execute("DELETE FROM CodeChunk WHERE FilePath = ?", file);

            var content = await File.ReadAllTextAsync(file);
            var chunks = ChunkCode(content, file);

            foreach (var chunk in chunks)
            {
                // Chunks are embedded one at a time and each row is inserted as soon as its vector
                // is ready, so an exception part-way leaves the file partly indexed.
                var embedding = await _embeddingService.GenerateEmbeddingAsync(chunk.Content);
                _db.Insert(new CodeChunk
                {
                    FilePath = file,
                    Content = chunk.Content,
                    EmbeddingJson = JsonSerializer.Serialize(embedding),
                    LineStart = chunk.StartLine,
                    LineEnd = chunk.EndLine,
                    LastModified = File.GetLastWriteTime(file)
                });
            }
        }

        progress?.Report($"Updated {changedFiles.Count} files");
        // Returns the number of files re-indexed or removed, not the number of chunks.
        return changedFiles.Count + removedFiles.Count;
    }

    /// <summary>
    /// Full rebuild: DeleteAll removes every row, knowledge "kb:" rows included, so
    /// IndexKnowledgeAsync has to run again afterwards to restore them.
    /// </summary>
    public async Task IndexProjectAsync(string projectPath, IProgress<string>? progress = null)
    {
        if (_db is null)
            throw new InvalidOperationException("Call InitializeAsync first");

        // Clear existing index for full re-index
        _db.DeleteAll<CodeChunk>();

        var files = DiscoverFiles(projectPath);

        foreach (var file in files)
        {
            progress?.Report($"Indexing: {Path.GetFileName(file)}");

            var content = await File.ReadAllTextAsync(file);
            var chunks = ChunkCode(content, file);

            foreach (var chunk in chunks)
            {
                var embedding = await _embeddingService.GenerateEmbeddingAsync(chunk.Content);
                _db.Insert(new CodeChunk
                {
                    FilePath = file,
                    Content = chunk.Content,
                    EmbeddingJson = JsonSerializer.Serialize(embedding),
                    LineStart = chunk.StartLine,
                    LineEnd = chunk.EndLine,
                    LastModified = File.GetLastWriteTime(file)
                });
            }
        }

        var embeddingType = UsesSemanticEmbeddings ? "ONNX semantic" : "simple hash";
        progress?.Report($"Indexed {files.Count} files with {_db.Table<CodeChunk>().Count()} chunks ({embeddingType} embeddings)");
    }

    /// <summary>
    /// Scores every row in the table, knowledge chunks included, so results can mix code with "kb:"
    /// sections.
    /// </summary>
    public async Task<List<CodeSearchResult>> SearchAsync(string query, int topK = 5)
    {
        if (_db is null)
            throw new InvalidOperationException("Call InitializeAsync first");

        var queryVector = await _embeddingService.GenerateEmbeddingAsync(query);

        var results = new List<(CodeChunk chunk, float score)>();
        var chunks = _db.Table<CodeChunk>().ToList();

        foreach (var chunk in chunks)
        {
            var storedVector = JsonSerializer.Deserialize<float[]>(chunk.EmbeddingJson);
            var score = _embeddingService.CosineSimilarity(queryVector, storedVector!);
            results.Add((chunk, score));
        }

        // OrderByDescending is stable, so equal scores keep table order; Take returns fewer than
        // topK when there are fewer rows, and none when topK is 0 or less.
        return results
            .OrderByDescending(x => x.score)
            .Take(topK)
            .Select(x => new CodeSearchResult
            {
                FilePath = x.chunk.FilePath,
                Content = x.chunk.Content,
                Score = x.score,
                LineStart = x.chunk.LineStart,
                LineEnd = x.chunk.LineEnd
            })
            .ToList();
    }

    /// <summary>
    /// Index knowledge base .md files as a separate semantic layer.
    /// Stored with FilePath prefix "kb:" to distinguish from code chunks.
    /// </summary>
    public async Task IndexKnowledgeAsync(string knowledgeDir, IProgress<string>? progress = null)
    {
        if (_db is null)
            throw new InvalidOperationException("Call InitializeAsync first");

        // A missing directory returns before the delete below, so previously indexed knowledge
        // rows stay in place.
        if (!Directory.Exists(knowledgeDir))
        {
            progress?.Report("Knowledge directory not found, skipping.");
            return;
        }

        // Clear existing KB chunks
        _db.Execute("DELETE FROM CodeChunk WHERE FilePath LIKE 'kb:%'");

        // Only .md files directly in the directory are read; subdirectories are not searched.
        var mdFiles = Directory.GetFiles(knowledgeDir, "*.md");
        // An empty directory returns after the delete, so the knowledge layer ends up empty.
        if (mdFiles.Length == 0)
        {
            progress?.Report("No .md files in knowledge directory.");
            return;
        }

        var totalChunks = 0;

        foreach (var file in mdFiles)
        {
            // The lower-cased file name becomes the topic, e.g. "Deploy.md" is stored as
            // "kb:deploy"; two files differing only in case share one topic.
            var topic = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            var content = await File.ReadAllTextAsync(file);
            var sections = SplitMarkdownSections(content);

            foreach (var section in sections)
            {
                var embedding = await _embeddingService.GenerateEmbeddingAsync(section.Content);
                _db.Insert(new CodeChunk
                {
                    FilePath = $"kb:{topic}",
                    Content = section.Content,
                    EmbeddingJson = JsonSerializer.Serialize(embedding),
                    LineStart = section.StartLine,
                    LineEnd = section.EndLine,
                    LastModified = File.GetLastWriteTime(file)
                });
                totalChunks++;
            }

            progress?.Report($"KB indexed: {topic} ({sections.Count} sections)");
        }

        progress?.Report($"Knowledge base: {mdFiles.Length} files, {totalChunks} chunks indexed.");
    }

    /// <summary>
    /// Search knowledge base for semantically similar content.
    /// Returns knowledge chunks with their topic in FilePath.
    /// </summary>
    public async Task<List<CodeSearchResult>> SearchKnowledgeAsync(string query, int topK = 3)
    {
        if (_db is null)
            throw new InvalidOperationException("Call InitializeAsync first");

        var queryVector = await _embeddingService.GenerateEmbeddingAsync(query);
        // Only rows whose path starts with "kb:" are scored, so code chunks never appear here.
        var kbChunks = _db.Table<CodeChunk>().Where(c => c.FilePath.StartsWith("kb:")).ToList();

        // With no knowledge indexed an empty list comes back, though the query has already been
        // embedded by then.
        if (kbChunks.Count == 0) return new List<CodeSearchResult>();

        var results = new List<(CodeChunk chunk, float score)>();
        foreach (var chunk in kbChunks)
        {
            var storedVector = JsonSerializer.Deserialize<float[]>(chunk.EmbeddingJson);
            var score = _embeddingService.CosineSimilarity(queryVector, storedVector!);
            results.Add((chunk, score));
        }

        return results
            .OrderByDescending(x => x.score)
            .Take(topK)
            .Select(x => new CodeSearchResult
            {
                FilePath = x.chunk.FilePath,
                Content = x.chunk.Content,
                Score = x.score,
                LineStart = x.chunk.LineStart,
                LineEnd = x.chunk.LineEnd
            })
            .ToList();
    }

    /// <summary>
    /// Split markdown by ## headings into chunks.
    /// </summary>
    private static List<CodeChunkInfo> SplitMarkdownSections(string content)
    {
        var lines = content.Split('\n');
        var chunks = new List<CodeChunkInfo>();
        var currentContent = new StringBuilder();
        var startLine = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            // Only level-two headings start a section: "# Title" and "### Sub" do not, and a "## "
            // heading before any text opens the first section instead of emitting an empty one.
            if (lines[i].StartsWith("## ") && currentContent.Length > 0)
            {
                chunks.Add(new CodeChunkInfo
                {
                    Content = currentContent.ToString().Trim(),
                    StartLine = startLine + 1,
                    EndLine = i
                });
                currentContent.Clear();
                startLine = i;
            }

            // The heading line itself goes into the new section, so every section after the first
            // begins with its "## " line.
            currentContent.AppendLine(lines[i]);
        }

        // Whatever follows the last heading, or the whole text when there is none, becomes the
        // final section ending at the last line.
        if (currentContent.Length > 0)
        {
            chunks.Add(new CodeChunkInfo
            {
                Content = currentContent.ToString().Trim(),
                StartLine = startLine + 1,
                EndLine = lines.Length
            });
        }

        return chunks;
    }

    public async Task<List<CodeSearchResult>> SearchSimilarAsync(string filePath, int topK = 5)
    {
        if (_db is null)
            throw new InvalidOperationException("Call InitializeAsync first");

        // Only one row of the source file serves as the reference, whichever the query returns
        // first; an unindexed path gives an empty list.
        var sourceChunk = _db.Table<CodeChunk>().FirstOrDefault(c => c.FilePath == filePath);
        if (sourceChunk is null)
            return new List<CodeSearchResult>();

        var sourceVector = JsonSerializer.Deserialize<float[]>(sourceChunk.EmbeddingJson);

        var results = new List<(CodeChunk chunk, float score)>();
        // Every chunk of other files is a candidate, knowledge rows included; the source file's
        // own chunks are excluded.
        var chunks = _db.Table<CodeChunk>().Where(c => c.FilePath != filePath).ToList();

        foreach (var chunk in chunks)
        {
            var storedVector = JsonSerializer.Deserialize<float[]>(chunk.EmbeddingJson);
            var score = _embeddingService.CosineSimilarity(sourceVector!, storedVector!);
            results.Add((chunk, score));
        }

        // Unlike the other searches, these results carry no line range, so LineStart and LineEnd
        // keep their defaults.
        return results
            .OrderByDescending(x => x.score)
            .Take(topK)
            .Select(x => new CodeSearchResult
            {
                FilePath = x.chunk.FilePath,
                Content = x.chunk.Content,
                Score = x.score
            })
            .ToList();
    }

    /// <summary>
    /// Compared against an already lower-cased extension, so every entry must be lower case.
    /// </summary>
    private static readonly string[] IndexableExtensions =
    [
        // Code
        ".cs", ".csproj", ".sln",
        // Web
        ".razor", ".cshtml", ".json", ".xml", ".yml", ".yaml", ".config",
        // Build/Config
        ".props", ".targets", ".editorconfig",
        // Frontend
        ".css", ".js", ".ts", ".html",
        // Docs
        ".md", ".txt",
        // F#/VB
        ".fs", ".fsx", ".fsproj", ".vb", ".vbproj"
    ];

    /// <summary>
    /// Each entry matches as a run of path segments; a multi-segment entry like "wwwroot/lib" only
    /// matches that exact nesting.
    /// </summary>
    private static readonly string[] ExcludedDirs =
    [
        "obj", "bin", ".git", ".vs", "node_modules",
        "wwwroot/lib", "packages", "TestResults", ".draromex"
    ];

    private static readonly string[] ExcludedFileNames =
    [
        "package-lock.json", "yarn.lock", "pnpm-lock.yaml",
        ".DS_Store", "Thumbs.db"
    ];

    /// <summary>
    /// The exclusion lists use exact text matching on the path relative to the project root, so
    /// the folders above the root do not count.
    /// </summary>
    private static List<string> DiscoverFiles(string projectPath)
    {
        // Walks the whole tree, excluded folders included, and filters afterwards, so large
        // ignored folders are still enumerated.
        var allFiles = Directory.GetFiles(projectPath, "*.*", SearchOption.AllDirectories);
        var filtered = new List<string>();

        foreach (var file in allFiles)
        {
            // Skip excluded directories
            var relativePath = "/" + Path.GetRelativePath(projectPath, file).Replace('\\', '/');
            var skip = false;
            // The leading "/" lets top-level folders match too: "obj\Debug\a.cs" becomes
            // "/obj/Debug/a.cs", which contains "/obj/".
            foreach (var dir in ExcludedDirs)
            {
                // Matching on "/name/" only hits whole path segments, so a folder such as
                // "objects" is kept.
                if (relativePath.Contains($"/{dir}/"))
                {
                    skip = true;
                    break;
                }
            }
            if (skip) continue;

            // Skip excluded file names
            var fileName = Path.GetFileName(file);
            if (ExcludedFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase)) continue;

            // Check extension
            var ext = Path.GetExtension(file).ToLowerInvariant();
            // Files with no extension are skipped; a dot file such as ".editorconfig" has its
            // whole name as its extension, which is on the list.
            if (string.IsNullOrEmpty(ext) || !IndexableExtensions.Contains(ext)) continue;

            // Skip very large files (> 512KB probably not useful to index)
            var info = new FileInfo(file);
            // 524,288 bytes is 512 × 1024, so files over 512 KiB are left out.
            if (info.Length > 524_288) continue;

            filtered.Add(file);
        }

        return filtered;
    }

    /// <summary>
    /// Smart chunking that understands code structure.
    /// For .cs: splits on class/method boundaries.
    /// For .razor/.cshtml: splits on @code, @page, @section boundaries.
    /// For other files: line-based chunking.
    /// </summary>
    private List<CodeChunkInfo> ChunkCode(string content, string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        var lines = content.Split('\n');

        // Project, solution and config files stay a single chunk however long; anything else, such
        // as .md, .js or .txt, falls to 60-line blocks.
        return ext switch
        {
            ".cs" => ChunkCSharp(content, lines),
            ".razor" or ".cshtml" => ChunkRazor(content, lines),
            ".props" or ".csproj" or ".fsproj" or ".vbproj" or ".sln" or ".targets" => ChunkAsWhole(content, lines),
            _ when ext is ".config" or ".xml" or ".yml" or ".json" or ".yaml" => ChunkAsWhole(content, lines),
            _ => ChunkByLines(content, lines, 60)
        };
    }

    private static List<CodeChunkInfo> ChunkCSharp(string content, string[] lines)
    {
        // Split on class/method declarations
        var chunks = new List<CodeChunkInfo>();
        var current = new StringBuilder();
        var chunkStart = 0;
        // Type headers must begin with an access modifier: "public sealed class Foo" matches, a
        // bare "class Foo" does not.
        var typeDeclaration = new Regex(@"^\s*(public|private|protected|internal)\s+(static\s+|abstract\s+|sealed\s+|partial\s+)*(class|struct|record|interface|enum)\s+", RegexOptions.Compiled);
        // Matches any access-modified line with "(" or "{" after the first token, so methods,
        // constructors and properties like "public int X { get; set; }" count, while a field such
        // as "private int _x;" does not.
        var memberDeclaration = new Regex(@"^\s*(public|private|protected|internal)\s+(static\s+|virtual\s+|override\s+|abstract\s+|async\s+)*\S+.*[\(\{]", RegexOptions.Compiled);

        for (int i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimStart();
            var isNewDeclaration = typeDeclaration.IsMatch(lines[i]) || memberDeclaration.IsMatch(lines[i])
                || trimmed.StartsWith("namespace ") || trimmed.StartsWith("#region ");

            // Start a new chunk at class/method/namespace/region boundaries if current chunk is big enough
            if (isNewDeclaration && current.Length > 100)
            {
                // current.Length counts characters, not lines: a boundary only splits once more
                // than 100 characters have built up, so short using blocks and headers join the
                // next declaration's chunk.
                chunks.Add(new CodeChunkInfo
                {
                    Content = current.ToString(),
                    StartLine = chunkStart + 1,
                    EndLine = i
                });
                current.Clear();
                chunkStart = i;
            }

            current.AppendLine(lines[i]);

            // Also split if chunk is getting too big (> 200 lines)
            if (i - chunkStart >= 200 && current.Length > 0)
            {
                chunks.Add(new CodeChunkInfo
                {
                    Content = current.ToString(),
                    StartLine = chunkStart + 1,
                    EndLine = i + 1
                });
                current.Clear();
                chunkStart = i + 1;
            }
        }

        // Lines left after the last cut form the final chunk; an empty file still yields one,
        // since appending its single empty line adds a newline.
        if (current.Length > 0)
        {
            chunks.Add(new CodeChunkInfo
            {
                Content = current.ToString(),
                StartLine = chunkStart + 1,
                EndLine = lines.Length
            });
        }

        return chunks;
    }

    /// <summary>
    /// Same scheme as ChunkCSharp, with Razor boundaries and a forced cut after 151 lines instead
    /// of 201.
    /// </summary>
    private static List<CodeChunkInfo> ChunkRazor(string content, string[] lines)
    {
        var chunks = new List<CodeChunkInfo>();
        var current = new StringBuilder();
        var chunkStart = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            // A tag starting with an upper-case letter, e.g. "<EditForm", counts as a component
            // boundary; "<div", "</EditForm>" and "<!--" do not.
            var trimmed = lines[i].TrimStart();

            // Split at Razor directives that start new sections
            var isNewSection = trimmed.StartsWith("@code") || trimmed.StartsWith("@page") ||
                               trimmed.StartsWith("@section") || trimmed.StartsWith("@functions") ||
                               trimmed.StartsWith("@inject") || (trimmed.StartsWith("<") && !trimmed.StartsWith("</") && !trimmed.StartsWith("<!") && trimmed.Length > 1 && char.IsUpper(trimmed[1]));

            if (isNewSection && current.Length > 100)
            {
                chunks.Add(new CodeChunkInfo
                {
                    Content = current.ToString(),
                    StartLine = chunkStart + 1,
                    EndLine = i
                });
                current.Clear();
                chunkStart = i;
            }

            current.AppendLine(lines[i]);

            if (i - chunkStart >= 150 && current.Length > 0)
            {
                chunks.Add(new CodeChunkInfo
                {
                    Content = current.ToString(),
                    StartLine = chunkStart + 1,
                    EndLine = i + 1
                });
                current.Clear();
                chunkStart = i + 1;
            }
        }

        if (current.Length > 0)
        {
            chunks.Add(new CodeChunkInfo
            {
                Content = current.ToString(),
                StartLine = chunkStart + 1,
                EndLine = lines.Length
            });
        }

        return chunks;
    }

    /// <summary>
    /// The chunk keeps the text exactly as read, line endings included, with a range from 1 to the
    /// number of '\n'-separated pieces.
    /// </summary>
    private static List<CodeChunkInfo> ChunkAsWhole(string content, string[] lines)
    {
        return new List<CodeChunkInfo>
        {
            new()
            {
                Content = content,
                StartLine = 1,
                EndLine = lines.Length
            }
        };
    }

    private static List<CodeChunkInfo> ChunkByLines(string content, string[] lines, int linesPerChunk)
    {
        var chunks = new List<CodeChunkInfo>();

        // Fixed blocks ignore structure: 130 lines at 60 per chunk give 1-60, 61-120 and 121-130.
        for (int i = 0; i < lines.Length; i += linesPerChunk)
        {
            // Lines are rejoined with '\n', so content keeps any '\r' from CRLF files but has no
            // trailing newline.
            var chunkContent = string.Join('\n', lines[i..Math.Min(i + linesPerChunk, lines.Length)]);
            chunks.Add(new CodeChunkInfo
            {
                Content = chunkContent,
                StartLine = i + 1,
                EndLine = Math.Min(i + linesPerChunk, lines.Length)
            });
        }

        return chunks;
    }
}
