/*
 * Part of the Anthropic.SDK stand-in: the request and reply shapes that AssistantDLL7's Claude
 * class builds and reads.
 */
namespace Anthropic.SDK.Messaging;

public enum RoleType
{
    User,
    Assistant
}

public abstract class ContentBase
{
}

public class TextContent : ContentBase
{
    public string? Text { get; set; }
}

public class Message
{
    public RoleType Role { get; set; }
    public List<ContentBase> Content { get; set; } = new();
}

public class MessageParameters
{
    public List<Message> Messages { get; set; } = new();
    public int MaxTokens { get; set; }
    public string Model { get; set; } = "";
    public bool Stream { get; set; }
    public decimal? Temperature { get; set; }
}

public class Usage
{
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
}

/// <summary>
/// Holds only the content, stop reason and usage, while the Anthropic.SDK reply also carries an id,
/// the model and the role.
/// </summary>
public class MessageResponse
{
    public List<ContentBase> Content { get; set; } = new();
    public string StopReason { get; set; } = "";
    public Usage Usage { get; set; } = new();
    public TextContent? FirstMessage => Content.OfType<TextContent>().FirstOrDefault();
}
