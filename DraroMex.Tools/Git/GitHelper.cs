using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraroMex.Tools.Git;

/// <summary>
/// Helper class for running git commands via Process.
/// Provides a unified way to execute git commands and capture their output.
/// </summary>
public static class GitHelper
{
    /// <summary>
    /// Runs a git command and returns (exitCode, stdout, stderr).
    /// </summary>
    public static async Task<(int exitCode, string output, string error)> RunGitAsync(
        string arguments,
        string workingDirectory,
        CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "git",
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(psi);
        if (process == null)
            return (-1, "", "Failed to start git process");

        // Both streams are read concurrently before waiting for exit, so a full pipe buffer on one
        // stream cannot stall the process.
        var outputTask = process.StandardOutput.ReadToEndAsync(ct);
        var errorTask = process.StandardError.ReadToEndAsync(ct);
        var output = await outputTask;
        var error = await errorTask;
        await process.WaitForExitAsync(ct);

        // ExitCode is read only after WaitForExitAsync, when it is available.
        return (process.ExitCode, output, error);
    }

    /// <summary>
    /// Quotes a value so that it is passed to the process as exactly one argument.
    /// </summary>
    public static string QuoteArgument(string value)
    {
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        // Backslashes are counted, not emitted, until the next character shows whether they
        // precede a quote.
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            if (c == '"')
            {
                // Backslashes before a quote are doubled and one more escapes the quote itself,
                // e.g. a\" becomes a\\\".
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
            }
            else
            {
                sb.Append('\\', backslashes);
                sb.Append(c);
            }
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote, e.g. dir\
        // becomes "dir\\".
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
