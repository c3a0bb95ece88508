/*
 * Replaces every occurrence of an exact text snippet in one existing file and reports how many
 * were replaced. ExecuteAsync reads the three string parameters and rejects missing ones. It
 * checks the path with PathValidator against the base directory before resolving it. It then reads
 * the whole file, counts ordinal non-overlapping matches, replaces them all in memory and writes
 * the file back. Every failure, including thrown I/O errors, comes back as an unsuccessful
 * ToolResult rather than an exception.
 */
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
/// Tool that edits an existing file by replacing specific content.
/// </summary>
public class EditFileTool : IToolHandler
{
    private readonly ILogger<EditFileTool> _logger;
    private readonly string _baseDir;

    /// <inheritdoc />
    public string Name => "edit_file";

    /// <inheritdoc />
    public string Description => "Edit existing file by replacing specific content";

    /// <summary>
    /// Initializes a new instance of the <see cref="EditFileTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="baseDir">Base directory used to validate paths. Defaults to current directory.</param>
    public EditFileTool(ILogger<EditFileTool> logger, string? baseDir = null)
    {
        _logger = logger;
        // The directory is captured once, at construction; with no base directory given, the
        // process's current directory at that moment is used, so later directory changes do not
        // move it.
        _baseDir = baseDir ?? Directory.GetCurrentDirectory();
    }

    /// <inheritdoc />
    public Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        try
        {
            var path = parameters.GetValueOrDefault("path")?.ToString();
            var oldContent = parameters.GetValueOrDefault("old_content")?.ToString();
            var newContent = parameters.GetValueOrDefault("new_content")?.ToString();

            if (string.IsNullOrEmpty(path))
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: path" });

            // An empty old_content is rejected like a missing one; an empty new_content is allowed.
            if (string.IsNullOrEmpty(oldContent))
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: old_content" });

            if (newContent == null)
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: new_content" });

            if (!PathValidator.IsPathSafe(path, _baseDir, out var error))
                return Task.FromResult(new ToolResult { Success = false, Error = $"Security: {error}" });

            var fullPath = PathValidator.ResolveSafe(path, _baseDir);

            if (!File.Exists(fullPath))
                return Task.FromResult(new ToolResult { Success = false, Error = $"File not found: {path}" });

            var fileContent = File.ReadAllText(fullPath);

            // Failing here leaves the file untouched, and passing it guarantees that the count
            // below is at least one.
            if (!fileContent.Contains(oldContent))
                return Task.FromResult(new ToolResult { Success = false, Error = "old_content not found in file" });

            // Count occurrences
            var occurrenceCount = 0;
            var idx = 0;
            // Each search resumes past the previous match by its full length, so matches never
            // overlap, which is how Replace scans too: in "aaa" with old_content "aa" one match is
            // counted and the file becomes new_content followed by "a". The loop ends because
            // old_content is known to be non-empty.
            while ((idx = fileContent.IndexOf(oldContent, idx, StringComparison.Ordinal)) != -1)
            {
                occurrenceCount++;
                idx += oldContent.Length;
            }

            fileContent = fileContent.Replace(oldContent, newContent);
            // The whole file is rewritten from the in-memory string; nothing is written when any
            // earlier check fails.
            File.WriteAllText(fullPath, fileContent);
            _logger.LogInformation("Edited {Path}: {Count} replacement(s)", path, occurrenceCount);

            return Task.FromResult(new ToolResult { Success = true, Content = $"Replaced {occurrenceCount} occurrence(s) in {path}" });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { Success = false, Error = ex.Message });
        }
    }
}
