/*
 * Five ground reading outcomes: Ok plus four other cases.
 */
namespace SybeRa.Core;


public enum GroundReadingKind { Ok, NoTables, NoElevation, OnRoof, Unknown }
