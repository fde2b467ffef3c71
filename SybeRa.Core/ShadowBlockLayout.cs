/*
 * Wraps a day plan's items with one block placement at its base, or none if disabled.
 */
namespace SybeRa.Core;

public sealed record ShadowBlockLayout(
    IReadOnlyList<ShadowDrawingItem> Items, ShadowBlockPlacement Block)
{
    public static ShadowBlockLayout Create(ShadowDayPlan plan, bool makeBlocks)
    => new(plan.Items, makeBlocks
        ? new ShadowBlockPlacement(plan.BlockBase, plan.BlockBase, 1, 0) : null);
}
