/*
 * Drives AgentLoop and PlanningAgentLoop against a FakeLlmClient that replays scripted responses,
 * so each test can check which tool ran, what reached the working folder and what was sent back to
 * the model later. CreateToolsAsync registers a file writer rooted at WorkDir and the build tool,
 * and opens a vector store inside the working folder. CreateLoopAsync wraps these in an AgentLoop
 * with confirmations skipped, so tool calls run without console input. Assertions index
 * llm.Requests, so they depend on the order in which a loop calls the model. Console text is
 * matched through Lang keys, not literal strings.
 */
using DraroMex.Core.Protocol;
using DraroMex.Interactive;
using DraroMex.Interactive.Agent;
using DraroMex.Interactive.Localization;
using DraroMex.Interactive.Tools;
using DraroMex.LLM;
using DraroMex.Tools.DotNet;
using DraroMex.VectorDB;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraroMex.Tests.Interactive;

/// <summary>
/// Tests in the "Console" collection run with parallelization disabled, because each one replaces
/// the process-wide AnsiConsole.Console.
/// </summary>
[Collection("Console")]
public class AgentLoopTests : InteractiveTestBase
{
    /// <summary>
    /// InitializeAsync must finish before the store is handed to a loop. The database path sits
    /// inside WorkDir, so every test gets its own store.
    /// </summary>
    private async Task<(ToolRegistry, SQLiteVectorStore)> CreateToolsAsync()
    {
        var tools = new ToolRegistry();
        tools.Register(new WriteFileTool(WorkDir));
        tools.Register(new BuildTool(NullLogger<BuildTool>.Instance));
        var store = new SQLiteVectorStore(Path.Combine(WorkDir, ".draromex", "vectors.db"));
        await store.InitializeAsync();
        return (tools, store);
    }

    /// <summary>
    /// The MaxIterations test shows how this limit behaves: one iteration is enough for a direct
    /// answer but not for a tool call that still needs a follow-up.
    /// </summary>
    private async Task<AgentLoop> CreateLoopAsync(FakeLlmClient llm, int maxIterations = 30)
    {
        var (tools, store) = await CreateToolsAsync();
        return new AgentLoop(llm, tools, store, WorkDir, NullLogger<AgentLoop>.Instance,
            maxIterations: maxIterations, skipConfirmations: true);
    }

    [Fact]
    public async Task ToolCallRunsItsResultGoesBackAndTheStreamedAnswerIsKept()
    {
        // Requests[0] is the first turn and Requests[1] follows the tool run, carrying its result.
        // Requests[2] comes from the second RunAsync, and its history must hold an assistant
        // message with the fake's streamed text.
        var llm = new FakeLlmClient(
            FakeLlmClient.Call("write_file", new() { ["path"] = "a.txt", ["content"] = "hi" }),
            new ChatResponse { Content = "written" });
        var loop = await CreateLoopAsync(llm);

        await loop.RunAsync("write a file");
        await loop.RunAsync("thanks");

        Assert.Equal("hi", File.ReadAllText(Path.Combine(WorkDir, "a.txt")));
        // Single requires exactly one tool message, and its ToolCallId must echo the Id that
        // FakeLlmClient.Call builds from "call_" plus the tool name.
        var toolMessage = llm.Requests[1].Messages.Single(m => m.Role == "tool");
        Assert.Equal("call_write_file", toolMessage.ToolCallId);
        Assert.Contains("File written", toolMessage.Content);
        Assert.Contains(llm.Requests[2].Messages, m => m.Role == "assistant" && m.Content!.Contains("Final answer"));
    }

    [Fact]
    public async Task TruncatedToolCallIsNotRun()
    {
        // A "max_tokens" stop reason on a tool call must stop the loop from running it. The loop
        // sends back a tool message mentioning truncation, and b.txt is never written.
        var llm = new FakeLlmClient(
            FakeLlmClient.Call("write_file", new() { ["path"] = "b.txt", ["content"] = "partial" }, "max_tokens"),
            new ChatResponse { Content = "ok" });
        var loop = await CreateLoopAsync(llm);

        await loop.RunAsync("write b");

        Assert.False(File.Exists(Path.Combine(WorkDir, "b.txt")));
        Assert.Contains("truncated", llm.Requests[1].Messages.Single(m => m.Role == "tool").Content);
    }

