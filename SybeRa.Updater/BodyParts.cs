using System;
using System.IO;
using System.Reflection;

namespace SybeRa.Updater;

/// <summary>
/// 本体が求めた部品(アセンブリ)を、版のフォルダの中でだけ探します。
/// </summary>
public static class BodyParts
{
    /// <summary>
    /// フォルダの直下にある「名前.dll」のパスです。無いとき・名前がファイル名として使えないときは null。
    /// </summary>
    public static string? PathFor(string folder, AssemblyName name)
    {
        var simple = name.Name;
        // 名前はよそから来るので、フォルダの外を指す名前は通しません。
        if (string.IsNullOrEmpty(simple) || simple is "." or ".." || Path.GetFileName(simple) != simple) return null;

        // Only the folder itself is searched, not subfolders; version and culture in the name play
        // no part.
        var path = Path.Combine(folder, simple + ".dll");
        return File.Exists(path) ? path : null;
    }
}
