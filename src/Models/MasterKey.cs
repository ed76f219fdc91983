/*
 * One key string of a master account for one provider, with a Valid flag and an optional expiry.
 * Both navigations start null until they are set.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class MasterKey
{
    public int keyID { get; set; }

    public int macID { get; set; }

    public int providerID { get; set; }

    public string? Name { get; set; }

    public string? Key { get; set; }

    public bool Valid { get; set; }

    public DateTime dtCreated { get; set; }

    public DateTime? dtExpires { get; set; }

    public virtual MasterAccount mac { get; set; } = null!;

    public virtual Provider provider { get; set; } = null!;
}
