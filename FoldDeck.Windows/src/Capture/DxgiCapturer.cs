using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace FoldDeck.Windows.Capture;

/// <summary>
/// Desktop Duplication (DXGI) capturer for one display output.
///
/// Frames come as GPU textures; they are read by CopyResource into one
/// scratch texture owned here and the source frame is released immediately,
/// so at most one desktop frame is ever in flight. The caller must consume
/// the scratch texture before the next TryAcquire.
/// </summary>
public sealed class DxgiCapturer : IDisposable
{
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public IDXGIOutput1 Output { get; }
    public string GdiDeviceName { get; }
    public Rectangle DesktopBounds { get; }
    public int Width { get; }
    public int Height { get; }

    private IDXGIOutputDuplication? _duplication;
    private ID3D11Texture2D? _frame;
    private bool _disposed;
    private readonly object _gate = new();

    private DxgiCapturer(ID3D11Device device, ID3D11DeviceContext context,
        IDXGIOutput1 output, string gdiDeviceName, Rectangle bounds)
    {
        Device = device;
        Context = context;
        Output = output;
        GdiDeviceName = gdiDeviceName;
        DesktopBounds = bounds;
        Width = bounds.Width;
        Height = bounds.Height;
    }

    /// <summary>Primary display output (coordinate origin 0,0). Callers on
    /// secondary displays must use <see cref="Open"/> with the monitor's
    /// device name instead.</summary>
    public static DxgiCapturer OpenPrimary() => Open(null);

