/*
 * Stages files and creates a git commit in a fixed working directory by running the git executable
 * through GitHelper. ExecuteAsync requires a non-blank message and builds either an explicit path
 * list or add -A. It runs git add, and runs git commit with the quoted message only when add exits
 * with 0. A commit that fails only because nothing changed is reported as success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraroMex.Core.Protocol;

namespace DraroMex.Tools.Git;

/// <summary>
/// Tool for staging and committing changes to git.
/// Supports specifying which files to stage or staging all changes.
/// </summary>
public class GitCommitTool : IToolHandler
{
    private readonly string _workingDirectory;

    public string Name => "git_commit";
    public string Description =>
        "Stage and commit changes to git. " +
        "Specify files to stage specific files, or omit to stage all changes (git add -A).";

    public GitCommitTool(string workingDirectory)
    {
        _workingDirectory = workingDirectory;
    }

    public async Task<ToolResult> ExecuteAsync(
        Dictionary<string, object> parameters,
        CancellationToken ct = default)
    {
        try
        {
            // A missing value, a null value or one that is whitespace only fails this check, so
            // the message used below is never blank.
            if (!parameters.TryGetValue("message", out var messageVal) ||
                string.IsNullOrWhiteSpace(messageVal?.ToString()))
                return new ToolResult { Success = false, Error = "Parameter 'message' is required" };

            var message = messageVal.ToString()!;

            // Determine files to stage
            string addArgs;
            if (parameters.TryGetValue("files", out var filesVal) && filesVal != null)
            {
                var filesStr = filesVal.ToString()!.Trim();
                if (!string.IsNullOrEmpty(filesStr))
                {
                    // Only commas separate paths, so a path containing a space stays one argument.
                    var paths = filesStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // Each path is quoted on its own so that spaces or quotes inside it survive;
                    // for files "a.txt, my file.cs" git receives two separate path arguments.
                    var quotedPaths = string.Join(" ", Array.ConvertAll(paths, f => GitHelper.QuoteArgument(f)));
                    // The -- tells git that everything after it is a path, even one that starts
                    // with a dash.
                    addArgs = $"add -- {quotedPaths}";
                }
                else
                {
                    // A files value that is empty or only whitespace falls back to staging
                    // everything, the same as omitting it.
                    addArgs = "add -A";
                }
            }
            else
            {
                addArgs = "add -A";
            }

            // Stage changes
            var (addExit, _, addError) = await GitHelper.RunGitAsync(addArgs, _workingDirectory, ct);
            if (addExit != 0)
                return new ToolResult { Success = false, Error = $"git add failed: {addError}" };

            // Quote message as a single argument
            var safeMessage = GitHelper.QuoteArgument(message);

            // Commit
            var (commitExit, commitOutput, commitError) = await GitHelper.RunGitAsync(
                $"commit -m {safeMessage}", _workingDirectory, ct);

            // git reports a clean tree with a non-zero exit, so both streams are searched for that
            // phrase before the exit code is treated as a failure.
            if (commitExit != 0)
            {
                // "nothing to commit" is not really an error
                if (commitOutput.Contains("nothing to commit") || commitError.Contains("nothing to commit"))
                    return new ToolResult { Success = true, Content = "Nothing to commit — working tree clean." };

                return new ToolResult { Success = false, Error = $"git commit failed: {commitError}\n{commitOutput}" };
            }

            var sb = new StringBuilder();
            sb.AppendLine("Commit successful.");
            sb.AppendLine(commitOutput.Trim());
            return new ToolResult { Success = true, Content = sb.ToString() };
        }
        catch (Exception ex)
        {
            // Cancellation through ct also surfaces here as an exception and is returned as an
            // error result.
            return new ToolResult { Success = false, Error = $"git_commit error: {ex.Message}" };
        }
    }
}
