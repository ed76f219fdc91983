/*
 * Holds one line of conversation text and renders it, user text as is and other text on a new line
 * prefixed "API: ".
 */
using System;

namespace AssistantDLL7;

internal class ContextPiece
{
    public string Text = "";
    public bool FromUser;
    private DateTime dtCreated = DateTime.Now;

    public ContextPiece(string text, bool fromUser)
    {
        Text = text;
        FromUser = fromUser;
    }

    public string GetLine()
    {
        if (FromUser)
            return Text;

        return "\nAPI: " + Text;
    }
}
