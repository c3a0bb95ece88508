/*
 * Runs each file-editing tool with a temporary folder as its base path, then checks both the
 * result text and the file afterwards. Expected text is built with Environment.NewLine, so
 * line-based checks hold on any platform. Numeric parameters are passed both as strings and as
 * ints, so both forms are exercised. The last test checks PathValidator directly and through
 * EditFileTool.
 */
using DraroMex.Tools.FileEditing;
using DraroMex.Tools.Security;
using Xunit;
using static DraroMex.Tests.Tools.Run;

namespace DraroMex.Tests.Tools;

public class FileEditingToolsTests
{
    private static readonly string NL = Environment.NewLine;

    [Fact]
    public async Task EditFile_ReplacesEveryOccurrence()
    {
        using var dir = new TempDir();
        // Both occurrences are replaced, not only the first, so the count reads 2.
        dir.File("a.txt", "foo bar foo");
        var result = await new EditFileTool(Log<EditFileTool>(), dir.Path)
            .ExecuteAsync(Args(("path", "a.txt"), ("old_content", "foo"), ("new_content", "baz")));
        Assert.True(result.Success, result.Error);
        Assert.Contains("Replaced 2", result.Content);
        Assert.Equal("baz bar baz", dir.Read("a.txt"));
    }

    [Fact]
    public async Task EditFile_EmptyOldContent_IsRejectedLikeMissing()
    {
        using var dir = new TempDir();
        dir.File("a.txt", "text");
        // An empty old_content gets the same error text as a missing one, and the file stays
        // untouched.
        var result = await Within(new EditFileTool(Log<EditFileTool>(), dir.Path),
            Args(("path", "a.txt"), ("old_content", ""), ("new_content", "x")));
        Assert.False(result.Success);
        Assert.Equal("Missing required parameter: old_content", result.Error);
        Assert.Equal("text", dir.Read("a.txt"));
    }

    [Fact]
    public async Task FindAndReplace_RegexUsesCaptureGroups()
    {
        using var dir = new TempDir();
        dir.File("a.cs", "int x1; int x2;");
        // With regex "true", $1 in the replacement inserts the captured digit, so x1 becomes y1
        // and x2 becomes y2.
        var result = await new FindAndReplaceTool(Log<FindAndReplaceTool>(), dir.Path)
            .ExecuteAsync(Args(("path", "a.cs"), ("search", @"x(\d)"), ("replace", "y$1"), ("regex", "true")));
        Assert.True(result.Success, result.Error);
        Assert.Contains("Replaced 2", result.Content);
        Assert.Equal("int y1; int y2;", dir.Read("a.cs"));
    }

    [Fact]
    public async Task FindAndReplace_EmptyPlainSearch_IsRejectedLikeMissing()
    {
        using var dir = new TempDir();
        dir.File("a.txt", "text");
        var result = await Within(new FindAndReplaceTool(Log<FindAndReplaceTool>(), dir.Path),
            Args(("path", "a.txt"), ("search", ""), ("replace", "x")));
        Assert.False(result.Success);
        Assert.Equal("Missing required parameter: search", result.Error);
    }

    [Fact]
    public async Task DeleteLines_RemovesRangeAndMatches()
    {
        using var dir = new TempDir();
        dir.File("a.txt", string.Join(NL, "1", "2", "3", "4", "// x", "6") + NL);
        var tool = new DeleteLinesTool(Log<DeleteLinesTool>(), dir.Path);
        Assert.Contains("Deleted 2", (await tool.ExecuteAsync(Args(("path", "a.txt"), ("start_line", "2"), ("end_line", 3)))).Content);
        Assert.Contains("Deleted 1", (await tool.ExecuteAsync(Args(("path", "a.txt"), ("content_match", "//")))).Content);
        Assert.Equal(string.Join(NL, "1", "4", "6") + NL, dir.Read("a.txt"));
    }

    [Fact]
    public async Task DeleteLines_RangeWhollyPastTheEnd_DeletesNothing()
    {
        using var dir = new TempDir();
        var text = string.Join(NL, Enumerable.Range(1, 10)) + NL;
        dir.File("a.txt", text);
        var result = await new DeleteLinesTool(Log<DeleteLinesTool>(), dir.Path)
            .ExecuteAsync(Args(("path", "a.txt"), ("start_line", 50), ("end_line", 80)));
        Assert.Contains("Deleted 0", result.Content);
        Assert.Contains("past the end", result.Content);
        Assert.Equal(text, dir.Read("a.txt"));
    }

    [Fact]
    public async Task AppendToFile_AddsNewlineOnlyWhenFileLacksOne()
    {
        using var dir = new TempDir();
        // ended.txt already ends with a newline and open.txt does not. Both must become "one", one
        // line break, then "two". So a separator is added only when missing, and no newline
        // follows the appended text.
        dir.File("ended.txt", "one" + NL);
        dir.File("open.txt", "one");
        var tool = new AppendToFileTool(Log<AppendToFileTool>(), dir.Path);
        Assert.True((await tool.ExecuteAsync(Args(("path", "ended.txt"), ("content", "two")))).Success);
        Assert.True((await tool.ExecuteAsync(Args(("path", "open.txt"), ("content", "two")))).Success);
        Assert.Equal("one" + NL + "two", dir.Read("ended.txt"));
        Assert.Equal("one" + NL + "two", dir.Read("open.txt"));
    }

    [Fact]
    public async Task InsertAtLine_InsertsAndAppends_ButRejectsPastTheEnd()
    {
        using var dir = new TempDir();
        dir.File("a.txt", "a" + NL + "c" + NL);
        var tool = new InsertAtLineTool(Log<InsertAtLineTool>(), dir.Path);
        Assert.True((await tool.ExecuteAsync(Args(("path", "a.txt"), ("line_number", "2"), ("content", "b")))).Success);
        Assert.True((await tool.ExecuteAsync(Args(("path", "a.txt"), ("line_number", 4), ("content", "d")))).Success);
        var past = await tool.ExecuteAsync(Args(("path", "a.txt"), ("line_number", 6), ("content", "x")));
        Assert.False(past.Success);
        Assert.Contains("out of range", past.Error);
        Assert.Equal(string.Join(NL, "a", "b", "c", "d") + NL, dir.Read("a.txt"));
    }

    [Fact]
    public async Task PathOutsideBaseFolder_IsRejected()
    {
        using var dir = new TempDir();
        // ".." segments are resolved before the check, so sub/../a.txt counts as inside.
        // ResolveSafe turns the relative path into the full path under the base.
        Assert.True(PathValidator.IsPathSafe(Path.Combine(dir.Path, "sub", "..", "a.txt"), dir.Path, out _));
        Assert.Equal(Path.Combine(dir.Path, "a.txt"), PathValidator.ResolveSafe("sub/../a.txt", dir.Path));
        // A sibling folder whose name only starts with the base path must count as outside, which
        // a plain string-prefix test would accept.
        Assert.False(PathValidator.IsPathSafe(dir.Path + "-other/a.txt", dir.Path, out var error));
        Assert.NotEmpty(error);

        var result = await new EditFileTool(Log<EditFileTool>(), dir.Path)
            .ExecuteAsync(Args(("path", "../outside.txt"), ("old_content", "a"), ("new_content", "b")));
        Assert.False(result.Success);
        Assert.StartsWith("Security:", result.Error);
    }
}
