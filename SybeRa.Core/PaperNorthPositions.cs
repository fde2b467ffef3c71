namespace SybeRa.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// 用紙ごとの北の置き場(載せるか、左下の座標)を読み書きし、確かめる。
/// 図面の配置と使う人の設定の両方が同じ符号で持つ。
/// </summary>
public static class PaperNorthPositions
{
    /// <summary>座標の大きさの上限(用紙の単位)。</summary>
    public const double MaxCoordinate = 1_000_000;

    /// <summary>設定に覚えておく用紙の数。</summary>
    public const int MaxRemembered = 50;

    /// <summary>
    /// Decode rejects any other tag, so a format change needs a new tag.
    /// </summary>
    const string Version = "v1";

    /// <summary>置き場に使える座標か。</summary>
    public static bool ValidCoordinate(double value)
        => double.IsFinite(value) && Math.Abs(value) <= MaxCoordinate;

    /// <summary>画面に出す座標。無ければ空。</summary>
    public static string Display(double? value)
        => value is { } number
            ? (Math.Round(number, 3) + 0.0).ToString("0.###", CultureInfo.InvariantCulture)
            : "";

    /// <summary>座標が大きすぎると伝える文。</summary>
    public static string CoordinateTooLarge(string sheet)
        => UiText.Format("PaperNorthPositions.Text001", sheet, Display(MaxCoordinate));

    /// <summary>"v1;載せるか(0/1);X;Y"。座標が無ければ X と Y は空。</summary>
    public static string Encode(PaperNorthPosition row)
    {
        // Coordinates are written only when both are present and in range; otherwise both fields
        // are left empty.
        var placed = HasCoordinates(row);
        return string.Join(";",
            Version,
            row.Enabled ? "1" : "0",
            placed ? row.X!.Value.ToString("R", CultureInfo.InvariantCulture) : "",
            placed ? row.Y!.Value.ToString("R", CultureInfo.InvariantCulture) : "");
    }

