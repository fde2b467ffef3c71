/*
 * Collects everything drawn on one PDF page, with the page size taken from the chosen paper. Text
 * runs, pictures and white panels are kept as records for later rendering. Line, by contrast,
 * writes finished stroke operators straight into the shared Lines builder, so strokes keep the
 * order in which they were added.
 */
using System.Text;

namespace SybeRa.Core;

public sealed record PdfText(string Text, double X, double Y, double Size, PdfFontWeight Weight = PdfFontWeight.Body, double CharacterSpacing = 0, PdfTextRole Role = PdfTextRole.Content);
public sealed record PdfPicture(byte[] Data, int Width, int Height, double X, double Y, double DrawWidth, double DrawHeight, bool Jpeg, byte[]? Alpha = null);

public sealed class HazardPdfPage
{
    public List<PdfText> Texts { get; } = new();
    public List<PdfPicture> Pictures { get; } = new();
    public List<PdfWhitePanel> WhitePanels { get; } = new();
    public StringBuilder Lines { get; } = new();

    public HazardPdfPage(HazardPdfPaper paper)
    {
        (Width, Height) = HazardPdfGeometry.Paper(paper);
    }

    public double Width { get; }
    public double Height { get; }

    public void WhitePanel(double x, double y, double width, double height) => WhitePanels.Add(new PdfWhitePanel(x, y, width, height));
    public void Text(string text, double x, double y, double size = 9)
        => Texts.Add(new PdfText(text, x, y, size));
    /// <summary>
    /// The style overload copies size and weight, and takes the character spacing already derived
    /// from the style's letter spacing.
    /// </summary>
    public void Text(string text, double x, double y, PdfTextStyle style, PdfTextRole role = PdfTextRole.Content)
        => Texts.Add(new PdfText(text, x, y, style.Size, style.Weight, style.CharacterSpacing, role));
    public void Line(double x1, double y1, double x2, double y2, bool red = false, double width = 1)
        => Lines.Append(FormattableString.Invariant($"q {(red ? "0.85 0.08 0.08" : "0 0 0")} RG {width:0.###} w {x1:0.###} {y1:0.###} m {x2:0.###} {y2:0.###} l S Q\n"));
}

public sealed record PdfWhitePanel(double X, double Y, double Width, double Height);
