namespace FoldDeck.Core.Vdd;

/// <summary>Switches only tests set; all off in a normal run.</summary>
public static class VddTestHooks
{
    /// <summary>Makes <see cref="VddDetachProcedure"/> skip the strict apply and treat the fallback
    /// as having moved a display, so the restore path always runs.</summary>
    public static bool ForceRestoreTopology { get; set; }
}
