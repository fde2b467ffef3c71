using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public class ImagerySelectionTests
{
    private static readonly Uri Site = new("http://localhost:8787");

    private static DeviceStatus Status(bool canFetch, bool updateRequired = false) => new(
        "device", "PC", "user@example.com", "Company", "active",
        canFetch, canFetch ? null : "plan-unassigned", null, "2025-01", new UsageCount(0, 0), null,
        PluginUpdateRequired: updateRequired);

    [Fact]
    public void Gsi_photos_are_held_back_only_by_sign_in_and_plugin_updates()
    {
        var unpaid = Status(canFetch: false);

        // Google photos stop at the plan; GSI photos do not count against it.
        Assert.NotNull(FetchRules.BlockReason(unpaid, false, Site));
        Assert.Null(ImagerySelection.BlockReason(unpaid, false, Site));
        // With no status, GSI photos are held back too.
        Assert.NotNull(ImagerySelection.BlockReason(null, true, Site));
        // An update that is needed blocks GSI even when the plan allows fetching.
        Assert.NotNull(ImagerySelection.BlockReason(Status(canFetch: true, updateRequired: true), false, Site));
    }
}
