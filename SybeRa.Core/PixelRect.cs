namespace SybeRa.Core;

/// <summary>画素単位の長方形。幅か高さが 0 以下なら空。</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>両方を含む最小の長方形。空の側は無視する。</summary>
    public PixelRect Union(PixelRect other)
    {
        // An empty side is dropped rather than stretched to, so an empty rect at the origin never
        // widens the union.
        if (other.IsEmpty) return this;
        if (IsEmpty) return other;
        int x = Math.Min(X, other.X), y = Math.Min(Y, other.Y);
        return new(x, y, Math.Max(Right, other.Right) - x, Math.Max(Bottom, other.Bottom) - y);
    }

    /// <summary>重なり。重ならなければ空の長方形。</summary>
    public PixelRect Intersect(PixelRect other)
    {
        int x = Math.Max(X, other.X), y = Math.Max(Y, other.Y);
        // Width and height clamp at 0, so rects that do not meet give an empty rect whose X and Y
        // sit at the larger corner.
        return new(x, y, Math.Max(0, Math.Min(Right, other.Right) - x), Math.Max(0, Math.Min(Bottom, other.Bottom) - y));
    }

    /// <summary>重なり。重ならなければ null。</summary>
    public static PixelRect? Intersect(PixelRect a, PixelRect b) => a.Intersect(b) is { IsEmpty: false } r ? r : null;

    /// <summary>
    /// An empty rect is never contained, not even in itself.
    /// </summary>
    public bool Contains(PixelRect other) =>
        !other.IsEmpty && other.X >= X && other.Y >= Y && other.Right <= Right && other.Bottom <= Bottom;

    public PixelRect Offset(int dx, int dy) => this with { X = X + dx, Y = Y + dy };
}
