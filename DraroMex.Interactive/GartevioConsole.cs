using Spectre.Console;
using DraroMex.LLM;
using DraroMex.Interactive.Localization;

namespace DraroMex.Interactive;

/// <summary>
/// Spectre.Console wrapper for Gartevio interactive console.
/// Provides styled output, spinners and confirmations.
/// </summary>
public static class GartevioConsole
{
    /// <summary>
    /// Built on every call so the texts follow the current Lang setting.
    /// </summary>
    private static string[] GetThinkingMessages() => new[]
    {
        Lang.Get("thinking"), Lang.Get("analyzing"), Lang.Get("reasoning"), 
        Lang.Get("formulating"), Lang.Get("processing"), Lang.Get("evaluating")
    };

    /// <summary>
    /// Safe console width — falls back to 80 if WindowWidth throws (e.g., MAUI DebugOutput).
    /// </summary>
    public static int SafeWindowWidth
    {
        get
        {
            // Falls back to 80 when the host has no real console window.
            try { return Console.WindowWidth; }
            catch { return 80; }
        }
    }

    // ── Response header ────────────────────────────────────────────────────────

    /// <summary>
    /// Renders the "gartevio" header before a response.
    /// </summary>
    public static void ResponseHeader()
    {
        AnsiConsole.Write(new Rule("[blue]gartevio[/]") { Justification = Justify.Left, Style = Style.Parse("dim") });
    }

    /// <summary>
    /// Renders a subtle rule to separate sections.
    /// </summary>
    public static void Separator()
    {
        AnsiConsole.Write(new Rule { Style = Style.Parse("dim") });
    }

    /// <summary>
    /// Shows turn progress: "turn 2/15" — only when turn > 1.
    /// </summary>
    public static void TurnHeader(int turn, int max)
    {
        if (turn <= 1) return;
        AnsiConsole.Write(new Rule($"[grey]turn {turn}/{max}[/]")
            { Justification = Justify.Left, Style = Style.Parse("dim") });
    }

    /// <summary>
    /// Renders a tool execution result with check/xmark status and duration.
    /// Format: "  ✓ tool_name display_arg    42ms"
    /// </summary>
    public static void ToolResult(string name, string displayArg, bool success, string error, long ms)
    {
        var mark    = success ? "[green]✓[/]" : "[red]✗[/]";
        var escName = "[blue]"   + Markup.Escape(name) + "[/]";
        var escArg  = string.IsNullOrEmpty(displayArg)
            ? ""
            : " [dim]" + Markup.Escape(displayArg) + "[/]";
        var dur     = $"[dim]{ms}ms[/]";

        if (success)
        {
            // Pad so the duration lands near the right edge of the console
            var visibleLen = ("  ✓ " + name + " " + displayArg).Length;
            // Width is measured on the raw name and arg, not the markup, so tags do not count.
            // Example: 80 columns, visible length 30, "42ms" is 4, giving a pad of 44; never below
            // 1.
            var pad = Math.Max(1, SafeWindowWidth - visibleLen - $"{ms}ms".Length - 2);
            AnsiConsole.MarkupLine($"  {mark} {escName}{escArg}{new string(' ', pad)}{dur}");
        }
        else
        {
            // Errors are cut to 60 characters so a failure stays on one line in typical widths.
            var errMarkup = string.IsNullOrEmpty(error) ? "FAIL" : "FAIL: " + Markup.Escape(Truncate(error, 60));
            AnsiConsole.MarkupLine($"  {mark} {escName}{escArg}  [red]{errMarkup}[/]");
        }
    }

    /// <summary>
    /// Extracts the most relevant display argument from a ToolCall's arguments dictionary.
    /// Prioritises: path (GetFileName), command, query, search, template.
    /// </summary>
    public static string? GetToolDisplayArg(ToolCall tc)
    {
        // Order is priority: the first key present with a non-null value wins, so "path" beats
        // "command" when both exist.
        string[] keys = ["path", "command", "query", "search", "template"];

        foreach (var k in keys)
        {
            if (tc.Arguments.TryGetValue(k, out var v) && v != null)
            {
                var s = v.ToString() ?? "";
                // Only the file name is shown for paths; directories are dropped. Other values are
                // cut at 40.
                if (k == "path") return Path.GetFileName(s);
                return Truncate(s, 40);
            }
        }

        // Null means no known key, and callers must supply their own text.
        return null;
    }

