// Example of the Core library's ProtocolHandler (NBP, JSON-RPC style): registers some tools of this
// project for the current folder and answers one JSON request per line of standard input.
// Usage: echo '{"id":"1","method":"tools/list"}' | dotnet run --project examples/ProtocolExample
using DraroMex.Core.Protocol;
using DraroMex.Tools.DotNet;
using DraroMex.Tools.FileEditing;
using DraroMex.Tools.Git;
using Microsoft.Extensions.Logging;

// Logs go to stderr so stdout carries only responses.
using var loggerFactory = LoggerFactory.Create(b =>
    b.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace).SetMinimumLevel(LogLevel.Warning));
var dir = Directory.GetCurrentDirectory();

var handler = new ProtocolHandler(loggerFactory.CreateLogger<ProtocolHandler>());
handler.RegisterTool(new EditFileTool(loggerFactory.CreateLogger<EditFileTool>(), dir));
handler.RegisterTool(new InsertAtLineTool(loggerFactory.CreateLogger<InsertAtLineTool>(), dir));
handler.RegisterTool(new AppendToFileTool(loggerFactory.CreateLogger<AppendToFileTool>(), dir));
handler.RegisterTool(new FindAndReplaceTool(loggerFactory.CreateLogger<FindAndReplaceTool>(), dir));
handler.RegisterTool(new DeleteLinesTool(loggerFactory.CreateLogger<DeleteLinesTool>(), dir));
handler.RegisterTool(new ProjectAnalyzer(loggerFactory.CreateLogger<ProjectAnalyzer>()));
handler.RegisterTool(new GitStatusTool(dir));
handler.RegisterTool(new GitDiffTool(dir));

while (Console.ReadLine() is { } line)
{
    if (!string.IsNullOrWhiteSpace(line))
        Console.WriteLine(await handler.ProcessMessageAsync(line));
}
