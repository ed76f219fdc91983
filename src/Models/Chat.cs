/*
 * A chat belongs to one user and one engine through userID and engineID, groups its Query rows and
 * carries a Deleted flag. Its required navigations start null until they are loaded or set.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class Chat
{
    public int chatID { get; set; }

    public Guid UID { get; set; }

    public string? Title { get; set; }

    public DateTime dtCreated { get; set; }

    public int userID { get; set; }

    public int engineID { get; set; }

    public bool Deleted { get; set; }

    public virtual ICollection<Query> Queries { get; set; } = new List<Query>();

    public virtual Engine engine { get; set; } = null!;

    public virtual User user { get; set; } = null!;
}
