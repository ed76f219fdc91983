/*
 * Ties a keyword to one engine and links it many-to-many to master accounts through macs and their
 * cmds.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class ChatCommand
{
    public int cmdID { get; set; }

    public string? Keyword { get; set; }

    public int engineID { get; set; }

    public virtual Engine engine { get; set; } = null!;

    public virtual ICollection<MasterAccount> macs { get; set; } = new List<MasterAccount>();
}
