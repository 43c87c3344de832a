/*
 * Checks the planet map: generated heights, save and reopen, water flow, erosion, neighbour lookup
 * across face borders and loops, height interpolation, and the ground colour and material rules.
 * Each test builds a planet through TestPlanet, either the sphere or the flat Plane helper. It
 * edits cells directly, then either calls GroundReset or advances one map step with MapStep, and
 * reads the cells back. MapStep starts the terrain step through Render, as the host does, and
 * joins the core's thread so results are final before any assertion. Patch and the NX/NY offset
 * tables set a cell and its six neighbours, and GroundVertexColours checks that computed colours
 * reached the ground's vertex buffers.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;
using static Planet.Tests.TestPlanet;

namespace Planet.Tests
{
    public class MapTests : TempFolders
    {
        /// <summary>
        /// Six neighbour offsets, paired by index k as (NX[k], NY[k]); for example k = 1 is (-1,
        /// -1) and k = 4 is (+1, +1). From an edge cell they step off the face, so callers go
        /// through ConnectCell instead of indexing Cell.
        /// </summary>
        private static readonly int[] NX = { -1, -1, 0, 1, 1, 0 }, NY = { 0, -1, -1, 0, 1, 1 };

        /// <summary>
        /// Reaches the planet's shared clsCore through the first cell of map 0; tests use it for
        /// the poles, FaceWidth, coordinate conversion and ThreadJoin.
        /// </summary>
        private static clsCore Core(clsPlanet planet) { return planet.Map[0].Cell[0, 0].mCore; }

        private static clsPlanet Plane(bool loopX)
        {
            var planet = TestPlanet.Create();
            // Every Genesis argument except loopX is fixed, so looped and open planes differ only
            // in that flag.
            planet.Genesis(1, 100f, 5f, 10f, 0f, 2, 2, loopX, false, 35f);
            return planet;
        }

        // 地形アニメーションを１回、ホストと同じく Render で回す
        private static void MapStep(clsPlanet planet)
        {
            // The zero interval makes this one Render call run the terrain step; ThreadJoin then
            // waits for it, so callers read finished heights, water and colours.
            planet.boolPanimUpdate = true;
            planet.PanimInterval = 0;
            planet.Render(1f);
            Core(planet).ThreadJoin();
        }

        // (x,y)のセルを高さh、隣の６セルを高さaroundにして、水を抜く
        private static clsMap.cellData Patch(clsMap map, int x, int y, float h, float around)
        {
            // Neighbours are written through ConnectCell, so a patch at a face edge still sets
            // cells on the next face. Draining all seven cells leaves height, cloud and the
            // settings as the only inputs to the centre's result.
            for (int k = 0; k < 6; k++)
            {
                map.ConnectCell(x + NX[k], y + NY[k]).GroundHeight = around;
                map.ConnectCell(x + NX[k], y + NY[k]).WaterVolume = 0;
            }
            map.Cell[x, y].GroundHeight = h;
            map.Cell[x, y].WaterVolume = 0;
            return map.Cell[x, y];
        }

        // 地表の頂点バッファの色
        private static int[] GroundVertexColours(clsPlanet planet)
        {
            // mDiaTile is private, so it is read by reflection. Each diamond's TerrainTile grid is
            // flattened, every tile's vertex buffer is locked read-only, and each vertex's diffuse
            // colour is collected as ARGB.
            var tiles = (clsGround.DIAMOND_TILE[])typeof(clsGround).GetField("mDiaTile", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Core(planet).Ground);
            return tiles.SelectMany(d => d.TerrainTile.Cast<clsGround.TILE>())
                .SelectMany(t => (clsGround.GroundEffect.TRIANGLE_TOPPING_FORMAT[])t.VBuffer.Lock(0, LockFlags.ReadOnly))
                .Select(v => v.Diffuse.ToArgb()).ToArray();
        }

        [Fact]
        public void GenesisHeightsVaryWithinGroundHeight()
        {
            // The same checks run on the sphere and on the looped plane, so both generation paths
            // must give varied land within ±5 and at least one sea cell.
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
            // Every field compared below gets a non-default value on one cell, so a field that the
            // file skips shows up as a mismatch.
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
            // Cells are compared in the order Cells returns them, so the counts must match first.
            // Heights and water are compared to 4 decimals, and colours as packed ARGB.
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
            // Checks that the edited cell comes back at the same face and coordinates, not only at
            // the same position in the list.
            Assert.Equal(4.5f, opened.Map[3].Cell[2, 5].GroundHeight, 4);
        }

        [Fact]
        public void WaterStepKeepsTotalAndRunsDownhill()
        {
            var planet = TestPlanet.Sphere();
            // With rain and drying off, only flow can change water, so the total, including both
            // poles, must stay within ±0.01 %.
            planet.RainVolume = 0;
            planet.DryVolume = 0;
            clsMap map = planet.Map[3];
            // A wet cell at 4.5 surrounded by dry cells at 3 must lose water to them in one step.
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
            // The poles are counted separately because Cells covers only the faces, while
            // ConnectCell can hand water to the pole cells.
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
            // Raises a six-cell column x = 4, y = 1..6 to 4.5 with water on it. After one step,
            // the summed height must drop by more than 0.01, and at least one cell must carry the
            // DIG flag.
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
            // F is the face width. Looping x and y over 0..F-1 with every offset reaches each face
            // border, corner and pole link.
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
            // Index F or -1 leaves the face. (F, 0) on face 1 reaches the north pole, (0, F) on
            // face 4 reaches the south pole, and (F, F) on face 0 lands on face 2's origin.
            Assert.Same(core.NorthPole, sphere.Map[1].ConnectCell(F, 0));
            Assert.Same(core.SouthPole, sphere.Map[4].ConnectCell(0, F));
            Assert.Same(sphere.Map[1].Cell[0, 3], sphere.Map[0].ConnectCell(F, 3));
            Assert.Same(sphere.Map[2].Cell[0, 0], sphere.Map[0].ConnectCell(F, F));

            // 平面：ループは向かいの面、開放端は端のセル
            var looped = Plane(true);
            // On the looped plane, stepping right off face 1 wraps to column 0 of face 0, and
            // stepping left off face 0 reaches the last column of face 1. Stepping past y = F on
            // face 0 reaches row 0 of face 2 at the same x. The open plane clamps to the edge cell
            // instead.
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
            // With the loop, map 1's query (1, 0, 0) returns the level written to slot 2 of map
            // 0's tile. On the open plane, the same query returns the slot 0 level.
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
            // u = 2/F, v = 3/F lands exactly on cell (2, 3), whose height is 1. u = 2.5/F is
            // halfway to cell (3, 3), whose height is 3, so interpolation gives (1 + 3) / 2 = 2.
            Vector3 at = core.mapLocationToPlanet(new Location(2, 2f / F, 3f / F, 0));
            Vector3 mid = core.mapLocationToPlanet(new Location(2, 2.5f / F, 3f / F, 0));

            Assert.Equal(1, core.GetMapHeight(at).GroundHeight, 2);
            Assert.Equal(2, core.GetMapHeight(mid).GroundHeight, 1);
        }

        // 地表リセット：陸は湿り気で草原～沼沢、乾いて暑いほど高さで砂漠～高地、水中は深さで浅瀬～深水の色になり、頂点バッファに載る
        [Fact]
        public void GroundResetColoursLandByWetnessDrynessAndHeightAndWaterByDepth()
        {
            // Each colour setting gets a distinct colour, so an ARGB match shows which rule picked
            // a cell's colour.
            var planet = TestPlanet.Sphere();
            planet.GrassColor = Color.Lime;
            planet.SwampColor = Color.Yellow;
            planet.DesertColor = Color.Red;
            planet.HighlandColor = Color.Blue;
            planet.ShallowColor = Color.White;
            planet.DeepColor = Color.Black;
            planet.TemperatureSolarHeat = 4;            // 暑い
            clsMap map = planet.Map[3];
            // low is flat and dry, high stands at 6, rainy gets full cloud, and pond gets water.
            // Under the hot setting, these should take the desert, highland, swamp and
            // blended-water colours.
            clsMap.cellData low = Patch(map, 2, 5, 0, 0), high = Patch(map, 5, 2, 6, 0), rainy = Patch(map, 4, 4, 0, 0), pond = Patch(map, 6, 6, 0, 0);
            foreach (clsMap.cellData c in new[] { low, high, rainy, pond }) c.skyCloud = 0;
            rainy.skyCloud = 1;
            pond.WaterVolume = 0.2f;                    // UnderwaterDepth(0.4m)の半分
            planet.GroundReset();

            Assert.Equal(Color.Red.ToArgb(), low.colSurface.ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), high.colSurface.ToArgb());
            Assert.Equal(Color.Yellow.ToArgb(), rainy.colSurface.ToArgb());
            // White has red 1 and Black has red 0, so a pond half as deep as the underwater depth
            // blends to red 0.5.
            Assert.Equal(0.5f, pond.colSurface.Red, 3);
            int[] vertices = GroundVertexColours(planet);
            // Each computed colour must appear in some ground vertex, so GroundReset also refills
            // the vertex buffers.
            foreach (clsMap.cellData c in new[] { low, high, rainy, pond }) Assert.Contains(c.colSurface.ToArgb(), vertices);

            planet.TemperatureSolarHeat = -4;           // 寒い：湿っていない陸は草原
            planet.GroundReset();
            Assert.Equal(Color.Lime.ToArgb(), low.colSurface.ToArgb());
        }

        // 地図の１歩で色は *Blend の割合だけ目標へ寄る
        [Fact]
        public void MapStepMovesTheColoursByTheirBlends()
        {
            var planet = TestPlanet.Sphere();
            // With every target black and every blend 0, a step must leave all colours unchanged.
            planet.GrassColor = planet.SwampColor = planet.DesertColor = planet.HighlandColor = planet.ShallowColor = planet.DeepColor = Color.Black;
            planet.WeatherBlend = 0;
            planet.DesertBlend = 0;
            planet.UnderwaterBlend = 0;
            int[] before = Cells(planet).Select(c => c.colSurface.ToArgb()).ToArray();
            MapStep(planet);
            Assert.Equal(before, Cells(planet).Select(c => c.colSurface.ToArgb()));

            planet.TemperatureSolarHeat = 4;
            // Only DesertBlend is on, so dry land turns black while other cells keep their colour,
            // and both kinds must exist.
            planet.DesertBlend = 1;                     // 乾いた陸だけ砂漠へ
            MapStep(planet);
            Assert.Contains(Cells(planet), c => c.colSurface.ToArgb() == Color.Black.ToArgb());
            Assert.Contains(Cells(planet), c => c.colSurface.ToArgb() != Color.Black.ToArgb());

            // These blends are large enough that one step brings every cell, land or water, to the
            // black target.
            planet.WeatherBlend = 5;
            planet.UnderwaterBlend = 10;
            MapStep(planet);
            Assert.All(Cells(planet), c => Assert.Equal(Color.Black.ToArgb(), c.colSurface.ToArgb()));
        }

        // 材質(岩・草・浜)は岩・雨・侵食から、トッピング(玉石・花・雪)は侵食・草地・雪から、それぞれのPowで
        [Fact]
        public void GroundResetSetsStuffAndToppingFromRockErosionGrassAndSnow()
        {
            var planet = TestPlanet.Sphere();
            clsMap map = planet.Map[3];
            // Four separate cells each test one input: rock, erosion (Dig), snow from cloud under
            // cold, and plain grass.
            clsMap.cellData rock = map.Cell[2, 5], dug = map.Cell[5, 2], snowy = map.Cell[4, 4], grass = map.Cell[6, 6];
            foreach (clsMap.cellData c in new[] { rock, dug, snowy, grass }) c.skyCloud = 0;
            rock.Rock = 1;
            dug.Dig = -0.05f;                           // 0.01 侵食された
            snowy.skyCloud = 1;
            planet.TemperatureSolarHeat = -4;           // 寒い：雲から雪
            planet.ToppingStonePow = 0.5f;
            planet.ToppingFlowerPow = 0.01f;
            planet.GroundReset();

            // vecStuff's components follow the material order rock, grass, beach, and vecTopping's
            // follow stone, flower, snow.
            Assert.True(rock.vecStuff.X > 0.99f);
            Assert.True(dug.vecStuff.Z > 0.99f);
            Near(new Vector3(0, 1, 0), grass.vecStuff);
            Assert.Equal(0.25f, dug.vecTopping.X, 3);
            Assert.InRange(grass.vecTopping.Y, 0.001f, 0.99f);
            Assert.True(rock.vecTopping.Y < grass.vecTopping.Y * 0.01f);    // 花は草地に
            Assert.Equal(1f, snowy.vecTopping.Z);

            // A very large grass weight gives rock cells a visible grass share. Zeroing the rock,
            // beach and stone weights leaves pure grass and no stones.
            planet.StuffGrassPow = 1000;
            planet.GroundReset();
            Assert.True(rock.vecStuff.Y > 0.1f);
            planet.StuffRockPow = 0;
            planet.StuffBeachPow = 0;
            planet.ToppingStonePow = 0;
            planet.GroundReset();
            Near(new Vector3(0, 1, 0), rock.vecStuff);
            Near(new Vector3(0, 1, 0), dug.vecStuff);
            Assert.Equal(0f, dug.vecTopping.X);
        }

        // 雨はRainVolume(RainShiftでずらす)で水を足し、河川の水位以下は地下水としてGroundWaterSpeedで流れ、DryVolumeで乾く
        [Fact]
        public void RainGroundWaterRiverLevelAndDryingFollowTheirSettings()
        {
            var planet = TestPlanet.Sphere();
            clsCore core = Core(planet);
            planet.DryVolume = 0;
            planet.RainVolume = 0.5f;                   // 0.05m
            core.RainShift = 1;                         // どこでも降る
            // count includes the two poles, because rain falls on them too. Each of the count
            // cells must gain at least 0.0499 and at most 0.1.
            int count = Cells(planet).Length + 2;
            float total = Cells(planet).Sum(c => c.watDepth) + core.NorthPole.watDepth + core.SouthPole.watDepth;
            MapStep(planet);
            float rained = Cells(planet).Sum(c => c.watDepth) + core.NorthPole.watDepth + core.SouthPole.watDepth;
            Assert.InRange(rained, total + count * 0.0499f, total + count * 0.1f);

            planet = TestPlanet.Sphere();
            planet.RainVolume = 0;
            planet.DryVolume = 0;
            // pit sits at 3 among neighbours at 4, and hill at 4 among neighbours at 3. Both hold
            // only groundwater, so any change comes from groundwater flow.
            clsMap.cellData pit = Patch(planet.Map[3], 2, 2, 3, 4), hill = Patch(planet.Map[3], 5, 5, 4, 3);
            pit.WaterVolume = hill.WaterVolume = 0.05f;  // 河川の水位(0.12m)より少ない
            planet.WaterHolding = 1;                    // 地下水は動かない
            MapStep(planet);
            // With WaterHolding at 1, the hill keeps its 0.05. At 0, it drains below 0.04 while
            // the pit, being lower than its neighbours, keeps its water.
            Assert.Equal(0.05f, hill.watDepth, 3);
            planet.WaterHolding = 0;
            MapStep(planet);
            Assert.True(hill.watDepth < 0.04f);
            Assert.Equal(0.05f, pit.watDepth, 3);

            // boolWater is read straight after changing RiverLevel, with no step between, so it
            // reflects the current setting.
            planet.RiverLevel = 0.005f;
            Assert.True(pit.boolWater);
            planet.RiverLevel = 0.024f;
            Assert.False(pit.boolWater);
            planet.DryVolume = 1;                       // 0.1m
            MapStep(planet);
            Assert.Equal(0f, pit.watDepth);
        }

        // 同じ惑星を開き直して１歩：SlideFrequencyで崖が崩れ、DepositionAdjustで積もった分が均される
        [Fact]
        public void SlideFrequencyAndDepositionAdjustChangeTheStep()
        {
            var planet = TestPlanet.Sphere();
            planet.SlideSlope = 0.05f;                  // 0.7mより急なら崩れる
            Patch(planet.Map[3], 4, 4, 4.5f, 1);
            // Saving once and reopening for every run gives each run the same starting state, so
            // height differences come only from the two settings.
            string egg = Path.Combine(TempDir(), "slide.egg");
            planet.FileSave(egg);
            float Cliff(bool adjust, float frequency)
            {
                var opened = TestPlanet.Create();
                opened.FileOpen(egg);
                opened.DepositionAdjust = adjust;
                opened.SlideFrequency = frequency;
                MapStep(opened);
                return opened.Map[3].Cell[4, 4].GroundHeight;
            }
            // Two runs with the same settings must give the same height. SlideFrequency 1 must cut
            // the cliff by more than 0.1, and DepositionAdjust alone by more than 0.001.
            float still = Cliff(false, 0);
            Assert.Equal(still, Cliff(false, 0));
            Assert.True(Cliff(false, 1) < still - 0.1f);
            Assert.True(Cliff(true, 0) < still - 0.001f);
        }
    }
}
