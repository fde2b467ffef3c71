/*
 * Eight crop grips: four edges, then four corners.
 */
using System.Runtime.CompilerServices;

namespace SybeRa.Core;


public enum CropGrip
{
    Left,
    Top,
    Right,
    Bottom,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}
