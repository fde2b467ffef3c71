using System.Collections.Generic;
using SybeRa.Core;

namespace SybeRa;

/// <summary>
/// All values pass unchanged to ShadowDrawingInput.
/// </summary>
public sealed record ShadowWindowResult(
	ShadowOptions Options,
	LatLng Location,
	double NorthRadians,
	IReadOnlyList<ShadowBuildingRow> Buildings)
	: ShadowDrawingInput(Options, Location, NorthRadians, Buildings);
