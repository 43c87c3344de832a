/*
 * Drives lives through clsPlanet: picking and dragging on screen, walking speed, flying, swimming,
 * hovering and flocking. Planet and Living read a tetrahedron species from a stream into a model
 * slot and place lives. Frames renders and presents with a time step. Steps, Path, Top and Spread
 * then measure displacement, top speed and scatter. State changes are made on copies and applied
 * through SetLifeState or SetInsectState, and the measurements are compared before and after.
 */
using System.Drawing;
using System.Linq;
using Microsoft.DirectX;
using Planet.ALife;
using Xunit;

namespace Planet.Tests
{
    /// <summary>Jobs 12 and 13: select and move lives, and how they behave, through clsPlanet as a host calls it.</summary>
    public class LifeTests
    {
        /// <summary>
        /// Four points and four triangles, three indices each.
        /// </summary>
        private static readonly Vector3[] Tetra = { new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0.25f, 0f), new Vector3(-0.5f, -0.25f, 0.25f), new Vector3(-0.5f, -0.25f, -0.25f) };
        private static readonly short[] TetraFaces = { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 };

        // 四面体ひとつの種を読み、命を置く
        private static clsPlanet Planet(LifeWriter species, out clsLife[] lives, params Vector3[] places)
        {
            var planet = TestPlanet.Sphere();
            Assert.True(planet.ALife.LifeStreamOpen(0, species.Stream()));
            planet.ModelIndex = 0;
            foreach (var p in places) planet.ALife.AddLife(p);
            // The lives are returned in colLife.Values order, and their count must match the
            // places given.
            lives = planet.ALife.Model(0).colLife.Values.ToArray();
            Assert.Equal(places.Length, lives.Length);
            return planet;
        }

        /// <summary>
        /// With no actions given, the species has only "Stop".
        /// </summary>
        private static LifeWriter Species(clsALife.Kind kind, params string[] actions) =>
            new LifeWriter(kind, LifeWriter.Mesh(Tetra, TetraFaces)) { Actions = actions.Length == 0 ? new[] { "Stop" } : actions };

        // 画面上の画素位置
        private static PointF Screen(clsPlanet planet, Vector3 p)
        {
            // View and projection map the point to the -1..1 range; this scales it to 64 by 48
            // pixels with y flipped, so the centre (0, 0) becomes (32, 24), the pixel picked
            // below.
            Vector3 v = Vector3.TransformCoordinate(p, planet.ViewMatrix * planet.ProjMatrix);
            return new PointF((v.X + 1f) * 0.5f * 64f, (1f - v.Y) * 0.5f * 48f);
        }

        /// <summary>
        /// Each frame renders and presents with step dt, 0.05 by default.
        /// </summary>
        private static void Frames(clsPlanet planet, int count, float dt = 0.05f)
        {
            for (int i = 0; i < count; i++)
            {
                planet.Render(dt);
                planet.Present();
            }
        }

        [Fact]
        public void PickedLifeIsSelectedAndDraggedOnTheScreen()
        {
            // Two lives on the z axis at -110 and -125, one behind the other as seen from -z.
            var planet = Planet(Species(clsALife.Kind.Simple), out clsLife[] lives, new Vector3(0, 0, -110), new Vector3(0, 0, -125));
            planet.FrameMove(0.01f);                    // the camera looks at the planet from -z
            // a selected life on the ray stays picked, even behind another
            int model = 0, life = 0;
            // The centre pixel's ray passes through both lives; the picked index must be 0.
            Assert.True(planet.RayPickUp(new Point(32, 24), ref model, ref life));
            Assert.Equal(0, life);
            planet.ModelIndex = model;
            planet.LifeIndex = life;

            // a drag moves the life with the mouse on the screen, at its depth
            PointF before = Screen(planet, lives[0].plaPosition);
            // The mouse moves 8 pixels right and 4 up, so the life's screen point must move the
            // same, to one decimal.
            planet.MoveLife(new Point(32, 24), new Point(40, 20), false);
            PointF after = Screen(planet, lives[0].plaPosition);
            Assert.Equal(before.X + 8f, after.X, 1);
            Assert.Equal(before.Y - 4f, after.Y, 1);
            // with Ctrl, down pulls it along the view ray towards the eye
            Vector3 eye = Vector3.TransformCoordinate(new Vector3(), Matrix.Invert(planet.ViewMatrix));
            float far = (eye - lives[0].plaPosition).Length();
            // With Ctrl, a 50-pixel drag down must bring the life exactly 1 unit nearer the eye
            // while its screen x stays put.
            planet.MoveLife(new Point(40, 20), new Point(40, 70), true);
            Assert.Equal(far - 1f, (eye - lives[0].plaPosition).Length(), 3);
            Assert.Equal(after.X, Screen(planet, lives[0].plaPosition).X, 1);
            planet.Dispose();
        }

