/*
 * Roof drawing vocabulary: shape kind, target layer, each item's role, label style and mark kind.
 */
namespace SybeRa.Core;


public enum RoofDrawingKind { Circle, Polygon, Line, BandedText, PlainText }

public enum RoofDrawingLayer { Attribution, Height }

public enum RoofDrawingRole
{
    Disclaimer,
    PointMark,
    HighestMark,
    LowestMark,
    Leader,
    PointLabel,
    ExtremeLabel,
    SummaryLine
}

public enum RoofLabelStyle { Full, Sun, PerHundred, HeightOnly }

public enum RoofMarkKind { Point, Highest, Lowest }
