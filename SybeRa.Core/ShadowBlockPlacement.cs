/*
 * Immutable placement of a block: base point, insertion point, scale and rotation.
 */
namespace SybeRa.Core;

public sealed record ShadowBlockPlacement(
    ShadowPoint DefinitionBase,
    ShadowPoint InsertionPoint,
    double Scale,
    double RotationRadians);