        // 海のない平らな惑星
        private static clsPlanet Land()
        {
            var planet = TestPlanet.Create();
            planet.Genesis(1, 100f, 0.5f, 10f, -5f);
            return planet;
        }

        // 生き物として動く種（陸を歩く）
        private static LifeWriter Walker(clsALife.Kind kind = clsALife.Kind.Simple)
        {
            // Three actions, with land as the base ecosphere.
            LifeWriter w = Species(kind, "Stop", "Walk", "Fly");
            w.State.EcosphereBase = Ecosphere.Land;
            return w;
        }

        /// <summary>
        /// Opens the species into slot index, marks it as living and animated, sets flocking, and
        /// sets ModelIndex to this slot before adding each life at its planet position; the life
        /// count must match the places given.
        /// </summary>
        private static lifPrimitives Living(clsPlanet planet, int index, LifeWriter species, bool flock, params Location[] places)
        {
            Assert.True(planet.ALife.LifeStreamOpen(index, species.Stream()));
            lifPrimitives model = planet.ALife.Model(index);
            model.OriginLife = model.OriginAnimated = true;
            model.OriginBoolFlock = flock;
            planet.ModelIndex = index;
            foreach (Location p in places) planet.ALife.AddLife(planet.mapLocationToPlanet(p));
            Assert.Equal(places.Length, model.LifeCount);
            return model;
        }

        /// <summary>
        /// Lays out count places in rows of three; with step 0.15 from (0.2, 0.5), place 4 is at
        /// (0.35, 0.65).
        /// </summary>
        private static Location[] Around(float x, float y, int count, float step) =>
            Enumerable.Range(0, count).Select(i => new Location(3, x + step * (i % 3), y + step * (i / 3), 0f)).ToArray();

        // 各フレームの移動距離の合計と最大
        private static float Path(clsPlanet planet, lifPrimitives model, int count) => Steps(planet, model, count).Sum();

        /// <summary>
        /// Positions before and after each frame are paired by their place in colLife.Values, so
        /// that order must not change in between; the result holds count times LifeCount distances.
        /// </summary>
        private static float[] Steps(clsPlanet planet, lifPrimitives model, int count)
        {
            var steps = new System.Collections.Generic.List<float>();
            for (int i = 0; i < count; i++)
            {
                Vector3[] before = model.colLife.Values.Select(l => l.plaPosition).ToArray();
                Frames(planet, 1);
                steps.AddRange(model.colLife.Values.Select((l, k) => (l.plaPosition - before[k]).Length()));
            }
            return steps.ToArray();
        }

        // 命が出す最高の速さ
        private static float Top(clsPlanet planet, lifPrimitives model, int count)
        {
            // The greatest Accelerator of any life over count frames.
            float top = 0f;
            for (int i = 0; i < count; i++)
            {
                Frames(planet, 1);
                top = System.Math.Max(top, model.colLife.Values.Max(l => l.Accelerator));
            }
            return top;
        }

        private static float Spread(lifPrimitives model)
        {
            // The greatest distance of any life from the lives' centroid.
            Vector3 c = model.colLife.Values.Aggregate(new Vector3(), (a, l) => a + l.plaPosition) * (1f / model.LifeCount);
            return model.colLife.Values.Max(l => (l.plaPosition - c).Length());
        }

