using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;
using DraroMex.Tools.Security;

namespace DraroMex.Tools.FileEditing;

/// <summary>
/// Tool that appends content to the end of a file.
/// </summary>
public class AppendToFileTool : IToolHandler
{
    private readonly ILogger<AppendToFileTool> _logger;
    private readonly string _baseDir;

    /// <inheritdoc />
    public string Name => "append_to_file";

    /// <inheritdoc />
    public string Description => "Append content to the end of a file";

    /// <summary>
    /// Initializes a new instance of the <see cref="AppendToFileTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="baseDir">Base directory used to validate paths. Defaults to current directory.</param>
    public AppendToFileTool(ILogger<AppendToFileTool> logger, string? baseDir = null)
    {
        _logger = logger;
        // With no base directory, paths are checked against the process working directory at
        // construction time.
        _baseDir = baseDir ?? Directory.GetCurrentDirectory();
    }

    /// <inheritdoc />
    public Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        try
        {
            // Null values and missing keys both become null here.
            var path = parameters.GetValueOrDefault("path")?.ToString();
            var content = parameters.GetValueOrDefault("content")?.ToString();

            if (string.IsNullOrEmpty(path))
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: path" });

            // Content may be empty but not missing; an empty string still ends an unterminated last line.
            if (content == null)
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: content" });

            // The path is validated before it is resolved or touched on disk.
            if (!PathValidator.IsPathSafe(path, _baseDir, out var error))
                return Task.FromResult(new ToolResult { Success = false, Error = $"Security: {error}" });

            var fullPath = PathValidator.ResolveSafe(path, _baseDir);

            // Append never creates a file; the target must already exist.
            if (!File.Exists(fullPath))
                return Task.FromResult(new ToolResult { Success = false, Error = $"File not found: {path}" });

            // A newline is written first only when the file is not empty and does not end with one,
            // so content lands on a new line without leaving a blank one.
            var existing = File.ReadAllText(fullPath);
            File.AppendAllText(fullPath, (existing.Length == 0 || existing.EndsWith('\n') ? "" : Environment.NewLine) + content);
            _logger.LogInformation("Appended to {Path}", path);

            return Task.FromResult(new ToolResult { Success = true, Content = $"Appended content to {path}" });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { Success = false, Error = ex.Message });
        }
    }
}
