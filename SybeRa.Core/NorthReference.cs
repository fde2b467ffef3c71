/*
 * North options: true or magnetic reference, symbol drawing kind and style, and paper units.
 */
namespace SybeRa.Core;


public enum NorthReference { True, Magnetic }

public enum NorthSymbolKind { Line, Outline, Fill, Circle, Text }

public enum NorthSymbolStyle { ArrowN, CardinalCircle, CircleArrow, EightPointStar, ArrowKanji }

public enum PaperNorthUnit { Millimeters, Inches }
