/*
 * Four results of ensuring the ribbon: none, already there, added, failed.
 */
namespace SybeRa.Core;

public enum RibbonEnsureResult { NoRibbon, AlreadyThere, Added, Failed }
