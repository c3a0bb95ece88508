/*
 * Runs an interactive console session over a working directory: it wires a SQLite vector store, a
 * registry of file, build, search, shell, web, git and indexing tools, and an LLM-driven agent
 * loop built from a saved config when one is present. The constructor blocks until the store is
 * initialized, then starts indexing the project and its knowledge folder on a background task,
 * which the `IsIndexing`, `IndexedFileCount` and `IndexSummary` properties report on while it
 * runs. `ProcessAsync` is the single entry point for each line of input. It checks a fixed set of
 * built-in commands in order, sends other slash input to `HandleSlashCommand`, and sends
 * everything else to the agent loop, or to the same direct-tool handler when no agent loop exists.
 * Configuring the LLM, logging out and downloading the embedding model all replace shared state
 * (`_llmConfig`, `_agentLoop`, the vector store and tools) that later calls then use.
 */
using Microsoft.Extensions.Logging;
using DraroMex.Core.Embeddings;
using DraroMex.Core.Protocol;
using DraroMex.Interactive.Agent;
using DraroMex.Interactive.Localization;
using DraroMex.Interactive.Onboarding;
using DraroMex.Interactive.Tools;
using DraroMex.LLM;
using DraroMex.Tools.CodeGeneration;
using DraroMex.Tools.DotNet;
using DraroMex.Tools.FileEditing;
using DraroMex.Tools.Git;
using DraroMex.Tools.Indexing;
using DraroMex.Tools.Search;
using DraroMex.Tools.Shell;
using DraroMex.Tools.Web;
using DraroMex.VectorDB;
using Spectre.Console;
using System.Text.Json;

namespace DraroMex.Interactive;

public class InteractiveAgent
{
    /// <summary>
    /// Root for every relative path handed to the tools and for the `.draromex` folder that holds
    /// the vector database, knowledge files and local config.
    /// </summary>
    private readonly string _workingDirectory;
    private readonly ToolRegistry _tools;
    private readonly IVectorStore _vectorStore;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Passed on to every `AgentLoop` this class builds. The constructor, `TryLoadConfig`,
    /// `ConfigureLLMAsync` and `DownloadModelAsync` all build one, so the flag carries across each
    /// rebuild.
    /// </summary>
    private readonly bool _skipConfirmations;
    /// <summary>
    /// Passed to both `AgentLoop` and `PlanningAgentLoop`, unlike `_skipConfirmations`, which only
    /// `AgentLoop` receives.
    /// </summary>
    private readonly bool _strictTestMode;
    
    /// <summary>
    /// Null whenever no usable LLM is set up. That covers a missing or unreadable config, a config
    /// without an API key, and the state after `/logout`. Code that needs the LLM tests this field,
    /// not `_llmConfig`.
    /// </summary>
    private AgentLoop? _agentLoop;
    /// <summary>
    /// Can be non-null while `_agentLoop` is null, for example when a config loads but has an empty
    /// API key. `ProviderInfo` then still shows a provider even though `IsLLMConfigured` is false.
    /// </summary>
    private LLMConfig? _llmConfig;
    /// <summary>
    /// Holds the ONNX embedding service only; it stays null when the hash fallback is used.
    /// `DownloadModelAsync` disposes it before creating a replacement.
    /// </summary>
    private IDisposable? _embeddingDisposable;

    // Background indexing state
    private Task? _backgroundIndexTask;
    /// <summary>
    /// Volatile because the background task clears it while the console thread reads it through
    /// `IsIndexing` and `/index`.
    /// </summary>
    private volatile bool _isIndexing;
    /// <summary>
    /// Raised with `Interlocked.Increment` because `Progress&lt;T&gt;` callbacks may run on
    /// thread-pool threads when no synchronization context is present, so several can race.
    /// </summary>
    private int _indexedFileCount;
    /// <summary>
    /// Holds the last progress message that starts with "Indexed ". `/index` shows it, or a
    /// count-based line when no such message arrived.
    /// </summary>
    private string? _indexSummary;

    public bool IsLLMConfigured => _agentLoop != null;
    public bool IsIndexing => _isIndexing;
    public int IndexedFileCount => _indexedFileCount;
    public string? IndexSummary => _indexSummary;
    public ToolRegistry Tools => _tools;
    public string? ProviderInfo => _llmConfig != null ? $"{_llmConfig.Provider} ({_llmConfig.Model})" : null;
    /// <summary>
    /// Set as a side effect of `CreateEmbeddingService`, which the constructor runs before the
    /// store exists. The label therefore reflects which embedding service the store was built with.
    /// </summary>
    public string EmbeddingLabel { get; private set; } = "simple hash";

