using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace AssistantDLL7;

public class GPTRequest
{
    public string? Prompt { get; set; }
    public int UserID { get; set; }

    // Used internally only
    public int MaxTokensInput { get; set; }
    public int MaxTokensOutput { get; set; }

    /// <summary>The maximum number of tokens responded by the model in its response.</summary>
    public int MaxTokens { get; set; } = 100; // overridden by engine max tokens
    public decimal Temperature { get; set; } = 0.0m;
    public decimal TopP { get; set; } = 1.0m;
    public decimal FreqPenalty { get; set; } = 0.0m;
    public decimal PresencePenalty { get; set; } = 0.0m;
    public string[] StopMark { get; set; }

    public bool StartChat { get; set; }
    public Guid ChatID { get; set; }
    public string? Response { get; set; }
    public string? PromptAssistance { get; set; }

    public string ModelName { get; set; }

    public string DeploymentName { get; set; } // Microsoft / AzureAI only

    public SmartChat? SmartChatObject { get; set; }
    public string? ImageURL { get; set; }
    public byte[]? ImageContent { get; set; }
    public string? ImageFileID { get; set; }

    public GPTRequest()
    {
        ChatID = Guid.Empty;
    }

    public GPTRequest(string prompt, Guid chatID, int userID = 0, 
        int maxTokens = 100, decimal temperature = 0.0m, decimal topP = 1.0m, decimal freqPenalty = 0.0m, decimal presencePenalty = 0.0m, string stopMark = "", bool startChat = false)
    {
        Prompt = prompt;
        UserID = userID;
        MaxTokens = maxTokens;
        Temperature = temperature;
        TopP = topP;
        FreqPenalty = freqPenalty;
        PresencePenalty = presencePenalty;
        StopMark = new string[] { stopMark };
        StartChat = startChat;
        ChatID = chatID;
    }

    /// <summary>
    /// AI Optimization - though it's not a great way of doing it.  Instructions are more
    /// relevant
    /// </summary>
    public void StopAtNewLine()
    {
        AddStopMark("\n");
    }


    /// <summary>
    /// Adds a stop mark.  Only supports 4, every additional mark is discarded
    /// </summary>
    /// <param name="newStop"></param>
    public void AddStopMark(string newStop)
    {
        if (StopMark != null && StopMark.Length > 3)
            return;

        List<string> newStopList = StopMark == null ? new() : StopMark.ToList();
        newStopList.Add(newStop);
        StopMark = newStopList.ToArray();
    }
}
