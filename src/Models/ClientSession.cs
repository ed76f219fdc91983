/*
 * One user's session keyed by a Guid, with the client IP, creation time and an optional expiry.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class ClientSession
{
    public Guid sessionID { get; set; }

    public int userID { get; set; }

    public string? IP { get; set; }

    public DateTime dtCreated { get; set; }

    public DateTime? dtExpires { get; set; }

    public virtual User user { get; set; } = null!;
}
