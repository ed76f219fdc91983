/*
 * One logged prompt and its answer. User and chat are both optional, so a query can stand outside
 * any chat. It records lengths, success and automatic flags, and token counts split into query and
 * response parts. It also holds temperature, top-p, both penalties and a stop sequence.
 * ChoiceCount is a byte, so it ranges from 0 to 255.
 */
using System;
using System.Collections.Generic;

namespace AssistantDLL7.Models;

public partial class Query
{
    public int queryID { get; set; }

    public int? userID { get; set; }

    public int? chatID { get; set; }

    public DateTime dtCreated { get; set; }

    public string? Text { get; set; }

    public string? PromptAid { get; set; }

    public int QueryLength { get; set; }

    public bool QuerySuccess { get; set; }

    public bool Automatic { get; set; }

    public byte? ChoiceCount { get; set; }

    public string? Answer { get; set; }

    public int? AnswerLength { get; set; }

    public int? TotalTokens { get; set; }

    public int? QueryTokens { get; set; }

    public int? ResponseTokens { get; set; }

    public decimal? Temperature { get; set; }

    public decimal? TopP { get; set; }

    public decimal? FreqPenalty { get; set; }

    public decimal? PresencePenalty { get; set; }

    public string? StopSequence { get; set; }

    public virtual Chat? chat { get; set; }

    public virtual User? user { get; set; }
}
