namespace SybeRa.Core;

/// <summary>
/// 国土地理院(GSI)の写真を選んだときの決まり。Google の写真での
/// <see cref="SolarRange"/> と <see cref="FetchRules"/> に当たる。
///
/// なぜ別に持つか: GSI の写真は 0.5 m の画素で1枚ずつ取り、Google の写真の
/// 回数と月の上限を使わない。足す取り込みも屋根の高さも無い。
/// </summary>
public static class ImagerySelection
{
    /// <summary>GSI の写真で足す取り込みが無いことの案内。</summary>
    public static string NoFill => UiText.Get("ImagerySelection.Text001");

    /// <summary>GSI の写真に屋根の高さが無いことの案内。</summary>
    public static string NoHeights => UiText.Get("ImagerySelection.Text002");

    /// <summary>GSI で選べる取得範囲。どれも 0.5 m の画素で1枚。</summary>
    public static IReadOnlyList<SolarRange> GsiRanges { get; } = new[] { 100, 200, 300, 500, 970 }
        .Select(edge => new SolarRange(edge, 0.5))
        .ToArray();

    /// <summary>写真の出どころの呼び名。GSI では年度(layer は "latest" か年)を添える。</summary>
    public static string Name(ImagerySource source, string layer)
    {
        if (source != ImagerySource.Gsi)
        {
            return UiText.Get("ImagerySelection.Text003");
        }

        var year = int.TryParse(layer, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? UiText.Format("MainWindowImagery.Text009", number)
            : UiText.Get("MainWindowImagery.Text008");
        return UiText.Format("ImagerySelection.Text004", year);
    }

    /// <summary>
    /// GSI の写真を取り込む手前で止める理由。ログインとプラグインの更新だけを見る。
    /// 取得の可否と月の上限は Google の写真の回数なので見ない。
    /// </summary>
    public static string? BlockReason(
        DeviceStatus? status, bool loginRequired, Uri siteUrl, DateTimeOffset? now = null) =>
        loginRequired || status is { PluginUpdateRequired: true }
            ? FetchRules.BlockReason(status, loginRequired, siteUrl, now)
            : null;

    /// <summary>
    /// GSI の写真を取れなかったときの文。サーバの理由に次の手を添える。
    /// GSI に限らない失敗は null(呼出し側のいつもの説明に任せる)。
    /// </summary>
    public static string? Error(ServerException exception)
    {
        var step = exception.Code switch
        {
            "gsi-no-photo" => UiText.Get("ImagerySelection.Text005"),
            "gsi-tile-limit" => UiText.Get("ImagerySelection.Text006"),
            "gsi-rate-limit" or "gsi-upstream" => UiText.Get("ImagerySelection.Text007"),
            _ => null,
        };
        return step is null ? null : $"{ServerMessageText.For(exception)}\n{step}";
    }
}
