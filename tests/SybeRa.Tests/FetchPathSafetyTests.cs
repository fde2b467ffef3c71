using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

/// <summary>
/// Check returns quietly for a path inside the boundary and throws IOException for any other.
/// </summary>
public sealed class FetchPathSafetyTests : IDisposable
{
    private readonly string _boundary = Directory.CreateTempSubdirectory("sybera-paths-").FullName;

    public void Dispose() => Directory.Delete(_boundary, true);

    [Fact]
    public void Paths_inside_the_boundary_pass_even_before_they_exist()
    {
        Directory.CreateDirectory(Path.Combine(_boundary, "case"));

        FetchPathSafety.Check(_boundary, _boundary);
        // Neither "new" nor photo.png exists, yet the path is accepted.
        FetchPathSafety.Check(Path.Combine(_boundary, "case", "new", "photo.png"), _boundary);
    }

    [Fact]
    public void A_path_outside_the_boundary_or_through_a_link_is_refused()
    {
        var elsewhere = Directory.CreateTempSubdirectory("sybera-elsewhere-").FullName;
        try
        {
            // Creating a symbolic link on Windows can need elevation or developer mode.
            Directory.CreateSymbolicLink(Path.Combine(_boundary, "link"), elsewhere);

            Assert.Throws<IOException>(() =>
                FetchPathSafety.Check(Path.Combine(_boundary, "link", "photo.png"), _boundary));
            Assert.Throws<IOException>(() =>
                FetchPathSafety.Check(Path.Combine(_boundary, "..", "photo.png"), _boundary));
            // The sibling shares the boundary as a string prefix, so the check has to compare
            // whole path segments.
            Assert.Throws<IOException>(() =>
                FetchPathSafety.Check(_boundary + "-sibling", _boundary));
        }
        finally
        {
            Directory.Delete(elsewhere, true);
        }
    }
}
