/*
 * Cleans a viewer path. It trims the path and strips one pair of enclosing quotes, rejecting a
 * blank result or one with a quote left, so "\"\"" gives null.
 */
namespace SybeRa.Core;

/// <summary>
/// 書き出した内容を開く閲覧器の指定。
/// </summary>
public static class DumpTarget
{
    /// <summary>前後の空白と囲みの引用符を外します。空、または引用符が残るときは <c>null</c>。</summary>
    public static string? Normalize(string text)
    {
        var value = text.Trim();
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            value = value[1..^1];
        }
        return string.IsNullOrWhiteSpace(value) || value.Contains('"') ? null : value;
    }
}
