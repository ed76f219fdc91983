/*
 * Sends completions to an Ollama HTTP server and maps the results to the GPTResponse shape used by
 * the other clients. Construction, and every change to BaseUrl, probes /api/version synchronously
 * and records ServerAvailable, which GetCompletion checks first. The constructor also resolves the
 * default model to an engine ID (999 when not in Engines), used when new chats are created.
 * GetCompletion checks the user's balance, then posts to /api/generate for one-off prompts or to
 * /api/chat when a chat ID is set or a new chat is requested. Chat mode rebuilds history from
 * stored answered queries or a SmartChatObject and stores each answered turn. Errors come back as
 * unsuccessful responses, and caught messages land in LastException.
 */
using Microsoft.EntityFrameworkCore;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AssistantDLL7
{
    public class OllamaClient : IDisposable
    {
        /// <summary>
        /// Used for the Engines lookup in the constructor and for loading stored chat history.
        /// </summary>
        private const string _connectionString = "metadata=res://*/IADBModel.csdl|res://*/IADBModel.ssdl|res://*/IADBModel.msl;provider=System.Data.SqlClient;provider connection string=\"Data Source=lpc:.;Integrated Security=True;Connect Timeout=30;initial catalog=IADB\"";
        /// <summary>
        /// One client per instance with a five-minute timeout; it is disposed in Dispose(bool).
        /// </summary>
        private readonly HttpClient _httpClient;
        private string _baseUrl;
        private string _defaultModel;
        private int _modelID;
        /// <summary>
        /// Holds the result of the last probe only; GetCompletion does not re-probe, so call
        /// CheckServerAvailability after the server starts or stops.
        /// </summary>
        private bool _serverAvailable;

        public string BaseUrl
        {
            get => _baseUrl;
            set
            {
                // Trailing slashes are trimmed so appended paths such as "/api/chat" don't produce
                // "//". The setter blocks until the new server has been probed.
                _baseUrl = value.TrimEnd('/');
                CheckServerAvailability().Wait();
            }
        }

        public string DefaultModel
        {
            get => _defaultModel;
            set => _defaultModel = value;
        }

        public bool ServerAvailable => _serverAvailable;
        /// <summary>
        /// Message of the most recent caught exception or model-listing/info HTTP failure; it is
        /// not cleared when a later call succeeds.
        /// </summary>
        public string LastException { get; private set; }
        /// <summary>
        /// GetCompletion routes by request.ChatID, not by this property.
        /// </summary>
        public Guid ChatID { get; set; }

        public OllamaClient(string baseUrl = "http://localhost:11434", string defaultModel = "llama3.2")
        {
            _httpClient = new HttpClient();
            _httpClient.Timeout = TimeSpan.FromMinutes(5); // Longer timeout for model loading
            _baseUrl = baseUrl.TrimEnd('/');
            _defaultModel = defaultModel;
            ChatID = Guid.Empty;
            // Blocks on the probe so ServerAvailable is set before the constructor returns.
            CheckServerAvailability().Wait();
            
            using (var db = new Models.IADBContext(_connectionString))
            {
                // FirstOrDefault returns 0 when the default model has no Engines row, which
                // triggers the 999 fallback.
                _modelID = db.Engines.Where(q => q.ID == _defaultModel).Select(q => q.engineID).FirstOrDefault();
                if (_modelID == 0)
                {
                    _modelID = 999; // Custom model ID for Ollama
                }
            }
        }

        public async Task<bool> CheckServerAvailability()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/api/version");
                // Any non-success status, or any exception such as a refused connection or
                // timeout, marks the server unavailable.
                _serverAvailable = response.IsSuccessStatusCode;
                return _serverAvailable;
            }
            catch (Exception ex)
            {
                LastException = ex.Message;
                _serverAvailable = false;
                return false;
            }
        }

        public async Task<List<OllamaModel>> GetAvailableModels()
        {
            try
            {
                var response = await _httpClient.GetAsync($"{_baseUrl}/api/tags");
                if (!response.IsSuccessStatusCode)
                {
                    LastException = $"Failed to get models: {response.StatusCode}";
                    return new List<OllamaModel>();
                }

                var content = await response.Content.ReadAsStringAsync();
                // Snake-case, case-insensitive binding maps the server's field names onto the C#
                // properties. Failures return an empty list, so only LastException tells them
                // apart from a server with no models.
                var result = JsonSerializer.Deserialize<OllamaModelsResponse>(content, 
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
                
                return result?.Models ?? new List<OllamaModel>();
            }
            catch (Exception ex)
            {
                LastException = ex.Message;
                return new List<OllamaModel>();
            }
        }

        public async Task<bool> PullModel(string modelName)
        {
            try
            {
                // With stream false, the server answers once when the pull finishes instead of
                // sending progress lines, so this call can take as long as the download.
                var pullRequest = new { name = modelName, stream = false };
                var json = JsonSerializer.Serialize(pullRequest);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                var response = await _httpClient.PostAsync($"{_baseUrl}/api/pull", content);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                LastException = ex.Message;
                return false;
            }
        }

        public async Task<OllamaModelInfo> GetModelInfo(string modelName)
        {
            try
            {
                var showRequest = new { name = modelName };
                var json = JsonSerializer.Serialize(showRequest);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // Returns null on any failure, with the reason in LastException.
                var response = await _httpClient.PostAsync($"{_baseUrl}/api/show", content);
                if (!response.IsSuccessStatusCode)
                {
                    LastException = $"Failed to get model info: {response.StatusCode}";
                    return null;
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<OllamaModelInfo>(responseContent,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
            }
            catch (Exception ex)
            {
                LastException = ex.Message;
                return null;
            }
        }

        public async Task<GPTResponse> GetCompletion(GPTRequest request)
        {
            if (!_serverAvailable)
            {
                return new GPTResponse() 
                { 
                    Success = false, 
                    FinishReason = "Ollama server is not available",
                    Response = "Error: Ollama server is not available. Please check if Ollama is running."
                };
            }

            // Balance check
            if (request.UserID > 0)
            {
                // A negative MaxTokens is checked together with the prompt's word count, a
                // positive one with 0 words, and 0 skips the balance check entirely.
                if (request.MaxTokens < 0)
                {
                    if (!BalanceHelper.CheckBalance(request.UserID, request.MaxTokens, BalanceHelper.CountWords(request.Prompt)))
                    {
                        return new GPTResponse() 
                        { 
                            Success = false, 
                            FinishReason = "Insufficient budget",
                            Response = "Error: too many requests. Try again later." 
                        };
                    }
                }
                else if (request.MaxTokens > 0)
                {
                    if (!BalanceHelper.CheckBalance(request.UserID, request.MaxTokens, 0))
                    {
                        return new GPTResponse() 
                        { 
                            Success = false, 
                            FinishReason = "Insufficient budget",
                            Response = "Error: too many requests. Try again later." 
                        };
                    }
                }
            }

            // Determine if this is a chat or single completion
            if (request.ChatID != Guid.Empty || request.StartChat)
            {
                return await GetCompletionChatAsync(request);
            }
            else
            {
                return await GetCompletionSingleAsync(request);
            }
        }

        // Convenience overload for simple completion
        public async Task<GPTResponse> GetCompletionSingle(
            string prompt,
            string modelName = null,
            int maxTokens = 512,
            decimal temperature = 0.7m)
        {
            // Calls the single-completion path directly, skipping the availability and balance
            // checks in GetCompletion.
            var request = new GPTRequest
            {
                Prompt = prompt,
                ModelName = modelName ?? _defaultModel,
                MaxTokens = maxTokens,
                Temperature = temperature
            };
            return await GetCompletionSingleAsync(request);
        }

        private async Task<GPTResponse> GetCompletionSingleAsync(GPTRequest request)
        {
            try
            {
                // Temperature and TopP are converted from decimal to float. A MaxTokens of 0 or
                // below becomes 512 output tokens, e.g. -1 gives num_predict 512.
                var ollamaRequest = new OllamaGenerateRequest
                {
                    Model = string.IsNullOrEmpty(request.ModelName) ? _defaultModel : request.ModelName,
                    Prompt = request.Prompt,
                    Stream = false,
                    Options = new OllamaOptions
                    {
                        Temperature = (float)request.Temperature,
                        TopP = (float)request.TopP,
                        NumPredict = request.MaxTokens > 0 ? request.MaxTokens : 512
                    }
                };

                if (!string.IsNullOrEmpty(request.PromptAssistance))
                {
                    // The generate endpoint takes the system prompt as a separate field rather
                    // than as a message.
                    ollamaRequest.System = request.PromptAssistance;
                }

                if (request.StopMark != null && request.StopMark.Length > 0)
                {
                    // Empty entries are dropped, and the stop list is sent only when StopMark has
                    // items.
                    ollamaRequest.Options.Stop = request.StopMark.Where(s => !string.IsNullOrEmpty(s)).ToArray();
                }

                // Snake-case naming turns TopP and NumPredict into top_p and num_predict, the
                // option names the server reads.
                var json = JsonSerializer.Serialize(ollamaRequest, new JsonSerializerOptions 
                { 
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower 
                });
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/api/generate", content);
                if (!response.IsSuccessStatusCode)
                {
                    return new GPTResponse()
                    {
                        Success = false,
                        FinishReason = $"HTTP Error: {response.StatusCode}",
                        Response = $"Error: HTTP {response.StatusCode}"
                    };
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                var ollamaResponse = JsonSerializer.Deserialize<OllamaGenerateResponse>(responseContent,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });

                var result = new GPTResponse()
                {
                    Success = true,
                    Response = ollamaResponse.Response,
                    FinishReason = ollamaResponse.Done ? "stop" : "length",
                    TokensUsed = ollamaResponse.EvalCount.GetValueOrDefault(),
                    InputTokens = ollamaResponse.PromptEvalCount.GetValueOrDefault(),
                    ChatID = request.ChatID
                };

                // Log the query
                if (request.UserID > 0)
                {
                    bool haveTrace = false;
                    // The user's Trace flag is passed to the log; a missing user record means no
                    // trace.
                    var userRecord = UserHelper.GetUserRecord(request.UserID, true);
                    if (userRecord != null)
                    {
                        haveTrace = userRecord.Trace;
                    }
                    // Total tokens are input plus output, e.g. 120 prompt tokens and 80 generated
                    // give 200. The call is waited on synchronously so QueryID is set before
                    // returning.
                    var logTask = BalanceHelper.LogQuery(
                        result.Success, 
                        1, 
                        request.Prompt, 
                        result.Response, 
                        result.InputTokens + result.TokensUsed, 
                        result.InputTokens, 
                        result.TokensUsed, 
                        request.UserID, 
                        haveTrace, 
                        true);
                    result.QueryID = logTask.Result;
                }

                return result;
            }
            catch (Exception ex)
            {
                LastException = ex.Message;
                return new GPTResponse() 
                { 
                    Success = false, 
                    FinishReason = $"Error: {ex.Message}",
                    Response = $"Error: {ex.Message}"
                };
            }
        }

        private async Task<GPTResponse> GetCompletionChatAsync(GPTRequest request)
        {
            try
            {
                var messages = new List<OllamaChatMessage>();
                // Stays 0 when there is no stored chat row, and then no turn is saved at the end.
                int chatRowID = 0;

                // Load history from database
                if (request.ChatID != Guid.Empty && request.ChatID != Constants.NoChat)
                {
                    if (request.SmartChatObject == null)
                    {
                        using (var db = new Models.IADBContext(_connectionString))
                        {
                            var chat = db.Chats.Where(q => q.UID == request.ChatID && !q.Deleted).FirstOrDefault();
                            // Deleted chats count as missing, and for a known user the ChatManager
                            // access check must also pass.
                            if (chat == null || (request.UserID > 0 && !new ChatManager().UserCanChat(request.ChatID, request.UserID)))
                            {
                                return new GPTResponse()
                                {
                                    Success = false,
                                    Response = "Error: Chat does not exist. Start new chat and try again.",
                                    FinishReason = "chat_not_found"
                                };
                            }

                            chatRowID = chat.chatID;
                            // Only successful queries are replayed, each as a user message
                            // followed by its assistant answer.
                            foreach (var query in chat.Queries.Where(x => x.QuerySuccess).ToList())
                            {
                                messages.Add(new OllamaChatMessage { Role = "user", Content = query.Text });
                                messages.Add(new OllamaChatMessage { Role = "assistant", Content = query.Answer });
                            }
                        }
                    }
                    else
                    {
                        // Smart chat messages
                        foreach (var message in request.SmartChatObject.Messages)
                        {
                            // Shifted messages are left out. The optimized text replaces the
                            // original when flagged, and Sender is used directly as the role.
                            if (!message.Shifted)
                            {
                                var messageContent = message.IsOptimized ? message.OptimizedMessage : message.Message;
                                messages.Add(new OllamaChatMessage { Role = message.Sender, Content = messageContent });
                            }
                        }
                    }
                }

                // The current prompt is always the final message.
                messages.Add(new OllamaChatMessage { Role = "user", Content = request.Prompt });

                var ollamaRequest = new OllamaChatRequest
                {
                    Model = string.IsNullOrEmpty(request.ModelName) ? _defaultModel : request.ModelName,
                    Messages = messages.ToArray(),
                    Stream = false,
                    Options = new OllamaOptions
                    {
                        Temperature = (float)request.Temperature,
                        TopP = (float)request.TopP,
                        NumPredict = request.MaxTokens > 0 ? request.MaxTokens : 512
                    }
                };

                if (!string.IsNullOrEmpty(request.PromptAssistance))
                {
                    // The system message goes first, and the array is rebuilt because Messages was
                    // already copied from the list above.
                    messages.Insert(0, new OllamaChatMessage { Role = "system", Content = request.PromptAssistance });
                    ollamaRequest.Messages = messages.ToArray();
                }

                var json = JsonSerializer.Serialize(ollamaRequest, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                });
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync($"{_baseUrl}/api/chat", content);
                if (!response.IsSuccessStatusCode)
                {
                    return new GPTResponse()
                    {
                        Success = false,
                        FinishReason = $"HTTP Error: {response.StatusCode}",
                        Response = $"Error: HTTP {response.StatusCode}"
                    };
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                var ollamaResponse = JsonSerializer.Deserialize<OllamaChatResponse>(responseContent,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });

                var result = new GPTResponse()
                {
                    Success = true,
                    Response = ollamaResponse.Message?.Content ?? "",
                    FinishReason = ollamaResponse.Done ? "stop" : "length",
                    TokensUsed = ollamaResponse.EvalCount.GetValueOrDefault(),
                    InputTokens = ollamaResponse.PromptEvalCount.GetValueOrDefault(),
                    ChatID = request.ChatID
                };

                // Start new chat if requested
                if (request.StartChat)
                {
                    var chatManager = new ChatManager();
                    // The chat is created only after a successful reply, using the resolved engine
                    // ID. If a ChatID was also given, history came from that chat, but this turn
                    // is stored in the new one.
                    var chatResult = chatManager.CreateChat(request.UserID, _modelID);
                    result.ChatID = chatResult.Item2;
                    request.ChatID = chatResult.Item2;
                    chatRowID = chatResult.Item1;
                }

                // Log the query
                if (request.UserID > 0)
                {
                    bool haveTrace = false;
                    var userRecord = UserHelper.GetUserRecord(request.UserID, true);
                    if (userRecord != null)
                    {
                        haveTrace = userRecord.Trace;
                    }
                    var logTask = BalanceHelper.LogQuery(
                        result.Success, 
                        1, 
                        request.Prompt, 
                        result.Response, 
                        result.InputTokens + result.TokensUsed, 
                        result.InputTokens, 
                        result.TokensUsed, 
                        request.UserID, 
                        haveTrace, 
                        true);

                    result.QueryID = logTask.Result;
                }

                // Join the answered turn to its chat, so that the next turn reads it as history
                if (chatRowID > 0)
                {
                    // The system prompt is stored with the turn as the third argument.
                    new ChatManager().AddChatRetroMessage(chatRowID, request.Prompt, result.Response, request.PromptAssistance);
                }

                return result;
            }
            catch (Exception ex)
            {
                LastException = ex.Message;
                return new GPTResponse() 
                { 
                    Success = false, 
                    FinishReason = $"Error: {ex.Message}",
                    Response = $"Error: {ex.Message}"
                };
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the HttpClient needs releasing, and only on an explicit Dispose.
            if (disposing)
            {
                _httpClient?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    // Request/Response models for Ollama API
    public class OllamaGenerateRequest
    {
        public string Model { get; set; }
        public string Prompt { get; set; }
        public string System { get; set; }
        public bool Stream { get; set; }
        public OllamaOptions Options { get; set; }
    }
}
