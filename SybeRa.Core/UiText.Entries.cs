using System.Collections.Generic;

namespace SybeRa.Core;

public static partial class UiText
{
    /// <summary>
    /// Every key the parts use, in Japanese, Korean and English. A key given twice
    /// stops the table from building rather than silently keeping one of them.
    /// </summary>
    private static IReadOnlyDictionary<string, Translation> BuildEntries()
    {
        // With ordinal comparison, keys differing only in case are both kept and are not treated
        // as duplicates.
        var entries = new Dictionary<string, Translation>(StringComparer.Ordinal);
        foreach (var part in new[] { ScreensEntries(), DocumentsEntries(), ServerEntries(), CommandsEntries() })
        {
            foreach (var (key, translation) in part)
            {
                entries.Add(key, translation);
            }
        }

        return entries;
    }
}
