/*
 * Exercises InteractiveAgent through ProcessAsync, its slash-command entry point, checking what it
 * prints to the captured console. It also checks the file tools and the localization tables the
 * agent relies on. StartAsync waits for indexing, so /search and /stats see files written before
 * it is called. WriteLocalConfig writes a provider config into the .draromex folder, which the
 * caller must create first.
 */
using DraroMex.Interactive;
using DraroMex.Interactive.Localization;
using DraroMex.Interactive.Onboarding;
using DraroMex.Interactive.Tools;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraroMex.Tests.Interactive;

[Collection("Console")]
public class InteractiveAgentTests : InteractiveTestBase
{
    private async Task<InteractiveAgent> StartAsync()
    {
        var agent = new InteractiveAgent(WorkDir, NullLoggerFactory.Instance);
        await agent.WaitForIndexingAsync();
        return agent;
    }

    private void WriteLocalConfig() =>
        File.WriteAllText(Path.Combine(WorkDir, ".draromex", "config.json"),
            """{"provider":"OpenAI","apiKey":"sk-test","model":"gpt-4"}""");

    [Fact]
    public async Task SlashCommandsPrintWhatTheyShould()
    {
        // Written before StartAsync so that indexing picks up the Invoice class.
        File.WriteAllText(Path.Combine(WorkDir, "Invoice.cs"), "public class Invoice { public decimal Total { get; set; } }");
        var agent = await StartAsync();

        await agent.ProcessAsync("/stats");
        Assert.Contains("Chunks", Console.Output);
        await agent.ProcessAsync("/tools");
        Assert.Contains("insert_at_line", Console.Output);
        await agent.ProcessAsync("/read Invoice.cs");
        Assert.Contains("public decimal Total", Console.Output);
        await agent.ProcessAsync("/ls");
        Assert.Contains("[FILE] Invoice.cs", Console.Output);
        await agent.ProcessAsync("/search invoice total");
        // Only the text after the last "/search" in the output is checked, which keeps the earlier
        // /read and /ls output, which also names Invoice.cs, from satisfying the assertion.
        Assert.Contains("Invoice.cs", Console.Output.Split("/search")[^1]);
        await agent.ProcessAsync("/frobnicate");
        Assert.Contains(Lang.Get("unknown_command", "frobnicate"), Console.Output);
        // A name holding a regex metacharacter must still produce the unknown-command message with
        // the name exactly as typed.
        await agent.ProcessAsync("/foo[");
        Assert.Contains(Lang.Get("unknown_command", "foo["), Console.Output);
    }

    [Fact]
    public async Task WorkingFolderConfigIsLoadedAndLogoutDropsIt()
    {
        // The directory must exist before WriteLocalConfig writes into it. After /logout the flag
        // must clear and the config file must be gone. A fresh agent on the same folder must also
        // start unconfigured.
        Directory.CreateDirectory(Path.Combine(WorkDir, ".draromex"));
        WriteLocalConfig();
        var agent = await StartAsync();
        Assert.True(agent.IsLLMConfigured);

        await agent.ProcessAsync("/logout");

        Assert.False(agent.IsLLMConfigured);
        Assert.False(File.Exists(Path.Combine(WorkDir, ".draromex", "config.json")));
        Assert.False((await StartAsync()).IsLLMConfigured);
    }

    [Fact]
    public async Task BuildWithAPathBuildsThatPath()
    {
        var agent = await StartAsync();

        // The project named here does not exist. The build must be attempted for that file name
        // instead of searching for a csproj, so the output shows Other.csproj being built, no
        // no_csproj message, and a failure.
        await agent.ProcessAsync("/build lib/Other.csproj");

        Assert.Contains(Lang.Get("building", "Other.csproj"), Console.Output);
        Assert.DoesNotContain(Lang.Get("no_csproj"), Console.Output);
        Assert.Contains(Lang.Get("build_failed"), Console.Output);
    }

    [Fact]
    public void EveryKeyTheCodeUsesIsInAllThreeTables()
    {
        // Walks up from the test binary folder until DraroMex.sln is found, then joins the text of
        // every .cs file under DraroMex.Interactive.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "DraroMex.sln"))) root = Path.GetDirectoryName(root)!;
        var source = string.Concat(Directory.GetFiles(Path.Combine(root, "DraroMex.Interactive"), "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
        // Group 1 captures the key, and group 2 succeeds only when a comma follows, meaning the
        // call passes format arguments. For example, Lang.Get("unknown_command", "x") gives the
        // key unknown_command with group 2 matched.
        var calls = System.Text.RegularExpressions.Regex.Matches(source, @"Lang\.Get\(""([a-z0-9_]+)""(,)?");
        // Without a lower bound, an empty match set would let the loops below pass without
        // checking anything.
        Assert.True(calls.Count > 80);

        foreach (var lang in new[] { "en", "es", "pt" })
        {
            // Lang is global state. It is left on the last language here and reset to "en" by
            // InteractiveTestBase's constructor in the next test.
            Lang.Initialize(lang);
            Assert.Equal(lang, Lang.CurrentLanguage);
            foreach (System.Text.RegularExpressions.Match call in calls)
            {
                var text = Lang.Get(call.Groups[1].Value);
                // The text returned for each key must differ from the key itself in every
                // language.
                Assert.NotEqual(call.Groups[1].Value, text);
                // Placeholders must line up exactly: a key called with arguments needs {0} in
                // every table, and a key called without arguments must not contain it.
                Assert.Equal(call.Groups[2].Success, text.Contains("{0}"));
            }
        }
        Assert.DoesNotContain("Document not found", LegalDocuments.GetPrivacyPolicy());
        Assert.DoesNotContain("Document not found", LegalDocuments.GetTermsAndConditions());
    }

    [Fact]
    public async Task FileToolsStayInsideTheWorkingFolder()
    {
        // Relative paths resolve against the folder given to each tool's constructor. Writing to
        // sub/n.txt must create the sub folder, which the list call then reads.
        var write = await new WriteFileTool(WorkDir).ExecuteAsync(new() { ["path"] = "sub/n.txt", ["content"] = "note" });
        var read = await new ReadFileTool(WorkDir).ExecuteAsync(new() { ["path"] = "sub/n.txt" });
        var list = await new ListDirectoryTool(WorkDir).ExecuteAsync(new() { ["path"] = "sub" });
        Assert.True(write.Success);
        Assert.Equal("note", read.Content);
        Assert.Contains("[FILE] n.txt", list.Content);

        // Each tool must reject a parent-folder path with an error starting "Security:", and
        // nothing may be written one level above WorkDir.
        var outside = new Dictionary<string, object?> { ["path"] = "../escape.txt", ["content"] = "x" };
        Assert.StartsWith("Security:", (await new WriteFileTool(WorkDir).ExecuteAsync(outside)).Error);
        Assert.StartsWith("Security:", (await new ReadFileTool(WorkDir).ExecuteAsync(outside)).Error);
        Assert.StartsWith("Security:", (await new ListDirectoryTool(WorkDir).ExecuteAsync(new() { ["path"] = ".." })).Error);
        Assert.False(File.Exists(Path.Combine(WorkDir, "..", "escape.txt")));
    }
}
