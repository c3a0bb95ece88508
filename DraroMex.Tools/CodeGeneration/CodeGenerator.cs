/*
 * Returns the source text of a new type instead of writing a file. It reads the template, the name
 * and an optional namespace, checks them, and picks one of four fixed bodies. A using line is
 * prepended for controllers, and a file-scoped namespace when one is given. Every failure comes
 * back as an unsuccessful ToolResult rather than an exception.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DraroMex.Core.Protocol;

namespace DraroMex.Tools.CodeGeneration;

/// <summary>
/// Tool that returns the C# source of a new class, interface, record or ASP.NET Core API controller.
/// </summary>
public class CodeGenerator : IToolHandler
{
    /// <summary>
    /// Matches identifiers made of letters, digits and underscores that do not start with a digit,
    /// optionally joined by dots. "My.App" matches; "1Foo" and "My..App" do not.
    /// </summary>
    private static readonly Regex QualifiedName = new(@"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*$");
    private readonly ILogger<CodeGenerator> _logger;

    /// <inheritdoc />
    public string Name => "generate_code";

    /// <inheritdoc />
    public string Description => "Generate C# code (class, interface, controller, record)";

    /// <inheritdoc />
    public NBPSchema InputSchema => new()
    {
        Properties =
        {
            ["template"] = new() { Description = "class, interface, controller, or record" },
            ["name"] = new() { Description = "Name of the type" },
            ["namespace"] = new() { Description = "Namespace for the generated code" }
        },
        Required = { "template", "name" }
    };

    /// <summary>
    /// Initializes a new instance of the <see cref="CodeGenerator"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    public CodeGenerator(ILogger<CodeGenerator> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        // The template is trimmed and lowercased, so " Class " selects class. Values are read
        // through ToString, so non-string values are used by their text.
        var template = parameters.GetValueOrDefault("template")?.ToString()?.Trim().ToLowerInvariant();
        var name = parameters.GetValueOrDefault("name")?.ToString()?.Trim();
        var ns = parameters.GetValueOrDefault("namespace")?.ToString()?.Trim();

        if (string.IsNullOrEmpty(template))
            return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: template" });

        if (string.IsNullOrEmpty(name))
            return Task.FromResult(new ToolResult { Success = false, Error = "Missing required parameter: name" });

        // The dot check limits the name to one identifier, rejecting "A.B" even though the pattern
        // alone would accept it.
        if (name.Contains('.') || !QualifiedName.IsMatch(name))
            return Task.FromResult(new ToolResult { Success = false, Error = $"Invalid type name: {name}" });

        // The namespace may be absent. When present, it may be dotted.
        if (!string.IsNullOrEmpty(ns) && !QualifiedName.IsMatch(ns))
            return Task.FromResult(new ToolResult { Success = false, Error = $"Invalid namespace: {ns}" });

        // In the $$ raw string, single braces stay literal and {{name}} interpolates; indentation
        // up to the closing quotes is stripped.
        var body = template switch
        {
            "class" => $"public class {name}\n{{\n}}\n",
            "interface" => $"public interface {name}\n{{\n}}\n",
            "record" => $"public record {name}();\n",
            "controller" => $$"""
                [ApiController]
                [Route("api/[controller]")]
                public class {{name}} : ControllerBase
                {
                    [HttpGet]
                    public IActionResult Get()
                    {
                        return Ok();
                    }
                }

                """,
            _ => null
        };

        if (body == null)
            return Task.FromResult(new ToolResult
            {
                Success = false,
                Error = $"Unknown template: {template}. Use class, interface, controller or record"
            });

        // Example: controller, OrdersController and My.Api give "using Microsoft.AspNetCore.Mvc;",
        // a blank line, "namespace My.Api;", a blank line, then the controller body.
        var header = (template == "controller" ? "using Microsoft.AspNetCore.Mvc;\n\n" : "")
                     + (string.IsNullOrEmpty(ns) ? "" : $"namespace {ns};\n\n");
        _logger.LogInformation("Generated {Template} {Name}", template, name);
        // The raw string takes the line endings of this source file, so all line endings are
        // normalized to \n.
        return Task.FromResult(new ToolResult { Success = true, Content = header + body.ReplaceLineEndings("\n") });
    }
}
