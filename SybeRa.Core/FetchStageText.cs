namespace SybeRa.Core;

/// <summary>取得中の状態欄の文。いまの段階と、待っている秒数や受け取った量、数えた枚数を添える。</summary>
public static class FetchStageText
{
    private const double Megabyte = 1024d * 1024d;

    /// <summary>
    /// 段階の文。応答待ちには待った秒数を、受け取り中には受け取った量(分かれば全体も)を添える。
    /// 作業が枚数を告げていれば、その枚数を前に置く。
    /// </summary>
    public static string Format(FetchStage stage, TimeSpan elapsed, int? fetched, int? total)
    {
        var text = stage.Kind switch
        {
            FetchStageKind.WaitingForResponse =>
                UiText.Format("FetchStageText.Text001", (int)Math.Max(0, elapsed.TotalSeconds)),
            FetchStageKind.Receiving => stage.Total is { } whole && whole > 0
                ? UiText.Format("FetchStageText.Text002", stage.Received / Megabyte, whole / Megabyte)
                : UiText.Format("FetchStageText.Text003", stage.Received / Megabyte),
            FetchStageKind.Opening => UiText.Get("FetchStageText.Text004"),
            FetchStageKind.Saving => UiText.Get("FetchStageText.Text005"),
            _ => UiText.Get("FetchStageText.Text006"),
        };
        return fetched is { } done && total is { } all
            ? UiText.Format("FetchStageText.Text007", done, all, text)
            : text;
    }
}
