using Xunit;

namespace AssistantDLL7.Tests;

public class TokenTests
{
    [Fact]
    public void CountsTokensByEncodingAndByModel()
    {
        Assert.Equal(6, Tokenizer.GetTokenCount("tiktoken is great!", "cl100k_base"));
        Assert.Equal(6, Tokenizer.GetTokenCountModel("tiktoken is great!", "gpt-4"));
        Assert.Equal(6, new IA().GetTokenCount("tiktoken is great!"));
        Assert.Equal(0, Tokenizer.GetTokenCount(""));
    }

    [Fact]
    public void EstimatesImageTokensFromPromptAndSize()
    {
        Assert.Equal(6 + 4250, ImageTokenEstimator.EstimateTotalTokens("tiktoken is great!", "high", 1024, 1024));
        Assert.Equal(6 + 750, ImageTokenEstimator.EstimateTotalTokens("tiktoken is great!", "medium", 512, 512));
        Assert.Equal(6 + 4150, ImageTokenEstimator.EstimateTokensForGptImage1("tiktoken is great!", 1000, 1000));
        Assert.Throws<ArgumentException>(() => ImageTokenEstimator.EstimateTotalTokens("x", "ultra", 1024, 1024));
    }
}
