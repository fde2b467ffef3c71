// Stand-in for AutoCAD: Autodesk.AutoCAD.Windows, only what the plug-in calls. Not Autodesk's code.
namespace Autodesk.AutoCAD.Windows;

/// <summary>AutoCAD's main window; this host has no window on screen, so its handle is zero.</summary>
public class Window
{
    internal Window()
    {
    }

    public IntPtr Handle => IntPtr.Zero;
}
