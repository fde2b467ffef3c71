/*
 * Keeps the saved login as JSON encrypted with Windows DPAPI for the current user, in a per-user
 * file by default. Save serializes and encrypts the login, then swaps it in through a temporary
 * file. Load reverses this and returns null when the data is missing, unreadable or incomplete.
 * Clear deletes the file, or empties it if deleting fails.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SybeRa.Core;

/// <summary>
/// ログイン情報を、現在の Windows アカウントにだけ結び付けて暗号化する(DPAPI)。
/// 別の Windows アカウントからは読めない形のため、PC に残す機微情報として適切である(ADR-0022)
/// </summary>
public sealed class DpapiDeviceTokenStore : IDeviceTokenStore
{
    // 同じ端末で別用途の暗号化と取り違えないための付加情報(暗号の秘密ではない)
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SybeRa/device-login/v1");
    /// <summary>
    /// Fixed at construction; Load, Save and Clear all work on this one path.
    /// </summary>
    readonly string _path;

    public DpapiDeviceTokenStore(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    /// <summary>
    /// Lies under the current Windows user's roaming application data folder.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SybeRa", "login.bin");

    public SavedLogin? Load()
    {
        try
        {
            if (!File.Exists(_path))
                return null;
            // The entropy must match the one used by Save. A file written with different entropy
            // or by another account fails here with CryptographicException, which is treated as no
            // login.
            var data = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy,
                DataProtectionScope.CurrentUser);
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            var token = ReadText(root, "token");
            // A token that is missing, not a string or empty means there is no usable login.
            if (token is not { Length: > 0 })
                return null;
            var serverText = ReadText(root, "serverUrl");
            // The server must be an absolute URI, since DeviceLogin compares its authority with
            // the target server.
            if (serverText is null || !Uri.TryCreate(serverText, UriKind.Absolute, out var server))
                return null;
            // A missing email becomes an empty string instead of failing the load.
            return new SavedLogin(token, ReadText(root, "email") ?? "", server);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or JsonException
            or UnauthorizedAccessException)
        {
            // 壊れた保存データはないものと扱い、利用を止めない
            return null;
        }
    }

    public void Save(SavedLogin login)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(new
        {
            token = login.Token,
            email = login.Email,
            serverUrl = login.ServerUrl.ToString()
        });
        var protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // 書き込み途中で落ちても壊れたファイルを残さないよう、別名に書いてから置き換える
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, protectedData);
        File.Move(temporary, _path, overwrite: true);
    }

    // 削除できないこともあるため、消去できたかを返す
    public bool Clear()
    {
        try
        {
            // File.Delete does not throw when the file is absent, so clearing with no saved login
            // reports true.
            File.Delete(_path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 削除できない環境向けに、中身を空にして使えない状態にしておく
            try
            {
                // False comes back only when both deleting and emptying the file fail.
                File.WriteAllBytes(_path, Array.Empty<byte>());
                return true;
            }
            catch (Exception retryEx) when (retryEx is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns null for an absent property or one that is not a JSON string, such as a number or
    /// null.
    /// </summary>
    static string? ReadText(JsonElement root, string name)
        => root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
}
