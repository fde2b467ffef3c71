namespace SybeRa.Core;

/// <summary>
/// 屋根の高さの印と注釈文
/// </summary>
/// <param name="Marks">屋根の曲線の頂点の高さの印</param>
/// <param name="Disclaimer">注釈の下の免責。null なら付けない</param>
/// <param name="ExtremeMarks">標準の集計枠に出す、外周の端と樋芯縦断 (最も高い / 最も低い) の印。null または 0 点なら付けない</param>
/// <param name="ExtremeLines">標準の集計枠の外周/樋芯勾配行 (外周左下がり/右下がり + 樋芯勾配、文言はもう組んである)。null か空なら付けない</param>
/// <param name="SlopeLines">勾配の見方の注記行 (対象毎: 見通し勾配/傾斜勾配/変化点高低差)。null か空なら付けない</param>
public sealed record RoofAnnotations(
    IReadOnlyList<RoofMark> Marks,
    string? Disclaimer,
    IReadOnlyList<RoofMark>? ExtremeMarks = null,
    IReadOnlyList<string>? ExtremeLines = null,
    IReadOnlyList<string>? SlopeLines = null)
{
    /// <summary>印も注釈も無いとき</summary>
    public static RoofAnnotations None { get; } = new(Array.Empty<RoofMark>(), null);

    /// <summary>注釈の言語。null なら指定なし</summary>
    public Language? DocumentLanguage { get; init; }

    /// <summary>
    /// 標準の集計枠 (ExtremeLines) と勾配の見方 (SlopeLines) を一本の列にする — 上に標準の集計枠、下に勾配の見方
    /// </summary>
    public IReadOnlyList<string> SummaryLines =>
        SlopeLines is { Count: > 0 } lines
            ? (ExtremeLines ?? Array.Empty<string>()).Concat(lines).ToArray()
            : ExtremeLines ?? Array.Empty<string>();

    /// <summary>Marks の後ろに標準の集計枠の印 (ExtremeMarks) を続けたもの</summary>
    public IReadOnlyList<RoofMark> AllMarks =>
        ExtremeMarks is { Count: > 0 } extremes
            ? Marks.Concat(extremes).ToArray()
            : Marks;

    /// <summary>デバッグ表示用</summary>
    public override string ToString() => $"屋根の高さ {Marks.Count} 点";
}
