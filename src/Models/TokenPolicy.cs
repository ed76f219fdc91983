/*
 * A named policy tied to a master account, a user, both or neither, since both IDs are nullable,
 * with a last-reset time.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class TokenPolicy
{
    public int policyID { get; set; }

    public string? Name { get; set; }

    public int? macID { get; set; }

    public int? userID { get; set; }

    public DateTime? dtLastReset { get; set; }

    public virtual MasterAccount? mac { get; set; }

    public virtual User? user { get; set; }
}
