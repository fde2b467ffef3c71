using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SybeRa.Core;

namespace SybeRa;

public static class RibbonIcons
{
	/// <summary>
	/// Icons are drawn on a 32-unit canvas and scaled: 0.5 for 16 px, 1 for 32 px.
	/// </summary>
	private const double Canvas = 32;
	private static readonly Brush Orange = Solid(243, 137, 83);
	private static readonly Brush OrangeDark = Solid(199, 94, 49);
	private static readonly Brush Moss = Solid(52, 90, 77);
	private static readonly Brush LimeSoft = Solid(237, 245, 217);
	private static readonly Brush Lime = Solid(209, 229, 164);
	private static readonly Brush White = Solid(255, 255, 255);

	public static BitmapSource Render(RibbonIcon icon, int size)
	{
		// Only these sizes are drawn; any other throws.
		if (size is not (16 or 32))
			throw new ArgumentOutOfRangeException(nameof(size), size, "絵の大きさは 16 か 32 です。");
		var visual = new DrawingVisual();
		using (var context = visual.RenderOpen()) {
			context.PushTransform(new ScaleTransform(size / Canvas, size / Canvas));
			switch (icon) {
				case RibbonIcon.Paste:
					DrawPaste(context);
					break;
				case RibbonIcon.Login:
					DrawKey(context);
					break;
				case RibbonIcon.UserPage:
					DrawGlobe(context);
					break;
				case RibbonIcon.Shadow:
					DrawShadow(context);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(icon), icon, null);
			}
			context.Pop();
		}
		// At 96 DPI one unit is one pixel after scaling.
		var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
		bitmap.Render(visual);
		// Frozen so the bitmap can be shared and used from other threads.
		bitmap.Freeze();
		return bitmap;
	}

	private static void DrawPaste(DrawingContext context)
	{
		context.DrawRoundedRectangle(
			LimeSoft, MakePen(Moss, 2.4), new Rect(3, 3, 26, 26), 3, 3);
		context.DrawRectangle(Lime, null, new Rect(5, 5, 9, 8));
		context.DrawRectangle(Lime, null, new Rect(18, 18, 9, 9));
		context.DrawLine(
			MakePen(Moss, 1.4), new Point(4.5, 15), new Point(27.5, 15));
		context.DrawLine(
			MakePen(Moss, 1.4), new Point(16, 4.5), new Point(16, 27.5));
		context.DrawGeometry(
			Orange,
			MakePen(OrangeDark, 1.6),
			Triangle(new Point(16, 7), 18, 15));
	}

	private static void DrawKey(DrawingContext context)
	{
		var stem = MakePen(Moss, 4);
		stem.StartLineCap = PenLineCap.Round;
		stem.EndLineCap = PenLineCap.Round;
		context.DrawLine(stem, new Point(15, 16), new Point(28, 16));
		context.DrawLine(stem, new Point(24, 16), new Point(24, 22));
		context.DrawLine(stem, new Point(28.5, 16), new Point(28.5, 21));
		// A 6.4 dark ring under a 4.4 orange ring leaves a dark edge of (6.4 - 4.4) / 2 = 1 on
		// each side.
		context.DrawEllipse(White, MakePen(OrangeDark, 6.4), new Point(10, 16), 6, 6);
		context.DrawEllipse(null, MakePen(Orange, 4.4), new Point(10, 16), 6, 6);
	}

	private static void DrawGlobe(DrawingContext context)
	{
		var centre = new Point(16, 16);
		var outline = MakePen(Moss, 1.6);
		context.DrawEllipse(White, MakePen(Moss, 2.4), centre, 13, 13);
		context.DrawEllipse(null, outline, centre, 5.5, 13);
		context.DrawLine(outline, new Point(16, 3), new Point(16, 29));
		// Half-chord of the radius-13 outline at 6.5 from the centre: 13² - 6.5² = 169 - 42.25 =
		// 126.75, about 11.26, so the parallels at y 9.5 and 22.5 end on the circle.
		var parallelOffset = System.Math.Sqrt(126.75);
		context.DrawLine(
			outline,
			new Point(16 - parallelOffset, 9.5),
			new Point(16 + parallelOffset, 9.5));
		context.DrawLine(
			outline,
			new Point(16 - parallelOffset, 22.5),
			new Point(16 + parallelOffset, 22.5));
		context.DrawLine(
			MakePen(Orange, 2.6), new Point(3.5, 16), new Point(28.5, 16));
	}

	private static void DrawShadow(DrawingContext context)
	{
		context.DrawEllipse(Orange, MakePen(OrangeDark, 1.4), new Point(7, 7), 4, 4);
		var ground = new StreamGeometry();
		using (var geometry = ground.Open()) {
			geometry.BeginFigure(new Point(12, 13), true, true);
			geometry.LineTo(new Point(23, 13), true, false);
			geometry.LineTo(new Point(29, 27), true, false);
			geometry.LineTo(new Point(18, 29), true, false);
			geometry.LineTo(new Point(9, 20), true, false);
		}
		ground.Freeze();
		context.DrawGeometry(
			LimeSoft, MakePen(Solid(206, 67, 53), 2.2), ground);
		context.DrawRectangle(Moss, MakePen(Moss, 1), new Rect(10, 12, 11, 9));
	}

	/// <summary>
	/// Apex at top, base height below it. Example: apex (16, 7), width 18, height 15 gives a base
	/// from (7, 22) to (25, 22).
	/// </summary>
	private static Geometry Triangle(Point top, double width, double height)
	{
		var geometry = new StreamGeometry();
		using (var context = geometry.Open()) {
			context.BeginFigure(top, true, true);
			context.LineTo(
				new Point(top.X + width / 2, top.Y + height), true, false);
			context.LineTo(
				new Point(top.X - width / 2, top.Y + height), true, false);
		}
		geometry.Freeze();
		return geometry;
	}

	private static Pen MakePen(Brush brush, double thickness) => new(brush, thickness)
	{
		LineJoin = PenLineJoin.Round
	};

	private static Brush Solid(byte r, byte g, byte b)
	{
		var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
		brush.Freeze();
		return brush;
	}
}
