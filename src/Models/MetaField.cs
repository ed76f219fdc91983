/*
 * Defines a named field with a description and a regular expression mask; its values are MetaValue
 * rows.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class MetaField
{
    public int mfID { get; set; }

    public string? FieldName { get; set; }

    public string? Description { get; set; }

    public string? RegExpMask { get; set; }

    public virtual ICollection<MetaValue> MetaValues { get; set; } = new List<MetaValue>();
}
