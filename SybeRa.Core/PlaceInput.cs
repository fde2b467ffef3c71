using System.Text;
using System.Text.RegularExpressions;

namespace SybeRa.Core;

/// <summary>
/// What pasting or typing the Jump field turns into: exact coordinates, or a place name
/// the app has to ask Google what it means. The two lead to different code at the call
/// site, so that difference is carried in the type rather than guessed again later.
/// </summary>
public sealed record PlaceInput(LatLng? Center, string? Address)
{
    /// <summary>Longest address accepted.</summary>
    public const int MaxAddressLength = 200;

    /// <summary>"http://" and friends. A URL that failed the coordinate parser is not a place name.</summary>
    private static readonly Regex UrlLike = new(@"^(https?:|www\.|maps\.|goo\.gl)|://", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Accepts anything the [MapUrlParser] accepts, and treats the rest as a place name.
    /// Refuses empty input and web URLs (they are far more likely to be a broken link than
    /// a place anyone typed). Free-form lat,lng input lands in Center, so it gets no name lookup.
    /// </summary>
    public static PlaceInput Classify(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            throw new FormatException(UiText.Get("MapUrlParser.Text004"));
        }

        // If the parser throws on input shaped like two numbers, such as "12.5, -3" or the same
        // with an ideographic comma, the filter lets that FormatException escape with the parser's
        // own message.
        try
        {
            return new PlaceInput(MapUrlParser.Parse(input), null);
        }
        catch (FormatException) when (!LooksLikeCoordinates(input))
        {
            // Not something the parser reads, and not free-form coordinates either:
            // only this case falls through to being treated as a place name.
        }

        // Straighten width differences, then trim the ends.
        string trimmed = input.Normalize(NormalizationForm.FormKC).Trim();

        // Between the trim and the length, so a link padded with spaces earns the same
        // refusal as one that is not.
        if (UrlLike.IsMatch(trimmed))
        {
            // Matched on the NFKC form, so full-width letters spelling a URL prefix are refused
            // too.
            throw new FormatException(UiText.Get("MapUrlParser.Text005"));
        }

        // Only after the URL check, or a user who pastes a long map link would be told their
        // link "is too long to be a location" instead of being offered the paste fix.
        if (trimmed.Length > MaxAddressLength)
        {
            // Length is counted in UTF-16 units after normalization and trimming, not on the raw
            // input.
            throw new FormatException(UiText.Format("MapUrlParser.Text006", new object[] { MaxAddressLength }));
        }

        // The address handed on is the normalized, trimmed text, never longer than
        // MaxAddressLength.
        return new PlaceInput(null, trimmed);
    }

    /// <summary>
    /// Whether the input is really two numbers. Such input that the parser refused is
    /// refused here too, rather than rerouted through the address lookup.
    /// </summary>
    private static bool LooksLikeCoordinates(string input) =>
        Regex.IsMatch(
            input.Normalize(NormalizationForm.FormKC).Replace('\u3001', ','),
            @"^\s*-?\d+(?:\.\d+)?\s*,\s*-?\d+(?:\.\d+)?\s*$");
}
