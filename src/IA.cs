/*
 * Sends a user's requests to text and image engines under an instance-wide user ID. A constructor
 * or Authenticate(Guid) sets that ID, and BalanceHelper uses it to pick the API key for each
 * engine. Text queries go through ChatGPTClient (QueryGeneric, QueryByProfile) or ChatGPT4Client
 * (QueryGenericEx, QueryComplete). Before a real chat ID is passed on, ChatManager confirms the
 * user may use that chat. CreateRetroChat and CreateEmptyChat open stored chats. The two OpenAI
 * image methods fall back to an empty 512x512 ImageInfo on failure, so authenticate before calling
 * anything that bills or checks ownership.
 */
using AssistantDLL7.Models;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using OpenAI.Images;

namespace AssistantDLL7
{
    public class IA
    {
        /// <summary>
        /// Default engine for QueryComplete, CreateRetroChat and CreateEmptyChat. QueryComplete
        /// also substitutes it when an empty engine UID is passed explicitly.
        /// </summary>
        private const string _latestChatModel = "gpt-5-mini";
        /// <summary>
        /// Entity Framework metadata-style connection string passed to IADBContext in
        /// QueryByProfile and Authenticate(Guid); IADBHelper opens its context without it.
        /// </summary>
        private const string _connectionString = "metadata=res://*/IADBModel.csdl|res://*/IADBModel.ssdl|res://*/IADBModel.msl;provider=System.Data.SqlClient;provider connection string=\"Data Source=lpc:.;Integrated Security=True;Connect Timeout=30;initial catalog=IADB\"";
        public string LatestChatModel => _latestChatModel;
        /// <summary>
        /// A value of 0 means no user is resolved. QueryGenericEx refuses 0 or less, while
        /// QueryComplete and both OpenAI image methods refuse only negative values.
        /// </summary>
        private int _userID;
        public bool Authenticated => _userID > 0;
        /// <summary>
        /// Extra placeholder values for QueryByProfile: each key K replaces "[$$K]" after the
        /// template step. Entries persist across calls on the same instance.
        /// </summary>
        public Dictionary<string, string> QueryParams = new Dictionary<string, string>();
        /// <summary>
        /// Leaves _userID at 0, so Authenticated stays false until Authenticate(Guid) succeeds.
        /// </summary>
        public IA() 
        {
        }
        public IA(string token)
        {
            _userID = UserHelper.Authenticate(token);
        }
        public Guid NoChat => Constants.NoChat;
        /// <summary>
        /// Counts tokens with the cl100k_base encoding, the same one ImageTokenEstimator uses for
        /// prompts.
        /// </summary>
        public int GetTokenCount(string prompt)
        {
            return Tokenizer.GetTokenCount(prompt, "cl100k_base");
        }
        public IA(string serviceUID, string userName)
        {
            _userID = UserHelper.AuthenticateByService(serviceUID, userName);
        }
        public async Task<string> QueryCodex(string query, int userID = 0)
        {
            return await QueryGeneric(query, userID, "DavinciCodex");
        }
        /// <summary>
        /// Does not consult _userID; the userID argument goes straight to the client. Settings are
        /// fixed at 100 max tokens, temperature 0, top-p 1, no penalties and no stop sequence. Any
        /// failure yields the same fixed error text instead of the client's message.
        /// </summary>
        public async Task<string> QueryGeneric(string query, int userID = 0, string engineUID = "DaVinci")
        {
            var chat = new ChatGPTClient("", engineUID);
            var response = await chat.GetCompletion(query, userID, 100, 0.0m, 1.0m, 0.0m, 0.0m, "", "");
            if (response.Success)
            {
                return response.Response;
            }
            return "Error. Please try again later.";
        }
        public async Task<string> QueryGenericEx(GPTRequest request, string engineUID = "text-davinci-003")
        {
            if (_userID <= 0)
            {
                return "Error: Authentication failed.";
            }
            // Overwrites any caller-supplied UserID so the key lookup and the client both act for
            // the authenticated user.
            request.UserID = _userID;
            var engineKey = BalanceHelper.GetUserAPIKey(_userID, engineUID);
            var chat = new ChatGPT4Client(engineUID, engineKey);
            if (_userID > 0)
            {
                // Guid.Empty and Constants.NoChat both mean "no stored chat", so ownership is
                // checked only for real chat IDs.
                if (request.ChatID != Guid.Empty && request.ChatID != Constants.NoChat)
                {
                    var helper = new ChatManager();
                    if (!helper.UserCanChat(request.ChatID, _userID))
                    {
                        return "Error: chat does not exist";
                    }
                }
            }
            chat.ChatID = request.ChatID;
            var response = chat.GetCompletion(request).Result;
            if (response.Success)
            {
                return response.Response;
            }
            // On failure the client's message is returned with its finish reason on a new line,
            // e.g. "Error ..." followed by "length".
            var result = response.Response;

            if (!string.IsNullOrEmpty(response.FinishReason))
            {
                result += Environment.NewLine + response.FinishReason;
            }
            return result;

        }
        //Resolves the engine for the command key and returns the completion text, or null when no engine is found.
        public string QueryGenericChatCMD(GPTRequest request, string cmdKey)
        {
            var engineUID = BalanceHelper.GetRequestEngineUID(_userID, cmdKey);
            if(string.IsNullOrEmpty(engineUID))
            {
                return null;
            }
            // Runs through QueryGenericEx, so its authentication and chat checks still apply;
            // those failures return error text, not null.
            return QueryGenericEx(request, engineUID).Result;
        }
        public async Task<GPTResponse> QueryComplete(GPTRequest request, string engineUID = _latestChatModel)
        {
            // Checks run in order: user, API key, chat ownership, model name, then output-token
            // limit. Each early exit returns a GPTResponse with Success false rather than
            // throwing.
            if (_userID < 0)
            {
                return GetErrorResponse("Error: Authentication failed.");
            }
            
            request.UserID = _userID;
            //By default, use the latest chat model
            if (string.IsNullOrEmpty(engineUID))
            {
                engineUID = _latestChatModel;
            }

            //Fetch the engine key based on the userID and engine
            var engineKey = BalanceHelper.GetUserAPIKey(_userID, engineUID);
            // With no key for this user and engine, no client is built.
            if (string.IsNullOrEmpty(engineKey))
            {
                return GetErrorResponse($"Error: API key not found for user {_userID} and engine {engineUID}");
            }
            if (_userID > 0)
            {
                // When SmartChatObject is set, the caller supplies the history itself, so the
                // stored-chat ownership check is skipped.
                if (request.ChatID != Guid.Empty && request.ChatID != Constants.NoChat && request.SmartChatObject == null)
                {
                    var helper = new ChatManager();
                    if (!helper.UserCanChat(request.ChatID, _userID))
                    {
                        return GetErrorResponse("Error: chat does not exist");
                    }
                }
            }

            //Check if the request has a model name set
            if(string.IsNullOrEmpty(request.ModelName))
            {
                // A caller-set ModelName is kept, so the model sent can differ from the engineUID
                // used for the key lookup.
                request.ModelName = engineUID;
            }

            var chat = new ChatGPT4Client(engineUID, engineKey);
            chat.ChatID = request.ChatID;
            // A value below 1 is treated as unset, and the client is given the request by
            // reference to fill in a limit.
            if (request.MaxTokensOutput < 1)
            {
                chat.AdjustRequestMaxTokens(ref request);
            }
            return await chat.GetCompletion(request);
        }

