/*
 * Lays out hazard maps beside an oriented photo and names their drawing layers. Build checks the
 * photo frame, then works down a cursor that starts just right of the photo's top-right corner.
 * For each image with data it places a caption and then a legend scaled from that image's pixel
 * size. The cursor's final position becomes the top of the notes block.
 */
namespace SybeRa.Core;

public static class HazardDrawingPlan
{
   public const string NoteLayer = "SYBERA_ハザード_注記";

   public static string LayerName(HazardLayer layer)
   {
      using UiText.LanguageScope _ = UiText.Use(Language.Japanese);
      HazardCatalog.RequireUsable([layer]);
      // The group prefix is dropped from ShortName so it is not repeated after the group; if
      // nothing remains, the name ends at the group.
      string name = layer.ShortName.StartsWith(layer.Group, StringComparison.Ordinal)
         ? layer.ShortName[layer.Group.Length..]
         : layer.ShortName;
      return "SYBERA_ハザード_" + layer.Group + (name.Length == 0 ? "" : "_" + name);
   }

   public static HazardDrawingLayout Build(
      HazardOrientation photo,
      IReadOnlyList<HazardLayerImage> images,
      IReadOnlyDictionary<string, HazardLegendSize> legendSizes)
   {
      HazardCatalog.RequireUsable(images.Select(image => image.Layer));
      double width = photo.U.Length;
      double height = photo.V.Length;
      // Cross product of U and V, which has zero length when the two edges are parallel and so
      // span no area.
      HazardVector3 normal = new HazardVector3(
         photo.U.Y * photo.V.Z - photo.U.Z * photo.V.Y,
         photo.U.Z * photo.V.X - photo.U.X * photo.V.Z,
         photo.U.X * photo.V.Y - photo.U.Y * photo.V.X);
      if (new[] { photo.Origin.X, photo.Origin.Y, photo.Origin.Z, width, height, normal.Length }.Any(value => !double.IsFinite(value)) ||
         width <= 0 || height <= 0 || normal.Length <= 0)
      {
         throw new ArgumentException(UiText.Get("CoastGeometry.Text006", Language.Japanese));
      }
      // Unit vectors along the photo edges, so the offsets below can be given in drawing lengths.
      HazardVector3 u = photo.U * (1 / width), v = photo.V * (1 / height);
      // Text and legend sizes scale with photo width; for a width of 300, text is 2 high and
      // legends are 96 wide.
      double textHeight = width / 150;
      double legendWidth = width * 0.32;
      // Origin + U + V is the photo's top-right corner; the cursor starts 3% of the width further
      // right (9 for width 300).
      HazardVector3 cursor = photo.Origin + photo.U + photo.V + u * (width * 0.03);
      var maps = new List<HazardDrawingImage>();
      foreach (var image in images.Where(image => image.HasData))
      {
         // Every image with data needs a legend size of at least 1×1 pixel; images without data
         // need none and get no entry.
         if (!legendSizes.TryGetValue(image.Layer.Id, out var size) || size.Width < 1 || size.Height < 1)
         {
            throw new ArgumentException(UiText.Get("HazardDrawingPlan.Text001", Language.Japanese));
         }
         // Keeps the legend's pixel aspect ratio: a 200×100 image at width 96 gets height 48.
         double legendHeight = legendWidth * size.Height / size.Width;
         HazardVector3 captionTop = cursor;
         cursor -= v * (textHeight * 3);
         // The legend's origin is its bottom-left corner, so it fills the band from cursor −
         // legendHeight up to the cursor.
         var legend = new HazardOrientation(cursor - v * legendHeight, u * legendWidth, v * legendHeight);
         maps.Add(new HazardDrawingImage(image, LayerName(image.Layer), photo, legend, captionTop, textHeight, legendWidth));
         // Moves below the legend plus a three-line gap, so each map uses 6 + 48 + 6 = 60 in the
         // example above.
         cursor -= v * (legendHeight + textHeight * 3);
      }
      return new HazardDrawingLayout(
         maps.AsReadOnly(),
         cursor,
         textHeight,
         legendWidth * 1.8,
         HazardNotes.Lines(images.Select(i => i.Layer), images.SelectMany(i => i.Prefectures), images.Any(i => i.KyotoRemoved)));
   }
}
