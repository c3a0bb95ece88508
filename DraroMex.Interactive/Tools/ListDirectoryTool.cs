/*
 * Returns a text listing of up to 15 subdirectories and then up to 20 files for a path that must
 * first pass PathValidator against the tool's base directory. Every outcome, including validation
 * failure, a missing directory or an I/O error, comes back as a ToolResult rather than an
 * exception.
 */
using DraroMex.Core.Protocol;
using DraroMex.Tools.Security;

namespace DraroMex.Interactive.Tools;

/// <summary>
/// Tool for listing directory contents.
/// </summary>
public class ListDirectoryTool : IToolHandler
{
    /// <summary>
    /// Fixed at construction; when no directory is given, the current directory at that moment is
    /// captured and later changes to it are not seen.
    /// </summary>
    private readonly string _baseDir;

    public string Name => "list_directory";
    public string Description => "Lists files and directories";

    public ListDirectoryTool(string? baseDir = null)
    {
        _baseDir = baseDir ?? Directory.GetCurrentDirectory();
    }

    public Task<ToolResult> ExecuteAsync(Dictionary<string, object?> parameters, CancellationToken ct = default)
    {
        // A missing or null path becomes ".", which then goes through the same checks.
        var path = parameters.GetValueOrDefault("path")?.ToString() ?? ".";

        if (!PathValidator.IsPathSafe(path, _baseDir, out var error))
        {
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = $"Security: {error}"
            });
        }

        var dirPath = PathValidator.ResolveSafe(path, _baseDir);

        // Covers errors raised while enumerating, such as denied access, which become an error
        // result.
        try
        {
            if (!Directory.Exists(dirPath))
            {
                return Task.FromResult(new ToolResult
                {
                    Success = false,
                    Error = $"Directory not found"
                });
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Directory: {dirPath}");
            sb.AppendLine();

            // Entries past the first 15 are dropped without any marker; order is whatever the file
            // system returns.
            var dirs = Directory.GetDirectories(dirPath).Take(15);
            foreach (var d in dirs)
            {
                // Lines look like "[DIR]  src/"; files follow as "[FILE] name".
                sb.AppendLine($"[DIR]  {Path.GetFileName(d)}/");
            }

            var files = Directory.GetFiles(dirPath).Take(20);
            foreach (var f in files)
            {
                sb.AppendLine($"[FILE] {Path.GetFileName(f)}");
            }

            return Task.FromResult(new ToolResult
            {
                Success = true,
                Content = sb.ToString()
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
