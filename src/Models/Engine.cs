/*
 * An engine sits under one provider. Its string ID, a model name such as gpt-5-mini, is distinct
 * from the integer key engineID, which chats, chat commands and profiles store. MaxTokensReq may
 * be null.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class Engine
{
    public int engineID { get; set; }

    public string? ID { get; set; }

    public string? Name { get; set; }

    public string? Endpoint { get; set; }

    public string? RoleName { get; set; }

    public int? MaxTokensReq { get; set; }

    public bool Enabled { get; set; }

    public int providerID { get; set; }

    public virtual ICollection<ChatCommand> ChatCommands { get; set; } = new List<ChatCommand>();

    public virtual ICollection<Chat> Chats { get; set; } = new List<Chat>();

    public virtual ICollection<oaiProfile> oaiProfiles { get; set; } = new List<oaiProfile>();

    public virtual Provider provider { get; set; } = null!;
}
