using System.Security.Cryptography;
using System.Text;

namespace SybeRa.Core;

/// <summary>
/// この PC の呼び名と、サーバーが同じ PC を見分けるための印(ログイン時に送る)。
/// </summary>
public static class MachineIdentity
{
    /// <summary>ログイン画面に出す、この PC の名前。</summary>
    public static string DeviceName => Environment.MachineName;

    /// <summary>PC の名前と使う人の名前から作る印。名前そのものは送らない。</summary>
    public static string MachineHash() => Hash(Environment.MachineName, Environment.UserName);

    /// <summary>大文字小文字を区別しない名前の組の SHA-256(16 進の小文字)。</summary>
    internal static string Hash(string machine, string user) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            machine.ToUpperInvariant() + "\n" + user.ToUpperInvariant())));
}
