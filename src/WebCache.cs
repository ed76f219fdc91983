/*
 * Wraps one MemoryCache that the whole process shares. Entries are stored under string keys with
 * either a sliding lifetime, renewed on each read, or a fixed one counted from the time they are
 * stored. They are read back as raw objects, as strings or as ints.
 */
using Microsoft.Extensions.Caching.Memory;

namespace AssistantDLL7;

/// <summary>
/// Process-wide cache of lookups (user IDs, user records, sessions, engine UIDs, budget flags).
/// </summary>
static class WebCache
{
    private static readonly MemoryCache _cache = new(new MemoryCacheOptions());

    public static bool IsCacheNull(string key)
    {
        return _cache.Get(key) == null;
    }

    public static object? GetCache(string key)
    {
        return _cache.Get(key);
    }

    public static string? GetCacheString(string key)
    {
        return _cache.Get(key) as string;
    }

    /// <summary>
    /// Returns 0 for a missing key and for a value that is not an int, so a stored 0 cannot be told
    /// apart from absence.
    /// </summary>
    public static int GetCacheInt(string key)
    {
        return _cache.Get(key) is int value ? value : 0;
    }

    public static void AddSlidingCache(object value, int minutes, string key, CacheItemPriority priority = CacheItemPriority.Normal)
    {
        _cache.Set(key, value, new MemoryCacheEntryOptions { SlidingExpiration = TimeSpan.FromMinutes(minutes), Priority = priority });
    }

    public static void AddAbsoluteCache(object value, int minutes, string key)
    {
        _cache.Set(key, value, DateTimeOffset.Now.AddMinutes(minutes));
    }
}
