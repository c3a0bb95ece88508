using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;
using DraroMex.Tools.Security;

namespace DraroMex.Tools.FileEditing;

/// <summary>
/// Tool that deletes lines from a file by line range or by content match.
/// </summary>
public class DeleteLinesTool : IToolHandler
{
    private readonly ILogger<DeleteLinesTool> _logger;
    private readonly string _baseDir;

    /// <inheritdoc />
    public string Name => "delete_lines";

    /// <inheritdoc />
    public string Description => "Delete lines from a file by range or content match";

    /// <summary>
    /// Initializes a new instance of the <see cref="DeleteLinesTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="baseDir">Base directory used to validate paths. Defaults to current directory.</param>
    public DeleteLinesTool(ILogger<DeleteLinesTool> logger, string? baseDir = null)
    {
        _logger = logger;
        _baseDir = baseDir ?? Directory.GetCurrentDirectory();
    }

    /// <inheritdoc />
    public Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        try
        {
            var path = parameters.GetValueOrDefault("path")?.ToString();

            if (string.IsNullOrEmpty(path))
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: path" });

            if (!PathValidator.IsPathSafe(path, _baseDir, out var error))
                return Task.FromResult(new ToolResult { Success = false, Error = $"Security: {error}" });

            var fullPath = PathValidator.ResolveSafe(path, _baseDir);

            if (!File.Exists(fullPath))
                return Task.FromResult(new ToolResult { Success = false, Error = $"File not found: {path}" });

            // Lines are read without their endings and rewritten with the platform newline, which
            // can change the file's line endings and always adds a final newline.
            var lines = File.ReadAllLines(fullPath).ToList();
            var originalCount = lines.Count;

            // Variant 1: content_match — remove all lines containing the pattern
            if (parameters.TryGetValue("content_match", out var matchObj) && matchObj != null)
            {
                var pattern = matchObj.ToString()!;
                // Matching is a case-sensitive substring test, and every matching line is removed.
                lines.RemoveAll(l => l.Contains(pattern));
            }
            // Variant 2: line range
            else if (parameters.TryGetValue("start_line", out var startObj))
            {
                // Input lines are 1-based, so start_line 1 becomes index 0.
                var startIndex = Convert.ToInt32(startObj) - 1;
                // With no end_line only the single start line is removed.
                var endIndex = parameters.TryGetValue("end_line", out var endObj)
                    ? Convert.ToInt32(endObj) - 1
                    : startIndex;

                // A range that starts past the end deletes nothing; otherwise out-of-range lines are
                // clamped, e.g. start 8 and end 80 on a 10-line file removes lines 8 to 10.
                if (startIndex >= lines.Count)
                    return Task.FromResult(new ToolResult { Success = true, Content = $"Deleted 0 line(s) from {path}: line {startIndex + 1} is past the end ({lines.Count} lines)" });
                startIndex = Math.Clamp(startIndex, 0, lines.Count - 1);
                // End is clamped to at least start, so a reversed range removes just the start
                // line.
                endIndex = Math.Clamp(endIndex, startIndex, lines.Count - 1);

                lines.RemoveRange(startIndex, endIndex - startIndex + 1);
            }
            else
            {
                return Task.FromResult(new ToolResult { Success = false, Error = "Specify start_line/end_line or content_match" });
            }

            // The count is taken from the list size, so it is correct for both variants.
            var deletedCount = originalCount - lines.Count;
            File.WriteAllLines(fullPath, lines);
            _logger.LogInformation("Deleted {Count} line(s) from {Path}", deletedCount, path);

            return Task.FromResult(new ToolResult { Success = true, Content = $"Deleted {deletedCount} line(s) from {path}" });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { Success = false, Error = ex.Message });
        }
    }
}
