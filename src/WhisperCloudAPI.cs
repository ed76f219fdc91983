/*
 * Transcribes a local audio file with the OpenAI audio API, using the given model name (default
 * whisper-1). The outcome is reported in an AudioTranscriptionResult instead of being thrown. A
 * new OpenAIClient is built from the stored key on each call.
 */
using OpenAI;
using OpenAI.Audio;

namespace AssistantDLL7;
public class WhisperCloud
{
    private string _apiKey { get; init; }
    private string _modelName { get; init; } = "whisper-1";

    public WhisperCloud(string apiKey, string modelName = "whisper-1")
    {
        _apiKey = apiKey;
        _modelName = modelName;
    }

    /// <summary>
    /// Exceptions from the service call are caught and returned with Success false and ErrorMessage
    /// set. A missing file still throws, because File.OpenRead runs before the try block.
    /// </summary>
    public async Task<AudioTranscriptionResult> TranscribeAudioAsync(string audioFileName, string? prompt = null, float temperature = 0, string? languageCode = null)
    {
        var api = new OpenAIClient(_apiKey);
        var audioClient = api.GetAudioClient(_modelName);
        using var audioStream = File.OpenRead(audioFileName);
        var uploadName = Path.GetFileName(audioFileName);
        var op = new AudioTranscriptionOptions
        {
            Prompt = prompt,
            Temperature = temperature,
            Language = languageCode,
            ResponseFormat = AudioTranscriptionFormat.Verbose
        };
        var result = new AudioTranscriptionResult();
        try
        {
            var response = await audioClient.TranscribeAudioAsync(audioStream, uploadName, op);
            // An empty transcript counts as failure, but Language, Duration and Text are still
            // copied into the result.
            if (response.Value == null || string.IsNullOrEmpty(response.Value.Text))
                result.Success = false;
            else
                result.Success = true;

            result.Language = response.Value.Language;
            result.Duration = response.Value.Duration;
            result.Text = response.Value.Text;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            result.Success = false;
        }

        return result;
    }
}

/// <summary>
/// Success defaults to false, so a result counts as failed unless code sets it otherwise.
/// </summary>
public class AudioTranscriptionResult
{
    public bool Success { get; set; }

    public string? Text { get; set; }

    public string? Language { get; set; }

    public TimeSpan? Duration { get; set; }

    public string? ErrorMessage { get; set; }
}
