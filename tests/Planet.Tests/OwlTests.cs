/*
 * Checks the owl scripting language that drives lives. Each test assembles a bytecode program with
 * OwlWriter and Code from owlCmd opcodes and nested helper pieces (X, Cond, Body, Loop). Planet()
 * then loads a one-tetrahedron life model, places one life, feeds the program stream to model 0
 * and turns on life updates. Render frames run the brain. Results are read back from the brain's
 * stack, its Exception code, the life's position, or the planet's owlDebug and owlError text. The
 * tests cover movement, messages, control flow, creating and deleting lives, state machines,
 * runtime errors and reloading a saved planet.
 */
using System.IO;
using Microsoft.DirectX;
using Planet.ALife;
using Xunit;
using static Planet.Lib;
using static Planet.Tests.OwlWriter;

namespace Planet.Tests
{
    public class OwlTests : TempFolders
    {
        // 四面体ひとつのモデルに命をひとつ置き、owlプログラムを読ませ、その命を選ぶ
        private clsPlanet Planet(OwlWriter program, out clsLife life, string dir = null)
        {
            // Four vertices and twelve indices form four triangles, a closed tetrahedron used as
            // the model's mesh. Passing dir puts the .lif in the caller's folder.
            Vector3[] v = { new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0.25f, 0f), new Vector3(-0.5f, -0.25f, 0.25f), new Vector3(-0.5f, -0.25f, -0.25f) };
            short[] faces = { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 };
            string lif = new LifeWriter(clsALife.Kind.Simple, LifeWriter.Mesh(v, faces)).Save(Path.Combine(dir ?? TempDir(), "owl.lif"));

            var planet = TestPlanet.Sphere();
            // The model goes into slot 0, and every later call in this class uses that index.
            Assert.True(planet.ALife.LifeFileOpen(0, lif, -1));
            lifPrimitives model = planet.ALife.Model(0);
            model.owlEnable = true;
            model.OriginSaveDetail = true;
            life = model.Add(-1);
            // The life is placed on face 3 at (0.2, 0.6); TurnAndDestinationMoveTheLifeThere aims
            // at (0.3, 0.6) on the same face.
            life.CreateLife(planet.mapLocationToPlanet(new Location(3, 0.2f, 0.6f, 0f)), true);
            Assert.True(planet.ALife.OwlStreamOpen(0, program.Stream()));
            // boolLifeUpdate lets Render run lives. ModelIndex and LifeIndex select the single
            // life that was just created.
            planet.boolLifeUpdate = true;
            planet.ModelIndex = 0;
            planet.LifeIndex = 0;
            return planet;
        }

        /// <summary>
        /// Reads stack slot n as an integer. Globals declared in SUB_GENERAL take slots in order,
        /// so a slot holding another value type makes the cast throw.
        /// </summary>
        private static int Global(clsLife life, int n) => ((owlSub.IntValue)life.Brain.Stack[n]).Value;

        [Fact]
        public void TurnAndDestinationMoveTheLifeThere()
        {
            // This first planet only converts the destination to planet coordinates and is
            // disposed before the real one is built.
            var planet = TestPlanet.Sphere();
            Vector3 dest = planet.mapLocationToPlanet(new Location(3, 0.3f, 0.6f, 0f));
            planet.Dispose();
            // sub main: right 45; setdestination Destination, dest, vector(0, 1, 0)
            var prog = new OwlWriter()
                .Add(owlCmd.SUB_GENERAL, null, new object[] { owlCmd.VAR_VECTOR_INIT, dest.X, dest.Y, dest.Z })
                .Add(owlCmd.SUB_ROUTINE, new Code(
                    owlCmd.RIGHT, X(45),
                    owlCmd.SETDESTINATION, X((int)clsLife.DKind.Destination), X(owlCmd.GEN_NO, (byte)0, owlLifeDot.XYZ), X(owlCmd.VECTOR, X(0), X(1), X(0))));
            planet = Planet(prog, out clsLife life);
            float start = (life.plaPosition - dest).Length();
            // 200 frames of 0.05 give the life time to cover at least half the distance to the
            // destination.
            for (int i = 0; i < 200; i++) planet.Render(0.05f);
            Assert.Equal(0, life.Brain.Exception);
            Assert.Equal(clsLife.DKind.Destination, life.DestinationKind);
            Assert.True((life.plaPosition - dest).Length() < start * 0.5f);
            planet.Dispose();
        }

