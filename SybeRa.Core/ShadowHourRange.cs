namespace SybeRa.Core;

/// <summary>日影図で見る時間帯(真太陽時の時、0～24)。</summary>
public sealed record ShadowHourRange(double Start, double End);
