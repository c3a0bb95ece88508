/*
 * Runs the shell command tool and the web tools end to end, with real processes and a local
 * PageServer answering the web requests. The command tool is checked for exit codes, both output
 * streams, the working-folder limit and a timeout that must also end child processes. The web
 * tools are checked for parsing search results and turning a page into text.
 */
using System.Diagnostics;
using DraroMex.Tools.Shell;
using DraroMex.Tools.Web;
using Xunit;
using static DraroMex.Tests.Tools.Run;

namespace DraroMex.Tests.Tools;

public class ShellToolsTests
{
    [Fact]
    public async Task RunCommand_RunsInSubfolder_AndRejectsOutsideFolder()
    {
        using var dir = new TempDir();
        dir.File("sub/marker.txt", "");
        var tool = new RunCommandTool(Log<RunCommandTool>(), dir.Path, 30);
        // One command lists the folder, writes to standard error and exits with 3, showing both
        // streams in the result and a nonzero exit reported as failure.
        var command = OperatingSystem.IsWindows() ? "dir /b & echo oops 1>&2 & exit 3" : "ls; echo oops >&2; exit 3";

        var result = await tool.ExecuteAsync(Args(("command", command), ("working_directory", "sub")));
        Assert.False(result.Success);
        Assert.Contains("Exit code: 3", result.Content);
        Assert.Contains("marker.txt", result.Content);
        Assert.Contains("oops", result.Content);

        // A working folder of ".." climbs out of the tool's root, and the tool refuses it.
        var outside = await tool.ExecuteAsync(Args(("command", "ls"), ("working_directory", "..")));
        Assert.StartsWith("Security:", outside.Error);
    }

    [Fact]
    public async Task RunCommand_TimesOutAndKillsProcessTree()
    {
        using var dir = new TempDir();
        var tool = new RunCommandTool(Log<RunCommandTool>(), dir.Path, 1);
        // On Unix a child shell records its pid, then becomes a long sleep under the outer shell.
        var command = OperatingSystem.IsWindows() ? "ping -n 30 127.0.0.1 >nul" : "sh -c 'echo $$ > child.pid; exec sleep 30'; echo after";
        var watch = Stopwatch.StartNew();

        // The 15-second guard is well past the 10-second check below, so a kill that is slow but
        // finishes still reaches that clearer assertion.
        var result = await Within(tool, Args(("command", command)), seconds: 15);
        Assert.False(result.Success);
        Assert.Contains("timed out after 1 seconds", result.Error);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"took {watch.Elapsed}");
        if (OperatingSystem.IsWindows())
            return;

        var stat = $"/proc/{dir.Read("child.pid").Trim()}/stat";
        // Polls up to 20 times at 100 ms for the child to vanish or become a zombie, because the
        // kill can finish after the tool has returned.
        for (var i = 0; i < 20 && File.Exists(stat) && !IsZombie(stat); i++)
            await Task.Delay(100);
        Assert.True(!File.Exists(stat) || IsZombie(stat), "the child process outlived the timeout");
    }

    private static bool IsZombie(string stat)
    {
        // The name in a stat line sits in parentheses and may hold spaces or ')', so the state
        // letter is read after the last ')'. Z or X means the process no longer runs.
        try { return File.ReadAllText(stat).Split(')')[^1].TrimStart()[0] is 'Z' or 'X'; }
        catch (IOException) { return true; }
    }
}

[Collection("Environment")]
public class WebToolsTests
{
    /// <summary>
    /// The first result has a redirect link whose uddg parameter carries the encoded target, plus
    /// bold tags and entities. The second has a direct link, a single-quoted class and a div
    /// snippet.
    /// </summary>
    private const string SearchPage = """
        <html><body>
        <div class="result"><h2><a rel="nofollow" class="result__a" href="//duckduckgo.com/l/?uddg=https%3A%2F%2Fexample.com%2Fpage%3Fa%3D1&amp;rut=abc">Title <b>words</b> &amp; more</a></h2>
        <a class="result__snippet" href="//duckduckgo.com/l/?uddg=x">Snippet <b>text</b> &quot;here&quot;</a></div>
        <div class="result"><a class='result__a' href="https://direct.example.org/x">Second</a>
        <div class="result__snippet">Other snippet</div></div>
        </body></html>
        """;

    [Fact]
    public async Task WebSearch_ParsesResultsFromConfiguredEndpoint()
    {
        using var server = new PageServer(SearchPage);
        var saved = Environment.GetEnvironmentVariable("DRAROMEX_SEARCH_URL");
        // The old value is restored in finally, so later tests see the environment as it was.
        Environment.SetEnvironmentVariable("DRAROMEX_SEARCH_URL", server.Url + "html/");
        try
        {
            var result = await new WebSearchTool(Log<WebSearchTool>()).ExecuteAsync(Args(("query", "c# & .net"), ("count", "5")));
            Assert.True(result.Success, result.Error);
            // The server keeps the decoded q value, so the '#' and '&' in the query made the round
            // trip intact.
            Assert.Equal("c# & .net", server.LastQuery);
            Assert.Contains("1. Title words & more", result.Content);
            // The URL is the decoded uddg target and ends at the newline, without the rest of the
            // redirect link.
            Assert.Contains("URL: https://example.com/page?a=1\n", result.Content.ReplaceLineEndings("\n"));
            Assert.Contains("Snippet text \"here\"", result.Content);
            Assert.Contains("2. Second", result.Content);
            Assert.Contains("URL: https://direct.example.org/x", result.Content);
            Assert.Contains("Other snippet", result.Content);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRAROMEX_SEARCH_URL", saved);
        }
    }

    [Fact]
    public async Task WebFetch_ReturnsReadableText_AndRejectsNonHttpUrl()
    {
        using var server = new PageServer("<html><head><style>p{color:red}</style><script>var x = 1;</script></head>" +
            "<body><h1>Heading</h1><p>Caf&eacute;   <b>menu</b> &lt;today&gt;</p><p>" + new string('z', 100) + "</p></body></html>");
        var tool = new WebFetchTool(Log<WebFetchTool>());

        // A max_length of 40 cuts the text inside the run of z characters, and a note reports how
        // much was shown.
        var result = await tool.ExecuteAsync(Args(("url", server.Url), ("max_length", "40")));
        Assert.True(result.Success, result.Error);
        Assert.StartsWith("Heading\nCafé menu <today>\nzz", result.Content);
        Assert.DoesNotContain("color", result.Content);
        Assert.DoesNotContain("var x", result.Content);
        Assert.Contains("[truncated: showing 40 of", result.Content);

        var rejected = await tool.ExecuteAsync(Args(("url", "file:///etc/passwd")));
        Assert.False(rejected.Success);
        Assert.Contains("Only http and https", rejected.Error);
    }
}