        [Fact]
        public void SettingTheCenterMovesTheLife()
        {
            // me = receiver; me.center = me.center + me.forward * 5
            object[] me = { owlCmd.VAL_NO, (byte)0 };
            // me is a VAR_LIFE local set to the receiver. Adding forward × 5 to its center must
            // move the life more than 4 units in one frame.
            var prog = new OwlWriter()
                .Add(owlCmd.SUB_GENERAL, null)
                .Add(owlCmd.SUB_ROUTINE, new Code(owlCmd.SETT, owlCmd.VAR_LIFE, (byte)0, owlLifeDot.XYZ, X(owlCmd.SYSTEM_NO, owlCmd.RECEIVER),
                    owlCmd.SETT, owlCmd.VAR_LIFE, (byte)0, owlLifeDot.Center, X(me, owlLifeDot.Center, me, owlLifeDot.Forward, 5, owlCmd.MAL, owlCmd.PLUS)),
                    new object[] { owlCmd.VAR_LIFE });
            var planet = Planet(prog, out clsLife life);
            Vector3 start = life.plaPosition;
            planet.Render(0.05f);
            Assert.Equal(0, life.Brain.Exception);
            Assert.True((life.plaPosition - start).Length() > 4f);
            planet.Dispose();
        }

        // n += 1
        private static object[] Inc(byte n) => new object[] { owlCmd.SETT, owlCmd.GEN_INT, n, X(owlCmd.GEN_NO, n, 1, owlCmd.PLUS) };

        [Fact]
        public void ClickRunsItsHandlerAndSelfSendingStopsAtTheMessageLimit()
        {
            // click: clicks += 1; sendmessage receiver, "ping"    ping: pings += 1; sendmessage receiver, "ping"
            object[] ping = { owlCmd.SENDMESSAGE, X(owlCmd.SYSTEM_NO, owlCmd.RECEIVER), "ping" };
            // Two int globals: slot 0 counts clicks and slot 1 counts pings. Both handlers resend
            // "ping" to the receiver, so the chain only stops at the per-frame message limit.
            var prog = new OwlWriter()
                .Add(owlCmd.SUB_GENERAL, null, new object[] { owlCmd.VAR_INT, owlCmd.VAR_INT })
                .Add(owlCmd.SUB_ROUTINE, null)
                .Add(owlCmd.MSG_ROUTINE, new Code(Inc(0), ping), name: "Click")
                .Add(owlCmd.MSG_ROUTINE, new Code(Inc(1), ping), name: "ping");
            var planet = Planet(prog, out clsLife life);
            lifPrimitives model = planet.ALife.Model(0);
            // Handler lookup ignores case: "click" maps to CLICK and "PING" finds the ping
            // handler, while an unknown name gives COMMAND_NOT_FOUND.
            Assert.Equal(owlMsg.CLICK, model.NameToOwlMsg("click"));
            Assert.NotEqual(owlMsg.COMMAND_NOT_FOUND, model.NameToOwlMsg("PING"));
            Assert.Equal(owlMsg.COMMAND_NOT_FOUND, model.NameToOwlMsg("pong"));

            planet.Render(0.05f);
            // Sending CLICK, then rendering twice, lets the click run once and 99 pings follow
            // before the queue is empty.
            Assert.Equal(0, Global(life, 0));
            planet.ALife.SendMessageIndex(owlMsg.CLICK, 0, 0);
            planet.Render(0.05f);
            planet.Render(0.05f);
            Assert.Equal(1, Global(life, 0));
            Assert.Equal(99, Global(life, 1));      // 100 messages a frame, then the queue runs dry
            Assert.Equal(0, life.Brain.Exception);
            planet.Dispose();
        }

