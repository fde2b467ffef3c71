namespace SybeRa.Core;

/// <summary>太陽の傾きと時間差を調べる結果。</summary>
/// <param name="DeclinationDeg">赤道面から見た太陽の傾き。夏至は高い。</param>
/// <param name="EquationOfTimeMinutes">実際の太陽と平均的な太陽の時間差。分。</param>
public readonly record struct ShadowSunParameters(double DeclinationDeg, double EquationOfTimeMinutes);

/// <summary>観測点から見える太陽の位置。</summary>
public readonly record struct ShadowSunPosition(double ElevationDeg, double AzimuthDeg);

/// <summary>ある日に太陽が地平上にある時刻。</summary>
public readonly record struct ShadowDaylight(double Sunrise, double Sunset);
