namespace FoldDeck.Core.Vdd;

/// <summary>Reads and sets how many virtual monitors the display driver presents.</summary>
public interface IVddPathSwitch
{
    /// <summary>How many of our virtual-monitor targets are present right now.</summary>
    int PresentTargets();

    /// <summary>Ask the driver for the given monitor count. <c>0</c> removes the Virtual Display
    /// on a fold; a positive count brings it back on an unfold.</summary>
    /// <param name="count">The requested monitor count.</param>
    int SetActiveCount(int count);

    /// <summary>Whether the last detach came back with the layout restored. Implementations
    /// that cannot tell report false.</summary>
    bool LastDetachRestoredLayout => false;
}