        [Fact]
        public void LoopsBranchesAndFunctionsCompute()
        {
            // gen(n) reads global n.
            object[] gen(byte n) => new object[] { owlCmd.GEN_NO, n };
            // function sum(n): for i = 1 to n: sum = sum + i
            var sum = new Code(owlCmd.FORRX, owlCmd.VAR_INT, (byte)2, X(1), owlCmd.FORR_CHECK, X(owlCmd.VAL_NO, (byte)0), X(1),
                Loop(owlCmd.SETT, owlCmd.VAR_INT, (byte)1, X(owlCmd.VAL_NO, (byte)1, owlCmd.VAL_NO, (byte)2, owlCmd.PLUS)));
            // sum(4) adds 1 + 2 + 3 + 4 = 10 into a. The repeat breaks once b reaches 3 (GREATTHAN
            // is ≥ here), so the increment runs three times. select a matches case 10, so c = 2. q
            // starts as [3, 5], and q[0] doubles 3 → 6 → … → 96 → 192, where the loop stops
            // because 192 is not below 100.
            var main = new Code(
                owlCmd.SETT, owlCmd.GEN_INT, (byte)0, X(owlCmd.FUNCTION_NO, (byte)2, X(4)),                                  // a = sum(4)
                owlCmd.REPEAT, X(10), owlCmd.REPEAT_CHECK, Loop(owlCmd.IF_THEN, Cond(gen(1), 3, owlCmd.GREATTHAN), Body(owlCmd.BREAK), owlCmd.IF_ENDIF, Inc(1)),
                owlCmd.SELECTT, X(gen(0)), owlCmd.CASEE, Cond(5), Body(owlCmd.SETT, owlCmd.GEN_INT, (byte)2, X(1)),          // select a
                    owlCmd.CASEE, Cond(10), Body(owlCmd.SETT, owlCmd.GEN_INT, (byte)2, X(2)),
                    owlCmd.CASE_ELSE, Body(owlCmd.SETT, owlCmd.GEN_INT, (byte)2, X(3)), owlCmd.SELECT_END,
                owlCmd.WHILEE, X(0, owlCmd.GENSQ_NO, (byte)3, 100, owlCmd.LOWER),                                           // while q[0] < 100: q[0] = q[0] * 2
                    Loop(owlCmd.SETT, owlCmd.GEN_FLOATSQ, (byte)3, X(0), X(0, owlCmd.GENSQ_NO, (byte)3, 2, owlCmd.MAL)));
            // FUN_INT is declared third, so FUNCTION_NO 2 calls sum. Its three int locals hold n,
            // the running sum, and i, in slots 0–2.
            var prog = new OwlWriter()
                .Add(owlCmd.SUB_GENERAL, null, new object[] { owlCmd.VAR_INT, owlCmd.VAR_INT, owlCmd.VAR_INT, owlCmd.VAR_FLOATSQ_INIT, (byte)2, 3f, 5f })
                .Add(owlCmd.SUB_ROUTINE, main)
                .Add(owlCmd.FUN_INT, sum, new object[] { owlCmd.VAR_INT, owlCmd.VAR_INT, owlCmd.VAR_INT }, 1);
            var planet = Planet(prog, out clsLife life);
            planet.Render(0.05f);
            Assert.Equal(0, life.Brain.Exception);
            Assert.Equal(new[] { 10, 3, 2 }, new[] { Global(life, 0), Global(life, 1), Global(life, 2) });
            Assert.Equal(new[] { 192f, 5f }, ((owlSub.SngValueSq)life.Brain.Stack[3]).Value);
            planet.Dispose();
        }

