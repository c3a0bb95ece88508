using System.Runtime.CompilerServices;

namespace DraroMex.Tests;

/// <summary>
/// Points the user profile at a temporary folder before any test runs, so no test reads or writes
/// the real ~/.draromex. NuGet and the dotnet CLI keep the real one.
/// </summary>
internal static class TestHome
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var realHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Environment.SetEnvironmentVariable("NUGET_PACKAGES",
            Environment.GetEnvironmentVariable("NUGET_PACKAGES") ?? Path.Combine(realHome, ".nuget", "packages"));
        Environment.SetEnvironmentVariable("DOTNET_CLI_HOME", realHome);
        var home = Path.Combine(Path.GetTempPath(), "draromex-home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("USERPROFILE", home);
    }
}
