namespace SybeRa.Core;

using System.Collections.Generic;
using System.Linq;

/// <summary>Collection helpers for the photos used by the shadow window.</summary>
public static class ShadowPhotos
{
    /// <summary>
    /// Collapses photos imported more than once: those with the same definition reference (or id when there
    /// is none) and identical placement geometry. Within each group the photo with the highest order wins;
    /// the result is sorted by ascending order.
    /// </summary>
    public static IReadOnlyList<ShadowPhoto> Distinct(IEnumerable<ShadowPhoto> photos) =>
        photos.GroupBy(p => (p.DefinitionId ?? p.Id, p.Origin, p.XAxis, p.YAxis, p.OriginZ, p.XAxisZ, p.YAxisZ))
              .Select(g => g.OrderByDescending(p => p.Order).First())
              .OrderBy(p => p.Order)
              .ToArray();
}
