/*
 * Computes view boxes for a hazard drawing. Calculate gathers the corner points of the photo
 * orientation, each image's legend and caption, the note box and any caller-supplied text boxes.
 * It returns an axis-aligned box around them, padded by 15% of the photo's U length in X and Y.
 * Transform carries a box into another coordinate system through its eight corners, and FitToView
 * sizes a frame of a given aspect ratio around that result.
 */
namespace SybeRa.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>3 次元空間の直方体。Lower が各軸の最小、Upper が最大。</summary>
public sealed record HazardViewBounds(HazardVector3 Lower, HazardVector3 Upper);

/// <summary>表示座標系の視野。Center からの半マージンが Width/2 と Height/2 になる。</summary>
public sealed record HazardViewFrame(HazardVector3 Center, double Width, double Height);

/// <summary>
/// 図面を見やすくするための自動ズーム窓。
/// 写真グループ（4 コーナー）と図面レイアウト（凡例・キャプション・備考枠）の
/// 全点を包む直方体を、余白 15% を加えて返す。
/// </summary>
public static class HazardZoomWindow
{
    /// <summary>
    /// 表示座標の矩形を、縦横比
    /// （Width / Height = <paramref name="aspectRatio"/>）の枠に含むのに
    /// 必要な最小の枠を求める。中心は矩形の中心。余白の追加はしない。
    /// </summary>
    public static HazardViewFrame FitToView(
        HazardViewBounds bounds,
        Func<HazardVector3, HazardVector3> toDisplay,
        double aspectRatio)
    {
        // The box is transformed before sizing, because a rotating toDisplay can make the display
        // box larger than the original.
        var displayBounds = Transform(bounds, toDisplay);
        // Height is converted to an equivalent width so that the larger need wins. Example: a 10×8
        // box at aspect 2 gives max(10, 16) = 16, so the frame is 16×8.
        double size = Math.Max(
            displayBounds.Upper.X - displayBounds.Lower.X,
            (displayBounds.Upper.Y - displayBounds.Lower.Y) * aspectRatio);
        var center = (displayBounds.Lower + displayBounds.Upper) * 0.5;
        return new HazardViewFrame(center, size, size / aspectRatio);
    }

    /// <summary>直方体の全 8 コーナーを写した表示座標の軸平行包含直方体。</summary>
    public static HazardViewBounds Transform(
        HazardViewBounds bounds,
        Func<HazardVector3, HazardVector3> transform)
    {
        // Two choices per axis give 8 corners, and each corner is transformed before taking the
        // extremes.
        var corners = new[] { bounds.Lower.X, bounds.Upper.X }
            .SelectMany(_ => new[] { bounds.Lower.Y, bounds.Upper.Y },
                (x, y) => new { x, y })
            .SelectMany(a => new[] { bounds.Lower.Z, bounds.Upper.Z },
                (a, z) => transform(new HazardVector3(a.x, a.y, z)))
            .ToArray();
        return new HazardViewBounds(
            new HazardVector3(
                corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
            new HazardVector3(
                corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)));
    }

    /// <param name="textBounds">
    /// 備考枠などの寸法だけでは表現しきれない、
    /// 図面要素が実際に占める空間上の矩形を呼び出し側が与える余地。
    /// </param>
    public static HazardViewBounds Calculate(
        HazardOrientation photo,
        HazardDrawingLayout? layout = null,
        IEnumerable<HazardViewBounds>? textBounds = null)
    {
        // The photo orientation always contributes four points, so the Min and Max calls later
        // never see an empty list.
        var points = new List<HazardVector3>();
        AddOrientation(photo, points);
        if (layout != null)
        {
            foreach (var image in layout.Images)
            {
                AddOrientation(image.Legend, points);
                points.Add(image.Caption);
            }
            // 備考枠は U 方向だけを使う（V 方向の寸法は pt ベースの NoteHeight が担い、
            // 3 次元表示距離では意味を持たない）。
            var unitU = photo.U * (1.0 / photo.U.Length);
            points.Add(layout.NoteTop);
            points.Add(layout.NoteTop + unitU * layout.NoteWidth);
        }
        foreach (var bounds in textBounds ?? Array.Empty<HazardViewBounds>())
        {
            // 図面内文章の矩形は Lower と Upper の 2 点で包含範囲に含める。
            points.Add(bounds.Lower);
            points.Add(bounds.Upper);
        }
        // The margin is applied to X and Y only, and Z keeps the raw extent of the points.
        double margin = photo.U.Length * 0.15;
        return new HazardViewBounds(
            new HazardVector3(
                points.Min(p => p.X) - margin,
                points.Min(p => p.Y) - margin,
                points.Min(p => p.Z)),
            new HazardVector3(
                points.Max(p => p.X) + margin,
                points.Max(p => p.Y) + margin,
                points.Max(p => p.Z)));
    }

    private static void AddOrientation(HazardOrientation orientation, List<HazardVector3> points)
    {
        // These are the four corners of the parallelogram spanned by U and V from Origin.
        points.Add(orientation.Origin);
        points.Add(orientation.Origin + orientation.U);
        points.Add(orientation.Origin + orientation.V);
        points.Add(orientation.Origin + orientation.U + orientation.V);
    }
}
