/*
 * Translates one string with the Azure Translator REST API version 3.0. It posts a JSON array
 * holding a single Text item and reads the first translation of the first result. The key and
 * region come from static properties that must be set before any call. The HttpClient is static
 * and shared by all instances. TranslateString wraps the async call synchronously for iTranslator
 * and uses English as the source language when none is given.
 */
using System.Text;
using Newtonsoft.Json;
using System.Net.Http;
using System.Collections.Generic;

namespace AssistantDLL7.TranslationAPI;
/// <summary>
/// Azure translate API for translation purposes
/// Make sure to set the SubscriptionKey and Location before calling.
/// </summary>
///
public class AzureEngine : TranslationAPI.iTranslator, IDisposable
{
    public static string? SubscriptionKey { get; set; }
    public static string? Location { get; set; } = "northeurope";
    private static readonly string endpoint = "https://api.cognitive.microsofttranslator.com/";
    private static readonly string apiVersion = "3.0";
    private static readonly HttpClient client = new();

    /// <summary>
    ///  Translates text into the target language using Azure Translate API
    /// </summary>
    /// <param name="text">text being translated</param>
    /// <param name="sourceLanguage">language of source text (for example, 'en')</param>
    /// <param name="targetLanguage">language of target text (for example, 'de')</param>
    /// <returns></returns>
    public static async Task<string> TranslateTextAsync(string text, string sourceLanguage, string targetLanguage)
    {
        // Language codes are placed in the query as given. For example, en and de give
        // translate?api-version=3.0&from=en&to=de.
        string route = $"translate?api-version={apiVersion}&from={sourceLanguage}&to={targetLanguage}";
        var jsonBody = JsonConvert.SerializeObject(new[] { new { Text = text } });

        using HttpRequestMessage request = new();
        request.Method = HttpMethod.Post;
        request.RequestUri = new Uri(endpoint + route);
        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        request.Headers.Add("Ocp-Apim-Subscription-Key", SubscriptionKey);
        request.Headers.Add("Ocp-Apim-Subscription-Region", Location!);
        var response = await client.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var responseBody = await response.Content.ReadAsStringAsync();

        // An empty body, a null or empty array, or a result with no translations all yield ""
        // instead of null.
        if (string.IsNullOrEmpty(responseBody))
            return "";

        var results = JsonConvert.DeserializeObject<AzureTranslationResult[]>(responseBody);
        if (results == null || results.Length == 0)
            return "";

        // Only the first element is read, which matches the single-item body sent above.
        AzureTranslationResult ret = results[0];
        if (ret == null || ret.translations == null || ret.translations.Count == 0)
            return "";

        return ret.translations.First().text;
    }

    /// <summary>
    /// The client is static and shared by every AzureEngine for the life of the process, so
    /// disposing one engine leaves it open.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// A null or empty source becomes "en". The call blocks on Result, so a failure reaches the
    /// caller wrapped in an AggregateException.
    /// </summary>
    public string? TranslateString(string text, string targetLang, string? sourceLang = null)
    {
        if (string.IsNullOrEmpty(sourceLang))
            sourceLang = "en";

        return TranslateTextAsync(text, sourceLang, targetLang).Result;
    }
}

/// <summary>
/// JSON returned from Azure translation request.
/// </summary>
public class DetectedLanguage
{
    public string? language { get; set; }
    public double score { get; set; }
}

/// <summary>
/// Holds one element of the response array; the lowercase property names follow the JSON keys.
/// </summary>
public class AzureTranslationResult
{
    public DetectedLanguage? detectedLanguage { get; set; }
    public List<Translation>? translations { get; set; }
}

public class Translation
{
    public string? text { get; set; }
    public string? to { get; set; }
}
