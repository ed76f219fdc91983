/*
 * Part of the stand-in: the endpoints of each service, in its documented wire format, every
 * answer computed from the request.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIn;

internal static class Services
{
    /// <summary>
    /// Only these three words are matched, as whole words after lowercasing and trimming . , ! and
    /// ?, while OpenAI scores text with a model.
    /// </summary>
    private static readonly Dictionary<string, string> FlaggedWords = new()
    {
        ["kill"] = "violence", ["hate"] = "hate", ["bomb"] = "illicit/violent"
    };

    private static readonly string[] ModerationCategories =
    {
        "harassment", "harassment/threatening", "hate", "hate/threatening", "illicit", "illicit/violent",
        "self-harm", "self-harm/intent", "self-harm/instructions", "sexual", "sexual/minors", "violence", "violence/graphic"
    };

    private static readonly (string Code, string Name, bool Formality)[] DeepLTargets =
    {
        ("DE", "German", true), ("EN-GB", "English (British)", false), ("FR", "French", true), ("JA", "Japanese", false)
    };

    private static readonly ConcurrentDictionary<string, (string Prompt, int Polls)> ImageTasks = new();
    /// <summary>
    /// Starts with llama3.2:latest alone. A pull adds a name at once with no download, and the list
    /// lives only in memory.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> OllamaModels = new(new[] { KeyValuePair.Create("llama3.2:latest", DateTime.UtcNow) });

    public static void Map(WebApplication app)
    {
        // OpenAI, and the deployments of Azure OpenAI
        app.MapPost("/v1/chat/completions", ChatCompletion);
        app.MapPost("/openai/deployments/{deployment}/chat/completions", ChatCompletion);
        app.MapPost("/v1/completions", TextCompletion);
        app.MapPost("/v1/images/generations", Image);
        app.MapPost("/v1/moderations", Moderation);
        app.MapPost("/v1/audio/transcriptions", Transcription);
        app.MapPost("/openai/deployments/{deployment}/audio/transcriptions", Transcription);
        // Anthropic
        app.MapPost("/v1/messages", ClaudeMessage);
        // DashScope
        app.MapPost("/api/v1/services/aigc/text-to-image/image-synthesis", ImageTask);
        app.MapGet("/api/v1/tasks/{id}", (string id, HttpRequest request) => PollImageTask(id, request));
        // Azure Translator and DeepL
        app.MapPost("/translate", AzureTranslate);
        // Every call gets these four target languages, even a type=source call, which DeepL
        // answers with source languages.
        app.MapGet("/v2/languages", () => Results.Json(DeepLTargets.Select(t => new { language = t.Code, name = t.Name, supports_formality = t.Formality })));
        app.MapPost("/v2/translate", DeepLTranslate);
        // Ollama
        app.MapGet("/api/version", () => Results.Json(new { version = "0.0.0-standin" }));
        app.MapGet("/api/tags", () => Results.Json(new { models = OllamaModels.OrderBy(m => m.Key).Select(m => OllamaModel(m.Key, m.Value)) }));
        app.MapPost("/api/pull", OllamaPull);
        app.MapPost("/api/show", OllamaShow);
        app.MapPost("/api/generate", OllamaGenerate);
        app.MapPost("/api/chat", OllamaChat);
    }

    private static async Task<JsonNode> BodyOf(HttpRequest request)
    {
        return await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
    }

    private static List<Turn> TurnsOf(JsonNode? messages)
    {
        return (messages as JsonArray ?? []).Select(m => new Turn(m?["role"]?.GetValue<string>() ?? "user", Replies.TextOf(m?["content"]))).ToList();
    }

    private static int? IntOf(JsonNode? node)
    {
        return node is JsonValue ? node.GetValue<int>() : null;
    }

    private static string Id(string prefix)
    {
        return prefix + Guid.NewGuid().ToString("N")[..24];
    }

    private static string Hash(string text)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();
    }

    private static object Usage(Answer answer)
    {
        return new { prompt_tokens = answer.PromptWords, completion_tokens = answer.AnswerWords, total_tokens = answer.PromptWords + answer.AnswerWords };
    }

    /// <summary>
    /// No key is checked here or on the other OpenAI, Anthropic and translation routes, while those
    /// services refuse a request that has no key.
    /// </summary>
    private static async Task<IResult> ChatCompletion(HttpRequest request)
    {
        var body = await BodyOf(request);
        var temperature = body["temperature"] is JsonValue t ? t.GetValue<double>() : 1;
        if ((body["model"]?.GetValue<string>() ?? "").StartsWith("gpt-5") && temperature != 1)
            return Results.Json(new { error = new { message = $"Unsupported value: 'temperature' does not support {temperature} with this model. Only the default (1) value is supported.", type = "invalid_request_error", param = "temperature", code = "unsupported_value" } }, statusCode: 400);
        var answer = Replies.Make(TurnsOf(body["messages"]), IntOf(body["max_completion_tokens"]) ?? IntOf(body["max_tokens"]), Replies.StopsOf(body["stop"]));
        return Results.Json(new
        {
            id = Id("chatcmpl-"),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model = body["model"]?.GetValue<string>() ?? "",
            choices = new[] { new { index = 0, message = new { role = "assistant", content = answer.Text }, logprobs = (object?)null, finish_reason = answer.FinishReason } },
            usage = Usage(answer)
        });
    }

    private static async Task<IResult> TextCompletion(HttpRequest request)
    {
        var body = await BodyOf(request);
        var turns = new List<Turn> { new("user", body["prompt"]?.GetValue<string>() ?? "") };
        var answer = Replies.Make(turns, IntOf(body["max_tokens"]), Replies.StopsOf(body["stop"]));
        return Results.Json(new
        {
            id = Id("cmpl-"),
            @object = "text_completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model = body["model"]?.GetValue<string>() ?? "",
            choices = new[] { new { text = answer.Text, index = 0, logprobs = (object?)null, finish_reason = answer.FinishReason } },
            usage = Usage(answer)
        });
    }

    private static async Task<IResult> Image(HttpRequest request)
    {
        var body = await BodyOf(request);
        var prompt = body["prompt"]?.GetValue<string>() ?? "";
        var model = body["model"]?.GetValue<string>() ?? "dall-e-2";
        var revised = "An image of " + prompt;
        // The request's n and size are ignored and one item comes back; its base64 field holds the
        // prompt's UTF-8 bytes, not an image.
        object data = model.StartsWith("gpt-image")
            ? new { b64_json = Convert.ToBase64String(Encoding.UTF8.GetBytes(prompt)), revised_prompt = revised }
            : new { url = $"https://api.openai.com/standin-images/{Hash(prompt)}.png", revised_prompt = revised };
        return Results.Json(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new[] { data } });
    }

    private static async Task<IResult> Moderation(HttpRequest request)
    {
        var body = await BodyOf(request);
        var inputs = body["input"] is JsonArray list ? list.Select(i => i?.GetValue<string>() ?? "").ToList() : [body["input"]?.GetValue<string>() ?? ""];
        var results = inputs.Select(input =>
        {
            var words = input.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var hits = FlaggedWords.Where(w => words.Any(x => x.Trim('.', ',', '!', '?') == w.Key)).Select(w => w.Value).ToHashSet();
            return new
            {
                flagged = hits.Count > 0,
                categories = ModerationCategories.ToDictionary(c => c, c => hits.Contains(c)),
                category_scores = ModerationCategories.ToDictionary(c => c, c => hits.Contains(c) ? 0.95 : 0.001),
                category_applied_input_types = ModerationCategories.ToDictionary(c => c, c => new[] { "text" })
            };
        });
        return Results.Json(new { id = Id("modr-"), model = body["model"]?.GetValue<string>() ?? "", results });
    }

    private static async Task<IResult> Transcription(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        // The uploaded file is read as UTF-8 text and returned as the transcript instead of being
        // transcribed from audio.
        var file = form.Files["file"];
        var text = "";
        if (file != null)
        {
            using var reader = new StreamReader(file.OpenReadStream(), Encoding.UTF8);
            text = await reader.ReadToEndAsync();
        }
        if (form["response_format"] == "text")
            return Results.Text(text, "text/plain");
        // verbose_json adds the language and length of the speech: here every file is English, two words a second.
        if (form["response_format"] == "verbose_json")
            return Results.Json(new { task = "transcribe", language = "english", duration = Replies.CountWords(text) / 2.0, text, segments = Array.Empty<object>() });
        // srt and vtt fall back to this JSON shape, while OpenAI returns subtitle text for them.
        return Results.Json(new { text });
    }

    private static async Task<IResult> ClaudeMessage(HttpRequest request)
    {
        var body = await BodyOf(request);
        var turns = TurnsOf(body["messages"]);
        if (body["system"] != null)
            turns.Insert(0, new Turn("system", Replies.TextOf(body["system"])));
        var answer = Replies.Make(turns, IntOf(body["max_tokens"]), Replies.StopsOf(body["stop_sequences"]));
        return Results.Json(new
        {
            id = Id("msg_"),
            type = "message",
            role = "assistant",
            model = body["model"]?.GetValue<string>() ?? "",
            content = new[] { new { type = "text", text = answer.Text } },
            stop_reason = answer.FinishReason == "length" ? "max_tokens" : answer.StopSequence != null ? "stop_sequence" : "end_turn",
            stop_sequence = answer.StopSequence,
            usage = new { input_tokens = answer.PromptWords, output_tokens = answer.AnswerWords }
        });
    }

    /// <summary>DashScope refuses a submission or a poll that carries no API key.</summary>
    private static IResult? DashScopeUnauthorized(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ") && authorization.Length > "Bearer ".Length ? null
            : Results.Json(new { code = "InvalidApiKey", message = "No API-key provided.", request_id = Guid.NewGuid().ToString() }, statusCode: 401);
    }

    private static async Task<IResult> ImageTask(HttpRequest request)
    {
        if (DashScopeUnauthorized(request) is { } refused)
            return refused;
        var body = await BodyOf(request);
        var prompt = body["input"]?["prompt"]?.GetValue<string>() ?? "";
        if (prompt.Length == 0)
            return Results.Json(new { code = "InvalidParameter", message = "input.prompt must not be empty", request_id = Guid.NewGuid().ToString() }, statusCode: 400);
        var id = Guid.NewGuid().ToString();
        ImageTasks[id] = (prompt, 0);
        return Results.Json(new { output = new { task_id = id, task_status = "PENDING" }, request_id = Guid.NewGuid().ToString() });
    }

    private static IResult PollImageTask(string id, HttpRequest request)
    {
        if (DashScopeUnauthorized(request) is { } refused)
            return refused;
        if (!ImageTasks.TryGetValue(id, out var task))
            return Results.Json(new { code = "InvalidParameter", message = "task not found" }, statusCode: 404);
        ImageTasks[id] = (task.Prompt, task.Polls + 1);
        // The first poll always reports PENDING and each later one reports SUCCEEDED, whatever
        // time has passed.
        if (task.Polls == 0)
            return Results.Json(new { output = new { task_id = id, task_status = "PENDING" } });
        var url = $"https://dashscope.aliyuncs.com/standin-images/{Hash(task.Prompt)}.png";
        return Results.Json(new { output = new { task_id = id, task_status = "SUCCEEDED", results = new[] { new { url } } } });
    }

    private static async Task<IResult> AzureTranslate(HttpRequest request)
    {
        var body = await BodyOf(request);
        // Several to values become one comma-joined code, while Azure returns one translation per
        // target language.
        var to = request.Query["to"].ToString();
        var results = (body as JsonArray ?? []).Select(item =>
        {
            var text = (item as JsonObject)?.FirstOrDefault(p => p.Key.Equals("text", StringComparison.OrdinalIgnoreCase)).Value?.GetValue<string>() ?? "";
            return new { translations = new[] { new { text = $"[{to}] {text}", to } } };
        });
        return Results.Json(results);
    }

    private static async Task<IResult> DeepLTranslate(HttpRequest request)
    {
        List<string> texts;
        string target;
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            texts = form["text"].Select(t => t ?? "").ToList();
            target = form["target_lang"].ToString();
        }
        else
        {
            var body = await BodyOf(request);
            texts = (body["text"] as JsonArray ?? []).Select(t => t?.GetValue<string>() ?? "").ToList();
            target = body["target_lang"]?.GetValue<string>() ?? "";
        }
        if (!DeepLTargets.Any(t => t.Code.Equals(target, StringComparison.OrdinalIgnoreCase)))
            return Results.Json(new { message = "Value for 'target_lang' not supported." }, statusCode: 400);
        // source_lang is ignored, and every text reports EN as its detected language.
        return Results.Json(new { translations = texts.Select(t => new { detected_source_language = "EN", text = $"[{target}] {t}" }) });
    }

    private static string OllamaName(JsonNode body)
    {
        var name = (body["model"] ?? body["name"])?.GetValue<string>() ?? "";
        return name.Contains(':') ? name : name + ":latest";
    }

    private static object OllamaDetails(string name)
    {
        // Every model gets the same parameter size and quantization level; the family is the name
        // up to the first ':', '.' or '-', so llama3.2:latest gives llama3.
        return new { format = "gguf", family = name.Split(':', '.', '-')[0], parameter_size = "3.2B", quantization_level = "Q4_K_M" };
    }

    private static object OllamaModel(string name, DateTime modified)
    {
        // The size is 1000 per character of the name and the digest is a hash of the name, so
        // llama3.2:latest, with 15 characters, shows 15000.
        return new { name, model = name, modified_at = modified, size = 1000L * name.Length, digest = Hash(name), details = OllamaDetails(name) };
    }

    private static async Task<IResult> OllamaPull(HttpRequest request)
    {
        var name = OllamaName(await BodyOf(request));
        OllamaModels[name] = DateTime.UtcNow;
        // Sends one success object, while Ollama streams progress lines unless streaming is turned
        // off.
        return Results.Json(new { status = "success" });
    }

    private static async Task<IResult> OllamaShow(HttpRequest request)
    {
        var name = OllamaName(await BodyOf(request));
        if (!OllamaModels.ContainsKey(name))
            return Results.Json(new { error = $"model '{name}' not found" }, statusCode: 404);
        return Results.Json(new
        {
            modelfile = $"# Modelfile for {name}\nFROM {name}",
            parameters = "stop \"<|eot_id|>\"",
            template = "{{ .Prompt }}",
            details = OllamaDetails(name)
        });
    }

    private static IResult? OllamaMissing(string name)
    {
        return OllamaModels.ContainsKey(name) ? null : Results.Json(new { error = $"model '{name}' not found" }, statusCode: 404);
    }

    private static async Task<IResult> OllamaGenerate(HttpRequest request)
    {
        var body = await BodyOf(request);
        var name = OllamaName(body);
        var turns = new List<Turn> { new("user", body["prompt"]?.GetValue<string>() ?? "") };
        if (body["system"] != null)
            turns.Insert(0, new Turn("system", body["system"]!.GetValue<string>()));
        var answer = Replies.Make(turns, IntOf(body["options"]?["num_predict"]), Replies.StopsOf(body["options"]?["stop"]));
        // The stream flag is ignored and one object with done true comes back, while Ollama
        // streams by default.
        return OllamaMissing(name) ?? Results.Json(new
        {
            model = name,
            created_at = DateTime.UtcNow,
            response = answer.Text,
            done = true,
            done_reason = answer.FinishReason,
            prompt_eval_count = answer.PromptWords,
            eval_count = answer.AnswerWords
        });
    }

    private static async Task<IResult> OllamaChat(HttpRequest request)
    {
        var body = await BodyOf(request);
        var name = OllamaName(body);
        var answer = Replies.Make(TurnsOf(body["messages"]), IntOf(body["options"]?["num_predict"]), Replies.StopsOf(body["options"]?["stop"]));
        return OllamaMissing(name) ?? Results.Json(new
        {
            model = name,
            created_at = DateTime.UtcNow,
            message = new { role = "assistant", content = answer.Text },
            done = true,
            done_reason = answer.FinishReason,
            prompt_eval_count = answer.PromptWords,
            eval_count = answer.AnswerWords
        });
    }
}
