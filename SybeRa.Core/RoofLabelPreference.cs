/*
 * Reads and writes the saved roof label style as a small JSON object whose only property used is
 * "roofLabel". The file is the given path, else the path in SYBERA_ROOF_LABEL_FILE, else
 * roof-label.json under the user's application data folder. Load falls back to
 * RoofLabelStyles.Default on anything it cannot use. Save reports failure as false, and Load reads
 * back the name Save wrote.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SybeRa.Core;

/// <summary>保存した区画の表示先起動時の復元先。環境依存の例外はこの既定へ戻る。</summary>
public static class RoofLabelPreference
{
    private const string Key = "roofLabel";
    public const int MaxFileBytes = 64 * 1024;
    public const string FileEnvironmentVariable = "SYBERA_ROOF_LABEL_FILE";
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SybeRa", "roof-label.json");
    /// <summary>
    /// An unset or empty variable falls back to DefaultPath.
    /// </summary>
    public static string CurrentPath =>
        Environment.GetEnvironmentVariable(FileEnvironmentVariable) is { Length: > 0 } path ? path : DefaultPath;

    /// <summary>保存済みの表示先。小さな設定ファイルに限り決められた語以外は既定へ戻す。</summary>
    public static RoofLabelStyle Load(string? path = null)
    {
        try
        {
            var file = new FileInfo(path ?? CurrentPath);
            // The size is checked before reading, so a file over 64 KiB is never read.
            if (!file.Exists || file.Length > MaxFileBytes)
                return RoofLabelStyles.Default;
            using var document = JsonDocument.Parse(File.ReadAllText(file.FullName));
            // A missing key, a non-string value, or a word that Parse rejects (null) all give the
            // default.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty(Key, out var value) &&
                value.ValueKind == JsonValueKind.String &&
                RoofLabelStyles.Parse(value.GetString()) is { } saved
                    ? saved : RoofLabelStyles.Default;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or
            NotSupportedException or ArgumentException)
        {
            return RoofLabelStyles.Default;
        }
    }

    /// <summary>表示を変えた時に保存する。失敗しても false を返すだけで地図は変えない。</summary>
    public static bool Save(RoofLabelStyle style, string? path = null)
    {
        try
        {
            var target = path ?? CurrentPath;
            var directory = Path.GetDirectoryName(target);
            // A bare file name has no directory part, so there is nothing to create.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // Overwrites the whole file with {"roofLabel":"<name>"}, using style.ToString() as the
            // name.
            File.WriteAllText(target, JsonSerializer.Serialize(new { roofLabel = style.ToString() }));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or
            ArgumentException)
        {
            return false;
        }
    }
}
