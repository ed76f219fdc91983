/*
 * Six engine choices; an unset LLMEngine gets the zero value, GPT3_5.
 */
namespace AssistantDLL7
{
    public enum LLMEngine
    {
        GPT3_5,
        GPT4,
        GPT4_128,
        ClaudeLow,
        ClaudeMedium,
        ClaudeHigh
    }
}
