/*
 * Drives ModelDownloader against a local HttpListener that DRAROMEX_MODEL_URL points at. It checks
 * the progress messages on success, and that a failed vocabulary download leaves no usable model.
 * The constructor gives each test a fresh listener and temp folder, and Dispose restores the
 * variable. Each test starts Serve before calling the downloader and awaits it afterwards, so both
 * answers are known to have been sent.
 */
using System.Net;
using DraroMex.VectorDB;
using Xunit;

namespace DraroMex.Tests.VectorDB;

/// <summary>
/// Tests that set DRAROMEX_MODEL_URL; the collection keeps them from running in parallel.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;

[Collection("Environment")]
public sealed class ModelDownloaderTests : IDisposable
{
    private readonly TempDir _temp = new();
    private readonly HttpListener _listener = new();
    private readonly string? _oldUrl = Environment.GetEnvironmentVariable("DRAROMEX_MODEL_URL");
    /// <summary>
    /// 300,000 bytes from a fixed seed, which leaves room for progress reports between 0 and 100.
    /// </summary>
    private readonly byte[] _model = new byte[300_000];

    public ModelDownloaderTests()
    {
        var port = TempDir.FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/files/");
        _listener.Start();
        Environment.SetEnvironmentVariable("DRAROMEX_MODEL_URL", $"http://127.0.0.1:{port}/files");
        new Random(1).NextBytes(_model);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DRAROMEX_MODEL_URL", _oldUrl);
        _listener.Close();
        _temp.Dispose();
    }

    /// <summary>
    /// Serves the model, then answers vocab.txt as given: "ok", "404" or "cut" (the connection
    /// drops after part of the announced length).
    /// </summary>
    private async Task Serve(string vocabMode)
    {
        // Two requests are expected, the model and the vocabulary. Any other path gets 404.
        for (var i = 0; i < 2; i++)
        {
            var context = await _listener.GetContextAsync();
            var response = context.Response;
            if (context.Request.Url!.AbsolutePath.EndsWith("/onnx/model.onnx"))
            {
                response.ContentLength64 = _model.Length;
                await response.OutputStream.WriteAsync(_model);
                response.Close();
            }
            else if (vocabMode == "404" || !context.Request.Url.AbsolutePath.EndsWith("/vocab.txt"))
            {
                response.StatusCode = 404;
                response.Close();
            }
            else
            {
                // In cut mode the header announces 5000 bytes, but only the 11 bytes of text are
                // sent before the connection is aborted, so the client sees a short body.
                response.ContentLength64 = vocabMode == "cut" ? 5000 : 11;
                await response.OutputStream.WriteAsync("[PAD]\n[UNK]"u8.ToArray());
                await response.OutputStream.FlushAsync();
                if (vocabMode == "cut") response.Abort(); else response.Close();
            }
        }
    }

    [Fact]
    public async Task DownloadsBothFilesAndReportsPercentages()
    {
        var downloader = new ModelDownloader(_temp.Path);
        var server = Serve("ok");
        var messages = new List<string>();

        await downloader.EnsureModelExistsAsync(new SyncProgress(messages.Add));
        await server;

        Assert.True(downloader.IsModelAvailable());
        Assert.Equal(_model, File.ReadAllBytes(downloader.ModelPath));
        Assert.Equal("[PAD]\n[UNK]", File.ReadAllText(downloader.VocabPath));
        // Parsed as the callers do: the number after the last space before '%'.
        var percents = messages.Select(m => m.Split('%')[0]).Select(p => int.Parse(p[(p.LastIndexOf(' ') + 1)..])).ToList();
        Assert.Contains(percents, p => p > 0 && p < 100);
        Assert.Equal(100, percents[^1]);
        // Each of the two files ends at 100, so exactly two messages reach it and the last message
        // is one of them.
        Assert.Equal(2, percents.Count(p => p == 100));
    }

    [Theory]
    [InlineData("404")]
    [InlineData("cut")]
    public async Task FailedDownloadThrowsAndLeavesNoModel(string vocabMode)
    {
        var downloader = new ModelDownloader(_temp.Path);
        var server = Serve(vocabMode);

        // A null progress argument checks that the downloader runs without a reporter.
        await Assert.ThrowsAnyAsync<Exception>(() => downloader.EnsureModelExistsAsync(null));
        await server;

        Assert.False(downloader.IsModelAvailable());
        Assert.False(File.Exists(downloader.VocabPath));
        // Only the model file remains. IsModelAvailable is false without the vocabulary, and no
        // partial vocabulary file is left behind.
        Assert.Equal([downloader.ModelPath], Directory.GetFiles(_temp.Path));
    }

    /// <summary>
    /// Reports on the calling thread, unlike Progress&lt;T&gt;, which posts to a captured context
    /// and could deliver messages after the await.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
