/*
 * Wraps OpenAI chat and image clients behind one class that checks user budgets, applies per-model
 * limits, keeps chat history in the IADB database and logs every answered query. The constructor
 * resolves the key and model, builds the clients and looks up the model's engine row. Later calls
 * need that row: a zero engine number makes GetCompletion refuse every request. GetCompletion
 * either sends one prompt itself or hands chat requests to GetCompletionChatAsync, which rebuilds
 * earlier turns, calls the API, may create a chat row and stores the new turn. The two image
 * methods map enum and string choices onto the library's option types and turn failures into an
 * ImageInfo carrying the error message.
 */
using System;
using System.Threading.Tasks;
using OpenAI.Chat;
using System.Collections.Generic;
using AssistantDLL7.Models;
using System.Linq;
using OpenAI;
using OpenAI.Files;
using OpenAI.Images;

namespace AssistantDLL7
{
    /// <summary>
    /// Исполнитель OpenAI GPT-4.
    /// </summary>
    public class ChatGPT4Client
    {
        private string _apiKey;
        private string _defaultModel;
        private OpenAIClient _openAIClient;
        private ChatClient _chatClient;
        private OpenAIFileClient _fileClient;
        private ImageClient _imageClient;
        /// <summary>
        /// Engine number of _defaultModel from the Engines table; it stays 0 when no row matches,
        /// which HaveProblems reports and GetCompletion refuses.
        /// </summary>
        private int _modelID;
        private const string _defaultModelID = "gpt-5-nano";
        private const string _defaultImageModelID = "gpt-image-1";
        /// <summary>
        /// Entity connection string used by every IADBContext opened in this class, in the
        /// constructor, AdjustRequestMaxTokens and the chat path.
        /// </summary>
        private const string _connectionString = "metadata=res://*/IADBModel.csdl|res://*/IADBModel.ssdl|res://*/IADBModel.msl;provider=System.Data.SqlClient;provider connection string=\"Data Source=lpc:.;Integrated Security=True;Connect Timeout=30;initial catalog=IADB\"";

        /// <summary>
        /// Offline mode
        /// </summary>
        public bool OfflineMode { get; set; }

        /// <summary>
        /// Chat ID
        /// </summary>
        public Guid ChatID { get; set; }

        /// <summary>
        /// Have problems
        /// </summary>
        public bool HaveProblems { get { return _modelID == 0; } }

        /// <summary>
        /// Конструктор клиента GPT-4
        /// </summary>
        public ChatGPT4Client(string modelName = _defaultModelID, string apiKey = "")
        {
            // Установка API ключа OpenAI

            if (!String.IsNullOrEmpty(apiKey))
                _apiKey = apiKey;
            else
                _apiKey = RegHelper.GetSettingStringEx("defaultoaikey", "");

            // Установка модели по умолчанию

            _defaultModel = modelName;
            // An empty modelName argument, not only a missing one, falls back to the stored
            // default model setting.
            if (String.IsNullOrEmpty(_defaultModel))
                _defaultModel = RegHelper.GetSettingStringEx("defaultoaimodel", "");

            // The chat client is bound to _defaultModel, so the single-message path in
            // GetCompletion always uses that model whatever request.ModelName says; the chat path
            // builds its own client per call.
            _openAIClient = new OpenAIClient(_apiKey);
            _chatClient = _openAIClient.GetChatClient(_defaultModel);
            _fileClient = _openAIClient.GetOpenAIFileClient();
            _imageClient = _openAIClient.GetImageClient(_defaultImageModelID);
            
            // The lookup matches the model name against Engines.ID and keeps engineID;
            // FirstOrDefault yields 0 when no row matches.
            using (var db = new Models.IADBContext(_connectionString))
                _modelID = db.Engines.Where(q => q.ID == _defaultModel).Select(q => q.engineID).FirstOrDefault();
        }

        /// <summary>
        /// Сменить модель графических операций
        /// </summary>
        /// <param name="modelName"></param>
        public void ChangeImageModel(string modelName = "dall-e-3")
        {
            // Replaces only the image client; GenerateImageGPT1 and GenerateImageDallE both use
            // whichever model was set last.
            _imageClient = _openAIClient.GetImageClient(modelName);
        }

