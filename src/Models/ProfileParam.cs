/*
 * An extra named parameter of one oaiProfile, with a tag and a value that is stored as a decimal
 * despite the name ValueDouble.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class ProfileParam
{
    public int paramID { get; set; }

    public int profileID { get; set; }

    public string? ParamName { get; set; }

    public string? Tag { get; set; }

    public decimal? ValueDouble { get; set; }

    public virtual oaiProfile profile { get; set; } = null!;
}