    /// <summary>Builds device+duplication for one output.
    /// Pass null for the primary display output (coordinate origin 0,0),
    /// otherwise the display's GDI device name.</summary>
    public static DxgiCapturer Open(string? gdiDeviceName)
    {
        using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint ai = 0; factory.EnumAdapters1(ai, out IDXGIAdapter1? adapter).Success; ai++)
        using (adapter)
        {
            for (uint oi = 0; adapter.EnumOutputs(oi, out IDXGIOutput? output).Success; oi++)
            using (output)
            {
                OutputDescription desc = output.Description;
                Rectangle desktop = Rectangle.FromLTRB(desc.DesktopCoordinates.Left,
                    desc.DesktopCoordinates.Top,
                    desc.DesktopCoordinates.Right,
                    desc.DesktopCoordinates.Bottom);
                // null = primary display (the only output with its coordinate
                // origin pinned to 0,0); otherwise match GDI's device name.
                bool matches = gdiDeviceName is null
                    ? desktop.X == 0 && desktop.Y == 0 && desc.AttachedToDesktop
                    : string.Equals(desc.DeviceName, gdiDeviceName, StringComparison.OrdinalIgnoreCase);
                if (!matches) continue;

                // Both output1 and the device are created only for the matching output, so the
                // loop's using blocks dispose only non-matching outputs and adapters. The instance
                // owns these.
                var output1 = output.QueryInterface<IDXGIOutput1>();
                (ID3D11Device device, ID3D11DeviceContext context) = CreateDevice(adapter);
                var instance = new DxgiCapturer(device, context, output1, desc.DeviceName, desktop);
                instance.StartDuplication();
                return instance;
            }
        }
        // The search reaches this point only when no output matched.
        throw new InvalidOperationException(gdiDeviceName is null
            ? "no primary display output found"
            : $"display output {gdiDeviceName} not found");
    }

    // Hardware device on the output's adapter with BGRA support (required for
    // duplicated BGRA frames) and video support. Multithread protection: the
    // recorder's worker thread and anything else sharing the device are not
    // thread-safe by default.
    private static (ID3D11Device, ID3D11DeviceContext) CreateDevice(IDXGIAdapter1 adapter)
    {
        FeatureLevel[] levels = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        Result r = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            levels, out ID3D11Device device, out ID3D11DeviceContext context);
        r.CheckError();
        // Devices that lack the interface leave protection off.
        using (var mt = device.QueryInterfaceOrNull<ID3D11Multithread>())
            mt?.SetMultithreadProtected(true);
        return (device, context);
    }

    private void StartDuplication()
    {
        lock (_gate)
        {
            // Any previous duplication is released first, because each output allows only one
            // duplication per device.
            _duplication?.Dispose();
            _duplication = Output.DuplicateOutput(Device);
        }
    }

    /// <summary>
    /// Acquire the next desktop frame. Returns true with the scratch texture
    /// holding the frame; false on timeout (nothing changed) or transient
    /// access loss (duplication re-created on the next call). The source
    /// frame is released before returning; consume the scratch texture
    /// before the next acquire.
    /// </summary>
    public bool TryAcquire(int timeoutMs, out ID3D11Texture2D? frame)
    {
        // The whole acquire runs under the lock, so Dispose on another thread waits for it (at most
        // timeoutMs) instead of releasing the duplication, context or device while they are in use.
        lock (_gate)
        {
            frame = null;
            if (_disposed) return false;
            // The duplication is read and used under the lock, so Dispose on another thread
            // cannot release it while an acquire is in progress.
            IDXGIOutputDuplication? dup = _duplication;
            if (dup is null)
            {
                // If rebuilding fails, the sleep of at most 250 ms keeps a caller in a tight loop from
                // spinning while the output is unavailable.
                try { StartDuplication(); dup = _duplication; }
                catch (SharpGenException) { Thread.Sleep(Math.Min(timeoutMs, 250)); return false; }
            }

            Result r = dup!.AcquireNextFrame((uint)timeoutMs, out OutduplFrameInfo info, out IDXGIResource resource);
            if (r == Vortice.DXGI.ResultCode.WaitTimeout) return false;
            // Access loss (for example a mode change or secure desktop) is not thrown. The duplication
            // is dropped, and the next call rebuilds it through the null check above.
            if (r == Vortice.DXGI.ResultCode.AccessLost || r == Vortice.DXGI.ResultCode.InvalidCall)
            {
                // Disposing under the lock keeps it from racing with Dispose, and setting the field to
                // null is what triggers the re-creation.
                _duplication?.Dispose(); _duplication = null;
                return false;
            }
            r.CheckError();

            try
            {
                // A frame whose present time and accumulated count are both zero carries only metadata
                // such as a pointer move, so the caller gets false; the finally block still releases
                // it.
                if (info.LastPresentTime == 0 && info.AccumulatedFrames == 0)
                    return false; // no new frame content beyond metadata
                // Present time is a QueryPerformanceCounter value, on the same clock as Stopwatch. For
                // example, with a frequency of 10,000,000, a gap of 166,000 ticks is 16.6 ms.
                LastPresentToAcquireMs = info.LastPresentTime > 0
                    ? (Stopwatch.GetTimestamp() - info.LastPresentTime) * 1000.0 / Stopwatch.Frequency
                    : double.NaN;
                using var texture = resource.QueryInterface<ID3D11Texture2D>();
                // The scratch texture is reused while size and format are unchanged. A mode change
                // that alters them disposes it and allocates a new one, so older references become
                // invalid.
                ID3D11Texture2D dst = EnsureFrameTexture(texture.Description);
                Context.CopyResource(dst, texture);
                frame = dst;
                return true;
            }
            finally
            {
                resource.Dispose();
                // ReleaseFrame runs even after an early return, because the next AcquireNextFrame
                // fails while a frame is still held. Its errors are swallowed so they cannot replace
                // the method's result.
                try { dup!.ReleaseFrame(); } catch (SharpGenException) { }
            }
        }
    }

    /// <summary>Delay from the most recently acquired frame's present to its
    /// acquisition, ms; NaN before the first frame.</summary>
    public double LastPresentToAcquireMs { get; private set; } = double.NaN;

    private ID3D11Texture2D EnsureFrameTexture(Texture2DDescription source)
    {
        if (_frame is not null)
        {
            Texture2DDescription d = _frame.Description;
            if (d.Width == source.Width && d.Height == source.Height && d.Format == source.Format)
                return _frame;
            _frame.Dispose();
        }
        var desc = new Texture2DDescription
        {
            Width = source.Width,
            Height = source.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = source.Format,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.Shared,
        };
        _frame = Device.CreateTexture2D(desc);
        return _frame;
    }

    public void Dispose()
    {
        // The duplication is torn down under the lock so that no new acquire starts afterwards.
        // Dependents are disposed before the device.
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _duplication?.Dispose();
            _duplication = null;
        }
        _frame?.Dispose();
        Output.Dispose();
        Context.Dispose();
        Device.Dispose();
    }
}
