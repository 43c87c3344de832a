using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.DirectX;
using Planet;
using Xunit;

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
            // The 64×48 device makes (32, 24) the centre of the view in the tests.
            planet.WPFDxCreate(false, 64, 48, false);
            return planet;
        }

        public static clsPlanet Sphere()
        {
            var planet = Create();
            // Tests depend on this radius of 100 (102 at height 2, 300 at satellite offset 3).
            planet.Genesis(1, 100f, 5f, 10f, 0f);
            return planet;
        }

        /// <summary>The cells of every map of the planet.</summary>
        public static clsMap.cellData[] Cells(clsPlanet planet)
        {
            // This flattens every map's cells into one array in map order, so snapshots taken
            // before and after compare cell by cell.
            return planet.Map.SelectMany(m => m.Cell.Cast<clsMap.cellData>()).ToArray();
        }

        public static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f)
        {
            Assert.True((expected - actual).Length() < tolerance,
                $"expected ({expected.X}, {expected.Y}, {expected.Z}), got ({actual.X}, {actual.Y}, {actual.Z})");
        }
    }

    /// <summary>Tests that write files: TempDir gives each a folder of its own, removed when xunit disposes the class after the test.</summary>
    public abstract class TempFolders : IDisposable
    {
        private readonly List<string> dirs = new List<string>();

        protected string TempDir()
        {
            // A GUID name keeps folders from different tests and runs apart.
            string dir = Path.Combine(Path.GetTempPath(), "planet-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            dirs.Add(dir);
            return dir;
        }

        public void Dispose()
        {
            // A recursive delete removes each folder with whatever the test wrote into it.
            foreach (string dir in dirs) Directory.Delete(dir, true);
        }
    }
}
