using System.IO;
using System.Linq;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;
using static Planet.Tests.TestPlanet;

namespace Planet.Tests
{
    public class MapTests : TempFolders
    {
        private static readonly int[] NX = { -1, -1, 0, 1, 1, 0 }, NY = { 0, -1, -1, 0, 1, 1 };

        private static clsCore Core(clsPlanet planet) { return planet.Map[0].Cell[0, 0].mCore; }

        private static clsPlanet Plane(bool loopX)
        {
            var planet = TestPlanet.Create();
            planet.Genesis(1, 100f, 5f, 10f, 0f, 2, 2, loopX, false, 35f);
            return planet;
        }

        // 地形アニメーションを１回、ホストと同じく Render で回す
        private static void MapStep(clsPlanet planet)
        {
            planet.boolPanimUpdate = true;
            planet.PanimInterval = 0;
            planet.Render(1f);
            Core(planet).ThreadJoin();
        }

        [Fact]
        public void GenesisHeightsVaryWithinGroundHeight()
        {
            foreach (clsPlanet planet in new[] { TestPlanet.Sphere(), Plane(true) })
            {
                float[] h = Cells(planet).Select(c => c.GroundHeight).ToArray();
                Assert.True(h.Max() - h.Min() > 0.5f);
                Assert.All(h, x => Assert.InRange(x, -5f, 5f));
                Assert.Contains(Cells(planet), c => c.WaterHeight > c.GroundHeight);  // 海面0以下は海
            }
        }

        [Fact]
        public void FileSaveThenFileOpenGivesBackTheCells()
        {
            var planet = TestPlanet.Sphere();
            clsMap.cellData cell = planet.Map[3].Cell[2, 5];
            cell.GroundHeight = 4.5f;
            cell.WaterVolume = 0.25f;
            cell.colSurface = new ColorValue(0.5f, 0.25f, 1);
            cell.vecStuff = new Vector3(1, 0, 0);
            cell.intFlower = 3;
            string path = Path.Combine(TempDir(), "MapTests.egg");
            planet.FileSave(path);

            var opened = TestPlanet.Create();
            opened.FileOpen(path);
            clsMap.cellData[] a = Cells(planet), b = Cells(opened);
            Assert.Equal(a.Length, b.Length);
            for (int i = 0; i < a.Length; i++)
            {
                Assert.Equal(a[i].GroundHeight, b[i].GroundHeight, 4);
                Assert.Equal(a[i].watDepth, b[i].watDepth, 4);
                Assert.Equal(a[i].colSurface.ToArgb(), b[i].colSurface.ToArgb());
                Assert.Equal(a[i].vecStuff, b[i].vecStuff);
                Assert.Equal(a[i].intFlower, b[i].intFlower);
            }
            Assert.Equal(4.5f, opened.Map[3].Cell[2, 5].GroundHeight, 4);
        }

        [Fact]
        public void WaterStepKeepsTotalAndRunsDownhill()
        {
            var planet = TestPlanet.Sphere();
            planet.RainVolume = 0;
            planet.DryVolume = 0;
            clsMap map = planet.Map[3];
            clsMap.cellData top = map.Cell[4, 4];
            top.GroundHeight = 4.5f;
            top.WaterVolume = 1;
            clsMap.cellData[] next = Enumerable.Range(0, 6).Select(k => map.ConnectCell(4 + NX[k], 4 + NY[k])).ToArray();
            foreach (clsMap.cellData n in next)
            {
                n.GroundHeight = 3;
                n.WaterVolume = 0;
            }
            clsCore core = Core(planet);
            float total = Cells(planet).Sum(c => c.watDepth) + core.NorthPole.watDepth + core.SouthPole.watDepth;

            MapStep(planet);

            Assert.True(top.watDepth < 1);
            Assert.True(next.Sum(n => n.watDepth) > 0);
            Assert.InRange(Cells(planet).Sum(c => c.watDepth) + core.NorthPole.watDepth + core.SouthPole.watDepth, total * 0.9999f, total * 1.0001f);
        }

