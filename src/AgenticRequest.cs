/*
 * Pairs a request with the engine that runs it and the API key passed to that engine's client.
 */
namespace AssistantDLL7
{
    public class AgenticRequest
    {
        public GPTRequest Request { get; set; }
        public LLMEngine Engine { get; set; }
        public string ApiKey { get; set; }
    }
}
