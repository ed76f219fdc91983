/*
 * Manages per-user token budgets in the database, records each query, and resolves which engine
 * and key a user may use. CheckBalance gates a request before it is sent. LogQuery records the
 * outcome and, through ConsumeBalance, deducts response tokens afterwards, while ResetDailyBalance
 * tops budgets back up. A sliding cache entry "nb{userID}" marks users whose budget is unlimited,
 * and while it exists CheckBalance and ConsumeBalance skip the database. GetRequestEngineUID
 * caches keyword-to-engine lookups in the same cache.
 */
using AssistantDLL7.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AssistantDLL7
{
    static class BalanceHelper
    {
        /// <summary>
        /// A negative balance is read as a percentage of qLength. For example, -50 with qLength 200
        /// gives 50/100*200 = 100. With -1 and qLength 50 the result is 0.5, which rounds to 0, so
        /// qLength 50 is used instead.
        /// </summary>
        public static bool CheckBalance(int userID, int balance, int qLength = 0)
        {
            if (balance < 0)
            {
                int qb = Convert.ToInt32(Convert.ToDouble(balance * -1) / 100 * qLength);
                if (qb < 1)
                {
                    qb = qLength;
                }

                balance = qb;
            }
            // User ID 0 skips all budget checks.
            if (userID == 0)
                return true;

            if (balance == 0)
                return true;

            string cachekey = $"nb{userID}";
            // A cached marker means this user was already found to have no budget limit.
            if (!WebCache.IsCacheNull(cachekey))
                return true;

            using (IADBContext db = new IADBContext())
            {
                var user = db.Users.FirstOrDefault(x => x.userID == userID);
                if (user == null) { return false; }
                if (!user.Enabled) { return false; }
                // A null TokenBudget means unlimited, so the marker is cached to avoid repeating
                // this query.
                if (!user.TokenBudget.HasValue) { WebCache.AddSlidingCache(true, 1, cachekey, Microsoft.Extensions.Caching.Memory.CacheItemPriority.Normal); return true; }
                // A budget equal to the required amount passes.
                if (user.TokenBudget.Value < balance) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Tokens below 1 are ignored. Users with no budget limit are skipped, whether found
        /// through the cache or through a null TokenBudget. The remaining budget is clamped at
        /// zero, so 30 tokens against a budget of 20 leaves 0.
        /// </summary>
        public static void ConsumeBalance(int userID, int tokens)
        {
            if (tokens < 1)
                return;

            string cachekey = $"nb{userID}";
            if (!WebCache.IsCacheNull(cachekey))
                return;

            using (IADBContext db = new IADBContext())
            {
                var user = db.Users.FirstOrDefault(x => x.userID == userID);
                if (user == null) { return; }
                if (!user.TokenBudget.HasValue) { return; }
                user.TokenBudget -= tokens;
                if (user.TokenBudget < 0) { user.TokenBudget = 0; }
                db.SaveChanges();
            }
        }

        public static void ResetDailyBalance()
        {
            using (IADBContext db = new IADBContext())
            {
                // Only enabled users that have both a budget and a daily allowance are considered.
                var users = db.Users.Where(q => q.TokenBudget.HasValue && q.Enabled && q.DailyTokens.HasValue).ToList();
                foreach (var user in users)
                {
                    // Budgets are raised to the daily allowance but never lowered. A budget of 30
                    // with a daily allowance of 100 becomes 100, while a budget of 150 stays as it
                    // is.
                    if (user.TokenBudget.Value < user.DailyTokens.Value)
                    {
                        user.TokenBudget = user.DailyTokens.Value;
                    }
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Counts each switch from whitespace to non-whitespace, so "  a  bc " gives 2.
        /// </summary>
        public static int CountWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            int wordCount = 0;
            bool inWord = false;

            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    inWord = false;
                }
                else if (!inWord)
                {
                    inWord = true;
                    wordCount++;
                }
            }

            return wordCount;
        }

        /// <summary>
        /// Reads prompt.Length unconditionally, so prompt must be non-null. Token and choice counts
        /// are stored only on success, and answer text only when trace is also set. The method
        /// returns the key generated by SaveChangesAsync.
        /// </summary>
        public static async Task<int> LogQuery(bool isSuccess, byte choiceCount, string prompt, string response, int totalTokens, int queryTokens, int responseTokens, int userID, bool trace = false, bool affectBalance = true)
        {
            using (IADBContext db = new IADBContext())
            {
                Query query = new Query()
                {
                    QuerySuccess = isSuccess,
                    QueryLength = prompt.Length,
                    dtCreated = DateTime.Now
                };

                if (isSuccess)
                {
                    query.ChoiceCount = choiceCount;
                    if (trace)
                    {
                        query.Answer = response;
                        query.AnswerLength = response.Length;
                    }
                    query.TotalTokens = totalTokens;
                    query.QueryTokens = queryTokens;
                    query.ResponseTokens = responseTokens;
                }

                if (userID > 0)
                {
                    query.userID = userID;
                    // Only response tokens are charged, not the total. ConsumeBalance uses its own
                    // context and saves before this query row is written.
                    if (affectBalance && responseTokens > 0)
                    {
                        BalanceHelper.ConsumeBalance(userID, responseTokens);
                    }
                }

                if (trace && userID > 0)
                {
                    // Prompt text is stored only for traced, identified users.
                    query.Text = prompt;
                }

                db.Queries.Add(query);
                await db.SaveChangesAsync();
                return query.queryID;
            }
        }

        /// <summary>
        /// Returns null for a missing or disabled user or engine, or when no valid master key links
        /// the user's mac to a provider serving this engine. The first matching key wins.
        /// </summary>
        public static string GetUserAPIKey(int userID, string engineUID)
        {
            using (IADBContext db = new IADBContext())
            {
                var user = db.Users.Where(q => q.userID == userID).FirstOrDefault();
                if (user == null)
                    return null;

                if (!user.Enabled)
                    return null;

                var engine = db.Engines.FirstOrDefault(x => x.ID == engineUID);
                if(engine == null) 
                    return null;
                if(!engine.Enabled) 
                    return null;

                var key = db.MasterKeys.Where(q => q.mac.Users.Any(x => x.userID == userID) && q.provider.Engines.Any(x => x.ID == engineUID) && q.Valid == true).FirstOrDefault();
                if (key == null)
                    return null;

                return key.Key;
            }
        }

        public static string GetRequestEngineUID(int userID, string requestKey)
        {
            // One leading slash is removed, so "/x" and "x" share a cache entry and a lookup.
            if(requestKey.StartsWith("/")) 
            {
                requestKey = requestKey.Substring(1);
            }

            var cachekey = $"smeuid_{userID}_{requestKey}";
            if(!WebCache.IsCacheNull(cachekey))
            { 
                return WebCache.GetCacheString(cachekey);
            }

            using (IADBContext db = new IADBContext())
            {
                var chatCommand = db.ChatCommands.FirstOrDefault(q => q.Keyword == requestKey && q.macs.Any(x => x.Users.Any(x => x.userID == userID)));
                // Misses are not cached, so an unknown keyword queries the database every time.
                if (chatCommand == null)
                    return null;
                var engineUID = chatCommand.engine.ID;
                WebCache.AddSlidingCache(engineUID, 1, cachekey, Microsoft.Extensions.Caching.Memory.CacheItemPriority.Normal);
                return engineUID;
            }
        }
    }
}
