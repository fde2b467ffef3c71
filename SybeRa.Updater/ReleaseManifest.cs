using System.Text.Json;

namespace SybeRa.Updater;

/// <summary>
///     A signed release manifest, as <see cref="ManifestVerifier.Verify" /> accepts it. JSON:
///     <c>{ "sequence": 7, "issuedAt": "2025-01-01T00:00:00Z", "serverUrl": "https://...", "latestVersion": "1.2.0",
///     "packages": [ { "version": "1.2.0", "runtime": "net10", "url": "https://.../x.zip", "size": 123, "sha256": "..." } ] }</c>.
///     A package is a zip whose root holds the body's files for that runtime.
/// </summary>
public sealed record ReleaseManifest(
    long Sequence,
    string LatestVersion,
    Uri ServerUrl,
    DateTimeOffset IssuedAt,
    IReadOnlyList<ReleasePackage> Packages)
{
    public ReleasePackage? PackageFor(string version, string runtime) =>
        Packages.FirstOrDefault(p => p.Version == version && p.Runtime == runtime);

    /// <summary>Reads the manifest's bytes; every value is checked here, since they name folders and addresses.</summary>
    /// <exception cref="UpdateRejectedException">The shape is not whole, or an address does not keep to the policy.</exception>
    internal static ReleaseManifest Parse(byte[] json, UrlPolicy policy)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Each helper throws UpdateRejectedException, which is not a JsonException and so
            // passes the catch below unchanged.
            if (root.ValueKind != JsonValueKind.Object)
                throw Malformed("全体");

            long sequence = Number(root, "sequence");
            string latestVersion = Version(root, "latestVersion");
            Uri serverUrl = Address(root, "serverUrl", policy);
            // issuedAt must be a JSON string in a date format that TryGetDateTimeOffset accepts; a
            // number is refused.
            if (!root.TryGetProperty("issuedAt", out JsonElement issued) || issued.ValueKind != JsonValueKind.String
                || !issued.TryGetDateTimeOffset(out DateTimeOffset issuedAt))
                throw Malformed("issuedAt");

            if (!root.TryGetProperty("packages", out JsonElement list) || list.ValueKind != JsonValueKind.Array)
                throw Malformed("packages");
            var packages = new List<ReleasePackage>();
            foreach (JsonElement item in list.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    throw Malformed("packages");
                // A runtime this loader does not know belongs to another loader, not to a broken manifest.
                string runtime = Text(item, "runtime");
                // The runtime is checked before the other fields, so a malformed entry for an
                // unknown runtime never rejects the manifest.
                if (Array.IndexOf(ManifestVerifier.Runtimes, runtime) < 0)
                    continue;
                string sha256 = Text(item, "sha256");
                // 64 hex digits are the 32 bytes of a SHA-256 hash; they are lowercased below to
                // match ToHexStringLower.
                if (sha256.Length != 64 || !sha256.All(char.IsAsciiHexDigit))
                    throw Malformed("sha256");
                long size = Number(item, "size");
                // Number already refuses negatives; this also refuses an empty package.
                if (size == 0)
                    throw Malformed("size");
                packages.Add(new ReleasePackage(Version(item, "version"), runtime, Address(item, "url", policy), size,
                    sha256.ToLowerInvariant()));
            }

            return new ReleaseManifest(sequence, latestVersion, serverUrl, issuedAt, packages);
        }
        catch (JsonException)
        {
            throw new UpdateRejectedException("一覧を JSON として読めません。");
        }
    }

    private static UpdateRejectedException Malformed(string name) => new($"一覧の {name} の形が違います。");

    private static string Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw Malformed(name);

    /// <summary>
    /// Fractions, values outside long and negatives are all refused.
    /// </summary>
    private static long Number(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out long number) && number >= 0
            ? number
            : throw Malformed(name);

    private static string Version(JsonElement element, string name)
    {
        string version = Text(element, name);
        return PluginVersionNumber.IsValid(version) ? version : throw Malformed(name);
    }

    private static Uri Address(JsonElement element, string name, UrlPolicy policy)
    {
        // Only absolute addresses are accepted; a relative one is malformed.
        if (!Uri.TryCreate(Text(element, name), UriKind.Absolute, out Uri? url))
            throw Malformed(name);
        return UrlRules.IsAllowed(url, policy)
            ? url
            : throw new UpdateRejectedException($"一覧の {name}({UpdateLog.Location(url)})は方針({policy})で使えない住所です。");
    }
}

/// <summary>One runtime's package of one version: where to fetch it and what its bytes must be.</summary>
public sealed record ReleasePackage(string Version, string Runtime, Uri Url, long Size, string Sha256);
