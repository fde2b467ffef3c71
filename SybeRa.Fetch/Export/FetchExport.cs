using System.Security.Cryptography;
using SybeRa.Core;
namespace SybeRa.Fetch.Export;

public sealed record ExportRequest(string Input, LatLng Center, int EdgeM, double PixelSizeM);
public sealed record ExportContext(FetchedImage Image, ExportRequest Request,
    DateTimeOffset FetchedAtUtc, DateTimeOffset CreatedAtUtc, string ToolVersion,
    string ExportId, string CaseName);
public sealed record ExportFile(string Path, ExportFileState State, long? Bytes,
    string? Sha256, string? Reason = null, DateTimeOffset? DeletedAtUtc = null)
{
    /// <summary>
    /// Size uses LongLength, and the hash is the lowercase hex SHA-256 of exactly these bytes.
    /// </summary>
    public static ExportFile Present(string path, byte[] bytes) =>
        new(path, ExportFileState.Present, bytes.LongLength,
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), null);
    public static ExportFile Missing(string path, string reason) =>
        new(path, ExportFileState.Missing, null, null, reason);
    /// <summary>
    /// A deleted entry may keep the size and hash of what was removed; Reason stays null.
    /// </summary>
    public static ExportFile Deleted(string path, DateTimeOffset deletedAtUtc,
        long? bytes = null, string? sha256 = null) =>
        new(path, ExportFileState.Deleted, bytes, sha256, DeletedAtUtc: deletedAtUtc);
}
