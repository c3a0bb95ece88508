// Stand-in for the LLM provider APIs (OpenAI/Kimi chat completions, Anthropic messages); not a model.
// Its answer is computed from the request: `call <tool> <json>` lines in the latest user message
// become tool calls; tool results after it are summarised; otherwise a numbered plan or an echo.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DraroMex.Stubs;

public static partial class LlmStandIn
{
    private sealed record Call(string Id, string Name, string Arguments);
    private sealed record Msg(string Role, string Text, List<Call> Calls, List<(string CallId, string Content)> Results);
    private sealed record Answer(string Text, List<Call> Calls, int InputTokens, int OutputTokens);

    private static readonly JsonSerializerOptions _json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    [GeneratedRegex(@"(?:^|\s)call\s+([A-Za-z_][\w.-]*)\s+(\{.*\})\s*$")]
    private static partial Regex CallLine();

    [GeneratedRegex(@"\S+\s*")]
    private static partial Regex Words();

    /// <summary>
    /// No API key is checked here, unlike the OpenAI API, and fields such as temperature and
    /// max_tokens are ignored. Only messages, tools, model, stream and stream_options shape the
    /// reply.
    /// </summary>
    public static async Task OpenAiAsync(HttpContext ctx)
    {
        if (await ReadAsync(ctx) is not { } req) return;
        var messages = (req["messages"]?.AsArray() ?? []).Select(m =>
        {
            var role = Str(m?["role"]);
            var calls = (m?["tool_calls"]?.AsArray() ?? []).Select(c => new Call(Str(c?["id"]), Str(c?["function"]?["name"]), Str(c?["function"]?["arguments"]))).ToList();
            return role == "tool"
                ? new Msg(role, "", calls, [(Str(m?["tool_call_id"]), TextOf(m?["content"]))])
                : new Msg(role, TextOf(m?["content"]), calls, []);
        }).ToList();
        var answer = Compute("", messages, (req["tools"]?.AsArray() ?? []).Select(t => Str(t?["function"]?["name"])).ToHashSet(), "call_");
        var (id, model, finish) = ("chatcmpl-" + NewId(), Model(req), answer.Calls.Count > 0 ? "tool_calls" : "stop");
        var usage = new JsonObject { ["prompt_tokens"] = answer.InputTokens, ["completion_tokens"] = answer.OutputTokens, ["total_tokens"] = answer.InputTokens + answer.OutputTokens };
        var toolCalls = new JsonArray([.. answer.Calls.Select((c, i) => (JsonNode)new JsonObject
        {
            ["index"] = i, ["id"] = c.Id, ["type"] = "function", ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Arguments },
        })]);

