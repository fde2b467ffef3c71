/*
 * Persists the user's north choice, symbol, paper toggle, sheet and paper north positions as one
 * JSON object. The file is the given path, else the environment variable when non-empty, else
 * SybeRa/north.json under application data. Loading never throws for the caught error kinds and
 * reads each property on its own, so one bad value falls back without losing the rest. Saving a
 * north alone first loads the current file so the other choices survive, and saving a full
 * selection merges its positions with those already stored before overwriting.
 */
using System.Text.Json;

namespace SybeRa.Core;

/// <summary>北の選び方の置き場。環境変数で置き場を変えられる。
/// 中身が壊れていても起動を止めない。</summary>
public static class NorthPreference
{
    /// <summary>
    /// JSON property name for the north choice; the other properties use literal names that must
    /// match those written in Save.
    /// </summary>
    private const string Key = "north";

    /// <summary>置き場を差し替える環境変数。</summary>
    public const string FileEnvironmentVariable = "SYBERA_NORTH_FILE";

    /// <summary>既定の置き場。使う人のアプリケーションデータ下。</summary>
    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SybeRa",
            "north.json");

    /// <summary>いま使う置き場。指定された環境変数を優先する。</summary>
    public static string CurrentPath => Environment.GetEnvironmentVariable(FileEnvironmentVariable) is { Length: > 0 } saved
        ? saved
        : DefaultPath;

    /// <summary>指定を読む。無ければ真北。指定が読めない形でも続きを塞がない。</summary>
    public static NorthReference Load(string? path = null)
    {
        return LoadSelection(path).North;
    }

    /// <summary>北の指定と、記号と載せ方を読む。</summary>
    public static NorthSelection LoadSelection(string? path = null)
    {
        // Missing, unreadable or malformed files and bad paths all end in the catch below with a
        // default selection; exception types outside the listed ones still propagate.
        try
        {
            var target = path ?? CurrentPath;
            // A missing file yields True north with every other field at the record defaults:
            // ArrowN, paper off, no sheet, no positions.
            if (!File.Exists(target))
            {
                return new NorthSelection(NorthReference.True);
            }

            using var document = JsonDocument.Parse(File.ReadAllText(target));
            var root = document.RootElement;
            // A valid JSON root that is an array, string or number is treated like a missing file.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new NorthSelection(NorthReference.True);
            }

            // どれが壊れていても残りは読む。
            var north = root.TryGetProperty(Key, out var value)
                            && value.ValueKind == JsonValueKind.String
                ? Parse(value.GetString())
                : NorthReferences.Default;
            // A missing or non-string symbol uses NorthSymbols.Default; strings are handed to
            // NorthSymbols.Parse.
            var symbol = root.TryGetProperty("symbol", out var symbolValue) && symbolValue.ValueKind == JsonValueKind.String
                ? NorthSymbols.Parse(symbolValue.GetString())
                : NorthSymbols.Default;
            // Only a JSON literal true enables paper; the string "true", false or a missing
            // property all read as false.
            var paperEnabled = root.TryGetProperty("paperEnabled", out var enabled)
                               && enabled.ValueKind == JsonValueKind.True;
            var sheet = root.TryGetProperty("sheet", out var sheetValue) && sheetValue.ValueKind == JsonValueKind.String
                ? sheetValue.GetString()
                : null;
            IReadOnlyList<PaperNorthPosition>? positions = null;
            // Positions stay null unless the property is an array, which makes RememberedPositions
            // fall back to Legacy(Sheet).
            if (root.TryGetProperty("paperPositions", out var positionValue) && positionValue.ValueKind == JsonValueKind.Array)
            {
                var rows = new List<PaperNorthPosition>();
                foreach (var row in positionValue.EnumerateArray())
                {
                    // Rows that are not objects, lack a non-blank sheet string or lack a position
                    // string are skipped, as are rows Decode rejects, so one bad row does not drop
                    // the others.
                    if (row.ValueKind == JsonValueKind.Object
                        && row.TryGetProperty("sheet", out var rowSheet)
                        && rowSheet.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(rowSheet.GetString())
                        && row.TryGetProperty("position", out var encoded)
                        && encoded.ValueKind == JsonValueKind.String)
                    {
                        var decoded = PaperNorthPositions.Decode(rowSheet.GetString(), encoded.GetString());
                        if (decoded is not null)
                        {
                            rows.Add(decoded);
                        }
                    }
                }
                // Recent is given an empty second list here because there is nothing older to
                // merge on load.
                positions = PaperNorthPositions.Recent(rows, []);
            }
            return new NorthSelection(north, symbol, paperEnabled, sheet, positions);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return new NorthSelection(NorthReference.True);
        }
    }

    /// <summary>指定を記録する。他の選びはそのまま残す。</summary>
    public static bool Save(NorthReference north, string? path = null)
    {
        // Loading first keeps the stored symbol, paper toggle, sheet and positions; if loading
        // fails, those take their defaults.
        return Save(LoadSelection(path) with { North = north }, path);
    }

    /// <summary>北と記号と載せ方の選びを記録する。</summary>
    public static bool Save(NorthSelection selection, string? path = null)
    {
        try
        {
            var target = path ?? CurrentPath;
            var directory = Path.GetDirectoryName(target);
            // A bare file name gives an empty directory, which is skipped so the file is written
            // relative to the working directory.
            if (directory is { Length: > 0 })
            {
                Directory.CreateDirectory(directory);
            }

            // Reads the target file before it is overwritten, so the new positions are merged with
            // the ones already remembered there.
            var remembered = selection.Positions is null
                ? null
                : PaperNorthPositions.Recent(selection.Positions, LoadSelection(target).RememberedPositions);
            // With positions given, the stored sheet is that of the first enabled row, or null if
            // none is enabled; otherwise the selection's own Sheet is kept.
            var sheet = selection.Positions is null
                ? selection.Sheet
                : selection.Positions.FirstOrDefault(row => row.Enabled)?.Sheet;
            // North and symbol are written as enum names, which Parse and NorthSymbols.Parse read
            // back. paperPositions is written as null when there is nothing to remember.
            File.WriteAllText(target, JsonSerializer.Serialize(new
            {
                north = selection.North.ToString(),
                symbol = selection.Symbol.ToString(),
                paperEnabled = selection.PaperEnabled,
                sheet,
                paperPositions = remembered?.Select(row => new
                {
                    sheet = row.Sheet,
                    position = PaperNorthPositions.Encode(row),
                }),
            }));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Full-name match ignoring case: "MAGNETIC" gives Magnetic, while "mag" or null gives the
    /// default.
    /// </summary>
    private static NorthReference Parse(string? text)
    {
        foreach (var choice in NorthReferences.Choices)
        {
            if (string.Equals(choice.ToString(), text, StringComparison.OrdinalIgnoreCase))
            {
                return choice;
            }
        }

        // 読めない指定は既定で補う。
        return NorthReferences.Default;
    }
}

/// <summary>北の方向と記号と載せ方の選び。</summary>
public sealed record NorthSelection(
    NorthReference North = NorthReference.True,
    NorthSymbolStyle Symbol = NorthSymbolStyle.ArrowN,
    bool PaperEnabled = false,
    string? Sheet = null,
    IReadOnlyList<PaperNorthPosition>? Positions = null)
{
    /// <summary>記録済みの置き場。無ければ旧形の図枠から補う。</summary>
    public IReadOnlyList<PaperNorthPosition> RememberedPositions => Positions ?? PaperNorthPositions.Legacy(Sheet);
}
