/*
 * Lays out the map pages of a hazard PDF. It projects a photo placement's four corners into Web
 * Mercator coordinates normalized to 0..1, builds a tight detail extent and a broader one padded
 * by one kilometre, widens both to the map frame's aspect ratio, and picks the deepest tile zoom
 * whose tile count fits the planner limit. Cell and row records turn per-layer image results into
 * status text and decide whether a layer page is produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeRa.Core;

public sealed record HazardPdfExtent(double Left, double Top, double Right, double Bottom) {
 public double Width => Right - Left;
 public double Height => Bottom - Top;
 public LatLng Center => HazardPdfGeometry.LatLngAt((Left + Right) / 2, (Top + Bottom) / 2);
 /// <summary>
 /// Grows only the short side so that width over height equals aspect, keeping the center; a 0.2 by
 /// 0.1 extent with aspect 1 becomes 0.2 by 0.2.
 /// </summary>
 public HazardPdfExtent Fit(double aspect) { var w = Math.Max(Width, Height * aspect); var h = Math.Max(Height, Width / aspect); var x = (Left + Right) / 2; var y = (Top + Bottom) / 2; return new(x - w / 2, y - h / 2, x + w / 2, y + h / 2); }
}
public sealed record HazardPdfView(string Name, HazardPdfExtent Extent, HazardTileRange HazardRange, HazardTileRange BaseRange, string Error);
public sealed record HazardPdfFrame(double X, double Y, double Width, double Height);
public static class HazardPdfGeometry {
 public const double WorldMeters = 40075016.68557849;
 public static HazardPdfFrame MapFrame(HazardPdfPaper paper, double noteTop = 0, bool noData = false) {
  // Paper margins are removed, the frame top sits at least 120 below the page top, and s shrinks
  // the frame when a note pushes it down; for A4 with noteTop 0, s = (595.28-90-120)/385.28 = 1,
  // and s at or below 0.3 throws.
  var (w0, h0) = Paper(paper); var w = w0 - 42 - 208; var h = h0 - 36 - 174; var top = Math.Max(120, noteTop + (noData ? 44 : 12)); var s = Math.Min(1, (h0 - 90 - top) / h); if (s <= .3) throw new InvalidOperationException(UiText.Get("HazardPdfRules.Text001", Language.Japanese)); return new(28, top, w * s, h * s);
 }
 public static (double Width, double Height) Paper(HazardPdfPaper paper) => paper == HazardPdfPaper.A3 ? (1190.55, 841.89) : (841.89, 595.28);
 /// <summary>
 /// Dividing the zoom 17 pixel by the world's pixel width 256·2^17 gives x growing east and y
 /// growing south, both in 0..1.
 /// </summary>
 public static (double X, double Y) Point(LatLng p) { var q = HazardTilePlanner.WebPixel(p, 17); var side = 256 << 17; return (q.Left / side, q.Top / side); }
 /// <summary>
 /// Inverse of Point: y 0.5 gives latitude 0 and x 0.5 gives longitude 0.
 /// </summary>
 public static LatLng LatLngAt(double x, double y) => new(Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y))) * 180 / Math.PI, x * 360 - 180);
 public static IReadOnlyList<LatLng> Polygon(HazardPhotoPlacement placement) => [placement.ToLatLng(0,0), placement.ToLatLng(1,0), placement.ToLatLng(1,1), placement.ToLatLng(0,1)];
 public static IReadOnlyList<HazardPdfView> Views(HazardPhotoPlacement placement, HazardPdfPaper paper) {
  var points = Polygon(placement).Select(Point).ToArray(); var minX = points.Min(p=>p.X); var maxX=points.Max(p=>p.X); var minY=points.Min(p=>p.Y); var maxY=points.Max(p=>p.Y); var cx=(minX+maxX)/2; var cy=(minY+maxY)/2;
  // meter is the normalized length of 1000 m at the placement's center latitude, not of one metre.
  var centerLat = placement.ToLatLng(.5,.5).Lat; var metersPerUnit = WorldMeters * Math.Cos(centerLat * Math.PI / 180); var meter = 1000 / metersPerUnit;
  var f = MapFrame(paper); var aspect = f.Width/f.Height;
  // The corner bounding box is enlarged by 10% around its own center.
  var detail = new HazardPdfExtent(cx-(maxX-minX)*.55, cy-(maxY-minY)*.55, cx+(maxX-minX)*.55, cy+(maxY-minY)*.55).Fit(aspect);
  // Unlike the detail view, this box is centered on the placement's middle and reaches one
  // kilometre past its farthest corner on each axis.
  var c = Point(placement.ToLatLng(.5,.5)); var half = Math.Max(c.X-minX,maxX-c.X)+meter; var half2 = Math.Max(c.Y-minY,maxY-c.Y)+meter; var broad = new HazardPdfExtent(c.X-half,c.Y-half2,c.X+half,c.Y+half2).Fit(aspect);
  // The broad view's label carries its width and height in kilometres.
  return [View(UiText.Get("Document.Text011"), detail), View(UiText.Format("Document.Text030",broad.Width*WorldMeters*Math.Cos(broad.Center.Lat*Math.PI/180)/1000,broad.Height*WorldMeters*Math.Cos(broad.Center.Lat*Math.PI/180)/1000),broad)];
 }
 /// <summary>
 /// Hazard tiles are searched from zoom 17 and base tiles from 18; only a missing hazard range sets
 /// the view error.
 /// </summary>
 static HazardPdfView View(string n, HazardPdfExtent e) { var r=Choose(e,17,2); var b=Choose(e,18,2); return new(n,e,r,b,r==null?UiText.Get("Document.Text019"):null); }
 /// <summary>
 /// Extents that are non-finite, empty or outside 0..1 yield null; otherwise zooms are tried
 /// downward until the tile count fits MaxTiles.
 /// </summary>
 public static HazardTileRange? Choose(HazardPdfExtent extent, int maximum, int minimum) { if (!new[]{extent.Left,extent.Top,extent.Right,extent.Bottom}.All(double.IsFinite) || extent.Width<=0 || extent.Height<=0 || extent.Left<0 || extent.Top<0 || extent.Right>1 || extent.Bottom>1) return null; for (var z = maximum; z >= minimum; z--) { var r=Range(extent,z); if(r.Count<=HazardTilePlanner.MaxTiles) return r; } return null; }
 /// <summary>
 /// Tile indices are inclusive, so a right edge on a tile boundary adds no tile: at z 2, Left 0.3
 /// and Right 0.5 both give column 1.
 /// </summary>
 public static HazardTileRange Range(HazardPdfExtent e, int z) { double side = 1<<z; return new(z,(int)Math.Floor(e.Left*side),(int)Math.Floor(e.Top*side),(int)Math.Ceiling(e.Right*side)-1,(int)Math.Ceiling(e.Bottom*side)-1); }
 /// <summary>
 /// A quarter of the width in metres is rounded to the nearest 1, 2, 5 or 10 times a power of ten;
 /// 3400 m gives 2000.
 /// </summary>
 public static double ScaleMeters(HazardPdfExtent extent) { var target = extent.Width*WorldMeters*Math.Cos(extent.Center.Lat*Math.PI/180)*.25; var power = Math.Pow(10, Math.Floor(Math.Log10(target))); return new double[]{1,2,5,10}.Select(v=>v*power).OrderBy(v=>Math.Abs(v-target)).First(); }
}
/// <summary>
/// Without an error the text reports data or no data, varied by KyotoRemoved; with one, a server
/// message is used when ErrorCode is set.
/// </summary>
public sealed record HazardPdfCell(bool HasData, bool KyotoRemoved, string Error = null) { string errorCode; public string ErrorCode { get => errorCode; init => errorCode = value; } public static HazardPdfCell From(HazardLayerImage image) => new(image.HasData, image.KyotoRemoved, null); public string Text => Error==null ? HasData?UiText.Get("Document.Text020")+(KyotoRemoved?UiText.Get("Document.Text021"):""):KyotoRemoved?UiText.Get("Document.Text022"):UiText.Get("Document.Text023"):UiText.Format("Document.Text031",ErrorCode==null?UiText.LocalMessage(Error):ServerMessageText.For(ErrorCode,Error)); }
public sealed record HazardPdfRow(HazardLayer Layer, HazardPdfCell Close, HazardPdfCell Wide, string FileName) {
 public string CloseText { get { return Layer.IsUsable ? Close.Text : UiText.Format("Document.Text032", Layer.UnavailableReason); } }
 public string WideText { get { return Layer.IsUsable ? Wide.Text : UiText.Format("Document.Text032", Layer.UnavailableReason); } }
 /// <summary>
 /// A page is made only for a usable layer with at least one cell holding data and no error.
 /// </summary>
 public bool ShouldCreate => Layer.IsUsable && ((Close.HasData && Close.Error == null) || (Wide.HasData && Wide.Error == null));
}
