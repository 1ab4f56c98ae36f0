namespace FoldDeck.Core.Vdd;

/// <summary>Reads what the OS is showing of the VDD right now.</summary>
public interface IVddDisplayProbe
{
    /// <summary>How many VDD monitors are active and in which modes.</summary>
    VddObservedState Observe();
}
