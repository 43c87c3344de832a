/*
 * Drives clsPlanet the way a host does and checks the jobs no other test covers. Each test builds
 * its own planet through TestPlanet, changes properties, calls Render, Present, FileSave or
 * FileOpen, then checks the cells, camera, lives or files, and disposes the planet at the end.
 * Tests that write files get folders from TempFolders, which are deleted when xunit disposes the
 * class. Core reads the private field so a test can wait for the map thread. LifeFile writes a
 * one-tetrahedron species, and Eye recovers the camera position from the view matrix.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.DirectX;
using Planet.ALife;
using Xunit;
using static Planet.Tests.TestPlanet;

namespace Planet.Tests
{
    /// <summary>The jobs that no other part's tests cover, run through clsPlanet as a host calls it.</summary>
    public class PlanetJobTests : TempFolders
    {
        /// <summary>
        /// Reflection reaches the private "Core" instance field; if the field is renamed, GetField
        /// returns null and GetValue throws NullReferenceException.
        /// </summary>
        private static clsCore Core(clsPlanet planet) =>
            (clsCore)typeof(clsPlanet).GetField("Core", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(planet);

        // 四面体ひとつのライフファイル
        private static string LifeFile(string dir, clsALife.Kind kind)
        {
            // An apex at x = 0.5 and a three-point base at x = -0.5; the twelve indices below make
            // four triangles over these four points.
            Vector3[] v = { new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0.25f, 0f), new Vector3(-0.5f, -0.25f, 0.25f), new Vector3(-0.5f, -0.25f, -0.25f) };
            short[] faces = { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 };
            // The file is named after the kind, for example "Simple.lif", and the path is returned
            // for LifeFileOpen.
            return new LifeWriter(kind, LifeWriter.Mesh(v, faces)).Save(Path.Combine(dir, kind + ".lif"));
        }

        private static Vector3 Eye(clsPlanet planet)
        {
            // The view matrix maps world to camera, so its inverse maps camera to world, and that
            // inverse's translation row (M41, M42, M43) is the eye in world coordinates.
            Matrix m = Matrix.Invert(planet.ViewMatrix);
            return new Vector3(m.M41, m.M42, m.M43);
        }

        [Fact]
        public void SeveralPlanetsAreSelectedByCoreIndexAndRemoved()
        {
            var planet = TestPlanet.Create();
            planet.Genesis(1, 100f, 5f, 10f, 0f);
            planet.Genesis(1, 50f, 5f, 10f, 0f);
            Assert.Equal(2, planet.CoreCount);
            // Each Genesis adds a core and selects the newest one, so after two calls the index is
            // 1.
            Assert.Equal(1, planet.CoreIndex);

            planet.CoreIndex = 0;
            Assert.Equal(100f, planet.PlanetRadius);
            planet.RemoveCore();
            Assert.Equal(1, planet.CoreCount);
            Assert.Equal(50f, planet.PlanetRadius);

            // With one core left, index 5 is clamped to 0, and removing that last core leaves -1,
            // meaning no core is selected.
            planet.CoreIndex = 5;           // past the end: the last one
            Assert.Equal(0, planet.CoreIndex);
            planet.RemoveCore();
            Assert.Equal(-1, planet.CoreIndex);
            planet.Dispose();
        }

        [Fact]
        public void RenderTurnsThePlanetAndMoonOnlyWhileTheClockRuns()
        {
            var planet = TestPlanet.Sphere();
            planet.GroundVisible = planet.WaterVisible = planet.SkyVisible = planet.SpaceVisible = planet.LifeVisible = true;
            planet.DaySecond = 60f;
            float hour = planet.PlanetHour, moon = planet.MoonDay;

            planet.Render(0.05f);
            planet.Present();
            // With DaySecond 60, 24 hours pass in 60 s, so a 0.05 s frame adds 24 * 0.05 / 60 =
            // 0.02 hour.
            Assert.Equal(hour + 24f * 0.05f / 60f, planet.PlanetHour, 3);
            Assert.True(planet.MoonDay > moon);

            hour = planet.PlanetHour;
            // A 1 s frame is clamped to 0.08 s, so it adds 24 * 0.08 / 60 = 0.032 hour rather than
            // 0.4.
            planet.Render(1f);              // a long frame moves at most 0.08 s
            Assert.Equal(hour + 24f * 0.08f / 60f, planet.PlanetHour, 3);

            // With the clock off, neither the hour nor the moon day moves, even though frames are
            // still rendered.
            planet.boolClock = false;
            hour = planet.PlanetHour;
            moon = planet.MoonDay;
            planet.Render(0.05f);
            planet.Present();
            Assert.Equal(hour, planet.PlanetHour);
            Assert.Equal(moon, planet.MoonDay);
            planet.Dispose();
        }

        [Fact]
        public void PanimUpdateRunsTheMapThreadThatMovesTerrainAndClouds()
        {
            var planet = TestPlanet.Sphere();
            planet.GroundTimeScale = 50f;
            planet.SkyTimeScale = 50f;
            float[] ground = Cells(planet).Select(c => c.GroundHeight).ToArray();
            float[] cloud = Cells(planet).Select(c => c.skyCloud).ToArray();

            planet.Render(1f);              // off: no map thread
            // ThreadJoin waits for any map thread before the cells are read, so the comparison
            // does not race a running update.
            Core(planet).ThreadJoin();
            Assert.Equal(ground, Cells(planet).Select(c => c.GroundHeight).ToArray());

            planet.boolPanimUpdate = true;
            planet.Render(1f);
            Core(planet).ThreadJoin();
            Assert.NotEqual(ground, Cells(planet).Select(c => c.GroundHeight).ToArray());
            Assert.NotEqual(cloud, Cells(planet).Select(c => c.skyCloud).ToArray());
            planet.Dispose();
        }

        [Fact]
        public void CameraModesPlaceTheEye()
        {
            var planet = TestPlanet.Sphere();
            planet.SatelliteOffset = 3f;
            planet.Render(0.05f);
            Vector3 satellite = Eye(planet);
            // With SatelliteOffset 3 on a radius-100 planet, the eye sits 300 from the centre.
            Assert.Equal(300f, satellite.Length(), 1);
            planet.SatelliteRotateX = 1f;
            planet.Render(0.05f);
            Assert.Equal(300f, Eye(planet).Length(), 1);
            // The rotation keeps the distance at 300 but moves the eye more than 100 along that
            // sphere.
            Assert.True((Eye(planet) - satellite).Length() > 100f);

            planet.CameraMode = clsCore.CAMERA_MODE.WalkThrough;
            planet.Render(0.05f);
            Vector3 walk = Eye(planet);
            Assert.InRange((walk - planet.TargetPosition).Length(), 1f, 150f);
            planet.WalkThroughYaw = 90f;
            planet.Render(0.05f);
            Assert.True((Eye(planet) - walk).Length() > 1f);

            // In CameraView mode the given matrix is the camera pose, so Eye returns its
            // translation, (0, 0, 250).
            planet.SetCameraView(Matrix.Translation(0f, 0f, 250f));
            planet.CameraMode = clsCore.CAMERA_MODE.CameraView;
            planet.Render(0.05f);
            Near(new Vector3(0f, 0f, 250f), Eye(planet), 0.01f);
            planet.Dispose();
        }

        [Fact]
        public void WalkThroughChaseFollowsTheSelectedLife()
        {
            string dir = TempDir();
            var planet = TestPlanet.Sphere();
            Assert.True(planet.ALife.LifeFileOpen(0, LifeFile(dir, clsALife.Kind.Simple), -1));
            lifPrimitives model = planet.ALife.Model(0);
            clsLife life = model.Add(-1);
            // The location is on map 3 at height 0; mapLocationToPlanet turns it into the world
            // point where the life starts.
            life.CreateLife(planet.mapLocationToPlanet(new Location(3, 0.2f, 0.6f, 0f)), true);

            planet.WalkThroughChaseSetID = true;    // nothing selected: refused
            // No model or life is selected yet, so the setter leaves the flag false.
            Assert.False(planet.WalkThroughChaseSetID);
            planet.ModelIndex = 0;
            planet.LifeIndex = 0;
            planet.WalkThroughChaseSetID = true;
            Assert.True(planet.WalkThroughChaseSetID);
            // The target ID joins the model name, the model ID and the life ID with single spaces.
            Assert.Equal(model.Name + " " + model.ID + " " + life.ID, planet.WalkThroughTargetID);

            planet.CameraMode = clsCore.CAMERA_MODE.WalkThrough;
            // A hundred frames of 0.05 s give the chase camera 5 s to settle behind the life.
            for (int i = 0; i < 100; i++) planet.Render(0.05f);
            // Transforming the life's centre by the view matrix puts it in camera space for the
            // checks below.
            Vector3 seen = Vector3.TransformCoordinate(life.Center, planet.ViewMatrix);
            Assert.InRange(seen.Length(), 0f, planet.WalkThroughSpace + life.FullLength);  // close behind it ...
            // These checks need a negative view-space Z, with |X/Z| at most 0.01 and |Y/Z| at most
            // 0.2, so the life is almost dead ahead horizontally but allowed more room vertically.
            Assert.True(seen.Z < 0f);                                   // ... looking at it
            Assert.InRange(Math.Abs(seen.X / seen.Z), 0f, 0.01f);
            Assert.InRange(Math.Abs(seen.Y / seen.Z), 0f, 0.2f);
            planet.Dispose();
        }

        [Fact]
        public void BrushRaisesTheGroundPaintsAndAddsAndRemovesLives()
        {
            string dir = TempDir();
            var planet = TestPlanet.Sphere();
            planet.Render(0.05f);
            planet.EditMode = true;
            // (32, 24) is the centre of the 64 x 48 view that TestPlanet.Create makes.
            planet.Pick(new Point(32, 24));         // the middle of the view, looking at the planet
            // Picking alone changes no cells; the brush takes the cells under the cursor only on
            // this render.
            planet.Render(0.05f);                   // the brush takes the cells under the cursor

            float ground = Cells(planet).Sum(c => c.GroundHeight);
            planet.EditKind = clsCore.EDIT_KIND.GroundHeight;
            planet.EditDepth = 50;
            // Each Render with EditDrow set applies the current EditKind, so every render below
            // edits the planet again.
            planet.EditDrow = true;
            planet.Render(0.05f);
            Assert.True(Cells(planet).Sum(c => c.GroundHeight) > ground);

            planet.EditKind = clsCore.EDIT_KIND.Surface;
            planet.EditPaintMode = clsCore.EDIT_PAINT.Flat;
            planet.EditDepth = 100;
            planet.EditSurfaceColor = Color.Red;
            // Checking that no cell is red beforehand makes the Contains check below prove that
            // the render painted.
            Assert.DoesNotContain(Cells(planet), c => c.colSurface.ToArgb() == Color.Red.ToArgb());
            planet.Render(0.05f);
            Assert.Contains(Cells(planet), c => c.colSurface.ToArgb() == Color.Red.ToArgb());

            Assert.True(planet.ALife.LifeFileOpen(0, LifeFile(dir, clsALife.Kind.Simple), -1));
            planet.ModelIndex = 0;
            planet.EditKind = clsCore.EDIT_KIND.SetLife;
            planet.Render(0.05f);
            int lives = planet.ALife.Model(0).LifeCount;
            Assert.True(lives > 0);
            // A negative depth makes the SetLife brush remove lives instead of adding them.
            planet.EditDepth = -100;                // a negative depth takes them away
            planet.Render(0.05f);
            Assert.True(planet.ALife.Model(0).LifeCount < lives);
            planet.Dispose();
        }

        [Fact]
        public void SeaLevelRefloodsThePlanetAndIsSavedInTheEgg()
        {
            string egg = Path.Combine(TempDir(), "sea.egg");
            var planet = TestPlanet.Sphere();
            float water = Cells(planet).Sum(c => c.watDepth);
            planet.SeaLevel = 3f;
            // The sea level refloods the cells as soon as the property is set, without a Render.
            Assert.True(Cells(planet).Sum(c => c.watDepth) > water);
            planet.FileSave(egg);

            var reopened = TestPlanet.Create();
            reopened.FileOpen(egg);
            Assert.Equal(3f, reopened.SeaLevel);
            planet.Dispose();
            reopened.Dispose();
        }

        [Fact]
        public void TextureFilesAreReadNextToTheEggAndMissingOnesReported()
        {
            string dir = TempDir(), egg = Path.Combine(dir, "tex.egg");
            using (var image = new Bitmap(8, 8))
            {
                image.Save(Path.Combine(dir, "rock.png"), System.Drawing.Imaging.ImageFormat.Png);
                image.Save(Path.Combine(dir, "grass.png"), System.Drawing.Imaging.ImageFormat.Png);
                image.Save(Path.Combine(dir, "mask.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            var planet = TestPlanet.Sphere();
            // This first save gives the planet its egg path, so the texture paths set below can be
            // kept as bare file names, and FileSave() without an argument writes to the same egg.
            planet.FileSave(egg);
            planet.RockTexture = Path.Combine(dir, "rock.png");
            planet.GrassTexture = Path.Combine(dir, "grass.png");
            planet.MaskTexture = Path.Combine(dir, "mask.png");
            Assert.Equal("rock.png", planet.RockTexture);
            planet.FileSave();
            // Two of the three textures are deleted so the reopen has something to report.
            File.Delete(Path.Combine(dir, "grass.png"));
            File.Delete(Path.Combine(dir, "mask.png"));

            var reopened = TestPlanet.Create();
            // FileOpen returns a text naming the texture files it could not find next to the egg.
            string missing = reopened.FileOpen(egg);
            Assert.Contains("grass.png", missing);
            Assert.Contains("mask.png", missing);
            Assert.DoesNotContain("rock.png", missing);
            Assert.Equal("rock.png", reopened.RockTexture);
            planet.Dispose();
            reopened.Dispose();
        }

        [Fact]
        public void CopyPastesOneGroupOfSettingsIntoAnotherPlanet()
        {
            var planet = TestPlanet.Sphere();
            planet.Erosion = 0.6f;
            planet.WaterColor = Color.Red;
            planet.Copy();
            // The copy came from the current core, so pasting onto that same core is refused.
            Assert.False(planet.PasteEnable(clsPlanet.CopyMode.Ground));    // onto itself

            planet.Genesis(1, 100f, 5f, 10f, 0f);
            Assert.True(planet.PasteEnable(clsPlanet.CopyMode.Ground));
            // Paste returns an empty string when it succeeds; only the Ground group is applied, so
            // Erosion arrives but WaterColor does not.
            Assert.Equal("", planet.Paste());
            Assert.Equal(0.6f, planet.Erosion);
            Assert.NotEqual(Color.Red.ToArgb(), planet.WaterColor.ToArgb());   // the water group stays
            Assert.False(planet.PasteEnable(clsPlanet.CopyMode.Life));      // no species to copy
            planet.Dispose();
        }

        [Fact]
        public void MapPictureSaveWritesTheMapAndTwoPictures()
        {
            string dir = TempDir();
            var planet = TestPlanet.Create();
            planet.Genesis(2, 100f, 5f, 10f, 0f, 1, 1, false, false, 35f);
            planet.WaterVisible = true;
            planet.MapPictureFileName = Path.Combine(dir, "island.png");
            SynchronizationContext context = SynchronizationContext.Current;
            // BackgroundWorker posts ProgressChanged and RunWorkerCompleted through the context
            // that is current when it starts. Under xunit's context those posts would wait for
            // this blocked test thread, so the context is cleared and then restored after the
            // wait.
            SynchronizationContext.SetSynchronizationContext(null);     // the worker reports to the pool, not to xunit
            var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            Exception error = null;
            var done = new ManualResetEventSlim();
            worker.DoWork += (s, e) => planet.MapPictureSave(worker, 0f, Color.Blue, true);
            worker.RunWorkerCompleted += (s, e) => { error = e.Error; done.Set(); };
            worker.RunWorkerAsync();
            // The wait is bounded at three minutes so a stuck worker fails the test instead of
            // hanging it.
            Assert.True(done.Wait(TimeSpan.FromMinutes(3)));
            SynchronizationContext.SetSynchronizationContext(context);
            Assert.Null(error);
            // The message ends with the Japanese for "has been saved."
            Assert.EndsWith("を保存しました。", planet.MapPictureMessage);

            // From the base name island.png, the save writes islandW.png, islandG.png and
            // island.map.
            Assert.True(File.Exists(Path.Combine(dir, "islandW.png")));
            using (var picture = new Bitmap(Path.Combine(dir, "islandG.png")))
            using (var map = new BinaryReader(File.OpenRead(Path.Combine(dir, "island.map"))))
            {
                // The map starts with the picture's width and height as two Int32 values.
                Assert.Equal(picture.Width, map.ReadInt32());
                Assert.Equal(picture.Height, map.ReadInt32());
                int side = 1 * 2 * 8 + 1;           // cells along a side, both edges
                // 8 header bytes + 6 * 4 = 24 bytes + 17 * 17 * 5 * 4 = 5780 bytes, 5812 bytes in
                // all.
                Assert.Equal(8 + 6 * 4 + side * side * 5 * 4, map.BaseStream.Length);
            }
            planet.Dispose();
        }

        [Fact]
        public void LivesOnlyViewPosesAFishWithoutAMap()
        {
            string dir = TempDir();
            // Without the universe and with GenesisNull there is no map, so only the lives are
            // drawn.
            var planet = new clsPlanet { boolUniverseUse = false };
            planet.WPFDxCreate(false, 64, 48, false);
            planet.GenesisNull();
            // Setting the height to UnderWater puts the origin under a sea, so a swimming life can
            // be placed there.
            planet.SettingHeight(Ecosphere.UnderWater);     // a made-up sea over the origin

            Assert.True(planet.ALife.LifeFileOpen(0, LifeFile(dir, clsALife.Kind.Swim), -1));
            clsLife fish = planet.ALife.Model(0).Add(-1);
            fish.CreateLife(new Vector3(0f, 0f, 0f), false);
            Assert.Equal(Ecosphere.UnderWater, fish.EcosphereWhere);
            planet.ALife.Animation2D(0.5f, "Left");
            // Animating toward "Left" leaves M11 at 1, and toward "Right" leaves it at -1, so the
            // fish's pose is mirrored when it turns.
            Assert.Equal(1f, fish.PostureMatrix.M11, 4);
            planet.ALife.Animation2D(0.5f, "Right");
            Assert.Equal(-1f, fish.PostureMatrix.M11, 4);     // turned round at the other end

            planet.LifeVisible = true;
            planet.SetViewMatrix(new Vector3(0f, 0f, 5f), new Vector3(0f, 0f, 0f), new Vector3(0f, 1f, 0f));
            planet.SetProjMatrixFov((float)Math.PI / 4, 64f / 48f, 0.1f, 100f);
            planet.ALife.Render();
            // These calls have no assertions; the check is that rendering the lives with no map
            // does not throw.
            planet.CoreRender();
            planet.Dispose();
        }

        [Fact]
        public void CoordinateQueriesAgree()
        {
            var planet = TestPlanet.Sphere();
            var loc = new Location(3, 0.25f, 0.75f, 2f);
            Vector3 p = planet.mapLocationToPlanet(loc);
            // A height of 2 over the radius-100 surface puts the point 102 from the centre.
            Assert.Equal(102f, p.Length(), 3);
            Location back = planet.PlanetToMapPosition(p);
            Assert.Equal(3, back.No);
            Near(new Vector3(loc.X, loc.Y, loc.Z), new Vector3(back.X, back.Y, back.Z), 1e-3f);
            // A point 120 from the centre is 20 above the radius-100 surface, and that height
            // comes back as Z.
            Assert.Equal(20f, planet.PlanetToMapPosition(new Vector3(0f, 120f, 0f)).Z, 3);     // the height above the surface

            // With side grid steps along a map, the fractions 2/side and 6/side land exactly on
            // grid point (2, 6).
            int side = planet.TileCount * clsCore.conTileVerts;     // a grid point lies along getSwelling
            Vector3 grid = planet.mapLocationToPlanet(new Location(3, 2f / side, 6f / side, 0f));
            // That grid point equals getSwelling(2, 6) normalized, scaled to the radius of 100 and
            // moved by map 3's tile matrix.
            Near(Vector3.TransformCoordinate(Vector3.Scale(Vector3.Normalize(planet.getSwelling(2, 6)), 100f), planet.Map[3].mtxTile(true)), grid, 1e-3f);

            // A second planet made with a different Genesis layout checks the same round trip on
            // map 2.
            planet.Genesis(1, 100f, 5f, 10f, 0f, 2, 2, false, false, 35f);
            loc = new Location(2, 0.3f, 0.6f, 1.5f);
            back = planet.PlanetToMapPosition(planet.mapLocationToPlanet(loc));
            Assert.Equal(2, back.No);
            Near(new Vector3(loc.X, loc.Y, loc.Z), new Vector3(back.X, back.Y, back.Z), 1e-3f);
            planet.Dispose();
        }
    }
}
