using System;
using System.IO;
using SybeRa.Core;

namespace SybeRa;

/// <summary>
/// The hazard layers' legend images that ship in this assembly. Free of WPF, so the drawing side can read them
/// without loading a window.
/// </summary>
public static class HazardLegends
{
    /// <summary>The layer's legend PNG; null when the layer has no legend.</summary>
    public static byte[]? Read(HazardLayer layer)
    {
        if (layer.LegendFileName is null) return null;
        // A layer that names a legend must ship it. A missing resource throws rather than
        // returning null.
        using var source = typeof(HazardLegends).Assembly.GetManifestResourceStream("SybeRa.HazardLegends." + layer.LegendFileName)
            ?? throw new InvalidOperationException(UiText.Get("HazardPdfWindowxaml.Text011", Core.Language.Japanese));
        using var memory = new MemoryStream();
        source.CopyTo(memory);
        return memory.ToArray();
    }
}
