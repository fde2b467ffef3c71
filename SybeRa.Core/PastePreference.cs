using System.Text.Json;

namespace SybeRa.Core;

/// <summary>貼り付けの選び。画像の形式(null は範囲に合わせる)、写真を書くフォルダ、海岸線を描くか。</summary>
public sealed record PasteOptions(
    ImageFileFormat? Format = null,
    ImageFolderKind FolderKind = ImageFolderKind.BesideDrawing,
    string FolderName = ImageFolders.DefaultFolderName,
    string? FixedFolder = null,
    bool DrawCoast = false)
{
    /// <summary>何も選んでいないとき。</summary>
    public static PasteOptions Default { get; } = new();
}

/// <summary>貼り付けの選びの置き場。環境変数で置き場を変えられる。
/// 中身が壊れていても起動を止めない。</summary>
public static class PastePreference
{
    /// <summary>置き場を差し替える環境変数。</summary>
    public const string FileEnvironmentVariable = "SYBERA_PASTE_FILE";

    /// <summary>既定の置き場。使う人のアプリケーションデータ下。</summary>
    public static string DefaultPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SybeRa",
            "paste.json");

    /// <summary>いま使う置き場。指定された環境変数を優先する。</summary>
    public static string CurrentPath => Environment.GetEnvironmentVariable(FileEnvironmentVariable) is { Length: > 0 } saved
        ? saved
        : DefaultPath;

    /// <summary>選びを読む。無ければ既定。読めない項目は既定で補い、残りは読む。</summary>
    public static PasteOptions Load(string? path = null)
    {
        var defaults = PasteOptions.Default;
        try
        {
            // An explicit path wins over CurrentPath; an empty environment variable counts as
            // unset.
            var target = path ?? CurrentPath;
            if (!File.Exists(target))
            {
                return defaults;
            }

            // A file that is not valid JSON gives all defaults. Inside a valid object, each bad
            // field falls back on its own.
            using var document = JsonDocument.Parse(File.ReadAllText(target));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return defaults;
            }

            // A folder name is taken only when FolderNameProblem finds nothing wrong; it is then
            // normalised.
            var folderName = Text(root, "folderName") is { } name && ImageFolders.FolderNameProblem(name) is null
                ? ImageFolders.NormalizeFolderName(name)
                : defaults.FolderName;
            return new PasteOptions(
                Choice<ImageFileFormat>(root, "format"),
                Choice<ImageFolderKind>(root, "folderKind") ?? defaults.FolderKind,
                folderName,
                Text(root, "fixedFolder"),
                root.TryGetProperty("drawCoast", out var coast) && coast.ValueKind == JsonValueKind.True);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return defaults;
        }
    }

    /// <summary>選びを記録する。書けなければ false。</summary>
    public static bool Save(PasteOptions options, string? path = null)
    {
        try
        {
            var target = path ?? CurrentPath;
            // A bare file name gives an empty directory and the root gives null; no folder is
            // created then.
            var directory = Path.GetDirectoryName(target);
            if (directory is { Length: > 0 })
            {
                Directory.CreateDirectory(directory);
            }

            // Property names must match the ones Load reads.
            File.WriteAllText(target, JsonSerializer.Serialize(new
            {
                format = options.Format?.ToString(),
                folderKind = options.FolderKind.ToString(),
                folderName = options.FolderName,
                fixedFolder = options.FixedFolder,
                drawCoast = options.DrawCoast,
            }));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>画像の形式。選んでいなければ範囲の既定。</summary>
    public static ImageFileFormat FormatFor(ImageFileFormat? chosen, SolarRange range)
        => chosen ?? ImageProcessor.DefaultFormatFor(range);

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>名前(大文字小文字を問わない)が合う選び。無いか文字列でなければ null。</summary>
    internal static T? Choice<T>(JsonElement root, string name) where T : struct, Enum
    {
        // A missing or non-string field gives null, which matches no name, so the result is null.
        var text = Text(root, name);
        foreach (var choice in Enum.GetValues<T>())
        {
            if (string.Equals(choice.ToString(), text, StringComparison.OrdinalIgnoreCase))
            {
                return choice;
            }
        }

        return null;
    }
}
