using System.Globalization;
using System.Text.RegularExpressions;
using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public sealed class UiTextTableTests
{
    // A literal key as the first argument of UiText.Get/Format, or as either side of a ternary there.
    private static readonly Regex CallKey = new(
        @"UiText\s*\.\s*(?:Get|Format)\s*\(\s*(?:""(?<key>[^""\r\n]+)""|[^""();]*?\?\s*""(?<key>[^""\r\n]+)""\s*:\s*""(?<key>[^""\r\n]+)"")\s*[,)]");

    // The key of UiText.FormatFor(language, key, arguments) when it is a literal.
    private static readonly Regex FormatForKey = new(@"UiText\s*\.\s*FormatFor\s*\([^"";]*?,\s*""(?<key>[^""\r\n]+)""\s*[,)]");

    // Get or Format without the class name, in a file that says `using static SybeRa.Core.UiText;`.
    private static readonly Regex StaticKey = new(@"(?<![\w.])(?:Get|Format)\s*\(\s*""(?<key>[^""\r\n]+)""\s*[,)]");

    // {local:Text Some.Key} or {ui:Text Key=Some.Key} in XAML.
    private static readonly Regex XamlKey = new(@"\{\s*\w+:Text\s+(?:Key\s*=\s*)?(?<key>[A-Za-z][\w.\-]*)\s*\}");

    // Any string literal shaped like a key; counted when its prefix is one the calls use (keys held in constants).
    private static readonly Regex KeyLike = new(@"""(?<key>[A-Z][A-Za-z0-9]*\.[A-Za-z0-9_.\-]+)""");

    /// <summary>
    /// Captures the index of {0}, {1,5} or {0:N2}; alignment and format are ignored.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)(?:[,:][^{}]*)?\}");

    [Fact]
    public void Every_key_the_sources_use_has_three_texts_with_the_same_placeholders()
    {
        var sources = SourceFiles().Select(path => (path, text: File.ReadAllText(path))).ToArray();
        var used = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (path, text) in sources)
        {
            var patterns = path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)
                ? new[] { XamlKey }
                : text.Contains("using static SybeRa.Core.UiText;", StringComparison.Ordinal)
                    ? new[] { CallKey, FormatForKey, StaticKey }
                    : new[] { CallKey, FormatForKey };
            used.UnionWith(patterns.SelectMany(pattern => Keys(pattern, text)));
        }

        // A floor on the count: a wrong root would find few keys and leave nothing to fail on.
        Assert.True(used.Count > 500, $"only {used.Count} keys found: is the repository root right?");
        var prefixes = used.Select(key => key[..key.IndexOf('.')]).ToHashSet(StringComparer.Ordinal);
        used.UnionWith(sources.Where(source => source.path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            .SelectMany(source => Keys(KeyLike, source.text))
            .Where(key => prefixes.Contains(key[..key.IndexOf('.')])));
        // These keys are built from enum names at run time, so no literal appears in the sources.
        used.UnionWith(Enum.GetValues<NorthSymbolStyle>().Select(style => "NorthSymbol." + style));

        var problems = new List<string>();
        foreach (var key in used)
        {
            if (!UiText.Entries.TryGetValue(key, out var translation))
            {
                problems.Add(key + ": missing");
                continue;
            }

            string[] texts = [translation.Japanese, translation.Korean, translation.English];
            if (texts.Any(string.IsNullOrWhiteSpace))
                problems.Add(key + ": empty text");
            else if (texts.Select(Placeholders).Distinct().Count() != 1)
                problems.Add(key + ": placeholders differ");
            else if (!texts.All(Formats))
                problems.Add(key + ": not a valid format");
        }

        Assert.True(problems.Count == 0, string.Join(Environment.NewLine, problems));
    }

    private static IEnumerable<string> Keys(Regex pattern, string text) =>
        pattern.Matches(text).SelectMany(match => match.Groups["key"].Captures.Select(capture => capture.Value));

    private static string Placeholders(string text) =>
        string.Join(",", Placeholder.Matches(text).Select(match => int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
            .Distinct().Order());

    private static bool Formats(string text)
    {
        try
        {
            // Ten arguments resolve indices 0 to 9; a higher index or a stray brace throws
            // FormatException.
            _ = string.Format(CultureInfo.InvariantCulture, text, Enumerable.Repeat<object>(1, 10).ToArray());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static IEnumerable<string> SourceFiles()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until it finds the solution file or the Core
        // project.
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "SybeRa.slnx"))
               && !File.Exists(Path.Combine(root.FullName, "SybeRa.Core", "SybeRa.Core.csproj")))
        {
            root = root.Parent;
        }

        Assert.NotNull(root);
        return Files(root.FullName);

        static IEnumerable<string> Files(string folder) =>
            Directory.EnumerateFiles(folder)
                .Where(path => path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)
                               || path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Concat(Directory.EnumerateDirectories(folder)
                    .Where(path => Path.GetFileName(path) is not ("bin" or "obj" or ".git")
                                   && !Path.GetFileName(path).StartsWith("artifacts", StringComparison.Ordinal))
                    .SelectMany(Files));
    }
}
