/*
 * Runs one shell command for a tool call. It reads the command and an optional subfolder from the
 * parameters, checks the subfolder with PathValidator against the project root fixed at
 * construction, and hands the command to ProcessRunner under cmd.exe or /bin/sh with a time limit.
 * The exit code, stdout and stderr are then folded into one text. Every failure, thrown exceptions
 * included, comes back as an unsuccessful ToolResult.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;
using DraroMex.Tools.Security;

namespace DraroMex.Tools.Shell;

/// <summary>
/// Tool that runs a shell command in the project directory (or a subfolder of it) with a timeout.
/// </summary>
public class RunCommandTool : IToolHandler
{
    private readonly ILogger<RunCommandTool> _logger;
    private readonly string _workingDirectory;
    private readonly int _timeoutSeconds;

    /// <inheritdoc />
    public string Name => "run_command";

    /// <inheritdoc />
    public string Description => "Execute a shell command in the project directory";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties =
        {
            ["command"] = new() { Description = "The command to execute" },
            ["working_directory"] = new() { Description = "Optional subdirectory to run in (relative to project root)" }
        },
        Required = { "command" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="RunCommandTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="workingDirectory">Project root; commands run here or below.</param>
    /// <param name="timeoutSeconds">Seconds after which the command's process tree is killed.</param>
    public RunCommandTool(ILogger<RunCommandTool> logger, string workingDirectory, int timeoutSeconds)
    {
        _logger = logger;
        _workingDirectory = workingDirectory;
        _timeoutSeconds = timeoutSeconds;
    }

    /// <inheritdoc />
    public async Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        try
        {
            var command = parameters.GetValueOrDefault("command")?.ToString();
            if (string.IsNullOrWhiteSpace(command))
                return new ToolResult { Success = false, Error = "Missing required parameter: command" };

            var directory = _workingDirectory;
            var subfolder = parameters.GetValueOrDefault("working_directory")?.ToString();
            if (!string.IsNullOrWhiteSpace(subfolder))
            {
                // A subfolder that fails the check stops the call before any path is resolved or
                // process started, and the validator's message is returned after a Security:
                // prefix.
                if (!PathValidator.IsPathSafe(subfolder, _workingDirectory, out var error))
                    return new ToolResult { Success = false, Error = $"Security: {error}" };
                directory = PathValidator.ResolveSafe(subfolder, _workingDirectory);
                if (!Directory.Exists(directory))
                    return new ToolResult { Success = false, Error = $"Directory not found: {subfolder}" };
            }

            // The whole command is passed as one argument after /c or -c, so pipes, redirection
            // and && inside it are handled by that shell.
            var (shell, flag) = OperatingSystem.IsWindows() ? ("cmd.exe", "/c") : ("/bin/sh", "-c");
            _logger.LogInformation("Running {Command} in {Directory}", command, directory);
            var (exitCode, output, errorOutput, timedOut) = await ProcessRunner.RunAsync(
                shell, [flag, command], directory, TimeSpan.FromSeconds(_timeoutSeconds), ct);

            var sb = new StringBuilder();
            // The first line always gives the status, such as Exit code: 0. After a timeout it
            // says (killed) instead, because the exit code then means nothing. Each stream gets a
            // section only when it produced text.
            sb.AppendLine(timedOut ? "Exit code: (killed)" : $"Exit code: {exitCode}");
            if (output.Length > 0)
                sb.AppendLine("--- stdout ---").Append(output);
            if (errorOutput.Length > 0)
                sb.AppendLine("--- stderr ---").Append(errorOutput);

            // A timeout counts as a failure even when output was captured, and that output is
            // still returned in Content.
            if (timedOut)
                return new ToolResult { Success = false, Content = sb.ToString(), Error = $"Command timed out after {_timeoutSeconds} seconds and was killed" };

            // Any nonzero exit code, such as 1 from a failing build, is a failure, though the full
            // output still goes back.
            return exitCode == 0
                ? new ToolResult { Success = true, Content = sb.ToString() }
                : new ToolResult { Success = false, Content = sb.ToString(), Error = $"Command exited with code {exitCode}" };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = ex.Message };
        }
    }
}
