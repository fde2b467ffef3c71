using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using SybeRa.Core;

namespace SybeRa;

/// <summary>
/// A PDF font source backed by an installed system face whose rights allow embedding,
/// with a heavier face for emphasis and, for Korean, Japanese fallback faces for
/// characters the main face lacks.
/// </summary>
public sealed class HazardPdfFont : IPdfFontSource
{
  /// <summary>The PostScript name written for this face.</summary>
  public string PostScriptName => _name;

  /// <summary>The face's embedding rights.</summary>
  public FontEmbeddingRight EmbeddingRights => _typeface.EmbeddingRights;

  /// <summary>
  /// When no separate emphasis face exists, emphasis uses this face.
  /// </summary>
  public IPdfFontSource ForWeight(PdfFontWeight weight) => weight == PdfFontWeight.Emphasis ? _emphasis ?? this : this;

  /// <summary>
  /// This face when it has the character, else the first fallback that has it, else
  /// this face.
  /// </summary>
  public IPdfFontSource ForCharacter(char character)
  {
    // Glyph 0 means not mapped, so the fallbacks are searched.
    if (Glyph(character) != 0)
      return this;
    foreach (HazardPdfFont face in _fallbacks)
      if (face.Glyph(character) != 0)
        return face;
    // No face has the character, so this face is returned and draws its missing glyph.
    return this;
  }

  public ushort Glyph(char character)
    => _typeface.CharacterToGlyphMap.TryGetValue(character, out ushort glyph) ? glyph : (ushort)0;

  /// <summary>
  /// Indexes this face's advance table directly, so the glyph must come from Glyph on this same
  /// face.
  /// </summary>
  public double Advance(ushort glyph) => _typeface.AdvanceWidths[glyph];

  /// <summary>The face reduced to the given glyphs.</summary>
  public byte[] Subset(IReadOnlyCollection<ushort> glyphs) => PdfTrueTypeSubset.Trim(_typeface.ComputeSubset(glyphs.ToArray()));

  /// <summary>Whether the rights allow the face to be embedded.</summary>
  public static bool CanEmbed(FontEmbeddingRight rights)
    => rights is FontEmbeddingRight.Installable
                  or FontEmbeddingRight.PreviewAndPrint
                  or FontEmbeddingRight.Editable;

  /// <summary>The face's original font file.</summary>
  internal Stream OpenOriginalFont() => _typeface.GetFontStream();

  public static HazardPdfFont Create(Language language = Language.English)
  {
    (HazardPdfFont regular, HazardPdfFont bold) =
        SelectFaces(Read, font => font.EmbeddingRights, language);
    // Non-Korean fonts get no fallback chain, only the bold face for emphasis.
    if (language != Language.Korean)
      return new(regular._typeface, regular._name, bold);

    // Fallbacks for characters the main Korean face lacks, tried in this order.
    IReadOnlyList<HazardPdfFont> yuChain = Fallbacks("YuGothM.ttc", "YuGothR.ttc", "meiryo.ttc");
    // Emphasis tries bold Yu Gothic first, so fallback characters stay heavy where possible.
    IReadOnlyList<HazardPdfFont> emphasisYu = Fallbacks("YuGothB.ttc", "YuGothR.ttc", "meiryo.ttc");
    HazardPdfFont emphasis =
        new(bold._typeface, bold._name, fallbacks: emphasisYu);
    return new(regular._typeface, regular._name, emphasis, yuChain);
  }

  /// <summary>
  /// The faces among the files that can be read and embedded, in order; a file that
  /// fails to read is skipped.
  /// </summary>
  internal static IReadOnlyList<TFont> SelectFallbacks<TFont>(
      IEnumerable<string> files, Func<string, TFont> read, Func<TFont, FontEmbeddingRight> embeddingRights) where TFont : class
  {
    List<TFont> chain = [];
    foreach (string file in files)
    {
      try
      {
        TFont face = read(file);
        // A null read means the file is not installed. Faces whose rights forbid embedding are
        // left out as well.
        if (face != null && CanEmbed(embeddingRights(face)))
          chain.Add(face);
      }
      catch (Exception)
      {
        // Skipped; the next candidate is tried.
      }
    }

    return chain;
  }

