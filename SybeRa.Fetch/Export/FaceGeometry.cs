/*
 * Declares three status enums for an export: whether each file is present, whether faces are
 * included, and the export's overall state.
 */
using SybeRa.Core;

namespace SybeRa.Fetch.Export;
public static class FaceGeometry {
	public static AbsolutePlane Absolute(RoofPlaneTable table, RoofPlane plane, double eastM, double northM)
		=> new(eastM, northM, table.BaseM + plane.ZM, plane.DzdE, plane.DzdN);
	/// <summary>
	/// The slope is atan of the gradient size in degrees. The bearing points downhill, clockwise
	/// from grid north, so dzdE=0, dzdN=1 gives 180. A flat plane gets null angles.
	/// </summary>
	public static (double? Azimuth, double? Astronomical, double Slope, double N) Direction(double dzdE, double dzdN, double gamma) {
		double n = Math.Sqrt(dzdE * dzdE + dzdN * dzdN), slope = Math.Atan(n) * 180 / Math.PI;
		if (n == 0) return (null, null, slope, 0);
		double az = Normalize(Math.Atan2(-dzdE, -dzdN) * 180 / Math.PI);
		return (az, Normalize(az + gamma), slope, n);
	}
	/// <summary>
	/// Maps any angle into [0, 360), so -90 becomes 270.
	/// </summary>
	public static double Normalize(double degrees) => ((degrees % 360) + 360) % 360;
	public static IReadOnlyList<FaceMetrics> Build(HeightTable table) {
		RoofSlopeTable slopes = table.Slopes ?? throw new ArgumentException("面の格子と位置を確かめてください。");
		if (table.OriginEastingM is not double east || table.OriginNorthingM is not double north) throw new ArgumentException("面の格子と位置を確かめてください。");
		var map = RoofFaceMap.For(table);
		int faceCount = slopes.ById.Count;
		// Ids are shifted up by one so the tracer can use 0 for cells with no face or an
		// out-of-range id.
		var contours = RoofFaceContours.Trace(slopes.FaceIds.Select(id => id >= 0 && id < faceCount ? id + 1 : 0).ToArray(), table.Columns, table.Rows, faceCount,
			table.CellSizeM, table.Columns * table.CellSizeM, table.Rows * table.CellSizeM);
		List<FaceMetrics> result = [];
		double?[] minimums = new double?[faceCount], maximums = new double?[faceCount];
		for (int p = 0; p < slopes.FaceIds.Length; p++) {
			int id = slopes.FaceIds[p];
			// Plane elevation is preferred over the grid value. Cells without one are skipped, so
			// a face with none keeps a null range.
			if (id < 0 || id >= faceCount || (table.Planes?.ElevationAt(id, p) ?? table.Elevation?.At(p)) is not double e) continue;
			minimums[id] = Math.Min(minimums[id] ?? e, e);
			maximums[id] = Math.Max(maximums[id] ?? e, e);
		}
		for (int face = 0; face < faceCount; face++) {
			AbsolutePlane? plane = null; double? ground = null;
			if (table.Planes is { } t && face < t.ByFace.Count && t.ByFace[face] is { } p) {
				plane = Absolute(t, p, east, north);
				if (p.GroundM is double g) ground = t.BaseM + g;
			}
			int building = map.BuildingOfFace[face];
			// Heights above ground are null when either the range or the ground level is null.
			result.Add(new(face, building < 0 ? null : building, map.CellsOfFace[face], plane, ground, minimums[face], maximums[face],
				minimums[face] - ground, maximums[face] - ground, Polygons(contours[face], east, north)));
		}
		return result;
	}
	private static IReadOnlyList<ExportPolygon> Polygons(IEnumerable<IReadOnlyList<ViewPoint>> contours, double east, double north) {
		var rings = contours.Select(path => {
			// Contour Y grows southward from the origin, so north is origin minus Y. Reversing
			// undoes the winding flip that this mirroring causes, and repeating the first point
			// closes the ring.
			var ring = path.Reverse().Select(p => new ExportPoint(east + p.X, north - p.Y)).ToArray();
			return ring.Append(ring[0]).ToArray();
		}).ToArray();
		var exteriors = rings.Where(ring => SignedArea(ring) > 0).ToArray();
		var holes = exteriors.Select(_ => new List<IReadOnlyList<ExportPoint>>()).ToArray();
		// Zero-area rings are dropped. Each hole goes to the smallest exterior containing its
		// first edge's midpoint, which is the innermost one.
		foreach (var hole in rings.Where(ring => SignedArea(ring) < 0)) {
			ExportPoint probe = new((hole[0].EastM + hole[1].EastM) / 2, (hole[0].NorthM + hole[1].NorthM) / 2);
			int owner = Enumerable.Range(0, exteriors.Length).Where(i => Contains(exteriors[i], probe))
				.OrderBy(i => SignedArea(exteriors[i])).DefaultIfEmpty(-1).First();
			if (owner < 0) throw new ArgumentException("穴を含む面の外縁がありません。");
			holes[owner].Add(hole);
		}
		return exteriors.Select((ring, i) => new ExportPolygon(ring, holes[i])).ToArray();
	}
	public static double SignedArea(IReadOnlyList<ExportPoint> ring) {
		double total = 0; ExportPoint origin = ring[0];
		// Shoelace sum taken relative to the first point, positive for counter-clockwise rings:
		// the closed unit square (0,0),(1,0),(1,1),(0,1),(0,0) gives 1.
		for (int i = 1; i < ring.Count; i++) total += (ring[i - 1].EastM - origin.EastM) * (ring[i].NorthM - origin.NorthM) - (ring[i].EastM - origin.EastM) * (ring[i - 1].NorthM - origin.NorthM);
		return total / 2;
	}
	private static bool Contains(IReadOnlyList<ExportPoint> ring, ExportPoint point) {
		bool inside = false;
		for (int i = 1; i < ring.Count; i++) {
			ExportPoint a = ring[i - 1], b = ring[i];
			// Even-odd ray cast toward the east. The ring must be closed because only consecutive
			// point pairs are tested.
			if ((a.NorthM > point.NorthM) != (b.NorthM > point.NorthM)
				&& point.EastM < (b.EastM - a.EastM) * (point.NorthM - a.NorthM) / (b.NorthM - a.NorthM) + a.EastM) inside = !inside;
		}
		return inside;
	}
}