        [Fact]
        public void CreatedLifeRunsInTheSameFrameAndDeletesTheOther()
        {
            // me = receiver; if lifecount < 2: create me.x, me.position + me.forward * 5
            // else: foreach life x in me.x: if x <> me: delete x
            object[] me = { owlCmd.VAL_NO, (byte)0 }, x = { owlCmd.VAL_NO, (byte)1 };
            // The first life sees one life and creates a copy 5 units ahead. The copy runs in the
            // same frame, sees two lives, and deletes every life of the model that is not itself.
            // Only the copy remains, with a different ID and no exception.
            var main = new Code(owlCmd.SETT, owlCmd.VAR_LIFE, (byte)0, owlLifeDot.XYZ, X(owlCmd.SYSTEM_NO, owlCmd.RECEIVER),
                owlCmd.IF_THEN, Cond(owlCmd.SYSTEM_NO, owlCmd.LIFECOUNT, 2, owlCmd.LOWER),
                    Body(owlCmd.CREATE, X(me, owlLifeDot.DotX), X(me, owlLifeDot.Position, me, owlLifeDot.Forward, 5, owlCmd.MAL, owlCmd.PLUS)),
                owlCmd.ELSEE, Body(owlCmd.FOREACHLIFE, owlCmd.VAR_LIFE, (byte)1, X(me, owlLifeDot.DotX), owlCmd.FOREACHLIFE_CHECK,
                    Loop(owlCmd.IF_THEN, Cond(x, owlLifeDot.XYZ, me, owlLifeDot.XYZ, owlCmd.NOTEQUAL), Body(owlCmd.DELETE, X(x, owlLifeDot.XYZ)), owlCmd.IF_ENDIF)),
                owlCmd.IF_ENDIF);
            var prog = new OwlWriter()
                .Add(owlCmd.SUB_GENERAL, null)
                .Add(owlCmd.SUB_ROUTINE, main, new object[] { owlCmd.VAR_LIFE, owlCmd.VAR_LIFE });
            var planet = Planet(prog, out clsLife life);
            lifPrimitives model = planet.ALife.Model(0);
            planet.Render(0.05f);
            Assert.Equal(1, model.LifeCount);
            Assert.NotEqual(life.ID, model.Life(0).ID);
            Assert.Equal(0, model.Life(0).Brain.Exception);
            planet.Dispose();
        }

        [Fact]
        public void MachineEntersUpdatesAndLeavesStatesAndShowsTheirText()
        {
            // frames += 1; machine { state (frames < 3): enter/update/exit show; state (frames >= 3): enter show, update show sysstate; wait 0.08 }
            object[] frames = { owlCmd.GEN_NO, (byte)0 };
            // frames rises before the machine runs. Frames 1–2 stay in state A, so only the first
            // shows "enter A", and both reach "end". Frame 3 exits A, enters B, shows SYSSTATE
            // (1), then WAIT suspends before "end". The wait spans the next two frames, and frame
            // 6 shows "1" and waits again.
            var prog = new OwlWriter()
                .Add(owlCmd.SUB_GENERAL, null, new object[] { owlCmd.VAR_INT })
                .Add(owlCmd.SUB_ROUTINE, new Code(Inc(0), owlCmd.MACHINE, new Code(
                    owlCmd.STATE, new Code(owlCmd.FUZZY, Cond(frames, 3, owlCmd.LOWER),
                        owlCmd.ENTER, Body(owlCmd.SHOW, "enter A"), owlCmd.UPDATE, Body(owlCmd.SHOW, "A"), owlCmd.EXITT, Body(owlCmd.SHOW, "exit A"), owlCmd.ENDD),
                    owlCmd.STATE, new Code(owlCmd.FUZZY, Cond(frames, 3, owlCmd.GREATTHAN),
                        owlCmd.ENTER, Body(owlCmd.SHOW, "enter B"), owlCmd.UPDATE, Body(owlCmd.SHOW, X(owlCmd.SYSTEM_NO, owlCmd.SYSSTATE), owlCmd.WAIT, X(0.08f)), owlCmd.ENDD),
                    owlCmd.MACHINE_LOOP), owlCmd.SHOW, "end"));
            var planet = Planet(prog, out clsLife life);
            string[] seen = new string[6];
            for (int i = 0; i < seen.Length; i++)
            {
                planet.Render(0.05f);
                seen[i] = planet.owlDebug;
            }
            Assert.Equal(new[] { "enter A\r\nA\r\nend\r\n", "A\r\nend\r\n", "exit A\r\nenter B\r\n1\r\n", "", "", "1\r\n" }, seen);
            planet.Dispose();
        }

