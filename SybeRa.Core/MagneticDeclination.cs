namespace SybeRa.Core;

/// <summary>
/// 日本の磁気偏角。国土地理院の磁気図 2020.0 年値の二次近似式で求める。
/// </summary>
public static class MagneticDeclination
{
    // 近似式の基準点(北緯37度・東経138度)。
    private const double OriginLat = 37;
    private const double OriginLng = 138;

    // 近似式が作られた範囲(日本とその周り)。
    private const double MinLat = 20, MaxLat = 46;
    private const double MinLng = 122, MaxLng = 154;

    /// <summary>近似式の範囲にある場所か。範囲の外では磁北を求めない。</summary>
    public static bool IsInRange(LatLng point) =>
        point.Lat is >= MinLat and <= MaxLat
        && point.Lng is >= MinLng and <= MaxLng;

    /// <summary>
    /// 磁北が真北から西へずれた度数(正は西)。
    /// D = 8°15.822′ + 18.462′Δφ − 7.726′Δλ + 0.007′Δφ² − 0.007′ΔφΔλ − 0.655′Δλ²
    /// (Δφ = φ − 37°、Δλ = λ − 138°、単位は分)。
    /// </summary>
    public static double WestDeg(LatLng point)
    {
        if (!IsInRange(point))
        {
            throw new ArgumentOutOfRangeException(nameof(point));
        }

        var dPhi = point.Lat - OriginLat;
        var dLambda = point.Lng - OriginLng;
        var minutes = (8 * 60 + 15.822)
            + 18.462 * dPhi
            - 7.726 * dLambda
            + 0.007 * dPhi * dPhi
            - 0.007 * dPhi * dLambda
            - 0.655 * dLambda * dLambda;
        return minutes / 60;
    }
}
