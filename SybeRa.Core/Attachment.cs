/*
 * Pairs an attached hazard layer count with its view bounds.
 */
namespace SybeRa.Core;

public sealed record HazardAttachment(int Count, HazardViewBounds Bounds);
