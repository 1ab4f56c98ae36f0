/*
 * Wraps a Media Foundation video encoder transform that turns captured BGRA Direct3D 11 textures
 * into an H.264 or HEVC bitstream for a caller-supplied sink. Create looks for a hardware encoder
 * activation and then a software one, and the private constructor configures the chosen transform:
 * async unlock and event generator, DXGI device manager, codec API settings, output type before
 * input type, then the streaming messages. Encode converts each frame to NV12, wraps it as a DXGI
 * surface or a system-memory copy, and submits it. Output is then collected either by draining
 * synchronously or by pumping async events that carry need-input credits and have-output notices.
 * Emit copies each output sample, splits it with AnnexB, and keeps _lastConfig and
 * _keyframePending across calls; a static started flag, guarded by a lock, covers process-wide
 * startup and shutdown.
 */
using System.Runtime.InteropServices;
using FoldDeck.Core.Host;
using FoldDeck.Core.Video;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace FoldDeck.Windows.Encode;

/// <summary>
/// H.264 / HEVC encoder backed by a Media Foundation encoder MFT (hardware accelerated
/// when the GPU has one). The captured BGRA texture is color-converted to NV12 and fed to
/// the MFT as a DXGI surface, or copied to system memory for encoders without D3D11 input.
/// The encoded bitstream is split into parameter sets and frame data for the sink.
/// </summary>
public sealed class MediaFoundationEncoder : IDisposable
{
    //  MF error codes returned by ProcessOutput / GetEvent.
    private const int NoEventsAvailable = unchecked((int)0xC00D3E80);     // MF_E_NO_EVENTS_AVAILABLE
    private const int TransformNeedMoreInput = unchecked((int)0xC00D6D72);  // MF_E_TRANSFORM_NEED_MORE_INPUT
    private const int TransformStreamChange = unchecked((int)0xC00D6D61);  // MF_E_TRANSFORM_STREAM_CHANGE
    private const int TransformTypeNotSet = unchecked((int)0xC00D6D60);   // MF_E_TRANSFORM_TYPE_NOT_SET
    /// <summary>
    /// Passed to GetEvent so PumpEvents polls and returns at once when the queue is empty, instead
    /// of blocking the encode thread.
    /// </summary>
    private const int EventFlagNoWait = 0x00000001;                        // MF_EVENT_FLAG_NO_WAIT
    /// <summary>
    /// Either flag means the MFT allocates its own output samples, so ProduceOutput passes a null
    /// sample rather than allocating a buffer for each call.
    /// </summary>
    private const int OutputStreamProvidesSamples = 0x100;                 // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES
    private const int OutputStreamCanProvideSamples = 0x200;               // MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES

    private static readonly Guid LowLatencyAttribute = new("9c27891a-ed7a-40e1-88e8-b22727a024ee"); // MF_LOW_LATENCY
    private static readonly Guid Mf2DBufferGuid = new("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb");      // IID_IMF2DBuffer

    /// <summary>
    /// Process-wide flag, read and written only inside a lock on MfStartupGate, so concurrent
    /// Create or Probe calls start Media Foundation once.
    /// </summary>
    private static bool _mfStarted;
    private static readonly object MfStartupGate = new();

    private readonly IHostLog _log;
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IMFTransform _transform;
    private readonly IMFMediaEventGenerator? _events;
    private readonly IMFDXGIDeviceManager? _deviceManager;
    private readonly CodecApiClient _codecApi;
    private readonly Nv12Converter _converter;
    private readonly bool _async;
    private readonly bool _providesSamples;
    private readonly int _outputSampleSize;
    private readonly int _inputStreamId;
    private readonly int _outputStreamId;
    private readonly bool _useSystemMemoryInput;
    /// <summary>
    /// Created on the first system-memory copy at the encoder's own Width and Height, reused for
    /// every later frame, and released in Dispose.
    /// </summary>
    private ID3D11Texture2D? _staging;            // lazily created NV12 staging texture

    /// <summary>
    /// Reset to null on renegotiation, so the sequence-header fallback in Emit runs again when a
    /// sample arrives without in-band parameter sets.
    /// </summary>
    private byte[]? _lastConfig;                 // last parameter sets passed to the sink
    /// <summary>
    /// Need-input credits. Sync MFTs start at 1, and it never drops because Encode only spends
    /// credits when async. Async MFTs start at 0, gain one per TransformNeedInput event and lose
    /// one per submitted frame.
    /// </summary>
    private int _needInput;
    private int _inFlight;                       // samples handed to ProcessInput whose output has not come back yet
    /// <summary>
    /// RequestKeyframe and RenegotiateOutputType set this again, and only Emit clears it, when it
    /// sees a keyframe. Until then every Encode call re-sends the force-keyframe property.
    /// </summary>
    private bool _keyframePending = true;        // first frame is always an IDR
    private bool _disposed;

