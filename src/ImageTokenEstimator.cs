using System.Collections.Generic;

namespace AssistantDLL7
{
    public static class ImageTokenEstimator
    {
        
        private static int BaseTokensPerMegapixel = 4150;

        private static readonly Dictionary<string, int> BaseTokens1024 = new Dictionary<string, int>
    {
        { "low", 2500 },
        { "medium", 3000 },
        { "high", 4250 }
    };

        // Calculate total tokens for DALL-E
        public static int EstimateTotalTokens(string prompt, string quality, int width, int height)
        {
            if (!BaseTokens1024.ContainsKey(quality))
            {
                throw new ArgumentException("Unsupported quality: " + quality);
            }

            // Tokens from the prompt
            var promptTokens = Tokenizer.GetTokenCount(prompt, "cl100k_base");

            // Calculate pixel tokens (DALL-E 1024x1024 baseline)
            double scaleFactor = (width * height) / (1024.0 * 1024.0);
            int pixelTokens = (int)Math.Round(BaseTokens1024[quality] * scaleFactor);

            // Return sum of prompt and pixel tokens
            return promptTokens + pixelTokens;
        }

        public static int EstimateTokensForGptImage1(
            string prompt,
            int width,
            int height)
        {
            // 1) Compute total pixels in megapixels
            double totalMegapixels = (width * height) / 1_000_000.0;

            // 2) Prompt tokens (same cl100k_base encoding as chat)
            var promptTokens = Tokenizer.GetTokenCount(prompt, "cl100k_base");

            // 3) Image tokens
            //    tokens = BaseTokens_MP × MP
            var imageTokens = (int)Math.Round(BaseTokensPerMegapixel * totalMegapixels);

            // 4) Sum them up
            return promptTokens + imageTokens;
        }
    }
}
