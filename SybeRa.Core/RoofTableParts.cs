using System.Globalization;

namespace SybeRa.Core;

/// <summary>
/// 差し引きされずに残った屋根の面。
/// </summary>
internal readonly record struct RoofAbsorbedFace(int Code, int Table, int Face, RoofFaceKey Key, double Share, double FaceShare);

/// <summary>
/// 組んだ一棟ぶんの屋根。
/// </summary>
internal sealed record RoofBuildingPart(
    int Table,
    bool[] UsableFaces,
    int[] UnitOfFace,
    double[] ShareOfFace,
    int MinRow,
    int MaxRow,
    int MinColumn,
    int MaxColumn)
{
    /// <summary>
    /// 面ごとの面の鍵。
    /// </summary>
    public RoofFaceKey[] KeyOfFace { get; init; }

    /// <summary>
    /// 面ごとの割合。
    /// </summary>
    public double[] FaceShare { get; init; }

    /// <summary>切れ端の縁に置かれた面</summary>
    public RoofSeamDonors Donors { get; init; }

    /// <summary>置かれなかった分</summary>
    public IReadOnlyList<RoofAbsorbedFace> Absorbed { get; init; } = [];

    /// <summary>文字で出すときは表だけ</summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"建物の面(表 {Table})");
}
