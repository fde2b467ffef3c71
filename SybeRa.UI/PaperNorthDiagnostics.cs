/*
 * Appends one line per failure to a log file, by default papernorth.log under the local
 * application data folder. Each line holds the time, stage, exception type and any ErrorStatus
 * property, plus the message only when it is a bare identifier. Write swallows every error.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SybeRa;

/// <summary>紙面北の記号画像化が失敗した理由を、使用者に文書や座標値を、書かせずに残す。</summary>
public sealed class PaperNorthDiagnostics
{
    private readonly string _path;

    public PaperNorthDiagnostics(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SybeRa", "papernorth.log");
    }

    public void Write(string stage, Exception exception)
    {
        try
        {
            // Only the first line of the message is kept, and it survives only as a single
            // identifier of at most 64 characters; anything with spaces or punctuation is
            // replaced.
            string message = exception.Message.Split(['\r', '\n'], 2)[0].Trim();
            if (!Regex.IsMatch(message, "\\A[A-Za-z_][A-Za-z0-9_]{0,63}\\z"))
                message = "<本文は省略>";
            string status = ErrorStatus(exception);
            string line = $"{DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)} "
                          + $"stage={stage} type={exception.GetType().FullName} ErrorStatus={status} {message}";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.AppendAllText(_path, line + Environment.NewLine);
        }
        catch (Exception)
        {
            // 記録失敗で貼り付けを再び失敗させない。
        }
    }

    private static string ErrorStatus(Exception exception)
    {
        try
        {
            // ErrorStatus is read by reflection from whatever exception type arrives, and any
            // value not shaped like an identifier becomes "-".
            object? value = exception.GetType()
                .GetProperty("ErrorStatus")?
                .GetValue(exception);
            string? status = value?.ToString();
            return status != null && Regex.IsMatch(status, "\\A[A-Za-z_][A-Za-z_0-9]*\\z")
                ? status : "-";
        }
        catch (Exception)
        {
            return "-";
        }
    }
}