        public async Task<GPTResponse> QueryComplete(string request, string engineUID = _latestChatModel)
        {
            try
            {
                // A JSON body of "null" deserializes to null and is reported as malformed. The
                // "*Error: " prefix marks failures from this string overload, including exceptions
                // thrown by the typed overload.
                var oRequest = JsonConvert.DeserializeObject<GPTRequest>(request);
                if (oRequest == null)
                {
                    return GetErrorResponse("*Error: malformed request");
                }
                return await QueryComplete(oRequest, engineUID);
            }
            catch (Exception ex)
            {
                return GetErrorResponse("*Error: " + ex.Message);
            }
        }
        /// <summary>
        /// CreateChat returns a pair: Item1 is used as the row key for adding messages, and Item2
        /// is the chat GUID handed back. GetModelID yields 0 for an unknown engine. Each request's
        /// Prompt and Response is stored as an already-answered turn. Returns Guid.Empty when no
        /// chat is created.
        /// </summary>
        public Guid CreateRetroChat(GPTRequest[] requests, string engineUID = _latestChatModel)
        {
            var chatManager = new ChatManager();
            var chatInstance = chatManager.CreateChat(_userID, new IADBHelper().GetModelID(engineUID));
            if (chatInstance == null) return Guid.Empty;
            foreach (var request in requests)
            {
                chatManager.AddChatRetroMessage(chatInstance.Item1, request.Prompt, request.Response, null);
            }
            return chatInstance.Item2;
        }
        /// <summary>
        /// Same chat creation as CreateRetroChat with no stored turns; returns Guid.Empty when
        /// CreateChat gives null.
        /// </summary>
        public Guid CreateEmptyChat(string engineUID = _latestChatModel)
        {
            var chatManager = new ChatManager();
            var chatInstance = chatManager.CreateChat(_userID, new IADBHelper().GetModelID(engineUID));
            if (chatInstance == null) return Guid.Empty;
            return chatInstance.Item2;
        }
        private GPTResponse GetErrorResponse(string errorMessage)
        {
            // Shared failure shape so callers of QueryComplete can test Success instead of parsing
            // text.
            return new GPTResponse() { Response = errorMessage, Success = false };
        }

