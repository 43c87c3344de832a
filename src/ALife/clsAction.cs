/*
 * Keeps a creature's animation actions as parallel per-slot arrays holding a name, a period, loop
 * flags, body reference points, a mouth point, an active flag and a movement group.
 * ActionKindTable maps the fixed ActionKind values, plus any extra names, to slot indices, with -1
 * for a missing kind. LifeOpen and LifeSave move the data through a binary stream, while Resize,
 * Add, Copy, Swap and Remove edit it in memory. The nested clsActionQue holds the playback state
 * of one instance over a shared clsAction: AnimationPass advances the current action, promotes a
 * queued one and cross-fades the previous one out, while ActionChange and AlterUpdate blend an
 * action's points toward another action's points. TetraPosition, MouthPosition and StopTopBottom
 * turn that state into blended geometry. A queue sizes its arrays from ActionKindTable when it is
 * built, so the table must be filled first, and AddAction has to follow each Add or Copy.
 */
using System;
using System.IO;
using Microsoft.DirectX;

namespace Planet
{
    namespace ALife
    {
        /// <summary>
        /// Every per-slot array below is indexed by the same slot number and kept at the same
        /// length by every editing method except Set, so one slot is one column across all of them.
        /// </summary>
        public class clsAction
        {
            //-------------------------------------------------------
            //アクション
            public string[] strActionName = new string[0];  //名前
            /// <summary>
            /// Period of one full animation cycle. AnimationPass divides by it to turn elapsed time
            /// into a 0..1 phase, and it also sets how long cross-fades last.
            /// </summary>
            public float[] sngInterval = new float[0];      //周期
            public bool[] boolLoop = new bool[0];           //アクションループ
            /// <summary>
            /// When false, a looping action that is still fading in stops at phase 1 instead of
            /// wrapping. As the fading-out action, it wraps only if both this flag and boolLoop are
            /// true.
            /// </summary>
            public bool[] boolAnimationLoop = new bool[0];  //アニメーションループ(次のアクションがある場合はスキップしてOK
            /// <summary>
            /// Top, Bottom, Front, Rear and Side are the reference points that TetraPosition
            /// blends. Side is mirrored across Z to make a sixth point.
            /// </summary>
            public Vector3[] vctTop = new Vector3[0];
            public Vector3[] vctBottom = new Vector3[0];
            public Vector3[] vctFront = new Vector3[0];
            public Vector3[] vctRear = new Vector3[0];
            public Vector3[] vctSide = new Vector3[0];
            public Vector3[] vctMouth = new Vector3[0];     //アクション
            /// <summary>
            /// LifeSave writes only slots where this is true. LifeOpen and Resize set it to true
            /// for every slot they create.
            /// </summary>
            public bool[] boolActive = new bool[0];         //反応するか?
            /// <summary>
            /// AnimationPass compares the groups of the old and new action. A change within one
            /// group fades over the new action's full period, and a change across groups fades over
            /// half of it.
            /// </summary>
            public ActionGroup[] actGroup = new ActionGroup[0];
            /// <summary>
            /// Index is an ActionKind value (0 to 24), or a higher index for extra names and added
            /// slots. The value is a slot index, or -1 when that kind has no slot.
            /// </summary>
            public int[] ActionKindTable = new int[0];
            /// <summary>
            /// Kept in step by Resize, Add, Copy, Remove and LifeOpen. LifeSave overwrites it with
            /// the count of active slots.
            /// </summary>
            public int ActionNum;                           //アクション数


            /// <summary>
            /// True when the kind maps to a slot. The table must already hold an entry at the
            /// enum's position.
            /// </summary>
            public bool Active(ActionKind AKind)
            {
                return (ActionKindTable[(int)AKind] != -1);
            }
            /// <summary>
            /// Looks up the mapped slot's period. An unmapped kind gives index -1 and throws
            /// IndexOutOfRangeException, so call Active first when the kind may be missing.
            /// </summary>
            public float Interval(ActionKind AKind)
            {
                return (sngInterval[ActionKindTable[(int)AKind]]);
            }

            /// <summary>
            /// Overwrites every field of an existing slot. ActionKindTable and ActionNum are left
            /// unchanged, so Index must already lie within the arrays.
            /// </summary>
            public void Set(int Index, string ActionName, float Interval, bool Loop, bool AnimationLoop,
                Vector3 Top, Vector3 Bottom, Vector3 Front, Vector3 Rear, Vector3 Side, Vector3 Mouth,
                bool Active, ActionGroup Group)
            {
                strActionName[Index] = ActionName;
                sngInterval[Index] = Interval;
                boolLoop[Index] = Loop;
                boolAnimationLoop[Index] = AnimationLoop;

                vctTop[Index] = Top;
                vctBottom[Index] = Bottom;
                vctFront[Index] = Front;
                vctRear[Index] = Rear;
                vctSide[Index] = Side;
                vctMouth[Index] = Mouth;

                boolActive[Index] = Active;

                actGroup[Index] = Group;
            }

            /// <summary>
            /// Sets every array to Size entries and fills only the newly added slots with defaults.
            /// Existing slots keep their data, and shrinking simply drops the tail.
            /// </summary>
            public void Resize(int Size)
            {
                // The old slot count, which marks where the default-filling loop starts.
                int pSize = strActionName.Length;

                Array.Resize(ref strActionName, Size);
                Array.Resize(ref sngInterval, Size);
                Array.Resize(ref boolLoop, Size);
                Array.Resize(ref boolAnimationLoop, Size);

                Array.Resize(ref vctTop, Size);
                Array.Resize(ref vctBottom, Size);
                Array.Resize(ref vctFront, Size);
                Array.Resize(ref vctRear, Size);
                Array.Resize(ref vctSide, Size);
                Array.Resize(ref vctMouth, Size);

                Array.Resize(ref boolActive, Size);

                Array.Resize(ref actGroup, Size);

                // ActionKindTable takes the same length as the slot arrays here, whereas LifeOpen
                // sizes it by ActionKindNum.
                Array.Resize(ref ActionKindTable, Size);

                // New slots get the name "ActionN", a period of 4, both loop flags on, the Stop
                // group and active.
                for (int i = pSize; i < Size; i++)
                {
                    strActionName[i] = string.Format("Action{0}", i);
                    sngInterval[i] = 4.0f;
                    boolLoop[i] = true;
                    boolAnimationLoop[i] = true;

                    // Slot 0 is the only one given literal geometry: a box 1 long on X, 0.5 tall
                    // on Y and 0.5 wide on Z, with the mouth at the origin.
                    if (i == 0)
                    {
                        vctTop[i] = new Vector3(0.0f, 0.25f, 0.0f);
                        vctBottom[i] = new Vector3(0.0f, -0.25f, 0.0f);
                        vctFront[i] = new Vector3(0.5f, 0.0f, 0.0f);
                        vctRear[i] = new Vector3(-0.5f, 0.0f, 0.0f);
                        vctSide[i] = new Vector3(0.0f, 0.0f, -0.25f);
                        vctMouth[i] = new Vector3(0.0f, 0.0f, 0.0f);
                    }
                    else
                    {
                        // Other new slots copy slot 0, which is either already set or was set
                        // earlier in this same loop when pSize was 0.
                        vctTop[i] = vctTop[0];
                        vctBottom[i] = vctBottom[0];
                        vctFront[i] = vctFront[0];
                        vctRear[i] = vctRear[0];
                        vctSide[i] = vctSide[0];
                        vctMouth[i] = vctMouth[0];
                    }
                    boolActive[i] = true;
                    actGroup[i] = ActionGroup.Stop;
                    // Each new slot maps to itself in the table, so for example a Resize from 0 to
                    // 3 gives table entries 0, 1 and 2.
                    ActionKindTable[i] = i;
                }
                ActionNum = Size;
            }

