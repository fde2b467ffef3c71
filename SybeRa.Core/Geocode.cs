namespace SybeRa.Core;

/// <summary>ジオコーディング結果。</summary>
public sealed record GeocodeResult(string Label, LatLng Location, bool Precise)
{
    /// <summary>概略(精密でない)ヒットは近似であることを表示に出す。</summary>
    public string Display => Precise ? Label : Label + UiText.Get("Geocode.Approximate");
}
