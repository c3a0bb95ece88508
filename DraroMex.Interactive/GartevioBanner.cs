using Spectre.Console;

namespace DraroMex.Interactive;

/// <summary>
/// Static startup banner for Gartevio (usada tanto pelo interactive console quanto pela TUI).
/// </summary>
public static class GartevioBanner
{
    /// <summary>
    /// Exibe o banner Gartevio no console Spectre.
    /// </summary>
    /// <param name="maxWidth">Largura máxima do banner.</param>
    public static void Show(int maxWidth = 110)
    {
        // Any exception from the figlet render drops to the plain markup fallback, so the banner
        // never aborts startup.
        try
        {
            // ASCII art via Spectre FigletText — mais confiável que o ASCII manual:
            // Spectre calcula o tamanho visual corretamente, incluindo acentos.
            AnsiConsole.WriteLine();
            AnsiConsole.Write(new FigletText("GARTEVIO").Color(Color.MediumPurple1));
            AnsiConsole.Write(
                new Rule("[dim].NET Development Agent[/]")
                    .RuleStyle("purple")
                    .LeftJustified());
            // The blank line keeps the first prompt or output from touching the rule.
            AnsiConsole.WriteLine();
        }
        catch
        {
            // Fallback: texto simples sem FigletText
            AnsiConsole.MarkupLine("[mediumpurple1 bold]GARTEVIO[/]");
            AnsiConsole.MarkupLine("[dim].NET Development Agent[/]");
            AnsiConsole.WriteLine();
        }
    }
}
