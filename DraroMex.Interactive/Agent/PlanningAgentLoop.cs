/*
 * Runs a plan-then-act agent against a .NET project folder. ProjectExplorer scans the folder for
 * projects, project references and code patterns, a vector store search adds matching code, and
 * one model call with no tools turns these into a free-text plan. The plan is stored in the shared
 * _history list. The execution loop then extends that list turn by turn with model replies and
 * tool results, running each tool call through RobustToolExecutor, until the model answers without
 * tools or the turn limit is hit. A final dotnet_build through the same executor reports whether
 * the result compiles.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DraroMex.Core.Planning;
using DraroMex.Core.Protocol;
using DraroMex.Interactive.Localization;
using DraroMex.LLM;
using DraroMex.VectorDB;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace DraroMex.Interactive.Agent;

/// <summary>
/// Autonomous agentic executor for "plan" commands.
/// Explores the project, creates a plan, then executes it through an
/// agentic tool-call loop. The LLM calls tools (dotnet, file ops, knowledge
/// and web search) iteratively until the plan is implemented, and the
/// result is verified with a build.
/// </summary>
public class PlanningAgentLoop
{
    private readonly ILLMClient _llm;
    private readonly ToolRegistry _tools;
    private readonly IVectorStore _vectorStore;
    private readonly RobustToolExecutor _executor;
    private readonly ProjectExplorer _explorer;
    private readonly string _workingDirectory;
    private readonly ILogger<PlanningAgentLoop> _logger;
    private readonly bool _strictTestMode;
    /// <summary>
    /// Shared by the planning and execution phases: the plan reply is appended first, so every
    /// execution request carries it as an earlier assistant message. Nothing ever clears it, so a
    /// second RunAsync on the same instance would send the previous conversation along with the new
    /// one.
    /// </summary>
    private readonly List<Message> _history = new();
    /// <summary>
    /// Caps model round trips in the execution loop; a tool-call batch, a truncated reply and the
    /// final answer each use one turn.
    /// </summary>
    private const int MaxExecutionTurns = 25;

    public PlanningAgentLoop(
        ILLMClient llm,
        ToolRegistry tools,
        IVectorStore vectorStore,
        string workingDirectory,
        ILogger<PlanningAgentLoop> logger,
        bool strictTestMode = false)
    {
        _llm = llm;
        _tools = tools;
        _vectorStore = vectorStore;
        _workingDirectory = workingDirectory;
        _logger = logger;
        _strictTestMode = strictTestMode;
        // Both helpers are built once from the constructor arguments and reused across all phases,
        // including the final build.
        _executor = new RobustToolExecutor(tools);
        _explorer = new ProjectExplorer(workingDirectory);
    }

    /// <summary>
    /// The phases run in a fixed order because each one feeds the next. Exploration and search feed
    /// planning, planning seeds _history for execution, and execution changes the files that the
    /// build checks. A failed plan returns before anything is executed. Build failure is only
    /// printed, never thrown or returned.
    /// </summary>
    public async Task RunAsync(string objective)
    {
        AnsiConsole.MarkupLine("[blue bold]" + Lang.Get("phase_explore") + "[/]");
        var analysis = _explorer.Explore();
        AnsiConsole.MarkupLine($"[dim]{Markup.Escape(analysis.GetSummary())}[/]");

        // Five results are requested, but CreatePlanAsync puts only the first three into the
        // prompt.
        var relevantCode = await _vectorStore.SearchAsync(objective, 5);

        AnsiConsole.MarkupLine("\n[blue bold]" + Lang.Get("phase_plan") + "[/]");
        var plan = await CreatePlanAsync(objective, analysis, relevantCode);
        if (plan == null)
        {
            AnsiConsole.MarkupLine("[red]" + Lang.Get("plan_failed") + "[/]");
            return;
        }

        DisplayPlan(plan);

        // Phase 2: Execute with full agentic loop
        AnsiConsole.MarkupLine("\n[blue bold]" + Lang.Get("phase_execute") + "[/]");
        await ExecuteWithAgentLoopAsync(objective, analysis, plan);

        // Phase 3: Verify - build
        AnsiConsole.MarkupLine("\n[blue bold]" + Lang.Get("phase_verify") + "[/]");
        // A solution in the working folder is built whole, so every project's errors are seen.
        var buildTarget = Directory.GetFiles(_workingDirectory, "*.sln", SearchOption.TopDirectoryOnly).FirstOrDefault()
                     ?? Directory.GetFiles(_workingDirectory, "*.csproj", ProjectExplorer.AllReadableFolders).FirstOrDefault();
        // Null here means there is no .sln at the top level and no .csproj in any readable
        // subfolder, so verification is skipped with a warning.
        if (buildTarget != null)
        {
            // Going through the retry executor means a build error whose message mentions, for
            // example, a timeout is attempted up to three times. On failure the message shows
            // Error, or Content when Error is null.
            var buildResult = await _executor.ExecuteWithRetryAsync("dotnet_build", new() { ["path"] = buildTarget });
            if (buildResult.Success)
                AnsiConsole.MarkupLine("[green]" + Lang.Get("build_successful") + "[/]");
            else
                AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(Lang.Get("build_issues", buildResult.Error ?? buildResult.Content))}[/]");
        }
        else
            AnsiConsole.MarkupLine("[yellow]" + Lang.Get("no_csproj_verify") + "[/]");

        GartevioConsole.Separator();
    }

    private async Task<ProjectPlan?> CreatePlanAsync(
        string objective,
        ProjectAnalysis analysis,
        List<CodeSearchResult> relevantCode)
    {
        // The planning context is the project summary plus at most three search snippets, each cut
        // to 300 characters. A 1200-character snippet becomes its first 300 characters followed by
        // "...", while a 250-character one is kept whole.
        var context = new StringBuilder();
        context.AppendLine("PROJECT STRUCTURE:");
        context.AppendLine(analysis.GetSummary());

        if (relevantCode.Count > 0)
        {
            context.AppendLine("\nRELEVANT CODE:");
            foreach (var r in relevantCode.Take(3))
            {
                context.AppendLine($"\n--- {r.FilePath} ---");
                var content = r.Content.Length > 300 ? r.Content[..300] + "..." : r.Content;
                context.AppendLine(content);
            }
        }

        var prompt = $"""
            Create an implementation plan for this objective:

            OBJECTIVE: {objective}

            {context}

            Respond with a numbered plan. For each step:
            1. What to do (read/create/modify/build)
            2. Which file
            3. Brief description

            Example:
            1. READ src/Models/User.cs - Understand existing User entity
            2. CREATE src/Models/Order.cs - New Order entity with UserId FK
            3. MODIFY src/Data/AppDbContext.cs - Add DbSet<Order>
            4. BUILD - Verify compilation

            Be specific about paths. Follow existing conventions.
            """;

        // An empty tool list is passed below, so the model can only answer in text at this stage.
        var request = new ChatRequest
        {
            SystemPrompt = BuildPlanningPrompt(),
            Messages = new() { new() { Role = "user", Content = prompt } },
            Temperature = 0.3f,
            MaxTokens = 4000
        };

        var response = await GartevioConsole.WithThinkingAsync(
            () => _llm.ChatWithToolsAsync(request, new List<ToolDefinition>()));

        // Returning null makes RunAsync print the failure message and stop before execution.
        if (response.IsError)
        {
            _logger.LogError("Planning failed: {Error}", response.ErrorMessage);
            return null;
        }

        // The numbered steps are not parsed: Description holds the raw reply text, or an empty
        // string when Content is null.
        var plan = new ProjectPlan { Objective = objective };
        plan.Description = response.Content ?? "";

        // Store plan in history for execution context
        _history.Add(new() { Role = "assistant", Content = "Plan:\n" + response.Content });

        return plan;
    }

    /// <summary>
    /// Appends a user instruction after the stored plan, then repeats request/response turns. Each
    /// turn either runs tool calls and feeds their results back, or ends on a plain answer. The
    /// ranOutOfTurns flag stays true only when the while condition itself ends the loop.
    /// </summary>
    private async Task ExecuteWithAgentLoopAsync(
        string objective,
        ProjectAnalysis analysis,
        ProjectPlan plan)
    {
        // System prompt for execution phase
        var systemPrompt = BuildExecutionPrompt(analysis, plan);

        // Initial message with the plan
        _history.Add(new() { Role = "user", Content = $"Execute the plan above. Objective: {objective}\n\nStart with step 1. Use tools to read, create, and modify files. Build after making changes." });

        // The same tool list is sent on every turn.
        var availableTools = GetToolDefinitions();
        var iteration = 0;
        // Cleared by every break, so only a loop that ran out of turns warns below.
        var ranOutOfTurns = true;

        while (iteration < MaxExecutionTurns)
        {
            iteration++;
            GartevioConsole.TurnHeader(iteration, MaxExecutionTurns);

            // ToList takes a copy, so each request carries the full history as it stands at the
            // start of this turn.
            var request = new ChatRequest
            {
                SystemPrompt = systemPrompt,
                Messages = _history.ToList(),
                Temperature = 0.3f,
                MaxTokens = 4096
            };

            var response = await GartevioConsole.WithThinkingAsync(() =>
                _llm.ChatWithToolsAsync(request, availableTools));

            // A model error ends execution at once and clears the flag, so the turn-limit warning
            // is not also shown.
            if (response.IsError)
            {
                AnsiConsole.MarkupLine($"[red]{Markup.Escape(Lang.Get("llm_error", response.ErrorMessage ?? "Unknown"))}[/]");
                ranOutOfTurns = false;
                break;
            }

            // Handle tool calls
            if (response.ToolCalls is { Count: > 0 })
            {
                // Tool calls cut off by max_tokens are not executed; the model is asked to retry
                if (response.StopReason == "max_tokens")
                {
                    // Even when a reply is truncated, the assistant message with its tool calls is
                    // kept. It is followed by one tool message per call id, so every call has a
                    // matching result before the user nudge is added. This path still uses up one
                    // of the 25 turns.
                    AnsiConsole.MarkupLine("[yellow]Response truncated (max_tokens). Retrying...[/]");
                    // Add the partial assistant message
                    _history.Add(new() { Role = "assistant", Content = response.Content ?? "", ToolCalls = response.ToolCalls });
                    // Add error results for each tool call (they were truncated)
                    foreach (var toolCall in response.ToolCalls)
                    {
                        _history.Add(new()
                        {
                            Role = "tool",
                            ToolCallId = toolCall.Id,
                            Name = toolCall.Name,
                            Content = "ERROR: Tool call was truncated (max_tokens) and could not be executed."
                        });
                    }
                    // Add user nudge to retry
                    _history.Add(new() { Role = "user", Content = "Your response was truncated. Please retry with smaller operations." });
                    continue;
                }

                // The assistant message carrying the calls must be added before their tool
                // results, so that each result follows the call it answers.
                _history.Add(new()
                {
                    Role = "assistant",
                    Content = response.Content ?? "",
                    ToolCalls = response.ToolCalls
                });

                // Calls run one at a time, in the order the model gave them. A failed call does
                // not stop the later ones; each result becomes a tool message linked back by
                // ToolCallId.
                foreach (var toolCall in response.ToolCalls)
                {
                    var displayArg = GartevioConsole.GetToolDisplayArg(toolCall);
                    var sw = Stopwatch.StartNew();
                    var result = await _executor.ExecuteWithRetryAsync(toolCall.Name, toolCall.Arguments);
                    sw.Stop();
                    GartevioConsole.ToolResult(toolCall.Name, displayArg, result.Success, result.Error, sw.ElapsedMilliseconds);

                    // A failure becomes "ERROR: " plus Error, a newline and Content, then trimmed.
                    // For example, Error "boom" with empty Content gives "ERROR: boom".
                    _history.Add(new()
                    {
                        Role = "tool",
                        ToolCallId = toolCall.Id,
                        Name = toolCall.Name,
                        Content = result.Success ? result.Content : $"ERROR: {result.Error}\n{result.Content}".Trim()
                    });
                }
                continue;
            }

            // No tool calls - response is final
            GartevioConsole.ResponseHeader();
            // The final answer is written with plain Console rather than AnsiConsole markup, so
            // square brackets in model text are printed as-is. The previous colour is restored
            // afterwards.
            var prev = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.DarkCyan;
            Console.WriteLine(response.Content);
            Console.ForegroundColor = prev;
            _history.Add(new() { Role = "assistant", Content = response.Content ?? "" });
            // A plain answer counts as completion, so the turn-limit warning is skipped.
            ranOutOfTurns = false;
            break;
        }

        if (ranOutOfTurns)
            AnsiConsole.MarkupLine("[yellow]" + Lang.Get("max_execution_turns") + "[/]");
    }

    /// <summary>
    /// The plan text is escaped because model output can contain square brackets, which Spectre
    /// markup would otherwise try to read as styles.
    /// </summary>
    private static void DisplayPlan(ProjectPlan plan)
    {
        AnsiConsole.Write(new Panel(Markup.Escape(plan.Description))
        {
            Header = new PanelHeader("[blue]" + Lang.Get("plan_header") + "[/]"),
            Border = BoxBorder.Rounded,
            Padding = new Padding(1, 0)
        });
    }

    /// <summary>
    /// Builds the system prompt for the planning call. It includes the working directory so the
    /// model can write concrete paths, and in strict test mode it adds test baseline and verify
    /// steps to the bullet list.
    /// </summary>
    private string BuildPlanningPrompt()
    {
        var prompt = $"""
            You are DraroMex, a .NET architect. You create precise implementation plans.
            Base directory: {_workingDirectory}

            When creating plans:
            - If the directory is empty, start with 'dotnet new <template> -n <Name>' (.NET 8 templates: blazor, blazorwasm, webapi, webapp, mvc, maui, console, classlib)
            - Be specific about file paths (use the project's actual structure)
            - Follow existing conventions and patterns
            - Include READ steps before MODIFY steps
            - Always end with a BUILD step
            - Consider dependencies between steps
            """;

        if (_strictTestMode)
        {
            prompt += """

            - Include a TEST BASELINE step before any code modifications
            - Include a TEST VERIFY step after code modifications
            - Tests are contracts: if a test fails after changes, the code must be fixed, not the test
            """;
        }

        return prompt;
    }

    /// <summary>
    /// Builds the execution system prompt once per run from the project summary and the working
    /// directory. Strict test mode appends a testing workflow block after the numbered rules.
    /// </summary>
    private string BuildExecutionPrompt(ProjectAnalysis analysis, ProjectPlan plan)
    {
        var prompt = $"""
            You are DraroMex in PLANNING EXECUTION mode. Follow the plan and execute each step using tools.
            Base directory: {_workingDirectory}

            PROJECT: {analysis.GetSummary()}

            TOOLS AVAILABLE: read_file, write_file, edit_file, insert_at_line, find_and_replace, delete_lines, list_directory, search_code, search_knowledge, dotnet_build, dotnet_test, run_command, analyze_project, reindex_project, get_index_stats, web_search, web_fetch

            RULES:
            1. If no project exists, use run_command with 'dotnet new <template> -n <Name>' first (blazor, webapi, maui, console, etc.)
            2. ALWAYS read a file before modifying it
            3. Use edit_file for small changes, write_file for new files
            4. Build after creating/modifying files to catch errors early
            5. If build fails, read errors, fix them, rebuild
            6. Use search_knowledge to check best practices when unsure
            7. Be concise - focus on actions, not explanations
            8. Follow existing code style and conventions
            9. Use dotnet_test (not run_command) when running tests — it gives structured pass/fail results
            """;

        if (_strictTestMode)
        {
            prompt += """


            TESTING WORKFLOW (--Xtrict mode active):
            1. BASELINE: Run dotnet_test BEFORE modifying any business logic to capture the current pass/fail state.
            2. IMPLEMENT: Make your code changes.
            3. VERIFY: Run dotnet_test AFTER changes to compare results.
            4. If a previously passing test now fails → fix the CODE, NEVER the test.
            5. NEVER modify, delete, or skip a test to make it pass.
            6. Only change tests if the user EXPLICITLY says the business rule changed.
            This is non-negotiable. Tests are contracts that protect business logic.
            """;
        }

        return prompt;
    }

    /// <summary>
    /// A fresh list is built on each call. Each entry gives a tool name, a description and typed
    /// parameters, and the model chooses among these when requesting calls.
    /// </summary>
    private static List<ToolDefinition> GetToolDefinitions()
    {
        return new List<ToolDefinition>
        {
            Tool("analyze_project", "Analyze the .NET project structure", ("path", "string", "Path to the project directory")),
            Tool("dotnet_build", "Build the .NET project", ("path", "string", "Path to .csproj or .sln"), ("configuration", "string", "Debug or Release")),
            Tool("read_file", "Read the contents of a file", ("path", "string", "Path to the file")),
            Tool("write_file", "Create a new file with content", ("path", "string", "Path to the file"), ("content", "string", "Content to write")),
            Tool("edit_file", "Edit existing file by replacing specific content", ("path", "string", "Path to the file"), ("old_content", "string", "Exact text to replace"), ("new_content", "string", "New text to insert")),
            Tool("insert_at_line", "Insert content at a specific line number", ("path", "string", "Path to the file"), ("line_number", "integer", "Line number (1-based)"), ("content", "string", "Content to insert")),
            Tool("find_and_replace", "Find and replace text in a file", ("path", "string", "Path to the file"), ("search", "string", "Text or pattern to find"), ("replace", "string", "Replacement text"), ("regex", "boolean", "Use regex matching")),
            Tool("delete_lines", "Delete lines from a file", ("path", "string", "Path to the file"), ("start_line", "integer", "Start line number"), ("end_line", "integer", "End line number"), ("content_match", "string", "Delete lines containing this text")),
            Tool("list_directory", "List files and directories", ("path", "string", "Directory path")),
            Tool("search_code", "Search code semantically", ("query", "string", "Natural language query"), ("topK", "integer", "Number of results")),
            Tool("search_knowledge", "Search knowledge base for best practices and patterns", ("query", "string", "What to search for"), ("topK", "integer", "Number of results")),
            Tool("run_command", "Execute a shell command", ("command", "string", "The command to execute"), ("working_directory", "string", "Optional subdirectory")),
            Tool("reindex_project", "Re-index the project for semantic search", ("force", "boolean", "Full reindex if true")),
            Tool("get_index_stats", "Get search index statistics"),
            Tool("dotnet_test", "Run .NET tests and get structured results (passed/failed/skipped counts and failure details)", ("path", "string", "Path to .csproj, .sln, or test project"), ("configuration", "string", "Debug or Release"), ("filter", "string", "Test filter expression (e.g. 'FullyQualifiedName~MyTest')")),
            Tool("web_search", "Search the web using DuckDuckGo. Returns titles, URLs, and snippets.", ("query", "string", "Search query"), ("count", "integer", "Number of results (default 5, max 20)")),
            Tool("web_fetch", "Fetch a URL and extract readable text content. Strips HTML tags, scripts, and styles.", ("url", "string", "The URL to fetch (http or https)"), ("max_length", "integer", "Maximum text length to return (default 8000)")),
        };
    }

    /// <summary>
    /// Whether a parameter is required depends only on its name, never on the tool. For
    /// dotnet_build only "path" is required and "configuration" is optional; search_code requires
    /// "query" but not "topK"; delete_lines requires only "path". get_index_stats has no
    /// parameters, so both collections come out empty. ToDictionary throws if one tool lists the
    /// same parameter name twice.
    /// </summary>
    private static ToolDefinition Tool(string name, string desc, params (string n, string type, string d)[] props)
    {
        return new ToolDefinition
        {
            Name = name,
            Description = desc,
            Parameters = new ToolParameters
            {
                Properties = props.ToDictionary(p => p.n, p => new ToolProperty { Type = p.type, Description = p.d }),
                Required = props.Where(p => p.n is "path" or "name" or "query" or "template" or "old_content" or "new_content" or "search" or "replace" or "content" or "command" or "message" or "url").Select(p => p.n).ToList()
            }
        };
    }
}

/// <summary>
/// Scans a directory for .NET projects, their project references and common code patterns.
/// </summary>
public class ProjectExplorer
{
    /// <summary>
    /// Root folder for every scan this explorer makes.
    /// </summary>
    private readonly string _baseDir;

    /// <summary>
    /// Recursive search that skips folders it cannot read instead of failing the whole scan.
    /// </summary>
    internal static readonly EnumerationOptions AllReadableFolders =
        new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };

    /// <summary>
    /// Nothing is read here; all disk access happens in Explore.
    /// </summary>
    public ProjectExplorer(string baseDir) => _baseDir = baseDir;

    /// <summary>
    /// The steps run in this order because dependency analysis reads the project list that
    /// FindProjects has just filled.
    /// </summary>
    public ProjectAnalysis Explore()
    {
        var analysis = new ProjectAnalysis { BaseDirectory = _baseDir };
        analysis.Projects = FindProjects();
        analysis.ProjectDependencies = AnalyzeProjectDependencies(analysis.Projects);
        analysis.Patterns = DetectPatterns();
        return analysis;
    }

    /// <summary>
    /// Finds .csproj files recursively and drops any whose path, after backslashes are turned into
    /// slashes, contains /bin/ or /obj/. Any exception is swallowed, which leaves whatever was
    /// gathered so far, usually an empty list.
    /// </summary>
    private List<ProjectInfo> FindProjects()
    {
        var projects = new List<ProjectInfo>();
        try
        {
            var csprojFiles = Directory.GetFiles(_baseDir, "*.csproj", AllReadableFolders)
                .Where(f => !f.Replace('\\', '/').Contains("/bin/") && !f.Replace('\\', '/').Contains("/obj/"))
                .ToList();

            foreach (var path in csprojFiles)
                projects.Add(new ProjectInfo
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Path = path,
                    Directory = Path.GetDirectoryName(path) ?? "",
                    RelativePath = Path.GetRelativePath(_baseDir, path)
                });
        }
        catch { }
        return projects;
    }

    /// <summary>
    /// Scans each project file line by line. On a line containing "&lt;ProjectReference", the first
    /// Include value is reduced to a bare name, so Include="Core/Core.csproj" yields "Core". An
    /// unreadable file gives an empty list, and two projects with the same Name leave only the
    /// later entry.
    /// </summary>
    private Dictionary<string, List<string>> AnalyzeProjectDependencies(List<ProjectInfo> projects)
    {
        var deps = new Dictionary<string, List<string>>();
        var projectRefPattern = new System.Text.RegularExpressions.Regex("Include=\"([^\"]+)\"",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        foreach (var project in projects)
        {
            var references = new List<string>();
            try
            {
                var lines = File.ReadAllText(project.Path).Split('\n');
                foreach (var line in lines)
                {
                    if (line.Contains("<ProjectReference"))
                    {
                        var match = projectRefPattern.Match(line);
                        if (match.Success)
                            references.Add(Path.GetFileNameWithoutExtension(match.Groups[1].Value));
                    }
                }
            }
            catch { }
            deps[project.Name] = references;
        }
        return deps;
    }

    /// <summary>
    /// Reads at most the first 30 .cs files in enumeration order, outside bin and obj, and sets a
    /// flag to "Yes" when a marker substring appears anywhere in a file, comments included. The
    /// outer catch covers enumeration failure and the inner one covers a single unreadable file.
    /// </summary>
    private Dictionary<string, string> DetectPatterns()
    {
        var patterns = new Dictionary<string, string>();
        try
        {
            // Limit to the first 30 files to avoid scanning the entire codebase
            var sampleFiles = Directory.GetFiles(_baseDir, "*.cs", AllReadableFolders)
                .Where(f =>
                {
                    var normalizedPath = f.Replace('\\', '/');
                    return !normalizedPath.Contains("/bin/") && !normalizedPath.Contains("/obj/");
                })
                .Take(30)
                .ToList();

            foreach (var file in sampleFiles)
            {
                try
                {
                    var content = File.ReadAllText(file);
                    if (content.Contains("public interface I") && !patterns.ContainsKey("Interfaces")) patterns["Interfaces"] = "Yes";
                    if (content.Contains("record ") && !patterns.ContainsKey("Records")) patterns["Records"] = "Yes";
                    if (content.Contains("async Task") && !patterns.ContainsKey("Async")) patterns["Async"] = "Yes";
                    if (content.Contains("[Parameter]") && !patterns.ContainsKey("Blazor")) patterns["Blazor"] = "Yes";
                    if (content.Contains("DbContext") && !patterns.ContainsKey("EFCore")) patterns["EFCore"] = "Yes";
                    if (content.Contains("ILogger") && !patterns.ContainsKey("Logging")) patterns["Logging"] = "Yes";
                }
                catch { }
            }
        }
        catch { }
        return patterns;
    }
}

/// <summary>
/// Executes tools through the registry, retrying transient failures (timeouts, rate limits,
/// connection problems) with an increasing delay.
/// </summary>
/// <example>
/// <code>
/// var executor = new RobustToolExecutor(_tools);
/// var result = await executor.ExecuteWithRetryAsync("dotnet_build", parameters);
/// </code>
/// </example>
public class RobustToolExecutor
{
    private readonly ToolRegistry _tools;
    private const int MaxRetries = 3;
    private const int BaseDelayMs = 1000;

    public RobustToolExecutor(ToolRegistry tools) => _tools = tools;

    /// <summary>
    /// Tries the tool up to three times. A success, or a failure whose message is not retryable,
    /// returns at once. Otherwise it waits BaseDelayMs times the attempt number: 1000 ms after the
    /// first attempt, 2000 ms after the second, and no wait after the third. Three timeout results
    /// therefore take about three seconds of waiting and return the third result. A thrown
    /// exception that cannot be retried returns a result with "Failed after N attempts".
    /// Cancellation is rethrown and never converted into a result.
    /// </summary>
    public async Task<ToolResult> ExecuteWithRetryAsync(string toolName, Dictionary<string, object> parameters, CancellationToken ct = default)
    {
        ToolResult? lastResult = null;
        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                lastResult = await _tools.ExecuteAsync(toolName, parameters);
                if (lastResult.Success || !IsRetryableError(lastResult.Error)) return lastResult;
                if (attempt < MaxRetries) await Task.Delay(BaseDelayMs * attempt, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                if (attempt >= MaxRetries || !IsRetryableError(ex.Message))
                    return new ToolResult { Success = false, Error = $"Failed after {attempt} attempts: {ex.Message}" };
                await Task.Delay(BaseDelayMs * attempt, ct);
            }
        }
        // Fallback result for when the loop ends without ever having stored a result.
        return lastResult ?? new ToolResult { Success = false, Error = $"Failed after {MaxRetries} attempts" };
    }

    /// <summary>
    /// Single pass-through call with no retry and no cancellation token.
    /// </summary>
    public Task<ToolResult> ExecuteAsync(string toolName, Dictionary<string, object> parameters) =>
        _tools.ExecuteAsync(toolName, parameters);

    /// <summary>
    /// Case-insensitive substring match on the error text. Null or empty text is never retried;
    /// "Connection refused" counts as retryable, while "File not found" does not.
    /// </summary>
    private static bool IsRetryableError(string? message)
    {
        if (string.IsNullOrEmpty(message)) return false;
        var m = message.ToLowerInvariant();
        return m.Contains("timeout") || m.Contains("rate limit") || m.Contains("too many requests") ||
               m.Contains("connection") || m.Contains("temporarily") || m.Contains("unavailable");
    }
}
