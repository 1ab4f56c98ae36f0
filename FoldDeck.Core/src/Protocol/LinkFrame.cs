namespace FoldDeck.Core.Protocol;

/// <summary>One link frame: its type, the header's flags byte and the payload that follows the 8-byte header.</summary>
public readonly record struct LinkFrame(MessageType Type, byte Flags, ReadOnlyMemory<byte> Payload);