            /// <summary>
            /// Appends one slot with the given settings and adds one table entry that points at it.
            /// Callers holding a clsActionQue then need AddAction so the queue's arrays match.
            /// </summary>
            public void Add(string ActionName, float Interval, bool Loop, bool AnimationLoop,
                bool Active, ActionGroup Group)
            {
                int Size = strActionName.Length + 1;

                Array.Resize(ref strActionName, Size);
                Array.Resize(ref sngInterval, Size);
                Array.Resize(ref boolLoop, Size);
                Array.Resize(ref boolAnimationLoop, Size);

                Array.Resize(ref vctTop, Size);
                Array.Resize(ref vctBottom, Size);
                Array.Resize(ref vctFront, Size);
                Array.Resize(ref vctRear, Size);
                Array.Resize(ref vctSide, Size);
                Array.Resize(ref vctMouth, Size);

                Array.Resize(ref boolActive, Size);

                Array.Resize(ref actGroup, Size);

                strActionName[Size - 1] = ActionName;
                sngInterval[Size - 1] = Interval;
                boolLoop[Size - 1] = Loop;
                boolAnimationLoop[Size - 1] = AnimationLoop;
                // The geometry is taken from slot 0. If the arrays were empty, slot 0 is the new
                // slot itself, and its points stay at the zero vector.
                vctTop[Size - 1] = vctTop[0];
                vctBottom[Size - 1] = vctBottom[0];
                vctFront[Size - 1] = vctFront[0];
                vctRear[Size - 1] = vctRear[0];
                vctSide[Size - 1] = vctSide[0];
                vctMouth[Size - 1] = vctMouth[0];
                boolActive[Size - 1] = Active;
                actGroup[Size - 1] = Group;

                // The table grows independently of the slot arrays. Its new last entry points at
                // the new slot, whatever index that entry lands on.
                Array.Resize(ref ActionKindTable, ActionKindTable.Length + 1);
                ActionKindTable[ActionKindTable.Length - 1] = Size - 1;
                ActionNum++;
            }

            /// <summary>
            /// Appends a new slot named ActionName that duplicates every field of slot CopyIndex.
            /// Like Add, it also adds a table entry pointing at the new slot.
            /// </summary>
            public void Copy(string ActionName, int CopyIndex)
            {
                int Size = strActionName.Length + 1;

                Array.Resize(ref strActionName, Size);
                Array.Resize(ref sngInterval, Size);
                Array.Resize(ref boolLoop, Size);
                Array.Resize(ref boolAnimationLoop, Size);

                Array.Resize(ref vctTop, Size);
                Array.Resize(ref vctBottom, Size);
                Array.Resize(ref vctFront, Size);
                Array.Resize(ref vctRear, Size);
                Array.Resize(ref vctSide, Size);
                Array.Resize(ref vctMouth, Size);

                Array.Resize(ref boolActive, Size);

                Array.Resize(ref actGroup, Size);

                strActionName[Size - 1] = ActionName;
                sngInterval[Size - 1] = sngInterval[CopyIndex];
                boolLoop[Size - 1] = boolLoop[CopyIndex];
                boolAnimationLoop[Size - 1] = boolAnimationLoop[CopyIndex];
                vctTop[Size - 1] = vctTop[CopyIndex];
                vctBottom[Size - 1] = vctBottom[CopyIndex];
                vctFront[Size - 1] = vctFront[CopyIndex];
                vctRear[Size - 1] = vctRear[CopyIndex];
                vctSide[Size - 1] = vctSide[CopyIndex];
                vctMouth[Size - 1] = vctMouth[CopyIndex];
                boolActive[Size - 1] = boolActive[CopyIndex];
                actGroup[Size - 1] = actGroup[CopyIndex];

                // Same table bookkeeping as Add: one new entry holding the new slot index.
                Array.Resize(ref ActionKindTable, ActionKindTable.Length + 1);
                ActionKindTable[ActionKindTable.Length - 1] = Size - 1;
                ActionNum++;
            }

            /// <summary>
            /// Exchanges every per-slot field between two slots. ActionKindTable is not touched, so
            /// its entries keep pointing at slot positions and now reach the exchanged data.
            /// </summary>
            public void Swap(int Index0, int Index1)
            {
                string strStrTmp = strActionName[Index1];
                strActionName[Index1] = strActionName[Index0];
                strActionName[Index0] = strStrTmp;

                float sngTmp = sngInterval[Index1];
                sngInterval[Index1] = sngInterval[Index0];
                sngInterval[Index0] = sngTmp;

                bool boolTmp = boolLoop[Index1];
                boolLoop[Index1] = boolLoop[Index0];
                boolLoop[Index0] = boolTmp;

                boolTmp = boolAnimationLoop[Index1];
                boolAnimationLoop[Index1] = boolAnimationLoop[Index0];
                boolAnimationLoop[Index0] = boolTmp;

                Vector3 vctTmp = vctTop[Index1];
                vctTop[Index1] = vctTop[Index0];
                vctTop[Index0] = vctTmp;

                vctTmp = vctBottom[Index1];
                vctBottom[Index1] = vctBottom[Index0];
                vctBottom[Index0] = vctTmp;

                vctTmp = vctFront[Index1];
                vctFront[Index1] = vctFront[Index0];
                vctFront[Index0] = vctTmp;

                vctTmp = vctRear[Index1];
                vctRear[Index1] = vctRear[Index0];
                vctRear[Index0] = vctTmp;

                vctTmp = vctSide[Index1];
                vctSide[Index1] = vctSide[Index0];
                vctSide[Index0] = vctTmp;

                vctTmp = vctMouth[Index1];
                vctMouth[Index1] = vctMouth[Index0];
                vctMouth[Index0] = vctTmp;

                boolTmp = boolActive[Index1];
                boolActive[Index1] = boolActive[Index0];
                boolActive[Index0] = boolTmp;

                ActionGroup actTmp = actGroup[Index1];
                actGroup[Index1] = actGroup[Index0];
                actGroup[Index0] = actTmp;
            }

