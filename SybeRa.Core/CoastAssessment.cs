/*
 * Records for a coast assessment and the origin it was measured from; JsonRequired makes
 * System.Text.Json deserialization fail when any marked property is missing from the input.
 */
namespace SybeRa.Core;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record CoastOrigin(string Kind, IReadOnlyList<LatLng> Points)
{
    /// <summary>
    /// True unless an initializer sets it otherwise.
    /// </summary>
    public bool HasCorners { get; init; } = true;

    public IReadOnlyList<LatLng>? Corners { get; init; }

    public bool PhotoCenter { get; init; }
}

public sealed record CoastAssessment(
    [property: JsonRequired] CoastDistance Coast,
    [property: JsonRequired] CoastRoughness Roughness,
    [property: JsonRequired] CoastAuthority Authority,
    [property: JsonRequired] IReadOnlyList<CoastSource> Sources,
    [property: JsonRequired] IReadOnlyList<string> Notes
);

public sealed record CoastDistance(
    [property: JsonRequired] double DistanceM,
    [property: JsonRequired] LatLng From,
    [property: JsonRequired] LatLng To,
    [property: JsonRequired] double AzimuthDeg,
    [property: JsonRequired] bool Touches
);
