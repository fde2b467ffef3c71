namespace SybeRa.Core;

/// <summary>ハザードのサムネイルを作るための材料。写真、向き、切り取り枠、取得済みのタイルと、タイルの取得手段。</summary>
public sealed record HazardThumbnailContext(
    FetchedImage? Photo, double Heading, CropFrame Frame, HazardPlaceTiles? Cache,
    Func<HazardPlan, CancellationToken, Task<IReadOnlyList<HazardLayerTiles>>> Fetch);
