using System.Text.Json.Serialization;

namespace SybeRa.Core;

/// <summary>緯度・経度(度)。JSON では {lat,lng}。</summary>
public readonly record struct LatLng(
    [property: JsonPropertyName("lat")] double Lat,
    [property: JsonPropertyName("lng")] double Lng)
{
    public override string ToString() => string.Create(
        System.Globalization.CultureInfo.InvariantCulture, $"{Lat:0.######},{Lng:0.######}");
}
