using System.Linq;
using SpongeMod;
using Xunit;

namespace Sponge.Tests
{
    public class SmokeTests : WorldTest
    {
        [Fact]
        public void Places()
        {
            Play("use DriedSponge", "aim 3 30 0", "click");
            Assert.Single(SpongeDryZone.Instances);
            Assert.Equal(4, World.Count("DriedSponge"));
        }

        [Fact]
        public void PlacesAgain()
        {
            Play("use DriedSponge", "aim 3 30 0", "click");
            Assert.Single(SpongeDryZone.Instances);
        }
    }
}
