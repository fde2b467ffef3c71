/*
 * Decides whether to write the launcher batch script and builds its text. Versions must have three
 * dot-separated numbers with no leading zeros, up to five digits each, before they are compared.
 */
using System.Text.RegularExpressions;

namespace SybeRa.Core;

/// <summary>起動用スクリプトを書くかどうかと、その中身の決まり。</summary>
public static class FetchEntryRules
{
    /// <summary>自分の版と、記録された版を比べて書き込むかどうかを決めます。</summary>
    /// <remarks>
    /// 自分の実行ファイルが無い・版が読めないときは書きません。記録が無ければ書きます。
    /// 記録の版が読めなければ書きません。自分が新しいとき、または同じ版で記録の実行ファイルが無いときに書きます。
    /// </remarks>
    public static bool ShouldWrite(bool ownExeExists, string ownVersion, string? recordedVersion, bool recordedExeExists)
    {
        if (!ownExeExists || !ValidVersion(ownVersion)) { return false; }
        if (recordedVersion is null) { return true; }
        if (!ValidVersion(recordedVersion)) { return false; }
        // Compares numerically: own 1.2.10 against recorded 1.2.9 gives a positive result and
        // writes, where a string comparison would not.
        var comparison = Version.Parse(ownVersion).CompareTo(Version.Parse(recordedVersion));
        return comparison > 0 || (comparison == 0 && !recordedExeExists);
    }

    /// <summary>「数.数.数」の形の版かどうか。</summary>
    public static bool ValidVersion(string value)
        => Regex.IsMatch(value, @"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z");

    /// <summary>実行ファイルへ引数を渡す起動用スクリプトの中身。データフォルダの下は環境変数で書きます。</summary>
    public static string Command(string exe, string? roamingData = null, string? localData = null)
    {
        // The path goes inside a quoted batch line, so a quote or line break would break the
        // command, and a percent sign would be expanded by the shell.
        if (exe.IndexOfAny(['"', '\r', '\n', '%']) >= 0)
        {
            throw new ArgumentException("起動する道を確かめてください。");
        }

        foreach (var (dataFolder, variable) in new[]
        {
            (roamingData, "%APPDATA%"), (localData, "%LOCALAPPDATA%"),
        })
        {
            // Roaming is checked first and only the first match is replaced; adding the separator
            // stops a folder like ...\Roaming from matching ...\Roaming2\app.exe.
            if (!string.IsNullOrEmpty(dataFolder)
                && exe.StartsWith(Path.TrimEndingDirectorySeparator(dataFolder) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                exe = variable + Path.DirectorySeparatorChar + exe[(Path.TrimEndingDirectorySeparator(dataFolder).Length + 1)..];
                break;
            }
        }
        // %* forwards all of the script's arguments, and the exit line returns the program's exit
        // code; lines end in CRLF.
        return "@\"" + exe + "\" %*\r\n"
            + "@exit /b %ERRORLEVEL%\r\n";
    }
}
