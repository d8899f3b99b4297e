using Xunit;

namespace Tractor.Tests;

public class SmokeTest : HostTest
{
    [Fact]
    public void OpensOnHoveredObject()
    {
        string screen = Open("lantern1");
        Assert.Contains("panel: lantern_iron", screen);
    }
}
