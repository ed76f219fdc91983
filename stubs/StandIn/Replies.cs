/*
 * Part of the stand-in: works out every model answer from the request itself. The answer echoes
 * the last user message (or prompt) and says how many messages came with it; a request carrying a
 * system instruction gets that message cut to the first half of its words, standing in for
 * following the instruction. Stop sequences cut the answer, a token limit cuts it in words (finish
 * reason "length"), and usage counts words.
 */
using System.Text.Json.Nodes;

namespace StandIn;

internal record Turn(string Role, string Text);

internal record Answer(string Text, string FinishReason, int PromptWords, int AnswerWords, string? StopSequence);

internal static class Replies
{
    public static int CountWords(string? text)
    {
        return Words(text).Length;
    }

    public static Answer Make(IReadOnlyList<Turn> turns, int? maxTokens, IEnumerable<string>? stops)
    {
        var text = turns.LastOrDefault(t => t.Role == "user")?.Text ?? "";
        if (turns.Any(t => t.Role == "system"))
        {
            var words = Words(text);
            text = string.Join(" ", words.Take((words.Length + 1) / 2));
        }

        var reply = $"{text} [messages: {turns.Count}]";
        var finish = "stop";
        string? stopped = null;
        foreach (var stop in stops ?? [])
        {
            var at = string.IsNullOrEmpty(stop) ? -1 : reply.IndexOf(stop, StringComparison.Ordinal);
            if (at >= 0)
            {
                reply = reply[..at];
                stopped = stop;
            }
        }
        if (maxTokens > 0 && CountWords(reply) > maxTokens)
        {
            reply = string.Join(" ", Words(reply).Take(maxTokens.Value));
            finish = "length";
        }
        return new Answer(reply, finish, turns.Sum(t => CountWords(t.Text)), CountWords(reply), stopped);
    }

    /// <summary>Text of a message content that is either a string or an array of text parts.</summary>
    public static string TextOf(JsonNode? content)
    {
        if (content is JsonArray parts)
            return string.Concat(parts.Select(p => p?["text"]?.GetValue<string>() ?? ""));
        return content?.GetValue<string>() ?? "";
    }

    /// <summary>Stop sequences given as one string or as an array.</summary>
    public static List<string> StopsOf(JsonNode? stop)
    {
        if (stop is JsonArray list)
            return list.Select(s => s?.GetValue<string>() ?? "").ToList();
        return stop is JsonValue ? [stop.GetValue<string>()] : [];
    }

    private static string[] Words(string? text)
    {
        return (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }
}
