/*
 * Shadow drawing vocabulary: entity kind, item role, photo date source, text attachment point and
 * text entity type.
 */
using System;

namespace SybeRa.Core;


public enum ShadowDrawingKind { Polyline, Line, Text }

public enum ShadowDrawingRole
{
    HourShadow,
    HourLabel,
    Locus,
    Range,
    Note,
    North,
    HourLegend,
    RangeLegend
}

public enum ShadowPhotoDateKind { Unknown, Fetched, File }

public enum ShadowTextAttachment { BaselineLeft, BottomLeft, TopLeft }

public enum ShadowTextEntityKind { DbText, MText }
