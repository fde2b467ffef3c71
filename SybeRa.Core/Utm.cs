/*
 * Converts between WGS84 latitude and longitude and northern-hemisphere UTM. FromLatLng takes a
 * zone from the longitude, or uses a given one. It maps latitude to a conformal tangent t and
 * forms the ratios xi and eta. It then adds the six-term Alpha series and scales by 0.9996·A.
 * ToLatLng strips that series by fixed-point iteration, reads longitude off directly and solves
 * latitude by Newton's method. The derived constants are computed once, at type initialization.
 */
using System;

namespace SybeRa.Core;

/// <summary>WGS84 の経度・緯度と UTM の帯・座標を行き来する。</summary>
public static class Utm
{
    private const double Wgs84A = 6378137.0;
    private const double Wgs84F = 0.0033528106647474805;
    private const double Scale = 0.9996;
    private const double FalseEastingM = 500000.0;

    /// <summary>この経度の UTM の帯。</summary>
    public static int ZoneOf(double lng)
    {
        if (!double.IsFinite(lng) || lng < -180 || lng >= 180)
            throw new ArgumentOutOfRangeException(nameof(lng), lng, "UTM の経度の範囲外です。");
        // Six-degree bands from −180. For example 139.7 gives 319.7/6 = 53.28, floored to 53, then
        // zone 54; −180 gives zone 1, and 180 is rejected because it would give 61.
        return (int)Math.Floor((lng + 180) / 6) + 1;
    }

    /// <summary>WGS84 から UTM へ。Krüger 級数の 6 次で計算する。</summary>
    public static (double E, double N, int Zone) FromLatLng(double lat, double lng) =>
        FromLatLng(lat, lng, ZoneOf(lng));

