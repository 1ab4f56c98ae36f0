/*
 * Describes a monitor's role, size, density, refresh rate and source display, plus the pixel
 * rectangle it shows.
 */
using System.Text.Json.Serialization;

namespace FoldDeck.Core.Protocol
{
    public sealed record PxRect(int Left, int Top, int Right, int Bottom)
    {
        /// <summary>
        /// Derived from the edges and left out of JSON, e.g. Left 100 and Right 1380 give Width
        /// 1280.
        /// </summary>
        [JsonIgnore] public int Width  => Right - Left;
        [JsonIgnore] public int Height => Bottom - Top;
    }

    public sealed record MonitorSpec(
        string Id,
        MonitorRole Role,
        string Label,
        int WidthPx,
        int HeightPx,
        int DensityDpi,
        int RefreshHz,
        int SourceDisplayId,
        PxRect Viewport);
}