        /// <summary>
        /// Function that returns GPT-4 response with chat for single request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<GPTResponse> GetCompletion(GPTRequest request)
        {
            GPTResponse result;
            // The request is changed in place, so the caller sees the filled-in model name
            // afterwards.
            if (String.IsNullOrEmpty(request.ModelName))
                request.ModelName = _defaultModel;
            if (request.UserID > 0)
            {
                // Budget is checked only for a signed-in user with a non-zero MaxTokens; anonymous
                // requests and MaxTokens of 0 skip it.
                if (request.MaxTokens != 0)
                {
                    if (request.MaxTokens < 0)
                    {
                        // For a negative MaxTokens the prompt's word count is passed as well; for
                        // a positive one that argument is 0.
                        if (!BalanceHelper.CheckBalance(request.UserID, request.MaxTokens, BalanceHelper.CountWords(request.Prompt)))
                        {
                            return new GPTResponse() { Success = false, FinishReason = "Insufficient budget", Response = "Error: too many requests. Try again later." };
                        }
                    }
                    else
                    {
                        if (!BalanceHelper.CheckBalance(request.UserID, request.MaxTokens, 0))
                        {
                            return new GPTResponse() { Success = false, FinishReason = "Insufficient budget", Response = "Error: too many requests. Try again later." };
                        }
                    }
                }
            }
            // Chats are tied to a user, so starting one needs UserID above 0; this check follows
            // the budget check.
            if (request.StartChat && request.UserID <= 0)
            {
                return new GPTResponse() { Success = false, Response = "Error: only users can create chats." };
            }

            // Checked after the budget and chat-owner checks, so those errors take precedence over
            // a missing engine row.
            if (_modelID == 0)
            {
                return new GPTResponse() { Success = false, Response = "Error: invalid model, IA set up not completed on server." };
            }


            // Requests with an existing ChatID or a StartChat flag go to the chat path only when
            // the default model name contains "gpt"; otherwise they fall through to a single
            // stateless message.
            if ((request.ChatID != Guid.Empty || request.StartChat) && _defaultModel.Contains("gpt"))
                return await GetCompletionChatAsync(request);

            // Формируем запрос

            List<ChatMessage> messages = new List<ChatMessage>();
            messages.Add(new UserChatMessage(request.Prompt));

            // Raises the temperature to the model's floor, e.g. a request at 0.2 for a "gpt-5"
            // model is sent at 1.0; the request itself is updated too.
            decimal minTemp = (decimal)GetMinTemperature(_defaultModel);
            if (request.Temperature < minTemp)
            {
                request.Temperature = minTemp;
            }

            // MaxTokensOutput wins when positive, otherwise MaxTokens is sent as is. A signed-in
            // user is passed to the API as "tb" plus the numeric id, e.g. user 42 becomes "tb42".
            ChatCompletionOptions options = new ChatCompletionOptions()
            {
                MaxOutputTokenCount = (request.MaxTokensOutput > 0 ? request.MaxTokensOutput : request.MaxTokens),
                EndUserId = (request.UserID > 0 ? "tb" + (request.UserID).ToString() : null),
                Temperature = (float)request.Temperature,
                TopP = (float)request.TopP,
                FrequencyPenalty = (float)request.FreqPenalty,
                PresencePenalty = (float)request.PresencePenalty,
            };

            // Null or empty stop entries are dropped, so an array of only empty strings adds no
            // stop sequences.
            if (request.StopMark != null && request.StopMark.Length != 0)
            {
                foreach (string stop in request.StopMark)
                {
                    if (!String.IsNullOrEmpty(stop))
                        options.StopSequences.Add(stop);
                }
            }

            result = new GPTResponse();
            // Offline mode returns the canned response after validation but before any API call,
            // so nothing is logged and no tokens are counted.
            if (OfflineMode)
            {
                return GetDemoGPTResponse(_defaultModel);
            }

            // Запрашиваем

            try
            {
                var response = await _chatClient.CompleteChatAsync(messages, options);
                result.Success = true;
                // Only the first content part is read; when the reply has no parts Response stays
                // null.
                var text = response.Value.Content.FirstOrDefault();
                if (text != null)
                    result.Response = text.Text;
                result.FinishReason = response.Value.FinishReason.ToString();
                // Token counts are filled from the API usage, with tokenizer fallbacks, before
                // logging uses them.
                result = AdjustUsedTokens(result, response.Value.Usage, true, result.Response, request.Prompt);
            }
            catch (Exception ex1)
            {
                // A failed call keeps Success false with the exception text in FinishReason; it
                // still reaches logging below.
                result.Success = false;
                result.FinishReason = "Error: " + ex1.Message;
            }

            bool trace = false;
            if (request.UserID > 0)
            {
                // The user's Trace flag decides what LogQuery is told about tracing; a missing
                // user record leaves it false.
                UserRecord ur = UserHelper.GetUserRecord(request.UserID, true);
                if (ur != null)
                    trace = ur.Trace;
            }

            // Логгируем запрос
            if (request.UserID > 0)
            {
                // Only signed-in users are logged on this path; the total passed is input plus
                // output tokens, e.g. 120 + 380 = 500.
                var res = BalanceHelper.LogQuery(result.Success, 1, request.Prompt, result.Response, result.InputTokens + result.TokensUsed, result.InputTokens, result.TokensUsed, request.UserID, trace, true);
                result.QueryID = res.Result;
            }

            return result;
        }