    /// <summary>帯を指定して変換する。</summary>
    public static (double E, double N, int Zone) FromLatLng(double lat, double lng, int zone)
    {
        // The longitude need not fall inside the given zone; lam is simply measured from that
        // zone's meridian.
        if (zone is < 1 or > 60 || !double.IsFinite(lng) || lng < -180 || lng >= 180)
            throw new ArgumentException("UTM の帯と経度を確かめてください。");
        // Only 0 to 84 degrees is accepted, since northing is returned as plain distance from the
        // equator with no southern offset.
        if (!double.IsFinite(lat) || lat < 0 || lat > 84)
            throw new ArgumentOutOfRangeException(nameof(lat), lat, "UTM 北半球の緯度の範囲外です。");

        double phi = Rad(lat), lam = Rad(lng) - CentralMeridian(zone);
        // t is the tangent of the conformal latitude, sinh(asinh(tan φ) − e·atanh(e·sin φ)), which
        // feeds the transverse Mercator ratios below.
        double t = Math.Sinh(Math.Asinh(Math.Tan(phi)) - E * Math.Atanh(E * Math.Sin(phi)));
        double xi = Math.Atan2(t, Math.Cos(lam));
        double eta = Math.Asinh(Math.Sin(lam) / Hypot(t, Math.Cos(lam)));

        double northRatio = xi, eastRatio = eta;
        for (int j = 1; j <= 6; j++)
        {
            northRatio += Alpha[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
            eastRatio += Alpha[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
        }
        // Easting gets the 500000 m offset so the central meridian sits at 500000; northing gets
        // none.
        return (FalseEastingM + Scale * A * eastRatio, Scale * A * northRatio, zone);
    }

    /// <summary>UTM の帯と座標から WGS84 へ。</summary>
    public static LatLng ToLatLng(double eastM, double northM, int zone)
    {
        // Getting the meridian first means a bad zone throws before the coordinates are checked;
        // latitude is not range-checked here.
        double meridian = CentralMeridian(zone);
        if (!double.IsFinite(eastM) || !double.IsFinite(northM))
            throw new ArgumentOutOfRangeException(nameof(eastM), "UTM の座標は有限の数が要ります。");

        double xi = northM / (Scale * A);
        double eta = (eastM - FalseEastingM) / (Scale * A);
        double xiPrime = xi, etaPrime = eta;
        // Ten fixed passes, with no convergence test, subtract the series evaluated at the current
        // estimate. This settles because Alpha[0] is about N/2 ≈ 0.00084.
        for (int i = 0; i < 10; i++)
        {
            double dxi = 0, deta = 0;
            for (int j = 1; j <= 6; j++)
            {
                dxi += Alpha[j - 1] * Math.Sin(2 * j * xiPrime) * Math.Cosh(2 * j * etaPrime);
                deta += Alpha[j - 1] * Math.Cos(2 * j * xiPrime) * Math.Sinh(2 * j * etaPrime);
            }
            xiPrime = xi - dxi;
            etaPrime = eta - deta;
        }
        double lam = Math.Atan2(Math.Sinh(etaPrime), Math.Cos(xiPrime));
        double tau = Math.Sin(xiPrime) / Hypot(Math.Sinh(etaPrime), Math.Cos(xiPrime));
        double tauPrime = Math.Asinh(tau);
        double phi = Math.Atan(tau);
        // Newton's method on f(φ) = conformal function − tauPrime, starting from atan(tau), for
        // ten fixed steps; derivative is the analytic slope of that function.
        for (int i = 0; i < 10; i++)
        {
            double sinPhi = Math.Sin(phi);
            double f = Math.Asinh(Math.Tan(phi)) - E * Math.Atanh(E * sinPhi) - tauPrime;
            double derivative = (1 - E * E) / (Math.Cos(phi) * (1 - E * E * sinPhi * sinPhi));
            phi -= f / derivative;
        }
        return new LatLng(phi * 180 / Math.PI, (meridian + lam) * 180 / Math.PI);
    }

    /// <summary>6 度帯の中央子午線。</summary>
    private static double CentralMeridian(int zone)
    {
        // Zone 1 gives −177°, zone 54 gives 141°, zone 60 gives 177°.
        if (zone is < 1 or > 60) throw new ArgumentOutOfRangeException(nameof(zone), zone, "UTM の帯の番号の範囲外です。");
        return Rad(6.0 * zone - 183);
    }

    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
    private static double Rad(double d) => d * Math.PI / 180;

    private static readonly double E = Math.Sqrt(0.0066943799901413165);
    /// <summary>
    /// A and Alpha read N, and static fields initialize in textual order, so N must stay declared
    /// above them.
    /// </summary>
    private static readonly double N = 0.0016792203863837047;
    private static readonly double A = Wgs84A / (1 + N) * (1 + Math.Pow(N, 2) / 4 + Math.Pow(N, 4) / 64 + Math.Pow(N, 6) / 256);

    private static readonly double[] Alpha =
    {
        N / 2 - 2 * Math.Pow(N, 2) / 3 + 5 * Math.Pow(N, 3) / 16 + 41 * Math.Pow(N, 4) / 180 - 127 * Math.Pow(N, 5) / 288 + 7891 * Math.Pow(N, 6) / 37800,
        13 * Math.Pow(N, 2) / 48 - 3 * Math.Pow(N, 3) / 5 + 557 * Math.Pow(N, 4) / 1440 + 281 * Math.Pow(N, 5) / 630 - 1983433 * Math.Pow(N, 6) / 1935360,
        61 * Math.Pow(N, 3) / 240 - 103 * Math.Pow(N, 4) / 140 + 15061 * Math.Pow(N, 5) / 26880 + 167603 * Math.Pow(N, 6) / 181440,
        49561 * Math.Pow(N, 4) / 161280 - 179 * Math.Pow(N, 5) / 168 + 6601661 * Math.Pow(N, 6) / 7257600,
        34729 * Math.Pow(N, 5) / 80640 - 3418889 * Math.Pow(N, 6) / 1995840,
        212378941 * Math.Pow(N, 6) / 319334400
    };
}
