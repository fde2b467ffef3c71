using System.Text.Json;

namespace SybeRa.Core;

public static class ShadowPreference
{
    public const string FileEnvironmentVariable = "SYBERA_SHADOW_FILE";

    public static string CurrentPath =>
        Environment.GetEnvironmentVariable(FileEnvironmentVariable) is { Length: > 0 } path
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SybeRa", "shadow.json");

    public static bool Save(ShadowOptions options, string? path = null)
    {
        try
        {
            var target = path ?? CurrentPath;
            var directory = Path.GetDirectoryName(target);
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
