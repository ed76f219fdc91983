/*
 * Plain data shapes for talking to a local model server: a chat request carries the model name,
 * the message array, a stream flag and sampling options, and the responses carry either a
 * generated text or a reply message. The model list and model info shapes describe the installed
 * models and their details. These types hold no behaviour; they are only filled by and read
 * through JSON serialization.
 */
using Anthropic.SDK;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net.Http;

namespace AssistantDLL7
{
    //Local models
    public class OllamaChatRequest
    {
        public string Model { get; set; }
        public OllamaChatMessage[] Messages { get; set; }
        /// <summary>
        /// When true, the server is asked to send partial replies, each one shaped like
        /// OllamaChatResponse with Done false until the last.
        /// </summary>
        public bool Stream { get; set; }
        public OllamaOptions Options { get; set; }
    }

    public class OllamaChatMessage
    {
        public string Role { get; set; }
        public string Content { get; set; }
    }

    public class OllamaOptions
    {
        public float Temperature { get; set; }

        public float TopP { get; set; }

        public int NumPredict { get; set; }

        /// <summary>
        /// Generation stops when any of these strings appears in the output.
        /// </summary>
        public string[] Stop { get; set; }
    }

    public class OllamaGenerateResponse
    {
        public string Response { get; set; }
        public bool Done { get; set; }
        /// <summary>
        /// The counts and durations are nullable, so they stay null when a reply leaves them out,
        /// such as the partial replies of a stream.
        /// </summary>
        public int? EvalCount { get; set; }
        public int? PromptEvalCount { get; set; }
        public long? EvalDuration { get; set; }
        public long? PromptEvalDuration { get; set; }
        public long? LoadDuration { get; set; }
        public long? TotalDuration { get; set; }
    }

    public class OllamaChatResponse
    {
        /// <summary>
        /// Holds the assistant reply in the same Role and Content shape that OllamaChatRequest
        /// sends.
        /// </summary>
        public OllamaChatMessage Message { get; set; }
        public bool Done { get; set; }
        public int? EvalCount { get; set; }

        public int? PromptEvalCount { get; set; }
        public long? EvalDuration { get; set; }
        public long? PromptEvalDuration { get; set; }
        public long? LoadDuration { get; set; }
        public long? TotalDuration { get; set; }
    }

    public class OllamaModel
    {
        public string Name { get; set; }
        public DateTime ModifiedAt { get; set; }
        public long Size { get; set; }
        public string Digest { get; set; }
        public OllamaModelDetails Details { get; set; }
    }

    public class OllamaModelDetails
    {
        public string Format { get; set; }
        public string Family { get; set; }
        /// <summary>
        /// The server sends ParameterSize and QuantizationLevel as text, such as "8.0B" and "Q4_0".
        /// </summary>
        public string ParameterSize { get; set; }
        public string QuantizationLevel { get; set; }
    }

    public class OllamaModelsResponse
    {
        public List<OllamaModel> Models { get; set; }
    }

    public class OllamaModelInfo
    {
        public string Modelfile { get; set; }
        public string Parameters { get; set; }
        public string Template { get; set; }
        public OllamaModelDetails Details { get; set; }
    }
}
