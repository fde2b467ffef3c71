/*
 * The two imagery sources to choose between: Google and Gsi.
 */
namespace SybeRa.Core;


public enum ImagerySource
{
    Google,
    Gsi
}
