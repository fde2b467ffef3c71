using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public class PaperNorthPositionsTests
{
    [Fact]
    public void Encoded_rows_decode_to_the_same_row()
    {
        // A coordinate with 15 significant digits must come back exactly, so the encoding keeps
        // full precision.
        var placed = new PaperNorthPosition("Layout1", true, 123.456789012345, -0.1);
        // An automatic row has no coordinates; the sheet name may hold spaces and non-ASCII text.
        var automatic = new PaperNorthPosition("A3 図面", false);

        Assert.Equal(placed, PaperNorthPositions.Decode("Layout1", PaperNorthPositions.Encode(placed)));
        Assert.Equal(automatic, PaperNorthPositions.Decode("A3 図面", PaperNorthPositions.Encode(automatic)));
    }

    [Theory]
    [InlineData("Layout1", "v1;1;2000000;5")]   // coordinate beyond the limit
    [InlineData("Layout1", "v1;1;10;")]         // one coordinate without the other
    [InlineData("Layout1", "v2;1;10;10")]       // unknown version
    [InlineData("Layout1", null)]
    [InlineData(" ", "v1;1;10;10")]             // no sheet name
    public void Unreadable_rows_decode_to_null(string sheet, string? encoded)
    {
        // Any unreadable row, a null one included, gives null rather than throwing.
        Assert.Null(PaperNorthPositions.Decode(sheet, encoded));
    }

    [Fact]
    public void Validation_refuses_a_coordinate_too_large_and_keeps_exact_picked_values()
    {
        // The shown text rounds the picked value. While the text still equals that shown string,
        // validation keeps the exact picked value, not the rounded text.
        var picked = 12.3456789;
        var shown = PaperNorthPositions.Display(picked);
        var inputs = new[]
        {
            new PaperNorthPositionInput("Layout1", true, shown, "20",
                new PaperNorthCoordinateSource(picked, shown)),
        };

        Assert.True(PaperNorthPositions.TryValidate(inputs, out var rows, out _));
        Assert.Equal(new PaperNorthPosition("Layout1", true, picked, 20), rows.Single());

        // "1e7" parses as a number but is over the coordinate limit.
        var tooLarge = new[] { new PaperNorthPositionInput("Layout2", true, "1e7", "0") };
        Assert.False(PaperNorthPositions.TryValidate(tooLarge, out _, out var message));
        Assert.Equal(PaperNorthPositions.CoordinateTooLarge("Layout2"), message);
    }

    [Fact]
    public void Recent_puts_current_rows_first_and_forgets_sheets_cleared_now()
    {
        var current = new[]
        {
            new PaperNorthPosition("Layout1", true, 1, 2),
            new PaperNorthPosition("Layout2"),
        };
        var remembered = new[]
        {
            new PaperNorthPosition("LAYOUT1", true, 9, 9),
            new PaperNorthPosition("layout2", true),
            new PaperNorthPosition("Other", true),
        };

        // Sheet names match regardless of case. LAYOUT1 is replaced by the current row, and
        // layout2 is forgotten because Layout2 is now automatic. Automatic rows are not listed,
        // and Other follows the current rows.
        Assert.Equal(
            new[] { current[0], remembered[2] },
            PaperNorthPositions.Recent(current, remembered));
    }
}
