using System.Drawing;

namespace FoldDeck.Windows.Display;

/// <summary>
/// One VDD monitor as <see cref="VirtualDisplayManager.CreateAsync"/> set it up: the slot it holds,
/// its GDI device name (\\.\DISPLAYn), where it sits on the desktop, and its mode.
/// </summary>
public sealed record VirtualDisplay(
    int SlotIndex,
    string GdiDeviceName,
    Rectangle DesktopBounds,
    int Width,
    int Height,
    int RefreshHz);
