namespace SybeRa.Core;

/// <summary>貼る写真を書くフォルダ。図面の横のフォルダはまだ無いことがあり、書く側が作る。</summary>
public sealed record ImageFolder(string Path, ImageFolderKind Kind);

/// <summary>写真を書くフォルダを決められない。文は画面の言語で持つ。</summary>
public sealed class ImageFolderException(string message) : Exception(message);

/// <summary>
/// 貼る写真を書くフォルダの決まり。図面と同じ場所に名前を付けたフォルダか、決めた1つのフォルダ。
/// </summary>
public static class ImageFolders
{
    /// <summary>図面の横のフォルダの既定の名前。</summary>
    public const string DefaultFolderName = "SybeRa_Images";

    /// <summary>フォルダの名前の長さの上限。</summary>
    public const int MaxFolderNameLength = 100;

    // どの PC でも Windows のフォルダ名の決まりで確かめる。
    private static readonly char[] InvalidNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// These device names are reserved in any letter case, including COM1–COM9 and LPT1–LPT9.
    /// </summary>
    private static readonly HashSet<string> ReservedNames = new(
        new[] { "CON", "PRN", "AUX", "NUL" }
            .Concat(Enumerable.Range(1, 9).SelectMany(n => new[] { $"COM{n}", $"LPT{n}" })),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>選んだフォルダを短く示す文。決めたフォルダは最後の名前だけ。</summary>
    public static string Describe(PasteOptions options)
    {
        if (options.FolderKind != ImageFolderKind.Fixed)
        {
            return UiText.Format("ImageFolders.Text001", options.FolderName);
        }

        if (string.IsNullOrWhiteSpace(options.FixedFolder))
        {
            return UiText.Get("ImageFolderWindowxaml.Text002");
        }

        // The trailing separator is removed so GetFileName yields the last folder name. A root
        // such as "C:\" has no name, so the whole path is shown.
        var trimmed = Path.TrimEndingDirectorySeparator(options.FixedFolder);
        var name = Path.GetFileName(trimmed);
        return UiText.Format("ImageFolders.Text002", name.Length > 0 ? name : trimmed);
    }

    /// <summary>図面 <paramref name="drawingPath"/> の写真を書くフォルダ。決められなければ <see cref="ImageFolderException"/>。</summary>
    public static ImageFolder Resolve(string drawingPath, PasteOptions options)
    {
        if (ChoiceProblem(options) is { } problem)
        {
            throw new ImageFolderException(problem);
        }

        if (options.FolderKind == ImageFolderKind.Fixed)
        {
            // ChoiceProblem has already required FixedFolder to be fully qualified and existing,
            // so it is not null here.
            return new ImageFolder(Path.GetFullPath(options.FixedFolder!), ImageFolderKind.Fixed);
        }

        // A drawing path with no parent directory, such as a bare root, cannot have a folder
        // beside it.
        if (string.IsNullOrWhiteSpace(drawingPath)
            || Path.GetDirectoryName(Path.GetFullPath(drawingPath)) is not { Length: > 0 } directory)
        {
            throw new ImageFolderException(UiText.Get("ImageFolders.Text003"));
        }

        var folder = Path.Combine(directory, NormalizeFolderName(options.FolderName));
        // A missing folder is accepted because the writer creates it, but a file of the same name
        // would block that.
        if (File.Exists(folder))
        {
            throw new ImageFolderException(UiText.Format("ImageFolders.Text004", folder));
        }

        return new ImageFolder(folder, ImageFolderKind.BesideDrawing);
    }

    /// <summary>
    /// 図面から写真への相対の参照(".\名前\写真.png" や "..\写真\写真.png")。
    /// 別のドライブにあって相対にできなければ null。
    /// </summary>
    public static string? RelativeReference(string drawingDirectory, string imagePath)
    {
        if (string.IsNullOrWhiteSpace(drawingDirectory) || !Path.IsPathFullyQualified(drawingDirectory)
            || !Path.IsPathFullyQualified(imagePath) || IsOtherDrive(drawingDirectory, imagePath))
        {
            return null;
        }

        var relative = Path.GetRelativePath(drawingDirectory, imagePath);
        // GetRelativePath returns an absolute path when the two paths share no root.
        if (Path.IsPathRooted(relative))
        {
            return null;
        }

        // Paths that climb with ".." are kept as they are; anything else gets a leading ".\", so
        // "SybeRa_Images\a.png" becomes ".\SybeRa_Images\a.png".
        return relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            ? relative
            : "." + Path.DirectorySeparatorChar + relative;
    }

    /// <summary>選びのままでは使えない理由。使えれば null。</summary>
    public static string? ChoiceProblem(PasteOptions chosen)
    {
        if (chosen.FolderKind != ImageFolderKind.Fixed)
        {
            return FolderNameProblem(chosen.FolderName);
        }

        if (string.IsNullOrWhiteSpace(chosen.FixedFolder))
        {
            return UiText.Get("ImageFolders.Text005");
        }

        return Path.IsPathFullyQualified(chosen.FixedFolder) && Directory.Exists(chosen.FixedFolder)
            ? null
            : UiText.Format("ImageFolders.Text006", chosen.FixedFolder);
    }

    /// <summary>図面の横のフォルダの名前に使えない理由。使えれば null。</summary>
    public static string? FolderNameProblem(string? name)
    {
        var normalized = NormalizeFolderName(name);
        if (normalized.Length == 0)
        {
            return UiText.Get("ImageFolders.Text007");
        }

        if (normalized.Length > MaxFolderNameLength)
        {
            return UiText.Format("ImageFolders.Text008", MaxFolderNameLength);
        }

        // The reserved-name test uses only the part before the first dot, with trailing spaces
        // trimmed, so "con.txt" and "NUL .x" are both rejected.
        return normalized.IndexOfAny(InvalidNameChars) >= 0
            || normalized.Any(char.IsControl)
            || ReservedNames.Contains(normalized.Split('.')[0].TrimEnd())
                ? UiText.Format("ImageFolders.Text009", normalized)
                : null;
    }

    /// <summary>前後の空白と、Windows が落とす末尾の点を除いた名前。</summary>
    public static string NormalizeFolderName(string? name)
        => (name ?? "").Trim().TrimEnd('.', ' ').Trim();

    /// <summary>フォルダが図面と別のドライブにあるか(相対の参照にできないか)。</summary>
    public static bool IsOtherDrive(string? drawingPath, string? folder)
    {
        // Paths that are empty or not fully qualified count as the same drive.
        if (string.IsNullOrWhiteSpace(drawingPath) || string.IsNullOrWhiteSpace(folder)
            || !Path.IsPathFullyQualified(drawingPath) || !Path.IsPathFullyQualified(folder))
        {
            return false;
        }

        // Roots are compared ignoring case, so "c:\" matches "C:\".
        return !string.Equals(Path.GetPathRoot(drawingPath), Path.GetPathRoot(folder), StringComparison.OrdinalIgnoreCase);
    }
}
