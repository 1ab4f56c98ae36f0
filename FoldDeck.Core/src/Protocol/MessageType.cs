namespace FoldDeck.Core.Protocol;

/// <summary>
/// Frame type, byte 2 of the frame header. The values are part of the wire format and must match
/// the phone's: 0x0_ handshake and link upkeep, 0x1_ streaming control (JSON payloads), 0x2_ binary
/// media and input. Never renumber; add new types at unused values.
/// </summary>
public enum MessageType : byte
{
    /// <summary>Phone → host, JSON <see cref="HelloMessage"/>.</summary>
    Hello = 0x01,
    /// <summary>Host → phone, JSON <see cref="Protocol.AuthChallenge"/>.</summary>
    AuthChallenge = 0x02,
    /// <summary>Phone → host, JSON <see cref="Protocol.AuthResponse"/>.</summary>
    AuthResponse = 0x03,
    /// <summary>Host → phone, JSON <see cref="Protocol.AuthResult"/>.</summary>
    AuthResult = 0x04,
    /// <summary>Either way, JSON <see cref="ErrorMessage"/>.</summary>
    Error = 0x05,
    /// <summary>Either way, <see cref="PingPacket"/>; the receiver echoes the payload in a Pong.</summary>
    Ping = 0x06,
    /// <summary>Echo of a Ping's payload.</summary>
    Pong = 0x07,
    /// <summary>Phone → host, JSON <see cref="TopologyMessage"/>.</summary>
    Topology = 0x10,
    /// <summary>Host → phone, JSON <see cref="MonitorReadyMessage"/>.</summary>
    MonitorReady = 0x11,
    /// <summary>Host → phone, JSON <see cref="MonitorRemovedMessage"/>.</summary>
    MonitorRemoved = 0x12,
    /// <summary>Phone → host, JSON <see cref="QualityReport"/>.</summary>
    Quality = 0x13,
    /// <summary>Host → phone, JSON <see cref="BitrateSetMessage"/>.</summary>
    BitrateSet = 0x14,
    /// <summary>Phone → host, JSON <see cref="ControlMessage"/>.</summary>
    Control = 0x15,
    /// <summary>Host → phone, JSON <see cref="TestPatternMessage"/> (check-only sessions).</summary>
    TestPattern = 0x16,
    /// <summary>Host → phone, <see cref="VideoPacket"/> header followed by the encoded frame.</summary>
    Video = 0x20,
    /// <summary>Phone → host, binary <see cref="TouchPacket"/>.</summary>
    Input = 0x21,
}
