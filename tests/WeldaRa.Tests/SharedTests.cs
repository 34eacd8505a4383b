using RenroRo.Shared;
using Xunit;

namespace WeldaRa.Tests
{
    public class SharedTests
    {
        // Reach results set DefaultValue -1 for unreached nodes and are cloned into the area
        // group; the clone must read -1 there too.
        [Fact]
        public void CloneKeepsDefaultValue()
        {
            DynamicArray<double> costs = new DynamicArray<double>(10000);
            costs.DefaultValue = -1d;
            costs[0] = 5d;
            DynamicArray<double> copy = costs.Clone();
            Assert.Equal(-1d, copy[9000]);
            copy[8000] = 7d;
            Assert.Equal(-1d, copy[8001]);
        }
    }
}