    [Fact]
    public async Task MaxIterationsWarningOnlyWhenTurnsRunOut()
    {
        // Console.Output accumulates, so the DoesNotContain check has to run before the second
        // loop prints anything. The second loop's single iteration is spent on write_file, and
        // only then does the warning appear.
        var warning = Lang.Get("max_iterations");
        var answered = await CreateLoopAsync(new FakeLlmClient(new ChatResponse { Content = "at once" }), maxIterations: 1);
        await answered.RunAsync("question");
        Assert.DoesNotContain(warning, Console.Output);

        var looping = await CreateLoopAsync(new FakeLlmClient(
            FakeLlmClient.Call("write_file", new() { ["path"] = "c.txt", ["content"] = "x" })), maxIterations: 1);
        await looping.RunAsync("question");
        Assert.Contains(warning, Console.Output);
    }

    [Fact]
    public async Task PlanningLoopPlansExecutesAToolAndVerifies()
    {
        // The SDK project gives the verify phase something real to build. The responses come in
        // this order: the plan text, the write_file call, then a closing text.
        File.WriteAllText(Path.Combine(WorkDir, "App.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup></Project>");
        var llm = new FakeLlmClient(
            new ChatResponse { Content = "1. CREATE Hello.cs - a class" },
            FakeLlmClient.Call("write_file", new() { ["path"] = "Hello.cs", ["content"] = "public class Hello { }" }),
            new ChatResponse { Content = "Plan done" });
        var (tools, store) = await CreateToolsAsync();

        await new PlanningAgentLoop(llm, tools, store, WorkDir, NullLogger<PlanningAgentLoop>.Instance).RunAsync("add Hello");

        Assert.True(File.Exists(Path.Combine(WorkDir, "Hello.cs")));
        // The plan returned by the first model call must be carried into the second request's
        // messages.
        Assert.Contains(llm.Requests[1].Messages, m => m.Content!.Contains("1. CREATE Hello.cs"));
        Assert.Contains(Lang.Get("phase_verify"), Console.Output);
        Assert.Contains(Lang.Get("build_successful"), Console.Output);
    }

    /// <summary>
    /// Registered after the real BuildTool under the same "dotnet_build" name. It records the path
    /// argument and reports success without building anything.
    /// </summary>
    private sealed class RecordingBuildTool : IToolHandler
    {
        public string Name => "dotnet_build";
        public string Description => "Records the path it is asked to build";
        public string? BuiltPath { get; private set; }

        public Task<ToolResult> ExecuteAsync(Dictionary<string, object> parameters, CancellationToken ct = default)
        {
            BuiltPath = parameters["path"].ToString();
            return Task.FromResult(new ToolResult { Success = true });
        }
    }

    [Fact]
    public async Task PlanningLoopVerifiesTheWholeSolution()
    {
        // The folder holds a solution at the root and a project in Lib. The assertion requires
        // verification to build the root .sln rather than Lib.csproj.
        File.WriteAllText(Path.Combine(WorkDir, "App.sln"), "");
        Directory.CreateDirectory(Path.Combine(WorkDir, "Lib"));
        File.WriteAllText(Path.Combine(WorkDir, "Lib", "Lib.csproj"), "<Project />");
        var (tools, store) = await CreateToolsAsync();
        var build = new RecordingBuildTool();
        tools.Register(build);

        await new PlanningAgentLoop(new FakeLlmClient(new ChatResponse { Content = "1. BUILD" }), tools, store, WorkDir,
            NullLogger<PlanningAgentLoop>.Instance).RunAsync("check the build");

        Assert.Equal(Path.Combine(WorkDir, "App.sln"), build.BuiltPath);
    }
}
