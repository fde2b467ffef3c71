/*
 * Holds the building rows edited for a shadow drawing, and the input record that carries them
 * along with options, location and north angle. Each row works out its Warning and its parsed
 * Height on every read, from its init-time fields and HeightText.
 */
namespace SybeRa;

using System.Collections.Generic;
using SybeRa.Core;

/// <summary>One building row for the shadow drawing: its footprint corners, its kind,
/// an optional warning, and the user-editable height kept as text.</summary>
public sealed class ShadowBuildingRow
{
    private readonly SybeRa.Core.Language _screenLanguage = SybeRa.Core.UiText.CurrentLanguage;

    // 編集可能な高さ。文字列のまま保持し、Height で解釈する。
    // 空欄や不正な値は0へ変えず、Height が null になる。
    public string HeightText { get; set; } = "5";

    public int Number
    {
        get; set;
    }

    public string SourceId
    {
        get; init;
    } = "";

    public string Kind
    {
        // The default text is looked up in the current UI language when the row is created.
        get; init;
    } = global::SybeRa.Core.UiText.Get("ShadowWindowxaml.Text001");

    public IReadOnlyList<SybeRa.Core.ShadowPoint> Corners
    {
        get; init;
    } =
        System.Array.Empty<SybeRa.Core.ShadowPoint>();
    // 凸でない形の警告文は、行を作った時点の言語で作る。
    public string Warning =>
        SourceWarning.Length > 0
            ? SourceWarning
            : SybeRa.Core.ShadowGeometry.IsConvex(Corners)
                ? ""
                : SybeRa.Core.UiText.Get("ShadowWindowxaml.Text002", _screenLanguage);
    /// <summary>
    /// When not empty, it replaces the convexity warning entirely.
    /// </summary>
    public string SourceWarning
    {
        get; init;
    } = "";

    public bool DrawRectangle
    {
        get; init;
    }

    public int CornerCount => Corners.Count;
    /// <summary>
    /// Parses with the invariant culture: "5" gives 5 and "1e3" gives 1000, while "0", "-2", "5,5"
    /// or an infinite value give null.
    /// </summary>
    public double? Height
    {
        get
        {
            return double.TryParse(
                HeightText,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double height
                ) && double.IsFinite(height) && height > 0
                ? height
                : null;
        }
    }
}

public record ShadowDrawingInput(
    ShadowOptions Options,
    LatLng Location,
    double NorthRadians,
    IReadOnlyList<ShadowBuildingRow> Buildings
)
{
    /// <summary>
    /// Left at default(Language) unless set with an initializer.
    /// </summary>
    public Language DocumentLanguage { get; init; }
}