    /// <summary>
    /// The order of steps matters. The store must exist before background indexing and the tools
    /// that take it. The tools must be registered before `TryLoadConfig`, because the `AgentLoop`
    /// it may create receives `_tools`.
    /// </summary>
    public InteractiveAgent(string workingDirectory, ILoggerFactory loggerFactory, bool skipConfirmations = false, bool strictTestMode = false)
    {
        _workingDirectory = workingDirectory;
        _loggerFactory = loggerFactory;
        _skipConfirmations = skipConfirmations;
        _strictTestMode = strictTestMode;

        // Setup embedding service
        var embeddingService = CreateEmbeddingService();
        
        // Setup vector store
        var dbPath = Path.Combine(workingDirectory, ".draromex", "vectors.db");
        // Always a `SQLiteVectorStore`, which is why the later casts from `IVectorStore` to that
        // type succeed.
        _vectorStore = new SQLiteVectorStore(dbPath, embeddingService);
        // Blocks the constructor until the database is ready, so background indexing and the tools
        // never see an uninitialized store.
        _vectorStore.InitializeAsync().Wait();

        // Start background indexing
        _isIndexing = true;
        // Background indexing gets the flag set before its task starts, so `IsIndexing` reads true
        // from the moment construction returns.
        _indexedFileCount = 0;

        // Create knowledge directory
        var knowledgeDir = Path.Combine(workingDirectory, ".draromex", "knowledge");
        // Created before indexing begins so that `IndexKnowledgeAsync` and the `/kb` hint always
        // have the folder to point at.
        Directory.CreateDirectory(knowledgeDir);

        // Runs without being awaited. Callers that need complete results await it through
        // `WaitForIndexingAsync`, or through `/index` while it is still running.
        _backgroundIndexTask = Task.Run(async () =>
        {
            try
            {
                await _vectorStore.IndexProjectAsync(_workingDirectory, new Progress<string>(msg =>
                {
                    // Each message starting with "Indexing:" counts as one file. That is how
                    // `IndexedFileCount` climbs while the task runs.
                    if (msg.StartsWith("Indexing:"))
                        Interlocked.Increment(ref _indexedFileCount);
                    // A message starting with "Indexed " replaces the summary, so the last one
                    // received is kept.
                    if (msg.StartsWith("Indexed "))
                        _indexSummary = msg;
                }));
                // Also index .draromex/knowledge/ if it exists
                await ((SQLiteVectorStore)_vectorStore).IndexKnowledgeAsync(knowledgeDir, new Progress<string>(_ => { }));
            }
            finally
            {
                // In `finally` so the flag clears even when indexing throws. The exception itself
                // stays on the stored task and surfaces only to whoever awaits it.
                _isIndexing = false;
            }
        });

        // Setup tools
        _tools = new ToolRegistry();
        
        // File tools
        _tools.Register(new ReadFileTool(workingDirectory));
        _tools.Register(new WriteFileTool(workingDirectory));
        _tools.Register(new ListDirectoryTool(workingDirectory));
        _tools.Register(new EditFileTool(
            _loggerFactory.CreateLogger<EditFileTool>(),
            workingDirectory));
        _tools.Register(new InsertAtLineTool(
            _loggerFactory.CreateLogger<InsertAtLineTool>(),
            workingDirectory));
        _tools.Register(new AppendToFileTool(
            _loggerFactory.CreateLogger<AppendToFileTool>(),
            workingDirectory));
        _tools.Register(new FindAndReplaceTool(
            _loggerFactory.CreateLogger<FindAndReplaceTool>(),
            workingDirectory));
        _tools.Register(new DeleteLinesTool(
            _loggerFactory.CreateLogger<DeleteLinesTool>(),
            workingDirectory));

        // .NET tools
        _tools.Register(new ProjectAnalyzer(_loggerFactory.CreateLogger<ProjectAnalyzer>()));
        _tools.Register(new BuildTool(_loggerFactory.CreateLogger<BuildTool>()));
        _tools.Register(new DotNetTestTool(_loggerFactory.CreateLogger<DotNetTestTool>()));
        _tools.Register(new CodeGenerator(_loggerFactory.CreateLogger<CodeGenerator>()));
        
        // Search tools
        _tools.Register(new SemanticSearchTool(_vectorStore, _loggerFactory.CreateLogger<SemanticSearchTool>()));
        
        // Shell tools
        _tools.Register(new RunCommandTool(_loggerFactory.CreateLogger<RunCommandTool>(), workingDirectory, 120));
        
        // Web tools
        _tools.Register(new WebSearchTool(_loggerFactory.CreateLogger<WebSearchTool>()));
        _tools.Register(new WebFetchTool(_loggerFactory.CreateLogger<WebFetchTool>()));
        
        // Git tools
        _tools.Register(new GitStatusTool(workingDirectory));
        _tools.Register(new GitDiffTool(workingDirectory));
        _tools.Register(new GitCommitTool(workingDirectory));

        // Indexing tools
        var sqliteStore = (SQLiteVectorStore)_vectorStore;
        _tools.Register(new ReindexProjectTool(sqliteStore, workingDirectory));
        _tools.Register(new GetIndexStatsTool(sqliteStore));

        // Knowledge base search tool
        _tools.Register(new SearchKnowledgeTool(sqliteStore, _loggerFactory.CreateLogger<SearchKnowledgeTool>()));

        // Try to load LLM config from various locations
        TryLoadConfig();

        // Background indexing is already started above
    }

