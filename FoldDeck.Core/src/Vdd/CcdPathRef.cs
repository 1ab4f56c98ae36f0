namespace FoldDeck.Core.Vdd;

/// <summary>
/// One display path in a canonical DISPLAYCONFIG CCD blob, reduced to identity: which source
/// (adapter LUID + source id) it lights, which target (adapter LUID + target id) it reaches, and
/// whether it's the Virtual Display Driver's.
///
/// Why only identity and no more:
/// - See <c>ccd_integration.rs</c> — preserving the persisted blob's topology-id header and the
///   targets' description dwords but re-timing paths against CURRENT_TOPOLOGY truncated the
///   re-persisted blob mid-path; UpdateDisplayConfig never picked up the timing, and the VDD
///   silently stayed inactive after a fold while the application redirected to it anyway.
/// - So the pure planners work from (source, target, IsVdd, target availability) and produce
///   explicit instructions; the platform caller turns an instruction into real path data by
///   cloning a complete known-good path of the blob (keeps real mode-info table indexes,
///   descriptions and flags) and replacing only the pair of 8-byte source/target IDs. That
///   replacement preserves the blob's exact original length.
/// </summary>
public readonly record struct CcdPathRef(
    bool IsVdd,
    bool TargetAvailable,
    long SourceAdapter,
    uint SourceId,
    long TargetAdapter,
    uint TargetId)
{
    /// <summary>
    /// Source and Target are tuples so the planner can keep them in hash sets; two paths collide
    /// only when both the adapter and the id match.
    /// </summary>
    public (long Adapter, uint Id) Source => (SourceAdapter, SourceId);
    /// <summary>
    /// Same pairing for the target side. An adapter id alone never identifies a target, because one
    /// adapter carries several target ids.
    /// </summary>
    public (long Adapter, uint Id) Target => (TargetAdapter, TargetId);
}