  /// <summary>
  /// The regular and emphasis faces, the first embeddable one of each list. Korean:
  /// Malgun Gothic, then Yu Gothic, then Meiryo, with Malgun Gothic Bold for emphasis.
  /// Otherwise Yu Gothic Medium and Bold, falling back to Yu Gothic Regular or Meiryo.
  /// </summary>
  /// <param name="read">Reads a face from a font file name; null when it is not installed.</param>
  /// <param name="embeddingRights">The embedding rights of a face that was read.</param>
  /// <param name="language">The language whose faces are chosen.</param>
  internal static (TFont regular, TFont bold) SelectFaces<TFont>(
      Func<string, TFont> read, Func<TFont, FontEmbeddingRight> embeddingRights,
      Language language = Language.English) where TFont : class
  {
    if (language == Language.Korean)
    {
      TFont light = Named<TFont>("malgun.ttf", read, embeddingRights)
          ?? Named<TFont>("YuGothR.ttc", read, embeddingRights)
          ?? Named<TFont>("meiryo.ttc", read, embeddingRights)
          ?? throw new InvalidOperationException(UiText.Get("PdfScreen.FontMissing"));
      // Without Malgun Gothic Bold, emphasis reuses the regular Korean face.
      TFont heavy = Named<TFont>("malgunbd.ttf", read, embeddingRights) ?? light;
      return (light, heavy);
    }

    TFont regular = Named<TFont>("YuGothR.ttc", read, embeddingRights)
        ?? Named<TFont>("meiryo.ttc", read, embeddingRights)
        ?? throw new InvalidOperationException(UiText.Get("PdfScreen.FontMissing"));
    // Medium is the body face for non-Korean text. Regular is used only when Medium or Bold is
    // absent.
    TFont medium = Named<TFont>("YuGothM.ttc", read, embeddingRights) ?? regular;
    TFont bold = Named<TFont>("YuGothB.ttc", read, embeddingRights) ?? regular;
    return (medium, bold);
  }

  private static HazardPdfFont Read(string file)
  {
    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), file);
    if (!File.Exists(path))
      return null;

    // "#0" selects the first face in the file, which matters for .ttc collections.
    GlyphTypeface typeface = new(new Uri(new Uri(path).AbsoluteUri + "#0"));
    // Only these file names get their own PostScript names; any other file is written as Meiryo.
    string postScript = file switch
    {
      "malgun.ttf" => "MalgunGothic",
      "malgunbd.ttf" => "MalgunGothicBold",
      "YuGothM.ttc" => "YuGothic-Medium",
      "YuGothB.ttc" => "YuGothic-Bold",
      "YuGothR.ttc" => "YuGothic-Regular",
      _ => "Meiryo",
    };
    return new(typeface, postScript);
  }

  internal static IReadOnlyList<HazardPdfFont> Fallbacks(params string[] files)
      => SelectFallbacks(files, Read, face => face.EmbeddingRights);

  private static TFont Named<TFont>(
      string file, Func<string, TFont> read, Func<TFont, FontEmbeddingRight> embeddingRights) where TFont : class
  {
    try
    {
      TFont face = read(file);
      return face != null && CanEmbed(embeddingRights(face)) ? face : null;
    }
    catch (Exception)
    {
      // An unreadable file counts the same as one not installed, so the next choice is tried.
      return null;
    }
  }

  private HazardPdfFont(
      GlyphTypeface typeface, string name, HazardPdfFont emphasis = null, IReadOnlyList<HazardPdfFont> fallbacks = null)
  {
    _typeface = typeface;
    _name = name;
    _emphasis = emphasis;
    // Never null, so ForCharacter can loop without a check.
    _fallbacks = fallbacks ?? [];
  }

  private readonly IReadOnlyList<HazardPdfFont> _fallbacks;

  private readonly HazardPdfFont _emphasis;

  private readonly string _name;

  private readonly GlyphTypeface _typeface;
}
