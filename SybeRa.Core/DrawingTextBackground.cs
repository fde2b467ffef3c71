/*
 * Fixed settings for text backgrounds: a 1.3 scale, white RGB, and background painting turned off.
 */
namespace SybeRa.Core;


public static class DrawingTextBackground
{
    public const double ScaleFactor = 1.3;
    public const byte Red = 255, Green = 255, Blue = 255;

    /// <summary>塗らない。</summary>
    public const bool UseBackgroundColor = false;
}
