using System.Windows;

namespace SybeRa;

/// <summary>The shared brushes and sizes; every window merges one into its own resources.</summary>
public partial class Theme : ResourceDictionary
{
    public Theme()
    {
        // Loads this dictionary's XAML half; without this call the dictionary has no brushes or
        // sizes.
        InitializeComponent();
    }
}
