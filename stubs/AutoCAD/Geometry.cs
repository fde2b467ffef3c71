// Stand-in for AutoCAD: Autodesk.AutoCAD.Geometry, only what the plug-in calls. Not Autodesk's code.
// Points, vectors and 4x4 affine matrices with the same meaning as AutoCAD's (column vectors, A * B applies B first).
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public static Point2d Origin => new(0, 0);

    public double X { get; }

    public double Y { get; }

    public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);

    public static Point2d operator +(Point2d p, Vector2d v) => new(p.X + v.X, p.Y + v.Y);

    public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);

    public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);

    public bool Equals(Point2d other) => X == other.X && Y == other.Y;

    public override bool Equals(object? obj) => obj is Point2d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
}

public readonly struct Vector2d : IEquatable<Vector2d>
{
    public Vector2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }

    public double Y { get; }

    public double Length => Math.Sqrt(X * X + Y * Y);

    public static Vector2d operator *(Vector2d v, double f) => new(v.X * f, v.Y * f);

    public static bool operator ==(Vector2d a, Vector2d b) => a.Equals(b);

    public static bool operator !=(Vector2d a, Vector2d b) => !a.Equals(b);

    public bool Equals(Vector2d other) => X == other.X && Y == other.Y;

    public override bool Equals(object? obj) => obj is Vector2d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
}

public readonly struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Point3d Origin => new(0, 0, 0);

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public double DistanceTo(Point3d point) => (this - point).Length;

    public Point3d TransformBy(Matrix3d leftSide) => leftSide.Apply(this);

    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);

    /// <summary>
    /// The == and != operators compare X, Y and Z exactly through Equals, so two points that differ
    /// only by rounding are unequal here; AutoCAD's Point3d operator compares within the global
    /// tolerance, so a test can fail on floating-point noise that AutoCAD would accept as equal.
    /// </summary>
    public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);

    public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

    public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => obj is Point3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
}

public readonly struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3d XAxis => new(1, 0, 0);

    public static Vector3d YAxis => new(0, 1, 0);

    public static Vector3d ZAxis => new(0, 0, 1);

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public Vector3d GetNormal()
    {
        double length = Length;
        return length == 0 ? this : new Vector3d(X / length, Y / length, Z / length);
    }

    public Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

    /// <summary>A vector is moved by the matrix's linear part only (no displacement).</summary>
    public Vector3d TransformBy(Matrix3d leftSide) => leftSide.Apply(this);

    public static Vector3d operator *(Vector3d v, double f) => new(v.X * f, v.Y * f, v.Z * f);

    public static Vector3d operator *(double f, Vector3d v) => v * f;

    public static Vector3d operator /(Vector3d v, double f) => new(v.X / f, v.Y / f, v.Z / f);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);

    /// <summary>
    /// As with Point3d, the comparison is exact component by component here, while AutoCAD's
    /// Vector3d operator compares within the global tolerance, so a vector rebuilt from a rotation
    /// or an inverse matrix may be unequal here yet equal in AutoCAD.
    /// </summary>
    public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);

    public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

    public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => obj is Vector3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
}

public readonly struct Scale3d : IEquatable<Scale3d>
{
    public Scale3d(double factor)
        : this(factor, factor, factor)
    {
    }

    public Scale3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public static bool operator ==(Scale3d a, Scale3d b) => a.Equals(b);

    public static bool operator !=(Scale3d a, Scale3d b) => !a.Equals(b);

    public bool Equals(Scale3d other) => X == other.X && Y == other.Y && Z == other.Z;

    public override bool Equals(object? obj) => obj is Scale3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}

/// <summary>An origin and two axes; the axes keep their lengths (a raster's axes carry its width and height).</summary>
public readonly struct CoordinateSystem3d : IEquatable<CoordinateSystem3d>
{
    public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
    {
        Origin = origin;
        Xaxis = xAxis;
        Yaxis = yAxis;
    }

    public Point3d Origin { get; }

    public Vector3d Xaxis { get; }

    public Vector3d Yaxis { get; }

    public static bool operator ==(CoordinateSystem3d a, CoordinateSystem3d b) => a.Equals(b);

    public static bool operator !=(CoordinateSystem3d a, CoordinateSystem3d b) => !a.Equals(b);

    public bool Equals(CoordinateSystem3d other) =>
        Origin == other.Origin && Xaxis == other.Xaxis && Yaxis == other.Yaxis;

    public override bool Equals(object? obj) => obj is CoordinateSystem3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Origin, Xaxis, Yaxis);
}

