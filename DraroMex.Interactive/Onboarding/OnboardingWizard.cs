/*
 * Runs a first-run console setup and records its outcome as JSON in a .draromex folder under the
 * user profile. RunAsync goes through language choice, consent, LLM provider and key, and an
 * optional embedding-model download, writing config.json partway through and the onboarding state
 * file only at the very end. Because the state is written last, a decline or an interrupted run
 * leaves no completed state, and IsOnboardingCompleted reports false on the next start.
 * IsOnboardingCompleted and GetSavedLanguage read the same state file and treat a missing or
 * unreadable file as "not done" or "no language".
 */
using DraroMex.Interactive.Localization;
using DraroMex.LLM;
using DraroMex.VectorDB;
using Spectre.Console;
using System.Text.Json;

namespace DraroMex.Interactive.Onboarding;

/// <summary>
/// First-run onboarding wizard: language, privacy, terms, LLM config, model download.
/// </summary>
public static class OnboardingWizard
{
    /// <summary>
    /// Settings live in a .draromex folder under the user profile and are shared by every run for
    /// that user.
    /// </summary>
    private static readonly string OnboardingDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".draromex");
    private static readonly string OnboardingPath = Path.Combine(OnboardingDir, "onboarding.json");
    /// <summary>
    /// Case-insensitive names let the readers below accept the state file whatever casing its
    /// property names use.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns true if the user has previously completed the onboarding wizard.
    /// </summary>
    public static bool IsOnboardingCompleted()
    {
        if (!File.Exists(OnboardingPath))
            return false;

        try
        {
            var json = File.ReadAllText(OnboardingPath);
            var state = JsonSerializer.Deserialize<OnboardingState>(json, JsonOptions);
            // A file whose JSON is literally null deserializes to null and also counts as not
            // completed.
            return state?.Completed ?? false;
        }
        catch
        {
            // Any read or parse failure, such as a corrupt file, makes the wizard run again rather
            // than stopping startup.
            return false;
        }
    }

    /// <summary>
    /// Gets the language saved during onboarding, or null if onboarding hasn't completed.
    /// </summary>
    public static string? GetSavedLanguage()
    {
        if (!File.Exists(OnboardingPath))
            return null;

        try
        {
            var json = File.ReadAllText(OnboardingPath);
            var state = JsonSerializer.Deserialize<OnboardingState>(json, JsonOptions);
            // Returns whatever code was stored, unchecked, and may return a language even when
            // Completed is false.
            return state?.Language;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the full onboarding wizard. Must be called before the REPL starts.
    /// Returns true if setup completed, false if user declined.
    /// </summary>
    public static async Task<bool> RunAsync()
    {
        // Step 0: Language selection
        GartevioBanner.Show(110);

        // The title is given in all three languages because no language has been loaded yet.
        var langChoice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("[blue]Select language / Selecciona idioma / Selecione idioma[/]")
                .HighlightStyle(Style.Parse("mediumpurple1"))
                .AddChoices("English", "Español", "Português"));

        var lang = langChoice switch
        {
            "Español" => "es",
            "Português" => "pt",
            _ => "en"
        };

        // Must come before every Lang.Get below; the explicit code means the environment variable
        // and system culture are not consulted.
        Lang.Initialize(lang);

        // Step 1: Privacy Policy data disclosure (no documents panel here)
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine(Lang.Get("onboarding_compliance_info"));
        AnsiConsole.MarkupLine($"  [link=https://www.vendor.example/compliance][blue underline]https://www.vendor.example/compliance[/][/]");
        AnsiConsole.WriteLine();

        var privacyAccepted = AskYesNo(Lang.Get("onboarding_accept_prompt"));
        // Declining returns before anything is written, so neither config.json nor the state file
        // is created.
        if (!privacyAccepted)
        {
            AnsiConsole.MarkupLine($"[red]{Lang.Get("onboarding_declined_exit")}[/]");
            return false;
        }

        AnsiConsole.MarkupLine($"[green]  ✓ {Lang.Get("onboarding_terms_accepted")}[/]");

        // Step 2: LLM Configuration
        AnsiConsole.WriteLine();
        AnsiConsole.Write(
            new Rule($"[blue]{Lang.Get("onboarding_llm_title")}[/]")
                .LeftJustified()
                .RuleStyle("dim"));
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[dim]{Lang.Get("onboarding_llm_explanation")}[/]");
        AnsiConsole.WriteLine();

        var provider = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title(Lang.Get("config_select"))
                .HighlightStyle(Style.Parse("mediumpurple1"))
                .AddChoices("OpenAI", "Claude", "Kimi"));

        // Secret masks the typed key; the provider name fills the prompt's format argument.
        var apiKey = AnsiConsole.Prompt(
            new TextPrompt<string>(Lang.Get("config_apikey", provider))
                .Secret());

        // The discard branch is not reached through the prompt above, which offers only these
        // three names.
        var defaultModel = provider switch
        {
            "Kimi" => "kimi-latest",
            "OpenAI" => "gpt-4",
            "Claude" => "claude-sonnet-4-6",
            _ => "gpt-4"
        };

        // Save LLM config
        SaveLLMConfig(new LLMConfig
        {
            Provider = provider,
            ApiKey = apiKey,
            Model = defaultModel
        });

        AnsiConsole.MarkupLine($"[green]  ✓ {Lang.Get("onboarding_llm_saved", provider)}[/]");

        // Step 3: Download embedding model
        AnsiConsole.WriteLine();
        AnsiConsole.Write(
            new Rule($"[blue]{Lang.Get("onboarding_model_title")}[/]")
                .LeftJustified()
                .RuleStyle("dim"));
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[dim]{Lang.Get("onboarding_model_explanation")}[/]");
        AnsiConsole.WriteLine();

        // AskYesNo defaults to yes, so pressing Enter starts the download.
        var downloadModel = AskYesNo(Lang.Get("onboarding_model_prompt"));

        if (downloadModel)
        {
            // DownloadModelAsync reports its own failures, so a failed download still lets
            // onboarding finish and return true.
            await DownloadModelAsync();
        }
        else
        {
            AnsiConsole.MarkupLine($"[dim]{Lang.Get("onboarding_model_skipped")}[/]");
        }

        AnsiConsole.WriteLine();

        // Save onboarding state
        var now = DateTime.UtcNow;
        // Both acceptance flags and timestamps are set from the single consent answer above and
        // share one UtcNow value.
        SaveState(new OnboardingState
        {
            Completed = true,
            CompletedAt = now,
            Language = lang,
            PrivacyAccepted = true,
            TermsAccepted = true,
            PrivacyAcceptedAt = now,
            TermsAcceptedAt = now
        });

        AnsiConsole.Write(new Rule().RuleStyle("green"));
        AnsiConsole.MarkupLine($"[green bold]{Lang.Get("onboarding_ready")}[/]");
        AnsiConsole.WriteLine();

        return true;
    }

    private static async Task DownloadModelAsync()
    {
        try
        {
            var downloader = new ModelDownloader(null);
            // An already present model skips the progress display entirely.
            if (downloader.IsModelAvailable())
            {
                AnsiConsole.MarkupLine($"[green]  ✓ {Lang.Get("model_already_downloaded")}[/]");
                return;
            }

            // AutoClear(false) keeps the finished bar on screen after the download.
            await AnsiConsole.Progress()
                .AutoClear(false)
                .Columns(
                    new TaskDescriptionColumn(),
                    new ProgressBarColumn(),
                    new PercentageColumn(),
                    new SpinnerColumn())
                .StartAsync(async ctx =>
                {
                    var task = ctx.AddTask($"[dim]{Lang.Get("model_downloading")}[/]");

                    await downloader.EnsureModelExistsAsync(
                        progress: new Progress<string>(msg =>
                        {
                            // Parse percentage from message like "downloading (12/45 MB) 26%"
                            if (msg.Contains('%'))
                            {
                                // For "downloading (12/45 MB) 26%" the text before '%' is
                                // "downloading (12/45 MB) 26", the part after its last space is
                                // "26", and the bar moves to 26; text that does not parse leaves
                                // the bar where it was.
                                var pctStr = msg.Split('%')[0];
                                var lastSpace = pctStr.LastIndexOf(' ');
                                if (lastSpace >= 0 && int.TryParse(pctStr[(lastSpace + 1)..], out var pct))
                                {
                                    task.Value = pct;
                                }
                            }
                            // Escaping keeps brackets in the downloader's message from being read
                            // as Spectre markup.
                            task.Description = $"[dim]{Markup.Escape(msg)}[/]";
                        })
                    );

                    // Sets the bar to full once the call returns, even if no message reported
                    // 100%.
                    task.Value = 100;
                });

            AnsiConsole.MarkupLine($"[green]  ✓ {Lang.Get("model_download_ok")}[/]");
        }
        catch (Exception ex)
        {
            // The exception text is escaped for the same markup reason before being placed in the
            // localized message.
            AnsiConsole.MarkupLine($"[yellow]{Lang.Get("model_download_fail", Markup.Escape(ex.Message))}[/]");
            AnsiConsole.MarkupLine($"[dim]{Lang.Get("onboarding_model_later")}[/]");
        }
    }

    /// <summary>
    /// Writes config.json into the same folder as the state file, overwriting any previous config.
    /// </summary>
    private static void SaveLLMConfig(LLMConfig config)
    {
        var json = JsonSerializer.Serialize(config, JsonOptions);
        var configPath = Path.Combine(OnboardingDir, "config.json");

        // Creates the folder on first run; on later runs it already exists and the call leaves it
        // unchanged.
        Directory.CreateDirectory(OnboardingDir);
        File.WriteAllText(configPath, json);
    }

    internal static void ShowLegalDocument(string content, string title)
    {
        AnsiConsole.WriteLine();
        // Content and title are escaped so markdown brackets print literally instead of being
        // parsed as markup.
        AnsiConsole.Write(
            new Panel(Markup.Escape(content))
                .Header($"[blue]{Markup.Escape(title)}[/]")
                .Border(BoxBorder.Rounded)
                .BorderColor(Color.Blue)
                .Padding(1, 1));
    }

    private static bool AskYesNo(string prompt)
    {
        // Accepts only Y, N or S in either case; an empty answer takes the default "Y".
        var response = AnsiConsole.Prompt(
            new TextPrompt<string>($"[yellow]{Markup.Escape(prompt)}[/]")
                .AddChoice("Y").AddChoice("N")
                .AddChoice("y").AddChoice("n")
                .AddChoice("S").AddChoice("s")
                .DefaultValue("Y")
                .InvalidChoiceMessage("[red]Y/N[/]"));

        // Both Y and S count as yes, whatever their case.
        return response.ToUpper() == "Y" || response.ToUpper() == "S";
    }

    private static void SaveState(OnboardingState state)
    {
        Directory.CreateDirectory(OnboardingDir);
        var json = JsonSerializer.Serialize(state, JsonOptions);
        // Overwrites any earlier state file in full.
        File.WriteAllText(OnboardingPath, json);
    }
}
