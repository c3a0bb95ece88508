// Stand-in for the web-search engine (DuckDuckGo's HTML endpoint): searches the few pages in
// stubs/pages/ for the query words and answers in DuckDuckGo's result markup; also serves the pages.
using System.Net;
using System.Text.RegularExpressions;

namespace DraroMex.Stubs;

public sealed partial class SearchStandIn(string pagesDir)
{
    private readonly string _pagesDir = pagesDir;

    [GeneratedRegex(@"<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex TitleTag();

    [GeneratedRegex(@"<p>(.*?)</p>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex Paragraph();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex AnyTag();

    [GeneratedRegex(@"[a-z0-9#+]+")]
    private static partial Regex Word();

    public async Task SearchAsync(HttpContext ctx)
    {
        var words = Word().Matches(ctx.Request.Query["q"].ToString().ToLowerInvariant()).Select(m => m.Value).Where(w => w.Length > 1).Distinct().ToList();
        var host = ctx.Request.Host.Value;

        var hits = new List<(int Score, string File, string Title, string Snippet)>();
        foreach (var path in Directory.EnumerateFiles(_pagesDir, "*.html").Order())
        {
            var html = await File.ReadAllTextAsync(path, ctx.RequestAborted);
            var title = WebUtility.HtmlDecode(TitleTag().Match(html).Groups[1].Value.Trim());
            var paragraphs = Paragraph().Matches(html).Select(m => WebUtility.HtmlDecode(AnyTag().Replace(m.Groups[1].Value, "")).Trim()).ToList();
            var text = (title + " " + string.Join(" ", paragraphs)).ToLowerInvariant();
            var score = words.Sum(w => Word().Matches(text).Count(m => m.Value == w));
            if (score == 0) continue;
            var snippet = paragraphs.FirstOrDefault(p => words.Any(w => p.Contains(w, StringComparison.OrdinalIgnoreCase))) ?? paragraphs.FirstOrDefault() ?? "";
            hits.Add((score, Path.GetFileName(path), title, snippet));
        }

        var body = new System.Text.StringBuilder("<!DOCTYPE html><html><head><title>Stand-in search</title></head><body><div id=\"links\" class=\"results\">\n");
        foreach (var hit in hits.OrderByDescending(h => h.Score))
        {
            var target = Uri.EscapeDataString($"http://{host}/pages/{hit.File}");
            body.Append($"<div class=\"result\"><h2 class=\"result__title\"><a rel=\"nofollow\" class=\"result__a\" href=\"//{host}/l/?uddg={target}&amp;rut=x\">{WebUtility.HtmlEncode(hit.Title)}</a></h2>")
                .Append($"<a class=\"result__snippet\" href=\"{target}\">{WebUtility.HtmlEncode(hit.Snippet)}</a></div>\n");
        }
        if (hits.Count == 0) body.Append("<div class=\"no-results\">No results.</div>\n");
        body.Append("</div></body></html>\n");
        ctx.Response.ContentType = "text/html; charset=utf-8";
        await ctx.Response.WriteAsync(body.ToString(), ctx.RequestAborted);
    }

    /// <summary>DuckDuckGo's redirect link: /l/?uddg=TARGET goes on to TARGET (only to this server's pages).</summary>
    public IResult Redirect(string? uddg, HttpContext ctx) =>
        uddg is not null && uddg.StartsWith($"http://{ctx.Request.Host.Value}/pages/", StringComparison.Ordinal)
            ? Results.Redirect(uddg)
            : Results.NotFound();

    public IResult Page(string file)
    {
        var path = Path.Combine(_pagesDir, Path.GetFileName(file));
        return file.EndsWith(".html", StringComparison.Ordinal) && File.Exists(path)
            ? Results.File(path, "text/html; charset=utf-8")
            : Results.NotFound();
    }
}
