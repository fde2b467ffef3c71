namespace SybeRa.Core;

/// <summary>日影図の描画要素 1 つ。Closed は閉じた影の輪郭、Width は線幅。</summary>
public sealed record ShadowDrawingItem(
    ShadowDrawingKind Kind, ShadowDrawingRole Role, IReadOnlyList<ShadowPoint> Points, int? Color,
    bool Closed, double Width, double TextHeight, string Text);
