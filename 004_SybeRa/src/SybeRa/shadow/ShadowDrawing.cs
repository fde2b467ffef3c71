using System;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;
using Autodesk.AutoCAD.Runtime;
using AcadRegion = Autodesk.AutoCAD.DatabaseServices.Region;

namespace SybeRa;

/// <summary>
/// 一日分の作図内容。一日は切り離して再作図できる単位。
/// </summary>
internal sealed record ShadowDrawnDay(
    ShadowDayInput Input, ShadowDayPlan Plan, string Handle)
{
    internal int ShadowLines => Plan.Items.Count(
        i => i.Role == ShadowDrawingRole.ShadowLine);

    internal int RangeLines => Plan.Items.Count(
        i => i.Role == ShadowDrawingRole.RangeLine);
}

/// <summary>
/// この日、太陽の出ている時刻が一つも見つからなかった。使えない入力であって、
/// 通信などの失敗ではない。
/// </summary>
internal sealed class ShadowNoSunException : Exception
{
}
