namespace SybeRa.Core;

/// <summary>
/// 屋根の面を求めた結果です。
/// </summary>
/// <param name="Table">面を載せた高さの表です。</param>
/// <param name="Paused">求める処理が途中で止まったかどうか。</param>
/// <param name="Package">面のデータをまとめたものです。無ければ null です。</param>
public sealed record RoofFacesResult(
    HeightTable Table,
    bool Paused = false,
    byte[]? Package = null);

/// <summary>
/// 屋根の面を求める要求への応答です。
/// </summary>
/// <param name="Status">応答の状態です。</param>
/// <param name="Package">面のデータをまとめたものです。無ければ null です。</param>
/// <param name="RetryAfterMs">もう一度問い合わせるまでの待ち時間（ミリ秒）です。</param>
/// <param name="Progress">処理の進み具合（0..1）です。無ければ null です。</param>
public sealed record RoofFacesReply(
    string? Status,
    byte[]? Package = null,
    int RetryAfterMs = 0,
    double? Progress = null)
{
    /// <summary>
    /// Replaces the record's generated text, so printing a reply never shows its status, package
    /// bytes, wait time or progress.
    /// </summary>
    public override string ToString() => "屋根の面の応答";
}
