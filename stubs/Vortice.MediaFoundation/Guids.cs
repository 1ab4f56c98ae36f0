// Stand-in for Vortice.MediaFoundation (no registry serves the real binding here): the attribute
// keys and GUIDs FoldDeck's encoder uses, with the Windows SDK's values (mfapi.h, mftransform.h).
namespace Vortice.MediaFoundation;

/// <summary>Transform attributes.</summary>
public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");         // MF_TRANSFORM_ASYNC
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");   // MF_TRANSFORM_ASYNC_UNLOCK
    public static readonly Guid D3D11Aware = new("206b4fc8-fcf9-4c51-afe3-9764369e33a0");             // MF_SA_D3D11_AWARE
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3"); // MFT_FRIENDLY_NAME_Attribute
}

/// <summary>Media type attributes.</summary>
public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");              // MF_MT_MAJOR_TYPE
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");                // MF_MT_SUBTYPE
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");             // MF_MT_AVG_BITRATE
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");              // MF_MT_FRAME_SIZE
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");              // MF_MT_FRAME_RATE
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");          // MF_MT_INTERLACE_MODE
    public static readonly Guid AllSamplesIndependent = new("c9173739-5e56-461c-b713-46fb995cb95f");  // MF_MT_ALL_SAMPLES_INDEPENDENT
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");           // MF_MT_MPEG2_PROFILE
    public static readonly Guid MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");     // MF_MT_MPEG_SEQUENCE_HEADER
}

/// <summary>Sample attributes.</summary>
public static class SampleAttributeKeys
{
    public static readonly Guid CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");             // MFSampleExtension_CleanPoint
}

/// <summary>Major media types.</summary>
public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");                  // MFMediaType_Video
}

/// <summary>Video subtypes.</summary>
public static class VideoFormatGuids
{
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");                   // MFVideoFormat_NV12
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");                   // MFVideoFormat_H264
    public static readonly Guid Hevc = new("43564548-0000-0010-8000-00aa00389b71");                   // MFVideoFormat_HEVC
}

/// <summary>Transform categories.</summary>
public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");           // MFT_CATEGORY_VIDEO_ENCODER
}
