namespace SybeRa.Core;

/// <summary>
/// 取り込み画面(AERIAL)の横の欄と確認の文言。三つの手順の見出しと要約、操作の名前、
/// 確認の題と答えの名前をここにまとめる。
/// </summary>
public static class ImportText
{
    /// <summary>手順の見出し。</summary>
    public static string StepTitle(ImportStep step) => step switch
    {
        ImportStep.Fetch => UiText.Get("ImportScreenText.Text001"),
        ImportStep.Adjust => UiText.Get("ImportScreenText.Text002"),
        _ => UiText.Get("ImportScreenText.Text003"),
    };

    /// <summary>使い方の欄に並べる段落。</summary>
    public static IReadOnlyList<string> HelpLines =>
    [
        UiText.Get("ImportScreenText.Text004"),
        UiText.Get("ImportScreenText.Text005"),
        UiText.Get("ImportScreenText.Text006"),
        UiText.Get("ImportScreenText.Text007"),
        UiText.Get("ImportScreenText.Text008"),
    ];

    /// <summary>写真の上に出す、いまの操作の名前。何も選んでいなければ枠の操作か、写真が無いこと。</summary>
    public static string ModeTitle(ImportMode mode, bool haveBits) => mode switch
    {
        ImportMode.Level => UiText.Get("ImportScreenText.Text009"),
        ImportMode.Recenter => UiText.Get("ImportScreenText.Text010"),
        ImportMode.Roof => UiText.Get("ImportScreenText.Text011"),
        ImportMode.Ground => UiText.Get("ImportScreenText.Text012"),
        _ => haveBits ? UiText.Get("ImportScreenText.Text013") : UiText.Get("ImportScreenText.Text014"),
    };

    /// <summary>操作を終えるボタンの名前。点を選ぶ操作はそこで終わり、一回きりの操作は取りやめになる。</summary>
    public static string FinishName(ImportMode mode) => mode switch
    {
        ImportMode.None => "",
        ImportMode.Roof or ImportMode.Ground => UiText.Get("ImportScreenText.Text015"),
        _ => UiText.Get("ImportScreenText.Text016"),
    };

    /// <summary>
    /// 手順1の要約。詳しくは大きさと一画素の大きさ、短くは写真の出どころだけ。
    /// </summary>
    public static string FetchSummary(bool haveBits, double widthM, double heightM, double cellM,
        bool fromCache, bool withDetails)
    {
        if (!haveBits) return withDetails ? UiText.Get("ImportScreenText.Text018") : "";
        if (!withDetails)
            return fromCache ? UiText.Get("ImportScreenText.Text019") : UiText.Get("ImportScreenText.Text020");
        return UiText.Format("ImportScreenText.Text021", widthM, heightM, cellM * 100)
            + (fromCache ? UiText.Get("ImportScreenText.Text022") : "");
    }

    /// <summary>手順2の要約: 向き、北、切り取る範囲。</summary>
    public static string AdjustSummary(double headingDeg, NorthReference north, double? widthM, double? heightM) =>
        UiText.Format("ImportScreenText.Text023", headingDeg, NorthReferences.Name(north))
        + (widthM is { } width && heightM is { } height
            ? UiText.Format("ImportScreenText.Text024", width, height)
            : "");

    /// <summary>手順3の要約。測れない理由が先、測れるなら点と面の数。</summary>
    public static string RoofSummary(bool statusKnown, bool roofAllowed, bool haveBits, bool hasTables,
        int points, int markedFaces, int otherFaces)
    {
        if (!statusKnown) return UiText.Get("ImportScreenText.Text025");
        if (!roofAllowed) return UiText.Get("ImportScreenText.Text026");
        if (!haveBits) return NeedPhoto;
        if (!hasTables) return UiText.Get("ImportScreenText.Text027");
        if (points == 0) return UiText.Get("ImportScreenText.Text028");
        return UiText.Format("ImportScreenText.Text029", points, markedFaces, otherFaces);
    }

    /// <summary>枠の外にあって貼り付けない点の数。</summary>
    public static string OutsideNote(int count) => UiText.Format("ImportScreenText.Text030", count);

    /// <summary>測った点の数。</summary>
    public static string PointCount(int count) => UiText.Format("ImportScreenText.Text031", count);

    public static string NeedPhoto => UiText.Get("ImportScreenText.Text032");

    public static string PasteNext => UiText.Get("ImportScreenText.Text033");

    public static string HelpName => UiText.Get("ImportScreenText.Text034");

    public static string DetailName => UiText.Get("ImportScreenText.Text035");

    public static string AccountName => UiText.Get("ImportScreenText.Text036");

    public static string HistoryName => UiText.Get("ImportScreenText.Text037");

    /// <summary>履歴ボタン。件数を添える。</summary>
    public static string HistoryButton(int count) => UiText.Format("ImportScreenText.Text038", count);

    /// <summary>
    /// 見出しの残り回数。確かめた回数が無いうちは何も出さない。試用中は試用の回数と分かるように書く。
    /// </summary>
    public static string HeaderCount(UsageCount? usage, DeviceStatus? status, DateTimeOffset now) =>
        usage is null
            ? ""
            : UiText.Format(ServerGuidance.IsTrialUsage(status, now) ? "ImportScreenText.Text039" : "ImportScreenText.Text040",
                usage.Remaining, usage.Limit);

    /// <summary>中心を選び直すボタン。Google の写真は取り直すたびに数えるので、その枚数を添える。</summary>
    public static string RecenterButton(SolarRange range) => UiText.Format("ImportScreenText.Text041", range.FetchCount);

    public static string RecenterTitle => UiText.Get("ImportScreenText.Text042");

    public static string RecenterOkName(int fetches) => UiText.Format("ImportScreenText.Text043", fetches);

    public static string LevelHintStart => UiText.Get("ImportScreenText.Text044");

    public static string LevelHintEnd => UiText.Get("ImportScreenText.Text045");

    public static string ClearMessage(int points) => UiText.Format("ImportScreenText.Text046", points);

    public static string ClearTitle => UiText.Get("ImportScreenText.Text047");

    public static string ClearOkName => UiText.Get("ImportScreenText.Text048");

    public static string DeleteCacheTitle => UiText.Get("ImportScreenText.Text049");

    public static string DeleteCacheOkName => UiText.Get("ImportScreenText.Text050");

    public static string FillTitle => UiText.Get("ImportScreenText.Text051");

    public static string FillOkName(int fetches) => UiText.Format("ImportScreenText.Text052", fetches);
}