    /// <summary><see cref="Encode"/> の逆。読めない符号や用紙名は null。</summary>
    public static PaperNorthPosition? Decode(string? sheet, string? encoded)
    {
        // A blank sheet name makes the row unusable.
        if (string.IsNullOrWhiteSpace(sheet) || encoded is null)
            return null;
        var parts = encoded.Split(';');
        if (parts.Length != 4 || parts[0] != Version || parts[1] is not ("0" or "1"))
            return null;
        var enabled = parts[1] == "1";
        // Both fields empty means no coordinates. If only one is empty, parsing it fails and the
        // row is rejected.
        if (parts[2].Length == 0 && parts[3].Length == 0)
            return new PaperNorthPosition(sheet, enabled);
        // Uses the same range check as Encode and TryValidate; NaN and infinities fail through
        // IsFinite.
        if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !ValidCoordinate(x) || !ValidCoordinate(y))
            return null;
        return new PaperNorthPosition(sheet, enabled, x, y);
    }

    /// <summary>残す意味がある行か(載せるか、座標がある)。</summary>
    public static bool ShouldStore(PaperNorthPosition row)
        => row.Enabled || HasCoordinates(row);

    /// <summary>
    /// 覚えておく行。いまの行を先に、覚えていた行のうち同じ用紙名(大文字小文字を区別しない)の
    /// 無いものを後に並べ、残す意味の無い行を除いて <see cref="MaxRemembered"/> までにする。
    /// いまの行で空けた用紙は、覚えていた行からも消える。
    /// </summary>
    public static IReadOnlyList<PaperNorthPosition> Recent(
        IReadOnlyList<PaperNorthPosition> current, IReadOnlyList<PaperNorthPosition> remembered)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<PaperNorthPosition>();
        foreach (var row in current.Concat(remembered))
        {
            // The first row for each name wins, and current rows come first. The name is claimed
            // before ShouldStore, so an emptied current row still hides the remembered row for
            // that sheet.
            if (string.IsNullOrWhiteSpace(row.Sheet) || !seen.Add(row.Sheet))
                continue;
            if (ShouldStore(row))
                rows.Add(row);
            // Only stored rows count toward the cap.
            if (rows.Count == MaxRemembered)
                break;
        }
        return rows;
    }

    /// <summary>用紙名だけを覚えていた古い設定を、その用紙に載せる行にする。</summary>
    public static IReadOnlyList<PaperNorthPosition> Legacy(string? sheet)
        => string.IsNullOrWhiteSpace(sheet)
            ? Array.Empty<PaperNorthPosition>()
            : new[] { new PaperNorthPosition(sheet, true) };

    /// <summary>
    /// 図面の用紙ごとの最初の行。図面に残した行、覚えていた行、何も無い行の順に選ぶ。
    /// </summary>
    public static IReadOnlyList<PaperNorthPosition> Initial(
        IReadOnlyList<string> sheets, IReadOnlyList<PaperNorthPosition> drawing,
        IReadOnlyList<PaperNorthPosition> remembered)
        => sheets.Select(sheet =>
                (Find(drawing, sheet) ?? Find(remembered, sheet)) is { } found
                    ? found with { Sheet = sheet }
                    : new PaperNorthPosition(sheet))
            .ToArray();

    /// <summary>
    /// 選んだ行の座標を、載せる他の行へ写す。選んだ行の座標が読めなければ何も変えない。
    /// </summary>
    public static IReadOnlyList<PaperNorthPositionInput> CopyToEnabled(
        IReadOnlyList<PaperNorthPositionInput> inputs, int selectedIndex)
    {
        // Read returns null when the row is fine. A non-null problem, or an index out of range,
        // returns an unchanged copy.
        if (selectedIndex < 0 || selectedIndex >= inputs.Count ||
            Read(inputs[selectedIndex], out _, out _) is not null)
            return inputs.ToArray();
        var source = inputs[selectedIndex];
        // The sources are copied too, so unchanged display text keeps carrying the unrounded
        // value.
        return inputs.Select((row, index) => index != selectedIndex && row.Enabled
                ? row with { X = source.X, Y = source.Y, SourceX = source.SourceX, SourceY = source.SourceY }
                : row)
            .ToArray();
    }

    /// <summary>
    /// 入力を確かめて行にする。だめなら最初の問題の文を <paramref name="message"/> に入れる。
    /// </summary>
    public static bool TryValidate(
        IReadOnlyList<PaperNorthPositionInput> inputs,
        out IReadOnlyList<PaperNorthPosition> result,
        out string message)
    {
        var rows = new List<PaperNorthPosition>();
        foreach (var input in inputs)
        {
            // Stops at the first bad row and gives an empty result.
            if (Read(input, out var x, out var y) is { } problem)
            {
                result = Array.Empty<PaperNorthPosition>();
                message = problem;
                return false;
            }
            rows.Add(new PaperNorthPosition(input.Sheet, input.Enabled, x, y));
        }
        result = rows;
        message = "";
        return true;
    }

    /// <summary>一行の座標を読む。読めなければ問題の文。</summary>
    static string? Read(PaperNorthPositionInput input, out double? x, out double? y)
    {
        // Set first because the second TryNumber is skipped when the first one fails.
        y = null;
        if (!TryNumber(input.X, input.SourceX, out x) || !TryNumber(input.Y, input.SourceY, out y))
            return UiText.Format("PaperNorthPositions.Text002", input.Sheet);
        // One coordinate without the other is an error.
        if (x.HasValue != y.HasValue)
            return UiText.Format("PaperNorthPositions.Text003", input.Sheet);
        if ((x is { } left && !ValidCoordinate(left)) || (y is { } bottom && !ValidCoordinate(bottom)))
            return CoordinateTooLarge(input.Sheet);
        return null;
    }

    /// <summary>
    /// 空なら null。表示したままの文字なら元の値(丸める前)を、打ち直した文字なら読んだ数を返す。
    /// </summary>
    static bool TryNumber(string? text, PaperNorthCoordinateSource? source, out double? value)
    {
        value = null;
        // FormKC turns full-width digits, signs and spaces into ASCII before parsing.
        var trimmed = (text ?? "").Normalize(NormalizationForm.FormKC).Trim();
        if (trimmed.Length == 0)
            return true;
        // Compares the raw text, not the trimmed text, with what Display produced. E.g. 12.34567
        // is shown as "12.346"; if left untouched, it is kept as 12.34567.
        if (source is { Value: { } original } && source.DisplayText == text)
        {
            value = original;
            return true;
        }
        // NaN is refused here. Infinities get through and are reported by Read as too large.
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
            double.IsNaN(number))
            return false;
        value = number;
        return true;
    }

    /// <summary>
    /// Both coordinates must be present and in range.
    /// </summary>
    static bool HasCoordinates(PaperNorthPosition row)
        => row.X is { } x && row.Y is { } y && ValidCoordinate(x) && ValidCoordinate(y);

    /// <summary>
    /// The first match wins, ignoring case.
    /// </summary>
    static PaperNorthPosition? Find(IReadOnlyList<PaperNorthPosition> rows, string sheet)
        => rows.FirstOrDefault(row => string.Equals(row.Sheet, sheet, StringComparison.OrdinalIgnoreCase));
}
