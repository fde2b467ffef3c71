using System;
using System.Collections.Generic;
using System.Reflection;

namespace SybeRa.Updater;

/// <summary>
/// 本体とその部品が参照しているアセンブリの名前です。
/// 読み込み役は、ここにある名前にだけ版のフォルダから部品を渡します。
/// </summary>
public sealed class BodyReferences
{
    private readonly object _gate = new();
    /// <summary>
    /// Simple names are compared case-insensitively, as assembly simple names are.
    /// </summary>
    private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>読み込んだアセンブリが参照している名前を覚えます。</summary>
    public void Add(Assembly assembly)
    {
        // References are read outside the lock; only the set itself is shared state.
        var references = assembly.GetReferencedAssemblies();
        lock (_gate)
        {
            foreach (var reference in references)
            {
                if (reference.Name is { } name) _names.Add(name);
            }
        }
    }

    public bool Allows(AssemblyName name)
    {
        lock (_gate)
        {
            // A name with no simple name is never allowed.
            return name.Name is { } simple && _names.Contains(simple);
        }
    }
}
