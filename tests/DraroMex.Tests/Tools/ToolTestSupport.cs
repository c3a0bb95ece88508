/*
 * Shared helpers for the tool tests. PageServer answers every request with one fixed page, and Run
 * supplies a null logger, an argument dictionary builder and a time limit around tool calls.
 */
using System.Net;
using System.Text;
using DraroMex.Core.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DraroMex.Tests.Tools;

/// <summary>
/// Serves one fixed HTML page on 127.0.0.1 and remembers the last "q" query value.
/// </summary>
internal sealed class PageServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public PageServer(string html, HttpStatusCode status = HttpStatusCode.OK)
    {
        Url = $"http://127.0.0.1:{TempDir.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The accept loop runs in the background so the constructor returns at once. Every request
        // gets the same page and status.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    var ctx = await _listener.GetContextAsync();
                    LastQuery = ctx.Request.QueryString["q"];
                    var bytes = Encoding.UTF8.GetBytes(html);
                    ctx.Response.StatusCode = (int)status;
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
                catch (Exception) { return; }
            }
        });
    }

    public string Url { get; }

    public string? LastQuery { get; private set; }

    public void Dispose() => _listener.Close();
}

internal static class Run
{
    public static ILogger<T> Log<T>() => NullLogger<T>.Instance;

    /// <summary>
    /// A repeated key makes ToDictionary throw.
    /// </summary>
    public static Dictionary<string, object> Args(params (string Key, object Value)[] args) =>
        args.ToDictionary(a => a.Key, a => a.Value);

    /// <summary>
    /// Runs the tool on a worker thread and fails instead of hanging when it takes too long.
    /// </summary>
    public static async Task<ToolResult> Within(IToolHandler tool, Dictionary<string, object> args, int seconds = 5)
    {
        var task = Task.Run(() => tool.ExecuteAsync(args));
        // WhenAny returns whichever task finishes first. If the delay wins, Assert.Same fails and
        // the tool task is left running unobserved.
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))));
        return await task;
    }
}