/// <summary>A 4x4 affine matrix, row-major; points are columns, so (A * B) applies B first.</summary>
public readonly struct Matrix3d : IEquatable<Matrix3d>
{
    private readonly double[]? _m;

    private Matrix3d(double[] m) => _m = m;

    private double M(int row, int column) =>
        _m is null ? (row == column ? 1 : 0) : _m[row * 4 + column];

    public static Matrix3d Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

    public double this[int row, int column] => M(row, column);

    public static Matrix3d Displacement(Vector3d vector) =>
        new(new double[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1 });

    /// <summary>Rotation by <paramref name="angle" /> radians about <paramref name="axis" /> through <paramref name="center" /> (right hand).</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        Vector3d u = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var rotation = new Matrix3d(new[]
        {
            t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
            t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
            t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
            0, 0, 0, 1,
        });
        return Displacement(center - Point3d.Origin) * rotation * Displacement(Point3d.Origin - center);
    }

    /// <summary>From the plane with this normal (its arbitrary axes) to the world.</summary>
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        (Vector3d x, Vector3d y) = ArbitraryAxes(normal);
        return Axes(x, y, normal.GetNormal());
    }

    public CoordinateSystem3d CoordinateSystem3d => new(new Point3d(M(0, 3), M(1, 3), M(2, 3)),
        new Vector3d(M(0, 0), M(1, 0), M(2, 0)), new Vector3d(M(0, 1), M(1, 1), M(2, 1)));

    public Matrix3d Inverse()
    {
        // Gauss-Jordan on the full 4x4 (the matrices here are affine, but this keeps it general).
        var a = new double[4, 8];
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++)
                a[r, c] = M(r, c);
            a[r, r + 4] = 1;
        }

        for (int column = 0; column < 4; column++)
        {
            int pivot = column;
            for (int r = column + 1; r < 4; r++)
                if (Math.Abs(a[r, column]) > Math.Abs(a[pivot, column]))
                    pivot = r;
            if (Math.Abs(a[pivot, column]) < 1e-300)
                throw new Runtime.Exception("eDegenerateGeometry: the matrix has no inverse");
            if (pivot != column)
                for (int c = 0; c < 8; c++)
                    (a[column, c], a[pivot, c]) = (a[pivot, c], a[column, c]);
            double scale = a[column, column];
            for (int c = 0; c < 8; c++)
                a[column, c] /= scale;
            for (int r = 0; r < 4; r++)
            {
                if (r == column || a[r, column] == 0)
                    continue;
                double factor = a[r, column];
                for (int c = 0; c < 8; c++)
                    a[r, c] -= factor * a[column, c];
            }
        }

        var result = new double[16];
        for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
            result[r * 4 + c] = a[r, c + 4];
        return new Matrix3d(result);
    }

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var result = new double[16];
        for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
        {
            double sum = 0;
            for (int k = 0; k < 4; k++)
                sum += a.M(r, k) * b.M(k, c);
            result[r * 4 + c] = sum;
        }

        return new Matrix3d(result);
    }

    internal Point3d Apply(Point3d p) => new(
        M(0, 0) * p.X + M(0, 1) * p.Y + M(0, 2) * p.Z + M(0, 3),
        M(1, 0) * p.X + M(1, 1) * p.Y + M(1, 2) * p.Z + M(1, 3),
        M(2, 0) * p.X + M(2, 1) * p.Y + M(2, 2) * p.Z + M(2, 3));

    internal Vector3d Apply(Vector3d v) => new(
        M(0, 0) * v.X + M(0, 1) * v.Y + M(0, 2) * v.Z,
        M(1, 0) * v.X + M(1, 1) * v.Y + M(1, 2) * v.Z,
        M(2, 0) * v.X + M(2, 1) * v.Y + M(2, 2) * v.Z);

    /// <summary>The matrix whose columns are these axes (no displacement).</summary>
    internal static Matrix3d Axes(Vector3d x, Vector3d y, Vector3d z) =>
        new(new[] { x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0, 0, 0, 0, 1 });

    /// <summary>AutoCAD's arbitrary axis algorithm: the X and Y axes of the plane with this normal.</summary>
    internal static (Vector3d X, Vector3d Y) ArbitraryAxes(Vector3d normal)
    {
        Vector3d n = normal.GetNormal();
        const double limit = 1.0 / 64;
        Vector3d x = Math.Abs(n.X) < limit && Math.Abs(n.Y) < limit
            ? Vector3d.YAxis.CrossProduct(n)
            : Vector3d.ZAxis.CrossProduct(n);
        x = x.GetNormal();
        return (x, n.CrossProduct(x).GetNormal());
    }

    public static bool operator ==(Matrix3d a, Matrix3d b) => a.Equals(b);

    public static bool operator !=(Matrix3d a, Matrix3d b) => !a.Equals(b);

    public bool Equals(Matrix3d other)
    {
        for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
            if (M(r, c) != other.M(r, c))
                return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is Matrix3d other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(M(0, 0), M(0, 3), M(1, 1), M(1, 3), M(2, 2), M(2, 3));
}
