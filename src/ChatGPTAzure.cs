using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using AssistantDLL7.Models;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using System.Diagnostics;
using Azure.AI.OpenAI;
using Microsoft.Extensions.Caching.Memory;
using Azure;
using OpenAI.Chat;
using OpenAI;
using Azure.AI.OpenAI.Chat;

namespace AssistantDLL7;

public class ChatGPTAzure
{
    public bool Streaming { get; set; } = false;
    public string DeploymentName { get; set; } = "CompletionsGPT35T";
    public string ResourceName { get; set; } = null;
    public string ServicePrefix { get; set; } = "tb";

    public string ApiKey { private get; set; } = null;

    public ChatGPTAzure(string deploymentName, string resourceName, string apiKey)
    {
        DeploymentName = deploymentName;
        ResourceName = resourceName;
        ApiKey = apiKey;
    }

    public ChatGPTAzure()
    {
    }

    // Method to determine if a model name is a GPT-5 model
    private bool IsGPT5Model(string modelName)
    {
        if (string.IsNullOrEmpty(modelName))
            return false;
            
        // Check for all variants of GPT-5 models
        return modelName.StartsWith("gpt-5");
    }
    
    // Method to get minimum temperature constraint for a model
    private decimal GetMinTemperature(string modelName)
    {
        // GPT-5 models require a temperature of at least 1.0
        if (IsGPT5Model(modelName))
            return 1.0m;
            
        // All other models allow temperature = 0.0
        return 0.0m;
    }

    public async Task<GPTResponse> GetCompletion(GPTRequest request)
    {
        // Create Azure OpenAI client using OpenAI package
        var endpoint = new Uri($"https://{ResourceName}.openai.azure.com/");
        var azureClient = new AzureOpenAIClient(endpoint, new AzureKeyCredential(ApiKey));
        
        // Get a ChatClient directly from Azure OpenAI client
        var chatClient = azureClient.GetChatClient(DeploymentName);
        
        // Check token count against the engine's limit in the database and adjust max tokens if needed
        AdjustRequestMaxTokens(ref request);

        // Create messages collection
        var messages = new List<ChatMessage>
        {
            new UserChatMessage(request.Prompt)
        };
        
        // Add system assistant message if provided
        if (!string.IsNullOrEmpty(request.PromptAssistance))
        {
            messages.Insert(0, new SystemChatMessage(request.PromptAssistance));
        }
        
        // Apply min temperature constraint based on model type
        decimal minTemp = GetMinTemperature(request.ModelName);
        if (request.Temperature < minTemp)
            request.Temperature = minTemp;
        
        // Create request options
        var options = new ChatCompletionOptions
        {
            EndUserId = request.UserID > 0 ? ServicePrefix + request.UserID : null,
            Temperature = (float)request.Temperature,
            TopP = (float)request.TopP,
            FrequencyPenalty = (float)request.FreqPenalty,
            PresencePenalty = (float)request.PresencePenalty
        };
        
        // Only set MaxOutputTokenCount for non-GPT-5 models that support it
        if (!IsGPT5Model(request.ModelName) && request.MaxTokens > 0)
            options.MaxOutputTokenCount = request.MaxTokens;
        
        // Add stop marks if provided
        if (request.StopMark != null && request.StopMark.Length > 0)
            foreach (var stopMark in request.StopMark)
            {
                if (!string.IsNullOrEmpty(stopMark))
                    options.StopSequences.Add(stopMark);
            }
        
        // Set up the model response object
        var modelResponse = new GPTResponse();
        
        try
        {
            // Make the request using the chat client directly
            var response = await chatClient.CompleteChatAsync(messages, options);
            
            // Process the response
            modelResponse.Success = true;
            var content = response.Value.Content.FirstOrDefault();
            if (content != null)
                modelResponse.Response = content.Text;
                
            modelResponse.FinishReason = response.Value.FinishReason.ToString();
        
            // Get token usage information
            if (response.Value.Usage != null)
            {
                modelResponse.TokensUsed = response.Value.Usage.OutputTokenCount;
                modelResponse.InputTokens = response.Value.Usage.InputTokenCount;
            }
            else
            {
                // Fallback token estimation
                modelResponse.TokensUsed = Tokenizer.GetTokenCount(modelResponse.Response, "cl100k_base");
                modelResponse.InputTokens = Tokenizer.GetTokenCount(request.Prompt, "cl100k_base");
                if (!string.IsNullOrEmpty(request.PromptAssistance))
                    modelResponse.InputTokens += Tokenizer.GetTokenCount(request.PromptAssistance, "cl100k_base");
            }
        }
        catch (Exception ex)
        {
            // Handle any exceptions
            modelResponse.Success = false;
            modelResponse.FinishReason = "Error: " + ex.Message;
            modelResponse.Response = "Error occurred during completion request.";
        }
        
        return modelResponse;
    }
    
    // Try to get the max tokens from the database.
    internal bool AdjustRequestMaxTokens(ref GPTRequest request)
    {
        using (IADBContext db = new(Constants.ConnString))
        {
            var modelName = request.ModelName;
            var modelID = db.Engines.Where(q => q.ID == modelName).Select(q => q.engineID).FirstOrDefault();
            var engineRow = db.Engines.Where(q => q.engineID == modelID).FirstOrDefault();

            if (engineRow == null)
                return false;

            int engineMaxTokens = engineRow.MaxTokensReq ?? 4000;
            return AdjustRequestMaxTokens(ref request, engineMaxTokens);
        }
    }
    // This method:
    // a) Reduces MaxTokens in the GPTRequest if it is too high
    // b) Returns false if the Prompt is already too big for the selected model
    internal bool AdjustRequestMaxTokens(ref GPTRequest request, int maxTokens)
    {
        int promptTokens = Tokenizer.GetTokenCount(request.Prompt, "cl100k_base");
        if (!string.IsNullOrEmpty(request.PromptAssistance))
            promptTokens += Tokenizer.GetTokenCount(request.PromptAssistance, "cl100k_base");

        // For GPT-5 models, check that prompt + maxtokens doesn't exceed model limit
        if (IsGPT5Model(request.ModelName))
        {
            // For GPT-5, the total tokens (prompt + response) shouldn't exceed the model's context window
            if (promptTokens + request.MaxTokens > maxTokens)
            {
                int newMaxTokens = maxTokens - promptTokens;
                if (newMaxTokens <= 0)
                    return false;
                
                request.MaxTokens = newMaxTokens;
            }
        }
        else
        {
            // Check if tokens are ridiculously high then just don't process the request
            if (promptTokens > maxTokens)
                return false;

            // For other models, reduce MaxTokens to the room the prompt leaves if needed
            int reducedMaxTokens = maxTokens - promptTokens;
            if (reducedMaxTokens > request.MaxTokens)
                reducedMaxTokens = request.MaxTokens;
            request.MaxTokens = reducedMaxTokens;
        }
        
        return true;
    }
}
