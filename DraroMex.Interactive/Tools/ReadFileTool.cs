/*
 * Reads a whole file as text for a path that must be non-empty and pass PathValidator against the
 * base directory. Each failure, whether a missing parameter, a rejected path, a missing file or a
 * read error, is returned as an unsuccessful ToolResult.
 */
using DraroMex.Core.Protocol;
using DraroMex.Tools.Security;

namespace DraroMex.Interactive.Tools;

/// <summary>
/// Tool for reading file contents from the filesystem.
/// </summary>
public class ReadFileTool : IToolHandler
{
    /// <summary>
    /// Captured at construction; defaults to the current directory at that moment.
    /// </summary>
    private readonly string _baseDir;

    public string Name => "read_file";
    public string Description => "Reads contents of a file";

    public ReadFileTool(string? baseDir = null)
    {
        _baseDir = baseDir ?? Directory.GetCurrentDirectory();
    }

    public Task<ToolResult> ExecuteAsync(Dictionary<string, object?> parameters, CancellationToken ct = default)
    {
        var path = parameters.GetValueOrDefault("path")?.ToString();

        // Null and empty both fail here, before PathValidator sees the value.
        if (string.IsNullOrEmpty(path))
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = "Missing required parameter: path"
            });
        }

        if (!PathValidator.IsPathSafe(path, _baseDir, out var error))
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = $"Security: {error}"
            });
        }

        var filePath = PathValidator.ResolveSafe(path, _baseDir);

        // Checked outside the try; a file removed after this check fails inside the try and is
        // reported there.
        if (!File.Exists(filePath))
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = $"File not found"
            });
        }

        try
        {
            // Loads the entire file into memory; ReadAllText honours a byte-order mark and
            // otherwise decodes as UTF-8.
            var content = File.ReadAllText(filePath);
            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = content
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
