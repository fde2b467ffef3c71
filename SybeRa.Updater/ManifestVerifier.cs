using System.Security.Cryptography;
using System.Text;

namespace SybeRa.Updater;

/// <summary>
///     Checks a release manifest before anything in it is believed. The public key is the base64 of an ECDSA
///     SubjectPublicKeyInfo (P-256); the signature file holds the base64 of the ECDSA/SHA-256 signature (IEEE P1363,
///     r‖s) over the manifest's exact bytes.
/// </summary>
public static class ManifestVerifier
{
    /// <summary>The runtime folder names a package may be built for; packages for any other runtime are skipped.</summary>
    public static readonly string[] Runtimes = { "net8", "net10" };

    /// <summary>True when <paramref name="publicKey" /> is a key that signatures can be checked with.</summary>
    public static bool IsKeyConfigured(string? publicKey)
    {
        using ECDsa? key = ImportKey(publicKey);
        // The key is disposed at once; this only tests that it imports.
        return key is not null;
    }

    /// <summary>
    ///     The manifest, once its signature is the key's, its shape is whole, its addresses keep to
    ///     <paramref name="policy" /> and its sequence is not below <paramref name="minSequence" />.
    /// </summary>
    /// <exception cref="UpdateRejectedException">Any of those does not hold.</exception>
    public static ReleaseManifest Verify(byte[] manifest, byte[] signature, string? publicKey, long minSequence,
        UrlPolicy policy)
    {
        using ECDsa key = ImportKey(publicKey) ?? throw new UpdateRejectedException("公開鍵が設定されていません。");
        // Base64 always decodes to fewer bytes than its text, so a buffer the text's length is
        // enough.
        byte[] raw = new byte[signature.Length];
        // Trim drops a trailing newline in the signature file; only the decoded length is passed
        // on.
        if (!Convert.TryFromBase64String(Encoding.ASCII.GetString(signature).Trim(), raw, out int length)
            || !key.VerifyData(manifest, raw.AsSpan(0, length), HashAlgorithmName.SHA256))
            throw new UpdateRejectedException("一覧の署名が合いません。");

        // The manifest is parsed only after its signature holds, so unsigned bytes are never read
        // as JSON.
        ReleaseManifest release = ReleaseManifest.Parse(manifest, policy);
        // An equal sequence passes, so the manifest already accepted can be read again; only lower
        // ones are refused.
        if (release.Sequence < minSequence)
            throw new UpdateRejectedException(
                $"一覧の番号 {release.Sequence} は、受け入れ済みの番号 {minSequence} より古いです。");
        return release;
    }

    private static ECDsa? ImportKey(string? publicKey)
    {
        if (string.IsNullOrWhiteSpace(publicKey))
            return null;
        // Same sizing rule as for the signature.
        byte[] der = new byte[publicKey.Length];
        if (!Convert.TryFromBase64String(publicKey.Trim(), der, out int length))
            return null;

        var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(der.AsSpan(0, length), out _);
            return key;
        }
        catch (CryptographicException)
        {
            // A key that fails to import is disposed here, because the caller never receives it.
            key.Dispose();
            return null;
        }
    }
}
