namespace SybeRa.Core;

/// <summary>
/// Builds the stitched cross mosaic the tool hands back to the modeller.
/// </summary>
public static class MosaicBuilder
{
    /// <summary>
    /// Composes the mosaic and assembles the metadata for it.
    ///
    /// Every tile has to share one pixel grid, or their pixels would land at mismatched
    /// ground positions. That is refused up front rather than composed wrongly.
    /// Best-effort metadata (roof heights, date range) belongs here rather than in the
    /// fetcher, which is reachable for single photos too.
    /// </summary>
    public static FetchedImage Build(
        LatLng center,
        SolarRange range,
        IReadOnlyList<FetchedImage> tiles)
    {
        PhotoCanvas.RequireSameGrid(tiles, range.SingleFallbackAdvice);

        double pixelSize = tiles[0].PixelSizeM;
        MosaicPlan plan;
        try
        {
            plan = MosaicLayout.Plan(
                tiles.Select(tile => new TileFrame(
                    tile.OriginEastingM!.Value, tile.OriginNorthingM!.Value, tile.WidthPx, tile.HeightPx)).ToArray(),
                range.Tiles,
                pixelSize,
                (int)Math.Round(range.EdgeMeters / pixelSize));
        }
        catch (InvalidOperationException ex)
        {
            throw new MosaicException(ex.Message);
        }

        byte[] png = PhotoCanvas.Compose(
            plan.WidthPx,
            plan.HeightPx,
            tiles.Select((tile, i) => new CanvasLayer(
                tile.ImageBytes, plan.Placements[i].X, plan.Placements[i].Y)).ToArray());

        // The composed image's own origin, in the same UTM Y-down pixel space as the
        // tiles around it. Back-solving from it puts each tile on the composed grid.
        double canvasE = tiles[0].OriginEastingM!.Value - plan.Placements[0].X * pixelSize;
        double canvasN = tiles[0].OriginNorthingM!.Value + plan.Placements[0].Y * pixelSize;
        var canvasRect = new PixelRect(0, 0, plan.WidthPx, plan.HeightPx);

        // Intersect with the canvas: a tile that hangs off the edge contributes nothing
        // outside the mosaic, and cannot go negative on the bounds check.
        var tileBoxes = tiles.Select((tile, i) => new UtmBox[]
        {
            UtmBox.FromPixels(
                new PixelRect(plan.Placements[i].X, plan.Placements[i].Y, tile.WidthPx, tile.HeightPx).Intersect(canvasRect),
                canvasE,
                canvasN,
                pixelSize),
        }).ToArray();

        (IReadOnlyList<HeightTable> heightTables, string heightTablesSource) =
            RoofHeights.Combine(tiles.Reverse(), tileBoxes.Reverse());

        return new FetchedImage(
            png,
            plan.WidthPx,
            plan.HeightPx,
            pixelSize,
            tiles.Average(tile => tile.GridConvergenceDeg),
            PhotoCanvas.WorstQuality(tiles),
            ImageryDates.Join(tiles.Select(tile => tile.ImageryDate)),

            tiles[0].Attribution,
            center,
            // Most constrained tile wins, the tool's strictest-binding rule.
            tiles.Select(tile => tile.Usage).Where(usage => usage is not null).MaxBy(usage => usage!.Used),
            canvasE,
            canvasN,
            tiles[0].UtmZone,
            Heights: heightTables,
            HeightsMissing: heightTablesSource,
            Source: tiles[0].Source,
            Layer: tiles[0].Layer)
        {
            FetchedAt = ShadowPhotoDates.LatestFetchedAt(tiles),
        };
    }
}
