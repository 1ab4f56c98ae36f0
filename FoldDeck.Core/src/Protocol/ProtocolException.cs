namespace FoldDeck.Core.Protocol;

/// <summary>The peer broke the link protocol; the session answers with an ERROR frame and closes.</summary>
public sealed class ProtocolException : Exception
{
    public ProtocolException(string message) : base(message) { }
}
