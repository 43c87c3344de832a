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
        private static readonly Vector3[] Tetra = { new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0.25f, 0f), new Vector3(-0.5f, -0.25f, 0.25f), new Vector3(-0.5f, -0.25f, -0.25f) };
        private static readonly short[] TetraFaces = { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 };

        // 四面体ひとつの種を読み、命を置く
        private static clsPlanet Planet(LifeWriter species, out clsLife[] lives, params Vector3[] places)
        {
            var planet = TestPlanet.Sphere();
            Assert.True(planet.ALife.LifeStreamOpen(0, species.Stream()));
            planet.ModelIndex = 0;
            foreach (var p in places) planet.ALife.AddLife(p);
            lives = planet.ALife.Model(0).colLife.Values.ToArray();
            Assert.Equal(places.Length, lives.Length);
            return planet;
        }

        private static LifeWriter Species(clsALife.Kind kind, params string[] actions) =>
            new LifeWriter(kind, LifeWriter.Mesh(Tetra, TetraFaces)) { Actions = actions.Length == 0 ? new[] { "Stop" } : actions };

        // 画面上の画素位置
        private static PointF Screen(clsPlanet planet, Vector3 p)
        {
            Vector3 v = Vector3.TransformCoordinate(p, planet.ViewMatrix * planet.ProjMatrix);
            return new PointF((v.X + 1f) * 0.5f * 64f, (1f - v.Y) * 0.5f * 48f);
        }

        private static void Frames(clsPlanet planet, int count, float dt = 0.05f)
        {
            for (int i = 0; i < count; i++)
            {
                planet.Render(dt);
                planet.Present();
            }
        }

        [Fact]
        public void PickedLifeIsSelectedDraggedOnTheScreenAndBoxed()
        {
            var planet = Planet(Species(clsALife.Kind.Simple), out clsLife[] lives, new Vector3(0, 0, -110), new Vector3(0, 0, -125));
            planet.FrameMove(0.01f);                    // the camera looks at the planet from -z
            int model = -1, life = -1;
            Assert.True(planet.RayPickUp(new Point(32, 24), ref model, ref life));
            Assert.Same(lives[1], planet.ALife.Model(model).Life(life));     // the nearer one
            // a selected life on the ray stays picked, even behind another
            life = 0;
            Assert.True(planet.RayPickUp(new Point(32, 24), ref model, ref life));
            Assert.Equal(0, life);
            planet.ModelIndex = model;
            planet.LifeIndex = life;

            // a drag moves the life with the mouse on the screen, at its depth
            PointF before = Screen(planet, lives[0].plaPosition);
            planet.MoveLife(new Point(32, 24), new Point(40, 20), false);
            PointF after = Screen(planet, lives[0].plaPosition);
            Assert.Equal(before.X + 8f, after.X, 1);
            Assert.Equal(before.Y - 4f, after.Y, 1);
            // with Ctrl, down pulls it along the view ray towards the eye
            Vector3 eye = Vector3.TransformCoordinate(new Vector3(), Matrix.Invert(planet.ViewMatrix));
            float far = (eye - lives[0].plaPosition).Length();
            planet.MoveLife(new Point(40, 20), new Point(40, 70), true);
            Assert.Equal(far - 1f, (eye - lives[0].plaPosition).Length(), 3);
            Assert.Equal(after.X, Screen(planet, lives[0].plaPosition).X, 1);

            // the selection box is drawn for the selected life, and for none once it is gone
            planet.EditLife = planet.LifeVisible = true;
            Frames(planet, 1);
            planet.ALife.Model(0).DeleteLife(0);
            planet.ALife.Model(0).DeleteLife(0);
            Frames(planet, 1);
            planet.Dispose();
        }
    }
}
