/*
 * Covers selected legend images with translated text. Labels gives fixed rectangles in the legend
 * image's coordinates for two legend kinds, and none for Japanese or other layers. Prepare redraws
 * the image as 32-bit ARGB, blanks each rectangle with white and, when asked, writes the label
 * text into it. It checks that the font is installed and that each label fits before returning PNG
 * bytes.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace SybeRa.Core;

/// <summary>Translated legend label placed over a rectangle of a legend image.</summary>
public sealed record HazardLegendLabel(
   double X, double Y, double Width, double Height, string Text, bool Footnote = false);

public static class HazardLegendTranslation
{
   public static IReadOnlyList<HazardLegendLabel> Labels(HazardLayer layer, Language language)
   {
      if (language == Language.Japanese) return Array.Empty<HazardLegendLabel>();
      // Seven rows in one column of equal boxes spaced 24 apart, then a wider footnote box at the
      // bottom.
      if (layer.LegendName == "shinsui_legend_l2_keizoku")
         return [
            new(63, 2, 143, 20, UiText.Get("Document.Legend001", language)), new(63, 26, 143, 20, UiText.Get("Document.Legend002", language)),
            new(63, 50, 143, 20, UiText.Get("Document.Legend003", language)), new(63, 74, 143, 20, UiText.Get("Document.Legend004", language)),
            new(63, 98, 143, 20, UiText.Get("Document.Legend005", language)), new(63, 122, 143, 20, UiText.Get("Document.Legend006", language)),
            new(63, 146, 143, 20, UiText.Get("Document.Legend007", language)), new(2, 176, 206, 31, UiText.Get("Document.Legend008", language), true)];
      // Two header boxes across the top and two taller boxes down the left edge.
      if (layer.IsLandslide)
         return [
            new(71, 2, 66, 20, UiText.Get("Document.Legend009", language)), new(141, 2, 66, 20, UiText.Get("Document.Legend010", language)),
            new(2, 28, 65, 65, UiText.Get("Document.Legend011", language)), new(2, 103, 65, 61, UiText.Get("Document.Legend012", language))];
      return Array.Empty<HazardLegendLabel>();
   }

   public static byte[] Prepare(byte[] original, HazardLayer layer, Language language, bool paintLabels)
   {
      var labels = Labels(layer, language);
      // With no labels the input array is returned as is, without decoding or re-encoding.
      if (labels.Count == 0) return original;
      using var source = new MemoryStream(original);
      using var bitmap = new Bitmap(source);
      // The image is copied pixel by pixel into a 32-bit ARGB bitmap because Graphics.FromImage
      // throws on indexed pixel formats, which PNG legends may use.
      using var copy = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
      for (int y = 0; y < bitmap.Height; y++)
         for (int x = 0; x < bitmap.Width; x++)
            copy.SetPixel(x, y, bitmap.GetPixel(x, y));
      using var graphics = Graphics.FromImage(copy);
      using var bold = new Font(DocumentText.Typeface(language), 14, GraphicsUnit.Point);
      using var small = new Font(DocumentText.Typeface(language), 11, GraphicsUnit.Point);
      // GetName(1033) returns the family's US English name; a mismatch means GDI+ substituted
      // another font because the requested one is not installed. This is only checked when labels
      // will be drawn.
      if (paintLabels && !string.Equals(bold.FontFamily.GetName(1033), DocumentText.Typeface(language), StringComparison.OrdinalIgnoreCase))
      {
         throw new PdfFontException();
      }
      // GenericTypographic removes the default padding so the measured fit matches the box
      // exactly; clipping is instead applied per label below.
      using var format = new StringFormat(StringFormat.GenericTypographic)
         { FormatFlags = StringFormatFlags.NoClip };
      foreach (var label in labels)
      {
         var rectangle = new RectangleF((float)label.X, (float)label.Y, (float)label.Width, (float)label.Height);
         graphics.FillRectangle(Brushes.White, rectangle);
         // Without painting, the rectangles are still blanked, so the output differs from the
         // input even when no text is drawn.
         if (!paintLabels) continue;
         var font = label.Footnote ? small : bold;
         graphics.MeasureString(label.Text, font, new SizeF(rectangle.Width, rectangle.Height), format,
            out int fitted, out _);
         // fitted counts the characters that fit in the box; any shortfall throws rather than
         // drawing truncated text.
         if (fitted != label.Text.Length)
            throw new InvalidOperationException("凡例の訳を枠に収められません。");
         // Save and Restore undo the clip so it does not carry over to the next label.
         var state = graphics.Save();
         graphics.SetClip(rectangle);
         graphics.DrawString(label.Text, font, Brushes.Black, rectangle, format);
         graphics.Restore(state);
      }
      using var result = new MemoryStream();
      copy.Save(result, ImageFormat.Png);
      return result.ToArray();
   }
}