        [Fact]
        public void ReadingAMissingLifeStopsTheBrainWithItsErrorAndPosition()
        {
            // x = life(5, 99, -1); show "before"; show x.position; show "after"
            object[] head = { owlCmd.SETT, owlCmd.VAR_LIFE, (byte)0, owlLifeDot.XYZ, X(owlCmd.LIFE, X(5), X(99), X(-1)), owlCmd.SHOW, "before" };
            // life(5, 99, -1) names no existing life. The assignment passes and "before" is shown,
            // but reading the position of that life stops the brain with error 7.
            var prog = new OwlWriter()
                .Add(owlCmd.SUB_GENERAL, null)
                .Add(owlCmd.SUB_ROUTINE, new Code(head, owlCmd.SHOW, X(owlCmd.VAL_NO, (byte)0, owlLifeDot.Position), owlCmd.SHOW, "after"),
                    new object[] { owlCmd.VAR_LIFE });
            var planet = Planet(prog, out clsLife life);
            Assert.False(planet.owlException);
            planet.Render(0.05f);
            Assert.Equal("before\r\n", planet.owlDebug);
            Assert.True(planet.owlException);
            Assert.Equal(7, life.Brain.Exception);
            Assert.NotEqual("", planet.owlError);
            // Expected position: one byte for the general's SUB_END plus the length of head, which
            // points at the failing SHOW.
            Assert.Equal(1 + new Code(head).Bytes.Length, planet.owlErrorPosition);    // the sub starts after the general's SUB_END
            planet.Render(0.05f);
            Assert.Equal("", planet.owlDebug);      // the brain runs no more
            planet.Dispose();
        }

        [Fact]
        public void SavedPlanetKeepsTheProgramAndTheBrains()
        {
            // The .lif is written into the same folder as the .egg.
            string dir = TempDir(), egg = Path.Combine(dir, "owl.egg");
            var prog = new OwlWriter()
                .Add(owlCmd.SUB_GENERAL, null, new object[] { owlCmd.VAR_INT_INIT, 10 })
                .Add(owlCmd.SUB_ROUTINE, new Code(Inc(0)));
            var planet = Planet(prog, out clsLife life, dir);
            // The global starts at 10, and each frame adds 1, so three frames give 13.
            for (int i = 0; i < 3; i++) planet.Render(0.05f);
            Assert.Equal(13, Global(life, 0));
            planet.FileSave(egg);
            planet.Dispose();

            var reopened = TestPlanet.Create();
            reopened.FileOpen(egg);
            lifPrimitives model = reopened.ALife.Model(0);
            // The reopened model must have owl enabled, have its program read, and restore the
            // brain's stack. boolLifeUpdate must be set again before Render advances the global to
            // 14.
            Assert.True(model.owlEnable && model.ProgramReaded);
            clsLife again = model.Life(0);
            Assert.Equal(13, Global(again, 0));
            reopened.boolLifeUpdate = true;
            reopened.Render(0.05f);
            Assert.Equal(14, Global(again, 0));
            reopened.Dispose();
        }
    }
}
