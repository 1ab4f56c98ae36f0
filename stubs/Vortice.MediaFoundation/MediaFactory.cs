// Stand-in for Vortice.MediaFoundation (no registry serves the real binding here): the Media
// Foundation entry points FoldDeck's encoder calls, for a PC that has no encoder. Start-up and
// shut-down succeed, encoder enumeration finds none, and everything reachable only with an encoder
// throws PlatformNotSupportedException. A Windows build that streams references the real binding.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>The Media Foundation functions the encoder calls (MFStartup, MFTEnumEx, MFCreate*).</summary>
public static class MediaFactory
{
    /// <summary>Succeeds: there is nothing to start.</summary>
    public static Result MFStartup(bool lite) => Result.Ok;

    /// <summary>Succeeds: there is nothing to shut down.</summary>
    public static Result MFShutdown() => Result.Ok;

    /// <summary>Finds no transform of any category: this PC has no encoder.</summary>
    public static IMFActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo outputType)
        => new([]);

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw NoEncoder.Error();

    public static IMFMediaType MFCreateMediaType() => throw NoEncoder.Error();

    public static IMFSample MFCreateSample() => throw NoEncoder.Error();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw NoEncoder.Error();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex, bool bottomUpWhenLinear)
        => throw NoEncoder.Error();
}

/// <summary>The error of every call that needs an encoder this stand-in never has.</summary>
internal static class NoEncoder
{
    public static PlatformNotSupportedException Error() =>
        new("Media Foundation is not available in this build (Vortice.MediaFoundation stand-in): no video encoder.");
}
