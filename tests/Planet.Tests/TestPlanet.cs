using Planet;

// One test at a time: clsPlanet keeps static state (the sphere-tree view), and GDI+ under Mono is not safe for planets built in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Planet.Tests
{
    /// <summary>The host's part in the tests: a clsPlanet with its device, and a small planet.</summary>
    internal static class TestPlanet
    {
        public static clsPlanet Create()
        {
            var planet = new clsPlanet();
            planet.WPFDxCreate(false, 64, 48, false);
            return planet;
        }

        public static clsPlanet Sphere()
        {
            var planet = Create();
            planet.Genesis(1, 100f, 5f, 10f, 0f);
            return planet;
        }
    }
}