        //Queries using a profile stored in the database (engine, sampling settings, stop sequence and prompt template)
        //Params enable complex queries with multiple placeholders (string-builder)
        public async Task<string> QueryByProfile(string query, int profileID, int userID = 0)
        {
            using (IADBContext db = new IADBContext(_connectionString))
            {
                var profile = db.oaiProfiles.Where(q => q.profileID == profileID).FirstOrDefault();
                if (profile == null)
                {
                    // An unknown profile gives an empty string, which callers can tell apart from
                    // the fixed error text below.
                    return "";
                }
                var chat = new ChatGPTClient("", profile.engine.ID);
                // Unset profile fields fall back to 64 max tokens and 0 for temperature, top-p and
                // both penalties; top-p here defaults to 0, not the 1.0 QueryGeneric sends.
                var maxTokens = profile.MaxTokens ?? 64;
                var temperature = profile.Temperature ?? 0.0m;
                var topP = profile.TopP ?? 0.0m;
                var fPen = profile.FreqPenalty ?? 0.0m;
                var pPen = profile.PresencePenalty ?? 0.0m;
                var sStop = profile.StopSequence;
                if (string.IsNullOrEmpty(sStop))
                {
                    sStop = "";
                }
                var sPrompt = "";
                if (!string.IsNullOrEmpty(profile.Template))
                {
                    // Example: template "Fix: [$code][$stop]", query "x=1" and stop "###" give
                    // "Fix: x=1###". Without a template the raw query is used, but QueryParams
                    // placeholders are still replaced below.
                    sPrompt = profile.Template.Replace("[$code]", query);
                    sPrompt = sPrompt.Replace("[$stop]", profile.StopSequence);
                }
                else
                {
                    sPrompt = query;
                }
                // Example: QueryParams {"lang": "C#"} turns "Write [$$lang] code" into "Write C#
                // code".
                if (QueryParams.Keys.Count > 0)
                {
                    foreach (var key in QueryParams.Keys)
                    {
                        if (QueryParams.TryGetValue(key, out var value))
                        {
                            sPrompt = sPrompt.Replace("[$$" + key + "]", value);
                        }
                    }
                }
                // Every profile value needed later is copied into locals before the context is
                // disposed, so the completion call runs without holding the database connection.
                string prefix = profile.Prefix ?? string.Empty;
                db.Dispose();

                var response = await chat.GetCompletion(sPrompt, userID, maxTokens, temperature, topP, fPen, pPen, sStop, "");
                if (response.Success)
                {
                    // Literal backslash-n pairs in the reply become real line breaks, and the
                    // profile's prefix is prepended.
                    return prefix + response.Response.Replace("\\n", Environment.NewLine);
                }
                return "Error. Please try again later.";
            }
        }
        public bool Authenticate(Guid sessionUID)
        {
            // The "B" format wraps the GUID in braces, so the key reads "ssn_{...}". A cache hit
            // sets the user without touching the database.
            var cacheKey = "ssn_" + sessionUID.ToString("B");
            if (!WebCache.IsCacheNull(cacheKey))
            {
                _userID = WebCache.GetCacheInt(cacheKey);
                return true;
            }
            using (IADBContext db = new IADBContext(_connectionString))
            {
                // Finds the user owning a ClientSessions row with this session ID; FirstOrDefault
                // gives 0 when none matches.
                var authenticatedUserID = db.Users.Where(q => q.ClientSessions.Any(x => x.sessionID == sessionUID)).Select(q => q.userID).FirstOrDefault();
                if (authenticatedUserID != 0)
                {
                    _userID = authenticatedUserID;
                    // Caches the resolved user under the session key so later calls take the cache
                    // path above.
                    WebCache.AddSlidingCache(_userID, 1, cacheKey, Microsoft.Extensions.Caching.Memory.CacheItemPriority.Normal);
                    return true;
                }
                // On a miss, _userID keeps whatever value it had before.
                return false;
            }

        }
        /// <summary>
        /// Uses the "gpt-image-1.5" key and client and waits synchronously on the result. A
        /// negative user, a missing key or a null result all return the same empty 512x512
        /// placeholder.
        /// </summary>
        public ImageInfo GenerateImageGPT1(string prompt, ImageSize imageSize)
        {
            if (_userID < 0)
            {
                return new ImageInfo((GeneratedImage)null, "", 512, 512);
            }

            var engineKey = BalanceHelper.GetUserAPIKey(_userID, "gpt-image-1.5");
            if (string.IsNullOrEmpty(engineKey))
            {
                return new ImageInfo((GeneratedImage)null, "", 512, 512);
            }
            var chat = new ChatGPT4Client("gpt-image-1.5", engineKey);
            var imageInfo = chat.GenerateImageGPT1(prompt, imageSize).Result;
            if (imageInfo == null) return new ImageInfo((GeneratedImage)null, "", 512, 512);
            return imageInfo;
        }
        
