/*
 * Stores a photo placement as tagged values and reads it back: the application name goes under
 * code 1001, then each placement value under 1071 if it is an int and 1040 otherwise.
 */
namespace SybeRa.Core;

public sealed record HazardXDataValue(int Code, object Value);

public static class HazardXData
{
    public const string ApplicationName = "SYBERA_HAZARD_PHOTO";

    public static IReadOnlyList<HazardXDataValue> Encode(HazardPhotoPlacement placement)
    {
        var values = new List<HazardXDataValue> { new(1001, ApplicationName) };
        values.AddRange(placement.ToValues().Select(value =>
            new HazardXDataValue(value is int ? 1071 : 1040, value)));
        return values.AsReadOnly();
    }

    public static HazardPhotoPlacement? Decode(IReadOnlyList<HazardXDataValue>? values)
    {
        // Any other layout returns null; the check needs exactly nine entries: the name, two ints,
        // then six doubles.
        if (values is not { Count: 9 } || values[0].Code != 1001 || values[0].Value is not ApplicationName)
            return null;
        for (int i = 1; i < values.Count; i++)
        {
            if (i <= 2 ? values[i].Code != 1071 || values[i].Value is not int :
                values[i].Code != 1040 || values[i].Value is not double)
                return null;
        }
        return HazardPhotoPlacement.FromValues(values.Skip(1).Select(value => value.Value).ToArray());
    }
}
