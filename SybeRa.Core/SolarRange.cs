/*
 * Defines a fixed catalogue of area presets, each pairing an edge length in metres with a cell
 * size and optionally a square grid of separately fetched tiles. Derived properties turn these
 * into a fetch radius, tile spacing and farthest tile-centre offset. Static lookups search Choices
 * and return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SybeRa.Core;
public sealed record SolarRange(
    int EdgeMeters,
    double PixelSizeM,
    int Tiles = 1,
    double? TileRadius = null,
    double? TileStep = null)
{
    public const double RadiusLimitFactor = 1000d;
    public const double StepRatio = 0.96;
    public int EdgeMeters { get; init; } = EdgeMeters;
    public double PixelSizeM { get; init; } = PixelSizeM;
    public int Tiles { get; init; } = Tiles;
    public double? TileRadius { get; init; } = TileRadius;
    public double? TileStep { get; init; } = TileStep;
    public bool IsMosaic => Tiles > 1;
    public int FetchCount => Tiles * Tiles;
    /// <summary>
    /// A single tile covers half the edge, e.g. 100 m gives 50 m.
    /// </summary>
    public double RadiusM => IsMosaic ? TileRadiusM : EdgeMeters / 2d;
    public double TileRadiusM => TileRadius ?? PixelSizeM * RadiusLimitFactor;
    /// <summary>
    /// For a 0.25 m cell the radius is 250 m and the step 480 m, so neighbouring tiles overlap by
    /// 20 m.
    /// </summary>
    public double TileStepM => TileStep ?? Math.Round(2d * TileRadiusM * StepRatio, 6);
    /// <summary>
    /// Tile centres span symmetrically about the middle, e.g. 970 m with 2 tiles and a 480 m step
    /// gives ±240 m.
    /// </summary>
    public double MaxOffsetM => IsMosaic ? (Tiles - 1) / 2d * TileStepM : 0d;
    public double ZoneBoundaryMarginM => Math.Max(MosaicLayout.MinZoneBoundaryMarginM, EdgeMeters / 2d + 200d);
    public string Label => IsMosaic
        ? UiText.Format("SolarRange.Text001", EdgeMeters, PixelSizeM * 100d, FetchCount)
        : UiText.Format("SolarRange.Text002", EdgeMeters, PixelSizeM * 100d);
    /// <summary>
    /// Index 1 is the 200 m, 0.10 m preset, so reordering Choices changes the default.
    /// </summary>
    public static SolarRange Default => Choices[1];
    public static SolarRange FromEdgeMeters(int edgeMeters)
        => Choices.FirstOrDefault(choice => choice.EdgeMeters == edgeMeters);
    /// <summary>
    /// Cell size is matched after rounding to whole centimetres, so 0.25 m matches 25.
    /// </summary>
    public static SolarRange From(int edgeMeters, int pixelSizeCm)
        => Choices.FirstOrDefault(choice => choice.EdgeMeters == edgeMeters
            && (int)Math.Round(choice.PixelSizeM * 100d) == pixelSizeCm);
    public static IReadOnlyList<int> PixelSizesCm(int edgeMeters)
        => Choices.Where(choice => choice.EdgeMeters == edgeMeters)
            .Select(choice => (int)Math.Round(choice.PixelSizeM * 100d))
            .ToArray();
    public static IReadOnlyList<int> Edges => Choices
        .Select(choice => choice.EdgeMeters)
        .Distinct()
        .ToArray();
    // Largest single-tile preset with the same cell size, or the default preset
    // when none exists.
    public SolarRange SingleFallback => Choices
        .Where(choice => !choice.IsMosaic && Math.Abs(choice.PixelSizeM - PixelSizeM) < 1e-9)
        .OrderByDescending(choice => choice.EdgeMeters)
        .FirstOrDefault() ?? Default;
    public string SingleFallbackAdvice => UiText.Format("SolarRange.Text003", SingleFallback.EdgeMeters);
    public override string ToString() => Label;
    /// <summary>
    /// Order sets Default and the first-seen order of Edges; the 1450 m, 0.50 m entry overrides the
    /// 500 m radius with 375 m, giving a 720 m step.
    /// </summary>
    public static IReadOnlyList<SolarRange> Choices { get; } = new[]
    {
        new SolarRange(100, 0.10d, 1),
        new SolarRange(200, 0.10d, 1),
        new SolarRange(300, 0.25d, 1),
        new SolarRange(390, 0.10d, 2),
        new SolarRange(500, 0.25d, 1),
        new SolarRange(970, 0.25d, 2),
        new SolarRange(970, 0.50d, 1),
        new SolarRange(1450, 0.25d, 3),
        new SolarRange(1450, 0.50d, 2, 375d),
        new SolarRange(1930, 0.25d, 4),
        new SolarRange(1930, 0.50d, 2)
    };
}
