// Stand-in for Vortice.MediaFoundation (no registry serves the real binding here): the Media
// Foundation enums and structs FoldDeck's encoder uses, with the Windows SDK's values.
namespace Vortice.MediaFoundation;

/// <summary>MFT_ENUM_FLAG: which transforms MFTEnumEx lists.</summary>
[Flags]
public enum EnumFlag
{
    SyncMft = 0x1,
    AsyncMft = 0x2,
    Hardware = 0x4,
    SortAndFilter = 0x40,
}

/// <summary>MFT_MESSAGE_TYPE: messages for IMFTransform.ProcessMessage.</summary>
public enum TMessageType
{
    CommandFlush = 0x0,
    SetD3DManager = 0x2,
    NotifyBeginStreaming = 0x10000000,
    NotifyEndStreaming = 0x10000001,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>Media event types an asynchronous transform raises.</summary>
public enum MediaEventTypes
{
    Error = 1,
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

/// <summary>MFVideoInterlaceMode.</summary>
public enum VideoInterlaceMode
{
    Progressive = 2,
}

/// <summary>MFT_REGISTER_TYPE_INFO: a major type and subtype to enumerate by.</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER: one output stream's sample and events for ProcessOutput.</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public IMFCollection? Events;
}