            /// <summary>
            /// Deletes one slot by shifting later slots down one place and shrinking every array by
            /// one.
            /// </summary>
            public void Remove(int RemoveIndex)
            {
                int Size = strActionName.Length - 1;
                // Each slot after RemoveIndex moves to the index below it, which overwrites the
                // removed slot.
                for (int i = RemoveIndex; i < Size; i++)
                {
                    strActionName[i] = strActionName[i + 1];
                    sngInterval[i] = sngInterval[i + 1];
                    boolLoop[i] = boolLoop[i + 1];
                    boolAnimationLoop[i] = boolAnimationLoop[i + 1];

                    vctTop[i] = vctTop[i + 1];
                    vctBottom[i] = vctBottom[i + 1];
                    vctFront[i] = vctFront[i + 1];
                    vctRear[i] = vctRear[i + 1];
                    vctSide[i] = vctSide[i + 1];
                    vctMouth[i] = vctMouth[i + 1];

                    boolActive[i] = boolActive[i + 1];

                    actGroup[i] = actGroup[i + 1];
                }
                Array.Resize(ref strActionName, Size);
                Array.Resize(ref sngInterval, Size);
                Array.Resize(ref boolLoop, Size);
                Array.Resize(ref boolAnimationLoop, Size);

                Array.Resize(ref vctTop, Size);
                Array.Resize(ref vctBottom, Size);
                Array.Resize(ref vctFront, Size);
                Array.Resize(ref vctRear, Size);
                Array.Resize(ref vctSide, Size);
                Array.Resize(ref vctMouth, Size);

                Array.Resize(ref boolActive, Size);

                Array.Resize(ref actGroup, Size);

                // Repairs the mapping. An entry that pointed at the removed slot becomes -1, and
                // higher entries drop by one. For example, removing slot 2 turns entry 2 into -1
                // and entry 5 into 4.
                for (int i = 0; i < ActionKindTable.Length; i++)
                {
                    if (ActionKindTable[i] == RemoveIndex)
                        ActionKindTable[i] = -1;
                    else if (ActionKindTable[i] > RemoveIndex)
                        ActionKindTable[i]--;
                }
                ActionNum--;
            }

            //アクションを読みこみ
            public void LifeOpen(BinaryReader fr)
            {
                // Each record holds a string name, a float period, two bools, six points of three
                // floats each, and a short group, all preceded by a short count.
                ActionNum = fr.ReadInt16();
                strActionName = new string[ActionNum];
                sngInterval = new float[ActionNum];
                boolLoop = new bool[ActionNum];
                boolAnimationLoop = new bool[ActionNum];
                vctTop = new Vector3[ActionNum];
                vctBottom = new Vector3[ActionNum];
                vctFront = new Vector3[ActionNum];
                vctRear = new Vector3[ActionNum];
                vctSide = new Vector3[ActionNum];
                vctMouth = new Vector3[ActionNum];
                actGroup = new ActionGroup[ActionNum];
                boolActive = new bool[ActionNum];

                // The table starts with one entry per built-in kind, all unmapped. Known names
                // then fill their fixed entry, and unknown names append after ActionKindNum.
                ActionKindTable = new int[(int)ActionKind.ActionKindNum];
                for (int i = 0; i < (int)ActionKind.ActionKindNum; i++)
                {
                    ActionKindTable[i] = -1;
                }

                for (int i = 0; i < ActionNum; i++)
                {
                    strActionName[i] = fr.ReadString();
                    // Only the name is needed to register the slot. If two records carry the same
                    // known name, the later record wins that table entry.
                    setActionKind(i, strActionName[i]);

                    sngInterval[i] = fr.ReadSingle();
                    boolLoop[i] = fr.ReadBoolean();
                    boolAnimationLoop[i] = fr.ReadBoolean();

                    vctTop[i] = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                    vctBottom[i] = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                    vctFront[i] = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                    vctRear[i] = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                    vctSide[i] = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                    vctMouth[i] = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());

                    // The group is stored as a short and cast straight back to ActionGroup.
                    actGroup[i] = (ActionGroup)fr.ReadInt16();
                    // Every loaded slot starts active, so a save followed by a load keeps all
                    // slots that were written.
                    boolActive[i] = true;
                }
            }

            /// <summary>
            /// Matches the name against ActionInit, whose positions equal ActionKind values. A
            /// match stores the slot at that kind's entry. Otherwise the slot gets a new entry past
            /// the end of the table.
            /// </summary>
            private void setActionKind(int Index, string ActionName)
            {
                int Kind;

                for (Kind = 0; Kind < ActionInit.Length; Kind++)
                {
                    if (ActionInit[Kind].Name == ActionName)
                    {
                        ActionKindTable[Kind] = Index;
                        return;
                    }
                }

                // A name outside ActionInit still gets its own table entry, so that slot keeps a
                // mapping.
                Kind = ActionKindTable.Length;
                Array.Resize(ref ActionKindTable, Kind + 1);
                ActionKindTable[Kind] = Index;
            }

            /// <summary>
            /// Default group for a name: the ActionInit group when the name is listed, Stop
            /// otherwise.
            /// </summary>
            public static ActionGroup GetGroup(string ActionName)
            {
                for (int i = 0; i < ActionInit.Length; i++)
                    if (ActionInit[i].Name == ActionName)
                        return ActionInit[i].Group;
                return ActionGroup.Stop;
            }

            /// <summary>
            /// Default loop flag for a name: the ActionInit value when the name is listed, true
            /// otherwise.
            /// </summary>
            public static bool GetLoop(string ActionName)
            {
                for(int i = 0; i < ActionInit.Length; i++)
                    if (ActionInit[i].Name == ActionName)
                        return ActionInit[i].Loop;
                return true;
            }

            //アクションを保存
            public void LifeSave(BinaryWriter sw)
            {
                // ActionNum is reset to the number of active slots, because that is the count
                // written to the stream.
                ActionNum = 0;
                for(int i = 0; i < boolActive.Length; i++)
                    if (boolActive[i])
                        ActionNum++;

                // The count is written as a short. Convert.ToInt16 throws OverflowException above
                // 32767.
                sw.Write(Convert.ToInt16(ActionNum));
                for(int i = 0; i < boolActive.Length; i++)
                {
                    if (boolActive[i])
                    {
                        // The field order matches what LifeOpen reads back. Inactive slots are
                        // skipped, and LifeOpen rebuilds the mapping from the names, so the
                        // renumbered slots stay reachable.
                        sw.Write(strActionName[i]);
                        sw.Write(sngInterval[i]);
                        sw.Write(boolLoop[i]);
                        sw.Write(boolAnimationLoop[i]);
                        Lib.WriteVector3(sw, vctTop[i]);
                        Lib.WriteVector3(sw, vctBottom[i]);
                        Lib.WriteVector3(sw, vctFront[i]);
                        Lib.WriteVector3(sw, vctRear[i]);
                        Lib.WriteVector3(sw, vctSide[i]);
                        Lib.WriteVector3(sw, vctMouth[i]);
                        sw.Write((short)actGroup[i]);
                    }
                }
            }

