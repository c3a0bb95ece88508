/*
 * Holds the result of analysing a project's layout and renders it as a short multi-line text
 * report listing each sub-project with its dependencies and any detected pattern names.
 */
namespace DraroMex.Core.Planning;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Project structure analysis
/// </summary>
public class ProjectAnalysis
{
    public string BaseDirectory { get; set; } = string.Empty;
    public List<ProjectInfo> Projects { get; set; } = new();
    public Dictionary<string, List<string>> ProjectDependencies { get; set; } = new();
    public Dictionary<string, string> Patterns { get; set; } = new();

    /// <summary>
    /// Get a summary of the project structure
    /// </summary>
    public string GetSummary()
    {
        var sb = new StringBuilder();
        // Path.GetFileName returns the last path segment, so "/src/App" gives "App", but a
        // trailing separator as in "/src/App/" gives an empty name.
        sb.AppendLine($"Project: {Path.GetFileName(BaseDirectory)}");
        sb.AppendLine($"Sub-projects: {Projects.Count}");
        foreach (var proj in Projects)
        {
            var deps = ProjectDependencies.TryGetValue(proj.Name, out var d) ? string.Join(", ", d) : "none";
            sb.AppendLine($"  - {proj.Name} -> [{deps}]");
        }
        if (Patterns.Count > 0)
        {
            sb.AppendLine($"Patterns: {string.Join(", ", Patterns.Keys)}");
        }
        return sb.ToString();
    }
}