    /// <summary>
    /// Prefers the ONNX model when it is already on disk. It falls back to the hash-based service
    /// when the model is absent or when any step of loading it throws. Either way the label matches
    /// the service returned.
    /// </summary>
    private IEmbeddingService CreateEmbeddingService()
    {
        // Try ONNX embedding service first
        try
        {
            var downloader = new ModelDownloader(null);
            if (downloader.IsModelAvailable())
            {
                var onnxService = new OnnxEmbeddingService(downloader.ModelPath, downloader.VocabPath);
                // Kept so `DownloadModelAsync` can dispose this service before replacing it.
                _embeddingDisposable = onnxService;
                EmbeddingLabel = "ONNX semantic";
                return onnxService;
            }
            else
            {
                EmbeddingLabel = "simple hash";
            }
        }
        catch
        {
            EmbeddingLabel = "simple hash";
            // Fall back to simple embedding
        }

        // Fallback to simple embedding
        return new SimpleEmbeddingService();
    }

    /// <summary>
    /// Reads only the first config file found, checking the working directory first and then the
    /// home folder. If that file fails to parse, a warning is printed and the home file is not
    /// tried.
    /// </summary>
    private void TryLoadConfig()
    {
        // Priority: 1) Working directory .draromex/config.json, 2) User home ~/.draromex/config.json
        
        var workingDirConfig = Path.Combine(_workingDirectory, ".draromex", "config.json");
        var homeConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".draromex", "config.json");
        
        // Example: if both files exist, the working-directory file wins and the home file is
        // ignored.
        var configPath = File.Exists(workingDirConfig) ? workingDirConfig : 
                        File.Exists(homeConfig) ? homeConfig : null;

