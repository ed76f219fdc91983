/*
 * Stand-in for the TiktokenSharp package, which no registry here serves. It holds only the members
 * that AssistantDLL7 calls (GetEncoding, EncodingForModel, Encode) and hands the work on to the
 * served Tiktoken package, whose encodings ship inside its packages, so nothing is downloaded.
 */
using System.Collections.Concurrent;

namespace TiktokenSharp;

public class TikToken
{
    private static readonly ConcurrentDictionary<string, TikToken> _encodings = new();
    private readonly Tiktoken.Encoder _encoder;

    private TikToken(Tiktoken.Encoder encoder)
    {
        _encoder = encoder;
    }

    public static TikToken GetEncoding(string encodingName)
    {
        return _encodings.GetOrAdd(encodingName, name => new TikToken(Tiktoken.TikTokenEncoder.CreateForEncoding(name)));
    }

    public static TikToken EncodingForModel(string modelName)
    {
        return GetEncoding(Tiktoken.ModelToEncoding.For(modelName).Name);
    }

    public List<int> Encode(string text)
    {
        return _encoder.Encode(text).ToList();
    }
}