    public VideoCodec Codec { get; }
    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }
    /// <summary>
    /// SetBitrate updates this even when the encoder ignores the new value, so it reports the
    /// requested rate, not necessarily the active one.
    /// </summary>
    public int BitrateKbps { get; private set; }
    public string Name { get; }
    public bool IsHardware { get; }

    /// <summary>
    /// Only Create calls this. Stream IDs are resolved first because every later per-stream call
    /// takes them, and the media types must be accepted before streaming begins.
    /// </summary>
    private MediaFoundationEncoder(IHostLog log, ID3D11Device device, ID3D11DeviceContext context,
        IMFTransform transform, string name, VideoCodec codec, int width, int height, int fps,
        int bitrateKbps, bool hardware)
    {
        _log = log;
        _device = device;
        _context = context;
        _transform = transform;
        Codec = codec;
        Width = width;
        Height = height;
        Fps = fps;
        BitrateKbps = bitrateKbps;
        Name = name;
        IsHardware = hardware;

        // What the constructor made before a step fails (an encoder that refuses the media types,
        // say) is released here; Create then releases the transform.
        try
        {
            (_inputStreamId, _outputStreamId) = ResolveStreamIds(transform);
            // An encoder may expose no attribute store, so each attribute step below tolerates
            // null and then defaults to sync, system-memory input.
            IMFAttributes? attributes = transform.Attributes;

            _async = attributes is not null && TryGetUInt32(attributes, TransformAttributeKeys.TransformAsync) == 1;
            if (_async)
            {
                // Async MFTs reject calls until this unlock attribute is set to 1.
                attributes!.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
                // For async MFTs this event generator is the only route to need-input credits and
                // output, which PumpEvents reads.
                _events = transform.QueryInterface<IMFMediaEventGenerator>();
            }

            attributes?.Set(LowLatencyAttribute, 1u);

            bool d3dAware = attributes is not null && TryGetUInt32(attributes, TransformAttributeKeys.D3D11Aware) == 1;
            // The DXGI path is used only for a hardware encoder that declares D3D11 awareness. The
            // manager is reset with the capture device so the MFT reads the same textures the
            // converter writes.
            if (hardware && d3dAware)
            {
                _deviceManager = MediaFactory.MFCreateDXGIDeviceManager();
                _deviceManager.ResetDevice(device).CheckError();
                transform.ProcessMessage(TMessageType.SetD3DManager, (nuint)_deviceManager.NativePointer);
                _useSystemMemoryInput = false;
            }
            else
            {
                _useSystemMemoryInput = true;
            }

            // The return values are ignored, so an encoder lacking any of these properties is
            // still accepted.
            _codecApi = new CodecApiClient(transform);
            _codecApi.TrySetUInt32(CodecApiGuids.CommonRateControlMode, 0u); // CBR
            _codecApi.TrySetBool(CodecApiGuids.LowLatencyMode, true);
            _codecApi.TrySetBool(CodecApiGuids.CommonRealTime, true);

            // The output type goes first because encoder MFTs usually offer input types only once
            // the compressed output type is fixed.
            ConfigureOutputType();
            ConfigureInputType();

            // The codec API takes bits per second: 8000 kbps becomes 8,000,000. The long multiply
            // keeps large values from overflowing int before the cast.
            _codecApi.TrySetUInt32(CodecApiGuids.CommonMeanBitRate, (uint)(bitrateKbps * 1000L));
            // With no B-pictures, frames come out in submission order, with no reordering delay.
            _codecApi.TrySetUInt32(CodecApiGuids.MpvDefaultBPictureCount, 0);
            _codecApi.TrySetUInt32(CodecApiGuids.MpvGopSize, (uint)(fps * 4)); // GOP is 4 seconds

            OutputStreamInfo info = transform.GetOutputStreamInfo(_outputStreamId);
            _providesSamples = (info.Flags & (OutputStreamProvidesSamples | OutputStreamCanProvideSamples)) != 0;
            // Fallback when the MFT reports no size: 1920x1080 gives 2,073,600 bytes, while
            // 640x480 (307,200) is raised to the 1 MiB floor.
            _outputSampleSize = info.Size > 0 ? info.Size : Math.Max(width * height, 1 << 20);

            _converter = new Nv12Converter(device, context, width, height);

            // Both messages are sent only after both media types are set.
            transform.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
            transform.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);

            // Async encoders must first announce a TransformNeedInput event before Encode may
            // submit anything.
            _needInput = _async ? 0 : 1;
            _log.Info("encode", $"{name}: {AnnexB.CodecName(codec)} {width}x{height}@{fps} {bitrateKbps} kbps " +
                                $"({(hardware ? "hardware" : "software")}, {(_async ? "async" : "sync")}, " +
                                $"{(_useSystemMemoryInput ? "system memory" : "D3D11")} input)");
        }
        catch
        {
            // The transform itself is not released here; Create owns it and disposes it when the
            // constructor throws.
            _events?.Dispose();
            _deviceManager?.Dispose();
            throw;
        }
    }

    /// <summary>Starts Media Foundation once per process. Safe to call repeatedly.</summary>
    public static void EnsureMediaFoundation()
    {
        lock (MfStartupGate)
        {
            if (_mfStarted)
            {
                return;
            }

            // The flag is set only after MFStartup succeeds, so a failed startup is retried on the
            // next call.
            MediaFactory.MFStartup(true).CheckError();
            _mfStarted = true;
        }
    }

    /// <summary>
    /// Shuts Media Foundation down. Call once after every encoder has been disposed.
    /// </summary>
    public static void ShutdownMediaFoundation()
    {
        lock (MfStartupGate)
        {
            if (!_mfStarted)
            {
                return;
            }

            try
            {
                // Errors from MFShutdown are swallowed, and the flag is cleared either way, so a
                // later EnsureMediaFoundation starts again.
                MediaFactory.MFShutdown();
            }
            catch (SharpGenException)
            {
                // best effort during process teardown
            }

            _mfStarted = false;
        }
    }

    /// <summary>Probes which codecs have a usable encoder, hardware first.</summary>
    public static IReadOnlyList<string> ProbeSupportedCodecs(IHostLog log)
    {
        // Activations are released at once; only whether one exists is recorded. HEVC is searched
        // among hardware encoders only, H.264 among hardware and then software.
        EnsureMediaFoundation();
        var supported = new List<string>();

        if (FindEncoderByClass(VideoCodec.Hevc, hardware: true, out string hevcName, out IMFActivate? hevc))
        {
            hevc!.Dispose();
            supported.Add("hevc");
            log.Info("encode", $"HEVC hardware encoder: {hevcName}");
        }

        // Short-circuit: the software search runs only when no hardware H.264 encoder was found,
        // and it overwrites both out values.
        bool h264 = FindEncoderByClass(VideoCodec.Avc, hardware: true, out string h264Name, out IMFActivate? h264Activate) ||
                    FindEncoderByClass(VideoCodec.Avc, hardware: false, out h264Name, out h264Activate);
        if (h264)
        {
            h264Activate!.Dispose();
            supported.Add("avc");
            log.Info("encode", $"H.264 encoder: {h264Name}");
        }

        if (supported.Count == 0)
        {
            log.Warn("encode", "no H.264/HEVC encoder found on this PC");
        }

        return supported;
    }

    /// <summary>
    /// Reads the MFT's friendly name for logs and messages, returning "encoder" when the attribute
    /// cannot be read.
    /// </summary>
    private static string SafeFriendlyName(IMFAttributes attributes)
    {
        try
        {
            return attributes.GetString(TransformAttributeKeys.MftFriendlyNameAttribute);
        }
        catch (SharpGenException)
        {
            return "encoder";
        }
    }

    /// <summary>
    /// Builds an encoder for the given codec. Tries a hardware encoder first, then a software
    /// one (H.264 only); the first one that both activates and accepts the media types wins.
    /// </summary>
    public static MediaFoundationEncoder Create(IHostLog log, ID3D11Device device, ID3D11DeviceContext context,
        VideoCodec codec, int width, int height, int fps, int bitrateKbps)
    {
        EnsureMediaFoundation();
        // Clearing the low bit rounds odd sizes down to even, which NV12's half-resolution chroma
        // needs. 1365 becomes 1364, and 65 becomes 64 and passes, while 63 becomes 62 and throws.
        width = (width & ~1);
        height = (height & ~1);
        if (width < 64 || height < 64)
        {
            throw new ArgumentException($"encode size {width}x{height} is too small");
        }

        Exception? last = null;
        // Hardware is tried before software; HEVC stops before the software pass because no
        // software HEVC search is made.
        foreach (bool hardware in new[] { true, false })
        {
            if (!hardware && codec == VideoCodec.Hevc)
            {
                break;
            }

            if (!FindEncoderByClass(codec, hardware, out string name, out IMFActivate? activate))
            {
                continue;
            }

            IMFTransform? transform = null;
            try
            {
                // On success the transform's ownership passes to the new encoder; the activation
                // object is released in the finally block either way.
                transform = activate!.ActivateObject<IMFTransform>();
                return new MediaFoundationEncoder(log, device, context, transform, name, codec, width, height, fps,
                    bitrateKbps, hardware);
            }
            catch (Exception ex)
            {
                // Only the most recent failure is kept; it becomes the inner exception if no
                // encoder works.
                last = ex;
                log.Warn("encode", $"{name} could not be configured for {width}x{height}@{fps}: {ex.Message}");
                // The constructor has already released its own event generator and device manager;
                // this releases the transform it was given.
                transform?.Dispose();
            }
            finally
            {
                activate!.Dispose();
            }
        }

        throw new InvalidOperationException($"no usable {AnnexB.CodecName(codec)} encoder for {width}x{height}", last);
    }

    private static bool FindEncoderByClass(VideoCodec codec, bool hardware, out string name, out IMFActivate? activate)
    {
        name = null!;
        activate = null;
        Guid subtype = codec == VideoCodec.Hevc ? VideoFormatGuids.Hevc : VideoFormatGuids.H264;
        var outputType = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = subtype };
        // Hardware searches list hardware MFTs only; software searches include both sync and async
        // MFTs. SortAndFilter asks Media Foundation to order the results.
        EnumFlag flags = hardware
            ? EnumFlag.Hardware | EnumFlag.SortAndFilter
            : EnumFlag.SyncMft | EnumFlag.AsyncMft | EnumFlag.SortAndFilter;

        IMFActivateCollection collection;
        try
        {
            collection = MediaFactory.MFTEnumEx(
                TransformCategoryGuids.VideoEncoder, (uint)flags, null, outputType);
        }
        catch (SharpGenException)
        {
            return false;
        }

        using (collection)
        {
            // Only the first candidate in the returned order is kept; every other activation is
            // disposed at once.
            foreach (IMFActivate candidate in collection)
            {
                if (activate is null)
                {
                    activate = candidate;
                    name = SafeFriendlyName(candidate);
                }
                else
                {
                    candidate.Dispose();
                }
            }
        }

        return activate is not null;
    }

    /// <summary>
    /// Tries one profile after another, building a fresh media type for each attempt. The first
    /// type the MFT accepts ends the search; if all are rejected, the last encoder error becomes
    /// the inner exception.
    /// </summary>
    private void ConfigureOutputType()
    {
        // Pack puts width in the high 32 bits and height in the low: 1920x1080 packs as (1920 <<
        // 32) | 1080. The rate packs fps over 1, such as 60/1.
        unsafe void SetSize(IMFMediaType t) => t.Set(MediaTypeAttributeKeys.FrameSize, Pack(Width, Height));
        unsafe void SetRate(IMFMediaType t) => t.Set(MediaTypeAttributeKeys.FrameRate, Pack(Fps, 1));

        // High first for H.264, then Main (Main for HEVC); some encoders only accept their
        // own default, so fall back to no profile last.
        uint?[] profiles = Codec == VideoCodec.Hevc
            ? new uint?[] { 1u, null }
            : new uint?[] { 100u, 77u, null };

        SharpGenException? last = null;
        foreach (uint? profile in profiles)
        {
            using IMFMediaType type = MediaFactory.MFCreateMediaType();
            type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            type.Set(MediaTypeAttributeKeys.Subtype, Codec == VideoCodec.Hevc ? VideoFormatGuids.Hevc : VideoFormatGuids.H264);
            // The average bitrate is in bits per second, like the codec API value set later.
            type.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)(BitrateKbps * 1000L));
            SetSize(type);
            SetRate(type);
            type.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            // Zero, because compressed frames depend on earlier frames.
            type.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 0u);
            if (profile is { } p)
            {
                type.Set(MediaTypeAttributeKeys.Mpeg2Profile, p);
            }

            try
            {
                _transform.SetOutputType(_outputStreamId, type, 0);
                return;
            }
            catch (SharpGenException ex)
            {
                last = ex;
            }
        }

        throw new InvalidOperationException($"encoder rejected {AnnexB.CodecName(Codec)} {Width}x{Height}@{Fps}", last);
    }

    /// <summary>
    /// Walks the MFT's offered input types until GetInputAvailableType throws at the end of its
    /// list. Types whose subtype cannot be read, or that are not NV12, are skipped, as is any NV12
    /// type the MFT then rejects. If none is accepted, a plain NV12 type is built, and its
    /// rejection propagates to the constructor.
    /// </summary>
    private void ConfigureInputType()
    {
        unsafe void SetSize(IMFMediaType t) => t.Set(MediaTypeAttributeKeys.FrameSize, Pack(Width, Height));
        unsafe void SetRate(IMFMediaType t) => t.Set(MediaTypeAttributeKeys.FrameRate, Pack(Fps, 1));

        // Prefer an offered NV12 type so the MFT does not have to color-convert again.
        for (int index = 0; ; index++)
        {
            IMFMediaType offered;
            try
            {
                offered = _transform.GetInputAvailableType(_inputStreamId, index);
            }
            catch (SharpGenException)
            {
                break;
            }

            using (offered)
            {
                Guid subtype;
                try
                {
                    subtype = offered.GetGUID(MediaTypeAttributeKeys.Subtype);
                }
                catch (SharpGenException)
                {
                    continue;
                }

                if (subtype != VideoFormatGuids.NV12)
                {
                    continue;
                }

                // An offered type may lack size and rate, or hold other values, so they are
                // overwritten with the encoder's own.
                offered.Set(MediaTypeAttributeKeys.FrameSize, Pack(Width, Height));
                offered.Set(MediaTypeAttributeKeys.FrameRate, Pack(Fps, 1));
                offered.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                try
                {
                    _transform.SetInputType(_inputStreamId, offered, 0);
                    return;
                }
                catch (SharpGenException)
                {
                    continue;
                }
            }
        }

        using IMFMediaType type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        SetSize(type);
        SetRate(type);
        type.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        // Uncompressed NV12 frames are independent of each other, unlike the compressed output.
        type.Set(MediaTypeAttributeKeys.AllSamplesIndependent, 1u);
        _transform.SetInputType(_inputStreamId, type, 0);
    }

    /// <summary>
    /// The uint cast stops a negative int from sign-extending into the high half.
    /// </summary>
    private static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    /// <summary>
    /// MFTs with fixed stream IDs fail GetStreamIDs, hence the zero fallback. Only the first input
    /// and output stream are used.
    /// </summary>
    private static (int Input, int Output) ResolveStreamIds(IMFTransform transform)
    {
        try
        {
            var inputs = new int[1];
            var outputs = new int[1];
            transform.GetStreamIDs(1, inputs, 1, outputs);
            return (inputs[0], outputs[0]);
        }
        catch (SharpGenException)
        {
            return (0, 0);    // the common single-stream case
        }
    }

    /// <summary>
    /// A missing key returns null, which the constructor's == 1 checks treat as false.
    /// </summary>
    private static uint? TryGetUInt32(IMFAttributes attributes, Guid key)
    {
        return attributes.GetUInt32(key, out uint value).Success ? value : null;
    }

    /// <summary>Updates the target bitrate without tearing the pipeline down.</summary>
    public void SetBitrate(int bitrateKbps)
    {
        // An unchanged bitrate makes no codec API call.
        if (bitrateKbps == BitrateKbps)
        {
            return;
        }

        BitrateKbps = bitrateKbps;
        if (!_codecApi.TrySetUInt32(CodecApiGuids.CommonMeanBitRate, (uint)(bitrateKbps * 1000L)))
        {
            _log.Warn("encode", $"{Name} ignored bitrate change to {bitrateKbps} kbps");
        }
    }

    /// <summary>Requests an IDR on the next encoded frame (a client joined and must decode).</summary>
    public void RequestKeyframe() => _keyframePending = true;

    /// <summary>
    /// Encodes one captured BGRA frame and pushes every ready encoded frame to
    /// <paramref name="sink"/>. Returns false when the encoder was busy (the caller may
    /// simply skip this capture frame). Must be called from a single thread.
    /// </summary>
    public unsafe bool Encode(ID3D11Texture2D bgraFrame, long ptsMicros, Action<EncodedFrame> sink, int waitMs = 250)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Pumping first collects credits and output left over from earlier frames before deciding
        // whether this frame can be submitted.
        PumpEvents(sink);

        // While waiting, the thread sleeps 1 ms between pumps until a credit arrives or waitMs
        // (250 by default) passes. If time runs out, nothing is converted or submitted.
        if (_async && _needInput <= 0)
        {
            // Async MFTs only take input when they ask for it; give them a short window.
            long deadline = Environment.TickCount64 + waitMs;
            while (_needInput <= 0 && Environment.TickCount64 < deadline)
            {
                Thread.Sleep(1);
                PumpEvents(sink);
            }

            if (_needInput <= 0)
            {
                return false;
            }
        }

        // Conversion happens only after the encoder can take input, so skipped frames cost no GPU
        // work.
        ID3D11Texture2D nv12 = _converter.Convert(bgraFrame);

        if (_keyframePending)
        {
            // Set on every call while a keyframe is pending, since the flag is cleared only when
            // Emit actually sees one.
            _codecApi.TrySetUInt32(CodecApiGuids.VideoForceKeyFrame, 1u);
        }

        using IMFSample input = CreateInputSample(nv12, ptsMicros);
        _transform.ProcessInput(_inputStreamId, input, 0);
        // Counted in both modes; ProduceOutput takes one back for each output sample.
        _inFlight++;
        if (_async)
        {
            _needInput--;
            // Give this frame's output a brief chance to come out; the frame is never
            // dropped for it - whatever is late is collected by a later call.
            PumpFor(8, sink);
        }
        else
        {
            // A sync MFT is drained here until it needs more input, so its output reaches the sink
            // before Encode returns.
            DrainSync(sink);
        }

        return true;
    }

    /// <summary>Pumps async events without submitting a frame, so trailing output still arrives.</summary>
    public void PumpFor(int milliseconds, Action<EncodedFrame> sink)
    {
        // After Dispose this does nothing, so trailing pumps during teardown do not throw.
        if (_disposed)
        {
            return;
        }

        // A sync encoder has no events, because its output was already drained in Encode; it only
        // sleeps, so callers pacing on PumpFor keep the same timing.
        if (_events is null)
        {
            if (milliseconds > 0)
            {
                Thread.Sleep(milliseconds);
            }

            return;
        }

        long deadline = Environment.TickCount64 + milliseconds;
        PumpEvents(sink);
        // Polls every millisecond until every submitted frame has produced output or the window
        // ends.
        while (_inFlight > 0 && Environment.TickCount64 < deadline)
        {
            Thread.Sleep(1);
            PumpEvents(sink);
        }

        // Whatever is still in flight after the wait is collected in a later sample.
        int remaining = (int)(deadline - Environment.TickCount64);
        // If output arrived early, the rest of the window is still slept and pumped once more.
        // With an 8 ms window and output after 3 ms, it sleeps about 5 ms more.
        if (remaining > 0)
        {
            Thread.Sleep(remaining);
            PumpEvents(sink);
        }
    }

    private unsafe IMFSample CreateInputSample(ID3D11Texture2D nv12, long ptsMicros)
    {
        // Each frame gets a new sample, carrying one buffer: a tight system-memory copy or a DXGI
        // surface wrapping the NV12 texture.
        IMFSample sample = MediaFactory.MFCreateSample();

        IMFMediaBuffer buffer;
        if (_useSystemMemoryInput)
        {
            buffer = CopyToSystemMemory(nv12);
        }
        else
        {
            buffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, nv12, 0, false);
            // The estimate is NV12's size: 1920x1080 gives 1920*1080*3/2 = 3,110,400 bytes.
            buffer.CurrentLength = ContiguousLength(buffer, Width * Height * 3 / 2);
        }

        // The buffer reference is released once the sample holds it.
        using (buffer)
        {
            sample.AddBuffer(buffer);
        }

        sample.SampleTime = ptsMicros * 10;            // microseconds to 100-ns units
        // One frame's length in 100 ns units: 10,000,000 / 60 = 166,666. Math.Max keeps an fps of
        // 0 from dividing by zero.
        sample.SampleDuration = 10_000_000L / Math.Max(1, Fps);
        return sample;
    }

    private static int ContiguousLength(IMFMediaBuffer buffer, int fallback)
    {
        // IMF2DBuffer reports the true plane size; querying it avoids trusting CurrentLength.
        try
        {
            // Returns 0 when the buffer does not support the 2D buffer interface; then the
            // estimate passed by the caller is used.
            nint unk = buffer.QueryInterfaceOrNull(Mf2DBufferGuid);
            if (unk != 0)
            {
                using var buffer2D = new IMF2DBuffer(unk);
                return buffer2D.ContiguousLength;
            }
        }
        catch (SharpGenException)
        {
            // fall through to the estimate
        }

        return fallback;
    }

    /// <summary>Encoders without D3D11 input need the frame in system memory.</summary>
    private unsafe IMFMediaBuffer CopyToSystemMemory(ID3D11Texture2D nv12)
    {
        // A staging texture cannot be used by the GPU directly, so the converter's NV12 texture is
        // copied into it before the CPU maps it.
        _staging ??= _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)Width,
            Height = (uint)Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Vortice.DXGI.Format.NV12,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None,
        });

        _context.CopyResource(_staging, nv12);
        int total = Width * Height * 3 / 2;
        // Sized for tightly packed NV12, which is Width*Height luma bytes plus half that for
        // interleaved chroma.
        IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(total);

        MappedSubresource map = _context.Map(_staging, 0, MapMode.Read, MapFlags.None);
        try
        {
            buffer.Lock(out nint dest, out _, out _);
            try
            {
                // Repack row-by-row: staging rows are pitch-aligned, the encoder wants tight rows.
                byte* src = (byte*)map.DataPointer;
                byte* dst = (byte*)dest;
                int pitch = (int)map.RowPitch;
                // Luma: Height rows of Width bytes. With a mapped pitch of 2048 and Width 1920,
                // each row drops 128 bytes of padding.
                for (int row = 0; row < Height; row++)
                {
                    Buffer.MemoryCopy(src + (long)row * pitch, dst + (long)row * Width, Width, Width);
                }

                // The interleaved UV plane follows Height pitched rows in the mapping; it has
                // Height/2 rows of Width bytes (Width/2 U,V pairs).
                byte* srcUV = src + (long)pitch * Height;
                byte* dstUV = dst + (long)Width * Height;
                for (int row = 0; row < Height / 2; row++)
                {
                    Buffer.MemoryCopy(srcUV + (long)row * pitch, dstUV + (long)row * Width, Width, Width);
                }
            }
            finally
            {
                buffer.Unlock();
            }
        }
        finally
        {
            _context.Unmap(_staging, 0);
        }

        // Without the length set, the encoder would treat the buffer as empty.
        buffer.CurrentLength = total;
        return buffer;
    }

    /// <summary>Pulls every queued async event: need-input credits and produced output.</summary>
    private void PumpEvents(Action<EncodedFrame> sink)
    {
        // Sync encoders have no event generator; their output is collected by DrainSync instead.
        if (_events is null)
        {
            return;
        }

        while (true)
        {
            IMFMediaEvent? ev;
            try
            {
                // Loops until the queue reports no events. Any other GetEvent failure propagates
                // to the caller of Encode or PumpFor.
                ev = _events.GetEvent(EventFlagNoWait);
            }
            catch (SharpGenException ex) when (ex.ResultCode.Code == NoEventsAvailable)
            {
                break;
            }

            using (ev)
            {
                MediaEventTypes type = ev.EventType;
                if (type == MediaEventTypes.TransformNeedInput)
                {
                    _needInput++;
                }
                else if (type == MediaEventTypes.TransformHaveOutput)
                {
                    ProduceOutput(sink);
                }
                else if (type == MediaEventTypes.Error)
                {
                    // Event types other than these three are disposed and ignored.
                    throw new InvalidOperationException($"{Name} reported error {ev.Status}");
                }
            }
        }
    }

    /// <summary>
    /// A sync MFT only emits after input and drains until MF_E_TRANSFORM_NEED_MORE_INPUT.
    /// </summary>
    private void DrainSync(Action<EncodedFrame> sink)
    {
        // Repeats ProduceOutput until it reports that the MFT needs more input. Other failures
        // throw out of ProduceOutput's CheckError.
        do
        {
        }
        while (ProduceOutput(sink));
    }

    /// <summary>Collects one MFT output sample. Returns true when output or a renegotiation moved forward.</summary>
    private bool ProduceOutput(Action<EncodedFrame> sink)
    {
        // When the MFT does not allocate output, a new sample with a buffer of _outputSampleSize
        // bytes is made on each call.
        IMFSample? provided = null;
        if (!_providesSamples)
        {
            provided = MediaFactory.MFCreateSample();
            using IMFMediaBuffer memory = MediaFactory.MFCreateMemoryBuffer(_outputSampleSize);
            provided.AddBuffer(memory);
        }

        var outputBuffer = new OutputDataBuffer { StreamID = _outputStreamId, Sample = provided };
        Result result;
        try
        {
            // The call is wrapped because a failing HRESULT can arrive as an exception; the code
            // is then read from the caught exception instead.
            result = _transform.ProcessOutput(0, 1, ref outputBuffer, out _);
        }
        catch (SharpGenException ex)
        {
            result = ex.ResultCode;
        }

        // No output pending: the unused sample and any returned event collection are released, and
        // DrainSync stops.
        if (result.Code == TransformNeedMoreInput)
        {
            provided?.Dispose();
            outputBuffer.Events?.Dispose();
            return false;
        }

        // A format change or an unset type is renegotiated, and true is returned so the drain loop
        // calls ProcessOutput again with the new type.
        if (result.Code is TransformStreamChange or TransformTypeNotSet)
        {
            provided?.Dispose();
            outputBuffer.Events?.Dispose();
            RenegotiateOutputType();
            return true;
        }

        result.CheckError();
        outputBuffer.Events?.Dispose();

        // Prefers the sample the MFT filled or allocated, else the one allocated here.
        IMFSample? sample = outputBuffer.Sample ?? provided;
        if (sample is null)
        {
            return true;
        }

        using (sample)
        {
            // Clamped at zero, so extra output samples never drive the in-flight count negative.
            _inFlight = Math.Max(0, _inFlight - 1);
            Emit(sample, sink);
        }

        return true;
    }

    /// <summary>
    /// Accepts the MFT's first offered output type. The saved parameter sets and the keyframe state
    /// are reset so the new stream starts with fresh config and an IDR.
    /// </summary>
    private void RenegotiateOutputType()
    {
        using IMFMediaType current = _transform.GetOutputAvailableType(_outputStreamId, 0);
        _transform.SetOutputType(_outputStreamId, current, 0);
        _lastConfig = null;
        _keyframePending = true;
    }

    private void Emit(IMFSample sample, Action<EncodedFrame> sink)
    {
        using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
        buffer.Lock(out nint pointer, out _, out int length);
        byte[] data;
        try
        {
            data = new byte[length];
            Marshal.Copy(pointer, data, 0, length);
        }
        finally
        {
            buffer.Unlock();
        }

        if (data.Length == 0)
        {
            return;
        }

        // Converts 100 ns units back to microseconds: 166,666 becomes 16,666.
        long ptsMicros = sample.SampleTime / 10;
        AccessUnitSplit split = AnnexB.Split(data, Codec);
        // A frame counts as a keyframe if the bitstream says so or if the MFT marked the sample as
        // a clean point.
        bool keyframe = split.IsKeyframe || IsCleanPoint(sample);

        if (split.HasParameterSets)
        {
            byte[] config = split.ParameterSets.ToArray();
            // The array is replaced only when the bytes change; the config frame below is still
            // sent for every sample that carries parameter sets.
            if (_lastConfig is null || !config.AsSpan().SequenceEqual(_lastConfig))
            {
                _lastConfig = config;
            }

            sink(new EncodedFrame(Keyframe: true, Config: true, ptsMicros, _lastConfig));
        }
        else if (_lastConfig is null && TryReadSequenceHeader(out byte[] header))
        {
            // Used only while no config is known, for encoders that keep parameter sets in the
            // media type instead of in the bitstream.
            _lastConfig = header;
            sink(new EncodedFrame(Keyframe: true, Config: true, ptsMicros, _lastConfig));
        }

        if (keyframe)
        {
            _keyframePending = false;
        }

        // A sample holding only parameter sets produces just the config frame.
        if (split.Frame.Length > 0)
        {
            sink(new EncodedFrame(Keyframe: keyframe, Config: false, ptsMicros, split.Frame));
        }
    }

    private static bool IsCleanPoint(IMFSample sample)
    {
        // A missing attribute counts as not a clean point.
        return sample.GetUInt32(SampleAttributeKeys.CleanPoint, out uint value).Success && value == 1;
    }

    /// <summary>Fallback for encoders whose samples carry no in-band parameter sets.</summary>
    private bool TryReadSequenceHeader(out byte[] header)
    {
        // The header stays empty and false is returned when the output type has no sequence-header
        // blob or any Media Foundation call fails.
        header = [];
        try
        {
            using IMFMediaType current = _transform.GetOutputCurrentType(_outputStreamId);
            if (current.GetBlobSize(MediaTypeAttributeKeys.MpegSequenceHeader, out uint size).Success && size > 0)
            {
                header = current.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader);
                return header.Length != 0;
            }
        }
        catch (SharpGenException)
        {
        }

        return false;
    }

    public void Dispose()
    {
        // Repeated calls return at once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            // End of stream, flush and end streaming are sent in that order; an MFT that has
            // already failed or stopped may reject them, which is ignored so the releases below
            // still run.
            _transform.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero);
            _transform.ProcessMessage(TMessageType.CommandFlush, UIntPtr.Zero);
            _transform.ProcessMessage(TMessageType.NotifyEndStreaming, UIntPtr.Zero);
        }
        catch (SharpGenException)
        {
            // already gone / never streamed
        }

        // The transform is released before the device manager it was given.
        _converter.Dispose();
        _staging?.Dispose();
        _events?.Dispose();
        _transform.Dispose();
        _deviceManager?.Dispose();
    }
}
