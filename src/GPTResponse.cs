/*
 * Carries the result of one model call and times it: the clock starts at construction, and the
 * elapsed milliseconds are fixed by StopTimer or by the first read of TimeTaken.
 */
using Azure;
using Microsoft.Data.SqlClient;
using System;
using System.Security.Policy;
using System.Text.Json.Nodes;

namespace AssistantDLL7;

public class GPTResponse
{
    private long _timeStart;
    private int _timeTaken;

    public string FinishReason { get; set; } = "";

    public GPTResponse()
    {
        _timeStart = DateTime.Now.Ticks;
        ChatID = Guid.Empty;
        Response = "";
    }

    public string Response { get; set; }
    public bool Success { get; set; }
    public Guid ChatID { get; set; }
    public int QueryID { get; set; }
    public int TokensUsed { get; set; }
    public int InputTokens { get; set; }

    // Milliseconds
    /// <returns>The time taken to call the model in milliseconds.</returns>
    public int TimeTaken
    {
        get
        {
            // Zero means not yet measured, so a call under 1 ms is recomputed on each read; for
            // example 25,000,000 elapsed ticks divided by 10,000 ticks per ms gives 2500.
            if (_timeTaken == 0)
                _timeTaken = Convert.ToInt32((DateTime.Now.Ticks - _timeStart) / TimeSpan.TicksPerMillisecond);
            return _timeTaken;
        }
    }

    public void StopTimer()
    {
        if (_timeTaken == 0)
            _timeTaken = Convert.ToInt32((DateTime.Now.Ticks - _timeStart) / TimeSpan.TicksPerMillisecond);
    }
}
