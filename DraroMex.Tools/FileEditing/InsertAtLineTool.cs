/*
 * Inserts one content string as a new line at a 1-based position in an existing file. It checks
 * the parameters, validates the path against the base directory with PathValidator, and resolves
 * it. It then reads all lines, checks the range, inserts the content and writes the file back.
 * Every error, including exceptions, becomes an unsuccessful result.
 */
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;
using DraroMex.Tools.Security;

namespace DraroMex.Tools.FileEditing;

/// <summary>
/// Tool that inserts content at a 1-based line number, so the content becomes that line.
/// </summary>
public class InsertAtLineTool : IToolHandler
{
    private readonly ILogger<InsertAtLineTool> _logger;
    private readonly string _baseDir;

    /// <inheritdoc />
    public string Name => "insert_at_line";

    /// <inheritdoc />
    public string Description => "Insert content at a specific line number";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties =
        {
            ["path"] = new() { Description = "Path to the file" },
            ["line_number"] = new() { Type = "integer", Description = "Line number (1-based); one past the last line appends" },
            ["content"] = new() { Description = "Content to insert" }
        },
        Required = { "path", "line_number", "content" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="InsertAtLineTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="baseDir">Base directory used to validate paths. Defaults to current directory.</param>
    public InsertAtLineTool(ILogger<InsertAtLineTool> logger, string? baseDir = null)
    {
        _logger = logger;
        // The base directory is fixed at construction; without one, it is the current directory at
        // that moment.
        _baseDir = baseDir ?? Directory.GetCurrentDirectory();
    }

    /// <inheritdoc />
    public Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        try
        {
            var path = parameters.GetValueOrDefault("path")?.ToString();
            var lineObj = parameters.GetValueOrDefault("line_number");
            var content = parameters.GetValueOrDefault("content")?.ToString();

            if (string.IsNullOrEmpty(path))
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: path" });

            if (lineObj == null)
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: line_number" });

            if (content == null)
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: content" });

            // The path is resolved only after IsPathSafe accepts it.
            if (!PathValidator.IsPathSafe(path, _baseDir, out var error))
                return Task.FromResult(new ToolResult { Success = false, Error = $"Security: {error}" });

            var fullPath = PathValidator.ResolveSafe(path, _baseDir);

            if (!File.Exists(fullPath))
                return Task.FromResult(new ToolResult { Success = false, Error = $"File not found: {path}" });

            // An int 5 and the string "5" both convert. Non-numeric text throws and is reported by
            // the catch below.
            var lineNumber = Convert.ToInt32(lineObj);
            var lines = File.ReadAllLines(fullPath).ToList();

            // Line count + 1 appends; anything further would leave a gap, so it is refused.
            if (lineNumber < 1 || lineNumber > lines.Count + 1)
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Error = $"line_number {lineNumber} is out of range: the file has {lines.Count} line(s), use 1 to {lines.Count + 1}"
                });

            // Example: lines a, b, c with line_number 2 become a, content, b, c, and line_number 4
            // appends after c. Content containing line breaks becomes several lines once written.
            lines.Insert(lineNumber - 1, content);
            // The whole file is rewritten, and every line, the last included, ends with the
            // platform newline.
            File.WriteAllLines(fullPath, lines);
            _logger.LogInformation("Inserted at line {Line} of {Path}", lineNumber, path);

            return Task.FromResult(new ToolResult { Success = true, Content = $"Inserted content at line {lineNumber} of {path}" });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { Success = false, Error = ex.Message });
        }
    }
}