        [Fact]
        public void ErosionLowersARidge()
        {
            var planet = TestPlanet.Sphere();
            clsMap map = planet.Map[5];
            for (int y = 1; y < 7; y++)
            {
                map.Cell[4, y].GroundHeight = 4.5f;
                map.Cell[4, y].WaterVolume = 0.5f;
            }
            float ridge = Enumerable.Range(1, 6).Sum(y => map.Cell[4, y].GroundHeight);

            MapStep(planet);

            Assert.True(Enumerable.Range(1, 6).Sum(y => map.Cell[4, y].GroundHeight) < ridge - 0.01f);
            Assert.Contains(Enumerable.Range(1, 6), y => (map.Cell[4, y].cellFlag & clsMap.CELLFLAG.DIG) != 0);
        }

        [Fact]
        public void CellAcrossAnEdgeIsTheNeighboursCell()
        {
            var sphere = TestPlanet.Sphere();
            int F = sphere.Map[0].Cell.GetLength(0);
            clsCore core = Core(sphere);
            // 球：すべての隣が１単位の角度にある(面の境界・極点を含む)
            foreach (clsMap map in sphere.Map)
            {
                for (int y = 0; y < F; y++)
                {
                    for (int x = 0; x < F; x++)
                    {
                        for (int k = 0; k < 6; k++)
                        {
                            float dot = Vector3.Dot(map.Cell[x, y].Latitude, map.ConnectCell(x + NX[k], y + NY[k]).Latitude);
                            Assert.InRange(dot, 0.98f, 0.9915f);
                        }
                    }
                }
            }
            Assert.Same(core.NorthPole, sphere.Map[1].ConnectCell(F, 0));
            Assert.Same(core.SouthPole, sphere.Map[4].ConnectCell(0, F));
            Assert.Same(sphere.Map[1].Cell[0, 3], sphere.Map[0].ConnectCell(F, 3));
            Assert.Same(sphere.Map[2].Cell[0, 0], sphere.Map[0].ConnectCell(F, F));

            // 平面：ループは向かいの面、開放端は端のセル
            var looped = Plane(true);
            Assert.Same(looped.Map[0].Cell[0, 2], looped.Map[1].ConnectCell(F, 2));
            Assert.Same(looped.Map[1].Cell[F - 1, 2], looped.Map[0].ConnectCell(-1, 2));
            Assert.Same(looped.Map[2].Cell[3, 0], looped.Map[0].ConnectCell(3, F));
            var open = Plane(false);
            Assert.Same(open.Map[1].Cell[F - 1, 2], open.Map[1].ConnectCell(F, 2));
        }

        [Fact]
        public void TileLevelAcrossALoopIsTheShiftedCopysLevel()
        {
            var looped = Plane(true);
            clsMap.TILE_INFO tile = looped.Map[0].GTile[0, 0];
            tile.DetailLevel[0] = clsMap.LEVEL.LEVEL_3;
            tile.DetailLevel[2] = clsMap.LEVEL.LEVEL_1;  // 右隣のループ写し
            Assert.Equal(clsMap.LEVEL.LEVEL_1, looped.Map[1].GroundTileLevel(1, 0, 0));
            Assert.Equal(clsMap.LEVEL.LEVEL_3, looped.Map[1].GroundTileLevel(1, 0, 1));
            Assert.Equal(clsMap.LEVEL.LEVEL_3, Plane(false).Map[1].GroundTileLevel(1, 0, 0));  // 開放端
        }

        [Fact]
        public void MapHeightIsInterpolatedBetweenCells()
        {
            var planet = TestPlanet.Sphere();
            clsCore core = Core(planet);
            clsMap map = planet.Map[2];
            int F = core.FaceWidth;
            map.Cell[2, 3].GroundHeight = 1;
            map.Cell[3, 3].GroundHeight = 3;
            Vector3 at = core.mapLocationToPlanet(new Location(2, 2f / F, 3f / F, 0));
            Vector3 mid = core.mapLocationToPlanet(new Location(2, 2.5f / F, 3f / F, 0));

            Assert.Equal(1, core.GetMapHeight(at).GroundHeight, 2);
            Assert.Equal(2, core.GetMapHeight(mid).GroundHeight, 1);
        }
    }
}
