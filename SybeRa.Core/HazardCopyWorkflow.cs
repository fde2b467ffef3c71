/*
 * Records for a copy request, the per-layer copy items, and the per-layer and combined copy
 * outcomes with their view bounds.
 */
using System.Collections.Generic;

namespace SybeRa.Core;

public sealed record HazardCopiesRequest(FetchedImage Source, HazardPasteRequest Selection, HazardPlaceTiles Tiles);
public sealed record HazardCopyItem(HazardLayer Layer,FetchedImage Source,ProcessedImage Photo,HazardVector3 Origin);
public sealed record HazardCopyOutcome<T>(HazardLayer Layer,HazardPasteOutcome<T> Outcome,HazardViewBounds Bounds);
public sealed record HazardCopiesOutcome<T>(IReadOnlyList<HazardCopyOutcome<T>> Copies,HazardViewBounds Bounds);
