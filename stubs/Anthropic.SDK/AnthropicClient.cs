/*
 * Stand-in for the Anthropic.SDK package, which no registry here serves. It holds only the members
 * that AssistantDLL7's Claude class calls and hands each request on to the served official
 * Anthropic package. With no key given, that package reads ANTHROPIC_API_KEY; ANTHROPIC_BASE_URL
 * points it at another host.
 */
using Anthropic.SDK.Messaging;

namespace Anthropic.SDK;

public class AnthropicClient
{
    public MessagesEndpoint Messages { get; }

    public AnthropicClient(string? apiKey = null)
    {
        var client = string.IsNullOrEmpty(apiKey) ? new Anthropic.AnthropicClient() : new Anthropic.AnthropicClient { ApiKey = apiKey };
        Messages = new MessagesEndpoint(client);
    }
}
