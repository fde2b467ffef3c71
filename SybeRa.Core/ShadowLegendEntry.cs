namespace SybeRa.Core;

/// <summary>凡例の 1 行。時刻(真太陽時)、文字、色。</summary>
public sealed record ShadowLegendEntry(double SolarHour, string Text, int Color);
