namespace SybeRa.Core;

/// <summary>One typed value of a DXF extended-entity-data record.</summary>
public sealed record PhotoSourceXDataValue(int Code, object Value);

/// <summary>
/// Carries, in each drawing entity, where its photograph came from, so its
/// hazard layers stay locked for the entity that originates from Google.
/// </summary>
public static class PhotoSourceXData
{
    public const string ApplicationName = "SYBERA_PHOTO_SOURCE";
    private const int Version = 1;
    /// <summary>
    /// These are the standard DXF group codes for an application name, a 32-bit integer and a
    /// string.
    /// </summary>
    private const int ApplicationNameCode = 1001;
    private const int IntegerCode = 1071;
    private const int StringCode = 1000;

    public static IReadOnlyList<PhotoSourceXDataValue> Encode(ImagerySource source) =>
    [
        new(ApplicationNameCode, ApplicationName),
        new(IntegerCode, Version),
        new(StringCode, source == ImagerySource.Gsi ? "Gsi" : "Google"),
    ];

    /// <summary>An absent or unrecognized record means the origin is unknown.</summary>
    public static ImagerySource? Decode(IReadOnlyList<PhotoSourceXDataValue>? values)
    {
        // Only exactly three values in this order, with this version, are read. Anything else,
        // including a newer version, gives an unknown origin.
        if (values is not { Count: 3 } ||
            values[0] is not { Code: ApplicationNameCode, Value: ApplicationName and string } ||
            values[1] is not { Code: IntegerCode, Value: Version and int } ||
            values[2] is not { Code: StringCode, Value: string source })
        {
            return null;
        }

        return source switch
        {
            "Gsi" => ImagerySource.Gsi,
            "Google" => ImagerySource.Google,
            _ => null,
        };
    }
}