        if (configPath == null)
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(configPath);
            // Case-insensitive matching lets this read the PascalCase names that
            // `ConfigureLLMAsync` writes through a default `JsonSerializer.Serialize`.
            _llmConfig = JsonSerializer.Deserialize<LLMConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // An agent loop is built only when an API key is present. A config that parses but has
            // an empty key leaves `_llmConfig` set and `_agentLoop` null.
            if (_llmConfig != null && !string.IsNullOrEmpty(_llmConfig.ApiKey))
            {
                var llmClient = LLMFactory.Create(_llmConfig, _loggerFactory);
                _agentLoop = new AgentLoop(llmClient, _tools, _vectorStore, _workingDirectory,
                    _loggerFactory.CreateLogger<AgentLoop>(), skipConfirmations: _skipConfirmations, strictTestMode: _strictTestMode);
            }
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[yellow]Could not load LLM config: {ex.Message}[/]");
        }
    }

    /// <summary>
    /// The checks run in a fixed order. The leading slash is stripped before matching, so built-in
    /// words such as "clear", "stats" or "help" act as commands even when typed without a slash.
    /// Any other plain text goes to the agent.
    /// </summary>
    public async Task ProcessAsync(string userInput)
    {
        // Check for slash commands first
        var command = userInput.TrimStart('/').TrimStart();
        
        // These built-in comparisons are exact and case-sensitive. For example, "/Clear" misses
        // this branch and reaches `HandleSlashCommand`, which reports it as unknown.
        if (command == "clear")
        {
            _agentLoop?.ClearHistory();
            AnsiConsole.MarkupLine($"[grey]{Lang.Get("history_cleared")}[/]");
            return;
        }

        if (command == "logout")
        {
            // The profile files and the working-directory config are deleted, and this session
            // drops its LLM configuration.
            var onboardingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".draromex", "onboarding.json");
            var configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".draromex", "config.json");
            var workingDirConfig = Path.Combine(_workingDirectory, ".draromex", "config.json");
            
            // Each delete is guarded by an existence check, so logging out when some files are
            // absent deletes only what is there.
            if (File.Exists(onboardingPath)) File.Delete(onboardingPath);
            if (File.Exists(configPath)) File.Delete(configPath);
            if (File.Exists(workingDirConfig)) File.Delete(workingDirConfig);
            _llmConfig = null;
            // With the loop cleared, later plain input goes to the direct-tool handler until the
            // LLM is configured again.
            _agentLoop = null;
            
            AnsiConsole.MarkupLine($"[yellow]{Lang.Get("logout_done")}[/]");
            return;
        }

        if (command == "index")
        {
            // When the constructor's background run is still going, this waits for it and returns.
            // It does not start a second pass.
            if (_isIndexing)
            {
                AnsiConsole.MarkupLine($"[yellow]{Lang.Get("indexing_in_progress")}[/]");
                // Wait for current indexing to finish
                if (_backgroundIndexTask != null)
                    await _backgroundIndexTask;
                return;
            }

            // The counters are reset before the pass, so the count and summary describe only this
            // pass.
            _isIndexing = true;
            _indexedFileCount = 0;
            _indexSummary = null;
            try
            {
                await AnsiConsole.Status()
                    .Spinner(Spinner.Known.Dots)
                    .SpinnerStyle(Style.Parse("blue"))
                    .StartAsync(Lang.Get("reindexing"), async ctx =>
                    {
                        await _vectorStore.IndexProjectAsync(_workingDirectory, new Progress<string>(msg =>
                        {
                            if (msg.StartsWith("Indexing:"))
                            {
                                // The returned count is used directly for the spinner text, so
                                // concurrent callbacks each display their own number.
                                var count = Interlocked.Increment(ref _indexedFileCount);
                                ctx.Status(Lang.Get("indexing_files", count));
                            }
                            if (msg.StartsWith("Indexed "))
                                _indexSummary = msg;
                        }));
                    });
                // Escaped because the summary comes from the store and may contain markup
                // brackets.
                AnsiConsole.MarkupLine($"[green]✓ {Markup.Escape(_indexSummary ?? $"Indexed {_indexedFileCount} files")}[/]");
            }
            finally
            {
                // Clears the flag even when indexing throws. The exception still propagates out of
                // `ProcessAsync`.
                _isIndexing = false;
            }
            return;
        }

        if (command == "stats")
        {
            var store = (SQLiteVectorStore)_vectorStore;
            var stats = store.GetStats();
            
            if (!stats.IsIndexed)
            {
                AnsiConsole.MarkupLine($"[yellow]{Lang.Get("not_indexed")}[/]");
                return;
            }

            var table = new Table()
                .AddColumn("Property")
                .AddColumn("Value");
            table.AddRow("Chunks", stats.ChunkCount.ToString());
            table.AddRow("Files", stats.FileCount.ToString());
            table.AddRow("Last Indexed", stats.LastIndexed.ToString("g"));
            // Example: a database of 1,572,864 bytes shows as "1.5 MB".
            table.AddRow("DB Size", FormatBytes(stats.DatabaseSize));
            table.AddRow("Embeddings", stats.EmbeddingType);
            AnsiConsole.Write(table);
            return;
        }

        if (command == "tools")
        {
            var table = new Table()
                .AddColumn("Tool")
                .AddColumn("Description");
            foreach (var tool in _tools.GetAll())
            {
                // Names and descriptions are escaped so brackets in them are not read as Spectre
                // markup.
                table.AddRow($"[green]{Markup.Escape(tool.Name)}[/]", Markup.Escape(tool.Description));
            }
            AnsiConsole.Write(table);
            return;
        }

        if (command == "help" || command == "?")
        {
            ShowHelp();
            return;
        }

        // Matches "plan" and "plan <goal>" but not, say, "planning", which falls through to the
        // later checks.
        if (command.StartsWith("plan ") || command == "plan")
        {
            // Both fields are checked, because `_llmConfig` alone can be set without a working
            // agent loop.
            if (_llmConfig == null || _agentLoop == null)
            {
                AnsiConsole.MarkupLine($"[yellow]{Lang.Get("llm_not_configured")}[/]");
                return;
            }
            // Skips the five characters of "plan ". For example, "plan add logging" gives "add
            // logging", while "plan" or "plan   " gives an empty goal and prints usage.
            var goal = command.Length > 5 ? command[5..].Trim() : "";
            if (string.IsNullOrEmpty(goal))
            {
                AnsiConsole.MarkupLine($"[yellow]{Lang.Get("plan_usage")}[/]");
                AnsiConsole.MarkupLine($"[dim]{Lang.Get("plan_example")}[/]");
                return;
            }
            // A fresh planning loop with its own LLM client is built for each `/plan`, so it
            // shares no history with `_agentLoop`.
            var planningLoop = new PlanningAgentLoop(
                LLMFactory.Create(_llmConfig, _loggerFactory),
                _tools,
                _vectorStore,
                _workingDirectory,
                _loggerFactory.CreateLogger<PlanningAgentLoop>(),
                _strictTestMode);
            await planningLoop.RunAsync(goal);
            return;
        }

        if (command == "kb")
        {
            var knowledgeDir = Path.Combine(_workingDirectory, ".draromex", "knowledge");
            // Only `.md` files count. A folder holding other file types is reported as empty.
            if (!Directory.Exists(knowledgeDir) || !Directory.GetFiles(knowledgeDir, "*.md").Any())
            {
                AnsiConsole.MarkupLine($"[yellow]{Lang.Get("no_kb_files")}[/]");
                AnsiConsole.MarkupLine($"[dim]{Lang.Get("kb_add_hint", knowledgeDir)}[/]");
            }
            else
            {
                var files = Directory.GetFiles(knowledgeDir, "*.md");
                AnsiConsole.MarkupLine($"[blue]{Lang.Get("kb_header", files.Length)}[/]");
                foreach (var f in files)
                    AnsiConsole.MarkupLine($"  [green]{Path.GetFileName(f)}[/] [dim]({new FileInfo(f).Length} bytes)[/]");
            }
            return;
        }

        if (command == "privacy")
        {
            OnboardingWizard.ShowLegalDocument(LegalDocuments.GetPrivacyPolicy(), Lang.Get("privacy_title"));
            return;
        }

        if (command == "terms")
        {
            OnboardingWizard.ShowLegalDocument(LegalDocuments.GetTermsAndConditions(), Lang.Get("terms_title"));
            return;
        }

        // Config command
        if (command.StartsWith("config"))
        {
            await ConfigureLLMAsync();
            return;
        }

        // Download model command
        if (command == "download-model")
        {
            await DownloadModelAsync();
            return;
        }

        // Regular slash commands (non-LLM)
        if (userInput.StartsWith("/"))
        {
            await HandleSlashCommand(command);
            return;
        }

        // If no LLM configured, use legacy mode
        if (_agentLoop == null)
        {
            AnsiConsole.MarkupLine($"[yellow]{Lang.Get("llm_not_configured")}[/]");
            AnsiConsole.MarkupLine($"[grey]{Lang.Get("legacy_mode")}[/]");
            await ProcessLegacyAsync(userInput);
            return;
        }

        // Agent mode - everything goes through AgentLoop
        await _agentLoop.RunAsync(userInput);
    }

    /// <summary>
    /// Splits on the first space only, so arguments may contain spaces. Example: "search user login
    /// flow" gives command "search" and arg "user login flow". The command is lowercased here,
    /// unlike the checks in `ProcessAsync`.
    /// </summary>
    private async Task HandleSlashCommand(string cmd)
    {
        var parts = cmd.Split(' ', 2);
        var command = parts[0].ToLower();
        var arg = parts.Length > 1 ? parts[1].Trim() : "";

        switch (command)
        {
            case "read":
                if (string.IsNullOrEmpty(arg))
                {
                    AnsiConsole.MarkupLine("[yellow]Usage: /read <file>[/]");
                    return;
                }
                // The path is passed as typed, and `ReadFileTool` resolves it against the working
                // directory it was given.
                var readResult = await _tools.ExecuteAsync("read_file", new Dictionary<string, object?> { ["path"] = arg });
                if (readResult.Success)
                    AnsiConsole.Write(new Panel(Markup.Escape(readResult.Content!)).Header(arg).Border(BoxBorder.Rounded));
                else
                    AnsiConsole.MarkupLine($"[red]{Markup.Escape(readResult.Error ?? "Error")}[/]");
                break;

            case "ls":
                // With no argument the listing is of "." inside the tool's working directory.
                var lsResult = await _tools.ExecuteAsync("list_directory", new Dictionary<string, object?> { ["path"] = string.IsNullOrEmpty(arg) ? "." : arg });
                AnsiConsole.MarkupLine(lsResult.Success ? Markup.Escape(lsResult.Content!) : $"[red]{Markup.Escape(lsResult.Error ?? "Error")}[/]");
                break;

            case "build":
                // An explicit path argument is built as given; a .csproj is searched for only when
                // none is given.
                var csproj = string.IsNullOrEmpty(arg) ? FindCsproj() : arg;
                if (csproj == null)
                {
                    AnsiConsole.MarkupLine($"[red]{Lang.Get("no_csproj")}[/]");
                    return;
                }
                AnsiConsole.MarkupLine($"[yellow]{Lang.Get("building", Markup.Escape(Path.GetFileName(csproj)))}[/]");
                var buildResult = await _tools.ExecuteAsync("dotnet_build", new Dictionary<string, object?> { ["path"] = csproj });
                // On failure the tool's `Error` is shown when set, and its `Content` otherwise.
                AnsiConsole.MarkupLine(buildResult.Success ? $"[green]{Lang.Get("build_successful")}[/]" : $"[red]{Lang.Get("build_failed")}[/]\n{Markup.Escape(buildResult.Error ?? buildResult.Content)}");
                break;

            case "analyze":
                AnsiConsole.MarkupLine($"[yellow]{Lang.Get("analyzing_project")}[/]");
                // With no argument the working directory itself is analyzed.
                var analyzeResult = await _tools.ExecuteAsync("analyze_project", new Dictionary<string, object?> { ["path"] = string.IsNullOrEmpty(arg) ? _workingDirectory : arg });
                AnsiConsole.MarkupLine(analyzeResult.Success ? Markup.Escape(analyzeResult.Content!) : $"[red]{Markup.Escape(analyzeResult.Error ?? "Error")}[/]");
                break;

            case "search":
                if (string.IsNullOrEmpty(arg))
                {
                    AnsiConsole.MarkupLine("[yellow]Usage: /search <query>[/]");
                    return;
                }
                // Always asks the semantic search tool for the 5 closest matches.
                var searchResult = await _tools.ExecuteAsync("search_code", new Dictionary<string, object?> { ["query"] = arg, ["topK"] = 5 });
                AnsiConsole.MarkupLine(searchResult.Success ? Markup.Escape(searchResult.Content!) : $"[red]{Markup.Escape(searchResult.Error ?? "Error")}[/]");
                break;

            default:
                // Escaped because the command text comes straight from the user.
                AnsiConsole.MarkupLine($"[yellow]{Lang.Get("unknown_command", Markup.Escape(command))}[/]");
                break;
        }
    }

    private static void ShowHelp()
    {
        AnsiConsole.MarkupLine("");
        AnsiConsole.MarkupLine($"[blue bold]{Lang.Get("help_title")}[/]");
        AnsiConsole.MarkupLine("");

        // Chat with AI
        AnsiConsole.MarkupLine($"[blue]{Lang.Get("help_chat")}[/]");
        AnsiConsole.MarkupLine($"  {Lang.Get("help_chat_desc")}");
        AnsiConsole.MarkupLine($"  {Lang.Get("help_chat_ai")}");
        AnsiConsole.MarkupLine("");

        // Commands
        AnsiConsole.MarkupLine($"[blue]{Lang.Get("help_commands")}[/]");
        AnsiConsole.MarkupLine($"  [green]/help[/]            {Lang.Get("help_show_help")}");
        AnsiConsole.MarkupLine($"  [green]/clear[/]           {Lang.Get("help_clear")}");
        AnsiConsole.MarkupLine($"  [green]/config[/]          {Lang.Get("help_config")}");
        AnsiConsole.MarkupLine($"  [green]/index[/]           {Lang.Get("help_index")}");
        AnsiConsole.MarkupLine($"  [green]/stats[/]           {Lang.Get("help_stats")}");
        AnsiConsole.MarkupLine($"  [green]/tools[/]           {Lang.Get("help_tools")}");
        AnsiConsole.MarkupLine($"  [green]/plan[/] <goal>      {Lang.Get("help_plan")}");
        AnsiConsole.MarkupLine($"  [green]/kb[/]              {Lang.Get("help_kb")}");
        AnsiConsole.MarkupLine($"  [green]/download-model[/]  {Lang.Get("help_download_model")}");
        AnsiConsole.MarkupLine($"  [green]/privacy[/]         {Lang.Get("help_privacy")}");
        AnsiConsole.MarkupLine($"  [green]/terms[/]           {Lang.Get("help_terms")}");
        AnsiConsole.MarkupLine($"  [green]/logout[/]          {Lang.Get("help_logout")}");
        AnsiConsole.MarkupLine("");

        // Direct tools
        AnsiConsole.MarkupLine($"[blue]{Lang.Get("help_direct_tools")}[/]");
        AnsiConsole.MarkupLine($"  [green]/read[/] <file>     {Lang.Get("help_read")}");
        // The doubled brackets are Spectre's escape, so the line prints "[path]" literally.
        AnsiConsole.MarkupLine($"  [green]/ls[/] [[path]]       {Lang.Get("help_ls")}");
        AnsiConsole.MarkupLine($"  [green]/build[/]           {Lang.Get("help_build")}");
        AnsiConsole.MarkupLine($"  [green]/analyze[/]         {Lang.Get("help_analyze")}");
        AnsiConsole.MarkupLine($"  [green]/search[/] <query>  {Lang.Get("help_search")}");
        AnsiConsole.MarkupLine("");

        // Examples
        AnsiConsole.MarkupLine($"[dim]{Lang.Get("help_examples")}[/]");
        AnsiConsole.MarkupLine($"[dim]  {Lang.Get("help_example_1")}[/]");
        AnsiConsole.MarkupLine($"[dim]  {Lang.Get("help_example_2")}[/]");
        AnsiConsole.MarkupLine($"[dim]  {Lang.Get("help_example_3")}[/]");
        AnsiConsole.MarkupLine("");
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the largest unit is reached. Example:
    /// 1536 gives "1.5 KB", and 3 TB stays in the top unit as "3072 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        int order = 0;
        double size = bytes;
        while (size >= 1024 && order < sizes.Length - 1) { order++; size /= 1024; }
        return $"{size:0.##} {sizes[order]}";
    }

    /// <summary>
    /// The new agent loop is live as soon as it is created. The same JSON is then written both to
    /// the working directory, which `TryLoadConfig` prefers, and to the home folder, which other
    /// directories fall back to.
    /// </summary>
    private async Task ConfigureLLMAsync()
    {
        AnsiConsole.MarkupLine($"[blue]{Lang.Get("config_title")}[/]");
        
        var provider = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title(Lang.Get("config_select"))
                .AddChoices("Kimi", "OpenAI", "Claude"));
        
        // `Secret()` masks the key as it is typed.
        var apiKey = AnsiConsole.Prompt(new TextPrompt<string>(Lang.Get("config_apikey", provider)).Secret());

        // Each provider maps to one fixed model name. The default arm only applies if the choices
        // above change.
        var model = provider switch
        {
            "Kimi" => "kimi-latest",
            "OpenAI" => "gpt-4",
            "Claude" => "claude-sonnet-4-6",
            _ => "kimi-latest"
        };

        _llmConfig = new LLMConfig { Provider = provider, ApiKey = apiKey, Model = model };

        var llmClient = LLMFactory.Create(_llmConfig, _loggerFactory);
        _agentLoop = new AgentLoop(llmClient, _tools, _vectorStore, _workingDirectory,
            _loggerFactory.CreateLogger<AgentLoop>(), skipConfirmations: _skipConfirmations, strictTestMode: _strictTestMode);
        
        // Save config - in the working directory and globally (available from any session)
        var localConfigPath = Path.Combine(_workingDirectory, ".draromex", "config.json");
        // Creates `.draromex` if it is missing, because the write below would fail without it.
        Directory.CreateDirectory(Path.GetDirectoryName(localConfigPath)!);
        // Serialized once and reused, so both files hold identical content.
        var configJson = JsonSerializer.Serialize(_llmConfig);
        await File.WriteAllTextAsync(localConfigPath, configJson);

        var globalConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".draromex", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(globalConfigPath)!);
        await File.WriteAllTextAsync(globalConfigPath, configJson);

        AnsiConsole.MarkupLine($"[green]{Lang.Get("config_done", provider)}[/]");
    }

    private async Task DownloadModelAsync()
    {
        var downloader = new ModelDownloader(null);
        
        // If the model is already present, this only reports its path. It does not reload or
        // reindex.
        if (downloader.IsModelAvailable())
        {
            AnsiConsole.MarkupLine($"[green]{Lang.Get("model_already_downloaded")}[/]");
            AnsiConsole.MarkupLine($"[dim]Path: {downloader.ModelPath}[/]");
            return;
        }

        AnsiConsole.MarkupLine($"[blue]{Lang.Get("model_downloading")}[/]");
        AnsiConsole.MarkupLine($"[dim]{Lang.Get("model_semantic_desc")}[/]");
        AnsiConsole.MarkupLine("[dim]Source: HuggingFace (sentence-transformers/all-MiniLM-L6-v2)[/]");
        AnsiConsole.WriteLine();

        try
        {
            await AnsiConsole.Progress()
                .AutoClear(false)
                .Columns(new ProgressColumn[]
                {
                    new TaskDescriptionColumn(),
                    new ProgressBarColumn(),
                    new PercentageColumn(),
                    new SpinnerColumn(),
                })
                .StartAsync(async ctx =>
                {
                    // The bar is sized 0–100 so that parsed percentages can be assigned to it
                    // directly.
                    var task = ctx.AddTask($"[green]Downloading model[/]", maxValue: 100);

                    await downloader.EnsureModelExistsAsync(new Progress<string>(msg =>
                    {
                        if (msg.Contains('%'))
                        {
                            // Parse percentage from message
                            var percentStr = msg.Split('%')[0];
                            var lastSpace = percentStr.LastIndexOf(' ');
                            if (lastSpace >= 0 && int.TryParse(percentStr[(lastSpace + 1)..], out var pct))
                            {
                                task.Value = pct;
                            }
                        }
                        task.Description = $"[dim]{Markup.Escape(msg)}[/]";
                    }));

                    // Forces the bar to full once the download returns, whatever the last parsed
                    // percentage was.
                    task.Value = 100;
                });

            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[green]{Lang.Get("model_download_ok")}[/]");
            AnsiConsole.MarkupLine($"[yellow]{Lang.Get("model_reload")}[/]");

            // Reload embedding service with the new model
            _embeddingDisposable?.Dispose();
            
            var onnxService = new OnnxEmbeddingService(downloader.ModelPath, downloader.VocabPath);
            _embeddingDisposable = onnxService;

            // Reinitialize vector store with new embedding service
            var dbPath = Path.Combine(_workingDirectory, ".draromex", "vectors.db");
            // Uses the same database path as the constructor, so this store works on the same file
            // with the new embedding service. The whole project is then indexed again with it,
            // each message printed.
            var newStore = new SQLiteVectorStore(dbPath, onnxService);
            await newStore.InitializeAsync();
            await newStore.IndexProjectAsync(_workingDirectory, new Progress<string>(msg =>
            {
                AnsiConsole.MarkupLine($"[dim]{Markup.Escape(msg)}[/]");
            }));

            // Update the vector store reference and the tools that use it
            typeof(InteractiveAgent).GetField("_vectorStore", 
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .SetValue(this, newStore);
            // These three tools are registered again with the new store so that searches and stats
            // use it.
            _tools.Register(new SemanticSearchTool(newStore, _loggerFactory.CreateLogger<SemanticSearchTool>()));
            _tools.Register(new ReindexProjectTool(newStore, _workingDirectory));
            _tools.Register(new GetIndexStatsTool(newStore));

            // Reinitialize agent loop if LLM is configured
            if (_llmConfig != null && _agentLoop != null)
            {
                var llmClient = LLMFactory.Create(_llmConfig, _loggerFactory);
                _agentLoop = new AgentLoop(llmClient, _tools, newStore, _workingDirectory,
                    _loggerFactory.CreateLogger<AgentLoop>(), skipConfirmations: _skipConfirmations, strictTestMode: _strictTestMode);
            }

            AnsiConsole.MarkupLine($"[green]{Lang.Get("model_active")}[/]");
        }
        catch (Exception ex)
        {
            // Any failure in downloading, loading the model or reindexing lands here and is
            // reported, not thrown.
            AnsiConsole.MarkupLine($"[red]{Lang.Get("model_download_fail", Markup.Escape(ex.Message))}[/]");
            AnsiConsole.MarkupLine($"[dim]Check your internet connection and try again.[/]");
        }
    }

    /// <summary>
    /// Trimming the start lets input with leading spaces still match a command name in the handler.
    /// </summary>
    private async Task ProcessLegacyAsync(string userInput)
    {
        // Legacy mode - just handle slash commands like before
        await HandleSlashCommand(userInput.TrimStart());
    }

    /// <summary>
    /// Returns immediately if no background task was started. Otherwise it rethrows whatever the
    /// indexing task threw.
    /// </summary>
    public async Task WaitForIndexingAsync()
    {
        if (_backgroundIndexTask != null)
            await _backgroundIndexTask;
    }

    /// <summary>
    /// Sends a single goal straight to the agent loop, skipping command parsing. It only reports an
    /// error when no LLM is configured.
    /// </summary>
    public async Task RunAutoAsync(string goal)
    {
        if (_agentLoop == null)
        {
            AnsiConsole.MarkupLine($"[red]{Lang.Get("llm_not_configured_auto")}[/]");
            return;
        }

        await _agentLoop.RunAsync(goal);
    }

    /// <summary>
    /// Looks in the top folder first, then in the whole tree. With several matches it takes the
    /// first one `Directory.GetFiles` returns, and it returns null when the tree has none.
    /// </summary>
    private string? FindCsproj()
    {
        return Directory.GetFiles(_workingDirectory, "*.csproj", SearchOption.TopDirectoryOnly).FirstOrDefault()
            ?? Directory.GetFiles(_workingDirectory, "*.csproj", SearchOption.AllDirectories).FirstOrDefault();
    }
}
