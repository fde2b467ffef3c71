using System.Text.Json;
using System.Text.Json.Serialization;

namespace SybeRa.Core;

/// <summary>Official coastal-setback law embedded in a .dwg file.</summary>
public sealed record CoastRule(
    [property: JsonRequired] string Status,
    [property: JsonRequired] IReadOnlyList<string> Classes,
    [property: JsonRequired] string Summary,
    [property: JsonRequired] string Regulation,
    [property: JsonRequired] string Article,
    [property: JsonRequired] string Url,
    [property: JsonRequired] string CheckedOn);

/// <summary>Licensed source data embedded in a drawing file.</summary>
public sealed record CoastSource(
    [property: JsonRequired] string Id,
    [property: JsonRequired] string Title,
    [property: JsonRequired] string Attribution,
    [property: JsonRequired] string License,
    [property: JsonRequired] string Url,
    [property: JsonRequired] string DataDate,
    [property: JsonRequired] string Note);
