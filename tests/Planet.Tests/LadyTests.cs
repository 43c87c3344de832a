/*
 * Builds compiled lady programs in memory, writes them into a life file, plants the lady on a
 * sphere planet and inspects its private draw-command tree through reflection. Tests follow a
 * plant through growth, a stopped and rerun program, eating and restoring a nectar, a save and
 * reopen of the planet, and a separator that comes apart. The command tree is indexed from the
 * root at 0, and CommandNum is its highest index rather than a count. Each test gets its own
 * temporary folder from TempFolders, and positions are compared with TestPlanet's Near.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.DirectX;
using Planet.ALife;
using Xunit;
using static Planet.Tests.TestPlanet;
using L = Planet.Lib.ladyCmd;
using DT = Planet.ALife.ladyGraphicsPanel.DrawType;

namespace Planet.Tests
{
    public class LadyTests : TempFolders
    {
        // General sub: stem 2, a nectar, a flexor (sub 1), tape 3, stem 1. Flexor sub: bend up 90 degrees.
        private static readonly byte[] Program = Lady(
            Sub(L.SUB_GENERAL, L.FORWARD, 2f, L.NECTAR, 1f, L.FLEXOR, (byte)1, 0f, 0f, L.TAPE, 3f, 0f, 1f, 0f, 0f, L.FORWARD, 1f),
            Sub(L.SUB_FLEXOR, L.BENDUP, 90f));

        // Stem 2, a separator (sub 1, centre (0,0.5,0), radius 0.5, food chain 2) carrying stem 1. Separator sub: come apart and move.
        private static readonly byte[] FruitProgram = Lady(
            Sub(L.SUB_GENERAL, L.FORWARD, 2f, L.SEPARATOR, (byte)1, 0f, 0.5f, 0f, 0.5f, 2f, 0f, 0f, L.FORWARD, 1f),
            Sub(L.SUB_SEPARATOR, L.MOVE));

        /// <summary>Compiled lady code as ladyInterpreter.Load reads it: subs, then ENDD.</summary>
        private static byte[] Lady(params byte[][] subs)
        {
            // Subs are laid end to end in the order given and a single ENDD closes the whole
            // program.
            return subs.SelectMany(s => s).Concat(new[] { (byte)L.ENDD }).ToArray();
        }

        /// <summary>One sub (ladySub.Load) without variables. A command is an L, a sub number a byte, an argument a float (NUM_VAL f ENDD).</summary>
        private static byte[] Sub(L kind, params object[] items)
        {
            var code = new MemoryStream();
            var c = new BinaryWriter(code);
            foreach (object o in items)
            {
                // An L is written as a command byte and a byte as a raw operand; anything else is
                // unboxed as float, so an argument given as an int literal throws
                // InvalidCastException and must be written as 2f.
                if (o is L cmd) c.Write((byte)cmd);
                else if (o is byte b) c.Write(b);
                else { c.Write((byte)L.NUM_VAL); c.Write((float)o); c.Write((byte)L.ENDD); }
            }
            // Closes the sub's body.
            c.Write((byte)L.ENDD);
            byte[] body = code.ToArray();

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((byte)kind);
            // A separator sub's header is 24 bytes longer: six floats come before the parameter
            // and local counts.
            if (kind == L.SUB_SEPARATOR)
            {
                foreach (float f in new[] { 1f, 0.5f, 0.1f, 0.5f, 0.5f, 0f }) w.Write(f);   // gravity, elasticity, resist, friction, stop friction, cling
            }
            w.Write((byte)0);                       // parameters
            w.Write((byte)0);                       // locals
            // The body length is written as a short, so a body over 32767 bytes would wrap to a
            // negative length.
            w.Write((short)body.Length);
            w.Write(body);
            // Only a general sub carries the second, preview copy of its code.
            if (kind == L.SUB_GENERAL)
            {
                w.Write((short)body.Length);        // preview: the same code
                w.Write(body);
            }
            return ms.ToArray();
        }

        private static string WriteLifeFile(string dir, byte[] program = null)
        {
            // With no program given, the general/flexor Program is used.
            var life = new LifeWriter(clsALife.Kind.Lady) { LadyProgram = program ?? Program };
            return life.Save(Path.Combine(dir, "lady.lif"));
        }

        private static clsLady Plant(clsPlanet planet, string lifeFile)
        {
            Assert.True(planet.ALife.LifeFileOpen(0, lifeFile, -1));
            var lady = (clsLady)planet.ALife.Model(0).Add(-1);
            lady.SaveDetail = true;
            lady.CreateLife(new Vector3(0f, 100f, 0f), true);
            return lady;
        }

        private static ladyGraphicsPanel.DrawCommand Tree(clsLady lady)
        {
            // Reads the private fields ladyGrap and DrawCmd; if either is renamed, GetField
            // returns null and these tests fail with a NullReferenceException.
            object grap = typeof(clsLady).GetField("ladyGrap", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lady);
            return (ladyGraphicsPanel.DrawCommand)typeof(ladyGraphicsPanel).GetField("DrawCmd", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(grap);
        }

        [Fact]
        public void PlantGrowsFromItsProgramAndTheFlexorBendsTheNextPart()
        {
            var planet = TestPlanet.Sphere();
            var lady = Plant(planet, WriteLifeFile(TempDir()));
            var tree = Tree(lady);

            // CommandNum 5 means six commands, indices 0 to 5, as the next two checks read.
            Assert.Equal(5, tree.CommandNum);
            Assert.Equal(new[] { DT.Root, DT.Line, DT.Nectar, DT.Flexor, DT.Tape, DT.Line }, tree.Command.Take(6).Select(d => d.Type).ToArray());
            // The first stem hangs on the root, the nectar and flexor on that stem (1), the tape
            // on the flexor (3) and the last stem on the tape (4).
            Assert.Equal(new[] { 0, 0, 1, 1, 3, 4 }, tree.Command.Take(6).Select(d => d.ParentIndex).ToArray());
            // Past the stem (0,2,0) the flexor lays the tape and the next stem over towards -Z
            Near(new Vector3(0f, 2f, 0f), tree.Command[1].Position1);
            // Traced: the stem ends at (0,2,0), the 90 degree bend turns the tape's length 3 to
            // end at (0,2,-3), and stem 1 then reaches (0,2,-4).
            Near(new Vector3(0f, 2f, -3f), tree.Command[4].Position1);
            Near(new Vector3(0f, 2f, -4f), tree.Command[5].Position1);
            // The tape's vertices run along its length 3 (unused ones are 0); the bounds reach the tape's end
            Assert.Equal(0f, tree.verts.Min(v => v.v.Y), 4);
            Assert.Equal(3f, tree.verts.Max(v => v.v.Y), 4);
            Near(new Vector3(0f, 0f, 0f), tree.SizeMin);
            // The Y of 5 equals the stem's 2 plus the tape's 3.
            Near(new Vector3(0f, 5f, 0f), tree.SizeMax);
            // The nectar sits at the stem's tip, in planet coordinates
            Assert.Equal(1, lady.PartsCount);
            // The nectar's recorded position is the stem tip (0,2,0) carried through the lady's
            // Frame.
            Near(Vector3.TransformCoordinate(new Vector3(0f, 2f, 0f), lady.Frame), lady.Nectar(0).Position);
        }

        [Fact]
        public void ShowKeepsTheProgramRunningAndAStoppedProgramRunsAgain()
        {
            var planet = TestPlanet.Sphere();
            // SHOW comes before FORWARD, and the tree already holds the stem after planting.
            var lady = Plant(planet, WriteLifeFile(TempDir(), Lady(Sub(L.SUB_GENERAL, L.SHOW, L.FORWARD, 2f))));
            Assert.Equal(new[] { DT.Root, DT.Line }, Tree(lady).Command.Take(2).Select(d => d.Type).ToArray());

            lady.StopProgram();
            // CommandNum goes from 1 (root and stem) to 2.
            lady.LadyRun(0);
            Assert.Equal(2, Tree(lady).CommandNum);     // the run again adds its stem
        }

        [Fact]
        public void EatingANectarLowersTheRemainderAndResetRestoresIt()
        {
            var planet = TestPlanet.Sphere();
            var lady = Plant(planet, WriteLifeFile(TempDir()));

            Assert.Equal(1, lady.PartsRemain);
            lady.DeleteParts(0);
            Assert.Equal(0, lady.PartsRemain);
            // A negative Index marks the nectar as eaten.
            Assert.True(lady.Nectar(0).Index < 0);

            lady.ResetAnimation();
            Assert.Equal(1, lady.PartsRemain);
            // The restored Index 2 is the nectar's place in the command tree.
            Assert.Equal(2, lady.Nectar(0).Index);
            // Reset also puts the tape's rotation (command 4) back to identity.
            Assert.Equal(Quaternion.Identity, Tree(lady).Command[4].RotateQuaternion);
        }

        [Fact]
        public void SavedPlanetGivesBackTheCommandTree()
        {
            string dir = TempDir();
            var planet = TestPlanet.Sphere();
            var lady = Plant(planet, WriteLifeFile(dir));
            // The nectar is eaten before saving, so the opened planet can only show it eaten if
            // the file carries that state.
            lady.DeleteParts(0);
            var saved = Tree(lady);
            string egg = Path.Combine(dir, "plant.egg");
            planet.FileSave(egg);

            var opened = TestPlanet.Create();
            opened.FileOpen(egg);
            var tree = Tree(opened.ALife.Model(0).LifeLady(0));

            Assert.Equal(saved.CommandNum, tree.CommandNum);
            // The bound is <= because CommandNum is the last index.
            for (int i = 0; i <= saved.CommandNum; i++)
            {
                Assert.Equal(saved.Command[i].Type, tree.Command[i].Type);
                Assert.Equal(saved.Command[i].ParentIndex, tree.Command[i].ParentIndex);
                Assert.Equal(saved.Command[i].boolPrune, tree.Command[i].boolPrune);
            }
            // The eaten nectar and the bend are not what the program rebuilds
            Assert.Equal(0, tree.NectarRemain);
            Assert.True(tree.Nectar[0].Index < 0);
            Quaternion bend = saved.Command[4].RotateQuaternion, opened4 = tree.Command[4].RotateQuaternion;
            // Rotations are compared within 1e-5 per component, and the next line checks that a
            // real bend, not identity, came back.
            Assert.True(Math.Abs(bend.X - opened4.X) + Math.Abs(bend.Y - opened4.Y) + Math.Abs(bend.Z - opened4.Z) + Math.Abs(bend.W - opened4.W) < 1e-5f);
            Assert.NotEqual(Quaternion.Identity, opened4);
            Near(saved.Command[5].Position1, tree.Command[5].Position1);
        }

        [Fact]
        public void ASeparatorComesApartAndStaysApartInTheSavedPlanet()
        {
            string dir = TempDir();
            var planet = TestPlanet.Sphere();
            var lady = Plant(planet, WriteLifeFile(dir, FruitProgram));
            // Command 2 is the separator; its Command field holds the separator's own state.
            var sepa = (ladyGraphicsPanel.SeparatorCommand)Tree(lady).Command[2].Command;
            Assert.True(sepa.Apart);
            // After planting, the separator is already apart, so none remain, and one part is
            // counted.
            Assert.Equal(0, lady.SeparatorRemain);
            Assert.Equal(1, lady.PartsCount);
            string egg = Path.Combine(dir, "fruit.egg");
            planet.FileSave(egg);

            var opened = TestPlanet.Create();
            opened.FileOpen(egg);
            var reopened = opened.ALife.Model(0).LifeLady(0);
            var sepa2 = (ladyGraphicsPanel.SeparatorCommand)Tree(reopened).Command[2].Command;
            Assert.True(sepa2.Apart);
            Assert.Equal(0, reopened.SeparatorRemain);
            // The opened planet restores the separator's planet position and gives it graphics
            // again.
            Near(sepa.Pos.plaPosition, sepa2.Pos.plaPosition);
            Assert.NotNull(sepa2.Pos.Grap);

            // Reset joins the separator back on, so one separator remains.
            reopened.ResetAnimation();
            Assert.False(sepa2.Apart);
            Assert.Equal(1, reopened.SeparatorRemain);
        }
    }
}
