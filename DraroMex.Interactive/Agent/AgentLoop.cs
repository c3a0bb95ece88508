/*
 * Runs a user request through a tool-using chat loop. RunAsync puts up to three code snippets from
 * the vector store into the user message. It then sends the shared conversation history to the LLM
 * again and again, runs any tools the model asks for, and feeds their results back as tool
 * messages. This goes on until the model replies without tool calls, a turn's retries all fail, or
 * the turn limit is reached. Read-only tools run at the same time; the other tools run one by one,
 * some only after the user confirms. History lasts across RunAsync calls, is shrunk by character
 * count before each turn, and is emptied only by ClearHistory.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using DraroMex.LLM;
using DraroMex.VectorDB;
using Spectre.Console;

namespace DraroMex.Interactive.Agent;

/// <summary>
/// One instance holds one conversation. Each RunAsync call adds to the same history, and a
/// confirmation answered with All stays in force for later calls on this instance.
/// </summary>
public class AgentLoop
{
    private readonly ILLMClient _llm;
    private readonly ToolRegistry _tools;
    private readonly IVectorStore _vectorStore;
    private readonly string _workingDirectory;
    private readonly ILogger<AgentLoop> _logger;
    /// <summary>
    /// Grows on every RunAsync call with user, assistant and tool messages. Only ClearHistory
    /// empties it, and CompressHistory rewrites the Content of older entries.
    /// </summary>
    private readonly List<Message> _conversationHistory = new();
    /// <summary>
    /// Passed as MaxTokens on every request. A response with tool calls that stops with reason
    /// max_tokens is treated as truncated, and its calls are not run.
    /// </summary>
    private readonly int _maxTokens;
    /// <summary>
    /// Each pass of the while loop counts as one turn, whether it ends in tool runs, a truncation
    /// hint or the final answer. Retries inside a turn do not add turns.
    /// </summary>
    private readonly int _maxIterations;
    /// <summary>
    /// When not null, this replaces the whole built-in system prompt, including the strict test
    /// section.
    /// </summary>
    private readonly string? _systemPromptOverride;
    /// <summary>
    /// Not readonly, because a confirmation answered with All sets it to true for the rest of this
    /// instance's life.
    /// </summary>
    private bool _skipConfirmations;
    /// <summary>
    /// Adds the testing workflow section to the built-in prompt. It has no effect when an override
    /// prompt is set.
    /// </summary>
    private readonly bool _strictTestMode;

    /// <summary>
    /// Stores the dependencies and limits without checking them. With the defaults, a response may
    /// hold up to 8192 tokens and one request may take up to 30 turns.
    /// </summary>
    public AgentLoop(
        ILLMClient llm,
        ToolRegistry tools,
        IVectorStore vectorStore,
        string workingDirectory,
        ILogger<AgentLoop> logger,
        int maxTokens = 8192,
        int maxIterations = 30,
        string? systemPromptOverride = null,
        bool skipConfirmations = false,
        bool strictTestMode = false)
    {
        _llm = llm;
        _tools = tools;
        _vectorStore = vectorStore;
        _workingDirectory = workingDirectory;
        _logger = logger;
        _maxTokens = maxTokens;
        _maxIterations = maxIterations;
        _systemPromptOverride = systemPromptOverride;
        _skipConfirmations = skipConfirmations;
        _strictTestMode = strictTestMode;
    }

    /// <summary>
    /// Returns in three cases: the model gives a final answer, every retry of one turn fails, or
    /// _maxIterations turns are used up. Only the last case prints the max_iterations message.
    /// </summary>
    public async Task RunAsync(string userInput)
    {
        // 1. Search for relevant code context
        var searchResults = await _vectorStore.SearchAsync(userInput, 3);
        // An empty string means the search found nothing, so the user input is stored as is,
        // without the context prefix.
        var contextText = BuildContext(searchResults);

        // 2. Build system prompt
        var systemPrompt = BuildSystemPrompt();

        // 3. Add user message to conversation history
        _conversationHistory.Add(new Message
        {
            Role = "user",
            Content = string.IsNullOrEmpty(contextText)
                ? userInput
                : $"Context from project:\n{contextText}\n\nUser request: {userInput}"
        });

        // 4. Agentic loop - continue until final answer
        var availableTools = GetToolDefinitions();
        // Incremented at the top of each pass, so the turn header shows 1 through _maxIterations.
        var iteration = 0;
        // Cleared by every break, so only a loop that ran out of turns warns below.
        var ranOutOfTurns = true;

        while (iteration < _maxIterations)
        {
            iteration++;

            // Turn separator with counter
            GartevioConsole.TurnHeader(iteration, _maxIterations);

            // 5. Compress conversation history if too long (by character count, not message count)
            CompressHistory(maxChars: 300000);

            // 6. Call LLM with thinking indicator + retry with backoff
            var request = new ChatRequest
            {
                SystemPrompt = systemPrompt,
                Messages = _conversationHistory.ToList(),
                Temperature = 0.3f,
                MaxTokens = _maxTokens
            };

            // Up to three attempts per turn. An error response and a thrown exception both count
            // as a failed attempt.
            const int maxRetries = 3;
            // Preset to an error so the failure message below still has text, even if no attempt
            // replaces it.
            ChatResponse response = new ChatResponse { IsError = true, ErrorMessage = "No attempts made" };
            var success = false;

            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // The same tool list is offered on every turn, so the model can ask for more
                    // tools after it sees earlier results.
                    response = await GartevioConsole.WithThinkingAsync(() =>
                        _llm.ChatWithToolsAsync(request, availableTools));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "LLM call exception on turn {Turn}, attempt {Attempt}", iteration, attempt);
                    // The exception is turned into an error response, so it goes through the same
                    // retry path as an IsError result.
                    response = new ChatResponse { IsError = true, ErrorMessage = ex.Message };
                }

                if (!response.IsError) { success = true; break; }

                if (attempt < maxRetries)
                {
                    // The wait grows by two seconds per attempt: 2 s after the first failure, 4 s
                    // after the second. There is no wait after the third failure, because the loop
                    // ends.
                    var delay = attempt * 2; // 2s, 4s
                    AnsiConsole.MarkupLine($"[yellow]LLM error, retrying in {delay}s (attempt {attempt}/{maxRetries})...[/]");
                    AnsiConsole.MarkupLine($"[dim]  {Markup.Escape(response.ErrorMessage ?? "Unknown error")}[/]");
                    await Task.Delay(delay * 1000);

                    // Auto-compress history on retry to reduce prompt size
                    if (attempt == 2)
                    {
                        // Before the third and last attempt, this halves the character budget used
                        // at the top of the turn, from 300000 to 150000.
                        CompressHistory(maxChars: 150000);
                    }
                }
            }

            if (!success)
            {
                AnsiConsole.MarkupLine($"[red]LLM failed after {maxRetries} attempts: {Markup.Escape(response.ErrorMessage ?? "Unknown error")}[/]");
                // Clearing the flag stops the max_iterations warning from also printing after a
                // failed call.
                ranOutOfTurns = false;
                break;
            }

            // 7. Check if there are tool calls to execute
            if (response.ToolCalls?.Any() == true)
            {
                // Handle truncation: if max_tokens was hit, tool calls may have incomplete JSON
                if (response.StopReason == "max_tokens")
                {
                    // At stop reason max_tokens the tool arguments may be cut off, so none of the
                    // calls run. Instead the assistant message, one error tool message per call
                    // and a user hint are added, and the next turn asks the model again.
                    AnsiConsole.MarkupLine("[yellow]Response was truncated (max_tokens). Tool calls may be incomplete — retrying with hint...[/]");
                    _conversationHistory.Add(new Message
                    {
                        Role = "assistant",
                        Content = response.Content ?? "",
                        ToolCalls = response.ToolCalls
                    });
                    // Add error results for each truncated tool call
                    foreach (var tc in response.ToolCalls)
                    {
                        // Every tool call id gets a matching tool message, so the history holds
                        // one result per call even though nothing ran.
                        _conversationHistory.Add(new Message
                        {
                            Role = "tool",
                            ToolCallId = tc.Id,
                            Name = tc.Name,
                            Content = "ERROR: Tool call was truncated (max_tokens) and could not be executed."
                        });
                    }
                    // Add user hint to retry with a simpler approach
                    _conversationHistory.Add(new Message
                    {
                        Role = "user",
                        Content = "Your previous response was truncated (max_tokens). The tool calls were incomplete and could not be executed. Please retry but write smaller files — split large files into multiple write_file calls, or use a simpler implementation first."
                    });
                    // Continuing uses up a turn, so repeated truncation can use up all of
                    // _maxIterations.
                    continue;
                }

                // The assistant message that carries the tool calls is added before any tool
                // message that answers it.
                _conversationHistory.Add(new Message
                {
                    Role = "assistant",
                    Content = response.Content ?? "",
                    ToolCalls = response.ToolCalls
                });

                // Execute read-only tool calls in parallel
                var readOnlyCalls = response.ToolCalls.Where(tc => ParallelSafeTools.Contains(tc.Name)).ToList();
                // Execute write tool calls sequentially (need permission checks)
                var writeCalls = response.ToolCalls.Where(tc => !ParallelSafeTools.Contains(tc.Name)).ToList();

                // Parallel execution for read-only tools
                if (readOnlyCalls.Count > 1)
                {
                    // Starts every read-only call at once. Each lambda times its own call and
                    // turns an exception into a failed ToolResult, so Task.WhenAll does not fault.
                    var parallelTasks = readOnlyCalls.Select(async tc =>
                    {
                        var sw = Stopwatch.StartNew();
                        try
                        {
                            var r = await SafeExecuteToolAsync(tc.Name, tc.Arguments);
                            sw.Stop();
                            return (tc, r, elapsedMs: sw.ElapsedMilliseconds);
                        }
                        catch (Exception ex)
                        {
                            sw.Stop();
                            _logger.LogError(ex, "Parallel tool {Tool} failed", tc.Name);
                            return (tc,
                                new DraroMex.Core.Protocol.ToolResult { Success = false, Error = $"Tool error: {ex.Message}" },
                                elapsedMs: sw.ElapsedMilliseconds);
                        }
                    });
                    // WhenAll returns results in the order of readOnlyCalls, so the tool messages
                    // below keep the order in which the model listed those calls.
                    var results = await Task.WhenAll(parallelTasks);
                    // Results are shown and added to history only after all parallel calls have
                    // finished.
                    foreach (var (tc, r, ms) in results)
                    {
                        var displayArg = GartevioConsole.GetToolDisplayArg(tc);
                        GartevioConsole.ToolResult(tc.Name, displayArg, r.Success, r.Error, ms);
                        // FormatToolContent caps the tool output at 6000 characters before it
                        // enters history.
                        _conversationHistory.Add(new Message
                        {
                            Role = "tool",
                            ToolCallId = tc.Id,
                            Name = tc.Name,
                            Content = FormatToolContent(r, maxLength: 6000)
                        });
                    }
                }
                else
                {
                    // A single read-only call runs directly
                    foreach (var readCall in readOnlyCalls)
                    {
                        // This branch sees zero or one read-only call, so the loop runs at most
                        // once.
                        var readArg = GartevioConsole.GetToolDisplayArg(readCall);
                        var readSw = Stopwatch.StartNew();
                        var readResult = await SafeExecuteToolAsync(readCall.Name, readCall.Arguments);
                        readSw.Stop();

                        GartevioConsole.ToolResult(readCall.Name, readArg, readResult.Success, readResult.Error, readSw.ElapsedMilliseconds);
                        _conversationHistory.Add(new Message
                        {
                            Role = "tool",
                            ToolCallId = readCall.Id,
                            Name = readCall.Name,
                            Content = FormatToolContent(readResult, maxLength: 6000)
                        });
                    }
                }

                // Sequential execution for write/command tools (permission prompts)
                foreach (var toolCall in writeCalls)
                {
                    // All read-only calls have already run, so calls run read-only first, then the
                    // rest in the order listed. Only names in ConfirmableTools prompt the user.
                    // Other tools, such as dotnet_build, generate_code and reindex_project, run
                    // without asking.
                    if (ConfirmableTools.Contains(toolCall.Name) && !_skipConfirmations)
                    {
                        var result = GartevioConsole.ConfirmToolExecution(toolCall);
                        if (result == ConfirmResult.No)
                        {
                            // A rejection still adds a tool message for this call id, so the model
                            // learns the operation was refused. Then the loop moves on to the next
                            // call.
                            _conversationHistory.Add(new Message
                            {
                                Role = "tool",
                                ToolCallId = toolCall.Id,
                                Name = toolCall.Name,
                                Content = "User rejected this operation."
                            });
                            continue;
                        }
                        if (result == ConfirmResult.All)
                        {
                            // All approves this call and turns off prompts for every later call on
                            // this instance, including calls in later RunAsync runs.
                            _skipConfirmations = true;
                        }
                    }

                    var toolArg = GartevioConsole.GetToolDisplayArg(toolCall);
                    var opSw = Stopwatch.StartNew();
                    // Runs through SafeExecuteToolAsync, so an exception comes back as a failed
                    // result rather than ending the loop.
                    var toolResult = await SafeExecuteToolAsync(toolCall.Name, toolCall.Arguments);
                    opSw.Stop();

                    GartevioConsole.ToolResult(toolCall.Name, toolArg, toolResult.Success, toolResult.Error, opSw.ElapsedMilliseconds);
                    _conversationHistory.Add(new Message
                    {
                        Role = "tool",
                        ToolCallId = toolCall.Id,
                        Name = toolCall.Name,
                        Content = FormatToolContent(toolResult, maxLength: 6000)
                    });
                }
                // After the tools run, a new turn starts so the model sees their results.
                continue;
            }

            // 8. No tool calls -> stream final response
            GartevioConsole.ResponseHeader();
            // With no tool calls, the final text comes from a second, streaming request with the
            // same messages. The content of the response just received is not used.
            var content = await StreamFinalResponseAsync(request);

            // Only the streamed text is stored as the assistant message.
            _conversationHistory.Add(new Message
            {
                Role = "assistant",
                Content = content
            });

            ranOutOfTurns = false;
            break;
        }

        // True only when the while condition ended the loop, meaning every turn asked for tools or
        // was truncated.
        if (ranOutOfTurns)
            AnsiConsole.MarkupLine($"[yellow]{Localization.Lang.Get("max_iterations")}[/]");

        GartevioConsole.Separator();
    }

    /// <summary>
    /// Prints tokens in dark cyan as they arrive and returns them joined together. If the stream
    /// throws, it makes one non-streaming ChatAsync call with the same request, prints that content
    /// and returns it instead.
    /// </summary>
    private async Task<string> StreamFinalResponseAsync(ChatRequest request)
    {
        var fullResponse = new System.Text.StringBuilder();
        bool firstToken = true;
        // InlineThinking returns a delegate that removes the indicator. It is called on the first
        // token, after a stream with no tokens, and again in the fallback path.
        var clearThinking = GartevioConsole.InlineThinking();
        // Taken before the stream changes it, so the fallback below restores the colour as it was.
        var prevColor = Console.ForegroundColor;

        try
        {
            Console.ForegroundColor = ConsoleColor.DarkCyan;

            // Only the request is passed, so no tool definitions go with this call.
            await foreach (var token in _llm.ChatStreamAsync(request))
            {
                // A completion marker stops the reading. Its usage, if present, is printed as a
                // token count, and its Content is not appended.
                if (token.IsComplete)
                {
                    Console.ForegroundColor = prevColor;
                    Console.WriteLine();
                    if (token.Usage != null)
                        GartevioConsole.TokenCount(token.Usage.TotalTokens);
                    break;
                }

                // Clear thinking indicator on first token
                if (firstToken) { clearThinking(); firstToken = false; }

                // Write directly to console without markup interpretation
                Console.Write(token.Content);
                // The text written to the console is also collected for the return value, which
                // RunAsync stores in history.
                fullResponse.Append(token.Content);
            }

            // Restores the colour whether the loop ended on a completion marker or because the
            // stream ran out.
            Console.ForegroundColor = prevColor;
            // If firstToken is still true, no content token arrived, so the indicator has not been
            // cleared yet.
            if (firstToken) clearThinking(); // No tokens came
            Console.WriteLine();
        }
        catch (Exception ex)
        {
            // This path can also be reached after some tokens were printed. Those stay on the
            // console, while the buffer is replaced below with the fallback content.
            clearThinking();
            _logger.LogWarning(ex, Localization.Lang.Get("streaming_fallback"));
            // The fallback sends the same request. An exception from this call is not caught here,
            // so it leaves RunAsync.
            var response = await _llm.ChatAsync(request);
            fullResponse.Clear();
            fullResponse.Append(response.Content);

            // Write directly without markup
            Console.ForegroundColor = ConsoleColor.DarkCyan;
            Console.WriteLine(response.Content);
            Console.ForegroundColor = prevColor;

            // A total of zero is treated as no usage data, and nothing is printed.
            if (response.Usage.TotalTokens > 0)
                GartevioConsole.TokenCount(response.Usage.TotalTokens);
        }

        return fullResponse.ToString();
    }

    public void ClearHistory()
    {
        // Drops all messages, so the next RunAsync starts with no earlier turns.
        // _skipConfirmations is not reset.
        _conversationHistory.Clear();
    }

    /// <summary>
    /// Compress conversation history by character count instead of message count.
    /// Tool results (which are verbose) get aggressively truncated first.
    /// Keeps the last 6 messages intact for context continuity.
    /// </summary>
    private void CompressHistory(int maxChars)
    {
        // Only Content length is counted, so tool-call arguments on assistant messages are not
        // part of the total.
        var totalChars = _conversationHistory.Sum(m => m.Content?.Length ?? 0);
        if (totalChars <= maxChars) return;

        _logger.LogDebug("Compressing history: {TotalChars} chars > {MaxChars} limit", totalChars, maxChars);

        // With fewer than six messages nothing can be shortened, because truncateUntil becomes
        // zero. With 10 messages, indexes 0 to 3 may be shortened and 4 to 9 stay as they are.
        var keepFromEnd = Math.Min(6, _conversationHistory.Count);
        var truncateUntil = _conversationHistory.Count - keepFromEnd;

        // This is a single pass, and user messages and short entries are never shortened. The
        // result may therefore still exceed maxChars, and nothing more is done.
        for (int i = 0; i < truncateUntil; i++)
        {
            var msg = _conversationHistory[i];

            // Tool results are the most verbose — truncate aggressively
            if (msg.Role == "tool" && msg.Content?.Length > 200)
            {
                var toolName = msg.Name ?? "tool";
                // For example, a 5000-character read_file result whose first line is 300
                // characters becomes "[read_file result: 5000 chars] " plus that line's first 150
                // characters and "...".
                var firstLine = msg.Content.Split('\n', 2)[0];
                var summary = firstLine.Length > 150 ? firstLine[..150] + "..." : firstLine;
                msg.Content = $"[{toolName} result: {msg.Content.Length} chars] {summary}";
            }
            // Large assistant messages also trimmed
            else if (msg.Role == "assistant" && msg.Content?.Length > 500)
            {
                // Keeps the first 500 characters. Trimming an already trimmed message again gives
                // the same text, since its first 500 characters and marker do not change.
                msg.Content = msg.Content[..500] + "\n... [earlier response trimmed]";
            }
        }

        var newChars = _conversationHistory.Sum(m => m.Content?.Length ?? 0);
        _logger.LogDebug("History compressed: {OldChars} → {NewChars} chars", totalChars, newChars);
    }

    /// <summary>Truncate large tool results for context efficiency.</summary>
    private static string TruncateToolResult(string content, int maxLength)
    {
        // Null, empty and short enough input come back unchanged. For example, 8000 characters
        // with maxLength 6000 give the first 6000 plus a note that 2000 were omitted, so the
        // result is a little longer than maxLength.
        if (string.IsNullOrEmpty(content) || content.Length <= maxLength)
            return content;
        return content[..maxLength] + $"\n... [truncated, {content.Length - maxLength} chars omitted]";
    }

    /// <summary>
    /// Format a tool result as message content (errors prefixed with "ERROR:"),
    /// truncated to the given length.
    /// </summary>
    private static string FormatToolContent(DraroMex.Core.Protocol.ToolResult r, int maxLength)
    {
        // On failure, Error and Content are joined and trimmed, so a null Content leaves just
        // "ERROR: " and the error. On success Content passes through as is and may be null.
        var content = r.Success ? r.Content : $"ERROR: {r.Error}\n{r.Content}".Trim();
        return TruncateToolResult(content, maxLength);
    }

    /// <summary>Execute a tool safely with per-tool exception handling.</summary>
    private async Task<DraroMex.Core.Protocol.ToolResult> SafeExecuteToolAsync(
        string name, Dictionary<string, object> arguments)
    {
        try
        {
            // Any exception from the registry becomes a failed ToolResult, so a tool that throws
            // does not end the turn.
            return await _tools.ExecuteAsync(name, arguments);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tool {Tool} threw: {Message}", name, ex.Message);
            return new DraroMex.Core.Protocol.ToolResult { Success = false, Error = $"Tool error: {ex.Message}" };
        }
    }

    private string BuildContext(List<CodeSearchResult> results)
    {
        // No search hits give an empty string, which RunAsync takes as no context.
        if (!results.Any())
            return "";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Relevant code from the project:");

        foreach (var result in results)
        {
            sb.AppendLine($"\n--- {result.FilePath} ---");
            // Each snippet is cut to 500 characters plus "...". With the three results RunAsync
            // asks for, the context adds at most about 1500 characters of code plus the path
            // headers.
            sb.AppendLine(result.Content.Length > 500 ? result.Content[..500] + "..." : result.Content);
        }

        return sb.ToString();
    }

    private string BuildSystemPrompt()
    {
        // The override is returned as it is, so neither the working directory nor the strict
        // testing section is added.
        if (_systemPromptOverride != null)
            return _systemPromptOverride;

        // A raw interpolated string: the closing quotes' indentation is removed from every line,
        // and only the working directory is put in.
        var basePrompt = $"""
            You are Gartevio, an expert .NET development agent. You have full access to read, write, edit, build, and run code.
            Base directory: {_workingDirectory}

            BEHAVIOR — DECIDE AUTOMATICALLY:
            You must decide what to do based on the user's message. No separate modes. You are autonomous.

            • QUESTION or CONVERSATION ("what does X do?", "explain this", "how do I..."):
              → Answer directly. Use search_code or read_file only if you need context. Keep it concise.

            • TASK or IMPLEMENTATION ("create...", "add...", "fix...", "implement...", "build...", "refactor..."):
              → Work autonomously through these phases:
              1. EXPLORE: Use list_directory, read_file, search_code, analyze_project to understand the current state
              2. PLAN: Think step by step. Tell the user your plan briefly before executing.
              3. EXECUTE: Use tools to create/modify files one step at a time. Read before editing. Build incrementally.
              4. VERIFY: Run dotnet_build at the end to confirm everything compiles. Fix any errors and rebuild.

            KEY CAPABILITIES:
            - Create new projects (run_command: dotnet new blazor/webapi/maui/console/etc.)
            - Read, write, and surgically edit code files
            - Build projects (dotnet_build)
            - Run tests with structured results (dotnet_test)
            - Run ANY command (run_command): dotnet run, dotnet ef, npm, git, etc.
            - Search code semantically (search_code)
            - Search knowledge base for best practices (search_knowledge)
            - Git operations: check status (git_status), view diffs (git_diff), commit changes (git_commit)
            - Web access: search the web (web_search), fetch and read web pages (web_fetch)

            CREATING NEW PROJECTS:
            If the directory is empty or the user asks to create a new project:
            1. Use run_command with 'dotnet new <template> -n <Name>'. Common templates (.NET 8):
               - blazor (Blazor Web App), blazorwasm (Blazor WASM standalone)
               - webapi (ASP.NET Web API), webapp (Razor Pages), mvc
               - maui (MAUI app), maui-blazor (MAUI Blazor Hybrid)
               - console, classlib, worker
            2. Use list_directory to see the scaffold
            3. Read key files, then modify/add as needed
            4. Build to verify

            RULES:
            1. ALWAYS read a file before editing it.
            2. Prefer surgical edits (edit_file) over full rewrites (write_file).
            3. ALWAYS run dotnet_build after creating or modifying code files. If it fails, fix errors and rebuild.
            4. Use dotnet_test (not run_command) when running tests — it gives structured pass/fail results.
            5. For long-running commands (dotnet run, npm start), they timeout after 120s.
            6. When the user asks to 'run' something, use run_command — don't tell them to do it manually.
            7. After creating/editing many files (5+), use reindex_project.

            Be concise. Respond in the same language the user uses.
            """;

        if (_strictTestMode)
        {
            // This raw literal is not interpolated and starts with blank lines, which set the
            // section apart from the base prompt's last line.
            basePrompt += """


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

        return basePrompt;
    }

    /// <summary>
    /// Builds a new list on every call. ParallelSafeTools and ConfirmableTools are looked up by
    /// these names, so renaming a tool here without updating them changes how its calls are run.
    /// </summary>
    private List<ToolDefinition> GetToolDefinitions()
    {
        return new List<ToolDefinition>
        {
            MakeTool("analyze_project", "Analyze the .NET project structure",
                ("path", "string", "Path to the project directory")),
            MakeTool("dotnet_build", "Build the .NET project",
                ("path", "string", "Path to .csproj or .sln"),
                ("configuration", "string", "Debug or Release")),
            MakeTool("generate_code", "Generate C# code (class, interface, controller, record)",
                ("template", "string", "class, interface, controller, or record"),
                ("name", "string", "Name of the type"),
                ("namespace", "string", "Namespace for the generated code")),
            MakeTool("read_file", "Read the contents of a file",
                ("path", "string", "Path to the file")),
            MakeTool("write_file", "Create a new file with content",
                ("path", "string", "Path to the file"),
                ("content", "string", "Content to write")),
            MakeTool("edit_file", "Edit existing file by replacing specific content",
                ("path", "string", "Path to the file"),
                ("old_content", "string", "Exact text to replace"),
                ("new_content", "string", "New text to insert")),
            MakeTool("insert_at_line", "Insert content at a specific line number",
                ("path", "string", "Path to the file"),
                ("line_number", "integer", "Line number (1-based)"),
                ("content", "string", "Content to insert")),
            MakeTool("append_to_file", "Append content to the end of a file",
                ("path", "string", "Path to the file"),
                ("content", "string", "Content to append")),
            MakeTool("find_and_replace", "Find and replace text in a file",
                ("path", "string", "Path to the file"),
                ("search", "string", "Text or pattern to find"),
                ("replace", "string", "Replacement text"),
                ("regex", "boolean", "Use regex matching")),
            MakeTool("delete_lines", "Delete lines from a file",
                ("path", "string", "Path to the file"),
                ("start_line", "integer", "Start line number"),
                ("end_line", "integer", "End line number"),
                ("content_match", "string", "Delete lines containing this text")),
            MakeTool("list_directory", "List files and directories",
                ("path", "string", "Directory path")),
            MakeTool("search_code", "Search code semantically",
                ("query", "string", "Natural language query"),
                ("topK", "integer", "Number of results")),
            MakeTool("search_knowledge", "Search the knowledge base for best practices, patterns, and common errors",
                ("query", "string", "What to search for"),
                ("topK", "integer", "Number of results")),
            MakeTool("run_command", "Execute a shell command in the project directory. Use for: dotnet run, dotnet test, dotnet ef, nuget, npm, git, or any CLI tool.",
                ("command", "string", "The command to execute (e.g., 'dotnet run --project Demo.Api', 'dotnet test', 'git status')"),
                ("working_directory", "string", "Optional subdirectory to run in (relative to project root)")),
            MakeTool("reindex_project", "Re-index the project for semantic search after making changes",
                ("force", "boolean", "If true, full reindex. If false (default), only changed files.")),
            MakeTool("get_index_stats", "Get search index statistics (chunk count, file count, last update, embedding type)"),
            MakeTool("git_status", "Get current git status (branch, modified/staged/untracked files)"),
            MakeTool("git_diff", "Show git diff of changes",
                ("path", "string", "Optional file path to diff"),
                ("staged", "boolean", "If true, show staged changes (--staged). Default: false")),
            MakeTool("git_commit", "Stage and commit changes to git",
                ("message", "string", "Commit message"),
                ("files", "string", "Comma-separated list of files to stage. If omitted, stages all changes (git add -A)")),
            MakeTool("dotnet_test", "Run .NET tests and get structured results (passed/failed/skipped counts and failure details)",
                ("path", "string", "Path to .csproj, .sln, or test project"),
                ("configuration", "string", "Debug or Release"),
                ("filter", "string", "Test filter expression (e.g. 'FullyQualifiedName~MyTest')")),
            MakeTool("web_search", "Search the web using DuckDuckGo. Returns titles, URLs, and snippets.",
                ("query", "string", "Search query"),
                ("count", "integer", "Number of results (default 5, max 20)")),
            MakeTool("web_fetch", "Fetch a URL and extract readable text content. Strips HTML tags, scripts, and styles.",
                ("url", "string", "The URL to fetch (http or https)"),
                ("max_length", "integer", "Maximum text length to return (default 8000)"))
        };
    }

    /// <summary>
    /// Each tuple holds a name, a JSON type and a description. A parameter is required only when
    /// its name is in a fixed list, whatever the tool; for example dotnet_build gets path required
    /// and configuration optional. Tools with no tuples get no properties and no required entries,
    /// and a name repeated within one tool makes ToDictionary throw.
    /// </summary>
    private static ToolDefinition MakeTool(string name, string desc,
        params (string, string, string)[] props)
    {
        return new ToolDefinition
        {
            Name = name,
            Description = desc,
            Parameters = new ToolParameters
            {
                Properties = props.ToDictionary(p => p.Item1, p => new ToolProperty { Type = p.Item2, Description = p.Item3 }),
                Required = props.Where(p => p.Item1 is "path" or "name" or "query" or "template" or "old_content" or "new_content" or "search" or "replace" or "content" or "command" or "message" or "url").Select(p => p.Item1).ToList()
            }
        };
    }

    /// <summary>
    /// Tools safe to execute in parallel — read-only operations that don't modify state.
    /// </summary>
    private static readonly HashSet<string> ParallelSafeTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "read_file", "list_directory", "search_code", "search_knowledge",
        "analyze_project", "get_index_stats", "git_status", "git_diff", "dotnet_test",
        "web_search", "web_fetch"
    };

    /// <summary>
    /// Tools that modify files or state — require user confirmation in interactive mode.
    /// </summary>
    private static readonly HashSet<string> ConfirmableTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "write_file", "edit_file", "insert_at_line", "find_and_replace",
        "delete_lines", "append_to_file", "run_command", "git_commit"
    };
}
