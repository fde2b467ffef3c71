/*
 * Persists the PDF options as a small JSON file in the user's application-data folder, or at a
 * given path. Load returns defaults on the listed I/O and parse failures. It recovers each field
 * separately, so one bad value does not discard the others. Save writes enum names, which Load
 * parses back.
 */
using System.Text.Json;

namespace SybeRa.Core;

public static class HazardPdfPreference
{
    private static string CurrentPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SybeRa",
        "hazard-pdf.json");

    /// <summary>
    /// An explicit path, when given, replaces the default location.
    /// </summary>
    public static HazardPdfOptions Load(string? path = null)
    {
        try
        {
            var file = path ?? CurrentPath;
            // A missing file, or one over 64 KiB, returns the defaults without being read.
            if (!File.Exists(file) || new FileInfo(file).Length > 64 * 1024)
                return HazardPdfOptions.Default;
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return HazardPdfOptions.Default;
            var defaults = HazardPdfOptions.Default;
            // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers such as
            // "99" that name no member.
            var background = document.RootElement.TryGetProperty(
                "background",
                out var rawBackground)
                && rawBackground.ValueKind == JsonValueKind.String
                && Enum.TryParse<HazardPdfBaseMap>(rawBackground.GetString(), out var choice)
                && Enum.IsDefined(choice)
                    ? choice
                    : defaults.Background;
            var paper = document.RootElement.TryGetProperty("paper", out var rawPaper)
                && rawPaper.ValueKind == JsonValueKind.String
                && Enum.TryParse<HazardPdfPaper>(rawPaper.GetString(), out var paperSize)
                && Enum.IsDefined(paperSize)
                    ? paperSize
                    : defaults.Paper;
            // Only a literal JSON false turns the coast off; absent, null, the string "false" and
            // 0 all keep it on.
            var includeCoast = !document.RootElement
                .TryGetProperty("includeCoast", out var rawCoast)
                || rawCoast.ValueKind != JsonValueKind.False;
            return new HazardPdfOptions(background, paper, includeCoast);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or JsonException or InvalidOperationException
                or NotSupportedException or ArgumentException)
        {
            return HazardPdfOptions.Default;
        }
    }

    /// <summary>
    /// Returns false instead of throwing on the listed failures. The directory is created first
    /// because WriteAllText does not create it.
    /// </summary>
    public static bool Save(HazardPdfOptions options, string? path = null)
    {
        try
        {
            var file = path ?? CurrentPath;
            var directory = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(file, JsonSerializer.Serialize(new
            {
                background = options.Background.ToString(),
                paper = options.Paper.ToString(),
                includeCoast = options.IncludeCoast
            }));
            return true;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or NotSupportedException
            or ArgumentException)
        {
            return false;
        }
    }
}
