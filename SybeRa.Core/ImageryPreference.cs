using System.Text.Json;

namespace SybeRa.Core;

/// <summary>最後に選んだ写真の出どころ(Google か地理院)の置き場。
/// 中身が壊れていても起動を止めず、Google に戻す。</summary>
public static class ImageryPreference
{
    private const string Key = "source";

    /// <summary>置き場を差し替える環境変数。</summary>
    public const string FileEnvironmentVariable = "SYBERA_IMAGERY_FILE";

    /// <summary>既定の置き場。使う人のアプリケーションデータ下。</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SybeRa", "imagery.json");

    /// <summary>いま使う置き場。指定された環境変数を優先する。</summary>
    public static string CurrentPath =>
        Environment.GetEnvironmentVariable(FileEnvironmentVariable) is { Length: > 0 } path ? path : DefaultPath;

    /// <summary>選んだ出どころを読む。無いか読めないか知らない語なら Google。</summary>
    public static ImagerySource Load(string? path = null)
    {
        try
        {
            var target = path ?? CurrentPath;
            if (!File.Exists(target))
                return ImagerySource.Google;
            using var document = JsonDocument.Parse(File.ReadAllText(target));
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(Key, out var value)
                && value.ValueKind == JsonValueKind.String
                && Enum.TryParse<ImagerySource>(value.GetString(), true, out var saved)
                && Enum.IsDefined(saved)
                    ? saved : ImagerySource.Google;
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return ImagerySource.Google;
        }
    }

    /// <summary>選んだ出どころを記録する。書けなければ false。</summary>
    public static bool Save(ImagerySource source, string? path = null)
    {
        try
        {
            var target = path ?? CurrentPath;
            var directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(target, JsonSerializer.Serialize(new { source = source.ToString() }));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }
}
