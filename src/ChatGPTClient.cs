/*
 * Sends single text-completion requests over HTTP with bearer authentication and records each call
 * through BalanceHelper.LogQuery. The constructor chooses the API key and can load an Engine row
 * whose endpoint, ID and request-token limit replace the defaults. GetCompletion works out max
 * tokens, applies the user's limit and counts the query. It then posts JSON and turns either the
 * first choice's text or the raw response body into a GPTResponse.
 */
using AssistantDLL7.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AssistantDLL7
{
    public class ChatGPTClient
    {
        /// <summary>
        /// Replaced by the engine's Endpoint once LoadEngine succeeds.
        /// </summary>
        private string _apiEndpoint = "https://api.openai.com/v1/engines/davinci-codex/completions";
        private readonly HttpClient _httpClient = new HttpClient();
        private string _apiKey = "";
        private List<ContextPiece> _context = new List<ContextPiece>();
        public string EngineName { get; private set; }
        public int ModelQLength { get; private set; }
        public bool KeepTrack { get; set; }
        public int ContextLength { get { return _context.Count; } }
        public Guid ChatID { get; private set; }

        /// <summary>
        /// An explicit key wins. Otherwise the key comes from the "defaultoaikey" setting, which
        /// defaults to empty.
        /// </summary>
        public ChatGPTClient(string apiKey = "", string engineName = "")
        {
            if (!string.IsNullOrEmpty(apiKey))
            { 
                _apiKey = apiKey;
            }

            if (string.IsNullOrEmpty(_apiKey))
            {
                _apiKey = RegHelper.GetSettingStringEx("defaultoaikey", "");
            }

            ChatID = Guid.NewGuid();
            if(!string.IsNullOrEmpty(engineName)) 
            { 
                LoadEngine(engineName);
            }
        }

        public void ResetContext()
        {
            _context.Clear();
        }

        /// <summary>
        /// On a missing engine it returns false and leaves the endpoint and EngineName unchanged. A
        /// null MaxTokensReq gives ModelQLength 2048.
        /// </summary>
        public bool LoadEngine(string engineName)
        {
            using (IADBContext db = new IADBContext())
            {
                Engine? engine = db.Engines.Where(q => q.ID == engineName).FirstOrDefault();

                if (engine == null)
                    return false;

                _apiEndpoint = engine.Endpoint;
                EngineName = engineName;
                ModelQLength = engine.MaxTokensReq ?? 2048;
                return true;
            }
        }

        public async Task<GPTResponse> GetCompletion(string prompt, int userID = 0, int maxTokens = 100,  decimal temperature = 0.0m, decimal topP = 1.0m, decimal freqPenalty = 0.0m, decimal presencePenalty = 0.0m, string stopMark = "", string queryContext = "")
        {
            using (IADBContext db = new IADBContext())
            {
                bool trace = false;

                bool bUnlimited = false;
                // Rough token estimate of 1.5 per word: 10 words give 15.
                double promptTokens = BalanceHelper.CountWords(prompt) * 1.5;
                // A negative maxTokens is a percentage of the estimated prompt tokens. For
                // example, -200 with 10 words gives 200/100*15 = 30. A result below 1 falls back
                // to the estimate itself.
                if (maxTokens < 0)
                {
                    int qb = Convert.ToInt32(Convert.ToDouble(maxTokens * -1) / 100 * promptTokens);
                    if (qb < 1)
                    {
                        qb = Convert.ToInt32(promptTokens);
                    }

                    maxTokens = qb;
                    bUnlimited = true;
                }

                if (userID > 0)
                {
                    var user = db.Users.Where(x => x.userID == userID).FirstOrDefault();
                    if (user != null)
                    {
                        trace = user.Trace;
                        // The user's MaxTokens cap applies only to non-percentage requests.
                        if (!bUnlimited && maxTokens > user.MaxTokens)
                        {
                            maxTokens = user.MaxTokens;
                        }
                        // QCount is saved before the request is sent, so failed calls are counted
                        // too.
                        user.QCount += 1;
                        db.SaveChanges();
                    }
                }



                if (KeepTrack && _context.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (ContextPiece contextPiece in _context) 
                    {
                        sb.AppendLine(contextPiece.GetLine());
                    }
                }

                // Property names become the JSON keys; stop is sent even when it is empty.
                var requestBody = new
                {
                    prompt,
                    max_tokens = maxTokens,
                    temperature,
                    top_p = topP,
                    frequency_penalty = freqPenalty,
                    presence_penalty = presencePenalty,
                    stop = stopMark,
                    model = EngineName
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, _apiEndpoint);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
                request.Content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");

                GPTResponse gptResponse = new GPTResponse();

                using var response = await _httpClient.SendAsync(request);

                string responsejson = await response.Content.ReadAsStringAsync();
                var success = response.IsSuccessStatusCode;

                // The body is parsed whatever the status code.
                var oaiResponse = new Newtonsoft.Json.JsonSerializer().Deserialize<OAIResponse>(new Newtonsoft.Json.JsonTextReader(new StringReader(responsejson)));

                gptResponse.Success = success;
                // When the call fails or returns no choices, the raw response body is passed back
                // as Response.
                if (success && oaiResponse != null && oaiResponse.choices != null && oaiResponse.choices.Count > 0)
                {
                    gptResponse.Response = oaiResponse.choices[0].text;
                }
                else
                {
                    gptResponse.Response = responsejson;
                }

                gptResponse.StopTimer();

                if (success)
                {
                    byte choices = 0;
                    if (oaiResponse != null && success && oaiResponse.choices != null)
                    {
                        choices = Convert.ToByte(oaiResponse.choices.Count());
                    }

                    // Success is logged with the reported usage, and LogQuery's default
                    // affectBalance charges the response tokens.
                    await BalanceHelper.LogQuery(true, choices, prompt, gptResponse.Response, oaiResponse.usage.total_tokens, oaiResponse.usage.prompt_tokens, oaiResponse.usage.completion_tokens, userID, trace);
                }
                else
                {
                    // Failures are logged with zero tokens and affectBalance false, so nothing is
                    // charged.
                    await BalanceHelper.LogQuery(false, 0, prompt, gptResponse.Response, 0,0,0, userID, trace, false);
                }



                return gptResponse;
            }
        }
    }
}
