namespace SybeRa.Core;


/// <summary>
/// One building's highest and lowest roof points, plus its slopes where the user's points gave any.
/// A building made of several roof surfaces is summed up once, not surface by surface.
/// </summary>
public sealed record RoofBuildingExtremes(
	string Name,
	RoofExtremePoint Highest,
	RoofExtremePoint Lowest,
	IReadOnlyList<RoofSlope>? Slopes = null)
{
	/// <summary>
	/// The building's line of extremes, with its name.
	/// </summary>
	/// <returns>The line.</returns>

	public override string ToString() => RoofExtremeText.Line(this, true);
}

/// <summary>
/// The lowest and highest roof points of each roofed building. <b>The pair is the unit</b>: two
/// buildings in one frame are never merged into one minimum and one maximum.
/// </summary>
public static partial class RoofExtremes
{
	/// <summary>
	/// Each building's highest and lowest roof points, together with its slopes where there is
	/// something to say about them.
	/// </summary>
	/// <param name="image">The picture the heights are read from.</param>
	/// <param name="points">The user's own points; all of them, not only the marks that made it in.</param>
	/// <param name="headingDeg">The view behind the frame, clockwise from north.</param>
	/// <param name="frame">The frame on the picture.</param>
	/// <param name="groundM">The ground height; <c>null</c> where the drawing has no ground.</param>
	/// <param name="minShare">The smallest share of a building's points.</param>
	/// <returns>One pair per named building.</returns>

	public static IReadOnlyList<RoofBuildingExtremes> Compute(FetchedImage image,
			IReadOnlyList<RoofPoint> points, double headingDeg, CropFrame frame,
			double? groundM, double minShare = 0.05)
	{
		// With no frame, no points or no height tables there is nothing to measure, and the result
		// is empty.
		if (frame is null || points is null || points.Count == 0 || image.Heights is not { Count: > 0 } tables)
		{
			return [];
		}

		var keys = new List<RoofBuildingKey>();
		var faceContacted = new HashSet<RoofFaceKey>();
		var sourcesHit = new HashSet<(int Table, int Face)>();
		// slopes is indexed in step with points, and slopes[i] is read below for points[i], so
		// both must keep the same order and count.
		var slopes = RoofFaces.SlopeOncePerFace(image, points, headingDeg, frame, groundM is not null);
		var slopesByKey = new Dictionary<RoofBuildingKey, List<RoofSlope>>();
		var seams = RoofSeamMap.For(tables);

		// Which buildings, which faces and which source units the user's points touch.

		for (var i = 0; i < points.Count; i++)
		{
			var point = points[i];
			// Points outside the frame contribute no building, face, source or slope.
			if (!RoofHeights.InFrame(point, image.WidthPx, image.HeightPx, headingDeg, frame))
			{
				continue;
			}

			if (RoofHeights.Locate(image, point.X, point.Y, groundM is not null) is { } at)
			{
				// Recording the source lets a small face still count in Scan when a point landed
				// on it through another table.
				if (seams.SourceOf(tables, at.Table, at.Cell) is { } source)
				{
					sourcesHit.Add(source);
				}
			}

			var building = RoofFaces.BuildingAt(image, point.X, point.Y, groundM is not null);
			if (building is { } found)
			{
				// First-touched order is kept, and it fixes which building is named A, B and so
				// on.
				if (!keys.Contains(found))
				{
					keys.Add(found);
				}
			}

			if (RoofFaces.KeyAt(image, point.X, point.Y, groundM is not null) is { } key)
			{
				faceContacted.Add(key);
			}

			// A slope is kept only when its point also lies on a building.
			if (slopes[i].Slope is { } slope && building is { } holder)
			{
				if (!slopesByKey.TryGetValue(holder, out var list))
				{
					slopesByKey[holder] = list = [];
				}

				list.Add(slope);
			}
		}

		var result = new List<RoofBuildingExtremes>();
		foreach (var key in keys)
		{
			// One Best spans all parts, so a building's extremes are taken across its whole
			// extent.
			var best = new Best();
			foreach (var part in RoofFaces.PartsOf(image, key))
			{
				Scan(image, tables, seams, part, headingDeg, frame, groundM, minShare, faceContacted, sourcesHit, best);
			}

			// A building with no qualifying cell is dropped. Names use result.Count, so they stay
			// consecutive without gaps.
			if (best.Highest is { } high && best.Lowest is { } low)
			{
				// Each closure holds the values of the cell that set it; they run only here.
				result.Add(new RoofBuildingExtremes(
						RoofExtremeText.Name(result.Count), high(), low(),
						slopesByKey.TryGetValue(key, out var said) ? said : null));
			}
		}

		return result;
	}

