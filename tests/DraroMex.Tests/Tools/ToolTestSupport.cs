using System.Net;
using System.Net.Sockets;
using System.Text;
using DraroMex.Core.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DraroMex.Tests.Tools;

/// <summary>
/// A temporary folder deleted on dispose.
/// </summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("draromex-tools-").FullName;

    public string File(string relative, string content)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    public string Read(string relative) => System.IO.File.ReadAllText(System.IO.Path.Combine(Path, relative));

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// Serves one fixed HTML page on 127.0.0.1 and remembers the last "q" query value.
/// </summary>
internal sealed class PageServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public PageServer(string html, HttpStatusCode status = HttpStatusCode.OK)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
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

    public static Dictionary<string, object> Args(params (string Key, object Value)[] args) =>
        args.ToDictionary(a => a.Key, a => a.Value);

    /// <summary>
    /// Runs the tool on a worker thread and fails instead of hanging when it takes too long.
    /// </summary>
    public static async Task<ToolResult> Within(IToolHandler tool, Dictionary<string, object> args, int seconds = 5)
    {
        var task = Task.Run(() => tool.ExecuteAsync(args));
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))));
        return await task;
    }
}
