/*
 * Reports on every project file below a directory. It finds .csproj files outside bin and obj
 * folders, sorts them ordinally and loads each as XML. For each project it appends the target
 * frameworks, the C# file count, and the package and project references, using paths relative to
 * the root. A missing directory is an error, while no projects at all is a success with a note. An
 * exception from any project, such as malformed XML, turns the whole report into an error.
 */
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;

namespace DraroMex.Tools.DotNet;

/// <summary>
/// Tool that lists each .csproj below a folder with its target frameworks, package and project
/// references and the number of .cs files it holds.
/// </summary>
public class ProjectAnalyzer : IToolHandler
{
    private readonly ILogger<ProjectAnalyzer> _logger;

    /// <inheritdoc />
    public string Name => "analyze_project";

    /// <inheritdoc />
    public string Description => "Analyze the .NET project structure";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties = { ["path"] = new() { Description = "Path to the project directory" } },
        Required = { "path" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectAnalyzer"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public ProjectAnalyzer(ILogger<ProjectAnalyzer> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        try
        {
            var path = parameters.GetValueOrDefault("path")?.ToString();
            if (string.IsNullOrEmpty(path))
                return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: path" });

            var root = Path.GetFullPath(path);
            if (!Directory.Exists(root))
                return Task.FromResult(new ToolResult { Success = false, Error = $"Directory not found: {path}" });

            // Ordinal sorting gives the same order on every machine and culture.
            var projects = FilesBelow(root, "*.csproj").OrderBy(p => p, StringComparer.Ordinal).ToList();
            if (projects.Count == 0)
                return Task.FromResult(new ToolResult { Success = true, Content = $"No .csproj files found in {path}" });

            var sb = new StringBuilder();
            sb.AppendLine($"Found {projects.Count} project(s) in {root}:");
            foreach (var project in projects)
            {
                var xml = XDocument.Load(project);
                // Both the single and plural elements are read. A value like "x; y;" yields x and
                // y, since entries are trimmed and empty ones dropped.
                var frameworks = DescendantsNamed(xml, "TargetFramework").Concat(DescendantsNamed(xml, "TargetFrameworks"))
                    .SelectMany(e => e.Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                sb.AppendLine();
                sb.AppendLine($"{Path.GetRelativePath(root, project)}");
                sb.AppendLine($"  Target framework(s): {string.Join(", ", frameworks.DefaultIfEmpty("(not set)"))}");
                // Files in subfolders count too, so a project nested below another adds its files
                // to both counts.
                sb.AppendLine($"  C# files: {FilesBelow(Path.GetDirectoryName(project)!, "*.cs").Count()}");
                foreach (var package in DescendantsNamed(xml, "PackageReference"))
                {
                    // The version comes from the Version attribute, or else from a Version child
                    // element. With neither, TrimEnd removes the trailing space.
                    var version = (string?)package.Attribute("Version") ?? DescendantsNamed(package, "Version").FirstOrDefault()?.Value;
                    sb.AppendLine($"  Package: {(string?)package.Attribute("Include")} {version}".TrimEnd());
                }
                foreach (var reference in DescendantsNamed(xml, "ProjectReference"))
                    sb.AppendLine($"  Project reference: {(string?)reference.Attribute("Include")}");
            }

            _logger.LogInformation("Analyzed {Count} project(s) in {Path}", projects.Count, root);
            return Task.FromResult(new ToolResult { Success = true, Content = sb.ToString() });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new ToolResult { Success = false, Error = ex.Message });
        }
    }

    // Project files may or may not carry the MSBuild XML namespace, so elements match by local name.
    private static IEnumerable<XElement> DescendantsNamed(XContainer container, string name) =>
        container.Descendants().Where(e => e.Name.LocalName == name);

    /// <summary>
    /// A file is skipped when any segment of its path relative to the directory is bin or obj, for
    /// example src/obj/Debug/x.cs.
    /// </summary>
    private static IEnumerable<string> FilesBelow(string directory, string pattern) =>
        Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories)
            .Where(f => !Path.GetRelativePath(directory, f).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(part => part is "bin" or "obj"));
}
