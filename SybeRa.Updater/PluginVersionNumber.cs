namespace SybeRa.Updater;

/// <summary>
/// 版の番号。数字を点でつないだもの(1.2.3 のように 1〜4 つ)だけを版と認める。
/// 版の番号はフォルダ名にも状態のキーにもなるので、パスになりうる文字は通さない。
/// </summary>
public static class PluginVersionNumber
{
    private const int MaxParts = 4;
    /// <summary>
    /// Nine digits keep int.Parse in range: 999,999,999 is below Int32.MaxValue (2,147,483,647).
    /// </summary>
    private const int MaxDigits = 9;

    public static bool IsValid(string? version) => Parse(version) is not null;

    /// <summary>新しい順に並べる比較。認めない番号はいちばん古いとみなす。同じ値の書き方違いは文字の順。</summary>
    public static int CompareDescending(string left, string right)
    {
        // The arguments are swapped so that newer versions sort first.
        var byNumber = Compare(Parse(right), Parse(left));
        // Equal values are ordered ordinally for a stable order: "1.2" comes before "1.2.0".
        return byNumber != 0 ? byNumber : string.CompareOrdinal(left, right);
    }

    /// <summary>
    /// <paramref name="candidate"/> が <paramref name="baseline"/> より新しいか。
    /// 基準が null(まだ何も動いていない)のときは、認める番号ならどれでも新しい。
    /// 候補が null か認めない番号のときは新しくない。
    /// </summary>
    public static bool IsNewer(string? candidate, string? baseline) => Compare(Parse(candidate), Parse(baseline)) > 0;

    /// <summary>足りない桁は 0 とみなす(1.2 と 1.2.0 は同じ)。null は何よりも古い。</summary>
    private static int Compare(int[]? a, int[]? b)
    {
        if (a is null || b is null)
        {
            // false.CompareTo(true) is -1, so the null side is older; two nulls are equal.
            return (a is not null).CompareTo(b is not null);
        }

        for (var i = 0; i < MaxParts; i++)
        {
            var order = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (order != 0)
            {
                return order;
            }
        }

        return 0;
    }

    private static int[]? Parse(string? version)
    {
        if (string.IsNullOrEmpty(version))
        {
            return null;
        }

        // Split keeps empty parts, so "1..2" and "1." fail the length test below.
        var parts = version.Split('.');
        if (parts.Length > MaxParts)
        {
            return null;
        }

        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            // This refuses signs, spaces and exponents; leading zeros pass, so "01" equals "1" in
            // value.
            if (part.Length is 0 or > MaxDigits || !part.All(char.IsAsciiDigit))
            {
                return null;
            }

            numbers[i] = int.Parse(part, System.Globalization.CultureInfo.InvariantCulture);
        }

        return numbers;
    }
}