        [Fact]
        public void LivesWalkAtTheSpeedTheirStateSetsAndStandStillWithoutLifeUpdate()
        {
            var planet = Land();
            lifPrimitives model = Living(planet, 0, Walker(), true, Around(0.2f, 0.5f, 6, 0.15f));
            planet.LifeVisible = planet.boolLifeUpdate = true;
            // Forty frames let the lives settle before any measuring.
            Frames(planet, 40);
            Assert.True(Path(planet, model, 20) > 0f);
            float cruise = Top(planet, model, 400);

            // a copy of the state is the host's to edit: the lives keep the old one until SetLifeState
            clsLife.LifeState state = model.CommonState.Copy();
            // The land speed is halved on the copy only; the model's own value stays 0.5 until
            // SetLifeState.
            state.Speed[(int)Ecosphere.Land] *= 0.5f;
            Assert.Equal(0.5f, model.CommonState.Speed[(int)Ecosphere.Land]);
            planet.ALife.SetLifeState(0, state);
            Frames(planet, 20);
            // Half the speed must give a top speed between 0.3 and 0.7 of the first.
            Assert.InRange(Top(planet, model, 400) / cruise, 0.3f, 0.7f);

            planet.boolLifeUpdate = false;
            Vector3[] still = model.colLife.Values.Select(l => l.plaPosition).ToArray();
            Frames(planet, 10);
            // With boolLifeUpdate false, frames still render but every position stays exactly the
            // same.
            Assert.Equal(still, model.colLife.Values.Select(l => l.plaPosition));
            planet.Dispose();
        }

        [Fact]
        public void LivesFlyOnlyWhereTheirStateAllowsTheSky()
        {
            var planet = Land();
            // Each flier starts in the sky; sky decides whether the air is allowed.
            LifeWriter Flier(clsALife.Kind kind, bool sky)
            {
                LifeWriter w = Species(kind, "Stop", "Walk", "Fly");
                w.State.EcosphereBase = Ecosphere.Sky;      // each starts in the air
                w.State.EcosphereEnable[(int)Ecosphere.Sky] = sky;
                return w;
            }
            // Three species, in slots 0, 1 and 2, on rows at y = 0.5, 0.2 and 0.8.
            lifPrimitives insects = Living(planet, 0, Flier(clsALife.Kind.Insect, true), false, Around(0.2f, 0.5f, 3, 0.15f));
            lifPrimitives birds = Living(planet, 1, Flier(clsALife.Kind.Simple, true), false, Around(0.2f, 0.2f, 3, 0.15f));
            lifPrimitives stones = Living(planet, 2, Flier(clsALife.Kind.Simple, false), false, Around(0.2f, 0.8f, 3, 0.15f));
            // Even the species not allowed the sky starts more than 1 above both ground and water.
            Assert.All(stones.colLife.Values, l => Assert.True(l.mapPosition.Z + l.Bottom > System.Math.Max(l.GroundHeight, l.WaterHeight) + 1f));
            planet.LifeVisible = planet.boolLifeUpdate = true;
            clsLife[] fliers = insects.colLife.Values.Concat(birds.colLife.Values).ToArray();
            Vector3[] start = fliers.Select(l => l.plaPosition).ToArray();
            int aloft = 0;
            for (int i = 0; i < 100; i++)
            {
                Frames(planet, 1);
                // Counts, each frame, the fliers that are in the sky and above both ground and
                // water; 6 fliers over 100 frames give at most 600.
                aloft += fliers.Count(l => l.EcosphereWhere == Ecosphere.Sky && l.mapPosition.Z + l.Bottom > System.Math.Max(l.GroundHeight, l.WaterHeight));
            }
            // More than 540 of the 600 counts must be aloft.
            Assert.True(aloft > fliers.Length * 90);    // in the air, but for a touch now and then
            Assert.All(fliers.Select((l, k) => (l.plaPosition - start[k]).Length()), d => Assert.True(d > 10f));
            Assert.All(stones.colLife.Values, l => Assert.NotEqual(Ecosphere.Sky, l.EcosphereWhere));
            planet.Dispose();
        }

