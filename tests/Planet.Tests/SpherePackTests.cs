/*
 * Tests the sphere tree that the planet's ALife.Factory keeps over its lives. Each test builds a
 * radius-100 planet with a one-triangle species and places lives at fixed points 110 from the
 * centre. It then picks with a ray, runs range queries, moves lives and calls Process, or draws
 * the tree into a static buffer. Range collects whatever the factory reports through
 * RangeCallbackEvent.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.DirectX;
using Planet.ALife;
using Xunit;

namespace Planet.Tests
{
    /// <summary>The sphere tree of the lives (SpherePackFactory), through a planet's ALife.Factory.</summary>
    public class SpherePackTests
    {
        // 半径100の惑星の上110に命を置く（命の球は半径5）
        private static readonly Vector3 Front = new Vector3(0, 0, -110), Beside = new Vector3(11, 0, -110),
            Top = new Vector3(0, 110, 0), Side = new Vector3(110, 0, 0);

        /// <summary>
        /// With a leaf size of 25, Front and Beside, 11 apart, can share a supersphere, but Top is
        /// about 155.6 from Front, that is sqrt(110² + 110²).
        /// </summary>
        private static clsPlanet Planet(out clsLife[] lives, params Vector3[] places)
        {
            var planet = TestPlanet.Sphere();
            planet.SphereLeafsize = 25f;
            Vector3[] tri = { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0, 1, 0.5f) };
            planet.ALife.LifeStreamOpen(0, new LifeWriter(clsALife.Kind.Simple, LifeWriter.Mesh(tri, new short[] { 0, 1, 2 })).Stream());
            planet.ModelIndex = 0;
            foreach (var p in places) planet.ALife.AddLife(p);
            // The tests treat lives[i] as the life placed at places[i].
            lives = planet.ALife.Model(0).colLife.Values.ToArray();
            Assert.Equal(places.Length, lives.Length);
            return planet;
        }

        private static List<SpherePack> Range(clsPlanet planet, Vector3 c, float r)
        {
            var hits = new List<SpherePack>();
            // The handler is kept in a variable so the same delegate can be unsubscribed, which
            // stops later queries from adding to this list.
            SpherePackFactory.RangeCallbackHandler h = (p, dir, len) => hits.Add(p);
            planet.ALife.Factory.RangeCallbackEvent += h;
            planet.ALife.Factory.RangeTest(c, r);
            planet.ALife.Factory.RangeCallbackEvent -= h;
            return hits;
        }

        [Fact]
        public void RayPickUpFindsTheLifeUnderTheMouse()
        {
            var planet = Planet(out clsLife[] lives, Top, Front, Side);
            planet.FrameMove(0.01f);                    // the camera looks at the planet from -z
            int model = -1, life = -1;
            // The centre pixel looks along -z onto Front, which is lives[1] in the order Top,
            // Front, Side.
            Assert.True(planet.RayPickUp(new Point(32, 24), ref model, ref life));
            Assert.Same(lives[1], planet.ALife.Model(model).Life(life));
            // A pick at the corner misses the lives, and life is reset to -1.
            Assert.False(planet.RayPickUp(new Point(1, 1), ref model, ref life));
            Assert.Equal(-1, life);
        }

        [Fact]
        public void RangeTestFindsTheLivesWithinAndNotBeyond()
        {
            var planet = Planet(out clsLife[] lives, Front, Beside, Top, Side);
            // Beside's centre is 11 from Front. A range of 5 plus the life radius of 5 reaches
            // only 10 and misses it, while a range of 8 reaches 13 and finds it.
            Assert.Equal(new SpherePack[] { lives[0] }, Range(planet, Front, 5f));
            var hits = Range(planet, Front, 8f);
            Assert.Equal(2, hits.Count);
            Assert.Contains(lives[1], hits);
            // Beside widened Front's supersphere; Top, beyond the leaf size, has its own
            Assert.Same(lives[0].Parent, lives[1].Parent);
            Assert.NotSame(lives[0].Parent, lives[2].Parent);
            // a removed life is no longer found, nor its emptied supersphere
            planet.ALife.RemoveLife(Top);
            Assert.Empty(Range(planet, Top, 5f));
        }

        [Fact]
        public void ProcessKeepsAMovedLifeInsideItsSupersphere()
        {
            var planet = Planet(out clsLife[] lives, Front, Beside, Top, -Top);
            // Front moves across to Side, and the life at -Top moves next to Top, so both must
            // change supersphere.
            lives[0].NewPos(Side);
            lives[3].NewPos(Top + new Vector3(1.5f, 0, 0));
            planet.ALife.Factory.Process();
            foreach (var life in lives)
            {
                SpherePack parent = life.Parent;
                Assert.True(parent.HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE) && !parent.HasSpherePackFlag(SpherePackFlag.SPF_ROOTNODE));
                // After Process, each life sphere lies wholly inside its parent: the centre
                // distance plus the life's radius is no more than the parent's radius.
                Assert.True((life.Center - parent.Center).Length() + life.Radius <= parent.Radius + 1e-3f);
            }
            Assert.Same(lives[2].Parent, lives[3].Parent);
            // the supersphere left behind shrinks around Beside (radius + gravy 2)
            Assert.Equal(7f, lives[1].Parent.Radius, 3);
            // Front's old place is now empty, and the moved life is found at Side.
            Assert.Equal(new SpherePack[] { lives[0] }, Range(planet, Side, 2f));
            Assert.Empty(Range(planet, Front, 2f));
        }

        [Fact]
        public void SphereTreeViewMarksTheLivesInViewAndDrawsTheTree()
        {
            var planet = Planet(out clsLife[] lives, Front, Beside, Top, Side);
            planet.SatelliteOffset = 1.3f;              // near: Top and Side leave the view
            planet.FrameMove(0.01f);
            // The order of these flags follows Front, Beside, Top, Side.
            Assert.Equal(new[] { true, true, false, false }, lives.Select(l => l.Visible));

            // The tree is drawn into a static buffer graphic sized by this 130 x 130 box, then
            // rendered into a bitmap below.
            clsPlanet.SetBufferGrap(new PictureBox { Width = 130, Height = 130 });
            planet.SphereState = SPHERE_STATE.SHOW_ALL;
            planet.SphereDemo = true;
            // SphereDemo is part of clsPlanet's static state, so finally turns it off even if the
            // frame throws.
            try { planet.FrameMove(0.01f); } finally { planet.SphereDemo = false; }
            // With SHOW_ALL, every life is marked visible, including the two outside the view.
            Assert.True(lives.All(l => l.Visible));
            var bmp = new Bitmap(130, 130);
            using (var g = Graphics.FromImage(bmp)) clsPlanet.BufferGrap.Render(g);
            var colors = new HashSet<int>();
            // Every pixel colour is gathered, so each expected colour only has to appear somewhere
            // in the picture.
            for (int x = 0; x < 130; x++) for (int y = 0; y < 130; y++) colors.Add(bmp.GetPixel(x, y).ToArgb());
            // red root superspheres, grey superspheres (over their yellow links), green lives
            foreach (var c in new[] { Color.Red, Color.DarkGray, Color.FromArgb(0, 255, 0) })
                Assert.Contains(c.ToArgb(), colors);
        }
    }
}
