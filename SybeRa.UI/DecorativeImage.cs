using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace SybeRa;

// A logo or glyph that repeats in a column is only noise to a screen reader, so it is
// kept out of the automation tree.
/// <summary>An image that is always decorative: it never exposes an automation peer.</summary>
public sealed class DecorativeImage : Image
{
  /// <summary>
  /// Returning null leaves this element out of the UI Automation tree.
  /// </summary>
  protected override AutomationPeer OnCreateAutomationPeer() => null;
}