    /// <summary>
    /// Shows optional token count — ONLY if tokens > 0 (omit in MAUI).
    /// Format: "312 tk"
    /// </summary>
    public static void TokenCount(int tokens)
    {
        // Zero or negative counts print nothing, which lets hosts without token data pass 0.
        if (tokens <= 0) return;
        // Right-align token count using the safe console width
        var tkText = Lang.Get("token_count", tokens);
        // Right-aligns with one spare column; if the text is wider than the console, the pad is 0.
        var pad = Math.Max(0, SafeWindowWidth - tkText.Length - 1);
        AnsiConsole.MarkupLine($"[dim]{new string(' ', pad)}{tkText}[/]");
    }

    // ── Spinners ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Shows a Spectre spinner while <paramref name="action"/> runs, returns its result.
    /// Used for initial planning, analysis.
    /// </summary>
    public static async Task<T> WithThinkingAsync<T>(Func<Task<T>> action)
    {
        var result = default(T)!;
        var messages = GetThinkingMessages();

        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .StartAsync(messages[0], async ctx =>
            {
                // The token stops the rotator as soon as the action ends, including when it
                // throws.
                using var cts = new CancellationTokenSource();
                
                var rotator = Task.Run(async () => {
                    int idx = 0;
                    while (!cts.Token.IsCancellationRequested) {
                        // Cancelling mid-delay throws OperationCanceledException, which the
                        // finally block absorbs.
                        await Task.Delay(2000, cts.Token).ConfigureAwait(false);
                        // Wraps around: with six messages, the status after the sixth goes back to
                        // the first.
                        idx = (idx + 1) % messages.Length;
                        ctx.Status(messages[idx]);
                    }
                }, cts.Token);

                // Exceptions from the action propagate after cleanup; result then stays default.
                try { result = await action(); }
                finally {
                    // Cancel and await the rotator before the status closes, so no update lands
                    // after the spinner is gone.
                    cts.Cancel();
                    try { await rotator; } catch (OperationCanceledException) { }
                }
            });

        return result;
    }

    /// <summary>
    /// Thinking indicator inline — shows "◦ thinking..." until the returned Action is called.
    /// For MAUI DebugOutput compatibility: no Clear() available.
    /// Usage: var stop = GartevioConsole.InlineThinking(); ... await LLM; stop();
    /// </summary>
    public static Action InlineThinking()
    {
        // The two leading spaces are part of the length that the erase step covers.
        var thinkingText = "  " + Lang.Get("thinking");

        // Plain text only; \r + spaces + \r collapse it.
        Console.Write(thinkingText);

        return () =>
        {
            // Overwrites with two more spaces than were written, then returns the cursor to column
            // 0. It only clears if nothing has moved the cursor off that line.
            Console.Write("\r" + new string(' ', thinkingText.Length + 2) + "\r");
        };
    }

    /// <summary>
    /// Shows a Spectre spinner per-tool execution: "⠋ run_command dotnet build".
    /// Used for long-running tools (tests, build, commands).
    /// </summary>
    public static async Task<T> WithToolSpinnerAsync<T>(string toolName, string displayArg, Func<Task<T>> action)
    {
        var result = default(T)!;
        var label  = string.IsNullOrEmpty(displayArg)
            ? toolName
            : toolName + " " + displayArg;

        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .SpinnerStyle(Style.Parse("blue"))
            .StartAsync($"  [blue]{Markup.Escape(label)}[/]", async _ =>
            {
                result = await action();
            });

        return result;
    }

    // ── Confirmation ──────────────────────────────────────────────────────────

    /// <summary>
    /// Shows a Spectre confirmation prompt for destructive operations.
    /// Returns ConfirmResult: yes, no, or all (skip confirmations this session).
    /// </summary>
    public static ConfirmResult ConfirmToolExecution(ToolCall tc)
    {
        var preview = GetToolPreview(tc);
        AnsiConsole.MarkupLine($"  [yellow]⚡ {Markup.Escape(tc.Name)}[/] [dim]{Markup.Escape(preview)}[/]");

        var choice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("    [grey]Execute this operation?[/]")
                .AddChoices("Yes", "No", "All (skip future confirmations)")
                .HighlightStyle(Style.Parse("yellow")));

