/*
 * A provider groups its engines and the master keys issued for it, and both refer to it by
 * providerID.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class Provider
{
    public int providerID { get; set; }

    public string? Name { get; set; }

    public virtual ICollection<Engine> Engines { get; set; } = new List<Engine>();

    public virtual ICollection<MasterKey> MasterKeys { get; set; } = new List<MasterKey>();
}
