/*
 * Shapes for a text completion reply plus a wrapper that maps a hosted AI service to its endpoint
 * and default model names. The lower-case property names of Choice, OAIResponse and Usage match
 * the snake_case JSON fields one-to-one, so no naming attributes are needed. OpenAIWrapper picks
 * its endpoint once in the constructor from AIService, and GetModelFromStrength later reads the
 * stored service to turn a strength level into a model name.
 */
using Anthropic.SDK;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net.Http;
using static AssistantDLL7.OpenAIWrapper;

namespace AssistantDLL7
{
    //Models
    public class Choice
    {
        public string text { get; set; }
        public int index { get; set; }
        public object logprobs { get; set; }
        public string finish_reason { get; set; }
    }

    public class OAIResponse
    {
        public string id { get; set; }
        /// <summary>
        /// The @ prefix lets a C# keyword be used as the property name, so it binds to the JSON
        /// field called object.
        /// </summary>
        public string @object { get; set; }
        public int created { get; set; }
        public string model { get; set; }
        /// <summary>
        /// Each Choice carries its own index, so several alternatives from one request can be told
        /// apart.
        /// </summary>
        public List<Choice> choices { get; set; }
        public Usage usage { get; set; }
    }

    public class Usage
    {
        public int prompt_tokens { get; set; }
        public int completion_tokens { get; set; }
        /// <summary>
        /// total_tokens is the sum of the prompt and completion counts as the service reports it;
        /// nothing here computes it.
        /// </summary>
        public int total_tokens { get; set; }
    }

    internal class OpenAIWrapper
    {
        //private data
        private string _apiKey;
        private string _model;
        private string _url;        //current endpoint
        /// <summary>
        /// Set only by the AIService constructor and read by GetModelFromStrength to choose a name.
        /// </summary>
        private AIService _service; //which service is this instance for
        /// <summary>
        /// Both limits are public fields defaulting to 4096, so callers may change them per
        /// instance.
        /// </summary>
        public int MaxTokensInput = 4096; //Max tokens for input data
        public int MaxTokensOutput = 4096; //Max tokens for output data

        //public things :)
        public enum AIService
        {
            ChatGPT, //ChatGPT (default)
            Anthropic, //Anthropic's Claude
            Grok, //xAI Grok
            Whisper //OpenAI's Whisper (audio to text)
        }

        public OpenAIWrapper(string endpointURL, string modelName)
        {
        }

        public OpenAIWrapper(AIService service)
        {
            // The service is stored first so that model lookup works for every case, including
            // those that set no default model.
            _service = service;
            // Only Grok gets a default model here; for the other services _model stays null until
            // something else sets it.
            switch (service)
            {
                case AIService.ChatGPT:
                    _url = "https://api.openai.com/v1/chat/completions";

                    break;
                case AIService.Anthropic:
                    _url = "https://api.anthropic.com/v1/complete";

                    break;
                case AIService.Grok:
                    _url = "https://api.x.ai/v1";

                    _model = "grok-2-latest";

                    break;
                case AIService.Whisper:
                    _url = "https://api.openai.com/v1/audio/transcriptions";

                    break;

                default:
                    // A value outside the four enum members, such as a cast integer, is rejected
                    // here instead of leaving _url null.
                    throw new ArgumentOutOfRangeException(nameof(service), service, null);
            }
        }

        //Return model name from public levels, depending on the service
        private string GetModelFromStrength(GPTModelStrength strength)
        {
            // For Grok, Anthropic and Whisper every strength maps to the same name; only ChatGPT
            // varies, for example Medium gives gpt-4.1-mini and High gives gpt-4.1.
            switch (strength)
            {
                case GPTModelStrength.Low:
                    if (_service == AIService.Grok)
                        return "grok-low";

                    if (_service == AIService.Anthropic)
                        return "claude-1";

                    if (_service == AIService.ChatGPT)
                        return "gpt-4.1-nano";

                    if (_service == AIService.Whisper)
                        return "whisper-1";
                    break;

                case GPTModelStrength.Medium:
                    if (_service == AIService.Grok)
                        return "grok-low";

                    if (_service == AIService.Anthropic)
                        return "claude-1";

                    if (_service == AIService.ChatGPT)
                        return "gpt-4.1-mini";

                    if (_service == AIService.Whisper)
                        return "whisper-1";
                    break;

                case GPTModelStrength.High:
                    if (_service == AIService.Grok)
                        return "grok-low";

                    if (_service == AIService.Anthropic)
                        return "claude-1";

                    if (_service == AIService.ChatGPT)
                        return "gpt-4.1";

                    if (_service == AIService.Whisper)
                        return "whisper-1";
                    break;
            } //switch
            // Reached only when the strength is none of Low, Medium or High, so callers get null
            // instead of an exception.
            return null;
        }
    }
}