        // Matches on the exact choice texts; renaming a choice without updating this silently maps
        // it to No.
        return choice switch
        {
            "Yes" => ConfirmResult.Yes,
            "All (skip future confirmations)" => ConfirmResult.All,
            _ => ConfirmResult.No
        };
    }

    /// <summary>
    /// Builds a human-readable preview for a destructive tool call.
    /// For write_file: shows path + first 100 chars of content.
    /// For others: shows relevant context from arguments.
    /// </summary>
    private static string GetToolPreview(ToolCall tc)
    {
        switch (tc.Name)
        {
            case "write_file":
            {
                var path    = tc.Arguments.TryGetValue("path",    out var p) ? p?.ToString() ?? "" : "";
                var content = tc.Arguments.TryGetValue("content", out var c) ? c?.ToString() ?? "" : "";
                // Replace newlines with spaces for preview
                var contentPreview = Truncate(content.ReplaceLineEndings(" "), 100);
                // Reports the full content length, not the truncated preview length.
                return $"{path}\n      Preview: {contentPreview} ({content.Length} chars)";
            }

            case "edit_file":
            {
                var path    = tc.Arguments.TryGetValue("path",        out var p)  ? p?.ToString() ?? "" : "";
                var oldText = tc.Arguments.TryGetValue("old_content", out var ot) ? Truncate(ot?.ToString()?.ReplaceLineEndings(" ") ?? "", 50) : "";
                var newText = tc.Arguments.TryGetValue("new_content", out var nt) ? Truncate(nt?.ToString()?.ReplaceLineEndings(" ") ?? "", 50) : "";
                return $"{path}\n      {oldText} → {newText}";
            }

            case "insert_at_line":
            {
                var path  = tc.Arguments.TryGetValue("path",        out var p)  ? p?.ToString() ?? "" : "";
                var line  = tc.Arguments.TryGetValue("line_number", out var l)  ? l?.ToString() ?? "" : "";
                var text  = tc.Arguments.TryGetValue("content",     out var t)  ? Truncate(t?.ToString()?.ReplaceLineEndings(" ") ?? "", 80) : "";
                return $"{path} line {line}\n      {text}";
            }

            case "find_and_replace":
            {
                var path    = tc.Arguments.TryGetValue("path",    out var p)  ? p?.ToString() ?? "" : "";
                var search  = tc.Arguments.TryGetValue("search",  out var s)  ? Truncate(s?.ToString()  ?? "", 40) : "";
                var replace = tc.Arguments.TryGetValue("replace", out var r)  ? Truncate(r?.ToString()  ?? "", 40) : "";
                return $"{path}\n      \"{search}\" → \"{replace}\"";
            }

            case "delete_lines":
            {
                var path  = tc.Arguments.TryGetValue("path",       out var p)  ? p?.ToString() ?? "" : "";
                var start = tc.Arguments.TryGetValue("start_line", out var sl) ? sl?.ToString() : null;
                var end   = tc.Arguments.TryGetValue("end_line",   out var el) ? el?.ToString() : null;
                var match = tc.Arguments.TryGetValue("content_match", out var cm) ? cm?.ToString() : null;
                // A line range wins over content_match; both halves of the range are needed. With
                // neither, only the path is shown.
                var rangeStr = (start != null && end != null) ? $"lines {start}-{end}" : match != null ? $"matching \"{Truncate(match, 40)}\"" : "";
                return $"{path} {rangeStr}";
            }

            case "append_to_file":
            {
                var path    = tc.Arguments.TryGetValue("path",    out var p)  ? p?.ToString() ?? "" : "";
                var content = tc.Arguments.TryGetValue("content", out var c)  ? Truncate(c?.ToString()?.ReplaceLineEndings(" ") ?? "", 80) : "";
                return $"{path}\n      {content}";
            }

            case "run_command":
            {
                return tc.Arguments.TryGetValue("command", out var c) ? (c?.ToString() ?? "") : "";
            }

            default:
            {
                // Falls back to the tool name when no display argument exists.
                return GetToolDisplayArg(tc) ?? tc.Name;
            }
        }
    }

    /// <summary>Trunca uma string em <paramref name="max"/> chars, adicionando "..." no final.</summary>
    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s[..(max - 3)] + "...";
}
