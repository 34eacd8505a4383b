/*
 * Checks that RoadNetworks.GetNetwork returns the very listed instance for a known name and null
 * otherwise. The list must hold at least two entries.
 */
using WeldaRa;
using Xunit;

namespace WeldaRa.Tests
{
    public class NetworkListTests
    {
        [Fact]
        public void GetNetworkFindsListedNameOnly()
        {
            RoadNetwork second = RoadNetworks.Networks[1];
            Assert.Same(second, RoadNetworks.GetNetwork(second.Name));
            Assert.Null(RoadNetworks.GetNetwork("no such network"));
        }
    }
}
