/*
 * Shared text styles and layout distances for placing page content. CharacterSpacing scales letter
 * spacing by size, so Body gives 10 × 0.02 = 0.2. TableHeaderStep is 14.3 + 4 = 18.3, and
 * IndexMetadataStep is 16 × 2 + 8 = 40.
 */
namespace SybeRa.Core;

public sealed record PdfTextStyle(double Size, double LineHeight, PdfFontWeight Weight, double LetterSpacing = 0)
{
    public double CharacterSpacing => Size * LetterSpacing;
}

public static class HazardPdfTypography
{
    public const double Margin = 28, TitleBaselineFromTop = 40, MapHeadingBaselineFromTop = 62, MapMetadataBaselineFromTop = 80;
    public const double SectionGap = 16, ParagraphGap = 8, RowGap = 4, PageNumberBaseline = 16, SeparatorOffset = 4, SeparatorWidth = .3;
    public static double TableHeaderStep => Heading.LineHeight + 4;
    public static double IndexMetadataStep => Body.LineHeight * 2 + 8;
    public const double LegendWidth = 176, LegendPointPerPixel = 0.65;
    public static readonly PdfTextStyle Title = new(20, 26, PdfFontWeight.Emphasis);
    public static readonly PdfTextStyle Heading = new(11, 14.3, PdfFontWeight.Emphasis);
    public static readonly PdfTextStyle Body = new(10, 16, PdfFontWeight.Body, .02);
    public static readonly PdfTextStyle Note = new(7.5, 9.75, PdfFontWeight.Body);
}
