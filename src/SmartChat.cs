/*
 * Keeps per-user chat sessions in memory and on disk as JSON, while limiting the context that is
 * sent to a model. SmartChatManager creates, loads and deletes SmartChat instances in one
 * directory; each SmartChat owns an ordered list of SmartChatMessage items whose token counts come
 * from Tokenizer. AddMessage is the main path: it may compress the new message with a model call,
 * then drops or marks old messages so the count and token limits hold, appends the message,
 * refreshes expiry and saves. Files are named from the chat Guid, and both SmartChat and
 * SmartChatManager build that name the same way.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AssistantDLL7
{
    public class SmartChat
    {
        /// <summary>
        /// Used by SmartChatMessage.OptimizeForGPT both to create the compression client and as the
        /// request model name.
        /// </summary>
        internal const string ModelName = "gpt-3.5-turbo-0125";
        /// <summary>
        /// Comes only from the newest message, so an error on an earlier message is hidden once
        /// another message is added.
        /// </summary>
        public string LastErrorMessage => Messages.LastOrDefault()?.LastErrorMessage;
        /// <summary>
        /// Sums Tokens over all stored messages, shifted ones included; TotalTokensOptimized adds 0
        /// for messages never passed through OptimizeForGPT.
        /// </summary>
        public int TotalTokens => Messages.Sum(m => m.Tokens);
        public int TotalTokensOptimized => Messages.Sum(m => m.TokensOptimized);
        [JsonProperty] // read back from the chat file, so a loaded chat keeps the ID its file is named after
        public Guid ChatId { get; private set; }

        /// <summary>
        /// An empty chat reports its creation time.
        /// </summary>
        public DateTime DateLastMessage => Messages.LastOrDefault()?.Time ?? DateCreated;

        //for optimizeMessages
        public int OptimizeIfTokensGreaterThan { get; set; } = 50;

        //Auto-optimize enabled/disabled
        public bool AutoOptimizeMessages { get; set; } = true;

        //Auto-optimize if tokens count > value
        public int OptimizeAfterTokensCount { get; set; } = 1000;

        //Auto-optimize after messages count
        public int OptimizeAfterMessagesCount { get; set; } = 10;

        //Expiration time in minutes
        public int ExpirationMinutes { get; set; } = 60;

        //Aggressive context shifting
        public int ContextShiftMsgCount { get; set; } = 10;
        public int ContextShiftTokensCount { get; set; } = 2048;
        /// <summary>
        /// These two counters only grow when DeleteShiftedMessages is false, because deleted
        /// messages are not counted.
        /// </summary>
        [JsonProperty]
        public int MsgShiftedCount { get; private set; }
        [JsonProperty]
        public int TokensShiftedCount { get; private set; }
        public int ContextMessageCount => Messages.Count(x => !x.Shifted);

        //Delete shifted messages, count real (counting shifted as well) messages
        public bool DeleteShiftedMessages { get; set; } = true;
        /// <summary>
        /// Increased once per AddMessage and never decreased, so it stays the full total even after
        /// old messages are deleted.
        /// </summary>
        [JsonProperty]
        public int OriginalMsgCount { get; private set; }

        //Getting context
        public List<SmartChatMessage> ContextMessages => Messages.Where(x => !x.Shifted).ToList();
        [JsonProperty]
        public DateTime DateCreated { get; private set; } = DateTime.Now;
        /// <summary>
        /// Starts one hour ahead, then AddMessage resets it to now plus ExpirationMinutes;
        /// SmartChatManager deletes files whose date has passed.
        /// </summary>
        public DateTime DateExpires { get; set; } = DateTime.Now.AddHours(1);
        public bool AutoSave { get; set; } = true;
        public string AutoSaveFileName { get; set; }
        public long UserID { get; set; }
        public float? Temperature { get; set; } = 0;
        public float? TopP { get; set; } = 1;
        public float? FrequencyPenalty { get; set; } = 0;
        public float? PresencePenalty { get; set; } = 0;

        public List<SmartChatMessage> Messages { get; private set; } = new();

        /// <summary>
        /// An empty directory turns AutoSave off, overriding the default true; a given directory is
        /// created if needed and fixes the file name for the chat's lifetime.
        /// </summary>
        public SmartChat(string autoSaveDir = "")
        {
            ChatId = Guid.NewGuid();
            if (!string.IsNullOrEmpty(autoSaveDir))
            {
                if (!Common.EnsureDirectoryExists(autoSaveDir))
                {
                    throw new DirectoryNotFoundException("AutoSave directory " + autoSaveDir + " not found and couldn't be created.");
                }

                // The N format writes the Guid as 32 hex digits with no hyphens, the same form
                // SmartChatManager uses to find and delete the file.
                AutoSaveFileName = Path.Combine(autoSaveDir, ChatId.ToString("N") + ".json");
                AutoSave = true;
            }
            else
            {
                AutoSave = false;
            }
        }

        /// <summary>
        /// Order matters: the message is measured and maybe compressed, old context is shifted out
        /// before the new message is appended, and only then are expiry, count and file updated.
        /// </summary>
        public void AddMessage(string message, string sender, string pairTag = null)
        {
            //Add our message
            SmartChatMessage newMessage = new SmartChatMessage(message, sender, 0);
            newMessage.PairTag = pairTag;
            //Check if we need to optimize for GPT
            if (AutoOptimizeMessages)
            {
                // Any of three rules triggers compression: the message exceeds
                // OptimizeIfTokensGreaterThan, the chat already holds OptimizeAfterMessagesCount
                // messages, or the stored total reaches OptimizeAfterTokensCount. A 30-token
                // message in a chat of 10 messages is sent on, but the message keeps its own
                // threshold of 50, so OptimizeForGPT returns false without a model call.
                bool optimize = newMessage.Tokens > OptimizeIfTokensGreaterThan;
                if (OptimizeAfterMessagesCount > 0 && Messages.Count >= OptimizeAfterMessagesCount)
                    optimize = true;

                if (OptimizeAfterTokensCount > 0)
                {
                    if (Messages.Sum(m => m.Tokens) >= OptimizeAfterTokensCount)
                        optimize = true;
                }

                if (optimize)
                {
                    newMessage.OptimizeForGPT();
                }
            }

            //Aggressive context shifting, removing or shifting old messages
            //Message count
            if (ContextMessageCount >= ContextShiftMsgCount && ContextShiftMsgCount > 0)
            {
                //Remove old message
                RemoveMessage(1);
            }

            //Tokens count
            if (ContextMessages.Sum(m => m.Tokens) >= ContextShiftTokensCount && ContextShiftTokensCount > 0)
            {
                // Counts original Tokens, not TokensOptimized, and leaves out the incoming
                // message. With a limit of 2048 and 2500 context tokens, messages at index 1 are
                // removed until the sum falls below 2048 or only one context message remains.
                int currentTokens = ContextMessages.Sum(m => m.Tokens);
                while (currentTokens >= ContextShiftTokensCount && ContextMessageCount > 1)
                {
                    RemoveMessage(1);
                    currentTokens = ContextMessages.Sum(m => m.Tokens);
                }
            }

            Messages.Add(newMessage);
            DateExpires = DateTime.Now.AddMinutes(ExpirationMinutes);
            OriginalMsgCount++;

            //Save to chat history - if AutoSave
            if (AutoSave)
            {
                SaveToFile();
            }
        }

        /// <summary>
        /// Reads the pair tag before removing, because once the message is deleted its tag can no
        /// longer be read.
        /// </summary>
        private void RemoveMessage(int index)
        {
            // The index counts context messages; find that message's place among all messages
            index = Messages.IndexOf(ContextMessages[index]);

            //Get paired message if exists
            string pairTag = Messages[index].PairTag;

            // Either deletes the message or keeps it but marks it Shifted, which hides it from
            // ContextMessages while it still counts in TotalTokens and the history.
            if (DeleteShiftedMessages)
            {
                Messages.RemoveRange(index, 1);
            }
            else
            {
                Messages[index].Shifted = true;
                MsgShiftedCount++;
                TokensShiftedCount += Messages[index].Tokens;
            }

            if (pairTag != null)
            {
                //Find and remove paired message too
                var pairedMessage = Messages.Where(x => x.PairTag == pairTag && !x.Shifted).ToList();
                if (pairedMessage.Any())
                {
                    foreach (var m in pairedMessage)
                    {
                        if (DeleteShiftedMessages)
                        {
                            Messages.Remove(m);
                        }
                        else
                        {
                            m.Shifted = true;
                            MsgShiftedCount++;
                            TokensShiftedCount += m.Tokens;
                        }
                    }
                }
            }

            //Resave the file
            if (AutoSave)
            {
                // Saving here as well means one AddMessage may write the file several times.
                SaveToFile();
            }
        }

        public void SaveToFile(string fileName = "")
        {
            // An empty argument falls back to the auto-save path, and with neither set the call
            // does nothing.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = AutoSaveFileName;
            }

            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            // Serializes every public property, including computed ones such as TotalTokens, and
            // overwrites any existing file.
            string serializedChat = JsonConvert.SerializeObject(this);
            File.WriteAllText(fileName, serializedChat, Encoding.UTF8);
        }

        /// <summary>
        /// Both thresholds must be met here, unlike the either-or rule in AddMessage: 12 messages
        /// totalling 800 tokens with the defaults do nothing.
        /// </summary>
        public void OptimizeMessages()
        {
            //Check if we need to optimize
            if (Messages.Count < OptimizeAfterMessagesCount)
            {
                return;
            }

            if (Messages.Sum(m => m.Tokens) < OptimizeAfterTokensCount)
            {
                return;
            }

            OptimizeMessagesForGPT();
        }

        //Unconditional optimization for all messages
        public void OptimizeMessagesForGPT()
        {
            // Messages already optimized return false at once, so repeated calls only reach
            // messages not yet tried.
            bool optimized = false;
            //Optimize all messages
            foreach (var message in Messages)
            {
                if (message.OptimizeForGPT())
                {
                    optimized = true;
                }
            }

            if (optimized)
            {
                // Writes to AutoSaveFileName even when AutoSave is false, as long as a file name
                // exists.
                SaveToFile(); //Save to file if optimized
            }
        }

        public string GetChatHistory()
        {
            //Build full chat history
            StringBuilder history = new StringBuilder();

            foreach (var message in Messages)
            {
                // Lists every stored message, shifted ones included, with a 24-hour time, and adds
                // a second line when a shortened text exists.
                history.AppendLine($"{message.Time:HH:mm:ss} {message.Sender}: {message.Message}");
                if (message.IsOptimized)
                {
                    history.AppendLine($"Optimized: {message.OptimizedMessage}");
                }
            }

            return history.ToString();
        }
    }

    /// <summary>
    /// One chat entry with its original text, an optional shortened text and the token counts of
    /// both; PairTag links entries that are shifted out together.
    /// </summary>
    public class SmartChatMessage
    {
        //for OptimizeMessageForGPT
        public int OptimizeIfTokensGreaterThan { get; set; } = 50;

        //Store message and stats
        public string Message { get; set; }
        public string Sender { get; set; }
        public DateTime Time { get; set; }
        public int Tokens { get; set; } = 0;
        public int TokensOptimized { get; set; } = 0;
        public bool IsOptimized => !string.IsNullOrEmpty(OptimizedMessage);
        public string OptimizedMessage { get; set; }
        public string LastErrorMessage { get; private set; }
        public bool Shifted { get; set; } = false;
        public string PairTag { get; set; }

        public SmartChatMessage(string message, string sender, int tokens = 0)
        {
            Message = message;
            Sender = sender;
            Time = DateTime.Now;
            // A tokens argument of 0 means the text is counted with the cl100k_base encoding; any
            // other value is taken as given.
            Tokens = tokens == 0 ? Tokenizer.GetTokenCount(message, "cl100k_base") : tokens;
        }

        //Ask GPT to optimize the message
        public bool OptimizeForGPT(bool force = false)
        {
            // Because OptimizedMessage is set to the original text below, IsOptimized stays true
            // after every attempt, even a failed one, so each message is sent to the model at most
            // once.
            if (IsOptimized)
            {
                return false; //Already optimized
            }

            OptimizedMessage = Message; //Start with full message
            // Tokens are counted again before the threshold check, replacing any value given to
            // the constructor.
            Tokens = Tokenizer.GetTokenCount(Message);
            TokensOptimized = Tokens;

            // With force true the threshold is skipped, and without it a 30-token message under
            // a threshold of 50 stops here.
            if (Tokens < OptimizeIfTokensGreaterThan && !force)
            {
                LastErrorMessage = "Message has less tokens than required for optimization.";
                return false; //Not enough tokens for optimization
            }

            //Optimize the message using ChatGPT
            ChatGPT4Client client = new ChatGPT4Client(SmartChat.ModelName);

            var request = new GPTRequest();
            // The budget scales with the message: a 120-token message allows 240 tokens in total
            // and at most 120 in the reply, so the reply cannot be longer than the input.
            request.MaxTokens = Tokens * 2; //max total tokens
            request.MaxTokensOutput = Tokens; //aggressive compression
            request.Temperature = 0m; //deterministic
            request.TopP = 1m;
            request.ModelName = SmartChat.ModelName;
            request.ChatID = Constants.NoChat;

            //Create instruction for assistance how to compress the message
            string compressAssistance = "Rewrite user's message in shortest form, so that meaning wouldn't be lost for GPT model (message will be used by ChatGPT).";
            request.PromptAssistance = compressAssistance;
            request.Prompt = Message;
            // Result blocks the calling thread until the request completes, so AddMessage and
            // OptimizeMessagesForGPT are synchronous around the model call.
            var result = client.GetCompletion(request).Result;

            //Check if message is sent
            if (!result.Success)
            {
                LastErrorMessage = result.Response ?? "Unknown error";
                return false;
            }

            OptimizedMessage = result.Response;
            // The stored count is the TokensUsed value reported by the result, not a recount of
            // the reply text.
            TokensOptimized = result.TokensUsed;

            // A longer reply is thrown away, so TokensOptimized never exceeds Tokens after a
            // completed call.
            if (TokensOptimized > Tokens)
            {
                OptimizedMessage = Message; //Revert to full message
                TokensOptimized = Tokens;
                LastErrorMessage = "Optimized message has more tokens than original message. Using original message.";
                return false;
            }

            return true; //Done
        }
    }

    /// <summary>
    /// Holds the chats of one directory in memory and keeps each chat file named by its Guid.
    /// </summary>
    public class SmartChatManager
    {
        private string FileDirectory { get; set; }
        public List<SmartChat> Chats { get; private set; } = new();
        public bool AutoSaveAllChats { get; set; } = true;
        public bool AutoOptimizeAllChats { get; set; } = true;

        //File directory to load chats from and save. Preload all chats if needed. Delete expired chats.
        public SmartChatManager(string fileDirectory, bool preloadAllChats = false)
        {
            if (Directory.Exists(fileDirectory))
            {
                FileDirectory = fileDirectory;
            }
            else
            {
                // A missing directory is created, and the constructor throws when creation fails,
                // so FileDirectory is always set to a usable path.
                if (!Common.EnsureDirectoryExists(fileDirectory))
                {
                    throw new DirectoryNotFoundException("File directory " + fileDirectory + " not found and couldn't be created.");
                }
                FileDirectory = fileDirectory;
            }

            if (preloadAllChats)
            {
                //Load all chats from the directory
                var files = Directory.GetFiles(fileDirectory, "*.json").ToList();
                if (files == null || files.Any() == false)
                {
                    return; //No files
                }

                foreach (var file in files)
                {
                    // A file that cannot be parsed as a chat throws here and stops the loading of
                    // the remaining files.
                    var chat = JsonConvert.DeserializeObject<SmartChat>(File.ReadAllText(file));
                    if (chat != null)
                    {
                        // Expired chats are removed from disk during loading and are never added
                        // to Chats.
                        if (chat.DateExpires < DateTime.Now)
                        {
                            //Expired, delete file
                            File.Delete(file);
                        }
                        else
                        {
                            // The stored name is replaced by the path just read, so later saves go
                            // back to the same file.
                            chat.AutoSaveFileName = file; //Ensure full file path is set
                            //Add to the list
                            Chats.Add(chat);
                        }
                    }
                }
            }
        }

        public SmartChat CreateChat(long userID)
        {
            // Passing the directory turns AutoSave on in the constructor, and the next line then
            // replaces it with the manager setting.
            SmartChat newChat = new SmartChat(FileDirectory);
            newChat.AutoSave = AutoSaveAllChats;
            newChat.AutoOptimizeMessages = AutoOptimizeAllChats;
            newChat.UserID = userID;

            //Save it if needed
            if (AutoSaveAllChats)
            {
                // Writes the empty chat at once, so GetChat can find it on disk before any message
                // is added.
                newChat.SaveToFile();
            }

            Chats.Add(newChat);
            return newChat;
        }

        //Get chat by ID. If not in memory - load from memory file storage if exists. UserID must match. If UserID = 0 - no checks applied
        public SmartChat GetChat(Guid chatId, long userID = 0)
        {
            // Memory is searched first; a chat read from disk is returned but not added to Chats,
            // so each such call gives a separate instance.
            SmartChat foundChat = Chats.FirstOrDefault(x => x.ChatId == chatId);
            //Not found, load it
            if (foundChat == null)
            {
                //Let's look into preloaded file storage
                if (string.IsNullOrEmpty(FileDirectory))
                {
                    return null;
                }

                string expectedFile = Path.Combine(FileDirectory, chatId.ToString("N") + ".json");
                if (!File.Exists(expectedFile))
                {
                    return null;
                }

                foundChat = JsonConvert.DeserializeObject<SmartChat>(File.ReadAllText(expectedFile));
            }

            //Check UserID match if chat found
            if (foundChat == null || (userID != 0 && foundChat.UserID != userID))
            {
                return null;
            }

            return foundChat;
        }

        //Delete chat by ID (both in memory and from file)
        public void DeleteChat(Guid chatId)
        {
            // Looks up the chat without an owner check, so any existing chat can be deleted by its
            // Guid.
            SmartChat chat = GetChat(chatId);
            if (chat != null)
            {
                string fileName = Path.Combine(FileDirectory, chatId.ToString("N") + ".json");
                // Removing a chat that was only loaded from disk does not change Chats, since that
                // instance was never added.
                Chats.Remove(chat);
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
        }
    }

    public static class Tokenizer
    {
        public static int GetTokenCountModel(string text, string modelName)
        {
            // The encoding is chosen from the model name, while GetTokenCount below takes an
            // encoding name directly.
            var encoding = TiktokenSharp.TikToken.EncodingForModel(modelName);
            return encoding.Encode(text).Count;
        }

        public static int GetTokenCount(string text, string tokenBaseName = "cl100k_base")
        {
            // Null or empty text counts as zero tokens without loading an encoding.
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            var encoding = TiktokenSharp.TikToken.GetEncoding(tokenBaseName);
            return encoding.Encode(text).Count;
        }
    }
}
