using DocumentFormat.OpenXml.ExtendedProperties;
using Microsoft.Data.SqlClient;
using AssistantDLL7.Models;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;

namespace AssistantDLL7;

static class Constants
{
    // OpenAI Model Strings - Updated: 9/4/2025

    // Latest/Recent Models:
    // GPT - 4o - Model or version: gpt-4o — refreshed default
    // GPT - 4o mini - Model or version: gpt-4o-mini — cost - efficient
    // o3 - Model or version: o3 — deep-reasoning tier (released April 16 2025)
    // o4 - mini - Model or version: o4 - mini — fast reasoning tier (released April 16 2025)
    // GPT-5 Series (Released August 2025):
    // GPT-5 - Model or version: gpt-5-2025-08-07
    // GPT-5-mini - Model or version: gpt-5-mini-2025-08-07  
    // GPT-5-nano - Model or version: gpt-5-nano-2025-08-07
    // GPT-5-chat-latest - Model or version: gpt-5-chat-latest

    // Legacy Models:
    // Legacy compare: GPT-4 Turbo - Model or version gpt-4 - turbo-2024-... (replaced by GPT-4o May 13 2024)
    // GPT-3.5 Turbo - Model or version: gpt-3.5-turbo — still live but superseded; slated for deprecation in November 2025
    internal const string GPTModelCurrent = "gpt-4o";

    internal static readonly Guid NoChat = Guid.Parse("11111111111111111111111111111111");

    internal const string ConnStringRaw = "Data Source=lpc:.;Integrated Security=True;Connect Timeout=30;initial catalog=IADB";
    internal const string ConnString = @"metadata=res://*/IADBModel.csdl|res://*/IADBModel.ssdl|res://*/IADBModel.msl;provider=System.Data.SqlClient;provider connection string=""Data Source=lpc:.;Integrated Security=True;Connect Timeout=30;initial catalog=IADB""";
}
