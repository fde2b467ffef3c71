/*
 * Holds the seam-absorption records used for diagnostics: each source face with its measured
 * differences and the decision on absorbing it, and the bundle of same-slope faces treated as one.
 * Both records format with invariant culture. RoofSeams hands an image's heights to RoofSeamMap
 * and reports readiness and failures from the map that RoofSeamMap.Ready returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;

namespace SybeRa.Core;

/// <summary>段丸屋根の窪み取りで調べた元の面と、取り込むかどうかの判断。</summary>
internal sealed record RoofSeamSource(
    int Table,
    int Face,
    double AreaM2,
    double ToleranceM,
    int RegionCells,
    double BiasM,
    double StepM,
    double GradientDiff,
    double TurnDeg,
    bool Absorbed,
    IReadOnlyList<(int Table, int Face, double StepM, bool Accepted)> Links,
    int Pieces = 0,
    int AbsorbedCells = 0)
{
    /// <summary>
    /// The "+0.00;-0.00" pattern always shows a sign, so 0.5 prints "+0.50". Links print as (table,
    /// face, step), with "×" appended when a link was not accepted.
    /// </summary>
    public override string ToString() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"元の面(表 {Table}・面 {Face}・{AreaM2:0} m²)続き {RegionCells} マス({Pieces} 塊・取り込み " +
            $"{AbsorbedCells} マス)偏り {BiasM:+0.00;-0.00} 継ぎ目の差 {StepM:+0.00;-0.00} " +
            $"勾配の差 {GradientDiff:0.000} 向きの差 {TurnDeg:0}° 上限 {ToleranceM:0.00} → " +
            $"{(Absorbed ? "取り込む" : "取り込まない")} / " +
            $"組 [{string.Join(", ", Links.Select(link => FormattableString.Invariant($"({link.Table}, {link.Face}, {link.StepM:0.00}{(link.Accepted ? "" : " ×")})")))}]");
}

/// <summary>同じ勾配で続く複数の面を 1 面として扱う束。</summary>
internal sealed record RoofSeamUnit(
    RoofFaceKey Key,
    IReadOnlyList<RoofFaceKey> Members,
    RoofSlope Slope,
    double? GroundM,
    double AreaM2)
{
    public override string ToString() =>
        FormattableString.Invariant($"つないだ勾配の面(代表 表 {Key.Table}・番号 {Key.Unit}・{Members.Count} 個)");
}

/// <summary>
/// 分割が疑わしい面の窪み取り。標高から準備した結果の有無と状態を返す。
/// </summary>
public static class RoofSeams
{
    /// <summary>
    /// A null image passes null heights on to RoofSeamMap.
    /// </summary>
    public static Task<bool> PrepareAsync(FetchedImage? image) => PrepareNowAsync(RoofSeamMap.PrepareAsync(image?.Heights));
    /// <summary>
    /// Only checks whether a prepared map already exists; it does not start or wait for one.
    /// </summary>
    public static bool IsReady(FetchedImage? image) => RoofSeamMap.Ready(image?.Heights) is not null;
    public static string? FailureType(FetchedImage? image) => RoofSeamMap.Ready(image?.Heights)?.FailureType;
    /// <summary>取得直後にまだ段丸屋根の疑いを探している間の表示。</summary>
    public static string PendingNote => UiText.Get("RoofSeams.Text005");
    /// <summary>数値の到着を待っている間の表示。</summary>
    public static string PasteWaitNote => UiText.Get("RoofSeams.Text006");

    /// <summary>
    /// True only when the finished map has content. An exception from the running task passes to
    /// the caller.
    /// </summary>
    internal static async Task<bool> PrepareNowAsync(Task<RoofSeamMap> running) =>
        !(await running.ConfigureAwait(false)).IsEmpty;
}
