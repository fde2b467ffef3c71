/*
 * Holds one photo set's base tiles, fill tiles and work state, plus a lighter summary record that
 * turns its fields into a localized one-line list entry through UiText, picking extra text by
 * imagery source, remaining days and quality code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeRa.Core
{
    // 1 回の取り込みで取った写真と、そこまでの作業の状態を 1 組にまとめた箱。
    public sealed record PhotoSet(
        string Id,
        string Label,
        DateTimeOffset CreatedAt,
        string ImageryQuality,
        PhotoSetBase Base,
        IReadOnlyList<PhotoSetFill> Fills,
        PhotoWorkState State)
    {
        /// <summary>
        /// Yields base tile ids first, then each fill's ids in list order, lazily and without
        /// removing duplicates.
        /// </summary>
        public IEnumerable<string> AllTileIds =>
            Base.TileIds.Concat(Fills.SelectMany(static fill => fill.TileIds));

        public override string ToString() => $"写真の組「{Label}」";
    }

    // 中身を開かずに一覧を作るための形。
    public sealed record PhotoSetSummary(
        string Id,
        string Label,
        DateTimeOffset CreatedAt,
        int EdgeMeters,
        double PixelSizeM,
        string ImageryQuality,
        int DaysLeft,
        ImagerySource Source = ImagerySource.Google,
        string Layer = "latest")
    {
        public string Display => Describe(TimeZoneInfo.Local) + (Source == ImagerySource.Google ? UiText.Get("PhotoCache.Text007") : "");

        public string Describe(TimeZoneInfo zone)
        {
            var local = TimeZoneInfo.ConvertTime(CreatedAt, zone);
            // Any DaysLeft below 1, including negatives, takes the fixed text instead of a count.
            var days = DaysLeft >= 1 ? UiText.Format("PhotoCache.Text008", DaysLeft) : UiText.Get("PhotoCache.Text009");
            var source = Source == ImagerySource.Gsi
                ? UiText.Get("MainWindowNorthSymbols.Text004") + ImagerySelection.Name(Source, Layer)
                : "";
            // PixelSizeM times 100 gives centimetres, so 0.25 becomes 25.
            return UiText.Format("PhotoCache.Text010", Label, local, EdgeMeters, PixelSizeM * 100, QualityName(ImageryQuality), days, source);
        }

        /// <summary>
        /// Matching is exact and case-sensitive; null or any other code falls to "-".
        /// </summary>
        public static string QualityName(string quality) =>
            quality switch
            {
                "HIGH" => UiText.Get("PhotoCache.Text011"),
                "MEDIUM" => UiText.Get("PhotoCache.Text012"),
                "BASE" => UiText.Get("PhotoCache.Text013"),
                "GSI" => UiText.Get("MainWindowImagery.Text001"),
                _ => "-",
            };

        public override string ToString() => Display;
    }
}