	/// <summary>
	/// Adds the marks, the consolidated extreme lines and the slope lines to the set of roof annotations.
	/// </summary>
	/// <returns>The annotations with what was found added, or the annotations as they came in.</returns>

	public static RoofAnnotations AddTo(RoofAnnotations roof, FetchedImage image, double headingDeg,
			CropFrame frame, IReadOnlyList<RoofPoint> points, RoofLabelStyle style, double? groundM)
	{
		// Without marks the roof is returned untouched, and Compute is never run.
		if (roof.Marks.Count == 0 || frame is null)
		{
			return roof;
		}

		var buildings = Compute(image, points, headingDeg, frame, groundM);

		if (buildings.Count == 0)
		{
			return roof;
		}

		// Names appear in mark labels only when there is more than one building.
		var named = buildings.Count > 1;
		var marks = new List<RoofMark>();
		foreach (var building in buildings)
		{
			foreach (var (extreme, kind) in new[] { (building.Highest, RoofMarkKind.Highest), (building.Lowest, RoofMarkKind.Lowest) })
			{
				var (x, y) = RoofHeights.ToOutputMm(extreme.X, extreme.Y, image.WidthPx, image.HeightPx, headingDeg, frame, image.PixelSizeM);
				marks.Add(new RoofMark(x, y, RoofExtremeText.Label(kind, extreme.HeightM, named ? building.Name : null), kind));
			}
		}

		var slopesLines = RoofExtremeText.SlopeDrawingLines(buildings, style);

		return roof with
		{
			ExtremeMarks = marks,
			ExtremeLines = RoofExtremeText.DrawingLines(buildings),
			SlopeLines = slopesLines.Count > 0 ? slopesLines : null,
		};
	}

	/// <summary>
	/// Looks through one part of a building for its highest and lowest roof cells inside the frame.
	/// A cell counts where it is the cell the heights are read from at its centre, and its face
	/// belongs to the building with at least <paramref name="minShare"/> of it, or the user's points
	/// touched that face or its source.
	/// </summary>

	private static void Scan(FetchedImage image, IReadOnlyList<HeightTable> tables, RoofSeamMap seams,
			RoofBuildingPart part, double headingDeg, CropFrame frame, double? groundM, double minShare,
			HashSet<RoofFaceKey> faceContacted, HashSet<(int Table, int Face)> sourcesHit, Best best)
	{
		var table = tables[part.Table];
		// The negated test also rejects a NaN pixel size, not just zero or negative.
		if (table.Columns <= 0 || !(image.PixelSizeM > 0))
		{
			return;
		}

		// Where the table's top-left sits, in metres east and south of the photo's top-left.
		double left = 0, top = 0;
		// A table without an origin is taken as aligned with the photo's top-left. One with an
		// origin cannot be placed on a photo without one, so that part is skipped.
		if (table.OriginEastingM is { } east && table.OriginNorthingM is { } north)
		{
			if (image.OriginEastingM is not { } photoEast || image.OriginNorthingM is not { } photoNorth)
			{
				return;
			}

			left = east - photoEast;
			// Northing grows upward while rows grow down, hence photo minus table.
			top = photoNorth - north;
		}

		// The part's bounds are clamped to the table, so a part that overhangs the table cannot
		// index outside it.
		var firstRow = Math.Max(0, part.MinRow);
		var lastRow = Math.Min(table.Rows - 1, part.MaxRow);
		var firstColumn = Math.Max(0, part.MinColumn);
		var lastColumn = Math.Min(table.Columns - 1, part.MaxColumn);
		for (var row = firstRow; row <= lastRow; row++)
		{
			for (var column = firstColumn; column <= lastColumn; column++)
			{
				var cell = row * table.Columns + column;
				if (seams.SourceOf(tables, part.Table, cell) is not { } source)
				{
					continue;
				}

				// The building's own face, or a face of the building draped over this table.
				double? share = null;
				var key = default(RoofFaceKey);
				// Without a donor the cell is this table's own face. Otherwise it was draped in
				// from another table and is matched against the pieces this part absorbed.
				if (seams.DonorOf(part.Table, cell) is null)
				{
					var face = source.Face;
					// A face number past the end of UsableFaces counts as unusable.
					if (face < part.UsableFaces.Length && part.UsableFaces[face])
					{
						share = part.ShareOfFace[face];
						key = part.KeyOfFace?[face] ?? seams.Canonical(new RoofFaceKey(part.Table, part.UnitOfFace[face]));
					}
				}
				else
				{
					foreach (var piece in part.Absorbed)
					{
						if (piece.Table == source.Table && piece.Face == source.Face)
						{
							share = piece.Share;
							key = piece.Key;
							break;
						}
					}
				}

				if (share is null)
				{
					continue;
				}

				// With the default 0.05, a face holding 3% of the building counts only if a point
				// touched the face or its source.
				if (share < minShare && !faceContacted.Contains(key) && !sourcesHit.Contains(source))
				{
					continue;
				}

				// Cell centre in photo pixels, for example left 2 m, column 3, 0.5 m cells and
				// 0.25 m pixels give (2 + 1.75) / 0.25 = 15.
				var pixelX = (left + (column + 0.5) * table.CellSizeM) / image.PixelSizeM;
				var pixelY = (top + (row + 0.5) * table.CellSizeM) / image.PixelSizeM;
				if (!RoofHeights.InFrame(pixelX, pixelY, image.WidthPx, image.HeightPx, headingDeg, frame))
				{
					continue;
				}

				// Only where this cell is what the photo shows there: another table may lie over it.
				if (RoofHeights.Locate(image, pixelX, pixelY, groundM is not null) is not { } at
						|| at.Table != part.Table || at.Cell != cell)
				{
					continue;
				}

				if (RoofHeights.ReadCell(tables, seams, part.Table, cell, groundM) is not { HeightM: { } height }
						|| !double.IsFinite(height))
				{
					continue;
				}

				// The strict comparison keeps the first cell scanned on a tie.
				if (height > best.HighestValue)
				{
					best.HighestValue = height;
					best.Highest = () => new RoofExtremePoint(pixelX, pixelY, height);
				}

				if (height < best.LowestValue)
				{
					best.LowestValue = height;
					best.Lowest = () => new RoofExtremePoint(pixelX, pixelY, height);
				}
			}
		}
	}

