/*
 * Gives each interactive test its own temporary folder, resets the language to English and sends
 * AnsiConsole output to a 200-column TestConsole. Dispose restores the previous console.
 * AnsiConsole.Console is process-wide, which is why these tests share the non-parallel "Console"
 * collection.
 */
using DraroMex.Interactive.Localization;
using Spectre.Console;
using Spectre.Console.Testing;

namespace DraroMex.Tests.Interactive;

[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection { }

/// <summary>
/// A temporary working folder and a TestConsole in place of the real one.
/// </summary>
public abstract class InteractiveTestBase : IDisposable
{
    private readonly TempDir _workDir = new();
    protected readonly TestConsole Console = new();
    /// <summary>
    /// Field initializers run before the constructor body replaces AnsiConsole.Console, so this
    /// holds the earlier console.
    /// </summary>
    private readonly IAnsiConsole _previous = AnsiConsole.Console;

    protected string WorkDir => _workDir.Path;

    protected InteractiveTestBase()
    {
        Lang.Initialize("en");
        Console.Profile.Width = 200;
        AnsiConsole.Console = Console;
    }

    public void Dispose()
    {
        AnsiConsole.Console = _previous;
        _workDir.Dispose();
    }
}
