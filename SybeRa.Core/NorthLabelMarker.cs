/*
 * Writes and reads a versioned text tag for the chosen north, such as "north-v1:true" or
 * "north-v1:magnetic:2020.0", built from the lower-cased enum name.
 */
namespace SybeRa.Core;

/// <summary>方位注記に埋める、記したときの北の方向の目印。</summary>
public static class NorthLabelMarker
{
    /// <summary>文書が方位注記に付けるアプリケーション名。</summary>
    public const string ApplicationName = "SYBERA_NORTH_REFERENCE";

    /// <summary>文書に書く形。</summary>
    public static string Encode(NorthReference reference)
    {
        return reference switch
        {
            NorthReference.True => $"north-v1:{NorthReference.True.ToString().ToLowerInvariant()}",
            NorthReference.Magnetic => $"north-v1:{NorthReference.Magnetic.ToString().ToLowerInvariant()}:2020.0",
            _ => throw new ArgumentOutOfRangeException(nameof(reference)),
        };
    }

    /// <summary>文書から読む。読めない形は null。</summary>
    public static NorthReference? Decode(string? value)
    {
        // Decoding re-encodes each choice and compares exactly and case-sensitively, so null,
        // other casing or any other tag gives null.
        foreach (var north in NorthReferences.Choices)
        {
            if (value == Encode(north))
            {
                return north;
            }
        }

        return null;
    }
}
