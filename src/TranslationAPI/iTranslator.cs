/*
 * Translates text into targetLang; sourceLang may be omitted and the result may be null.
 */
namespace AssistantDLL7.TranslationAPI;

public interface iTranslator
{
    string? TranslateString(string text, string targetLang, string? sourceLang = null);
}