            /// <summary>
            /// One row of built-in defaults: a name with its movement group and loop flag.
            /// </summary>
            public struct ActionSet
            {
                public string Name;
                public ActionGroup Group;
                public bool Loop;
                public ActionSet(string name, ActionGroup group, bool loop)
                {
                    Name = name;
                    Group = group;
                    Loop = loop;
                }
            }

            /// <summary>
            /// The position of each entry must equal its ActionKind value. setActionKind uses the
            /// array index directly as the table index. For example, "Stop" is sixth from zero and
            /// ActionKind.Stop is 6.
            /// </summary>
            public static ActionSet[] ActionInit = {
                                       new ActionSet("Walk", ActionGroup.Move, true)
                                       ,new ActionSet("Run", ActionGroup.Move, true)
                                       ,new ActionSet("Jump", ActionGroup.Fly, false)
                                       ,new ActionSet("JumpReady", ActionGroup.Move, false)
                                       ,new ActionSet("JumpFinish", ActionGroup.Move, false)
                                       ,new ActionSet("Attack", ActionGroup.Move, true)
                                       ,new ActionSet("Stop", ActionGroup.Stop, true)
                                       ,new ActionSet("StopRest", ActionGroup.Stop, true)
                                       ,new ActionSet("StopEat", ActionGroup.Stop, true)
                                       ,new ActionSet("Sleep", ActionGroup.Stop, true)
                                       ,new ActionSet("Fly", ActionGroup.Fly, true)
                                       ,new ActionSet("FlyTakeoff", ActionGroup.Fly, true)
                                       ,new ActionSet("FlyLanding",  ActionGroup.Fly, true)
                                       ,new ActionSet("FlyAttack", ActionGroup.Fly, true)
                                       ,new ActionSet("FlyEat", ActionGroup.Fly, true)
                                       ,new ActionSet("FlyGlide", ActionGroup.Fly, true)
                                       ,new ActionSet("FlyReady", ActionGroup.Stop, false)
                                       ,new ActionSet("FlyFinish", ActionGroup.Stop, false)
                                       ,new ActionSet("Swim", ActionGroup.Move, true)
                                       ,new ActionSet("SwimAttack", ActionGroup.Move, true)
                                       ,new ActionSet("SwimEat",ActionGroup.Move, true)
                                       ,new ActionSet("Dive", ActionGroup.Move, true)
                                       ,new ActionSet("DiveAttack", ActionGroup.Move, true)
                                       ,new ActionSet("DiveEat", ActionGroup.Move, true)
                                       ,new ActionSet("Dig", ActionGroup.Move, true)
                                       };


            /// <summary>
            /// The values 0 to 24 index ActionKindTable and line up with ActionInit.
            /// </summary>
            public enum ActionKind
            {
                Walk,
                Run,
                Jump,
                JumpReady,
                JumpFinish,
                Attack,
                Stop,
                StopRest,
                StopEat,
                Sleep,
                Fly,
                FlyTakeoff,
                FlyLanding,
                FlyAttack,
                FlyEat,
                FlyGlide,
                FlyReady,
                FlyFinish,
                Swim,
                SwimAttack,
                SwimEat,
                Dive,
                DiveAttack,
                DiveEat,
                Dig,
                /// <summary>
                /// Equals the number of built-in kinds (25). LifeOpen sizes the table with it.
                /// </summary>
                ActionKindNum,
                /// <summary>
                /// Marks no kind. It is never used as a table index in this file.
                /// </summary>
                None = -1
            }

            /// <summary>
            /// The group decides the cross-fade length in AnimationPass: a change within the same
            /// group takes one full period, and a change between groups takes half a period.
            /// </summary>
            public enum ActionGroup
            {
                Stop,
                Move,
                Fly
            }

            //-------------------------------------------------------
            //アクションキュー
            public class clsActionQue
            {
                /// <summary>
                /// Slot index waiting to become current, or -1 when nothing is queued.
                /// AnimationPass consumes it only when no cross-fade is running.
                /// </summary>
                private int mActionQue = -1;

                /// <summary>
                /// Slot index, not an ActionKind value. CurrentTime is the phase in 0..1, and
                /// CurrentSpeed scales how fast that phase advances.
                /// </summary>
                public int CurrentAction;
                public float CurrentTime;
                public float CurrentSpeed;

                /// <summary>
                /// Slot that is fading out, or -1 when no cross-fade is running. Its own phase and
                /// speed keep advancing while it fades.
                /// </summary>
                public int PastAction = -1;
                public float PastTime;
                public float PastSpeed;
                /// <summary>
                /// Weight of the current action in the blend: 0 means entirely PastAction and 1
                /// means entirely CurrentAction.
                /// </summary>
                public float PastRatio = 0.0f;
                /// <summary>
                /// Time left to finish the fade. It shrinks each step, which speeds up the rise of
                /// PastRatio.
                /// </summary>
                private float mPastChangeTime;

                /// <summary>
                /// Optional secondary slot that is lerped into the current geometry by
                /// CompositionRatio in the range 0..1. A value of -1 means none.
                /// </summary>
                public int CompositionAction = -1;
                public float CompositionRatio = 0.0f;

                /// <summary>
                /// Becomes true in the step where CurrentTime first passes 1, and is reset only
                /// when a queued change starts.
                /// </summary>
                public bool AnimationTimeOnce;

                /// <summary>
                /// Morph target per slot, indexed by slot, or -1 when that slot is not morphing.
                /// AlterRatio gives the 0..1 progress toward the target.
                /// </summary>
                public int[] AlterAction;
                public float[] AlterRatio;
                /// <summary>
                /// The sign sets the direction. A positive value is the time to grow toward the
                /// target, and a negative value is the time to shrink back and then clear the
                /// morph.
                /// </summary>
                private float[] AlterInterval;
                /// <summary>
                /// A morph request deferred until the current morph has shrunk back. AlterAtReq is
                /// -1 when nothing is pending.
                /// </summary>
                private int AlterAtReq;
                private int AlterToReq;
                private float AlterIntervalReq;

                /// <summary>
                /// The shared action table. Every slot index stored in this queue refers to its
                /// arrays.
                /// </summary>
                private clsAction mAction;

                /// <summary>
                /// Sizes the three morph arrays from ActionKindTable.Length and marks every slot as
                /// not morphing. Ratios and intervals start at zero.
                /// </summary>
                public clsActionQue(clsAction Action)
                {
                    mAction = Action;

                    int Num = Action.ActionKindTable.Length;
                    AlterAction = new int[Num];
                    AlterInterval = new float[Num];
                    AlterRatio = new float[Num];
                    for (int i = 0; i < Num; i++)
                    {
                        AlterAction[i] = -1;
                    }
                }

                /// <summary>
                /// Grows the morph arrays to the table's new length after clsAction.Add or Copy.
                /// Only the last entry is reset, so this must run once per added slot.
                /// </summary>
                public void AddAction()
                {
                    int Size = mAction.ActionKindTable.Length;

                    Array.Resize(ref AlterAction, Size);
                    Array.Resize(ref AlterInterval, Size);
                    Array.Resize(ref AlterRatio, Size);

                    AlterAction[Size - 1] = -1;
                }

