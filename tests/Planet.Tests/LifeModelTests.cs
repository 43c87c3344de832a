/*
 * Loads life models from files and streams written by LifeWriter, and checks their order by ID,
 * their VRML export, a fish's shape at rest and in motion, and refusal of bad headers. Most facts
 * follow one path: write a species, open it into a clsPlanet, add a life, step frames, export the
 * first life to a temporary .wrl, and parse its Coordinate blocks back by DEF name. The fish
 * helper returns the exact points it wrote, so exported points can be compared with them one by
 * one.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.DirectX;
using Planet.ALife;
using Xunit;

namespace Planet.Tests
{
    public class LifeModelTests
    {
        /// <summary>
        /// Body sections and points per section, then fin rows and columns; all four are also
        /// written as Int16 fields, so they must stay small.
        /// </summary>
        private const int H = 5, V = 4, FH = 3, FV = 3;

        /// <summary>
        /// The smallest species mesh: three vertices and one face, which is why the first fact
        /// expects 3 vertices at level 4.
        /// </summary>
        private static LifeWriter.Prim Triangle() =>
            LifeWriter.Mesh(new[] { new Vector3(0f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0f) }, new short[] { 0, 1, 2 });

        // A fish: a body of H sections of V points from back to belly (one side, closed by Unit), and a dorsal fin.
        private static LifeWriter Fish(out Vector3[] body, out Vector3[] fin)
        {
            // Points are stored section by section, index ih * V + iv; for example body[5] is
            // section 1, point 1.
            body = new Vector3[H * V];
            for (int ih = 0; ih < H; ih++)
            {
                for (int iv = 0; iv < V; iv++)
                {
                    // x runs from 0.5 at the head to -0.5 at the tail, in steps of 0.25 for H = 5;
                    // r is 0.02 at both ends and 0.17 at x = 0, where sin(pi/2) = 1.
                    float x = 0.5f - ih / (float)(H - 1), r = 0.02f + 0.15f * (float)System.Math.Sin(System.Math.PI * (0.5f - x));
                    // t sweeps 0 to pi, so iv = 0 gives y = r (the back) and iv = V - 1 gives y =
                    // -r (the belly).
                    double t = System.Math.PI * iv / (V - 1);
                    // The end points are forced to z = 0, so the back and belly lines lie in the
                    // mirror plane; only the inner points carry a negative z on one side.
                    float z = iv == 0 || iv == V - 1 ? 0f : -r * (float)System.Math.Sin(t);
                    body[ih * V + iv] = new Vector3(x, r * (float)System.Math.Cos(t), z);
                }
            }
            // A flat 3 by 3 fin in the z = 0 plane, so every row's Bend is 0 at rest.
            fin = new Vector3[FH * FV];
            for (int ih = 0; ih < FH; ih++)
            {
                // For example, ih = 1 and iv = 2 gives (-0.1, 0.2, 0).
                for (int iv = 0; iv < FV; iv++) fin[ih * FV + iv] = new Vector3(0.1f - 0.1f * ih - 0.05f * iv, 0.1f * iv, 0f);
            }
            // The body keeps the default key 1, and the fin is key 2 under parent 1; the fin's
            // Center is added back when its exported points are compared.
            var w = new LifeWriter(clsALife.Kind.Swim,
                new LifeWriter.Prim
                {
                    Kind = lifPrimitive.Kind.FishBody, Unit = true, Frames = new[] { body },
                    Extra = b => { b.Write((short)H); b.Write((short)V); }
                },
                new LifeWriter.Prim
                {
                    Kind = lifPrimitive.Kind.FishFin, Key = 2, Parent = 1, FinSwim = true, Center = new Vector3(0f, 0.16f, 0f), Frames = new[] { fin },
                    Extra = b => { foreach (short n in new short[] { FH, FV, 0, 0, 0, 0 }) b.Write(n); for (int i = 0; i < 9; i++) b.Write(0f); }
                });
            w.Actions = new[] { "Swim" };
            w.Swim.FinSwim = true;      // the fin strokes sideways
            w.Swim.VFin = false;
            return w;
        }

        // The points of each Coordinate of a .wrl, by its DEF name.
        private static Dictionary<string, Vector3[]> Points(string[] lines)
        {
            // Each DEF name is read as the fourth space-separated token of its Coordinate line, so
            // the parse relies on the exporter's exact spacing; a repeated name overwrites the
            // earlier entry.
            var result = new Dictionary<string, Vector3[]>();
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].Contains(" Coordinate {")) continue;
                string name = lines[i].Split(' ')[3];
                // Points start two lines below the Coordinate line and end at a line that is
                // exactly " ]"; trailing commas are trimmed, and the invariant culture makes "."
                // parse in any locale.
                result[name] = lines.Skip(i + 2).TakeWhile(l => l != " ]").Select(l =>
                {
                    float[] f = l.Trim(' ', ',').Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    return new Vector3(f[0], f[1], f[2]);
                }).ToArray();
            }
            return result;
        }

        // The first life of the first model as VRML, the lines of the .wrl.
        private static string[] Wrl(clsPlanet planet)
        {
            // GetTempFileName creates an empty file; VRMLSave writes over it, and the file is
            // deleted once its lines are read.
            string wrl = Path.GetTempFileName();
            planet.ALife.VRMLSave(0, 0, "", wrl, clsALife.SaveMode.Scene, false, 1f, false, false,
                Lib.Perspective.XYZ, false, 0.5f, "", new List<string>(), "png");
            string[] lines = File.ReadAllLines(wrl);
            File.Delete(wrl);
            return lines;
        }

        private static Dictionary<string, Vector3[]> Shape(clsPlanet planet) => Points(Wrl(planet));

        /// <summary>
        /// The z gap between the last and first point of fin row ih; for ih = 1 that is fin[5].Z -
        /// fin[3].Z.
        /// </summary>
        private static float Bend(Vector3[] fin, int ih) => fin[ih * FV + FV - 1].Z - fin[ih * FV].Z;

        /// <summary>
        /// Steps the animation by 0.05 each frame and renders directly through ALife, not through
        /// planet.Render and Present.
        /// </summary>
        private static void Frames(clsPlanet planet, int count)
        {
            for (int i = 0; i < count; i++)
            {
                planet.ALife.AnimationAnimal(0.05f);
                planet.ALife.Render();      // the first model's lives, as the lives-only view draws them
            }
        }

        [Fact]
        public void SimpleModelLoadsFromFileAndItsLivesMove()
        {
            var planet = TestPlanet.Sphere();
            string path = new LifeWriter(clsALife.Kind.Simple, Triangle()) { Actions = new[] { "Walk" } }.Save(Path.GetTempFileName());

            // An ID of -1 is given here; the model lands in slot 0, and its primitive 1 must be a
            // texture mesh.
            Assert.True(planet.ALife.LifeFileOpen(0, path, -1));
            File.Delete(path);
            lifPrimitives model = planet.ALife.Model(0);
            Assert.IsType<lifTexture>(model.Primitive(1));
            Assert.Equal(3, model.Primitive(1).levVertexCnt[4]);

            planet.ModelIndex = 0;
            planet.ALife.AddLife(new Vector3(0f, 105f, 0f));
            Vector3 start = model.Life(0).plaPosition;
            // Both flags are set, since with boolLifeUpdate false the lives stand still.
            planet.LifeVisible = planet.boolLifeUpdate = true;
            for (int i = 0; i < 20; i++)
            {
                planet.Render(0.05f);
                planet.Present();
            }
            Assert.NotEqual(start, model.Life(0).plaPosition);
        }

        [Fact]
        public void ANewModelWithALowerIDIsLoadedIntoItself()
        {
            var planet = TestPlanet.Sphere();
            Vector3[] fan = { new Vector3(0f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            string triangle = new LifeWriter(clsALife.Kind.Simple, Triangle()).Save(Path.GetTempFileName());
            string quad = new LifeWriter(clsALife.Kind.Simple, LifeWriter.Mesh(fan.Take(4).ToArray(), new short[] { 0, 1, 2, 0, 2, 3 })).Save(Path.GetTempFileName());

            // IDs 10, then 5, then 2 are given, each lower than the one before.
            Assert.True(planet.ALife.LifeFileOpen(0, triangle, 10));
            Assert.True(planet.ALife.LifeFileOpen(1, quad, 5));
            // the next ID given (2) is lower again
            Assert.True(planet.ALife.LifeStreamOpen(2, new LifeWriter(clsALife.Kind.Simple, LifeWriter.Mesh(fan, new short[] { 0, 1, 2, 0, 2, 3, 0, 3, 4 })).Stream()));
            File.Delete(triangle);
            File.Delete(quad);
            // the models stand in the order of their IDs, each with its own file
            Assert.Equal(new[] { 2, 5, 10 }, Enumerable.Range(0, 3).Select(i => planet.ALife.Model(i).ID));
            // The vertex counts tie each slot to its file: 5 for the fan (ID 2), 4 for the quad
            // (ID 5), 3 for the triangle (ID 10).
            Assert.Equal(new[] { 5, 4, 3 }, Enumerable.Range(0, 3).Select(i => planet.ALife.Model(i).Primitive(1).levVertexCnt[4]));
        }

        [Fact]
        public void VRMLSaveWritesTheModelsPointsAndFaces()
        {
            var planet = TestPlanet.Sphere();
            // A tetrahedron of four points and four faces.
            Vector3[] v = { new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0.25f, 0f), new Vector3(-0.5f, -0.25f, 0.25f), new Vector3(-0.5f, -0.25f, -0.25f) };
            short[] faces = { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 };
            Assert.True(planet.ALife.LifeStreamOpen(0, new LifeWriter(clsALife.Kind.Simple, LifeWriter.Mesh(v, faces)).Stream()));
            planet.ModelIndex = 0;
            planet.ALife.AddLife(new Vector3(0f, 105f, 0f));
            Frames(planet, 1);

            string[] wrl = Wrl(planet);
            // The Coordinate of primitive key 1 is looked up under LVT1, and the fin's (key 2)
            // under LVT2.
            Vector3[] points = Points(wrl)["LVT1"];
            Assert.Equal(v.Length, points.Length);
            for (int i = 0; i < v.Length; i++) Assert.True((points[i] - v[i]).Length() < 1e-4f);
            // each triangle ended by -1, turned from Direct3D's clockwise to VRML's counter-clockwise order
            int[] index = wrl.SkipWhile(l => l != " coordIndex [").Skip(1).TakeWhile(l => l != " ]")
                .SelectMany(l => l.Trim().Split(' ')).Select(int.Parse).ToArray();
            // For example, face (0, 1, 2) is expected as 0, 2, 1, -1.
            Assert.Equal(Enumerable.Range(0, faces.Length / 3).SelectMany(f => new[] { faces[3 * f], faces[3 * f + 2], faces[3 * f + 1], -1 }), index);
        }

        [Fact]
        public void FishKeepsItsShapeAtRestAndBendsBodyAndFinWhenSwimming()
        {
            var planet = TestPlanet.Sphere();
            LifeWriter fish = Fish(out Vector3[] body, out Vector3[] fin);
            // All bone values are zero; they are raised later through SetSwimState.
            fish.Swim.BoneT = new float[fish.Swim.BoneSwim + 1];    // a stiff fish, its fin still
            fish.Swim.PwidthFin = 0f;
            Assert.True(planet.ALife.LifeStreamOpen(0, fish.Stream()));
            planet.ModelIndex = 0;
            planet.ALife.AddLife(new Vector3(0f, 105f, 0f));
            // Level 0 draws every point; level 1 is checked below.
            planet.ALife.Model(0).DrawLevel = 0f;
            Frames(planet, 5);

            Dictionary<string, Vector3[]> rest = Shape(planet);
            // the body and its mirrored side (the back and belly lines shared), the fin at its centre
            Assert.Equal(H * V + H * (V - 2), rest["LVT1"].Length);
            for (int i = 0; i < body.Length; i++) Assert.True((rest["LVT1"][i] - body[i]).Length() < 1e-4f);
            // The mirror of body[5] keeps x and y and flips z.
            Assert.Contains(rest["LVT1"], p => (p - new Vector3(body[5].X, body[5].Y, -body[5].Z)).Length() < 1e-4f);
            for (int i = 0; i < fin.Length; i++) Assert.True((rest["LVT2"][i] - fin[i] - new Vector3(0f, 0.16f, 0f)).Length() < 1e-4f);
            // the farthest level keeps the corners: head and tail at back and belly
            planet.ALife.Model(0).DrawLevel = 1f;
            Frames(planet, 1);
            // Rounding to 4 decimals lets the exported floats equal the written corners: head
            // back, head belly, tail back, tail belly.
            Assert.Equal(new[] { body[0], body[V - 1], body[H * V - V], body[H * V - 1] }, Shape(planet)["LVT1"].Select(p => new Vector3(
                (float)System.Math.Round(p.X, 4), (float)System.Math.Round(p.Y, 4), (float)System.Math.Round(p.Z, 4))));
            planet.ALife.Model(0).DrawLevel = 0f;

            // The model's state is copied, edited and handed back through SetSwimState, so the
            // stiff values hold until then.
            clsSwim.SwimState state = planet.ALife.Model(0).SwimState.Copy();
            for (int i = 0; i < state.BoneT.Length; i++) state.BoneT[i] = 1f;
            state.PwidthFin = 1f;
            planet.ALife.SetSwimState(0, state);
            float bodyBend = 0f, finBend = 0f;
            for (int k = 0; k < 2; k++)     // a quarter stroke apart
            {
                Frames(planet, 12);
                Dictionary<string, Vector3[]> swim = Shape(planet);
                // Only the first body.Length points, one side, are compared by their z change
                // against the rest shape.
                bodyBend = System.Math.Max(bodyBend, Enumerable.Range(0, body.Length).Max(i => System.Math.Abs(swim["LVT1"][i].Z - rest["LVT1"][i].Z)));
                // the fin's tip sways against its base
                finBend = System.Math.Max(finBend, Enumerable.Range(0, FH).Max(ih => System.Math.Abs(Bend(swim["LVT2"], ih) - Bend(rest["LVT2"], ih))));
            }
            Assert.True(bodyBend > 0.01f);
            // At rest every fin Bend is 0, so this needs a sway of more than 0.01 in some row.
            Assert.True(finBend > 0.01f);
        }

        [Fact]
        public void FileWithWrongHeaderOrNewerVersionIsRefused()
        {
            var planet = TestPlanet.Sphere();
            // any digits in the year; versions up to the module's 3.0.3270 (3 + 0 * 0.1 + 3270 * 0.01)
            Assert.True(planet.ALife.LifeStreamOpen(0, new LifeWriter(clsALife.Kind.Simple, Triangle()) { Magic = "Copyright 1999 Toucan Corp. All rights reserved.", Version = 35.69f }.Stream()));
            // A changed last character of the header text is refused.
            Assert.False(planet.ALife.LifeStreamOpen(0, new LifeWriter(clsALife.Kind.Simple, Triangle()) { Magic = "Copyright 2004 Toucan Corp. All rights reserved!" }.Stream()));
            Assert.False(planet.ALife.LifeStreamOpen(0, new LifeWriter(clsALife.Kind.Simple, Triangle()) { Version = 35.71f }.Stream()));
        }
    }
}
