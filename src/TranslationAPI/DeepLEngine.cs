/*
 * Translates text through the DeepL client library, asking for more formal wording where the
 * target language supports it. The constructor creates the Translator and loads the list of
 * supported target languages. It reads that list from targetlangs.json in the current directory,
 * or else fetches it from the API and writes the file as a cache. Translate checks the target code
 * against this list before calling the service. With an empty key nothing is set up, and every
 * translation returns null.
 */
using DeepL;
using Newtonsoft.Json;

namespace AssistantDLL7.TranslationAPI;
/// <summary>
/// https://github.com/DeepLcom/deepl-dotnet
/// </summary>
///         
public class DeepLEngine : iTranslator, IDisposable
{
    private string _authKey;
    private string? _serverUrl;
    internal Translator? translator;
    public string WorkingDirectory { get; set; }
    private List<DeepL.Model.TargetLanguage> targetLanguages = [];
    /// <summary>
    /// An empty key returns early, leaving translator and WorkingDirectory unset. WorkingDirectory
    /// must be assigned before GetTargetLanguages, which builds the file path from it.
    /// </summary>
    public DeepLEngine(string authKey, string? serverUrl = "https://api-free.deepl.com")
    {
        _authKey = authKey;
        if (string.IsNullOrEmpty(_authKey))
            return;

        _serverUrl = serverUrl;

        var translatorOptions = new TranslatorOptions();
        translatorOptions.ServerUrl = _serverUrl;
        translatorOptions.sendPlatformInfo = false;
        translator = new Translator(_authKey, translatorOptions);
        WorkingDirectory = Environment.CurrentDirectory;
        targetLanguages = GetTargetLanguages();
    }

    /// <summary>
    /// Returns null when there is no translator, when targetLang exactly matches no listed code, or
    /// when the service returns nothing. For example, "EN-GB" is only accepted if the list has that
    /// exact code.
    /// </summary>
    public DeepL.Model.TextResult[]? Translate(List<string> texts, string targetLang, string? sourceLang) // "EN-GB"
    {
        if (translator == null)
            return null;

        TextTranslateOptions translateOptions = new();

        var target = targetLanguages.Where(x => x.Code == targetLang).FirstOrDefault();
        if (target == null)
            return null;

        if (target.SupportsFormality)
            translateOptions.Formality = Formality.More;

        translateOptions.PreserveFormatting = true;
        translateOptions.OutlineDetection = true;

        DeepL.Model.TextResult[]? result = null;
        // Blocks until the service answers. Service errors are not caught and reach the caller as
        // an AggregateException from Wait.
        Task.Run(() => result = translator.TranslateTextAsync(texts, sourceLang, targetLang, translateOptions).Result).Wait();
        if (result == null || result.Length == 0)
            return null;

        return result;
    }

    /// <summary>
    ///  Gets the cached list of target languages, if the cache is not available, retrieves the list from the DeepL API.
    /// </summary>
    /// <returns></returns>
    private List<DeepL.Model.TargetLanguage> GetTargetLanguages()
    {
        var targetLangsFile = Path.Combine(WorkingDirectory, "targetlangs.json");

        try
        {
            if (File.Exists(targetLangsFile))
            {
                var ret = JsonConvert.DeserializeObject<List<DeepL.Model.TargetLanguage>>(File.ReadAllText(targetLangsFile));
                if (ret != null)
                    return ret;
            }
        }
        catch (Exception) { }

        // if not available load from API
        List<DeepL.Model.TargetLanguage> langs = translator!.GetTargetLanguagesAsync().Result.ToList();

        try
        {
            File.WriteAllText(targetLangsFile, JsonConvert.SerializeObject(langs));
        }
        catch (Exception) { }

        return langs;
    }

    public string? TranslateString(string text, string targetLang, string? sourceLang = null)
    {
        var ret = Translate([text], targetLang, sourceLang);
        if (ret == null)
            return null;

        // Only the first result is read, which matches the single text sent.
        return ret[0].Text;
    }

    public void Dispose()
    {
        translator?.Dispose();
    }
}
