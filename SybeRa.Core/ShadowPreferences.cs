/*
 * Reads and writes shadow options as JSON, at the path named by an environment variable or else
 * under the per-user application data folder. Load returns default options when the file is
 * missing, holds JSON null, or raises one of the listed I/O or parse exceptions, and it replaces
 * null or incomplete lists. Save creates the parent directory first and reports failure as false
 * instead of throwing.
 */
using System.Text.Json;

namespace SybeRa.Core;

public static class ShadowPreference
{
    public const string FileEnvironmentVariable = "SYBERA_SHADOW_FILE";

    /// <summary>
    /// This is re-read on every access, so an empty or unset variable falls back to
    /// ApplicationData/SybeRa/shadow.json.
    /// </summary>
    public static string CurrentPath =>
        Environment.GetEnvironmentVariable(FileEnvironmentVariable) is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SybeRa", "shadow.json");

    public static ShadowOptions Load(string? path = null)
    {
        try
        {
            var target = path ?? CurrentPath;
            if (!File.Exists(target)) return new ShadowOptions();
            var options = JsonSerializer.Deserialize<ShadowOptions>(File.ReadAllText(target));
            // A file whose content is the JSON literal null deserializes to null.
            if (options is null) return new ShadowOptions();
            // 書き換えられた null の一覧は空の一覧として読む。
            return options with
            {
                CustomSchedule = options.CustomSchedule is { Dates: not null } schedule ? schedule : new ShadowSchedule(),
                Presets = options.Presets?.Where(p => p is { Name: not null, Schedule.Dates: not null }).ToArray()
                    ?? Array.Empty<ShadowPreset>(),
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or NotSupportedException or InvalidOperationException)
        {
            // InvalidOperationException is caught here but not in Save.
            return new ShadowOptions();
        }
    }

    public static bool Save(ShadowOptions options, string? path = null)
    {
        try
        {
            var target = path ?? CurrentPath;
            var directory = Path.GetDirectoryName(target);
            // A bare file name has an empty directory part, so nothing is created and the file
            // goes to the working directory.
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(target, JsonSerializer.Serialize(options));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
