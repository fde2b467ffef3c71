// Stand-in for the SybeRa server. Start it with `dotnet run --project stubs/SybeRaServer`
// (listens on http://localhost:8787; `--urls` overrides).
namespace SybeRaServer;

// An explicit Main, not top-level statements: those would make a public global Program that hides the CLI's in the tests.
internal static class Program
{
    private static Task Main(string[] args) => SybeRaServerApp.Build(args, new AccountStore()).RunAsync();
}
