/*
 * Builds the fetch button label and its related prompts. Every count comes from range.FetchCount
 * and every button name from FetchButtonName, so the button and the notes never show different
 * names or numbers.
 */
namespace SybeRa.Core;

/// <summary>
/// 取り込みボタンと、その数の案内(§18.25/§18.36k)。
///
/// なぜ一箇所に集めているか: 同じ札で違う数字を示さないよう、数はどれも
/// 範囲の取得の件数から取る。
/// </summary>
public static class FetchWording
{
    /// <summary>ボタンと「足りない」の文に使う呼び名。ボタンと案内が別の語にならないようにする。</summary>
    public static string FetchButtonName => UiText.Get("MainWindowxaml.Text008");

    /// <summary>
    /// The label combines the shared button name with how many fetches the range needs.
    /// </summary>
    public static string FetchButton(SolarRange range) =>
        UiText.Format("ImportScreenText.Text017", FetchButtonName, range.FetchCount);

    /// <summary>中央を選び直したときの案内。</summary>
    public static string RecenterNote(SolarRange range) =>
        UiText.Format("ServerGuidance.Text030", range.FetchCount);

    /// <summary>住所の候補が見つかったときの案内。</summary>
    public static string CandidatePrompt(int candidateCount, SolarRange range) =>
        candidateCount == 1
            ? UiText.Format("ServerGuidance.Text031", FetchButtonName, range.FetchCount)
            : UiText.Format("ServerGuidance.Text032", candidateCount, FetchButtonName, range.FetchCount);
}