        /// <summary>
        /// Prefers the counts reported by the API and otherwise counts with the cl100k_base
        /// tokenizer. Either count that ends up 0 is recounted from the text, so a usage object
        /// with 0 output tokens still gets the response's token count.
        /// </summary>
        private GPTResponse AdjustUsedTokens(GPTResponse result, ChatTokenUsage usage, bool success, string completionText, string prompt)
        {
            // Использованные токены

            if (usage != null)
            {
                result.TokensUsed = usage.OutputTokenCount;
                result.InputTokens = usage.InputTokenCount;                
            }
            else if (success)
            {
                // The success argument gates only this branch; callers pass true.
                result.TokensUsed = Tokenizer.GetTokenCount(completionText, "cl100k_base");
                result.InputTokens = Tokenizer.GetTokenCount(prompt, "cl100k_base");
            }
            // Response here is the same text as completionText in the callers, so a zero count
            // from usage is replaced by a local count.
            if (result.TokensUsed == 0)
            {
                result.TokensUsed = Tokenizer.GetTokenCount(result.Response, "cl100k_base");
            }
            if (result.InputTokens == 0)
            {
                result.InputTokens = Tokenizer.GetTokenCount(prompt, "cl100k_base");
            }
            return result;
        }

        /// <summary>
        /// Returns false when the prompt cannot fit, otherwise true, possibly after lowering or
        /// setting request.MaxTokens.
        /// </summary>
        internal bool AdjustRequestMaxTokens(ref GPTRequest request)
        {
            // Any model name starting with "gpt-4" except exactly "gpt-4" is capped at 4096 output
            // tokens and accepted without checking prompt length.
            if (request.ModelName.StartsWith("gpt-4") && request.ModelName != "gpt-4")
            {
                if (request.MaxTokens > 4096)
                {
                    request.MaxTokens = 4096;
                }
                return true;
            }

            using (var db = new Models.IADBContext(_connectionString))
            {
                // The limit comes from the engine of the constructor's model (_modelID), not from
                // request.ModelName; a missing row means the request is rejected.
                Models.Engine engine = db.Engines.Where(q => q.engineID == _modelID).FirstOrDefault();
                if (engine == null)
                {
                    return false;
                }

                // Integer arithmetic keeps about 99% of the engine limit, e.g. 8192 / 100 = 81,
                // times 99 = 8019; with no stored limit 4000 is used.
                int engineMaxReqTokens = engine.MaxTokensReq != null ? (int)engine.MaxTokensReq / 100 * 99 : 4000;
                int requestInTokens = Tokenizer.GetTokenCount(request.Prompt, "cl100k_base");
                // The assistance text is counted with the prompt because the chat path sends both.
                if (!string.IsNullOrEmpty(request.PromptAssistance))
                    requestInTokens += Tokenizer.GetTokenCount(request.PromptAssistance, "cl100k_base");

                if (requestInTokens > engineMaxReqTokens)
                {
                    return false;
                }
                else
                {
                    // Room left for output, e.g. 8019 − 1000 prompt tokens = 7019.
                    int max_tokens = engineMaxReqTokens - requestInTokens;
                    if (max_tokens > engineMaxReqTokens)
                        max_tokens = engineMaxReqTokens;

                    // A requested value within the room is kept (500 stays 500); 0, negative or
                    // too large values such as 9000 become the room, 7019.
                    if (request.MaxTokens > 0 && request.MaxTokens <= max_tokens)
                    {
                        return true;
                    }
                    else
                    {
                        request.MaxTokens = max_tokens;
                        return true;
                    }
                }
            }
        }

