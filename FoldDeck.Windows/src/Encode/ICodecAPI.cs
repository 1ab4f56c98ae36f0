/*
 * Managed COM binding for ICodecAPI, through which codec properties are queried and set, each
 * selected by a property GUID passed by reference.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FoldDeck.Windows.Encode;

// GUID 901db4c7-31ce-41a2-85dc-8fa0bf41b8da.

[ComImport]
[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecAPI
{
    /// <summary>
    /// Declaration order must match the native vtable order, and PreserveSig returns each raw
    /// HRESULT for the caller to check instead of throwing.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int IsSupported(ref Guid api);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int IsModifiable(ref Guid api);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetParameterRange(ref Guid api, [MarshalAs(UnmanagedType.Struct)] out Object valueMin,
        [MarshalAs(UnmanagedType.Struct)] out Object valueMax,
        [MarshalAs(UnmanagedType.Struct)] out Object steppingDelta);

    /// <summary>
    /// Returns a native pointer to the allowed values plus their count rather than marshalled
    /// objects.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetParameterValues(ref Guid api, out nint values, out uint valuesCount);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDefaultValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] out Object value);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] out Object value);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetValue(ref Guid api, [MarshalAs(UnmanagedType.Struct)] ref Object value);
}
