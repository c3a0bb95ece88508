/*
 * Summarises git status for a fixed working directory by running git twice through GitHelper, once
 * for the current branch name and once for porcelain status. The porcelain lines are sorted into
 * staged, modified, deleted and untracked lists. Each non-empty list is printed as its own section
 * after the branch line. Only a failing status call produces an error result; a failing branch
 * call just shows an unknown branch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DraroMex.Core.Protocol;

namespace DraroMex.Tools.Git;

/// <summary>
/// Tool for getting current git status information.
/// Shows branch name, staged/modified/untracked files.
/// </summary>
public class GitStatusTool : IToolHandler
{
    private readonly string _workingDirectory;

    public string Name => "git_status";
    public string Description => "Get current git status: branch name, modified, staged, and untracked files";

    public GitStatusTool(string workingDirectory)
    {
        _workingDirectory = workingDirectory;
    }

    public async Task<ToolResult> ExecuteAsync(
        Dictionary<string, object> parameters,
        CancellationToken ct = default)
    {
        try
        {
            // Get branch name
            var (branchExit, branchOutput, _) = await GitHelper.RunGitAsync(
                "branch --show-current", _workingDirectory, ct);

            // In detached HEAD, git branch --show-current prints nothing and exits 0, so the
            // branch line is left empty rather than shown as unknown.
            var branch = branchExit == 0 ? branchOutput.Trim() : "(unknown)";

            // Get full status in porcelain format for easier parsing
            var (statusExit, statusOutput, statusError) = await GitHelper.RunGitAsync(
                "status --porcelain", _workingDirectory, ct);

            if (statusExit != 0)
                return new ToolResult { Success = false, Error = $"git status failed: {statusError}" };

            var sb = new StringBuilder();
            sb.AppendLine($"Branch: {branch}");

            if (string.IsNullOrWhiteSpace(statusOutput))
            {
                sb.AppendLine("Working tree clean — no changes.");
                return new ToolResult { Success = true, Content = sb.ToString() };
            }

            var staged = new List<string>();
            var modified = new List<string>();
            var untracked = new List<string>();
            var deleted = new List<string>();

            // Porcelain lines have the form "XY path", where X is the index state, Y the work tree
            // state, and the path starts at column 3. A rename shows its path as "old -> new",
            // which is kept as is.
            foreach (var line in statusOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Length < 3) continue;

                var indexStatus = line[0];
                var workTreeStatus = line[1];
                var filePath = line[3..];

                // Categorize
                if (indexStatus is 'A' or 'D' or 'M' or 'R')
                    staged.Add($"  {indexStatus} {filePath}");

                // One line can fill two lists, so "MM file" is listed as both staged and modified.
                // Untracked "??" entries are recognised only when the work tree column is neither
                // M nor D, and index codes other than A, D, M and R add nothing to staged.
                if (workTreeStatus == 'M')
                    modified.Add($"  {filePath}");
                else if (workTreeStatus == 'D')
                    deleted.Add($"  {filePath}");
                else if (indexStatus == '?')
                    untracked.Add($"  {filePath}");
            }

            // Sections appear in a fixed order (staged, modified, deleted, untracked), each
            // preceded by a blank line and carrying its count.
            if (staged.Count > 0)
            {
                sb.AppendLine($"\nStaged ({staged.Count}):");
                staged.ForEach(f => sb.AppendLine(f));
            }

            if (modified.Count > 0)
            {
                sb.AppendLine($"\nModified ({modified.Count}):");
                modified.ForEach(f => sb.AppendLine(f));
            }

            if (deleted.Count > 0)
            {
                sb.AppendLine($"\nDeleted ({deleted.Count}):");
                deleted.ForEach(f => sb.AppendLine(f));
            }

            if (untracked.Count > 0)
            {
                sb.AppendLine($"\nUntracked ({untracked.Count}):");
                untracked.ForEach(f => sb.AppendLine(f));
            }

            return new ToolResult { Success = true, Content = sb.ToString() };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = $"git_status error: {ex.Message}" };
        }
    }
}
