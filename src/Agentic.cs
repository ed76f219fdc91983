/*
 * Chains queued language-model requests so that each step's answer becomes context for the next.
 * AddRequest sets the model name on a request according to its engine and appends it to a private
 * queue. Process walks that queue in insertion order and prefixes the previous response text to
 * each prompt. It stops at the first unsuccessful response and returns it; otherwise it returns
 * the last step's response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AssistantDLL7
{
    public class Agentic
    {
        public List<LLMEngine> Engines { get; set; }
        /// <summary>
        /// Kept in insertion order, which is the order Process runs the steps.
        /// </summary>
        List<AgenticRequest> Requests = new List<AgenticRequest>();

        /// <summary>
        /// Writes ModelName into the caller's request object. An unrecognised engine throws before
        /// anything is queued. Claude engines get their model name from Claude.GetModelByStrength.
        /// </summary>
        public void AddRequest(LLMEngine engine, GPTRequest request)
        {
            switch (engine)
            {
                case LLMEngine.GPT3_5:
                    request.ModelName = "gpt3.5-turbo";
                    break;
                case LLMEngine.GPT4:
                    request.ModelName = "gpt4";
                    break;
                case LLMEngine.GPT4_128:
                    request.ModelName = "gpt4-128";
                    break;
                case LLMEngine.ClaudeLow:
                    request.ModelName = Claude.GetModelByStrength(GPTModelStrength.Low);
                    break;
                case LLMEngine.ClaudeMedium:
                    request.ModelName = Claude.GetModelByStrength(GPTModelStrength.Medium);
                    break;
                case LLMEngine.ClaudeHigh:
                    request.ModelName = Claude.GetModelByStrength(GPTModelStrength.High);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(engine), engine, null);
            }

            var agenticRequest = new AgenticRequest
            {
                Engine = engine,
                Request = request
            };

            Requests.Add(agenticRequest);
        }

        /// <summary>
        /// Returns null when nothing is queued. Prompts are rewritten on the stored request objects
        /// themselves.
        /// </summary>
        public async Task<GPTResponse> Process()
        {
            GPTResponse gptResponse = null;


            for (int i = 0; i < Requests.Count; i++)
            {
                AgenticRequest llm = Requests[i];

                switch (llm.Engine)
                {
                    case LLMEngine.GPT3_5:
                    case LLMEngine.GPT4:
                    case LLMEngine.GPT4_128:
                        // gptResponse can only be non-null here after an earlier successful step,
                        // because failures return at once. For example, a first answer "A" and a
                        // second prompt "B" give "A\n\nB".
                        if (i > 0 && gptResponse != null)
                        {
                            llm.Request.Prompt = $"{gptResponse.Response}\n\n{llm.Request.Prompt}";
                        }

                        // OpenAI-family engines are sent through ChatGPT4Client with the model
                        // name set by AddRequest.
                        gptResponse = await new ChatGPT4Client(llm.Request.ModelName, llm.ApiKey).GetCompletion(llm.Request);

                        // A failed step ends the chain, so later requests are never sent.
                        if (!gptResponse.Success)
                        {
                            return gptResponse;
                        }

                        break;
                    case LLMEngine.ClaudeLow:
                    case LLMEngine.ClaudeMedium:
                    case LLMEngine.ClaudeHigh:
                        Claude claude = new Claude(llm.ApiKey);

                        if (i > 0 && gptResponse != null)
                        {
                            llm.Request.Prompt = $"{gptResponse.Response}\n\n{llm.Request.Prompt}";
                        }

                        gptResponse = await claude.GetCompletion(llm.Request);

                        if (!gptResponse.Success)
                        {
                            return gptResponse;
                        }

                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            // This is the final step's response; earlier responses only survive inside the prompts
            // they were prefixed to.
            return gptResponse;
        }
    }
}
