// Stand-in for the LLM provider APIs (OpenAI/Kimi chat completions and Anthropic messages): not a
// model. Its answer is computed from the request: `call <tool> <json>` lines in the latest user
// message become tool calls; tool results are summarised; otherwise a plan or an echo.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DraroMex.Stubs;

public static partial class LlmStandIn
{
    private sealed record Call(string Id, string Name, string Arguments);
    private sealed record Result(string CallId, string Content);
    private sealed record Msg(string Role, string Text, List<Call> Calls, List<Result> Results);
    private sealed record Answer(string Text, List<Call> Calls, int InputTokens, int OutputTokens);

    [GeneratedRegex(@"(?:^|\s)call\s+([A-Za-z_][\w.-]*)\s+(\{.*\})\s*$")]
    private static partial Regex CallLine();

    [GeneratedRegex(@"\S+\s*")]
    private static partial Regex Words();

    public static async Task OpenAiAsync(HttpContext ctx)
    {
        if (await ReadAsync(ctx) is not { } req) return;
        var messages = new List<Msg>();
        foreach (var m in req["messages"]?.AsArray() ?? [])
        {
            var role = (string?)m?["role"] ?? "user";
            var calls = (m?["tool_calls"]?.AsArray() ?? []).Select(c => new Call(
                (string?)c?["id"] ?? "", (string?)c?["function"]?["name"] ?? "", (string?)c?["function"]?["arguments"] ?? "{}")).ToList();
            var text = TextOf(m?["content"]);
            var results = role == "tool" ? [new Result((string?)m?["tool_call_id"] ?? "", text)] : new List<Result>();
            messages.Add(new Msg(role, role == "tool" ? "" : text, calls, results));
        }
        var tools = (req["tools"]?.AsArray() ?? []).Select(t => (string?)t?["function"]?["name"] ?? "").ToHashSet();
        var answer = Compute(TextOf(req["system"]), messages, tools, "call_");
        var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12];
        var model = (string?)req["model"] ?? "stand-in";
        var usage = new JsonObject { ["prompt_tokens"] = answer.InputTokens, ["completion_tokens"] = answer.OutputTokens, ["total_tokens"] = answer.InputTokens + answer.OutputTokens };
        var finish = answer.Calls.Count > 0 ? "tool_calls" : "stop";
        JsonArray ToolCalls() => [.. answer.Calls.Select((c, i) => (JsonNode)new JsonObject
        {
            ["index"] = i, ["id"] = c.Id, ["type"] = "function",
            ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Arguments },
        })];

        if ((bool?)req["stream"] != true)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = answer.Calls.Count > 0 ? null : answer.Text };
            if (answer.Calls.Count > 0) message["tool_calls"] = ToolCalls();
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
                ["usage"] = usage,
            });
            return;
        }

        StartSse(ctx);
        JsonObject Chunk(JsonObject? delta, string? reason) => new()
        {
            ["id"] = id, ["object"] = "chat.completion.chunk", ["model"] = model,
            ["choices"] = delta is null ? new JsonArray() : new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = reason }),
        };
        if (answer.Calls.Count > 0)
            await SendAsync(ctx, null, Chunk(new JsonObject { ["role"] = "assistant", ["tool_calls"] = ToolCalls() }, null));
        else
            foreach (Match w in Words().Matches(answer.Text))
                await SendAsync(ctx, null, Chunk(new JsonObject { ["content"] = w.Value }, null));
        var includeUsage = (bool?)req["stream_options"]?["include_usage"] == true;
        var last = Chunk(new JsonObject(), finish);
        if (!includeUsage) last["usage"] = usage.DeepClone();
        await SendAsync(ctx, null, last);
        if (includeUsage)
        {
            var usageChunk = Chunk(null, null);
            usageChunk["usage"] = usage;
            await SendAsync(ctx, null, usageChunk);
        }
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }

    public static async Task AnthropicAsync(HttpContext ctx)
    {
        if (await ReadAsync(ctx) is not { } req) return;
        var messages = new List<Msg>();
        foreach (var m in req["messages"]?.AsArray() ?? [])
        {
            var calls = new List<Call>();
            var results = new List<Result>();
            var text = TextOf(m?["content"]);
            if (m?["content"] is JsonArray blocks)
                foreach (var b in blocks)
                {
                    if ((string?)b?["type"] == "tool_use")
                        calls.Add(new Call((string?)b["id"] ?? "", (string?)b["name"] ?? "", b["input"]?.ToJsonString() ?? "{}"));
                    else if ((string?)b?["type"] == "tool_result")
                        results.Add(new Result((string?)b["tool_use_id"] ?? "", TextOf(b["content"])));
                }
            messages.Add(new Msg((string?)m?["role"] ?? "user", text, calls, results));
        }
        var tools = (req["tools"]?.AsArray() ?? []).Select(t => (string?)t?["name"] ?? "").ToHashSet();
        var answer = Compute(TextOf(req["system"]), messages, tools, "toolu_");
        var id = "msg_" + Guid.NewGuid().ToString("N")[..12];
        var model = (string?)req["model"] ?? "stand-in";
        var stop = answer.Calls.Count > 0 ? "tool_use" : "end_turn";
        var content = answer.Calls.Count > 0
            ? new JsonArray([.. answer.Calls.Select(c => (JsonNode)new JsonObject { ["type"] = "tool_use", ["id"] = c.Id, ["name"] = c.Name, ["input"] = JsonNode.Parse(c.Arguments) })])
            : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = answer.Text });

        if ((bool?)req["stream"] != true)
        {
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = content,
                ["stop_reason"] = stop, ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = answer.InputTokens, ["output_tokens"] = answer.OutputTokens },
            });
            return;
        }

        StartSse(ctx);
        await SendAsync(ctx, "message_start", new JsonObject
        {
            ["type"] = "message_start",
            ["message"] = new JsonObject
            {
                ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray(),
                ["stop_reason"] = null, ["usage"] = new JsonObject { ["input_tokens"] = answer.InputTokens, ["output_tokens"] = 0 },
            },
        });
        var index = 0;
        foreach (var block in content)
        {
            var isTool = (string?)block?["type"] == "tool_use";
            var start = isTool
                ? new JsonObject { ["type"] = "tool_use", ["id"] = block!["id"]!.DeepClone(), ["name"] = block["name"]!.DeepClone(), ["input"] = new JsonObject() }
                : new JsonObject { ["type"] = "text", ["text"] = "" };
            await SendAsync(ctx, "content_block_start", new JsonObject { ["type"] = "content_block_start", ["index"] = index, ["content_block"] = start });
            var pieces = isTool ? [block!["input"]?.ToJsonString() ?? "{}"] : Words().Matches(answer.Text).Select(w => w.Value).ToList();
            foreach (var piece in pieces)
                await SendAsync(ctx, "content_block_delta", new JsonObject
                {
                    ["type"] = "content_block_delta", ["index"] = index,
                    ["delta"] = isTool ? new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = piece } : new JsonObject { ["type"] = "text_delta", ["text"] = piece },
                });
            await SendAsync(ctx, "content_block_stop", new JsonObject { ["type"] = "content_block_stop", ["index"] = index++ });
        }
        await SendAsync(ctx, "message_delta", new JsonObject
        {
            ["type"] = "message_delta", ["delta"] = new JsonObject { ["stop_reason"] = stop, ["stop_sequence"] = null },
            ["usage"] = new JsonObject { ["output_tokens"] = answer.OutputTokens },
        });
        await SendAsync(ctx, "message_stop", new JsonObject { ["type"] = "message_stop" });
    }

    /// <summary>The stand-in's whole "intelligence": see the comment at the top of this file.</summary>
    private static Answer Compute(string system, List<Msg> messages, HashSet<string> tools, string idPrefix)
    {
        var inputTokens = Count(system) + messages.Sum(m =>
            Count(m.Text) + m.Calls.Sum(c => Count(c.Name) + Count(c.Arguments)) + m.Results.Sum(r => Count(r.Content)));
        var userAt = messages.FindLastIndex(m => m.Role == "user" && m.Text.Trim().Length > 0);
        var user = userAt >= 0 ? messages[userAt].Text : "";
        var calls = new List<Call>();
        string text;

        var after = messages.Skip(userAt + 1).ToList();
        var results = after.SelectMany(m => m.Results).ToList();
        if (results.Count > 0)
        {
            var names = after.SelectMany(m => m.Calls).GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First().Name);
            text = "Tool results:\n" + string.Join("\n", results.Select(r =>
                $"- {names.GetValueOrDefault(r.CallId, "tool")}: {r.Content.Trim().Split('\n')[0].Trim()}"));
        }
        else
        {
            var lines = CallLines(user).ToList();
            calls = [.. lines.Where(l => tools.Contains(l.Name)).Select(l => new Call(idPrefix + Guid.NewGuid().ToString("N")[..12], l.Name, l.Arguments))];
            var lastLine = user.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "(nothing to answer)";
            var objective = user.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("OBJECTIVE:", StringComparison.OrdinalIgnoreCase));
            if (calls.Count > 0)
                text = "";
            else if (tools.Count == 0 && lines.Count > 0)
                text = string.Join("\n", lines.Select((l, i) => $"{i + 1}. call {l.Name} {l.Arguments}"));
            else if (tools.Count == 0 && objective is not null)
                text = $"1. {objective["OBJECTIVE:".Length..].Trim()}";
            else
                text = lastLine;
        }
        var outputTokens = Count(text) + calls.Sum(c => Count(c.Name) + Count(c.Arguments));
        return new Answer(text, calls, inputTokens, outputTokens);
    }

    private static IEnumerable<(string Name, string Arguments)> CallLines(string text)
    {
        foreach (var line in text.Split('\n'))
        {
            var m = CallLine().Match(line.TrimEnd('\r'));
            if (!m.Success) continue;
            JsonNode? args;
            try { args = JsonNode.Parse(m.Groups[2].Value); } catch (JsonException) { continue; }
            if (args is JsonObject) yield return (m.Groups[1].Value, m.Groups[2].Value);
        }
    }

    private static int Count(string text) => Words().Count(text);

    /// <summary>Text of a content that is a string or a list of blocks ({type:"text", text}).</summary>
    private static string TextOf(JsonNode? content) => content switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray blocks => string.Join("\n", blocks.Where(b => (string?)b?["type"] == "text").Select(b => (string?)b?["text"] ?? "")),
        _ => "",
    };

    private static async Task<JsonNode?> ReadAsync(HttpContext ctx)
    {
        try
        {
            if (await JsonNode.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted) is JsonObject o) return o;
        }
        catch (JsonException) { }
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsJsonAsync(new { error = new { type = "invalid_request_error", message = "body is not a JSON object" } });
        return null;
    }

    private static void StartSse(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
    }

    private static async Task SendAsync(HttpContext ctx, string? eventName, JsonObject data)
    {
        var head = eventName is null ? "" : $"event: {eventName}\n";
        await ctx.Response.WriteAsync($"{head}data: {data.ToJsonString()}\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }
}
