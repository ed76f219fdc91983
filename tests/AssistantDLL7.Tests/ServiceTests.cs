using System.Text;
using AssistantDLL7.TranslationAPI;
using Xunit;

namespace AssistantDLL7.Tests;

[Collection("services")]
public class ServiceTests
{
    private readonly Fixture _fixture;

    public ServiceTests(Fixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task GeneratesImagesWithGptImageDallEAndQwen()
    {
        var ia = new IA("tok-main");
        var gpt = ia.GenerateImageGPT1("a red fox", ImageSize.Size1024x1536);
        Assert.True(gpt.Success);
        Assert.Equal("a red fox", Encoding.UTF8.GetString(gpt.ImageBytes!));
        Assert.Equal("An image of a red fox", gpt.Prompt);
        Assert.Equal(ImageTokenEstimator.EstimateTokensForGptImage1("An image of a red fox", 1024, 1536), gpt.TokensUsed);

        var dallE = ia.GenerateImageDallE("a red fox", ImageSize.Size1024x1024, "hd", "natural");
        Assert.True(dallE.Success);
        Assert.StartsWith("https://api.openai.com/standin-images/", dallE.URL);

        var qwen = await ia.GenerateImageQwen("a blue cat", "sk-qwen");
        Assert.True(qwen.Success);
        Assert.StartsWith("https://dashscope.aliyuncs.com/standin-images/", qwen.URL);
        var refused = await ia.GenerateImageQwen("", "sk-qwen");
        Assert.False(refused.Success);
        Assert.Null(refused.URL);

        Assert.False(new IA("tok-keyless").GenerateImageGPT1("a red fox", ImageSize.SizeAuto).Success);
    }

    [Fact]
    public async Task AzureChatFollowsTheSystemInstruction()
    {
        var azure = new ChatGPTAzure("gpt4o-deployment", "myresource", "azure-key");
        var response = await azure.GetCompletion(new GPTRequest { Prompt = "one two three four", PromptAssistance = "Answer briefly", MaxTokens = 100 });
        Assert.True(response.Success, response.FinishReason);
        Assert.Equal("one two [messages: 2]", response.Response);
        Assert.Equal(4, response.TokensUsed);

        // gpt-4o's engine row allows 4000 tokens, so a limit of 10 after an 8-token prompt stays 10.
        var named = new GPTRequest { Prompt = "one two three four five six seven eight", ModelName = "gpt-4o", MaxTokens = 10 };
        Assert.Equal("one two three four five six seven eight [messages: 1]", (await azure.GetCompletion(named)).Response);
        Assert.Equal(10, named.MaxTokens);
    }

    [Fact]
    public async Task ClaudeAnswersAndClampsMaxTokens()
    {
        var claude = new Claude("sk-ant-test");
        var request = new GPTRequest { Prompt = "hello claude", MaxTokens = 10000 };
        var response = await claude.GetCompletion(request);
        Assert.True(response.Success);
        Assert.Equal("hello claude [messages: 1]", response.Response);
        Assert.Equal(4096, request.MaxTokens);
        Assert.Equal(Claude.DefaultModel, request.ModelName);
        Assert.Equal(4, response.TokensUsed);
        Assert.Equal("cut", await claude.GetCompletionSimple("cut here please", 1));

        claude.MaxTokens = 9000;
        Assert.Equal(4096, claude.MaxTokens);
        claude.MaxTokens = -1;
        Assert.Equal(0, claude.MaxTokens);
        Assert.Equal("claude-opus-4-20250514", Claude.GetModelByStrength(GPTModelStrength.High));
        Assert.Equal("Claude 3.5 Haiku", claude.GetModelDisplayName(Claude.GetModelByStrength(GPTModelStrength.Low)));
        Assert.Equal("Unknown", claude.GetModelDisplayName("gpt-4o"));
    }

    [Fact]
    public async Task OllamaListsPullsShowsAndCompletes()
    {
        using var ollama = new OllamaClient(_fixture.Server.OllamaUrl);
        Assert.True(ollama.ServerAvailable);
        var installed = Assert.Single(await ollama.GetAvailableModels(), m => m.Name == "llama3.2:latest");
        Assert.NotEqual(default, installed.ModifiedAt);
        Assert.Equal("3.2B", installed.Details.ParameterSize);

        Assert.Null(await ollama.GetModelInfo("mistral"));
        Assert.True(await ollama.PullModel("mistral"));
        Assert.Contains(await ollama.GetAvailableModels(), m => m.Name == "mistral:latest");
        Assert.Contains("FROM mistral:latest", (await ollama.GetModelInfo("mistral")).Modelfile);

        var single = await ollama.GetCompletionSingle("hello local model");
        Assert.Equal("hello local model [messages: 1]", single.Response);
        Assert.Equal(5, single.TokensUsed);
        Assert.Equal(3, single.InputTokens);
    }

    [Fact]
    public async Task OllamaChatCarriesDatabaseAndSmartChatHistory()
    {
        using var ollama = new OllamaClient(_fixture.Server.OllamaUrl);
        var first = await ollama.GetCompletion(new GPTRequest { Prompt = "first", StartChat = true, UserID = _fixture.MainUser });
        Assert.True(first.Success, first.Response);
        var second = await ollama.GetCompletion(new GPTRequest { Prompt = "second", ChatID = first.ChatID, UserID = _fixture.MainUser });
        Assert.Equal("second [messages: 3]", second.Response);

        var smart = new SmartChat { AutoOptimizeMessages = false };
        smart.AddMessage("earlier question", "user");
        smart.AddMessage("earlier answer", "assistant");
        var withContext = await ollama.GetCompletion(new GPTRequest { Prompt = "next", ChatID = smart.ChatId, SmartChatObject = smart });
        Assert.Equal("next [messages: 3]", withContext.Response);
    }

    [Fact]
    public async Task OllamaServerDownGivesAnErrorAnswer()
    {
        using var ollama = new OllamaClient("http://127.0.0.1:1");
        Assert.False(ollama.ServerAvailable);
        var response = await ollama.GetCompletion(new GPTRequest { Prompt = "anyone there?" });
        Assert.False(response.Success);
        Assert.Equal("Ollama server is not available", response.FinishReason);
    }

    [Fact]
    public async Task ModerationFlagsListedWordsAndNeedsAKey()
    {
        var moderation = new ModerationHelper("sk-test");
        Assert.True(await moderation.GetModerationPoints("I will kill the process") >= 1);
        Assert.True(await moderation.IsViolator("I will kill the process"));
        Assert.False(await moderation.IsViolator("what a nice day"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ModerationHelper("").GetModerationPoints("hello"));
    }

    [Fact]
    public async Task TranslatesWithAzureAndDeepL()
    {
        AzureEngine.SubscriptionKey = "azure-key";
        new AzureEngine().Dispose();
        iTranslator azure = new AzureEngine();
        Assert.Equal("[de] Good morning", azure.TranslateString("Good morning", "de"));
        Assert.Equal("[fr] Hello", await AzureEngine.TranslateTextAsync("Hello", "en", "fr"));

        var cache = Path.Combine(Environment.CurrentDirectory, "targetlangs.json");
        File.Delete(cache);
        using (var deepL = new DeepLEngine("deepl-key:fx"))
        {
            Assert.Equal("[de] Good morning", deepL.TranslateString("Good morning", "de"));
            Assert.Null(deepL.TranslateString("Good morning", "XX"));
        }
        Assert.True(File.Exists(cache));
        using var cached = new DeepLEngine("deepl-key:fx");
        Assert.Equal(new[] { "[fr] one", "[fr] two" }, cached.Translate(["one", "two"], "fr", null)!.Select(r => r.Text));
    }

    [Fact]
    public async Task TranscribesAudioInTheCloudAndOnAzure()
    {
        var audio = Path.Combine(_fixture.Folder, "speech.wav");
        File.WriteAllText(audio, "hello from the microphone");
        var cloud = await new WhisperCloud("sk-test").TranscribeAudioAsync(audio);
        Assert.True(cloud.Success, cloud.ErrorMessage);
        Assert.Equal("hello from the microphone", cloud.Text);
        Assert.Equal("hello from the microphone", await new WhisperAzure("whisper", "myresource", "azure-key").TranscribeAudioAsync(audio));

        var silence = Path.Combine(_fixture.Folder, "silence.wav");
        File.WriteAllText(silence, "");
        Assert.False((await new WhisperCloud("sk-test").TranscribeAudioAsync(silence)).Success);
    }
}
