using System.Text.Json;

namespace SybeRa.Core;

/// <summary>画面の言語と、図面へ書く言語の選び。</summary>
public sealed record LanguageOptions(Language Screen, Language Document);

/// <summary>言語の選びの置き場。環境変数で置き場を変えられる。
/// 中身が壊れていても起動を止めない。</summary>
public static class LanguagePreference
{
    /// <summary>置き場を差し替える環境変数。</summary>
    public const string FileEnvironmentVariable = "SYBERA_LANGUAGE_FILE";

    /// <summary>既定の置き場。使う人のアプリケーションデータ下。</summary>
    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SybeRa",
            "language.json");

    /// <summary>いま使う置き場。指定された環境変数を優先する。</summary>
    public static string CurrentPath => Environment.GetEnvironmentVariable(FileEnvironmentVariable) is { Length: > 0 } saved
        ? saved
        : DefaultPath;

    private static readonly LanguageOptions Japanese = new(Language.Japanese, Language.Japanese);

    /// <summary>選びを読む。無いか読めなければ <paramref name="fallback"/>(既定は画面も図面も日本語)。
    /// 片方だけ読めないときは、その片方だけを補う。</summary>
    public static LanguageOptions Load(string? path = null, LanguageOptions? fallback = null)
    {
        var defaults = fallback ?? Japanese;
        try
        {
            var target = path ?? CurrentPath;
            if (!File.Exists(target))
            {
                return defaults;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(target));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return defaults;
            }

            return new LanguageOptions(
                PastePreference.Choice<Language>(root, "screen") ?? defaults.Screen,
                PastePreference.Choice<Language>(root, "document") ?? defaults.Document);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return defaults;
        }
    }

    /// <summary>選びを記録する。書けなければ false。</summary>
    public static bool Save(LanguageOptions options, string? path = null)
    {
        try
        {
            var target = path ?? CurrentPath;
            var directory = Path.GetDirectoryName(target);
            if (directory is { Length: > 0 })
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(target, JsonSerializer.Serialize(new
            {
                screen = options.Screen.ToString(),
                document = options.Document.ToString(),
            }));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }
}
