namespace FoldDeck.Core.Vdd;

/// <summary>
/// Instruction set produced by <see cref="VddTopologyPlanner"/>. The caller applies it: entries of
/// <see cref="KeepActive"/> keep their <c>active</c> flag (everything else is inactive), while
/// entries of <see cref="AddFromAll"/> are new paths lifted from the connected-but-inactive pool —
/// the platform fills each one's Ids from a complete known-good path (a clone with its
/// source/target 8-byte IDs replaced), never hand-building partial path structs.
/// </summary>
public sealed record CcdPlan(
    IReadOnlyList<int> KeepActive,
    IReadOnlyList<int> AddFromAll,
    bool NoChange,
    bool Satisfiable);
