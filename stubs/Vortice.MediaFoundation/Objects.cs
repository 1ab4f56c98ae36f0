// Stand-in for Vortice.MediaFoundation (no registry serves the real binding here): the Media
// Foundation COM objects FoldDeck's encoder calls. None is ever created on this PC, which has no
// encoder, so every member throws PlatformNotSupportedException.
using System.Collections;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>Key/value store behind transforms, media types, samples and activation objects.</summary>
public class IMFAttributes : ComObject
{
    public IMFAttributes(nint nativePtr) : base(nativePtr) { }

    public void Set(Guid key, uint value) => throw NoEncoder.Error();
    public void Set(Guid key, ulong value) => throw NoEncoder.Error();
    public void Set(Guid key, Guid value) => throw NoEncoder.Error();
    public Result GetUInt32(Guid key, out uint value) => throw NoEncoder.Error();
    public string GetString(Guid key) => throw NoEncoder.Error();
    public Guid GetGUID(Guid key) => throw NoEncoder.Error();
    public Result GetBlobSize(Guid key, out uint size) => throw NoEncoder.Error();
    public byte[] GetBlob(Guid key) => throw NoEncoder.Error();
}

/// <summary>A media type offered to or set on a transform stream.</summary>
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(nint nativePtr) : base(nativePtr) { }
}

/// <summary>One enumerated transform, not yet created.</summary>
public class IMFActivate : IMFAttributes
{
    public IMFActivate(nint nativePtr) : base(nativePtr) { }

    public T ActivateObject<T>() where T : ComObject => throw NoEncoder.Error();
}

/// <summary>What MFTEnumEx found; always empty here.</summary>
public sealed class IMFActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private readonly IMFActivate[] _items;

    public IMFActivateCollection(IMFActivate[] items) => _items = items;

    public IEnumerator<IMFActivate> GetEnumerator() => ((IEnumerable<IMFActivate>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

/// <summary>A Media Foundation transform (here: a video encoder).</summary>
public class IMFTransform : ComObject
{
    public IMFTransform(nint nativePtr) : base(nativePtr) { }

    public IMFAttributes? Attributes => throw NoEncoder.Error();
    public void GetStreamIDs(int inputIdsCount, int[] inputIds, int outputIdsCount, int[] outputIds) => throw NoEncoder.Error();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw NoEncoder.Error();
    public IMFMediaType GetInputAvailableType(int inputStreamId, int typeIndex) => throw NoEncoder.Error();
    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex) => throw NoEncoder.Error();
    public IMFMediaType GetOutputCurrentType(int outputStreamId) => throw NoEncoder.Error();
    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw NoEncoder.Error();
    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw NoEncoder.Error();
    public void ProcessMessage(TMessageType message, nuint param) => throw NoEncoder.Error();
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw NoEncoder.Error();
    public Result ProcessOutput(int flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status) => throw NoEncoder.Error();
}

/// <summary>The event queue of an asynchronous transform.</summary>
public class IMFMediaEventGenerator : ComObject
{
    public IMFMediaEventGenerator(nint nativePtr) : base(nativePtr) { }

    public IMFMediaEvent GetEvent(int flags) => throw NoEncoder.Error();
}

/// <summary>One event of an asynchronous transform.</summary>
public class IMFMediaEvent : ComObject
{
    public IMFMediaEvent(nint nativePtr) : base(nativePtr) { }

    public MediaEventTypes EventType => throw NoEncoder.Error();
    public Result Status => throw NoEncoder.Error();
}

/// <summary>Events a transform hands back with its output.</summary>
public class IMFCollection : ComObject
{
    public IMFCollection(nint nativePtr) : base(nativePtr) { }
}

/// <summary>Shares a D3D11 device with a hardware transform.</summary>
public class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(nint nativePtr) : base(nativePtr) { }

    public Result ResetDevice(ComObject device) => throw NoEncoder.Error();
}

/// <summary>A media sample: buffers plus time and attributes.</summary>
public class IMFSample : IMFAttributes
{
    public IMFSample(nint nativePtr) : base(nativePtr) { }

    public long SampleTime { get => throw NoEncoder.Error(); set => throw NoEncoder.Error(); }
    public long SampleDuration { get => throw NoEncoder.Error(); set => throw NoEncoder.Error(); }
    public void AddBuffer(IMFMediaBuffer buffer) => throw NoEncoder.Error();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw NoEncoder.Error();
}

/// <summary>A block of media data, in memory or on a DXGI surface.</summary>
public class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(nint nativePtr) : base(nativePtr) { }

    public int CurrentLength { get => throw NoEncoder.Error(); set => throw NoEncoder.Error(); }
    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw NoEncoder.Error();
    public void Unlock() => throw NoEncoder.Error();
}

/// <summary>The 2D view of a media buffer.</summary>
public class IMF2DBuffer : ComObject
{
    public IMF2DBuffer(nint nativePtr) : base(nativePtr) { }

    public int ContiguousLength => throw NoEncoder.Error();
}
