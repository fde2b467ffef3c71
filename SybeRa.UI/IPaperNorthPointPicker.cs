using System.Windows;
using SybeRa.Core;

namespace SybeRa
{
    /// <summary>
    /// Defines the map/center point used by the paper north arrow.
    /// </summary>
    public interface IPaperNorthPointPicker
    {
        /// <summary>
        /// Sheet is nullable, so implementations must handle a pick without one.
        /// </summary>
        PaperNorthPoint Pick(Window mainWindow, string? sheet);
    }
}
