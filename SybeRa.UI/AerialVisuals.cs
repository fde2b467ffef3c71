using System.Windows;
using System.Windows.Media;

namespace SybeRa;

/// <summary>
/// Typed lookups of an owner's resources, for controls that draw themselves.
/// </summary>
internal static class AerialVisuals
{
  /// <summary>
  /// FindResource throws when the key is missing, and a resource of another type fails the cast.
  /// </summary>
  internal static Brush Brush(FrameworkElement owner, string key) =>
    (Brush)owner.FindResource(key);

  internal static double Size(FrameworkElement owner, string key) =>
    (double)owner.FindResource(key);

}
