namespace SybeRa.Core;

/// <summary>選べる言語と、その呼び名。</summary>
public static class Languages
{
    /// <summary>選べる言語。画面の並び順。</summary>
    public static IReadOnlyList<Language> Choices { get; } =
        [Language.Japanese, Language.Korean, Language.English];

    /// <summary>言語の短い符号(ja/ko/en)。</summary>
    public static string Code(Language language) => language switch
    {
        Language.Korean => "ko",
        Language.English => "en",
        _ => "ja",
    };

    /// <summary>その言語自身での呼び名。どの画面言語でも同じに見せる。</summary>
    public static string NativeName(Language language) => language switch
    {
        Language.Korean => "한국어",
        Language.English => "English",
        _ => "日本語",
    };
}
