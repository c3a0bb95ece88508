/*
 * Replaces text in one existing file, either as a literal ordinal substring or as a .NET regular
 * expression, and reports the match count. ExecuteAsync validates path, search and replace, then
 * checks the path with PathValidator before resolving it. It reads the whole file, counts and
 * replaces in memory, and writes back only when at least one match was found. Invalid patterns,
 * bad parameter values and I/O errors are caught and returned as unsuccessful results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;
using DraroMex.Tools.Security;

namespace DraroMex.Tools.FileEditing;

/// <summary>
/// Tool that finds and replaces text in a file, optionally using regex.
/// </summary>
public class FindAndReplaceTool : IToolHandler
{
    private readonly ILogger<FindAndReplaceTool> _logger;
    private readonly string _baseDir;

    /// <inheritdoc />
    public string Name => "find_and_replace";

    /// <inheritdoc />
    public string Description => "Find and replace text in a file, supports regex";

    /// <summary>
    /// Initializes a new instance of the <see cref="FindAndReplaceTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="baseDir">Base directory used to validate paths. Defaults to current directory.</param>
    public FindAndReplaceTool(ILogger<FindAndReplaceTool> logger, string? baseDir = null)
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
            var search = parameters.GetValueOrDefault("search")?.ToString();
            var replace = parameters.GetValueOrDefault("replace")?.ToString();

            if (string.IsNullOrEmpty(path))
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: path" });

            if (search == null)
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: search" });

            if (replace == null)
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: replace" });

            // Convert.ToBoolean accepts a bool or the strings "true" and "false" in any case, and
            // a null value gives false; any other string throws a FormatException, which the catch
            // turns into an error result.
            var useRegex = parameters.TryGetValue("regex", out var reVal) && Convert.ToBoolean(reVal);

            // An empty plain search would match everywhere without end, so it counts as missing.
            if (search.Length == 0 && !useRegex)
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: search" });

            if (!PathValidator.IsPathSafe(path, _baseDir, out var error))
                return Task.FromResult(new ToolResult { Success = false, Error = $"Security: {error}" });

            var fullPath = PathValidator.ResolveSafe(path, _baseDir);

            if (!File.Exists(fullPath))
                return Task.FromResult(new ToolResult { Success = false, Error = $"File not found: {path}" });

            var fileContent = File.ReadAllText(fullPath);
            string result;
            int matchCount;

            // With regex on, an empty pattern is allowed and matches at every position: on "ab" it
            // counts 3 matches and inserts replace before, between and after the two characters.
            // The replacement is a regex replacement string, so sequences such as $1 refer to
            // captured groups.
            if (useRegex)
            {
                // Both calls run the same pattern over the same input, so the reported count
                // equals the number of replacements made.
                matchCount = Regex.Matches(fileContent, search).Count;
                result = Regex.Replace(fileContent, search, replace);
            }
            else
            {
                // Plain string replace with count
                matchCount = 0;
                var idx = 0;
                // This is a non-overlapping ordinal scan, matching how string.Replace proceeds;
                // the loop terminates because search is known to be non-empty on this path.
                while ((idx = fileContent.IndexOf(search, idx, StringComparison.Ordinal)) != -1)
                {
                    matchCount++;
                    idx += search.Length;
                }
                result = fileContent.Replace(search, replace);
            }

            // Zero matches is reported as a failure, and the file is not rewritten.
            if (matchCount == 0)
                return Task.FromResult(new ToolResult { Success = false, Error = "No matches found" });

            File.WriteAllText(fullPath, result);
            _logger.LogInformation("Replaced {Count} match(es) in {Path}", matchCount, path);

            return Task.FromResult(new ToolResult { Success = true, Content = $"Replaced {matchCount} match(es) in {path}" });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { Success = false, Error = ex.Message });
        }
    }
}
