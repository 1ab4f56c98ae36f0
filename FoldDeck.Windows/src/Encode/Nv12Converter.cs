using Vortice.Direct3D11;
using Vortice.DXGI;

namespace FoldDeck.Windows.Encode;

/// <summary>
/// Turns the captured BGRA desktop texture into the NV12 texture the encoder takes, on the GPU
/// with the D3D11 video processor (which also scales when the capture and encode sizes differ).
/// The NV12 texture is owned here and reused for every frame; the video processor and its views
/// are rebuilt only when a different source texture comes in (the capturer reallocates its
/// scratch texture on a mode change).
/// </summary>
internal sealed class Nv12Converter : IDisposable
{
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    private readonly ID3D11Texture2D _nv12;
    private readonly int _width;
    private readonly int _height;
    private readonly VideoProcessorStream[] _streams = new VideoProcessorStream[1];
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private ID3D11VideoProcessorInputView? _inputView;
    private ID3D11VideoProcessorOutputView? _outputView;
    private nint _source;

    public Nv12Converter(ID3D11Device device, ID3D11DeviceContext context, int width, int height)
    {
        _width = width;
        _height = height;
        _videoDevice = device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = context.QueryInterface<ID3D11VideoContext>();
        // The video processor writes through an output view, so the texture must be a render target.
        _nv12 = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None,
        });
    }

    /// <summary>Converts one frame; the returned texture stays valid until the next call.</summary>
    public ID3D11Texture2D Convert(ID3D11Texture2D bgra)
    {
        if (bgra.NativePointer != _source)
        {
            Bind(bgra);
        }

        _videoContext.VideoProcessorBlt(_processor!, _outputView!, 0, _streams).CheckError();
        return _nv12;
    }

    private void Bind(ID3D11Texture2D bgra)
    {
        ReleaseProcessor();
        Texture2DDescription source = bgra.Description;
        _enumerator = _videoDevice.CreateVideoProcessorEnumerator(new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = new Rational(1, 1),
            InputWidth = source.Width,
            InputHeight = source.Height,
            OutputFrameRate = new Rational(1, 1),
            OutputWidth = (uint)_width,
            OutputHeight = (uint)_height,
            Usage = VideoUsage.OptimalSpeed,
        });
        _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);
        _inputView = _videoDevice.CreateVideoProcessorInputView(bgra, _enumerator, new VideoProcessorInputViewDescription
        {
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 },
        });
        _outputView = _videoDevice.CreateVideoProcessorOutputView(_nv12, _enumerator, new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
        });
        _streams[0] = new VideoProcessorStream { Enable = true, InputSurface = _inputView };
        _source = bgra.NativePointer;
    }

    private void ReleaseProcessor()
    {
        _streams[0] = default;
        _inputView?.Dispose();
        _outputView?.Dispose();
        _processor?.Dispose();
        _enumerator?.Dispose();
        _inputView = null;
        _outputView = null;
        _processor = null;
        _enumerator = null;
        _source = 0;
    }

    public void Dispose()
    {
        ReleaseProcessor();
        _nv12.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
    }
}
