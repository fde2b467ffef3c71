/*
 * Picks the language, typeface, font file, character set and MText font prefix for text written
 * into drawings. It also formats the source attribution and reads north labels back. The output
 * language is held in an AsyncLocal that a disposable scope sets and restores, falling back to the
 * saved preference. Every language other than Korean gets the MS Gothic settings.
 */
namespace SybeRa.Core;

/// <summary>図面へ出す文字の言語・書体と、出典の表記。</summary>
public static class DocumentText
{
    /// <summary>図面の言語の、スコープのあいだだけ有効な指定。</summary>
    private static readonly AsyncLocal<Language?> Output = new();

    /// <summary>
    /// Each scope saves the previous value and restores it on Dispose, so nested scopes must be
    /// disposed in reverse order; being AsyncLocal, the value follows the async flow.
    /// </summary>
    public readonly struct OutputScope : IDisposable
    {
        private readonly Language? _before;

        public OutputScope(Language language)
        {
            _before = Output.Value;
            Output.Value = language;
        }

        public void Dispose() => Output.Value = _before;
    }

    /// <summary>図面へ出す言語を、返したスコープを破棄するまで決めます。</summary>
    public static OutputScope UseOutput(Language language) => new(language);

    /// <summary>図面へ出す言語(指定が無いときは設定の図面言語)。</summary>
    public static Language OutputLanguage
        => Output.Value ?? LanguagePreference.Load().Document;

    /// <summary>図面の全体で使う書体</summary>
    public static string Typeface(Language language)
        => language is Language.Korean ? "Malgun Gothic" : "MS Gothic";

    /// <summary>書体のファイル名。</summary>
    public static string FontFile(Language language)
        => language is Language.Korean ? "malgun.ttf" : "msgothic.ttc";

    /// <summary>書体の文字セット(MS Gothic は128、Malgun Gothic は129)。</summary>
    public static int CharacterSet(Language language)
        => language is Language.Korean ? 129 : 128;

    /// <summary>MText の先頭に置く書体の指定。</summary>
    public static string MTextPrefix(Language language)
        => language is Language.Korean
            ? "{\\fMalgun Gothic|b0|i0|c129|p49;"
            : "{\\fMS Gothic|b0|i0|c128|p49;";

    /// <summary>図面に出す出典の文字。GSI 由来のときは書式に当てはめます。</summary>
    public static string Attribution(FetchedImage image)
        => image.Source is ImagerySource.Gsi
            ? UiText.Format("Source.GsiAttribution", image.Attribution)
            : image.Attribution;

    /// <summary>図面の方位の表記を、どの言語の表記からでも読み戻します。読めなければ null。</summary>
    public static NorthReference? ReadNorthLabel(string text)
    {
        // Switches UiText to each language in Languages.Choices order and compares the text
        // exactly against each north label; the first match wins, and each UiText scope is
        // disposed at the end of its iteration, including on return.
        foreach (var language in Languages.Choices)
        {
            using var _ = UiText.Use(language);
            foreach (var reference in NorthReferences.Choices)
            {
                if (text == NorthReferences.DrawingLabel(reference))
                {
                    return reference;
                }
            }
        }
        return null;
    }
}
