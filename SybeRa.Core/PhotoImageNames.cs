/*
 * Builds a name from the centre coordinates and a short suffix. It tries up to 100 suffixes until
 * a name is free both as a definition and as a .png and a .jpg file, and throws if none is free.
 */
namespace SybeRa.Core;

/// <summary>写真の定義名を作る。</summary>
public static class PhotoImageNames
{
    /// <summary>100回までに空いている写真の定義名を返す。</summary>
    public static string Next(
        LatLng center,
        Func<string, bool> definitionExists,
        Func<string, bool> fileExists,
        Func<string>? nextSuffix = null)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            // The default suffix is the first four hex digits of a new GUID, and it is also used
            // when nextSuffix returns null.
            var suffix = nextSuffix?.Invoke() ?? Guid.NewGuid().ToString("N")[..4];
            // The invariant culture keeps a period as the decimal separator whatever the user's
            // culture is.
            var candidate = FormattableString.Invariant(
                $"solar_{center.Lat:F6}_{center.Lng:F6}_{suffix}");
            if (!definitionExists(candidate)
                && !fileExists(candidate + ".png")
                && !fileExists(candidate + ".jpg"))
            {
                return candidate;
            }
        }

        // The message always uses the Japanese text.
        throw new InvalidOperationException(
            UiText.Get("PhotoImageNames.Failed", Language.Japanese));
    }
}
