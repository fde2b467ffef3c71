/*
 * Holds a text style's font and layout attributes and checks whether one matches a fixed plain
 * profile for a given language.
 */
using System;
using System.IO;

namespace SybeRa.Core;

public sealed record NorthTextStyle(
    string Typeface,
    string FileName,
    string BigFontFileName,
    bool Bold,
    bool Italic,
    int CharacterSet,
    int PitchAndFamily,
    double Width,
    double Height,
    double ObliqueAngle,
    bool Vertical,
    bool Shape,
    bool Backwards,
    bool UpsideDown);

public static class NorthTextStyles
{
    /// <summary>
    /// Every condition must hold; typeface, file extension and big-font name are compared
    /// case-insensitively, numbers exactly, so a width of 0.9999 or any nonzero oblique angle
    /// fails.
    /// </summary>
    public static bool Compatible(NorthTextStyle style, Language language = Language.Japanese)
        => string.Equals(style.Typeface, DocumentText.Typeface(language), StringComparison.OrdinalIgnoreCase)
           && !string.Equals(Path.GetExtension(style.FileName), ".shx", StringComparison.OrdinalIgnoreCase)
           && string.IsNullOrEmpty(style.BigFontFileName)
           && !style.Bold
           && !style.Italic
           && style.CharacterSet == DocumentText.CharacterSet(language)
           && style.PitchAndFamily == 49
           && style.Width == 1.0
           && style.Height == 0.0
           && style.ObliqueAngle == 0.0
           && !style.Vertical
           && !style.Shape
           && !style.Backwards
           && !style.UpsideDown;
}
