using System.Security.Cryptography;
using System.Text;
using SybeRa.Updater;
using Xunit;

namespace SybeRa.Tests;

public class ManifestVerifierTests
{
    /// <summary>
    /// A key pair made once per test run; only its public half, as base64 SubjectPublicKeyInfo,
    /// reaches the verifier.
    /// </summary>
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// In the $$ raw string {{sequence}} is interpolated and single braces stay literal JSON.
    /// </summary>
    static byte[] Manifest(long sequence) => Encoding.UTF8.GetBytes($$"""
        { "sequence": {{sequence}}, "issuedAt": "2025-01-01T00:00:00Z", "serverUrl": "https://app.sybera.example/",
          "latestVersion": "1.1.0", "packages": [] }
        """);

    static byte[] Sign(byte[] manifest, ECDsa key) =>
        Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256)));

    [Fact]
    public void RejectsASignatureMadeWithAnotherKey()
    {
        var manifest = Manifest(1);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Throws<UpdateRejectedException>(() =>
            ManifestVerifier.Verify(manifest, Sign(manifest, other), PublicKey, 0, UrlPolicy.Released));
    }

    [Fact]
    public void RejectsASequenceOlderThanTheAcceptedOne()
    {
        var manifest = Manifest(3);
        var signature = Sign(manifest, Key);

        // A sequence equal to the accepted one passes; with 4 accepted, sequence 3 is rejected.
        Assert.Equal(3, ManifestVerifier.Verify(manifest, signature, PublicKey, 3, UrlPolicy.Released).Sequence);
        Assert.Throws<UpdateRejectedException>(() =>
            ManifestVerifier.Verify(manifest, signature, PublicKey, 4, UrlPolicy.Released));
    }
}
