/*
 * One value of a MetaField, held in nullable string, integer or XML columns, and shared with users
 * through a many-to-many link.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class MetaValue
{
    public int valueID { get; set; }

    public int mfID { get; set; }

    public string? valueString { get; set; }

    public int? valueInt { get; set; }

    public string? valueXML { get; set; }

    public virtual MetaField mf { get; set; } = null!;

    public virtual ICollection<User> users { get; set; } = new List<User>();
}
