/*
 * Sets the interface language, then runs onboarding if it was never completed or shows the banner
 * if it was. A failed onboarding exits with code 1. It then builds an agent over the current
 * directory and either runs one --auto task or reads prompts until exit, quit or end of input.
 */
using DraroMex.Interactive;
using DraroMex.Interactive.Localization;
using DraroMex.Interactive.Onboarding;
using Microsoft.Extensions.Logging;
using Spectre.Console;

// Start of the Gartevio console: onboarding on first run, then --auto or the prompt loop.
Lang.Initialize(OnboardingWizard.GetSavedLanguage());
if (!OnboardingWizard.IsOnboardingCompleted())
{
    if (!await OnboardingWizard.RunAsync())
        return 1;
}
else
{
    GartevioBanner.Show();
}

using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Warning));
var agent = new InteractiveAgent(Directory.GetCurrentDirectory(), loggerFactory,
    skipConfirmations: args.Contains("--yes"), strictTestMode: args.Contains("--Xtrict"));

// --auto only takes effect when another argument follows it. Used as the last argument, it is
// ignored and the prompt loop runs instead.
var autoIndex = Array.IndexOf(args, "--auto");
if (autoIndex >= 0 && autoIndex + 1 < args.Length)
{
    await agent.WaitForIndexingAsync();
    await agent.RunAutoAsync(args[autoIndex + 1]);
    return 0;
}

AnsiConsole.MarkupLine($"[dim]{Markup.Escape($"{agent.ProviderInfo ?? "-"} · {agent.EmbeddingLabel}")}[/]");
while (true)
{
    AnsiConsole.Markup("[mediumpurple1]> [/]");
    var line = Console.ReadLine();
    if (line == null || line.Trim() is "exit" or "quit")
        break;
    if (!string.IsNullOrWhiteSpace(line))
        await agent.ProcessAsync(line);
}
return 0;