        public ImageInfo GenerateImageDallE(string prompt, ImageSize imageSize, string imageQuality = "standard", string imageStyle = "vivid")
        {
            if (_userID < 0)
            {
                return new ImageInfo((GeneratedImage)null, "", 512, 512);
            }
            
            var engineKey = BalanceHelper.GetUserAPIKey(_userID, "dall-e-3");
            if (string.IsNullOrEmpty(engineKey))
            {
                return new ImageInfo((GeneratedImage)null, "", 512, 512);
            }
            var chat = new ChatGPT4Client("dall-e-3", engineKey);
            // Besides the client's engine, the image model is set to "dall-e-3" before generating;
            // quality and style are passed through unchanged.
            chat.ChangeImageModel("dall-e-3");
            var imageInfo = chat.GenerateImageDallE(prompt, imageSize, imageQuality, imageStyle).Result;
            if (imageInfo == null) return new ImageInfo((GeneratedImage)null, "", 512, 512);
            return imageInfo;
        }
        /// <summary>
        /// Does not check _userID and uses the caller's API key. It returns an ImageInfo built from
        /// the response, which may be null, at 1024x1024, and logs the outcome to the console.
        /// </summary>
        public async Task<ImageInfo> GenerateImageQwen(string prompt, string apiKey)
        {
            var response = await QwenImageGenerator.GenerateImageAsync(prompt, apiKey);
            if (response != null)
            {
                Console.WriteLine("Generated Image URL: " + response);
            }
            else
            {
                Console.WriteLine("Failed to generate image.");
            }
            return new ImageInfo(response, prompt, 1024, 1024);
        }
    }
}
