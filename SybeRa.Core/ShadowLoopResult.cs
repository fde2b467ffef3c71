namespace SybeRa.Core;

using System.Collections.Generic;

/// <summary>Shadow outline loops, and whether a convex hull was used in their place.</summary>
public sealed record ShadowLoopResult(
    IReadOnlyList<IReadOnlyList<ShadowPoint>> Loops,
    bool UsedConvexHullFallback = false);
