/*
 * Part of the Anthropic.SDK stand-in: sends a MessageParameters request through the official
 * Anthropic package and maps its reply back to a MessageResponse. The served package takes no
 * temperature, so MessageParameters.Temperature is not sent.
 */
using Anthropic.Models.Messages;
using Anthropic.SDK.Messaging;
using OfficialMessage = Anthropic.Models.Messages.Message;
using Message = Anthropic.SDK.Messaging.Message;

namespace Anthropic.SDK;

public class MessagesEndpoint
{
    private readonly Anthropic.AnthropicClient _client;

    internal MessagesEndpoint(Anthropic.AnthropicClient client)
    {
        _client = client;
    }

    public async Task<MessageResponse> GetClaudeMessageAsync(MessageParameters parameters)
    {
        var request = new MessageCreateParams
        {
            Model = parameters.Model,
            MaxTokens = parameters.MaxTokens,
            Messages = parameters.Messages.Select(ToParam).ToList()
        };
        OfficialMessage reply = await _client.Messages.Create(request);
        var content = new List<ContentBase>();
        foreach (var block in reply.Content)
        {
            // Reply blocks that are not text are dropped, while Anthropic.SDK keeps them as their
            // own content types.
            if (block.TryPickText(out var text))
                content.Add(new TextContent { Text = text.Text });
        }
        return new MessageResponse
        {
            Content = content,
            StopReason = reply.StopReason?.Raw() ?? "",
            Usage = new Messaging.Usage { InputTokens = (int)reply.Usage.InputTokens, OutputTokens = (int)reply.Usage.OutputTokens }
        };
    }

    private static MessageParam ToParam(Message message)
    {
        // Each message is sent as its text parts joined into one string, dropping other blocks
        // that Anthropic.SDK would send.
        MessageContentParam text = string.Concat(message.Content.OfType<TextContent>().Select(x => x.Text));
        if (message.Role == RoleType.Assistant)
            return new AssistantMessageParam(text);
        return new UserMessageParam(text);
    }
}