        /// <summary>
        /// Отправляет запрос в чат GPT-4.
        /// </summary>
        /// <param name="request">Параметры запроса.</param>
        /// <returns>Возвращает task для получения результата запроса.</returns>
        private async Task<GPTResponse> GetCompletionChatAsync(GPTRequest request)
        {
            // Builds the message list from stored history or from a supplied SmartChatObject,
            // appends the new prompt, calls the API, creates a chat row when asked, logs the query
            // and stores the answered turn.
            List<ChatMessage> messages;
            GPTResponse result;

            messages = new List<ChatMessage>();
            int chatRowID = 0;

            // Temperature

            float? temp = (float)request.Temperature;
            float? tp = (float)request.TopP;
            float? fp = (float)request.FreqPenalty;
            float? pp = (float)request.PresencePenalty;

            // Raises MaxTokens to the model's floor, e.g. 20 becomes 100 for a "gpt-5" model; the
            // request itself is changed.
            int minTokens = GetMinTokenCount(request.ModelName);
            if (request.MaxTokens < minTokens)
            {
                request.MaxTokens = minTokens;
            }

            // Обрабатываем предыдущий чат

            if (request.ChatID != Guid.Empty && request.ChatID != Constants.NoChat)
            {
                // Without a SmartChatObject, history is read from the database; a supplied object
                // replaces the database entirely.
                if (request.SmartChatObject == null)
                {
                    using (var db = new Models.IADBContext(_connectionString))
                    {
                        // Ищем последний чат

                        var chat = db.Chats.Where(q => q.UID == request.ChatID && q.Deleted == false).FirstOrDefault();
                        if (chat == null)
                        {
                            return new GPTResponse() { Success = false, Response = "Error: Chat does not exist. Start new chat and try again.", FinishReason = "" };
                        }

                        // Kept so the new turn can be appended to this chat after a successful
                        // answer.
                        chatRowID = chat.chatID;

                        // Настройки из последнего запроса

                        Models.Query query = chat.Queries.LastOrDefault();
                        if (query != null)
                        {
                            temp = (float?)query.Temperature ?? temp;
                            tp = (float?)query.TopP ?? tp;
                            fp = (float?)query.FreqPenalty ?? fp;
                            pp = (float?)query.PresencePenalty ?? pp;
                        }

                        // Включаем в контекст переписку

                        var itemsToConvert = chat.Queries.Where(q => q.QuerySuccess).ToList();
                        foreach (Models.Query item in itemsToConvert)
                        {
                            messages.Add(new UserChatMessage(item.Text));
                            messages.Add(new AssistantChatMessage(item.Answer));
                        }
                    }
                }
                else
                {
                    // The object's settings overwrite the request's unconditionally.
                    temp = (float)request.SmartChatObject.Temperature;
                    tp = (float)request.SmartChatObject.TopP;
                    fp = (float)request.SmartChatObject.FrequencyPenalty;
                    pp = (float)request.SmartChatObject.PresencePenalty;

                    foreach (var item in request.SmartChatObject.Messages)
                    {
                        // Адаптируем полученные сообщения из чата

                        if (!item.Shifted)
                        {
                            string messageText;
                            if (!item.IsOptimized)
                                messageText = item.Message;
                            else
                                messageText = item.OptimizedMessage;

                            // Any sender other than "user" or "assistant" is sent as a system
                            // message.
                            if (item.Sender == "user")
                                messages.Add(new UserChatMessage(messageText));
                            else if (item.Sender == "assistant")
                                messages.Add(new AssistantChatMessage(messageText));
                            else
                                messages.Add(new SystemChatMessage(messageText));
                        }
                    }
                }
            }

            float minTemp = GetMinTemperature(request.ModelName);
            // Applied after history overrides, so a stored temperature below the model's floor is
            // raised as well.
            if (temp < minTemp)
            {
                temp = minTemp;
            }

            // Формируем запрос

            messages.Add(new UserChatMessage(request.Prompt));
            // The assistance text is added as a system message after the user prompt, not before
            // it.
            if (!string.IsNullOrEmpty(request.PromptAssistance))
                messages.Add(new SystemChatMessage(request.PromptAssistance));

            ChatCompletionOptions options = new ChatCompletionOptions()
            {
                MaxOutputTokenCount = request.MaxTokens,
                Temperature = temp,
                TopP = tp,
                FrequencyPenalty = fp,
                PresencePenalty = pp,
            };

            if (request.StopMark != null && request.StopMark.Length != 0)
            {
                foreach (string stop in request.StopMark)
                {
                    if (!String.IsNullOrEmpty(stop))
                        options.StopSequences.Add(stop);
                }
            }

            string usingModel;
            if (String.IsNullOrEmpty(request.ModelName))
                usingModel = _defaultModel;
            else
                usingModel = request.ModelName;

            // A separate client is created for each call so the request's own model is used.
            ChatClient chatClient = _openAIClient.GetChatClient(usingModel);

            // NoChat marks a request that must not create or join a chat: StartChat is cleared and
            // the public ChatID is set to that marker.
            if (request.ChatID == Constants.NoChat)
            {
                ChatID = request.ChatID;
                request.StartChat = false;
            }
            if (request.StartChat)
            {
                // The public ChatID is cleared here; only result.ChatID carries the new chat's id
                // after creation.
                ChatID = Guid.Empty;
            }

            result = new GPTResponse();
            // Offline mode returns before the API call, chat creation and logging.
            if (OfflineMode)
            {
                return GetDemoGPTResponse(usingModel);
            }

            // Запрашиваем

            try
            {
                // Same response handling as the single-message path: first content part only, then
                // token counts.
                var response = await chatClient.CompleteChatAsync(messages, options);
                result.Success = true;
                var text = response.Value.Content.FirstOrDefault();
                if (text != null)
                    result.Response = text.Text;
                result.FinishReason = response.Value.FinishReason.ToString();
                result = AdjustUsedTokens(result, response.Value.Usage, true, result.Response, request.Prompt);
            }
            catch (Exception ex1)
            {
                result.Success = false;
                result.FinishReason = "Error: " + ex1.Message;
            }

            // Создаём чат

            try
            {
                // The chat row is created only after the API call, even when the call failed; the
                // tuple gives the row number and the chat's Guid.
                if (request.StartChat)
                {
                    ChatManager chatManager = new ChatManager();
                    var chatResult = chatManager.CreateChat(request.UserID, _modelID);
                    result.ChatID = chatResult.Item2;
                    request.ChatID = chatResult.Item2;
                    chatRowID = chatResult.Item1;
                }
            }
            catch (Exception ex2)
            {
                // A failure here marks the whole result unsuccessful even if the answer arrived,
                // so the turn is not stored below.
                result.Success = false;
                result.FinishReason = "Error: chat not created. " + ex2.Message;
            }

            bool trace = false;
            if (request.UserID > 0)
            {
                UserRecord ur = UserHelper.GetUserRecord(request.UserID, true);
                if(ur != null)
                    trace = ur.Trace;
            }

            // Логгируем запрос
            var res = BalanceHelper.LogQuery(result.Success, 1, request.Prompt, result.Response, result.InputTokens + result.TokensUsed, result.InputTokens, result.TokensUsed, request.UserID, trace, true);
            // Unlike GetCompletion, this path logs every request, including those with UserID 0.
            result.QueryID = res.Result;

            // Join the answered turn to its chat, so that the next turn reads it as history
            if (result.Success && chatRowID > 0)
                new ChatManager().AddChatRetroMessage(chatRowID, request.Prompt, result.Response, request.PromptAssistance);

            return result;
        }

