/*
 * Runs dotnet test on a file or folder and summarizes the TRX results it writes. Each call uses a
 * fresh temporary results folder, so only this run is counted, and the folder is removed in
 * finally. When no results exist and the exit code is nonzero, the run is reported as a build
 * failure with its error lines. Otherwise outcomes are counted and each failed test is listed with
 * its message. Success needs exit code 0 and no failed tests.
 */
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;
using DraroMex.Tools.Shell;

namespace DraroMex.Tools.DotNet;

/// <summary>
/// Tool that runs <c>dotnet test</c> and reports passed, failed, skipped and total counts with the
/// name and message of each failed test, read from the TRX results the run writes.
/// </summary>
public class DotNetTestTool : IToolHandler
{
    private readonly ILogger<DotNetTestTool> _logger;

    /// <inheritdoc />
    public string Name => "dotnet_test";

    /// <inheritdoc />
    public string Description => "Run .NET tests and get structured results (passed/failed/skipped counts and failure details)";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties =
        {
            ["path"] = new() { Description = "Path to .csproj, .sln, or test project" },
            ["configuration"] = new() { Description = "Debug (default) or Release" },
            ["filter"] = new() { Description = "Test filter expression (e.g. 'FullyQualifiedName~MyTest')" }
        },
        Required = { "path" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="DotNetTestTool"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public DotNetTestTool(ILogger<DotNetTestTool> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        // A new GUID per call keeps concurrent runs from reading each other's files. The folder is
        // not created here; only the test run writes into it.
        var resultsDir = Path.Combine(Path.GetTempPath(), "draromex-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            var path = parameters.GetValueOrDefault("path")?.ToString();
            if (string.IsNullOrEmpty(path))
                return new ToolResult { Success = false, Error = "Missing required parameter: path" };

            var fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
                return new ToolResult { Success = false, Error = $"Path not found: {path}" };

            var configuration = parameters.GetValueOrDefault("configuration")?.ToString();
            var filter = parameters.GetValueOrDefault("filter")?.ToString();
            // Example: path tests/A.csproj with no configuration gives test <full path> -c Debug
            // -nologo -tl:off --logger trx --results-directory <folder>.
            List<string> args = ["test", fullPath, "-c", string.IsNullOrWhiteSpace(configuration) ? "Debug" : configuration,
                "-nologo", "-tl:off", "--logger", "trx", "--results-directory", resultsDir];
            if (!string.IsNullOrWhiteSpace(filter))
                args.AddRange(["--filter", filter]);

            _logger.LogInformation("Testing {Path}", fullPath);
            // The process runs in the directory BuildTool.WorkingDirectoryOf picks for the path.
            // The fourth returned value is not used.
            var (exitCode, output, error, _) = await ProcessRunner.RunAsync(
                "dotnet", args, BuildTool.WorkingDirectoryOf(fullPath), null, ct);

            // The folder is missing when no results were written. Files are searched recursively,
            // and results from several TRX files, one per test project, are merged. Elements match
            // by local name, whatever XML namespace the TRX uses.
            var results = Directory.Exists(resultsDir)
                ? Directory.GetFiles(resultsDir, "*.trx", SearchOption.AllDirectories)
                    .SelectMany(f => XDocument.Load(f).Descendants().Where(e => e.Name.LocalName == "UnitTestResult"))
                    .ToList()
                : [];

            // A nonzero exit with results still falls through to counting. Exit code 0 with no
            // results reports "Total: 0" as success.
            if (results.Count == 0 && exitCode != 0)
            {
                var errors = BuildTool.ErrorLines(output + error);
                return new ToolResult
                {
                    Success = false,
                    Content = (output + error).Trim(),
                    Error = errors.Length > 0 ? "Build failed:\n" + errors : $"dotnet test failed with exit code {exitCode}"
                };
            }

            // Outcomes outside these lists count only toward Total. Example: 3 Passed, 1 Failed
            // and 1 NotExecuted give "Passed: 3, Failed: 1, Skipped: 1, Total: 5".
            var failed = results.Where(r => (string?)r.Attribute("outcome") is "Failed" or "Error" or "Timeout" or "Aborted").ToList();
            var passed = results.Count(r => (string?)r.Attribute("outcome") == "Passed");
            var skipped = results.Count(r => (string?)r.Attribute("outcome") is "NotExecuted" or "Inconclusive");

            var sb = new StringBuilder();
            sb.AppendLine($"Passed: {passed}, Failed: {failed.Count}, Skipped: {skipped}, Total: {results.Count}");
            if (failed.Count > 0)
                sb.AppendLine("Failed tests:");
            foreach (var test in failed)
            {
                // The first Message element of a failed test is used. Each of its lines is
                // indented by two spaces under the test name.
                var message = test.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value.Trim();
                sb.AppendLine($"- {(string?)test.Attribute("testName")}");
                if (!string.IsNullOrEmpty(message))
                    sb.AppendLine("  " + message.Replace("\n", "\n  "));
            }

            // A nonzero exit with no failed results still fails, and the error then gives the exit
            // code.
            var success = exitCode == 0 && failed.Count == 0;
            return new ToolResult
            {
                Success = success,
                Content = sb.ToString(),
                Error = success ? null : failed.Count > 0 ? $"{failed.Count} test(s) failed" : $"dotnet test failed with exit code {exitCode}"
            };
        }
        catch (Exception ex)
        {
            return new ToolResult { Success = false, Error = ex.Message };
        }
        finally
        {
            // Cleanup runs on every path, including the early returns for bad parameters.
            if (Directory.Exists(resultsDir))
                Directory.Delete(resultsDir, recursive: true);
        }
    }
}
