using AssistantDLL7.Models;

namespace AssistantDLL7;

static class RegHelper
{
    /// <summary>
    /// Returns the string value of the unexpired Settings row with this key, else the default.
    /// </summary>
    public static string GetSettingStringEx(string key, string defaultValue)
    {
        using (var db = new IADBContext())
        {
            var value = db.Settings.Where(q => q.Key == key && (q.dtExpires == null || q.dtExpires > DateTime.Now)).Select(q => q.ValueString).FirstOrDefault();
            return value ?? defaultValue;
        }
    }
}
