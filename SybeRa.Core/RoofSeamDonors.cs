/*
 * Maps cell indices to donor codes, keeping one presence bit per cell; unmarked cells read -1.
 */
using System.Collections.Generic;

namespace SybeRa.Core;

/// <summary>
/// マスごとの寄せ元の番号。印のビット列で有無を引き、無ければ -1 を返す。
/// </summary>
internal sealed class RoofSeamDonors
{
    private readonly ulong[] _marks;
    private readonly Dictionary<int, int> _codes = new();
    public RoofSeamDonors(int cells) => _marks = new ulong[(cells + 63) / 64];
    public int Count => _codes.Count;
    /// <summary>
    /// Cell 70 is word 70&gt;&gt;6 = 1, bit 70&amp;63 = 6. Negative or too-large cells read -1.
    /// </summary>
    public int this[int cell] => cell >= 0 && cell >> 6 < _marks.Length && ((_marks[cell >> 6] & 1UL << (cell & 63)) != 0) ? _codes[cell] : -1;
    /// <summary>
    /// Set has no range check; a cell beyond the bit array throws.
    /// </summary>
    public void Set(int cell, int code) { _marks[cell >> 6] |= 1UL << (cell & 63); _codes[cell] = code; }
}
