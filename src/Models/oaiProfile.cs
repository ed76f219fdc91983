/*
 * A parameter profile for one engine, owned by a user or by no one when userID is null. It holds a
 * template, prefix and stop sequence, plus a nullable token limit and sampling values, and extra
 * ProfileParam rows. UID here is a string, unlike the Guid UID of Chat.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class oaiProfile
{
    public int profileID { get; set; }

    public string? UID { get; set; }

    public string? DisplayName { get; set; }

    public int engineID { get; set; }

    public int? userID { get; set; }

    public string? Template { get; set; }

    public string? Prefix { get; set; }

    public string? StopSequence { get; set; }

    public int? MaxTokens { get; set; }

    public decimal? Temperature { get; set; }

    public decimal? TopP { get; set; }

    public decimal? FreqPenalty { get; set; }

    public decimal? PresencePenalty { get; set; }

    public virtual ICollection<ProfileParam> ProfileParams { get; set; } = new List<ProfileParam>();

    public virtual Engine engine { get; set; } = null!;

    public virtual User? user { get; set; }
}
