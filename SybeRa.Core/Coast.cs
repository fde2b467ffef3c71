/*
 * Immutable records carry shoreline, roughness and authority data through System.Text.Json. Every
 * positional property is marked JsonRequired, so deserializing fails when a key is absent. The
 * nullable properties accept an explicit null but not a missing key.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SybeRa.Core;

public sealed record CoastShoreline(
    [property: JsonRequired] string Kind,
    [property: JsonRequired] string LakeName,
    [property: JsonRequired] double DistanceM,
    [property: JsonRequired] LatLng From,
    [property: JsonRequired] LatLng To,
    [property: JsonRequired] double AzimuthDeg,
    [property: JsonRequired] double? AcrossM,
    [property: JsonRequired] double? AcrossAtLeastM)
{
    /// <summary>
    /// Touches is neither a constructor parameter nor required, so JSON without this key still
    /// deserializes and leaves it false.
    /// </summary>
    public bool Touches { get; init; }
}

/// <summary>
/// NarrowShoreline must still appear in the JSON, even when its value is null.
/// </summary>
public sealed record CoastRoughness(
    [property: JsonRequired] CoastShoreline Shoreline,
    [property: JsonRequired] CoastShoreline? NarrowShoreline,
    [property: JsonRequired] double? HeightM,
    [property: JsonRequired] string Result,
    [property: JsonRequired] string Reason,
    [property: JsonRequired] IReadOnlyList<CoastHeightCase> HeightCases);

public sealed record CoastHeightCase(
    [property: JsonRequired] string Range,
    [property: JsonRequired] string Result);

public sealed record CoastAuthority(
    [property: JsonRequired] CoastMunicipality Municipality,
    [property: JsonRequired] IReadOnlyList<CoastAuthorityEntry> Authorities);

public sealed record CoastMunicipality(
    [property: JsonRequired] string Code,
    [property: JsonRequired] string Name,
    [property: JsonRequired] string Prefecture,
    [property: JsonRequired] double BoundaryDistanceM);

/// <summary>
/// Each entry nests its own rule object, which is written inline with the entry.
/// </summary>
public sealed record CoastAuthorityEntry(
    [property: JsonRequired] string Name,
    [property: JsonRequired] string Code,
    [property: JsonRequired] string Kind,
    [property: JsonRequired] string Condition,
    [property: JsonRequired] CoastRule Rule);
