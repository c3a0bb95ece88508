namespace DraroMex.VectorDB;

/// <summary>
/// Downloads the all-MiniLM-L6-v2 ONNX model and its vocabulary into a local folder. Each file is
/// written to a temporary file first and moved into place only when complete.
/// </summary>
public class ModelDownloader
{
    private const string DefaultBaseUrl = "https://huggingface.co/sentence-transformers/all-MiniLM-L6-v2/resolve/main";
    private readonly string _modelDirectory;

    /// <param name="modelDirectory">Target folder; null means ~/.draromex/models/all-MiniLM-L6-v2.</param>
    public ModelDownloader(string? modelDirectory)
    {
        _modelDirectory = modelDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".draromex", "models", "all-MiniLM-L6-v2");
    }

    public string ModelPath => Path.Combine(_modelDirectory, "model.onnx");
    public string VocabPath => Path.Combine(_modelDirectory, "vocab.txt");

    public bool IsModelAvailable() => File.Exists(ModelPath) && File.Exists(VocabPath);

    /// <summary>
    /// Downloads whichever of the two files is missing. Progress messages end in " NN%". Throws
    /// when a download fails; nothing incomplete is left under the final names.
    /// </summary>
    public async Task EnsureModelExistsAsync(IProgress<string>? progress = null)
    {
        var baseUrl = Environment.GetEnvironmentVariable("DRAROMEX_MODEL_URL");
        baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl).TrimEnd('/');
        Directory.CreateDirectory(_modelDirectory);

        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        if (!File.Exists(ModelPath))
            await DownloadAsync(http, $"{baseUrl}/onnx/model.onnx", ModelPath, progress);
        if (!File.Exists(VocabPath))
            await DownloadAsync(http, $"{baseUrl}/vocab.txt", VocabPath, progress);
    }

    private static async Task DownloadAsync(HttpClient http, string url, string target, IProgress<string>? progress)
    {
        var name = Path.GetFileName(target);
        var temp = target + ".download";
        try
        {
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var file = File.Create(temp);
                var buffer = new byte[81920];
                long done = 0;
                var lastPercent = -1;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    var percent = total > 0 ? (int)(done * 100 / total.Value) : -1;
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Report($"{name} ({done / 1_048_576}/{total / 1_048_576} MB) {percent}%");
                    }
                }
                if (total > 0 && done != total)
                    throw new IOException($"{name}: download ended after {done} of {total} bytes");
            }
            File.Move(temp, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
