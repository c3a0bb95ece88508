using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;
using DraroMex.Tools.Shell;

namespace DraroMex.Tools.DotNet;

/// <summary>
/// Tool that runs <c>dotnet build</c> on a project, solution or folder and reports compiler errors.
/// </summary>
public class BuildTool : IToolHandler
{
    private const int TailLines = 40;
    private readonly ILogger<BuildTool> _logger;

    /// <inheritdoc />
    public string Name => "dotnet_build";

    /// <inheritdoc />
    public string Description => "Build the .NET project";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties =
        {
            ["path"] = new() { Description = "Path to .csproj, .sln or folder" },
            ["configuration"] = new() { Description = "Debug (default) or Release" }
        },
        Required = { "path" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="BuildTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public BuildTool(ILogger<BuildTool> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        try
        {
            var path = parameters.GetValueOrDefault("path")?.ToString();
            if (string.IsNullOrEmpty(path))
                return new ToolResult { Success = false, Error = "Missing required parameter: path" };

            var fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
                return new ToolResult { Success = false, Error = $"Path not found: {path}" };

            var configuration = parameters.GetValueOrDefault("configuration")?.ToString();
            if (string.IsNullOrWhiteSpace(configuration))
                configuration = "Debug";

            _logger.LogInformation("Building {Path} ({Configuration})", fullPath, configuration);
            var (exitCode, output, error, _) = await ProcessRunner.RunAsync(
                "dotnet", ["build", fullPath, "-c", configuration, "-nologo", "-tl:off"], WorkingDirectoryOf(fullPath), null, ct);

            var all = output + error;
            if (exitCode == 0)
                return new ToolResult { Success = true, Content = Tail(all, TailLines) };

            var errors = ErrorLines(all);
            return new ToolResult
            {
                Success = false,
                Content = Tail(all, TailLines),
                Error = errors.Length > 0 ? errors : $"Build failed with exit code {exitCode}"
            };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// The distinct lines of build output that report an error (MSBuild repeats them in its summary).
    /// </summary>
    internal static string ErrorLines(string output) =>
        string.Join(Environment.NewLine, output.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Contains(": error ", StringComparison.OrdinalIgnoreCase))
            .Distinct());

    /// <summary>
    /// The folder to run dotnet in: the path itself for a folder, its parent for a file.
    /// </summary>
    internal static string WorkingDirectoryOf(string fullPath) =>
        Directory.Exists(fullPath) ? fullPath : Path.GetDirectoryName(fullPath)!;

    private static string Tail(string text, int lines)
    {
        var all = text.TrimEnd().Split('\n');
        return string.Join('\n', all.Skip(Math.Max(0, all.Length - lines)));
    }
}
