/*
 * Declares what a shadow host must provide: three ways to get building rows for a height, each
 * given the owning window, plus an optional north pick.
 */
using System.Collections.Generic;
using System.Windows;

namespace SybeRa
{
    public interface IShadowWindowHost
    {
        IReadOnlyList<ShadowBuildingRow> SelectBuildings(Window window, double heightM);
        IReadOnlyList<ShadowBuildingRow> PointBuilding(Window window, double heightM);
        IReadOnlyList<ShadowBuildingRow> RectangleBuilding(Window window, double heightM);
        double? PickNorth(Window window);
    }
}
