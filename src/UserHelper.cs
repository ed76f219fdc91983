/*
 * Resolves a token, or a user name seen by an external service, to a numeric user ID and checks
 * that the user exists and is enabled. Each lookup is cached in WebCache under a prefixed key.
 * Authenticate chains GetUserID (token to ID) and GetUserRecord (ID to a UserRecord read from the
 * Users table), so both cache layers are checked before the database. AuthenticateByService maps a
 * service name and user name through a MetaField named after the service and a MetaValue whose
 * valueInt holds the linked user ID, creating placeholder rows the first time they are seen.
 * Failures are reported as negative return values, not exceptions.
 */
using AssistantDLL7.Models;

namespace AssistantDLL7;
internal static class UserHelper
{
    internal const string ConnectionString = "metadata=res://*/IADBModel.csdl|res://*/IADBModel.ssdl|res://*/IADBModel.msl;provider=System.Data.SqlClient;provider connection string=\"Data Source=lpc:.;Integrated Security=True;Connect Timeout=30;initial catalog=IADB\"";

    /// <summary>
    /// Returns null when no user row exists, or when enabledOnly is true and the user is disabled.
    /// Only valid records are cached, so a missing user is looked up in the database again on every
    /// call. A disabled user's record is cached and filtered on each read, and enabledOnly has no
    /// effect on what is stored.
    /// </summary>
    public static UserRecord? GetUserRecord(int userID, bool enabledOnly = true)
    {
        var cacheKey = $"urec_{userID}";
        UserRecord? ret;

        if (!WebCache.IsCacheNull(cacheKey))
            ret = (UserRecord)WebCache.GetCache(cacheKey);
        else
        {
            ret = new UserRecord(userID);
            if (!ret.Valid)
                return null;
            WebCache.AddAbsoluteCache(ret, 1, cacheKey);
        }

        // A cached record keeps the Enabled value read when it was built, so a change in the
        // database is seen only once the cache entry is gone.
        return enabledOnly && !ret.Enabled ? null : ret;
    }

    /// <summary>
    /// Returns -1 when no user has this token, and misses are not cached. FirstOrDefault yields 0
    /// when nothing matches, so an ID of 0 is treated as not found.
    /// </summary>
    internal static int GetUserID(string token)
    {
        var cacheKey = $"uid_{token}";
        if (!WebCache.IsCacheNull(cacheKey))
            return (int)WebCache.GetCache(cacheKey);

        using var db = new IADBContext(ConnectionString);
        var userID = db.Users.Where(q => q.Token == token).Select(q => q.userID).FirstOrDefault();
        if (userID == 0)
            return -1;

        WebCache.AddSlidingCache(userID, 3, cacheKey);
        return userID;
    }

    /// <summary>
    /// Authenticates a user by token
    /// </summary>
    /// <param name="token"></param>
    /// <returns>-2 if user is disabled, -1 if user not found, otherwise userID </returns>
    public static int Authenticate(string token)
    {
        var userID = GetUserID(token);
        if (userID < 0)
            return -1;

        // GetUserRecord runs with enabledOnly false, so that a disabled user's record comes back
        // and is told apart from a missing one below.
        var rec = GetUserRecord(userID, false); // <- caching is handled here
        if (rec == null)
            return -1;

        if (!rec.Valid || !rec.Enabled)
            return -2; // user disabled

        return userID;
    }

    /// <summary>
    /// Returns the linked user ID, or -1 when the name is new or not yet linked to a user, or -3
    /// when the linked ID has no user row, or -2 when that user is disabled. Only successful results
    /// are cached, keyed by both service UID and user name.
    /// </summary>
    public static int AuthenticateByService(string serviceUID, string userName)
    {
        var cacheName = $"suid_{serviceUID}_{userName}";
        if (!WebCache.IsCacheNull(cacheName))
            return (int)WebCache.GetCache(cacheName);

        using var db = new IADBContext(ConnectionString);

        // this metafield is holding a number as a key for userID as seen from the service
        var serviceUIDField = db.MetaFields.FirstOrDefault(q => q.FieldName == serviceUID + "_uid");
        // The first call for a new service creates its "<serviceUID>_uid" field and saves it at
        // once, so that mfID holds the stored row's key before it is used below.
        if (serviceUIDField == null)
        {
            serviceUIDField = new MetaField
            {
                FieldName = serviceUID + "_uid",
                Description = "User ID as seen by " + serviceUID + " service"
            };
            db.MetaFields.Add(serviceUIDField);
            db.SaveChanges();
        }
        var mfID = serviceUIDField.mfID;

        // now find for the desired user if it has a record
        var serviceUIDvalue = serviceUIDField.MetaValues.FirstOrDefault(x => x.mf.mfID == mfID && x.valueString == userName);
        // A user name seen for the first time gets a row with valueInt -1, which marks it as
        // waiting for a link. Every call returns -1 until that value is set to a positive user ID.
        if (serviceUIDvalue == null) // not found, create record and return not found
        {
            serviceUIDvalue = new MetaValue
            {
                mfID = mfID,
                valueString = userName,
                valueInt = -1
            };
            db.MetaValues.Add(serviceUIDvalue);
            db.SaveChanges();
            return -1;
        }


        if (serviceUIDvalue.valueInt == null || serviceUIDvalue.valueInt < 1) // record found but not merged yet, username unknown        
            return -1;

        // here serviceUIDvalue.valueInt is a valid userID, fetch the user and its rights
        var rec = GetUserRecord(serviceUIDvalue.valueInt.Value, false);
        if (rec == null)
            return -3;

        if (!rec.Valid || !rec.Enabled)
            return -2; // user disabled

        WebCache.AddSlidingCache(serviceUIDvalue.valueInt.Value, 1, cacheName);
        return serviceUIDvalue.valueInt.Value;
    }

}

/// <summary>
/// Loads Trace and Enabled for one user when constructed. Valid is true only if a matching row was
/// found; otherwise all three flags stay false.
/// </summary>
public class UserRecord
{
    public bool Trace { get; private set; }
    public bool Enabled { get; private set; }
    public bool Valid { get; private set; }

    public UserRecord(int userID)
    {
        Valid = false;
        using var db = new IADBContext(UserHelper.ConnectionString);
        var ret = db.Users.Where(q => q.userID == userID).FirstOrDefault();
        if (ret == null)
            return;

        Trace = ret.Trace;
        Enabled = ret.Enabled;
        Valid = true;
    }

    /// <summary>
    /// Works like the ID constructor but matches on Token. If several rows share a token, the first
    /// one returned is used.
    /// </summary>
    public UserRecord(string token)
    {
        Valid = false;
        using var db = new IADBContext(UserHelper.ConnectionString);
        var ret = db.Users.Where(q => q.Token == token).FirstOrDefault();
        if (ret == null)
            return;

        Trace = ret.Trace;
        Enabled = ret.Enabled;
        Valid = true;
    }
}
