/*
 * Embeds text one string at a time: the BertTokenizer turns it into ids, the ONNX session returns
 * a hidden state per token, and the states are averaged before SimpleEmbeddingService.Normalize is
 * applied. Batches just loop over GenerateEmbeddingAsync, and cosine similarity is handed to a
 * SimpleEmbeddingService instance.
 */
using DraroMex.Core.Embeddings;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;

namespace DraroMex.VectorDB;

/// <summary>
/// Semantic embeddings from sentence-transformers all-MiniLM-L6-v2 in ONNX form: BERT WordPiece
/// tokens in, mean-pooled and L2-normalised 384-dimension vectors out.
/// </summary>
public class OnnxEmbeddingService : IEmbeddingService, IDisposable
{
    private const int MaxTokens = 256;
    private readonly InferenceSession _session;
    private readonly BertTokenizer _tokenizer;
    private readonly SimpleEmbeddingService _math = new();

    public OnnxEmbeddingService(string modelPath, string vocabPath)
    {
        _session = new InferenceSession(modelPath);
        _tokenizer = BertTokenizer.Create(vocabPath, new BertOptions { LowerCaseBeforeTokenization = true });
    }

    public int EmbeddingSize => 384;

    public Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken ct = default)
    {
        // Input is capped at 256 token ids, counting the special tokens the tokenizer adds, so
        // longer text is cut and only its start affects the vector.
        var ids = _tokenizer.EncodeToIds(text, MaxTokens, addSpecialTokens: true, out _, out _);
        var length = ids.Count;
        var shape = new[] { 1, length };
        var inputIds = new DenseTensor<long>(ids.Select(i => (long)i).ToArray(), shape);
        var attentionMask = new DenseTensor<long>(Enumerable.Repeat(1L, length).ToArray(), shape);
        // Token type ids are all zero and the mask is all ones because only one unpadded sequence
        // is sent.
        var tokenTypeIds = new DenseTensor<long>(new long[length], shape);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input_ids", inputIds),
            NamedOnnxValue.CreateFromTensor("attention_mask", attentionMask),
            NamedOnnxValue.CreateFromTensor("token_type_ids", tokenTypeIds)
        };

        // Only last_hidden_state is requested, so outputs[0] is that tensor, indexed below as [0,
        // token, dimension].
        using var outputs = _session.Run(inputs, new[] { "last_hidden_state" });
        var hidden = outputs[0].AsTensor<float>();

        // Mean pooling over the tokens the attention mask keeps (all of them for one sentence).
        var vector = new float[EmbeddingSize];
        for (var t = 0; t < length; t++)
            for (var d = 0; d < EmbeddingSize; d++)
                vector[d] += hidden[0, t, d];
        for (var d = 0; d < EmbeddingSize; d++)
            vector[d] /= length;

        SimpleEmbeddingService.Normalize(vector);
        // All work happens synchronously before an already completed task is returned, and ct is
        // never checked.
        return Task.FromResult(vector);
    }

    public async Task<List<float[]>> GenerateEmbeddingsAsync(IEnumerable<string> texts, CancellationToken ct = default)
    {
        var result = new List<float[]>();
        foreach (var text in texts)
            result.Add(await GenerateEmbeddingAsync(text, ct));
        return result;
    }

    public float CosineSimilarity(float[] a, float[] b) => _math.CosineSimilarity(a, b);

    public void Dispose() => _session.Dispose();
}
