/*
 * Writes text to a file whose path must be non-empty and pass PathValidator against the base
 * directory, creating missing parent folders first. Validation failures and I/O errors are
 * returned as unsuccessful ToolResults, and success reports the resolved path.
 */
using DraroMex.Core.Protocol;
using DraroMex.Tools.Security;

namespace DraroMex.Interactive.Tools;

/// <summary>
/// Tool for writing content to a file on the filesystem.
/// </summary>
public class WriteFileTool : IToolHandler
{
    private readonly string _baseDir;

    public string Name => "write_file";
    public string Description => "Writes content to a file";

    /// <summary>
    /// Unlike the read and list tools, a base directory must be supplied.
    /// </summary>
    public WriteFileTool(string baseDir)
    {
        _baseDir = baseDir;
    }

    public Task<ToolResult> ExecuteAsync(Dictionary<string, object?> parameters, CancellationToken ct = default)
    {
        var path = parameters.GetValueOrDefault("path")?.ToString();
        var content = parameters.GetValueOrDefault("content")?.ToString();

        if (string.IsNullOrEmpty(path))
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = "Missing required parameter: path"
            });
        }

        // Only null is rejected; an empty string is allowed and writes an empty file.
        if (content is null)
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = "Missing required parameter: content"
            });
        }

        // Validate path with sandbox
        if (!PathValidator.IsPathSafe(path, _baseDir, out var pathError))
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = $"Security: {pathError}"
            });
        }

        var filePath = PathValidator.ResolveSafe(path, _baseDir);

        try
        {
            var dir = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path, in which case no folder is created.
            if (dir is not null)
            {
                // Creates every missing parent level in one call and does nothing if the folder
                // exists.
                Directory.CreateDirectory(dir);
            }

            // Replaces any existing file completely.
            File.WriteAllText(filePath, content);
            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = $"File written: {filePath}"
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = ex.Message
            });
        }
    }
}
