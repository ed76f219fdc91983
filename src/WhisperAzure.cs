using OpenAI.Audio;
using Azure;
using Azure.AI.OpenAI;

namespace AssistantDLL7;

public class WhisperAzure
{
    /// <summary>
    /// The "Whisper" initializer is always replaced by the constructor argument.
    /// </summary>
    public string DeploymentName { get; } = "Whisper";
    public string ResourceName { get; }
    public string ApiKey { get; }

    public WhisperAzure(string deploymentName, string resourceName, string apiKey)
    {
        DeploymentName = deploymentName;
        ResourceName = resourceName;
        ApiKey = apiKey;
    }

    /// <summary>
    /// The file stays open and is streamed for the length of the request, and only the file name
    /// part is sent as the upload name. Exceptions from opening the file or from the service reach
    /// the caller.
    /// </summary>
    public async Task<string?> TranscribeAudioAsync(string audioFileName, string? prompt = null, float temperature = 0, string? languageCode = null)
    {
        var uri = new Uri($"https://{ResourceName}.openai.azure.com/");
        var credential = new AzureKeyCredential(ApiKey);
        var openAIClient = new AzureOpenAIClient(uri, credential);
        var audioClient = openAIClient.GetAudioClient(DeploymentName);
        using var audioStream = File.OpenRead(audioFileName);
        var uploadName = Path.GetFileName(audioFileName);
        var op = new AudioTranscriptionOptions
        {
            Prompt = prompt,
            Temperature = temperature,
            Language = languageCode,
            ResponseFormat = AudioTranscriptionFormat.Text
        };
        var response = await audioClient.TranscribeAudioAsync(audioStream, uploadName, op);
        return response.Value.Text;
    }
}
