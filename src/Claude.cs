/*
 * Sends single-turn prompts to Anthropic's Messages API through one AnthropicClient built from the
 * API key, and maps model ids to display names and strength tiers. GetCompletionSimple returns
 * plain text using the instance Temperature, while GetCompletion fills a GPTResponse with text and
 * token usage using the request's own temperature. Neither sends a system prompt or history, since
 * only one user message is built. When a reply carries no content, its stop reason is kept in
 * LastException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using Anthropic.SDK;
using Anthropic.SDK.Messaging;

namespace AssistantDLL7;

public class Claude
{
    private AnthropicClient _client;
    public decimal Temperature { get; set; } = 0.0m;
    public string LastException { get; private set; }
    public string[] Models { get; private set; }
    public const string DefaultModel = "claude-3-haiku-20240307";

    private int _maxTokens = 512;
    public int MaxTokens
    {
        get { return _maxTokens; }
        // Values are clamped to 0..4096, so setting 10000 stores 4096 and setting -1 stores 0.
        set
        {
            if (value < 0)
                value = 0;
            if (value > 4096)
                value = 4096;
            _maxTokens = value;
        }
    }
    public Claude(string apiKey)
    {
        _client = new AnthropicClient(apiKey);
        // These are listed ids only; nothing in this class checks a requested model against them.
        Models = new string[] {
            "claude-opus-4-20250514",
            "claude-sonnet-4-20250514", 
            "claude-3-5-sonnet-20241022",
            "claude-3-5-haiku-20241022",
            "claude-2.1",
            "claude-instant-1.2"
        };
    }

    // Simplified completion with separate model parameter
    public async Task<string> GetCompletionSimple(string prompt, int maxTokens = 0, string model = DefaultModel)
    {
        // Only exactly 0 selects the instance default, and the model argument defaults to
        // DefaultModel.
        if (maxTokens == 0)
            maxTokens = MaxTokens;

        var messages = new List<Message>
        {
            new()
            {
                Role = RoleType.User,
                Content = new List<ContentBase> { new TextContent { Text = prompt } }
            }
        };

        var parameters = new MessageParameters
        {
            Messages = messages,
            MaxTokens = maxTokens,
            Model = model,
            Stream = false,
            Temperature = Temperature
        };

        var response = await _client.Messages.GetClaudeMessageAsync(parameters);
        // An empty content list becomes an "Error: " string carrying the stop reason rather than
        // an exception.
        if (response.Content.Count == 0)
        {
            LastException = response.StopReason;
            return "Error: " + response.StopReason;
        }
        return response.FirstMessage.Text;
    }

    public string GetModelDisplayName(string model)
    {
        // Order matters: "-3-5-sonnet" is tested before "-sonnet" and "-3-haiku" before "-haiku",
        // so claude-3-5-haiku-20241022 misses "-3-haiku" and yields Claude 3.5 Haiku, while
        // claude-3-haiku-20240307 yields Claude 3 Haiku.
        if (model.Contains("-opus"))
            return "Claude 4 Opus";
        else if (model.Contains("-3-5-sonnet"))
            return "Claude 3.5 Sonnet";
        else if (model.Contains("-sonnet"))
            return "Claude 4 Sonnet";
        else if (model.Contains("-3-haiku"))
            return "Claude 3 Haiku";
        else if (model.Contains("-haiku"))
            return "Claude 3.5 Haiku";
        else if (model == "claude-2.1")
            return "Claude 2.1";
        else if (model == "claude-instant-1.2")
            return "Claude Instant";
        else
            return "Unknown";
    }

    public static string GetModelByStrength(GPTModelStrength strength)
    {
        // Any strength not matched falls back to DefaultModel.
        return strength switch
        {
            GPTModelStrength.High => "claude-opus-4-20250514", // Latest: Claude 4 Opus
            GPTModelStrength.Medium => "claude-sonnet-4-20250514", // Latest: Claude 4 Sonnet
            GPTModelStrength.Low => "claude-3-5-haiku-20241022", // Fast: Claude 3.5 Haiku
            _ => DefaultModel
        };
    }

    public async Task<GPTResponse> GetCompletion(GPTRequest request)
    {
        // Clamping
        if (request.MaxTokens <= 0)
            request.MaxTokens = MaxTokens;

        // The request object is changed in place: a MaxTokens of 0 or less takes the instance
        // value, one above 4096 is cut to 4096, and an empty ModelName becomes DefaultModel.
        if (request.MaxTokens > 4096)
            request.MaxTokens = 4096;

        if (String.IsNullOrEmpty(request.ModelName))
            request.ModelName = DefaultModel;

        var messages = new List<Message>
        {
            new()
            {
                Role = RoleType.User,
                Content = new List<ContentBase> { new TextContent { Text = request.Prompt } }
            }
        };

        var parameters = new MessageParameters
        {
            Messages = messages,
            MaxTokens = request.MaxTokens,
            Model = request.ModelName,
            Stream = false,
            Temperature = request.Temperature
        };

        var response = await _client.Messages.GetClaudeMessageAsync(parameters);
        GPTResponse modelResponse = new GPTResponse();
        // A missing first message counts as failure, so FinishReason gets the stop reason and no
        // token counts are set.
        if (response.FirstMessage == null)
        {
            modelResponse.Success = false;
            modelResponse.FinishReason = response.StopReason;
            LastException = response.StopReason;
            return modelResponse;
        }
        modelResponse.Success = true;
        modelResponse.Response = response.FirstMessage.Text;
        modelResponse.TokensUsed = response.Usage.OutputTokens;
        modelResponse.InputTokens = response.Usage.InputTokens;

        // The chat Guid is copied from the request only on success; otherwise the response keeps
        // Guid.Empty from its constructor.
        modelResponse.ChatID = request.ChatID;

        return modelResponse;
    }
}
