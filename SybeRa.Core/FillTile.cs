namespace SybeRa.Core;

/// <summary>周りを埋めるときに取りに行く格子の 1 区画(2000 画素)。</summary>
public sealed record FillTile(int Col, int Row, PixelRect Rect, LatLng Center, double RadiusM);
