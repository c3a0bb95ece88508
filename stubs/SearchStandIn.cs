// Stand-in for the web-search engine (DuckDuckGo's HTML endpoint): searches the pages in stubs/pages/
// for the query words, answers in DuckDuckGo's result markup, and serves the pages themselves.
using System.Net;
using System.Text.RegularExpressions;

namespace DraroMex.Stubs;

public sealed partial class SearchStandIn(string pagesDir)
{
    private readonly string _pagesDir = pagesDir;

    private static readonly HashSet<string> _stopWords = ["how", "to", "the", "in", "and", "of", "for", "with", "use", "is", "what", "do", "an"];

    [GeneratedRegex(@"<title>(.*?)</title>|<p>(.*?)</p>", RegexOptions.Singleline)]
    private static partial Regex TitleOrParagraph();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"[a-z0-9#+]{2,}")]
    private static partial Regex Word();

    public async Task SearchAsync(HttpContext ctx)
    {
        var words = Word().Matches(ctx.Request.Query["q"].ToString().ToLowerInvariant()).Select(m => m.Value).Where(w => !_stopWords.Contains(w)).ToHashSet();
        var host = ctx.Request.Host.Value;
        var hits = new List<(int Score, string File, string Title, string Snippet)>();
        foreach (var path in Directory.EnumerateFiles(_pagesDir, "*.html").Order())
        {
            // Item 0 is the title, the rest are the paragraphs, as plain text.
            var parts = TitleOrParagraph().Matches(await File.ReadAllTextAsync(path))
                .Select(m => WebUtility.HtmlDecode(Tag().Replace(m.Groups[1].Value + m.Groups[2].Value, "")).Trim()).ToList();
            // Pages matching more distinct query words come first, then by number of matches.
            var found = parts.SelectMany(p => Word().Matches(p.ToLowerInvariant()).Select(m => m.Value)).Where(words.Contains).ToList();
            var score = found.Distinct().Count() * 1000 + found.Count;
            var snippet = parts.Skip(1).FirstOrDefault(p => words.Any(w => p.Contains(w, StringComparison.OrdinalIgnoreCase))) ?? parts.ElementAtOrDefault(1) ?? "";
            if (score > 0) hits.Add((score, Path.GetFileName(path), parts.FirstOrDefault() ?? "", snippet));
        }

        var body = new System.Text.StringBuilder("<html><body><div class=\"results\">\n");
        foreach (var (_, file, title, snippet) in hits.OrderByDescending(h => h.Score))
        {
            var target = Uri.EscapeDataString($"http://{host}/pages/{file}");
            body.Append($"<div class=\"result\"><h2 class=\"result__title\"><a rel=\"nofollow\" class=\"result__a\" href=\"//{host}/l/?uddg={target}&amp;rut=x\">{WebUtility.HtmlEncode(title)}</a></h2>")
                .Append($"<a class=\"result__snippet\" href=\"{target}\">{WebUtility.HtmlEncode(snippet)}</a></div>\n");
        }
        body.Append("</div></body></html>\n");
        ctx.Response.ContentType = "text/html; charset=utf-8";
        await ctx.Response.WriteAsync(body.ToString());
    }

    /// <summary>DuckDuckGo's redirect link /l/?uddg=TARGET, followed only to this server's pages.</summary>
    public IResult Redirect(string? uddg, HttpContext ctx) =>
        uddg?.StartsWith($"http://{ctx.Request.Host.Value}/pages/", StringComparison.Ordinal) == true ? Results.Redirect(uddg) : Results.NotFound();

    public IResult Page(string file)
    {
        var path = Path.Combine(_pagesDir, Path.GetFileName(file));
        return file.EndsWith(".html", StringComparison.Ordinal) && File.Exists(path) ? Results.File(path, "text/html; charset=utf-8") : Results.NotFound();
    }
}
