/*
 * Scores text with the "omni-moderation-latest" model. The score is the sum of every float-typed
 * category score, read by reflection, plus 1 when the result is flagged. IsViolator compares that
 * sum with Threshold. A helper built with a null or empty key gets no client, and scoring then
 * throws.
 */
using OpenAI;
using OpenAI.Moderations;
using System.Reflection;

namespace AssistantDLL7
{
    // Class for moderation related functions
    public class ModerationHelper
    {
        // Members
        private string _apiKey;
        private ModerationClient _moderationClient;

        /// <summary>
        /// With the default 1.0, a flagged result reaches the threshold on its own, as does an
        /// unflagged result whose category scores add up to 1.0 or more.
        /// </summary>
        public float Threshold { get; set; } = 1.0f;

        // Constructor
        public ModerationHelper(string apiKey)
        {
            if (!string.IsNullOrEmpty(apiKey))
            {
                _apiKey = apiKey;
                var oClient = new OpenAIClient(_apiKey);
                _moderationClient = oClient.GetModerationClient("omni-moderation-latest");
            }
        }

        // GetModerationPoints method
        public async Task<float> GetModerationPoints(string text)
        {
            if (string.IsNullOrEmpty(_apiKey))
                throw new InvalidOperationException("API key is not set.");
            // Empty text scores 0 without calling the service, so IsViolator returns false unless
            // Threshold is 0 or less.
            if (string.IsNullOrEmpty(text))
                return 0.0f;
            var response = await _moderationClient.ClassifyTextAsync(text).ConfigureAwait(false);
            // Calculate the sum of the category scores
            float sumScores = 0;
            var moderation = response.Value;
            // Only float-typed properties of CategoryScores are summed. Example: scores 0.3 and
            // 0.2 on a flagged result give 1.5. If the property is absent, only the flag
            // contributes.
            var infoProperty = moderation.GetType().GetProperty("CategoryScores");
            if (infoProperty != null)
            {
                var info = infoProperty.GetValue(moderation);
                if (info != null)
                {
                    var scoreProperties = info.GetType().GetProperties().Where(p => p.PropertyType == typeof(float));
                    foreach (var scoreProperty in scoreProperties)
                    {
                        var score = (float)scoreProperty.GetValue(info);
                        sumScores += score;
                    }
                }
            }
            if (moderation.Flagged)
                sumScores += 1;

            return sumScores;
        }
        public async Task<bool> IsViolator(string text)
        {
            var points = await GetModerationPoints(text);
            return points >= Threshold;
        }
    }
}