                //--------
                //アクション判別
                public bool CurrentActionCheck(ActionKind AKind)
                {
                    // Compares the current slot with the kind's slot. For an unmapped kind the
                    // table gives -1, so the result is true only when CurrentAction is also -1.
                    return (this.CurrentAction == mAction.ActionKindTable[(int)AKind]);
                }
                public bool CurrentActionInto(ActionKind AKindFrom, ActionKind AKindTo)
                {
                    // Checks each kind from AKindFrom to AKindTo inclusive. For example, Fly to
                    // FlyFinish covers the 8 values from 10 to 17. A reversed range returns false.
                    for (int i = (int)AKindFrom; i <= (int)AKindTo; i++)
                    {
                        if (CurrentAction == mAction.ActionKindTable[i])
                        {
                            return true;
                        }
                    }
                    return false;
                }
                /// <summary>
                /// Same test as CurrentActionCheck, applied to the action that is fading out.
                /// </summary>
                public bool PastActionCheck(ActionKind AKind)
                {
                    return (PastAction == mAction.ActionKindTable[(int)AKind]);
                }




                /// <summary>
                /// Reads the fields in exactly the order EggFileSave writes them. SaveDetail must
                /// match the value used when writing, or the stream goes out of step.
                /// </summary>
                internal void EggFileOpen(BinaryReader r, bool SaveDetail)
                {
                    CurrentAction = r.ReadInt32();
                    CurrentTime = r.ReadSingle();
                    CurrentSpeed = r.ReadSingle();
                    PastAction = r.ReadInt32();
                    PastTime = r.ReadSingle();
                    PastSpeed = r.ReadSingle();
                    PastRatio = r.ReadSingle();
                    CompositionAction = r.ReadInt32();
                    CompositionRatio = r.ReadSingle();
                    AnimationTimeOnce = r.ReadBoolean();
                    mPastChangeTime = r.ReadSingle();
                    mActionQue = r.ReadInt32();
                    if (SaveDetail)
                    {
                        // Sparse morph list: slot index, target, ratio and interval, repeated
                        // until a -1 index. Each index must fit the arrays built from the current
                        // table.
                        int Kind = r.ReadInt32();

                        while (Kind != -1)
                        {
                            AlterAction[Kind] = r.ReadInt32();
                            AlterRatio[Kind] = r.ReadSingle();
                            AlterInterval[Kind] = r.ReadSingle();

                            Kind = r.ReadInt32();
                        }

                        AlterAtReq = r.ReadInt32();
                        AlterToReq = r.ReadInt32();
                        AlterIntervalReq = r.ReadSingle();
                    }
                }

                /// <summary>
                /// Writes the playback fields. When SaveDetail is true it adds the active morphs
                /// and the pending request.
                /// </summary>
                internal void EggFileSave(BinaryWriter w, bool SaveDetail)
                {
                    w.Write(CurrentAction);
                    w.Write(CurrentTime);
                    w.Write(CurrentSpeed);
                    w.Write(PastAction);
                    w.Write(PastTime);
                    w.Write(PastSpeed);
                    w.Write(PastRatio);
                    w.Write(CompositionAction);
                    w.Write(CompositionRatio);
                    w.Write(AnimationTimeOnce);
                    w.Write(mPastChangeTime);
                    w.Write(mActionQue);
                    if (SaveDetail)
                    {
                        // Only slots with a morph are written, and a final -1 tells EggFileOpen
                        // where the list stops.
                        for (int i = 0; i < AlterAction.Length; i++)
                        {
                            if (AlterAction[i] != -1)
                            {
                                w.Write(i);
                                w.Write(AlterAction[i]);
                                w.Write(AlterRatio[i]);
                                w.Write(AlterInterval[i]);
                            }
                        }
                        w.Write((int)-1);
                        w.Write(AlterAtReq);
                        w.Write(AlterToReq);
                        w.Write(AlterIntervalReq);
                    }
                }


                //------
                //アクションキュー
                public int ActionQue
                {
                    get { return mActionQue; }
                }

                /// <summary>
                /// Jumps to slot 0 and ends any cross-fade. The queued action, the phase and the
                /// composition are kept.
                /// </summary>
                public void Reset()
                {
                    this.CurrentAction = 0;
                    this.PastAction = -1;
                }





                //最大１アクションキュー
                public void ClearQue()
                {
                    // Ends the running cross-fade at once. mActionQue is untouched, so a queued
                    // action is promoted on the next AnimationPass.
                    PastAction = -1;
                }



                //かけざん
                public void CompositionClear()
                {
                    // Removes the secondary blend, so TetraPosition and MouthPosition use only the
                    // current and past actions.
                    CompositionAction = -1;
                    CompositionRatio = 0.0f;
                }
                /// <summary>
                /// Turns a step speed above 1 into a blend toward the given kind and rescales the
                /// speed for the new mix. A speed of 1 or less, or an unmapped kind, leaves any
                /// earlier composition as it was.
                /// </summary>
                public void CompositionSet(ActionKind AKind, ref float sngStepSpeed)
                {
                    // While a cross-fade runs, the composition is left alone and the caller's
                    // speed is forced back to 1.
                    if (PastAction != -1)
                    {
                        sngStepSpeed = 1.0f;
                        return;
                    }

                    int tmpAction = mAction.ActionKindTable[(int)AKind];
                    if (tmpAction != -1)
                    {
                        // The part of the speed above 1 becomes the blend weight, capped at 1. For
                        // example, 1.5 gives 0.5, and 2.5 gives 1.
                        if (sngStepSpeed > 1.0f)
                        {
                            CompositionAction = tmpAction;
                            CompositionRatio = sngStepSpeed - 1.0f;
                            if (CompositionRatio > 1.0f)
                            {
                                CompositionRatio = 1.0f;
                            }

                            // Scales the speed by the ratio of the two periods, weighted by the
                            // blend. With a current period of 4, a composition period of 2 and a
                            // speed of 1.5, the ratio is 0.5 and the factor is 1-(1-2)*0.5 = 1.5,
                            // so the speed becomes 2.25.
                            sngStepSpeed *= 1.0f - (1.0f - mAction.sngInterval[CurrentAction] / mAction.sngInterval[CompositionAction]) * CompositionRatio;
                        }
                    }
                }

                //アクション情報の直接更新
                public void ActionSet(ActionKind AKind, float sngTime)
                {
                    // Switches at once to the kind at the given phase and ends any cross-fade. An
                    // unmapped kind is ignored, and the queue is not touched.
                    int tmpAction = mAction.ActionKindTable[(int)AKind];
                    if (tmpAction != -1)
                    {
                        CurrentAction = tmpAction;
                        CurrentTime = sngTime;
                        PastAction = -1;
                    }
                }

