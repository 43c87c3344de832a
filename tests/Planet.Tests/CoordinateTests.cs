using Microsoft.DirectX;
using Xunit;

namespace Planet.Tests
{
    public class CoordinateTests
    {
        [Fact]
        public void PlanetToMapLocationGivesFaceAndHeightAboveSurface()
        {
            new clsPlanet();    // initializes the icosahedron
            Location top = Lib.sphereMath.PlanetToMapLocation(new Vector3(0f, 120f, 0f), 100f);
            Location bottom = Lib.sphereMath.PlanetToMapLocation(new Vector3(0f, -130f, 0f), 100f);

            Assert.Equal(20f, top.Z, 3);
            Assert.Equal(30f, bottom.Z, 3);
            Assert.NotEqual(top.No, bottom.No);
            Assert.InRange(top.X, 0f, 1f);
            Assert.InRange(top.Y, 0f, 1f);
        }
    }
}
