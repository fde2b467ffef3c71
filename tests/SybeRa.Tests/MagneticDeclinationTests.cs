using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public class MagneticDeclinationTests
{
    [Fact]
    public void Tokyo_is_about_seven_and_a_half_degrees_west_and_Honolulu_is_outside_the_model()
    {
        var tokyo = new LatLng(35.681236, 139.767125);
        var honolulu = new LatLng(21.3069, -157.8583);

        Assert.True(MagneticDeclination.IsInRange(tokyo));
        Assert.InRange(MagneticDeclination.WestDeg(tokyo), 7.55, 7.65);
        Assert.False(MagneticDeclination.IsInRange(honolulu));
        // WestDeg throws outside the model's range, so IsInRange has to be asked first.
        Assert.Throws<ArgumentOutOfRangeException>(() => MagneticDeclination.WestDeg(honolulu));
    }
}
