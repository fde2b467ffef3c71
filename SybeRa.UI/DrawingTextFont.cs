using System;
using System.Windows.Media;
using SybeRa.Core;

namespace SybeRa;

/// <summary>
/// Korean label text that the drawing face cannot show. A character counts as missing
/// when it lies outside ASCII and Malgun Gothic has no glyph for it.
/// </summary>
public static class DrawingTextFont
{
  /// <summary>
  /// Glyph index 0 is the missing-glyph box, so a mapping to it counts as absent.
  /// </summary>
  private static bool HasGlyph(char character)
    => Korean.Value.CharacterToGlyphMap.TryGetValue(character, out ushort glyph) && glyph != 0;

  /// <summary>
  /// Whether Korean text holds a character that needs a font switch; other languages never do.
  /// </summary>
  public static bool NeedsFallback(string text, Language language)
  {
    if (language != Language.Korean)
      return false;
    return NeedsFallback(text, HasGlyph);
  }

  internal static bool NeedsFallback(string text, Func<char, bool> hasGlyph)
  {
    // Characters up to 127 are taken as drawable and are never checked against the face.
    foreach (char ch in text)
      if (ch > 127 && !hasGlyph(ch))
        return true;
    return false;
  }

  /// <summary>
  /// The string a label is stored and plotted with: the language's MTEXT prefix, the
  /// text and a closing brace. For Korean, each run of characters the face cannot draw
  /// is wrapped in the English prefix and its own closing brace.
  /// </summary>
  public static string Format(string formattedText, Language language)
    => Format(formattedText, language, HasGlyph);

  internal static string Format(
      string formattedText, Language language, Func<char, bool> hasGlyph)
  {
    string prefix = DocumentText.MTextPrefix(language);
    if (language != Language.Korean)
      return prefix + formattedText + "}";

    var text = new System.Text.StringBuilder(prefix);
    bool inFallback = false;
    foreach (char character in formattedText)
    {
      // A switch opens where a run of missing characters starts and closes where it ends.
      bool missing = character > 127 && !hasGlyph(character);
      if (missing != inFallback)
      {
        if (inFallback)
          text.Append('}');
        if (missing)
          text.Append(DocumentText.MTextPrefix(Language.English));
        inFallback = missing;
      }
      text.Append(character);
    }

    // A run that reaches the end of the text is closed before the outer brace.
    if (inFallback)
      text.Append('}');
    // For "a✓b" with only ✓ missing, the result is the Korean prefix, "a", the English prefix,
    // "✓}", "b", then "}".
    return text.Append('}').ToString();
  }

  /// <summary>Malgun Gothic, the face Korean label text is checked against.</summary>
  private static readonly Lazy<GlyphTypeface> Korean = new(() =>
    new GlyphTypeface(new Uri(new Uri(
      System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "malgun.ttf")).AbsoluteUri + "#0")));
}
