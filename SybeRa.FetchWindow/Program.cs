/*
 * Runs only for the exact arguments "cleanup --quiet", handing them to the fetch runner with all
 * output discarded; anything else exits with 2.
 */
using SybeRa.Fetch;

namespace SybeRa.FetchWindow;

public static class Program
{
    public static Task<int> Main(string[] args)
    {
        // Matching is ordinal, so different casing or extra arguments are rejected.
        if (args.Length != 2 || !string.Equals(args[0], "cleanup", StringComparison.Ordinal) || !string.Equals(args[1], "--quiet", StringComparison.Ordinal))
        {
            return Task.FromResult(2);
        }

        return Fetch.Program.RunAsync(args, TextWriter.Null, TextWriter.Null);
    }
}
