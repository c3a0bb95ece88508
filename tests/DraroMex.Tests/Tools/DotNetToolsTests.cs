/*
 * Runs the .NET tools on small projects written into temporary folders. ProjectAnalyzer reads
 * csproj files, BuildTool and DotNetTestTool are checked against real compiler and test output,
 * and CodeGenerator renders templates. Sdk is a project template whose {0} slot takes extra
 * properties and {1} extra items, and Csproj fills both slots.
 */
using DraroMex.Tools.CodeGeneration;
using DraroMex.Tools.DotNet;
using Xunit;
using static DraroMex.Tests.Tools.Run;

namespace DraroMex.Tests.Tools;

public class DotNetToolsTests
{
    private const string Sdk = "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0</TargetFramework>{0}</PropertyGroup>{1}</Project>";

    private static string Csproj(string properties = "", string items = "") => string.Format(Sdk, properties, items);

    [Fact]
    public async Task AnalyzeProject_ListsProjectsWithReferencesAndFileCounts()
    {
        using var dir = new TempDir();
        // App references a package and Lib. The files under obj and bin must be skipped, so only
        // Program.cs and Models/User.cs count as C# files, and only App and Lib count as projects.
        dir.File("App/App.csproj", Csproj(items: "<ItemGroup><PackageReference Include=\"Serilog\" Version=\"4.0.0\" /><ProjectReference Include=\"../Lib/Lib.csproj\" /></ItemGroup>"));
        dir.File("App/Program.cs", "");
        dir.File("App/Models/User.cs", "");
        dir.File("App/obj/Generated.cs", "");
        dir.File("App/bin/Copy.csproj", Csproj());
        // Replacing "TargetFramework>" rewrites both the opening and closing tags. The analyzer
        // must list a multi-targeted project's frameworks, comma-separated.
        dir.File("Lib/Lib.csproj", Csproj().Replace("TargetFramework>", "TargetFrameworks>").Replace("net10.0", "net8.0;net10.0"));

        var result = await new ProjectAnalyzer(Log<ProjectAnalyzer>()).ExecuteAsync(Args(("path", dir.Path)));
        Assert.True(result.Success, result.Error);
        Assert.Contains("Found 2 project(s)", result.Content);
        Assert.Contains("C# files: 2", result.Content);
        Assert.Contains("Package: Serilog 4.0.0", result.Content);
        Assert.Contains("Project reference: ../Lib/Lib.csproj", result.Content);
        Assert.Contains("Target framework(s): net8.0, net10.0", result.Content);
    }

    [Fact]
    public async Task Build_ReportsCompileErrorThenSucceeds()
    {
        using var dir = new TempDir();
        // The failing build is given the csproj path and must report CS0029 naming Broken.cs.
        // After the fix, the build is given the folder and Release, which covers both forms of
        // path.
        var project = dir.File("Lib/Lib.csproj", Csproj());
        dir.File("Lib/Broken.cs", "public class Broken { public int X() { return \"no\"; } }");
        var tool = new BuildTool(Log<BuildTool>());

        var failed = await tool.ExecuteAsync(Args(("path", project)));
        Assert.False(failed.Success);
        Assert.Contains("error CS0029", failed.Error);
        Assert.Contains("Broken.cs", failed.Error);

        dir.File("Lib/Broken.cs", "public class Broken { public int X() { return 1; } }");
        var built = await tool.ExecuteAsync(Args(("path", Path.Combine(dir.Path, "Lib")), ("configuration", "Release")));
        Assert.True(built.Success, built.Error);
    }

    [Fact]
    public async Task Test_CountsPassedFailedAndSkipped()
    {
        using var dir = new TempDir();
        var project = dir.File("T/T.csproj", Csproj("<IsPackable>false</IsPackable>",
            "<ItemGroup><PackageReference Include=\"Microsoft.NET.Test.Sdk\" Version=\"18.0.1\" /><PackageReference Include=\"xunit\" Version=\"2.9.3\" />" +
            "<PackageReference Include=\"xunit.runner.visualstudio\" Version=\"3.1.5\" /></ItemGroup>"));
        dir.File("T/Tests.cs", """
            using Xunit;
            public class Sample
            {
                [Fact] public void Passes() => Assert.True(true);
                [Fact] public void Fails() => Assert.Equal(1, 2);
                [Fact(Skip = "later")] public void Skipped() { }
            }
            """);

        // The sample has one passing, one failing and one skipped test. Success is false, the
        // error gives the failure count, and Content holds the summary, the failing test's name
        // and its assertion message.
        var result = await new DotNetTestTool(Log<DotNetTestTool>()).ExecuteAsync(Args(("path", project)));
        Assert.False(result.Success);
        Assert.Equal("1 test(s) failed", result.Error);
        Assert.Contains("Passed: 1, Failed: 1, Skipped: 1, Total: 3", result.Content);
        Assert.Contains("- Sample.Fails", result.Content);
        Assert.Contains("Assert.Equal() Failure", result.Content);
    }

    [Fact]
    public async Task GenerateCode_WritesControllerAndRejectsUnknownTemplate()
    {
        var tool = new CodeGenerator(Log<CodeGenerator>());
        // The name and namespace come from the arguments. An unknown template fails with an error
        // starting "Unknown template:" followed by the name.
        var controller = await tool.ExecuteAsync(Args(("template", "controller"), ("name", "UsersController"), ("namespace", "Demo.Api")));
        Assert.True(controller.Success, controller.Error);
        Assert.Contains("using Microsoft.AspNetCore.Mvc;", controller.Content);
        Assert.Contains("namespace Demo.Api;", controller.Content);
        Assert.Contains("[ApiController]", controller.Content);
        Assert.Contains("public class UsersController : ControllerBase", controller.Content);

        var unknown = await tool.ExecuteAsync(Args(("template", "struct"), ("name", "Point")));
        Assert.False(unknown.Success);
        Assert.StartsWith("Unknown template: struct", unknown.Error);
    }
}
