namespace FoldDeck.Windows.Encode;

/// <summary>
/// The CODECAPI properties (codecapi.h) the encoder sets through <see cref="CodecApiClient"/>.
/// </summary>
internal static class CodecApiGuids
{
    public static readonly Guid CommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");   // CODECAPI_AVEncCommonRateControlMode, VT_UI4
    public static readonly Guid CommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");       // CODECAPI_AVEncCommonMeanBitRate, VT_UI4 (bits/s)
    public static readonly Guid CommonRealTime = new("143a0ff6-a131-43da-b81e-98fbb8ec378e");          // CODECAPI_AVEncCommonRealTime
    public static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");          // CODECAPI_AVLowLatencyMode, VT_BOOL
    public static readonly Guid MpvDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2"); // CODECAPI_AVEncMPVDefaultBPictureCount, VT_UI4
    public static readonly Guid MpvGopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");              // CODECAPI_AVEncMPVGOPSize, VT_UI4
    public static readonly Guid VideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");      // CODECAPI_AVEncVideoForceKeyFrame, VT_UI4
}
