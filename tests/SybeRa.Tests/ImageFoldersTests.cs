using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public sealed class ImageFoldersTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("sybera-folders-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Beside_the_drawing_resolves_to_the_named_folder_next_to_it()
    {
        var drawing = Path.Combine(_root, "project", "plan.dwg");
        // Surrounding spaces and the trailing dot, which Windows drops from names, are removed: "
        // photos. " becomes "photos".
        var options = PasteOptions.Default with { FolderName = " photos. " };

        var folder = ImageFolders.Resolve(drawing, options);

        Assert.Equal(new ImageFolder(Path.Combine(_root, "project", "photos"), ImageFolderKind.BesideDrawing), folder);
        // The reference starts with "." and a separator, e.g. .\photos\a.png on Windows.
        Assert.Equal("." + Path.DirectorySeparatorChar + Path.Combine("photos", "a.png"),
            ImageFolders.RelativeReference(Path.Combine(_root, "project"), Path.Combine(folder.Path, "a.png")));
    }

    [Fact]
    public void A_fixed_folder_resolves_to_itself_while_it_exists()
    {
        var drawing = Path.Combine(_root, "project", "plan.dwg");
        var fixedFolder = Directory.CreateDirectory(Path.Combine(_root, "shared photos")).FullName;
        var options = PasteOptions.Default with { FolderKind = ImageFolderKind.Fixed, FixedFolder = fixedFolder };

        Assert.Equal(new ImageFolder(fixedFolder, ImageFolderKind.Fixed), ImageFolders.Resolve(drawing, options));

        // A fixed folder is checked at each resolve; once it is gone, Resolve throws.
        Directory.Delete(fixedFolder);
        Assert.Throws<ImageFolderException>(() => ImageFolders.Resolve(drawing, options));
    }

    /// <summary>
    /// Blank, a colon, a reserved device name, and a reserved name with an extension.
    /// </summary>
    [Theory]
    [InlineData("  ")]
    [InlineData("a:b")]
    [InlineData("CON")]
    [InlineData("nul.txt")]
    public void Folder_names_Windows_cannot_hold_are_refused(string name)
    {
        var options = PasteOptions.Default with { FolderName = name };

        Assert.NotNull(ImageFolders.FolderNameProblem(name));
        Assert.Throws<ImageFolderException>(() =>
            ImageFolders.Resolve(Path.Combine(_root, "plan.dwg"), options));
    }
}
