/*
 * Runs the git status, commit and diff tools against a throwaway repository that NewRepoAsync
 * builds by running git directly in a temporary folder. Each test gets its own repository, so the
 * tools see a known branch name and an identity that lets commits go through.
 */
using DraroMex.Tools.Git;
using Xunit;
using static DraroMex.Tests.Tools.Run;

namespace DraroMex.Tests.Tools;

public class GitToolsTests
{
    private static async Task<TempDir> NewRepoAsync()
    {
        var dir = new TempDir();
        // Every setup command must exit with 0. The branch is named main so the status check can
        // expect it, and signing is off so a commit does not depend on the machine's git settings.
        foreach (var args in new[] { "init -q -b main", "config user.name Test", "config user.email test@example.com", "config commit.gpgsign false" })
            Assert.Equal(0, (await GitHelper.RunGitAsync(args, dir.Path)).exitCode);
        return dir;
    }

    [Fact]
    public async Task StatusCommitAndDiff_WorkInTemporaryRepository()
    {
        using var dir = await NewRepoAsync();
        dir.File("a.txt", "one\n");

        var status = await new GitStatusTool(dir.Path).ExecuteAsync(new());
        Assert.True(status.Success, status.Error);
        Assert.Contains("Branch: main", status.Content);
        Assert.Contains("Untracked (1)", status.Content);

        var commit = await new GitCommitTool(dir.Path).ExecuteAsync(Args(("message", "first")));
        Assert.True(commit.Success, commit.Error);
        Assert.Contains("Commit successful", commit.Content);

        dir.File("a.txt", "two\n");
        var diff = await new GitDiffTool(dir.Path).ExecuteAsync(new());
        Assert.True(diff.Success, diff.Error);
        Assert.Contains("-one", diff.Content);
        Assert.Contains("+two", diff.Content);
        // After the commit nothing is staged, so the staged diff is empty even though the working
        // copy changed.
        Assert.Equal("No differences found.", (await new GitDiffTool(dir.Path).ExecuteAsync(Args(("staged", true)))).Content);
    }

    [Fact]
    public async Task Commit_SplitsFilesOnCommasOnly()
    {
        using var dir = await NewRepoAsync();
        dir.File("my file.txt", "x");
        dir.File("b.txt", "y");
        dir.File("left out.txt", "z");

        // One name holds a space, and only the comma separates entries, so left out.txt stays
        // uncommitted.
        var commit = await new GitCommitTool(dir.Path).ExecuteAsync(Args(("message", "two files"), ("files", "my file.txt, b.txt")));
        Assert.True(commit.Success, commit.Error);
        var (_, files, _) = await GitHelper.RunGitAsync("show --name-only --format=", dir.Path);
        // Names come back one per line; ordering them makes the check independent of git's output
        // order.
        Assert.Equal(["b.txt", "my file.txt"], files.Split('\n', StringSplitOptions.RemoveEmptyEntries).Order());
    }
}
