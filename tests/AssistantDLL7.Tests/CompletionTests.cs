using AssistantDLL7.Models;
using Xunit;

namespace AssistantDLL7.Tests;

[Collection("services")]
public class CompletionTests
{
    private readonly Fixture _fixture;

    public CompletionTests(Fixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task QueryCompleteAnswersAPlainRequestWithTheUsersKeyAndLogsIt()
    {
        var ia = new IA("tok-main");
        var response = await ia.QueryComplete(new GPTRequest { Prompt = "hello there friend" });
        Assert.True(response.Success, response.Response + response.FinishReason);
        Assert.Equal("hello there friend [messages: 1]", response.Response);
        Assert.True(response.QueryID > 0);

        var fromJson = await ia.QueryComplete("{\"Prompt\":\"from json\"}");
        Assert.Equal("from json [messages: 1]", fromJson.Response);
        Assert.Equal("plain ex [messages: 1]", await ia.QueryGenericEx(new GPTRequest { Prompt = "plain ex" }, "gpt-4o"));
    }

    [Fact]
    public async Task StopMarksAreSentAndCappedAtFour()
    {
        var request = new GPTRequest { Prompt = "first line\nsecond line" };
        request.StopAtNewLine();
        var response = await new IA("tok-main").QueryComplete(request, "gpt-4o");
        Assert.Equal("first line", response.Response);

        foreach (var mark in new[] { "a", "b", "c", "d" })
            request.AddStopMark(mark);
        Assert.Equal(new[] { "\n", "a", "b", "c" }, request.StopMark);
    }

    [Fact]
    public async Task CompletionErrorsForNoKeyInvalidModelAndInsufficientBudget()
    {
        var noKey = await new IA("tok-keyless").QueryComplete(new GPTRequest { Prompt = "hi" });
        Assert.False(noKey.Success);
        Assert.StartsWith("Error: API key not found", noKey.Response);

        var invalid = await new ChatGPT4Client("no-such-model", "sk-test").GetCompletion(new GPTRequest { Prompt = "hi", ModelName = "no-such-model" });
        Assert.False(invalid.Success);
        Assert.StartsWith("Error: invalid model", invalid.Response);

        _fixture.AddUser("tok-broke", budget: 5);
        var broke = await new IA("tok-broke").QueryComplete(new GPTRequest { Prompt = "hi", MaxTokens = 100 });
        Assert.False(broke.Success);
        Assert.Equal("Insufficient budget", broke.FinishReason);
    }

    [Fact]
    public async Task ClientRulesSettingsOfflineModeStrengthAndTemperature()
    {
        var fromSettings = await new ChatGPT4Client("", "").GetCompletion(new GPTRequest { Prompt = "Say hi" });
        Assert.Equal("Say hi [messages: 1]", fromSettings.Response);

        var client = new ChatGPT4Client("gpt-4o", "sk-test") { OfflineMode = true };
        var demo = await client.GetCompletion(new GPTRequest { Prompt = "hi", ModelName = "gpt-4o" });
        Assert.Equal("This is a demo response from gpt-4o", demo.Response);

        Assert.Equal("gpt-5", client.GetModelByStrength(GPTModelStrength.High));
        Assert.Equal("gpt-5-mini", client.GetModelByStrength(GPTModelStrength.Medium));
        Assert.Equal("gpt-5-nano", client.GetModelByStrength(GPTModelStrength.Low));
        Assert.Equal(1f, client.GetMinTemperature("gpt-5-mini"));
        Assert.Equal(0f, client.GetMinTemperature("gpt-4o"));
    }

    [Fact]
    public async Task ChatKeepsItsTurnsForTheOwnerOnly()
    {
        var ia = new IA("tok-main");
        var first = await ia.QueryComplete(new GPTRequest { Prompt = "first question", StartChat = true });
        Assert.True(first.Success, first.Response + first.FinishReason);
        Assert.NotEqual(Guid.Empty, first.ChatID);

        var second = await ia.QueryComplete(new GPTRequest { Prompt = "second question", ChatID = first.ChatID });
        Assert.Equal("second question [messages: 3]", second.Response);

        var stranger = await new IA("tok-other").QueryComplete(new GPTRequest { Prompt = "let me in", ChatID = first.ChatID });
        Assert.False(stranger.Success);
        Assert.Equal("Error: chat does not exist", stranger.Response);
        Assert.Equal("Error: Authentication failed.", await new IA().QueryGenericEx(new GPTRequest { Prompt = "let me in", ChatID = first.ChatID }, "gpt-4o"));

        // A client of its own, given only the request's chat ID and no model name, carries the turns too.
        var direct = await new ChatGPT4Client("gpt-4o", "sk-test").GetCompletion(new GPTRequest { Prompt = "third question", ChatID = first.ChatID, UserID = _fixture.MainUser });
        Assert.Equal("third question [messages: 5]", direct.Response);
    }

    [Fact]
    public async Task QueryCompleteFitsTheTokenLimitAndTheCalledModelsTemperature()
    {
        var ia = new IA("tok-main");
        var fits = new GPTRequest { Prompt = "alpha beta gamma delta epsilon", MaxTokens = 3 };
        Assert.Equal("alpha beta gamma", (await ia.QueryComplete(fits)).Response);
        Assert.Equal(3, fits.MaxTokens);

        // The engine takes 99% of its 4000 tokens; a limit past the room the prompt leaves is cut to that room.
        var longPrompt = string.Join(" ", Enumerable.Repeat("cat", 2000));
        var tooMany = new GPTRequest { Prompt = longPrompt, MaxTokens = 3000 };
        await ia.QueryComplete(tooMany);
        Assert.Equal(3960 - Tokenizer.GetTokenCount(longPrompt), tooMany.MaxTokens);

        // The gpt-5-mini engine answers a request that names another model, at that engine's minimum temperature.
        var named = await ia.QueryComplete(new GPTRequest { Prompt = "named model", ModelName = "gpt-4o" });
        Assert.True(named.Success, named.FinishReason);
    }

    [Fact]
    public void CommandKeywordRunsItsEngine()
    {
        var ia = new IA("tok-main");
        Assert.Equal("what is up [messages: 1]", ia.QueryGenericChatCMD(new GPTRequest { Prompt = "what is up" }, "/ask"));
        Assert.Null(ia.QueryGenericChatCMD(new GPTRequest { Prompt = "what is up" }, "/nope"));
    }

    [Fact]
    public async Task CompletionsLogTheUserAndSpendTheAnswersTokens()
    {
        var user = _fixture.AddUser("tok-legacy", budget: 1000);
        var ia = new IA();
        Assert.Equal("print hello [messages: 1]", await ia.QueryGeneric("print hello", user, "DaVinci"));
        Assert.Equal("def f(): [messages: 1]", await ia.QueryCodex("def f():", user));

        var chat = await new IA("tok-legacy").QueryComplete(new GPTRequest { Prompt = "three word prompt" });
        using var ollama = new OllamaClient(_fixture.Server.OllamaUrl);
        var local = await ollama.GetCompletion(new GPTRequest { Prompt = "a local prompt", UserID = user });

        using var db = new IADBContext();
        Assert.Equal(1000 - 4 - 4 - 5 - 5, db.Users.Single(u => u.userID == user).TokenBudget);
        foreach (var (response, prompt) in new[] { (chat, "three word prompt"), (local, "a local prompt") })
        {
            var logged = db.Queries.Single(q => q.queryID == response.QueryID);
            Assert.Equal((user, prompt), (logged.userID, logged.Text));
            Assert.Equal((8, 3, 5, (byte?)1), (logged.TotalTokens, logged.QueryTokens, logged.ResponseTokens, logged.ChoiceCount));
        }
        Assert.Equal(2, db.Users.Single(u => u.userID == user).QCount);
    }

    [Fact]
    public async Task QueryByProfileFillsTheTemplate()
    {
        var ia = new IA();
        ia.QueryParams["lang"] = "Go";
        // The template ends with the profile's stop sequence, which cuts the echoed answer there.
        Assert.Equal(">> Fix x=1 in Go", await ia.QueryByProfile("x=1", _fixture.ProfileID));
    }

    [Fact]
    public async Task AgenticChainPrefixesEachStepAndStopsAtAFailedOne()
    {
        var chain = new Agentic();
        chain.AddRequest(LLMEngine.GPT4, new GPTRequest { Prompt = "step one" });
        chain.AddRequest(LLMEngine.ClaudeLow, new GPTRequest { Prompt = "step two" });
        var answer = await chain.Process();
        Assert.True(answer.Success);
        Assert.Equal("step one [messages: 1]\n\nstep two [messages: 1]", answer.Response);

        var broken = new Agentic();
        broken.AddRequest(LLMEngine.GPT4_128, new GPTRequest { Prompt = "no engine row" });
        broken.AddRequest(LLMEngine.ClaudeHigh, new GPTRequest { Prompt = "never run" });
        var failed = await broken.Process();
        Assert.False(failed.Success);
        Assert.StartsWith("Error: invalid model", failed.Response);
    }
}