        [Fact]
        public void AFishSwimsUnderTheWater()
        {
            var planet = TestPlanet.Create();
            planet.Genesis(1, 100f, 0.5f, 10f, 5f);     // 平らな海底の上に深さ5の海
            LifeWriter fish = Species(clsALife.Kind.Swim, "Stop", "Swim");
            fish.State.EcosphereEnable[(int)Ecosphere.Land] = false;
            fish.State.EcosphereEnable[(int)Ecosphere.UnderWater] = true;
            fish.State.EcosphereBase = Ecosphere.UnderWater;
            fish.State.RealSize = 0.2f;
            fish.State.Physical.Gravity = 1f;           // neither floats nor sinks
            lifPrimitives model = Living(planet, 0, fish, false, Around(0.2f, 0.5f, 3, 0.15f));
            planet.LifeVisible = planet.boolLifeUpdate = true;
            // The 200 frames must add up to more than 50 of travel per fish.
            Assert.True(Path(planet, model, 200) > model.LifeCount * 50f);
            Assert.All(model.colLife.Values, l =>
            {
                Assert.Equal(Ecosphere.UnderWater, l.EcosphereWhere);
                // Each fish must stay between the seabed and the water surface, allowing for its
                // bottom and top.
                Assert.InRange(l.mapPosition.Z, l.GroundHeight - l.Bottom, l.WaterHeight - l.Top);
            });
            planet.Dispose();
        }

        [Fact]
        public void SetInsectStateSetsHowOftenInsectsHover()
        {
            var planet = Land();
            LifeWriter flier = Species(clsALife.Kind.Insect, "Stop", "Walk", "Fly");
            flier.State.EcosphereBase = Ecosphere.Sky;
            flier.State.EcosphereEnable[(int)Ecosphere.Sky] = true;
            // A ratio of 1 is set so hovering shows up within 100 frames.
            flier.Insect.HoverRatio = 1f;
            lifPrimitives model = Living(planet, 0, flier, false, Around(0.2f, 0.5f, 3, 0.15f));
            planet.LifeVisible = planet.boolLifeUpdate = true;
            int Hovering(int frames)
            {
                int n = 0;
                for (int i = 0; i < frames; i++)
                {
                    Frames(planet, 1);
                    n += model.colLife.Values.Count(l => l.DoAction == clsLife.MotionKind.Hover);
                }
                return n;
            }
            Assert.True(Hovering(100) > 0);
            // The state is copied from life 0 and edited, then applied to the model.
            clsInsect.InsectState state = ((clsInsect)model.Life(0)).State.Copy();
            state.HoverRatio = 0f;
            planet.ALife.SetInsectState(0, state);
            Hovering(100);      // the hovers under way end
            // With the ratio at 0, no life hovers in any of the next 100 frames.
            Assert.Equal(0, Hovering(100));
            planet.Dispose();
        }

        [Fact]
        public void AFlockKeepsTogetherWhereLoneLivesScatter()
        {
            // Builds a fresh planet each time and returns final spread over starting spread; the
            // lives start packed 0.02 apart.
            float Scatter(bool flock)
            {
                var planet = Land();
                LifeWriter w = Walker();
                w.State.RealSize = 0.2f;
                lifPrimitives model = Living(planet, 0, w, flock, Around(0.2f, 0.5f, 6, 0.02f));
                model.egyUnity[0] = 20f;            // 群れの中心へ
                planet.LifeVisible = planet.boolLifeUpdate = true;
                float start = Spread(model);
                Frames(planet, 300);
                float end = Spread(model);
                planet.Dispose();
                return end / start;
            }
            // A flock may spread at most 12 times its start, while lone lives must spread more
            // than 15 times.
            Assert.InRange(Scatter(true), 0f, 12f);
            Assert.True(Scatter(false) > 15f);
        }
    }
}