                //アクションチェンジ
                public bool ActionChange(ActionKind AKind)
                {
                    // Requests a smooth change. It returns false only when the kind has no slot,
                    // and the switch itself happens in AnimationPass.
                    int tmpAction = mAction.ActionKindTable[(int)AKind];
                    if (tmpAction != -1)
                    {
                        if (CurrentAction == tmpAction)
                        {
                            // Asking for the action already playing cancels any queued change.
                            mActionQue = -1;
                        }
                        else if (PastAction == tmpAction)
                        {
                            // Asking for the action that is fading out swaps the roles of current
                            // and past, together with their phases and speeds, so the fade
                            // reverses without a jump.
                            int tmpInt = CurrentAction; CurrentAction = PastAction; PastAction = tmpInt;
                            float tmpFlt = CurrentTime; CurrentTime = PastTime; PastTime = tmpFlt;
                            tmpFlt = CurrentSpeed; CurrentSpeed = PastSpeed; PastSpeed = tmpFlt;
                            // Keeps the visible mix unchanged at the moment of the swap. A
                            // PastRatio of 0.3 (30% current) becomes 0.7, because the former past
                            // action is now current.
                            PastRatio = 1.0f - PastRatio;
                        }
                        else
                        {
                            // Any other action is queued. A later request in the same frame
                            // overwrites this one.
                            mActionQue = tmpAction;
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                /// <summary>
                /// Switches to the kind at once without a fade and keeps the current phase. Asking
                /// for the current action cancels the queue. Otherwise the queue is left as it is.
                /// </summary>
                public bool ActionIntercept(ActionKind AKind)
                {
                    int tmpAction = mAction.ActionKindTable[(int)AKind];
                    if (tmpAction != -1)
                    {
                        if (CurrentAction == tmpAction)
                        {
                            mActionQue = -1;
                        }
                        else
                        {
                            CurrentAction = tmpAction;
                            PastAction = -1;
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                public bool AnimationPass(float delta)
                {
                    return AnimationPass(delta, 1.0f);
                }

                /// <summary>
                /// Advances one step of length delta at the given speed. It returns true only in
                /// the step where a queued action became current.
                /// </summary>
                public bool AnimationPass(float delta, float speed)
                {
                    bool Change = false;

                    CurrentSpeed = speed;
                    //カレントアクション
                    if (mActionQue >= 0)
                    {
                        // A queued action starts only when no fade is running. Otherwise it waits,
                        // and the running fade is shortened instead.
                        if (PastAction == -1)
                        {
                            //アクションチェンジ
                            Change = true;
                            // The outgoing action keeps its phase and speed, so it goes on
                            // animating while it fades out.
                            PastAction = CurrentAction;
                            PastTime = CurrentTime;
                            PastSpeed = CurrentSpeed;
                            CurrentAction = mActionQue;
                            mActionQue = -1;

                            //アクショングループが同じだった場合は、間隔*１の間アニメーションチェンジ
                            //それ以外は間隔*0.5の間アニメーションチェンジ
                            if (mAction.actGroup[PastAction] == mAction.actGroup[CurrentAction])
                                mPastChangeTime = mAction.sngInterval[CurrentAction];
                            else
                                mPastChangeTime = mAction.sngInterval[CurrentAction] * 0.5f;

                            //単発アニメは最初からスタート
                            if (mAction.boolLoop[CurrentAction] == false)
                                CurrentTime = 0.0f;

                            // The new fade starts fully on the past action (ratio 0), and the
                            // end-of-cycle flag is cleared for the new action.
                            AnimationTimeOnce = false;
                            PastRatio = 0.0f;
                        }
                        else
                        {
                            // While a change is pending, the remaining fade time gets an extra
                            // shrink here on top of the one applied below, which makes the running
                            // fade finish sooner.
                            mPastChangeTime *= (1.0f - delta);
                        }
                    }

                    float sngTime;
                    //アニメーション更新
                    if (PastAction != -1)
                    {
                        // The period used during a fade is the ratio-weighted mix of both periods.
                        // For example, periods of 2 (current) and 4 (past) with a ratio of 0.25
                        // give 0.5+3 = 3.5.
                        sngTime =
                            (mAction.sngInterval[CurrentAction] * PastRatio
                            + mAction.sngInterval[PastAction] * (1.0f - PastRatio));
                        // During a fade the time always runs forward, so reverse playback is only
                        // possible when no fade is running.
                        if (delta < 0.0f)
                            delta = -delta;
                    }
                    else
                    {
                        sngTime = mAction.sngInterval[CurrentAction];
                    }

                    // The phase moves by delta*speed/period. For example, delta 0.5, speed 1 and
                    // period 4 add 0.125.
                    CurrentTime += delta * CurrentSpeed / sngTime;
                    // Passing the end of the cycle: a non-looping action is held at 1, and a
                    // looping one wraps, for example 1.1 becomes 0.1.
                    if (CurrentTime > 1.0f)
                    {
                        //ループＯＦＦはそのまま終了
                        AnimationTimeOnce = true;
                        if (mAction.boolLoop[CurrentAction] == true)
                        {
                            //アニメーションのループＯＦＦは遷移を待つ
                            if (PastAction != -1 && mAction.boolAnimationLoop[CurrentAction] == false)
                                CurrentTime = 1.0f;
                            else
                                CurrentTime %= 1.0f;
                        }
                        else
                        {
                            // A non-looping action is held at its last frame.
                            CurrentTime = 1.0f;
                        }
                    }
                    // With a negative delta the phase wraps below 0 back toward the end, for
                    // example -0.1 becomes 0.9.
                    if (CurrentTime < 0.0f)
                        CurrentTime += 1.0f;
                    
                    //1つ前のアクション
                    if (PastAction != -1)
                    {
                        // The fading-out action advances over the same blended period, but with
                        // its own saved speed.
                        PastTime += delta * PastSpeed / sngTime;
                        if (PastTime > 1.0f)
                        {
                            // It wraps only when both loop flags are set. Otherwise it is held at
                            // its last frame for the rest of the fade.
                            if (mAction.boolLoop[PastAction] == true && mAction.boolAnimationLoop[PastAction] == true)
                                PastTime %= 1.0f;
                            else
                                PastTime = 1.0f;
                        }

                        if (PastTime < 0.0f)
                            PastTime += 1.0f;


                        //アクションチェンジ
                        PastRatio += Math.Abs(delta) / mPastChangeTime;
                        // The remaining time shrinks by the factor (1-delta) each step, so the
                        // fade speeds up. From 4 with delta 0.5, the ratio rises by 0.125, 0.25,
                        // 0.5 and 1, and the fade ends on the fourth step.
                        mPastChangeTime *= (1.0f - delta);
                        // Once the current action has full weight, the past action is dropped, and
                        // a waiting queued action can start on the next call.
                        if (PastRatio > 1.0f)
                        {
                            PastRatio = 1.0f;
                            PastAction = -1;
                        }
                    }

                    // Lets the caller react in the same frame that the new action took over.
                    return Change;
                }

                //---------
                //アクション変形
                internal void ActionChange(int atAction, int toAction, float sngInterval)
                {
                    // Starts, retargets or reverses a morph of the at kind's slot toward the to
                    // kind's slot. Both arguments are table indices. A to value of -1 means morph
                    // back. A negative sngInterval means a multiple of a slot's period.
                    if (0 <= atAction && atAction < mAction.ActionKindTable.Length && mAction.ActionKindTable[atAction] != -1)
                    {
                        int AAction = mAction.ActionKindTable[atAction];
                        int TAction = -1;
                        
                        if(0 <= toAction && toAction < mAction.ActionKindTable.Length && mAction.ActionKindTable[toAction] != -1)
                            TAction = mAction.ActionKindTable[toAction];

                        // Takes this branch for an explicit reversal or a new target. Asking again
                        // for the same target only adjusts the timing, in the else branch.
                        if (toAction == -1 || AlterAction[AAction] != TAction)
                        {
                            // The slot is already morphing elsewhere, so the new target is saved
                            // and the slot first shrinks back at half the requested time.
                            // AlterUpdate re-issues the saved request when the shrink finishes.
                            if (AlterAction[AAction] != -1 && toAction != -1)
                            {
                                AlterAtReq = atAction;
                                AlterToReq = toAction;
                                AlterIntervalReq = sngInterval;
                                toAction = -1;
                                sngInterval *= 0.5f;    //帰りは半分の時間
                            }
                            else
                            {
                                // Nothing is pending, either because the morph is being cancelled
                                // or because the slot was idle.
                                AlterAtReq = -1;
                            }

                            if (toAction != -1)
                            {
                                //名前指定
                                AlterAction[AAction] = TAction;
                                // A negative value is a factor of the target's period. For
                                // example, -0.5 with a target period of 4 gives a grow time of 2.
                                if (sngInterval < 0.0f)
                                {
                                    AlterInterval[AAction] = mAction.sngInterval[TAction] * -sngInterval;
                                }
                                else
                                {
                                    AlterInterval[AAction] = sngInterval;
                                }
                            }
                            else
                            {
                                //変形解除(周期は現在と同じ)
                                if (sngInterval < 0.0f)
                                {
                                    // Stored negative to mark shrinking. For example, -0.5 with
                                    // this slot's period of 4 gives -2, which AlterUpdate reads as
                                    // a shrink over 2.
                                    AlterInterval[AAction] = mAction.sngInterval[AAction] * sngInterval;
                                }
                                else
                                {
                                    // A positive time is negated, so a reversal over 1 is stored
                                    // as -1.
                                    AlterInterval[AAction] = -sngInterval;
                                }
                            }
                        }
                        else
                        {
                            //周期のみ調整
                            if (sngInterval < 0.0f)
                            {
                                // Same target, so only the timing changes, using the same sign
                                // rule as a new target.
                                AlterInterval[AAction] = mAction.sngInterval[TAction] * -sngInterval;
                            }
                            else
                            {
                                AlterInterval[AAction] = sngInterval;
                            }
                        }
                    }
                }

                /// <summary>
                /// Advances every active morph by StepTime. Growing morphs stop at ratio 1, and
                /// shrinking morphs clear themselves when they reach 0.
                /// </summary>
                public void AlterUpdate(float StepTime)
                {
                    for (int i = 0; i < AlterAction.Length; i++)
                    {
                        if (AlterAction[i] != -1)
                        {
                            if (AlterInterval[i] > 0.0f)
                            {
                                if (AlterRatio[i] < 1.0f)
                                {
                                    // Adds |StepTime|/interval. For example, an interval of 2 and
                                    // steps of 0.5 add 0.25 each, so the morph is full after 4
                                    // steps.
                                    AlterRatio[i] += Math.Abs(StepTime) / AlterInterval[i];
                                    if (AlterRatio[i] > 1.0f)
                                        AlterRatio[i] = 1.0f;
                                }
                            }
                            else
                            {
                                // Shrinks at the same rate. A stored -2 with steps of 0.5 removes
                                // 0.25 each step.
                                AlterRatio[i] -= Math.Abs(StepTime) / -AlterInterval[i];
                                if (AlterRatio[i] <= 0.0f)
                                {
                                    // The morph is finished: the slot goes back to its own points.
                                    AlterAction[i] = -1;
                                    AlterRatio[i] = 0.0f;
                                    if (AlterAtReq != -1)
                                    {
                                        // A deferred request now runs at half its stored time.
                                        // AlterAtReq is cleared afterwards, because the re-issued
                                        // call is for an idle slot and stores no new request.
                                        ActionChange(AlterAtReq, AlterToReq, AlterIntervalReq * 0.5f);
                                        AlterAtReq = -1;
                                    }
                                }
                            }
                        }
                    }
                }




                //---------
                //正四面体の座標計算
                public void TetraPosition(out Vector3[] vctTetra)
                {
                    // Builds six points: top, bottom, front, rear and the two sides. It mixes in
                    // the composition and then the fading-out action, with morphs applied to each
                    // source.
                    Vector3[] vctTmp = new Vector3[6];
                    vctTetra = new Vector3[6];

                    vctTetra[0] = AlterVector(CurrentAction, mAction.vctTop);
                    vctTetra[1] = AlterVector(CurrentAction, mAction.vctBottom);
                    vctTetra[2] = AlterVector(CurrentAction, mAction.vctFront);
                    vctTetra[3] = AlterVector(CurrentAction, mAction.vctRear);
                    vctTetra[4] = AlterVector(CurrentAction, mAction.vctSide);
                    // The second side point is the first mirrored across the XZ-plane's Z axis (Z
                    // negated), so only one side is stored per slot.
                    vctTetra[5] = new Vector3(vctTetra[4].X, vctTetra[4].Y, -vctTetra[4].Z);

                    // The composition is blended into the current action only. The past action
                    // below is not combined with it.
                    if (CompositionAction >= 0)
                    {
                        vctTmp[0] = AlterVector(CompositionAction, mAction.vctTop);
                        vctTmp[1] = AlterVector(CompositionAction, mAction.vctBottom);
                        vctTmp[2] = AlterVector(CompositionAction, mAction.vctFront);
                        vctTmp[3] = AlterVector(CompositionAction, mAction.vctRear);
                        vctTmp[4] = AlterVector(CompositionAction, mAction.vctSide);
                        vctTmp[5] = new Vector3(vctTmp[4].X, vctTmp[4].Y, -vctTmp[4].Z);

                        for (int i = 0; i < vctTetra.Length; i++)
                        {
                            vctTetra[i] = Vector3.Lerp(vctTetra[i], vctTmp[i], CompositionRatio);
                        }
                    }

                    // Lerp from past to the current mix by PastRatio, so 0 gives the past geometry
                    // and 1 gives the current geometry.
                    if (PastAction >= 0)
                    {
                        vctTmp[0] = AlterVector(PastAction, mAction.vctTop);
                        vctTmp[1] = AlterVector(PastAction, mAction.vctBottom);
                        vctTmp[2] = AlterVector(PastAction, mAction.vctFront);
                        vctTmp[3] = AlterVector(PastAction, mAction.vctRear);
                        vctTmp[4] = AlterVector(PastAction, mAction.vctSide);
                        vctTmp[5] = new Vector3(vctTmp[4].X, vctTmp[4].Y, -vctTmp[4].Z);

                        for (int i = 0; i < vctTetra.Length; i++)
                        {
                            vctTetra[i] = Vector3.Lerp(vctTmp[i], vctTetra[i], PastRatio);
                        }
                    }
                }

                //---------
                //口の座標計算
                public Vector3 MouthPosition()
                {
                    Vector3 vctTmp;
                    // Uses the same blend order as TetraPosition: current with morph, then
                    // composition, then the fade from the past action.
                    vctTmp = AlterVector(CurrentAction, mAction.vctMouth);

                    if (CompositionAction >= 0)
                    {
                        vctTmp = Vector3.Lerp(vctTmp, AlterVector(CompositionAction, mAction.vctMouth), CompositionRatio);
                    }

                    if (PastAction >= 0)
                    {
                        vctTmp = Vector3.Lerp(AlterVector(PastAction, mAction.vctMouth), vctTmp, PastRatio);
                    }

                    return vctTmp;
                }





                /// <summary>
                /// Mouth point of one slot with only that slot's morph applied. The composition and
                /// the cross-fade are ignored.
                /// </summary>
                public Vector3 AlterMouth(int intAction)
                {
                    return AlterVector(intAction, mAction.vctMouth);
                }

                //---------
                //４角数値指定変形
                private Vector3 AlterVector(int intAction, Vector3[] vct)
                {
                    // Lerps a slot's point toward the same point of its morph target. For example,
                    // a top Y of 0.25 with a target of 0.5 at ratio 0.4 gives 0.35.
                    Vector3 vctTmp = vct[intAction];
                    if (AlterAction[intAction] >= 0)
                    {
                        vctTmp = Vector3.Lerp(vctTmp, vct[AlterAction[intAction]], AlterRatio[intAction]);
                    }
                    return vctTmp;
                }
                //---------
                //停止中四面体判定
                public float StopTopBottom(bool boolPort, int Joint)
                {
                    // With boolPort true, it returns the blended current extent of the given joint
                    // as a distance from the centre. Otherwise it uses the Stop slot's points with
                    // only the morph applied.
                    if (boolPort)
                    {
                        switch (Joint)
                        {
                            case (int)Tetra.TetraEnum.Bottom:
                                Vector3 BottomTmp = AlterVector(CurrentAction, mAction.vctBottom);
                                if (CompositionAction >= 0)
                                {
                                    BottomTmp = Vector3.Lerp(BottomTmp, AlterVector(CompositionAction, mAction.vctBottom), CompositionRatio);
                                }
                                if (PastAction >= 0)
                                {
                                    BottomTmp = Vector3.Lerp(AlterVector(PastAction, mAction.vctBottom), BottomTmp, PastRatio);
                                }
                                // Returned as a positive distance. The default slot-0 bottom Y of
                                // -0.25 gives 0.25, and likewise rear X -0.5 gives 0.5 and side Z
                                // -0.25 gives 0.25.
                                return -BottomTmp.Y;

                            case (int)Tetra.TetraEnum.Top:
                                Vector3 TopTmp = AlterVector(CurrentAction, mAction.vctTop);
                                if (CompositionAction >= 0)
                                {
                                    TopTmp = Vector3.Lerp(TopTmp, AlterVector(CompositionAction, mAction.vctTop), CompositionRatio);
                                }
                                if (PastAction >= 0)
                                {
                                    TopTmp = Vector3.Lerp(AlterVector(PastAction, mAction.vctTop), TopTmp, PastRatio);
                                }
                                return TopTmp.Y;

                            case (int)Tetra.TetraEnum.Front:
                                Vector3 FrontTmp = AlterVector(CurrentAction, mAction.vctFront);
                                if (CompositionAction >= 0)
                                {
                                    FrontTmp = Vector3.Lerp(FrontTmp, AlterVector(CompositionAction, mAction.vctFront), CompositionRatio);
                                }
                                if (PastAction >= 0)
                                {
                                    FrontTmp = Vector3.Lerp(AlterVector(PastAction, mAction.vctFront), FrontTmp, PastRatio);
                                }
                                return FrontTmp.X;

                            case (int)Tetra.TetraEnum.Rear:
                                Vector3 RearTmp = AlterVector(CurrentAction, mAction.vctRear);
                                if (CompositionAction >= 0)
                                {
                                    RearTmp = Vector3.Lerp(RearTmp, AlterVector(CompositionAction, mAction.vctRear), CompositionRatio);
                                }
                                if (PastAction >= 0)
                                {
                                    RearTmp = Vector3.Lerp(AlterVector(PastAction, mAction.vctRear), RearTmp, PastRatio);
                                }
                                return -RearTmp.X;

                            case (int)Tetra.TetraEnum.RightSide:
                            // Both sides share one stored point, and the mirrored side has the
                            // same distance.
                            case (int)Tetra.TetraEnum.LeftSide:
                                Vector3 SideTmp = AlterVector(CurrentAction, mAction.vctSide);
                                if (CompositionAction >= 0)
                                {
                                    SideTmp = Vector3.Lerp(SideTmp, AlterVector(CompositionAction, mAction.vctSide), CompositionRatio);
                                }
                                if (PastAction >= 0)
                                {
                                    SideTmp = Vector3.Lerp(AlterVector(PastAction, mAction.vctSide), SideTmp, PastRatio);
                                }
                                return -SideTmp.Z;
                        }
                    }
                    else
                    {
                        // Falls back to the current slot when no Stop action exists.
                        int TmpIndex = mAction.ActionKindTable[(int)ActionKind.Stop];
                        if (TmpIndex == -1)
                            TmpIndex = this.CurrentAction;
                        switch (Joint)
                        {
                            case (int)Tetra.TetraEnum.Bottom:
                                return -AlterVector(TmpIndex, mAction.vctBottom).Y;

                            case (int)Tetra.TetraEnum.Top:
                                return AlterVector(TmpIndex, mAction.vctTop).Y;

                            case (int)Tetra.TetraEnum.Front:
                                return AlterVector(TmpIndex, mAction.vctFront).X;

                            case (int)Tetra.TetraEnum.Rear:
                                return -AlterVector(TmpIndex, mAction.vctRear).X;

                            case (int)Tetra.TetraEnum.RightSide:
                            case (int)Tetra.TetraEnum.LeftSide:
                                return -AlterVector(TmpIndex, mAction.vctSide).Z;
                        }
                    }

                    // A joint value outside the handled cases gives 0.
                    return 0.0f;
                }






                //---------
                //変態時間計算
                public float PassMorphTime(float MorphTime, float stepTime)
                {
                    // Adds stepTime, measured in slot 0 periods, and keeps the fraction. For
                    // example, 0.9 plus 1/4 gives 0.15. A negative sum keeps its sign under C#'s
                    // float remainder.
                    return ((MorphTime + stepTime / mAction.sngInterval[0]) % 1.0f);
                }
            }
        }
    }
}