        /// <summary>
        /// Output-token floor per model family: 100 for names starting with "gpt-5", otherwise 0.
        /// </summary>
        private int GetMinTokenCount(string modelName)
        {
            if (modelName.StartsWith("gpt-5"))
            {
                return 100;
            }
            else
            {
                return 0;
            }
        }

        private GPTResponse GetDemoGPTResponse(string modelName)
        {
            // Canned reply used in offline mode; token counts stay at their defaults.
            return new GPTResponse() { Success = true, Response = "This is a demo response from "+modelName, FinishReason = "Success" };
        }

        /// <summary>
        /// Maps strength levels to model names; Low gives the built-in default constant, and any
        /// other value gives the model this client was built with.
        /// </summary>
        public string GetModelByStrength(GPTModelStrength strength)
        {
            if (strength == GPTModelStrength.High)
            {
                return "gpt-5";
            }
            else if (strength == GPTModelStrength.Medium)
            {
                return "gpt-5-mini";
            }
            else if (strength == GPTModelStrength.Low)
            {
                return _defaultModelID;
            }

            return _defaultModel;
        }

        /// <summary>
        /// Temperature floor per model family: 1.0 for names starting with "gpt-5", otherwise 0,
        /// used by both completion paths.
        /// </summary>
        public float GetMinTemperature(string modelName)
        {
            if (modelName.StartsWith("gpt-5"))
            {
                return 1f;
            }
            else
            {
                return 0f;
            }
        }

