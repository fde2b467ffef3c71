namespace SybeRa.Core;

/// <summary>
/// 屋根の勾配の面を一覧にして、印を先に載せる面と印を載せない面に分けたもの。
/// </summary>
public sealed record RoofFaceOverlay(
    IReadOnlyList<RoofFaceRegion> Marked,
    IReadOnlyList<RoofFaceRegion> Others)
{
    /// <summary>屋根の面がないとき</summary>
    public static RoofFaceOverlay Empty { get; } = new([], []);

    /// <summary>文字で出すときは数だけ</summary>
    public override string ToString() => $"面の色分け(点のある面 {Marked.Count}・点の無い面 {Others.Count})";
}
