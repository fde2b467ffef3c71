/*
 * Computes sun position and daylight hours from a date, a latitude and an optional longitude, with
 * 135 degrees used wherever the longitude is null. JulianDay0 turns a date into the Julian day at
 * its start, ResolveTime turns an hour into a Julian day plus an apparent solar hour, and
 * Parameters gives declination and equation of time for that moment. Position and Daylight then
 * turn these into elevation and azimuth, or into sunrise and sunset hours, and PositionAt and
 * DaylightAt chain the whole path.
 */
namespace SybeRa.Core;

public static class ShadowSun
{
    internal static double Radians(double degrees) => Math.PI * (degrees / 180d);
    internal static double Degrees(double radians) => radians * 180d / Math.PI;
    internal static double Tan(double radians) => Math.Sin(radians) / Math.Cos(radians);

    /// <summary>
    /// Clamping keeps values that rounding pushes just past ±1 from producing NaN; the Atan2 form
    /// matches the usual arcsine inside the range.
    /// </summary>
    private static double Asin(double x)
    {
        x = Math.Clamp(x, -1d, 1d);
        return Math.Atan2(x, Math.Sqrt(1d - x * x));
    }

    private static double Acos(double x)
    {
        x = Math.Clamp(x, -1d, 1d);
        return Math.Atan2(Math.Sqrt(1d - x * x), x);
    }

    public static double JulianDay0(int year, int month, int day)
    {
        // Building a DateOnly throws on an impossible date before any arithmetic runs.
        _ = new DateOnly(year, month, day);
        // January and February count as months 13 and 14 of the year before, and b is the
        // Gregorian correction; 2000-01-01 gives a=19, b=-13 and 2452653+428+1-13-1524.5 =
        // 2451544.5.
        if (month <= 2) { year--; month += 12; }
        int a = (int)(year / 100d), b = 2 - a + (int)(a / 4d);
        return (int)(365.25 * (year + 4716)) + (int)(30.6001 * (month + 1)) + day + b - 1524.5;
    }

    public static double JulianDayAt(double julianDay0, double? longitudeDeg, double solarHour,
        ShadowTimeBasis basis = ShadowTimeBasis.ApparentSolar) => ResolveTime(julianDay0, longitudeDeg, solarHour, basis).JulianDay;

    public static (double JulianDay, double ApparentSolarHour) ResolveTime(double julianDay0, double? longitudeDeg,
        double hour, ShadowTimeBasis basis = ShadowTimeBasis.ApparentSolar)
    {
        if (basis == ShadowTimeBasis.ApparentSolar)
            return (julianDay0 + (hour - (longitudeDeg ?? 135d) / 15d) / 24d, hour);
        if (basis != ShadowTimeBasis.JapanStandard) throw new ArgumentOutOfRangeException(nameof(basis));
        // The clock hour minus 9 gives UT; apparent time adds the equation of time and 4 minutes
        // per degree away from 135° (540 = 4·135), so 139.5° adds 18 minutes.
        double provisionalJulian = julianDay0 + (hour - 9d) / 24d;
        double apparentMinutes = hour * 60d + Parameters(provisionalJulian).EquationOfTimeMinutes
            + 4d * (longitudeDeg ?? 135d) - 540d;
        return (provisionalJulian, apparentMinutes / 60d);
    }

    public static ShadowSunParameters Parameters(double julianDay)
    {
        // n counts Julian centuries from 2451545; C# % keeps the sign of the dividend, so a
        // negative mean longitude is shifted into [0, 360).
        double n = (julianDay - 2451545d) / 36525d;
        double l0 = (280.46646 + n * (36000.76983 + n * 0.0003032)) % 360d;
        if (l0 < 0d) l0 += 360d;
        double m = 357.52911 + n * (35999.05029 - 0.0001537 * n);
        double e = 0.016708634 - n * (0.000042037 + 0.0000001267 * n);
        // c is the equation of center, lambda corrects the true longitude through omega, and eps
        // is the obliquity in degrees with the same omega term.
        double c = Math.Sin(Radians(m)) * (1.914602 - n * (0.004817 + 0.000014 * n))
                 + Math.Sin(Radians(2d * m)) * (0.019993 - 0.000101 * n)
                 + Math.Sin(Radians(3d * m)) * 0.000289;
        double l = l0 + c;
        double omega = 125.04 - 1934.136 * n;
        double lambda = l - 0.00569 - 0.00478 * Math.Sin(Radians(omega));
        double eps = 23d + (26d + (21.448 - n * (46.815 + n * (0.00059 - n * 0.001813))) / 60d) / 60d
                   + 0.00256 * Math.Cos(Radians(omega));
        double declination = Degrees(Asin(Math.Sin(Radians(eps)) * Math.Sin(Radians(lambda))));
        double y = Math.Pow(Tan(Radians(eps) / 2d), 2d);
        // The bracket is in radians; Degrees and the factor 4 (minutes per degree) make the
        // equation of time come out in minutes.
        double eot = 4d * Degrees(y * Math.Sin(2d * Radians(l0))
                                 + 4d * e * y * Math.Sin(Radians(m)) * Math.Cos(2d * Radians(l0))
                                 - 2d * e * Math.Sin(Radians(m))
                                 - 0.5 * y * y * Math.Sin(4d * Radians(l0))
                                 - 1.25 * e * e * Math.Sin(2d * Radians(m)));
        return new ShadowSunParameters(declination, eot);
    }

