using System.Linq;
using DocumentFormat.OpenXml.Office.CoverPageProps;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using OpenAI.Images;

namespace AssistantDLL7
{
    public class ImageInfo
    {
        public string? URL { get; private set; }
        
        public string? Prompt { get; private set; }
        public bool Success { get; private set; }

        public int TokensUsed { get; private set; } = 0;

        public string? ErrorMessage 
        { 
            get; set; 
        }

        public byte[]? ImageBytes { get; private set; }

        // From OpenAI and Azure OpenAI Library
        // TokensUsed isn't applicable to DALL-E models - if your model supports it
        public ImageInfo(GeneratedImage? sourceImage, string prompt = "", int width = 512, int height = 512)
        {
            if (sourceImage != null)
            {
                // If the client did not want a URL, no URL will be returned.
                if (sourceImage.ImageUri != null)
                    URL = sourceImage.ImageUri.AbsoluteUri;

                // If the client did not want byte array data, no array data will be returned
                if (sourceImage.ImageBytes != null)
                    ImageBytes = sourceImage.ImageBytes.ToArray();
                
                Prompt = sourceImage.RevisedPrompt;
                Success = true;
                TokensUsed = ImageTokenEstimator.EstimateTokensForGptImage1(prompt, width, height);
            }
        }

        // From ImageInfo
        public ImageInfo(string imageURL, string prompt = "", int width = 512, int height = 512)
        {
            URL = imageURL;
            Prompt = prompt;
            Success = !string.IsNullOrEmpty(imageURL);
            TokensUsed = ImageTokenEstimator.EstimateTokensForGptImage1(prompt, width, height);
        }
    }
}
