using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public class MapUrlParserTests
{
    [Theory]
    // A Google place link: the pin (!3d/!4d) wins over the view centre (@).
    [InlineData("https://www.google.com/maps/place/Tokyo+Station/@35.6812362,139.7645445,17z/data=!3m1!4b1!4m6!3m5!1s0x0:0x0!8m2!3d35.6812362!4d139.7671248", 35.6812362, 139.7671248)]
    [InlineData("https://www.google.co.jp/maps/@34.702485,135.495951,15z", 34.702485, 135.495951)]
    [InlineData("https://maps.google.com/?q=35.6812%2C139.7671", 35.6812, 139.7671)]
    [InlineData("https://maps.gsi.go.jp/#16/35.681236/139.767125/&base=std&ls=std", 35.681236, 139.767125)]
    [InlineData(" 35.681236, 139.767125 ", 35.681236, 139.767125)]
    // Typed with a Japanese IME: full-width digits and an ideographic comma.
    [InlineData("３５．６８１２３６、１３９．７６７１２５", 35.681236, 139.767125)]
    public void Reads_map_links_and_typed_coordinates(string input, double lat, double lng)
    {
        var point = MapUrlParser.Parse(input);

        // Coordinates are compared to 9 decimal places.
        Assert.Equal(lat, point.Lat, 9);
        Assert.Equal(lng, point.Lng, 9);
    }

    /// <summary>
    /// Refused: a plain name, a short link with no coordinates, latitude past 90, longitude past
    /// 180, and empty text.
    /// </summary>
    [Theory]
    [InlineData("東京駅")]
    [InlineData("https://goo.gl/maps/abcdef")]
    [InlineData("95.0, 139.0")]
    [InlineData("35.0, 181.0")]
    [InlineData("")]
    public void Refuses_text_without_a_usable_location(string input)
    {
        Assert.Throws<FormatException>(() => MapUrlParser.Parse(input));
    }
}
