/*
 * Builds the list of notes shown under a hazard drawing. Three general notes always come first.
 * Landslide layers add notes that depend on the selected prefecture codes and on whether the Kyoto
 * data was removed. NoData produces the statement for a layer that has no data. Both methods first
 * pass their layers through HazardCatalog.RequireUsable.
 */
namespace SybeRa.Core;

/// <summary>Selection-specific notes for the generated hazard drawing.</summary>
public static class HazardNotes
{
   public static IReadOnlyList<string> Lines(IEnumerable<HazardLayer> selectedLayers, IEnumerable<int> prefectures, bool kyotoRemoved)
   {
      IReadOnlyList<HazardLayer> selected = HazardCatalog.RequireUsable(selectedLayers);
      var lines = new List<string>
      {
         UiText.Get("HazardNotes.Text052"),
         UiText.Get("HazardNotes.Text051"),
         UiText.Get("HazardNotes.Text050")
      };
      // Prefecture and Kyoto notes appear only when at least one landslide layer is selected;
      // otherwise just the three general notes are returned.
      if (selected.Any(layer => layer.IsLandslide))
      {
         // Distinct and ascending order give each code at most one entry, in a stable order,
         // however often it repeats across images.
         foreach (int prefecture in prefectures.Distinct().OrderBy(value => value))
         {
            // Code 31 adds two notes, codes 32 and 33 add none, and codes not listed are ignored.
            switch (prefecture)
            {
               case 14:
                  lines.Add(UiText.Get("HazardNotes.Text049"));
                  break;
               case 30:
                  lines.Add(UiText.Get("HazardNotes.Text048"));
                  break;
               case 31:
                  lines.Add(UiText.Get("HazardNotes.Text047"));
                  lines.Add(UiText.Get("HazardNotes.Text046"));
                  break;
               case 32:
                  break;
               case 33:
                  break;
               case 34:
                  lines.Add(UiText.Get("HazardNotes.Text045"));
                  break;
               case 42:
                  lines.Add(UiText.Get("HazardNotes.Text044"));
                  break;
            }
         }
         if (kyotoRemoved) lines.Add(UiText.Get("HazardNotes.Text043"));
      }
      return lines.AsReadOnly();
   }

   /// <summary>Empty-data statement for one selected layer.</summary>
   public static string NoData(HazardLayer layer)
   {
      HazardCatalog.RequireUsable([layer]);
      // The layer's name is followed directly by the localized no-data text, with no separator
      // added.
      return layer.Name + UiText.Get("HazardNotes.Text042");
   }
}
