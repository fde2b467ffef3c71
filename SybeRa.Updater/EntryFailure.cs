using System;
using System.IO;
using System.Reflection;

namespace SybeRa.Updater;

/// <summary>
/// 本体の入口を引く・呼ぶところで出た例外を、版の選び方に使える結果に分けます。
/// </summary>
public static class EntryFailure
{
    /// <summary>
    /// ファイルの掴みあいなど待てば治るものは <see cref="ActivationResult.Unavailable"/>、
    /// それ以外は版のせいとして <see cref="ActivationResult.Broken"/>(前の版へ戻れるように)。
    /// 部品が読めないときは、版のフォルダにその部品があるかを理由に書きます。
    /// </summary>
    public static ActivationOutcome Classify(Exception exception, string folder)
    {
        // Exactly one wrapper level is peeled: the error raised by reflection invoke or by a
        // static constructor sits in InnerException.
        var e = exception is TargetInvocationException or TypeInitializationException && exception.InnerException is { } inner
            ? inner
            : exception;
        // Tested after unwrapping, so a sharing violation inside a static constructor still counts
        // as Unavailable.
        if (TransientFileError.Is(e))
            return ActivationOutcome.Unavailable($"いまは読み込めません({e.GetType().Name})。");

        // Without a readable part name these load errors fall through to the general Broken
        // outcome.
        if (e is FileNotFoundException or FileLoadException or BadImageFormatException && PartName(e) is { } part)
            return ActivationOutcome.Broken(BodyParts.PathFor(folder, part) is null
                ? $"部品 {part.Name} が版のフォルダにありません({e.GetType().Name})。"
                : $"版のフォルダの部品 {part.Name} を読み込めません({e.GetType().Name})。");

        return ActivationOutcome.Broken($"本体の入口を使えません({e.GetType().Name})。");
    }

    private static AssemblyName? PartName(Exception e)
    {
        var fileName = e switch
        {
            FileNotFoundException f => f.FileName,
            FileLoadException l => l.FileName,
            BadImageFormatException b => b.FileName,
            _ => null,
        };
        if (string.IsNullOrEmpty(fileName)) return null;
        try
        {
            return new AssemblyName(fileName);
        }
        catch (Exception ex) when (ex is ArgumentException or FileLoadException)
        {
            return null;
        }
    }
}