        /// <summary>
        /// Generate image with the current image model
        /// </summary>
        /// <param name="prompt"></param>
        /// <returns></returns>
        public async Task<ImageInfo> GenerateImageGPT1(string prompt, ImageSize imageSize = ImageSize.SizeAuto)
        {
            // Width and height stay 0 for the automatic size, so the caller cannot learn the real
            // dimensions from ImageInfo in that case.
            GeneratedImageSize size;
            int width = 0;
            int height = 0;
            switch (imageSize)
            {
                case ImageSize.Size1024x1024:
                    size = GeneratedImageSize.W1024xH1024;
                    width = 1024;
                    height = 1024;
                    break;
                case ImageSize.Size1024x1536:
                    size = GeneratedImageSize.W1024xH1536;
                    width = 1024;
                    height = 1536;
                    break;
                case ImageSize.Size1536x1024:
                    size = GeneratedImageSize.W1536xH1024;
                    width = 1536;
                    height = 1024;
                    break;
                case ImageSize.SizeAuto:
                default:
                    size = GeneratedImageSize.Auto;
                    break;
            }
            try
            {
                var options = new ImageGenerationOptions()
                {
                    Size = size,
                };
                // Any exception from the call is turned into an ImageInfo with a null image,
                // 512×512 size and the exception message, instead of being thrown.
                var imageResult = await _imageClient.GenerateImageAsync(prompt, options);

                GeneratedImage image = imageResult;

                // A null image yields a null return rather than an error ImageInfo.
                if (image != null)
                    return new ImageInfo(image, image.RevisedPrompt, width, height);
            }
            catch (Exception ex)
            {
                var info = new ImageInfo((GeneratedImage)null, "", 512, 512);
                info.ErrorMessage = ex.Message;
                return info;
            }

            return null;
        }

        /// <summary>
        /// Generate image
        /// </summary>
        /// <param name="prompt"></param>
        /// <param name="imageSize"></param>
        /// <returns></returns>
        public async Task<ImageInfo> GenerateImageDallE(string prompt, ImageSize imageSize, string quality = "standard", string style = "vivid")
        {

            // Only "hd" selects high quality; any other string, including unknown ones, gives
            // standard.
            GeneratedImageQuality imageQuality;
            switch (quality)
            {
                case "standard":
                    imageQuality = GeneratedImageQuality.Standard;
                    break;
                case "hd":
                    imageQuality = GeneratedImageQuality.High;
                    break;
                default:
                    imageQuality = GeneratedImageQuality.Standard;
                    break;
            }

            GeneratedImageSize size;
            int width = 0;
            int height = 0;
            switch (imageSize)
            {
                // 512×512 is mapped only in this method; GenerateImageGPT1 sends that size as
                // automatic.
                case ImageSize.Size512x512:
                    size = GeneratedImageSize.W512xH512;
                    width = 512;
                    height = 512;
                    break;
                case ImageSize.Size1024x1024:
                    size = GeneratedImageSize.W1024xH1024;
                    width = 1024;
                    height = 1024;
                    break;
                case ImageSize.Size1024x1536:
                    size = GeneratedImageSize.W1024xH1536;
                    width = 1024;
                    height = 1536;
                    break;
                case ImageSize.Size1536x1024:
                    size = GeneratedImageSize.W1536xH1024;
                    width = 1536;
                    height = 1024;
                    break;
                case ImageSize.SizeAuto:
                default:
                    size = GeneratedImageSize.Auto;
                    break;
            }

            GeneratedImageStyle imageStyle;
            // Any style other than "natural" gives vivid.
            switch (style)
            {
                case "vivid":
                    imageStyle = GeneratedImageStyle.Vivid;
                    break;
                case "natural":
                    imageStyle = GeneratedImageStyle.Natural;
                    break;
                default:
                    imageStyle = GeneratedImageStyle.Vivid;
                    break;
            }

            try
            {
                var options = new ImageGenerationOptions()
                {
                    Size = size,
                    Quality = imageQuality,
                    Style = imageStyle
                };
                var imageResult = await _imageClient.GenerateImageAsync(prompt, options);

                GeneratedImage image = imageResult;
                // An image without a URI, for example one returned only as bytes, leads to a null
                // return.
                if (image != null && image.ImageUri != null)
                    return new ImageInfo(image, image.RevisedPrompt, width, height);
            }
            catch (Exception ex)
            {
                // Обработка ошибок
                var info = new ImageInfo((GeneratedImage)null, "", 512, 512);
                info.ErrorMessage = ex.Message; // Сохранение сообщения об ошибке
                return info;
            }

            return null;
        }
    }
}