	/// <summary>
	/// The best highest and lowest points found so far for one building.
	/// </summary>

	private sealed class Best
	{
		public Func<RoofExtremePoint>? Highest;
		public Func<RoofExtremePoint>? Lowest;
		/// <summary>
		/// The infinite start values let the first finite height set both extremes.
		/// </summary>
		public double HighestValue = double.NegativeInfinity;
		public double LowestValue = double.PositiveInfinity;
	}
}

/// <summary>
/// The text the roof heights drawing carries. Kept free of geometry so a line count or a
/// screen wrap is testable.
/// </summary>
public static class RoofExtremeText
{
	/// <summary>
	/// How many buildings fit on screen before the widget stops growing - three and a shortened view.
	/// </summary>

	public const int ScreenMaxLines = 4;

	/// <summary>
	/// Where the label sits, as a fraction of the mark's radius out from its centre.
	/// </summary>

	public const double MarkRadiusRatio = 0.55;

	/// <summary>
	/// One line's height, as a multiple of the label's font size - tighter than a sentence's.
	/// </summary>

	public const double LineStepRatio = 1.6;

	/// <summary>
	/// The building's name - A, B, ... AA.
	/// </summary>
	/// <param name="index">Its position, counting from 0.</param>
	/// <returns>The letters.</returns>

	public static string Name(int index)
	{
		var letters = "";
		var n = Math.Max(0, index);

		while (true)
		{
			// Letters count like spreadsheet columns: 0 is A, 25 Z, 26 AA, 27 AB, 701 ZZ, 702 AAA.
			// A negative index gives A.
			letters = (char)('A' + n % 26) + letters;

			if (n < 26)
			{
				break;
			}

			n = n / 26 - 1;
		}

		return letters;
	}

	/// <summary>
	/// One mark's label, in metres.
	/// </summary>
	/// <param name="kind">Which end it is.</param>
	/// <param name="heightM">How high it is.</param>
	/// <param name="name">The building's name, if there is more than one building.</param>
	/// <returns>The label.</returns>

	public static string Label(RoofMarkKind kind, double heightM, string? name)
	{
		var head = name is { Length: > 0 } ? name + " " : "";
		var what = kind == RoofMarkKind.Lowest ? UiText.Get("RoofExtremes.Text001") : UiText.Get("RoofExtremes.Text002");
		// Invariant culture always gives a dot and one decimal, so 12.34 becomes "12.3 m".
		return head + what + heightM.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m";
	}

	/// <summary>
	/// One building's line of extremes, without the title.
	/// </summary>
	/// <param name="building">The pair.</param>
	/// <param name="named">Whether to say which building it is.</param>
	/// <returns>The line.</returns>

	public static string Line(RoofBuildingExtremes building, bool named) => (named ? building.Name + ": " : "")
			+ UiText.Format("RoofExtremes.Text003", building.Highest.HeightM, building.Lowest.HeightM);

	/// <summary>
	/// The title of the consolidated lines.
	/// </summary>

	public static string Title => UiText.Get("RoofExtremes.Text004");

	/// <summary>
	/// The consolidated lines for the drawing, with the title on the first: one building,
	/// one line, however many surfaces make it up.
	/// </summary>

