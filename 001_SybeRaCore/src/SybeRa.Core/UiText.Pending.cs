// TEMPORARY placeholder by the lead so Core builds until the real string table lands.
// Whoever adds the real BuildEntries() deletes this file.
namespace SybeRa.Core;

public static partial class UiText
{
    private static IReadOnlyDictionary<string, Translation> BuildEntries() => new Dictionary<string, Translation>();
}
