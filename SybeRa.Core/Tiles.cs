/*
 * Import modes, wizard steps numbered one to three, and slots that count, list and store fetched
 * tiles by index.
 */
using System.Collections.Generic;

namespace SybeRa.Core;

public enum ImportMode { None, Level, Recenter, Roof, Ground }

/// <summary>The wizard's step numbers.</summary>
public enum ImportStep { Fetch = 1, Adjust = 2, Roof = 3 }

public interface ITileSlots
{
    int Total { get; }
    int Fetched { get; }
    IReadOnlyList<int> Missing();
    void Store(int index, FetchedImage tile);
}
