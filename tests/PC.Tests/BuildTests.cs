using Xunit;

namespace PC.Tests
{
    public class BuildTests
    {
        [Fact]
        public void GameAssemblyLoads()
        {
            Assert.NotNull(typeof(PC.EStructureType).Assembly);
        }
    }
}
