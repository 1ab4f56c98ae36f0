using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace FoldDeck.Windows.Encode;

/// <summary>
/// Sets CODECAPI properties on an encoder MFT through its <see cref="ICodecAPI"/>. Every set is
/// best effort: a transform without ICodecAPI, or one that refuses a property, makes the call
/// return false and the encoder carries on with its own default.
/// </summary>
internal sealed class CodecApiClient
{
    private readonly ICodecAPI? _api;

    public CodecApiClient(IMFTransform transform)
    {
        // The runtime callable wrapper queries the transform for ICodecAPI on the cast.
        _api = Marshal.GetObjectForIUnknown(transform.NativePointer) as ICodecAPI;
    }

    /// <summary>Sets a VT_UI4 property.</summary>
    public bool TrySetUInt32(Guid property, uint value) => TrySet(property, value);

    /// <summary>Sets a VT_BOOL property.</summary>
    public bool TrySetBool(Guid property, bool value) => TrySet(property, value);

    private bool TrySet(Guid property, object value)
    {
        if (_api is null)
        {
            return false;
        }

        try
        {
            return _api.SetValue(ref property, ref value) >= 0;
        }
        catch (COMException)
        {
            return false;
        }
    }
}
