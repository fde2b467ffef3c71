namespace SybeRa.Core;

/// <summary>
/// 貼った航空写真の覚えておく情報。
/// </summary>
/// <param name="FetchedAt">写真を取った時刻。UTC の値だけを使う。</param>
/// <param name="ImageryDate">国土地理院の記録にある撮影年度。入っていない時はnull。</param>
public sealed record PhotoInfo(DateTimeOffset FetchedAt, string? ImageryDate);
