/*
 * Resolves a language code, loads that language's key-to-text table from an embedded JSON resource
 * or, failing that, from a JSON file beside the app, and answers lookups from the loaded table.
 * Initialize must run before Get returns translations; until then the table is empty and Get
 * returns each key unchanged. A language that loads nowhere falls back to English.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace DraroMex.Interactive.Localization;

/// <summary>
/// Central localization system. Loads strings from embedded JSON resources.
/// </summary>
public static class Lang
{
    /// <summary>
    /// Replaced as a whole on each successful load, never merged, so keys missing from the new
    /// language come back as the key text itself.
    /// </summary>
    private static Dictionary<string, string> _strings = new();
    private static string _currentLang = "en";

    /// <summary>Current language code (en, es, pt)</summary>
    public static string CurrentLanguage => _currentLang;

    /// <summary>
    /// Initialize the localization system.
    /// Priority: override → environment variable → system culture → English
    /// </summary>
    public static void Initialize(string? langOverride = null)
    {
        // Only the culture value goes through MapCulture; an override or environment value is
        // passed on as given and falls back to English only if no table exists for it.
        _currentLang = langOverride
            ?? Environment.GetEnvironmentVariable("DRAROMEX_LANG")
            ?? MapCulture(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        // If English also fails to load, _strings and _currentLang keep the values they had before
        // this call.
        if (!LoadLanguage(_currentLang))
        {
            // Fallback to English
            LoadLanguage("en");
        }
    }

    /// <summary>
    /// Translate a key. Returns the key itself if not found.
    /// </summary>
    public static string Get(string key) =>
        _strings.GetValueOrDefault(key, key);

    /// <summary>
    /// Translate a key with formatting arguments.
    /// </summary>
    public static string Get(string key, params object[] args)
    {
        try
        {
            // A missing key is used as its own format string, so its placeholders are filled from
            // args.
            return string.Format(Get(key), args);
        }
        catch (FormatException)
        {
            // Reached when the template asks for more arguments than were passed, e.g. "{1}" with
            // one argument "OpenAI" gives the raw template followed by " OpenAI".
            return Get(key) + " " + string.Join(" ", args);
        }
    }

    private static bool LoadLanguage(string lang)
    {
        // Try embedded resource first
        var assembly = Assembly.GetExecutingAssembly();
        // For "es" this asks for "DraroMex.Interactive.Localization.strings.es.json".
        var resourceName = $"DraroMex.Interactive.Localization.strings.{lang}.json";

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is not null)
        {
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();

            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict is not null)
            {
                _strings = dict;
                _currentLang = lang;
                return true;
            }
        }

        // Try file path fallback (for development)
        var basePath = AppContext.BaseDirectory;
        var asmDir = Path.GetDirectoryName(assembly.Location) ?? "";
        // Tried in this order, first the app base directory and then the assembly's folder, each
        // with and without a Localization subfolder.
        var searchPaths = new[]
        {
            Path.Combine(basePath, "Localization", $"strings.{lang}.json"),
            Path.Combine(basePath, $"strings.{lang}.json"),
            Path.Combine(asmDir, "Localization", $"strings.{lang}.json"),
            Path.Combine(asmDir, $"strings.{lang}.json"),
        };

        foreach (var path in searchPaths)
        {
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (dict is not null)
                    {
                        _strings = dict;
                        _currentLang = lang;
                        return true;
                    }
                }
                catch { }
            }
        }

        return false;
    }

    /// <summary>
    /// Only Spanish and Portuguese are kept; any other culture, e.g. "fr", maps to "en".
    /// </summary>
    private static string MapCulture(string twoLetter) => twoLetter switch
    {
        "es" => "es",
        "pt" => "pt",
        _ => "en",
    };
}