        if ((bool?)req["stream"] != true)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = answer.Calls.Count > 0 ? null : answer.Text };
            if (answer.Calls.Count > 0) message["tool_calls"] = toolCalls;
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["model"] = model, ["usage"] = usage,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
            });
            return;
        }

        JsonObject Chunk(JsonObject? delta, string? reason) => new()
        {
            ["id"] = id, ["object"] = "chat.completion.chunk", ["model"] = model,
            ["choices"] = delta is null ? new JsonArray() : new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = reason }),
        };
        var chunks = answer.Calls.Count > 0
            ? [Chunk(new JsonObject { ["role"] = "assistant", ["tool_calls"] = toolCalls }, null)]
            : Pieces(answer.Text).Select(w => Chunk(new JsonObject { ["content"] = w }, null)).ToList();
        chunks.Add(Chunk(new JsonObject(), finish));
        if ((bool?)req["stream_options"]?["include_usage"] == true)
        {
            chunks.Add(Chunk(null, null));
            chunks[^1]["usage"] = usage;
        }
        foreach (var chunk in chunks) await SendAsync(ctx, false, chunk);
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }

    /// <summary>
    /// No x-api-key header is checked and max_tokens is not required, though the Anthropic API
    /// requires both.
    /// </summary>
    public static async Task AnthropicAsync(HttpContext ctx)
    {
        if (await ReadAsync(ctx) is not { } req) return;
        var messages = (req["messages"]?.AsArray() ?? []).Select(m =>
        {
            var blocks = m?["content"] as JsonArray ?? [];
            var calls = blocks.Where(b => Str(b?["type"]) == "tool_use").Select(b => new Call(Str(b?["id"]), Str(b?["name"]), b?["input"]?.ToJsonString(_json) ?? "{}")).ToList();
            var results = blocks.Where(b => Str(b?["type"]) == "tool_result").Select(b => (Str(b?["tool_use_id"]), TextOf(b?["content"]))).ToList();
            return new Msg(Str(m?["role"]), TextOf(m?["content"]), calls, results);
        }).ToList();
        var answer = Compute(TextOf(req["system"]), messages, (req["tools"]?.AsArray() ?? []).Select(t => Str(t?["name"])).ToHashSet(), "toolu_");
        var (id, model, stop) = ("msg_" + NewId(), Model(req), answer.Calls.Count > 0 ? "tool_use" : "end_turn");
        var content = answer.Calls.Count > 0
            ? new JsonArray([.. answer.Calls.Select(c => (JsonNode)new JsonObject { ["type"] = "tool_use", ["id"] = c.Id, ["name"] = c.Name, ["input"] = JsonNode.Parse(c.Arguments) })])
            : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = answer.Text });
        var message = new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = content,
            ["stop_reason"] = stop, ["usage"] = new JsonObject { ["input_tokens"] = answer.InputTokens, ["output_tokens"] = answer.OutputTokens },
        };
        if ((bool?)req["stream"] != true)
        {
            await ctx.Response.WriteAsJsonAsync(message);
            return;
        }

        var start = (JsonObject)message.DeepClone();
        (start["content"], start["stop_reason"], start["usage"]!["output_tokens"]) = (new JsonArray(), null, 0);
        await SendAsync(ctx, true, new JsonObject { ["type"] = "message_start", ["message"] = start });
        for (var i = 0; i < content.Count; i++)
        {
            var block = (JsonObject)content[i]!.DeepClone();
            var isTool = Str(block["type"]) == "tool_use";
            // The tool input goes out as one input_json_delta holding the whole JSON, and no ping
            // events are sent. Anthropic, by contrast, may split the input across several deltas
            // and interleave pings.
            var pieces = isTool ? [block["input"]!.ToJsonString(_json)] : Pieces(answer.Text);
            block[isTool ? "input" : "text"] = isTool ? new JsonObject() : "";
            await SendAsync(ctx, true, new JsonObject { ["type"] = "content_block_start", ["index"] = i, ["content_block"] = block });
            foreach (var piece in pieces)
                await SendAsync(ctx, true, new JsonObject
                {
                    ["type"] = "content_block_delta", ["index"] = i,
                    ["delta"] = isTool ? new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = piece } : new JsonObject { ["type"] = "text_delta", ["text"] = piece },
                });
            await SendAsync(ctx, true, new JsonObject { ["type"] = "content_block_stop", ["index"] = i });
        }
        await SendAsync(ctx, true, new JsonObject
        {
            ["type"] = "message_delta", ["delta"] = new JsonObject { ["stop_reason"] = stop }, ["usage"] = new JsonObject { ["output_tokens"] = answer.OutputTokens },
        });
        await SendAsync(ctx, true, new JsonObject { ["type"] = "message_stop" });
    }

    /// <summary>The stand-in's whole "intelligence"; see the comment at the top of this file.</summary>
    private static Answer Compute(string system, List<Msg> messages, HashSet<string> tools, string idPrefix)
    {
        var inputTokens = Count(system) + messages.Sum(m => Count(m.Text) + m.Calls.Sum(c => Count(c.Name) + Count(c.Arguments)) + m.Results.Sum(r => Count(r.Content)));
        // The latest user message with text (Anthropic sends tool results as user messages too).
        var userAt = messages.FindLastIndex(m => m.Role == "user" && m.Text.Trim().Length > 0);
        var lines = userAt >= 0 ? messages[userAt].Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : [];
        var after = messages.Skip(userAt + 1).ToList();
        var results = after.SelectMany(m => m.Results).ToList();
        var calls = new List<Call>();
        string text;
        if (results.Count > 0)
        {
            var names = after.SelectMany(m => m.Calls).GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First().Name);
            text = "Tool results:\n" + string.Join("\n", results.Select(r => $"- {names.GetValueOrDefault(r.CallId, "tool")}: {r.Content.Trim().Split('\n')[0].Trim()}"));
        }
        else
        {
            var callLines = lines.Select(l => CallLine().Match(l)).Where(m => m.Success && IsJsonObject(m.Groups[2].Value))
                .Select(m => (Name: m.Groups[1].Value, Arguments: m.Groups[2].Value)).ToList();
            calls = [.. callLines.Where(c => tools.Contains(c.Name)).Select(c => new Call(idPrefix + NewId(), c.Name, c.Arguments))];
            // The planner asks without tools; its prompt carries an "OBJECTIVE: ..." line.
            var objective = lines.FirstOrDefault(l => l.StartsWith("OBJECTIVE:", StringComparison.OrdinalIgnoreCase));
            text = calls.Count > 0 ? ""
                : tools.Count == 0 && callLines.Count > 0 ? string.Join("\n", callLines.Select((c, i) => $"{i + 1}. call {c.Name} {c.Arguments}"))
                : tools.Count == 0 && objective is not null ? $"1. {objective["OBJECTIVE:".Length..].Trim()}"
                : lines.LastOrDefault() ?? "(no user message)";
        }
        return new Answer(text, calls, inputTokens, Count(text) + calls.Sum(c => Count(c.Name) + Count(c.Arguments)));
    }

    private static bool IsJsonObject(string s)
    {
        try { return JsonNode.Parse(s) is JsonObject; } catch (JsonException) { return false; }
    }

    /// <summary>
    /// Usage counts whitespace-separated words, not the provider tokenizer's tokens, so these
    /// figures differ from what the real APIs report.
    /// </summary>
    private static int Count(string text) => Words().Count(text);

    private static List<string> Pieces(string text) => Words().Matches(text).Select(m => m.Value).ToList();

    private static string Model(JsonObject req) => Str(req["model"]) is { Length: > 0 } m ? m : "stand-in";

    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    private static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>Text of a content that is a string or a list of blocks ({type:"text", text}).</summary>
    private static string TextOf(JsonNode? content) => content is JsonArray blocks
        ? string.Join("\n", blocks.Where(b => Str(b?["type"]) == "text").Select(b => Str(b?["text"])))
        : Str(content);

    private static async Task<JsonObject?> ReadAsync(HttpContext ctx)
    {
        try { if (await JsonNode.ParseAsync(ctx.Request.Body) is JsonObject o) return o; }
        catch (JsonException) { }
        // A body that is not a JSON object gets a bare 400 with no body, whereas both real APIs
        // return a JSON error object.
        ctx.Response.StatusCode = 400;
        return null;
    }

    /// <summary>One server-sent event; Anthropic's carry their "type" as the event name too.</summary>
    private static async Task SendAsync(HttpContext ctx, bool named, JsonObject data)
    {
        if (!ctx.Response.HasStarted) (ctx.Response.ContentType, ctx.Response.Headers.CacheControl) = ("text/event-stream", "no-cache");
        await ctx.Response.WriteAsync((named ? $"event: {Str(data["type"])}\n" : "") + $"data: {data.ToJsonString(_json)}\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }
}
