/*
 * Runs git diff in a fixed working directory, optionally for staged changes only and for a single
 * path, and returns the text capped at a fixed length. A non-zero exit becomes an error result,
 * and empty output becomes a fixed message.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DraroMex.Core.Protocol;

namespace DraroMex.Tools.Git;

/// <summary>
/// Tool for showing git diff of staged or unstaged changes.
/// </summary>
public class GitDiffTool : IToolHandler
{
    private readonly string _workingDirectory;

    /// <summary>Maximum characters of diff output to include in results</summary>
    private const int MaxDiffLength = 6000;

    public string Name => "git_diff";
    public string Description =>
        "Show git diff of changes (unstaged by default, or staged with staged=true)";

    public GitDiffTool(string workingDirectory)
    {
        _workingDirectory = workingDirectory;
    }

    public async Task<ToolResult> ExecuteAsync(
        Dictionary<string, object> parameters,
        CancellationToken ct = default)
    {
        try
        {
            var arguments = "diff";

            // Staged or unstaged
            var staged = false;
            // staged is honoured only as a bool or as a string equal to "true" in any case; any
            // other value or type leaves it false.
            if (parameters.TryGetValue("staged", out var stagedVal))
            {
                if (stagedVal is bool b) staged = b;
                else if (stagedVal is string s) staged = s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            if (staged)
                arguments += " --staged";

            // Optional file path
            if (parameters.TryGetValue("path", out var pathVal) &&
                !string.IsNullOrWhiteSpace(pathVal?.ToString()))
            {
                // The quoted path follows -- so git reads it as a path even if it begins with a
                // dash or contains spaces.
                arguments += $" -- {GitHelper.QuoteArgument(pathVal!.ToString()!)}";
            }

            var (exitCode, output, error) = await GitHelper.RunGitAsync(arguments, _workingDirectory, ct);

            if (exitCode != 0)
                return new ToolResult { Success = false, Error = $"git diff failed: {error}" };

            // Output that is only whitespace is treated the same as no output.
            if (string.IsNullOrWhiteSpace(output))
                return new ToolResult { Success = true, Content = "No differences found." };

            // Truncate if too long
            if (output.Length > MaxDiffLength)
            {
                // The limit counts characters, not bytes: a 10000-character diff keeps its first
                // 6000 and ends with a note that 4000 chars were omitted.
                output = output[..MaxDiffLength] + $"\n... [truncated, {output.Length - MaxDiffLength} chars omitted]";
            }

            return new ToolResult { Success = true, Content = output };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = $"git_diff error: {ex.Message}" };
        }
    }
}