	public static IReadOnlyList<string> DrawingLines(IReadOnlyList<RoofBuildingExtremes> buildings)
	{
		var named = buildings.Count > 1;
		// Only the first line carries the title.
		return buildings.Select((building, i) => (i == 0 ? Title + " " : "") + Line(building, named)).ToArray();
	}

	/// <summary>
	/// The title of the consolidated roof slopes line, alongside <see cref="Title"/>.
	/// </summary>

	public static string SlopeTitle => UiText.Get("RoofExtremes.Text005");

	/// <summary>
	/// The separator between description strings within <see cref="RoofBuildingExtremes.Slopes"/>.
	/// </summary>

	public static string SlopeSeparator => UiText.Get("Common.ListSeparator");

	/// <summary>One building's slopes, on one line, each text once</summary>
	/// <param name="building">
	/// The <see cref="RoofBuildingExtremes"/> containing slopes.
	/// </param>
	/// <param name="style">
	/// The <see cref="RoofLabelStyle"/>.
	/// </param>
	/// <returns>
	/// The slope line.
	/// </returns>

	public static string SlopeLine(RoofBuildingExtremes building, RoofLabelStyle style)
	{
		var parts = new List<string>();
		foreach (var slope in building.Slopes ?? [])
		{
			var text = RoofHeightText.SlopeText(slope, style);
			// Empty texts are skipped, and repeats are dropped keeping first order.
			if (text.Length > 0 && !parts.Contains(text))
			{
				parts.Add(text);
			}
		}

		return string.Join(SlopeSeparator, parts);
	}

	/// <summary>
	/// The consolidated slopes lines for the drawing, with the title on the first, one building to a
	/// line.
	/// </summary>
	/// <param name="buildings">The collection of <see cref="RoofBuildingExtremes"/> containing the slopes.</param>
	/// <param name="style">The <see cref="RoofLabelStyle"/>.</param>
	/// <returns>The lines; buildings without slopes get none.</returns>

	public static IReadOnlyList<string> SlopeDrawingLines(IReadOnlyList<RoofBuildingExtremes> buildings, RoofLabelStyle style)
	{
		var named = buildings.Count > 1;
		var lines = new List<string>();
		foreach (var building in buildings)
		{
			var said = SlopeLine(building, style);
			if (said.Length == 0)
			{
				continue;
			}

			// The title goes on the first emitted line, which may belong to a later building if
			// earlier ones had no slope text.
			lines.Add((lines.Count == 0 ? SlopeTitle + " " : "") + (named ? building.Name + ": " : "") + said);
		}

		return lines;
	}

	/// <summary>The extremes as they are shown on screen.</summary>
	/// <param name="buildings">
	/// The <see cref="RoofBuildingExtremes"/>.
	/// </param>
	/// <returns>
	/// The screen text.
	/// </returns>

	public static string ScreenText(IReadOnlyList<RoofBuildingExtremes> buildings)
	{
		if (buildings.Count == 0)
		{
			return "";
		}

		var named = buildings.Count > 1;
		// With 4 buildings all show. With 5, three show and the fourth line reports 2 more.
		var lines = buildings.Count <= ScreenMaxLines

				// Four lines at most: the fourth says how many more there are.
				? buildings.Select(building => Line(building, named)) :
				buildings.Take(ScreenMaxLines - 1).Select(building => Line(building, named))
						.Append(UiText.Format("RoofExtremes.Text006", buildings.Count - (ScreenMaxLines - 1)));
		return string.Join("\n", lines);
	}

	/// <summary>
	/// The screen widget's caption.
	/// </summary>

	public static string ScreenCaption => UiText.Get("RoofExtremes.Text007");

	/// <summary>
	/// The report's legend line.
	/// </summary>

	public static string Legend => UiText.Get("RoofExtremes.Text008");
}

/// <summary>The identity of a roof face.</summary>
/// <param name="Table">The index of the height table.</param>
/// <param name="Unit">The face's number within the table.</param>
public readonly record struct RoofFaceKey(int Table, int Unit)
{
	/// <summary>
	/// Returns a string that represents the current object.
	/// </summary>
	/// <returns>
	/// A string that represents the current object.
	/// </returns>

	public override string ToString() => string.Create(System.Globalization.CultureInfo.InvariantCulture,
			$"勾配の面(表 {Table}・番号 {Unit})");
}

/// <summary>The identity of a roofed building.</summary>
/// <param name="Table">The index of the height table.</param>
/// <param name="Building">The building's number within the table.</param>
public readonly record struct RoofBuildingKey(int Table, int Building)
{
	/// <summary>
	/// Returns a string that represents the current object.
	/// </summary>
	/// <returns>
	/// A string that represents the current object.
	/// </returns>

	public override string ToString() => string.Create(System.Globalization.CultureInfo.InvariantCulture,
			$"建物(表 {Table}・番号 {Building})");
}
