/*
 * Declares the font error, which carries a fixed Japanese message. Also declares the font source
 * contract, which maps characters to glyphs, measures advances and builds subsets; by default,
 * weight and per-character lookups return the same source.
 */
namespace SybeRa.Core;

public sealed class PdfFontException : InvalidOperationException
{
    public PdfFontException() : base(UiText.Get("PdfScreen.LegendFont", Language.Japanese)) { }
}

public interface IPdfFontSource
{
    string PostScriptName { get; }
    ushort Glyph(char character);
    double Advance(ushort glyph);
    byte[] Subset(IReadOnlyCollection<ushort> glyphs);
    IPdfFontSource ForWeight(PdfFontWeight weight) => this;
    IPdfFontSource ForCharacter(char character) => this;
}