    public static double Refraction(double geometricElevationDeg)
    {
        double h = geometricElevationDeg;
        // Above 85° no correction is applied; below that there are three bands in arcseconds, so h
        // = 0 gives 1735/3600 ≈ 0.48°.
        if (h >= 85d) return 0d;
        double t = Tan(Radians(h));
        double r = h > 5d ? 58.1 / t + 0.000086 / (t * t * t * t * t) - 0.07 / (t * t * t)
                 : h > -0.575 ? 1735d + h * (-518.2 + h * (103.4 + h * (-12.79 + h * 0.711)))
                 : -20.772 / t;
        return r / 3600d;
    }

    public static ShadowSunPosition Position(double latitudeDeg, double declinationDeg, double solarHour)
    {
        double phi = Radians(latitudeDeg), delta = Radians(declinationDeg);
        // 15° per hour from solar noon, so 15:00 gives a 45° hour angle.
        double omega = Radians(15d * (solarHour - 12d));
        double apparent = Degrees(Asin(Math.Sin(phi) * Math.Sin(delta) + Math.Cos(phi) * Math.Cos(delta) * Math.Cos(omega)));
        double elevation = apparent + Refraction(apparent);
        // Atan2 gives the azimuth from south, counted westward; adding 540 and taking the
        // remainder turns it into a 0–360 bearing from north, so noon with the sun to the south
        // gives 180.
        double azimuth = Math.Atan2(Math.Sin(omega),
            Math.Cos(omega) * Math.Sin(phi) - Tan(delta) * Math.Cos(phi));
        return new ShadowSunPosition(elevation, (540d + Degrees(azimuth)) % 360d);
    }

    public static ShadowSunPosition PositionAt(double latitudeDeg, double? longitudeDeg, double julianDay0,
        double solarHour, ShadowTimeBasis basis = ShadowTimeBasis.ApparentSolar)
    {
        (double jd, double solar) = ResolveTime(julianDay0, longitudeDeg, solarHour, basis);
        return Position(latitudeDeg, Parameters(jd).DeclinationDeg, solar);
    }

    public static ShadowDaylight? Daylight(double latitudeDeg, double declinationDeg)
    {
        double phi = Radians(latitudeDeg), delta = Radians(declinationDeg);
        // -0.833° is the sunrise elevation used here. At or below -1 the sun stays up all day (0
        // to 24); at or above 1 it never rises (null). At the equator with zero declination, the
        // hour angle is about 90.83°, so daylight runs from about 5.94 to 18.06.
        double cos = (Math.Sin(Radians(-0.833)) - Math.Sin(phi) * Math.Sin(delta)) / (Math.Cos(phi) * Math.Cos(delta));
        if (cos <= -1d) return new ShadowDaylight(0d, 24d);
        if (cos >= 1d) return null;
        double hour = Degrees(Acos(cos));
        return new ShadowDaylight(12d - hour / 15d, 12d + hour / 15d);
    }

    public static ShadowDaylight? DaylightAt(double latitudeDeg, double? longitudeDeg, double julianDay0,
        ShadowTimeBasis basis = ShadowTimeBasis.ApparentSolar)
    {
        // Turns an apparent solar hour back into a clock hour by subtracting the same offset that
        // ResolveTime adds.
        double standard(double hour) => basis != ShadowTimeBasis.JapanStandard
            ? hour : hour - (Parameters(JulianDayAt(julianDay0, longitudeDeg, hour)).EquationOfTimeMinutes
                + 4d * (longitudeDeg ?? 135d) - 540d) / 60d;
        // The noon declination gives first estimates, and each end is then worked out again with
        // the declination at its own estimated time. If that second pass gives null, the first
        // estimate stays. These JulianDayAt calls use the default apparent basis, which matches
        // the hours Daylight returns.
        ShadowDaylight? noon = Daylight(latitudeDeg, Parameters(JulianDayAt(julianDay0, longitudeDeg, 12d)).DeclinationDeg);
        if (!noon.HasValue) return null;
        double sunrise = noon.Value.Sunrise, sunset = noon.Value.Sunset;
        if (Daylight(latitudeDeg, Parameters(JulianDayAt(julianDay0, longitudeDeg, sunrise)).DeclinationDeg) is { } atSunrise) sunrise = atSunrise.Sunrise;
        if (Daylight(latitudeDeg, Parameters(JulianDayAt(julianDay0, longitudeDeg, sunset)).DeclinationDeg) is { } atSunset) sunset = atSunset.Sunset;
        // All-day daylight stays 0 to 24 instead of being shifted by the clock offset.
        return basis == ShadowTimeBasis.JapanStandard
            ? sunrise == 0d && sunset == 24d ? new ShadowDaylight(0d, 24d) : new ShadowDaylight(standard(sunrise), standard(sunset))
            : new ShadowDaylight(sunrise, sunset);
    }

    /// <summary>
    /// Linear fit for 1980–2099 only; 2024 gives (int)31.4996 − (int)11 = 20.
    /// </summary>
    public static int? SpringEquinoxDay(int year) => year is >= 1980 and <= 2099
        ? (int)(20.8431d + 0.242194 * (year - 1980)) - (int)((year - 1980) / 4d) : null;
}
