/*
 * Groups users, provider keys, token policies and chat commands. Users, keys and policies store
 * the integer key macID, while macUID is a separate Guid.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class MasterAccount
{
    public int macID { get; set; }

    public Guid macUID { get; set; }

    public string? Name { get; set; }

    public DateTime dtCreated { get; set; }

    public virtual ICollection<MasterKey> MasterKeys { get; set; } = new List<MasterKey>();

    public virtual ICollection<TokenPolicy> TokenPolicies { get; set; } = new List<TokenPolicy>();

    public virtual ICollection<User> Users { get; set; } = new List<User>();

    public virtual ICollection<ChatCommand> cmds { get; set; } = new List<ChatCommand>();
}
