/*
 * Holds the shadow-study settings handed from the screen to the calculation, and turns them into
 * one input per day to study. Days resolves the spring equinox day for Year and checks the custom
 * schedule. It then picks (month, day, label) entries according to DayMode and builds a
 * ShadowDayInput for each entry. The hours, step and range flags on each input also depend on
 * DayMode. All labels are read through UiText while documentLanguage is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SybeRa.Core;

/// <summary>影の検討の設定を、画面から呼び出しに受け渡す入れ物。</summary>
public sealed record ShadowOptions
{
    /// <summary>見る日の決め方。</summary>
    public ShadowDayMode DayMode { get; init; }

    /// <summary>春分の日を割り出す年。</summary>
    public int Year { get; init; } = DateTime.Today.Year;

    /// <summary>日付を自分で指定するときの年月日。</summary>
    public DateTime SpecifiedDate { get; init; } = DateTime.Today;

    /// <summary>時刻欄に出す時刻。</summary>
    public ShadowTimeMode TimeMode { get; init; }

    /// <summary>日の出・日の入りの時刻の求め方。</summary>
    public ShadowTimeBasis TimeBasis { get; init; }

    /// <summary>何時間ごとに影の長さを測るか。</summary>
    public double StepHours { get; init; } = 1;

    /// <summary>敷地全体を検討するときに使う仮の建物の高さ。</summary>
    public double AllHeightM { get; init; } = 5;

    /// <summary>陰の線の脇に時刻を描くかどうか。</summary>
    public bool DrawHourLabels { get; init; } = true;

    /// <summary>文字に白い縁を付けて線に埋もれないようにするかどうか。</summary>
    public bool MaskText { get; init; } = false;

    /// <summary>陰の記録の文字の高さ。未指定なら 1000。</summary>
    public double? TextHeight { get; init; }

    /// <summary>図面に注記を置くかどうか。</summary>
    public bool PlaceNotes { get; init; } = true;

    /// <summary>見る日ごとに影の線を独立した図形の集まりにまとめてから追加するかどうか。</summary>
    public bool MakeBlocks { get; init; } = true;

    /// <summary>影の先端がたどった線を追加するかどうか。</summary>
    public bool DrawLocus { get; init; }

    /// <summary>自分で決めるとき使う日付・時刻・刻み。</summary>
    public ShadowSchedule CustomSchedule { get; init; } = new();

    /// <summary>保存してある設定の一覧。</summary>
    public IReadOnlyList<ShadowPreset> Presets { get; init; } = Array.Empty<ShadowPreset>();

    /// <summary>選ばれている記録の名前。</summary>
    public string SelectedPreset { get; init; }

    /// <summary>この設定で見る日ごとの入力を作る。</summary>
    public IReadOnlyList<ShadowDayInput> Days(
        LatLng location,
        double north,
        IReadOnlyList<ShadowBuilding> buildings,
        ShadowPoint? note,
        Language documentLanguage = Language.Japanese)
    {
        // Labels from UiText.Get and UiText.Format inside this block follow documentLanguage, and
        // the scope ends when the block exits.
        using (UiText.Use(documentLanguage))
        {
            // The equinox day is resolved for every mode, so a Year the sun routine cannot handle
            // (it returns null, the message names 1980–2099) rejects the whole call even when
            // DayMode is not SpringEquinox.
            var equinoxDay = ShadowSun.SpringEquinoxDay(Year)
                ?? throw new ArgumentException("年は1980～2099で入力してください。");
            // Only Custom mode validates its schedule, and it is checked against Year because the
            // custom dates are placed in that year.
            if (DayMode == ShadowDayMode.Custom && !CustomSchedule.IsValid(Year))
                throw new ArgumentException("自由に決める日付・時刻・刻みを確かめてください。");
            // Each entry is (month, day, label). The fallback arm keeps only the month and day of
            // SpecifiedDate, so SpecifiedDate 2023-07-10 with Year 2025 is studied as 2025-07-10
            // with an empty label.
            var days = DayMode switch
            {
                ShadowDayMode.SpringEquinox => [(3, equinoxDay, UiText.Get("Window.SpringDay"))],
                ShadowDayMode.StandardDays =>
                [
                    (12, 22, UiText.Get("Window.WinterSolstice")),
                    (6, 21, UiText.Get("Window.SummerSolstice")),
                    (3, 20, UiText.Get("Window.SpringEquinox")),
                    (9, 23, UiText.Get("Window.AutumnEquinox")),
                ],
                ShadowDayMode.Custom => CustomSchedule.Dates.Select(d => (d.Month, d.Day, UiText.Format("ShadowDrawing.Text003", d.Month, d.Day))).ToArray(),
                _ => [(SpecifiedDate.Month, SpecifiedDate.Day, "")],
            };
            // Mode decides precedence. SpringEquinox always uses 10–14 o'clock, a 1-hour step and
            // a drawn range. Custom takes hours, step and range from its schedule. Other modes use
            // 8–16 only for EightToSixteen and otherwise leave FixedHours null. TextHeight falls
            // back to 1000.
            return days.Select(d => new ShadowDayInput(new DateOnly(Year, d.Month, d.Day), location.Lat, location.Lng, buildings, north)
            {
                TimeBasis = TimeBasis,
                DayName = d.Item3,
                FixedHours = DayMode == ShadowDayMode.SpringEquinox
                    ? new ShadowHourRange(10, 14)
                    : DayMode == ShadowDayMode.Custom ? CustomSchedule.Hours
                    : TimeMode == ShadowTimeMode.EightToSixteen ? new ShadowHourRange(8, 16)
                    : null,
                StepHours = DayMode == ShadowDayMode.SpringEquinox ? 1
                    : DayMode == ShadowDayMode.Custom ? CustomSchedule.StepHours : StepHours,
                DrawRange = DayMode == ShadowDayMode.SpringEquinox
                    || (DayMode == ShadowDayMode.Custom && CustomSchedule.DrawRange),
                DrawHourLabels = DrawHourLabels,
                DrawLocus = DrawLocus,
                TextHeight = TextHeight ?? 1000,
                NotePoint = note,
            }).ToArray();
        }
    }
}
