#pragma warning disable CA1416

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using SybeRa.Core;

namespace SybeRa
{
    // AutoCAD defaults the background-fill colour to the drawing's paper colour, which is black on
    // dark-theme layouts; use white instead.
    internal static class DrawingTextMask
    {
        /// <summary>
        /// Gives a note a filled mask in the shared colour and scale, so the text stays readable
        /// over whatever lies beneath it.
        /// </summary>
        internal static void Apply(MText text)
        {
            text.BackgroundFill = true;
            text.UseBackgroundColor = DrawingTextBackground.UseBackgroundColor;
            text.BackgroundFillColor = Color.FromRgb(
                DrawingTextBackground.Red, DrawingTextBackground.Green, DrawingTextBackground.Blue);
            text.BackgroundScaleFactor = DrawingTextBackground.ScaleFactor;
        }
    }
}
