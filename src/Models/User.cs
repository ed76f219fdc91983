/*
 * A user has a login and a token with their creation times, an Enabled flag and usage fields:
 * query count, last query, MaxTokens, TokenBudget and DailyTokens. The user owns chats, sessions,
 * queries, policies and profiles, and shares meta values many-to-many. Setting the mac navigation
 * is enough, because EF Core fills macID when the changes are saved.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class User
{
    public int userID { get; set; }

    public string? Login { get; set; }

    public string? Token { get; set; }

    public DateTime dtCreated { get; set; }

    public DateTime? dtTokenCreated { get; set; }

    public DateTime? dtLastLogin { get; set; }

    public DateTime? LastQuery { get; set; }

    public bool Enabled { get; set; }

    public bool Trace { get; set; }

    public int QCount { get; set; }

    public int MaxTokens { get; set; }

    public int? TokenBudget { get; set; }

    public int? DailyTokens { get; set; }

    /// <summary>
    /// macID is nullable, so a user may stand without a master account, and then mac is null.
    /// </summary>
    public int? macID { get; set; }

    public virtual ICollection<Chat> Chats { get; set; } = new List<Chat>();

    public virtual ICollection<ClientSession> ClientSessions { get; set; } = new List<ClientSession>();

    public virtual ICollection<Query> Queries { get; set; } = new List<Query>();

    public virtual ICollection<TokenPolicy> TokenPolicies { get; set; } = new List<TokenPolicy>();

    public virtual MasterAccount? mac { get; set; }

    public virtual ICollection<oaiProfile> oaiProfiles { get; set; } = new List<oaiProfile>();

    public virtual ICollection<MetaValue> values { get; set; } = new List<MetaValue>();
}
