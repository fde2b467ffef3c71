/*
 * Checks user-entered folder names and turns layer names into distinct PDF file names that Windows
 * accepts. FolderError tests emptiness, forbidden or control characters, a trailing space or dot,
 * length and reserved device names, in that order, and returns the first message or null.
 * PathError then adds full-path length checks. SafeFile swaps forbidden characters for full-width
 * lookalikes, Files numbers duplicates without regard to case, and Available appends (n) until the
 * callback reports the name as free.
 */
using System.Globalization;

namespace SybeRa.Core;

public static class HazardPdfNames
{
    private const string Forbidden = "\\/:*?\"<>|";

    public static string Duplicate => UiText.Get("HazardPdfRules.Text002", Language.Japanese);

    public static string? FolderError(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return UiText.Get("HazardPdfRules.Text003");
        if (name.Any(c => char.IsControl(c) || Forbidden.Contains(c))) return UiText.Get("HazardPdfRules.Text004");
        if (name.EndsWith(' ') || name.EndsWith('.')) return UiText.Get("HazardPdfRules.Text005");
        if (name.Length > 100) return UiText.Get("HazardPdfRules.Text006");
        if (Reserved(name)) return UiText.Get("HazardPdfRules.Text007");
        return null;
    }

    private static bool Reserved(string name)
    {
        // Only the part before the first dot counts, with trailing spaces dropped and letters
        // uppercased. So "con.txt" and "Com1 .pdf" both match, as does COM or LPT followed by 1–9
        // or a superscript 1–3.
        var n = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        return new[] { "CON", "PRN", "AUX", "NUL" }.Contains(n)
            || (n.Length == 4 && (n.StartsWith("COM", StringComparison.Ordinal) || n.StartsWith("LPT", StringComparison.Ordinal))
                && "123456789¹²³".Contains(n[3]));
    }

    public static string SafeFile(string name)
    {
        var text = new string(name.Select(c =>
        {
            var i = Forbidden.IndexOf(c);
            // A forbidden character maps by its index to the full-width character at the same
            // position, and a control character becomes '_'.
            return i < 0 ? char.IsControl(c) ? '_' : c : "＼／：＊？＂＜＞｜"[i];
        }).ToArray()).TrimEnd(' ', '.');
        // The length is capped at 90 and then trimmed again, so the cut cannot leave a trailing
        // space or dot.
        if (text.Length > 90) text = text[..90].TrimEnd(' ', '.');
        // An empty or reserved result gets a "_" prefix, for example "NUL" becomes "_NUL".
        return string.IsNullOrEmpty(text) || Reserved(text) ? "_" + text : text;
    }

    public static IReadOnlyDictionary<string, string> Files(IEnumerable<HazardLayer> layers)
    {
        using var _ = UiText.Use(Language.Japanese);
        var result = new Dictionary<string, string>();
        // The index file name is reserved up front, so no layer can take it.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "00_一覧表.pdf" };
        foreach (var layer in layers)
        {
            var stem = SafeFile(layer.Name);
            var file = stem + ".pdf";
            // For example, two layers both named "A" map to "A.pdf" and "A(2).pdf".
            for (var n = 2; !used.Add(file); n++) file = stem + "(" + n.ToString(CultureInfo.InvariantCulture) + ").pdf";
            result.Add(layer.Id, file);
        }
        return result;
    }

    public static string Available(string seed, Func<string, bool> exists)
    {
        var file = seed;
        for (var n = 2; exists(file); n++)
        {
            var suffix = "(" + n.ToString(CultureInfo.InvariantCulture) + ")";
            // The seed is cut so that stem plus suffix stays within 100 characters. A dangling
            // high surrogate is then dropped so no half pair remains.
            var raw = seed[..Math.Min(seed.Length, 100 - suffix.Length)].TrimEnd(' ', '.');
            if (raw.Length > 0 && char.IsHighSurrogate(raw[^1])) raw = raw[..^1];
            var stem = raw.Length == 0 ? "_" : raw;
            file = stem + suffix;
        }
        return file;
    }

    public static string? PathError(string parent, string? name, IEnumerable<string> files)
    {
        var error = FolderError(name);
        if (error != null) return error;
        try
        {
            if (!Path.IsPathFullyQualified(parent)) return UiText.Get("HazardPdfRules.Text008");
            var folder = Path.GetFullPath(Path.Combine(parent, name!));
            // Every file, the index name and a 42-character name must each fit under 260
            // characters inside the folder. A 44-character sibling name in the parent must fit as
            // well.
            var tooLong = files.Append("00_一覧表.pdf").Append(new string('x', 42)).Any(file => Path.Combine(folder, file).Length >= 260);
            if (tooLong || Path.Combine(parent, ".aerial-pdf-" + new string('x', 32)).Length >= 260) return UiText.Get("HazardPdfRules.Text009");
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed paths map to one generic message instead of throwing.
            return UiText.Get("HazardPdfRules.Text010");
        }
        return null;
    }
}
