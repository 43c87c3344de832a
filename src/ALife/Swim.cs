/*
 * Gives a swimming creature a segmented body and animates it. SwimState holds per-species settings
 * for the segments, fins and flutter, and reads and writes them in one fixed binary order. Think
 * and ThinkPort set the forward acceleration and steering angles. Animation turns those into
 * heading, hover and landing speed, then calls BornAnimation. BornAnimation slides the stored
 * per-segment bend back along the body by the distance travelled, adds sine swim and fin waves,
 * and fills SwimMatrix for FrameCalc to read. Cycle2D and Cycle2D_ClownFish script fixed 2D movie
 * moves: they set phases, bends and position by time, then call Animation(0) with the pitches
 * swapped out for the call.
 */
using System;
using System.IO;
using Microsoft.DirectX;

//--------------------------------
//
//	３次元魚体特有の内容
//
namespace Planet.ALife
{
    /// <summary>
    /// A water creature whose body is drawn from SwimMatrix rows, one matrix per segment joint plus
    /// optional fin rows, rebuilt each frame by BornAnimation.
    /// </summary>
    public class clsSwim : clsLife
    {
        const float conFullSize = 1.0F;
        /// <summary>
        /// Divides PspeedFin in the fin phase step, so the default PspeedFin of 0.5 becomes a
        /// factor of 1.0.
        /// </summary>
        const float conHalfSize = 0.5F;

        /// <summary>
        /// Used in the movie routines as the 1.5 time mark: the Cycle2D turnaround angle reaches π
        /// there, and the clown-fish return turn starts counting from it.
        /// </summary>
        const float CSPEEDMAX = 1.5F;
        const float CACCEL = 0.05F;
        const float CRESIST = 0.05F;

        //----体節引数（2.0.580)
        public class SwimState : System.ICloneable
        {
            /// <summary>
            /// Segment count; every per-segment array has BoneSwim + 1 entries because loops run
            /// from 0 to BoneSwim inclusive.
            /// </summary>
            public int BoneSwim = 8;          //筋肉節の数
            /// <summary>
            /// Degrees. Think scales roll steering by Bank / 90 and Animation scales the upright
            /// correction by (90 - Bank) / 90, so 15 gives about 0.167 and 0.833.
            /// </summary>
            public float Bank = 15.0f;                //横揺れ角度 (2.0.580)
            //筋肉移動
            public bool VSwim;                //上下運動
            /// <summary>
            /// Wave length of the body bend, with a floor set by StateCheck. BornAnimation uses
            /// phase = CycleSwim + r / (PitchSwim * 4) along the body, so 0.5 puts half a cycle
            /// over a full body length.
            /// </summary>
            public float PitchSwim = 0.5f;          //筋肉の周期
            /// <summary>
            /// Target amplitude; SwimPwidthSwim eases toward PwidthSwim times the speed factor and
            /// is what the bend actually uses.
            /// </summary>
            public float PwidthSwim = 0.5f;         //筋肉幅
            /// <summary>
            /// Per-segment multiplier applied to both bend angles after the swim wave is added; 1
            /// leaves a segment unchanged and 0 holds it straight.
            /// </summary>
            public float[] BoneT;

            /// <summary>
            /// Scales both the slowdown push applied near the target and the rate at which the
            /// heading turns toward the hover direction.
            /// </summary>
            public float HoverSpeed = 0.5f;         //ホバー成分のスピード

            //手足移動
            public bool FinSwim;               //手足ひれの有無
            /// <summary>
            /// When true, each fin segment moves in both Y and Z and gets a third matrix row
            /// mirrored in Z. When false, only a Z sine stroke is computed.
            /// </summary>
            public bool VFin = true;
            /// <summary>
            /// Fin phase speed; it is divided by conHalfSize and PitchFin * 4 when CycleFin
            /// advances.
            /// </summary>
            public float PspeedFin = 0.5f;
            /// <summary>
            /// Fin wave length, used like PitchSwim and given the same floor in StateCheck.
            /// </summary>
            public float PitchFin = 0.5f;           //手足の周期
            public float PwidthFin = 0.5f;          //手足の幅 X
            /// <summary>
            /// Offsets the vertical fin stroke. With 0.5, (sin + 2 * 0.5) / (1 + 2 * 0.5) maps the
            /// sine range -1..1 onto 0..1.
            /// </summary>
            public float PosAdjust;           //期シフト
            /// <summary>
            /// Fin displacement per segment scales by (FinT1 - FinT0) * 0.5, so the defaults 0 and
            /// 1 give half the eased fin amplitude.
            /// </summary>
            public float[] FinT0;                  //始点座標係数
            public float[] FinT1;                  //終点座標係数

            //独立フラッタ
            public bool FinFlutter;            //手足フラッタ
            /// <summary>
            /// CycleFlut falls by 0.5 * PspeedFlut * StepTime * 30 per BornAnimation call, and the
            /// movie routines use it to pick whole flutter cycles.
            /// </summary>
            public float PspeedFlut = 0.5f;
            /// <summary>
            /// Scales all four flutter coefficients that StateCheck derives.
            /// </summary>
            public float PwidthFlut = 0.5f;         //手足の幅 z
            /// <summary>
            /// Wave length of the flutter along the fin X; StateCheck turns it into FlutXP = 2π /
            /// XFlut.
            /// </summary>
            public float XFlut = 0.5f;              //折曲げに沿った震え
            public float YFlut = 0.5f;              //折曲げと垂直方向の震え

            /// <summary>
            /// Derived by StateCheck and never saved. They stay zero for an instance built with the
            /// constructor alone. Example: XFlut 0.5 and PwidthFlut 0.5 give FlutXR 0.015625,
            /// FlutXP about 12.57 and FlutXN 0.15.
            /// </summary>
            public float FlutXR;        //フラッタ係数
            public float FlutYR;
            public float FlutXP;
            public float FlutYP;
            public float FlutXN;
            public float FlutYN;

            /// <summary>
            /// Defaults for eight segments: nine-entry arrays with BoneT 1, FinT0 0 and FinT1 1.
            /// </summary>
            public SwimState()
            {
                BoneT = new float[BoneSwim + 1];
                FinT0 = new float[BoneSwim + 1];
                FinT1 = new float[BoneSwim + 1];
                for (int i = 0; i <= BoneSwim; i++)
                {
                    BoneT[i] = 1.0f;
                    FinT0[i] = 0.0f;
                    FinT1[i] = 1.0f;
                }
            }
            /// <summary>
            /// 体節ファイルを開く
            /// </summary>
            /// <param name="fr"></param>
            public void LifeFileOpen(System.IO.BinaryReader fr)
            {
                // The count comes first so the arrays can be sized. On a seekable stream, a count
                // whose BoneT block alone (count + 1 floats, 36 bytes for 8) exceeds the remaining
                // bytes is rejected, and the long cast keeps that product from overflowing near
                // int.MaxValue. Non-seekable streams get only the negative check.
                int boneCount = fr.ReadInt32();
                if (boneCount < 0 ||
                    (fr.BaseStream.CanSeek &&
                     ((long)boneCount + 1) * sizeof(float) > fr.BaseStream.Length - fr.BaseStream.Position))
                {
                    throw new InvalidDataException("Invalid body segment count.");
                }
                // Fresh arrays replace the old ones. FinT0 and FinT1 stay all zero when the fin
                // block is absent, which makes the fin displacement zero.
                BoneSwim = boneCount;
                BoneT = new float[BoneSwim + 1];
                FinT0 = new float[BoneSwim + 1];
                FinT1 = new float[BoneSwim + 1];

                //筋肉移動
                VSwim = fr.ReadBoolean();
                // Field order here must match LifeFileSave exactly, since nothing in the stream
                // marks where each value starts.
                Bank = fr.ReadSingle();
                PitchSwim = fr.ReadSingle();
                PwidthSwim = fr.ReadSingle();

                HoverSpeed = fr.ReadSingle();
                for (int i = 0; i <= BoneSwim; i++)
                {
                    BoneT[i] = fr.ReadSingle();
                }

                // The fin block exists only when its flag is true. Otherwise the fin scalars keep
                // the values this instance already had.
                FinSwim = fr.ReadBoolean();
                if (FinSwim)
                {
                    VFin = fr.ReadBoolean();
                    PspeedFin = fr.ReadSingle();
                    PitchFin = fr.ReadSingle();
                    PwidthFin = fr.ReadSingle();
                    PosAdjust = fr.ReadSingle();

                    for (int i = 0; i <= BoneSwim; i++)
                    {
                        FinT0[i] = fr.ReadSingle();
                        FinT1[i] = fr.ReadSingle();
                    }
                }
                // The flutter block is also optional. Absent, the four flutter inputs keep their
                // current values and StateCheck still derives coefficients from them.
                FinFlutter = fr.ReadBoolean();
                if (FinFlutter)
                {
                    PspeedFlut = fr.ReadSingle();
                    PwidthFlut = fr.ReadSingle();
                    XFlut = fr.ReadSingle();
                    YFlut = fr.ReadSingle();
                }
                // Runs last because the derived flutter coefficients depend on XFlut, YFlut and
                // PwidthFlut, which may only just have been read.
                StateCheck();
            }
            /// <summary>
            /// 体節ファイルを書き出す
            /// </summary>
            /// <param name="sw"></param>
            public void LifeFileSave(System.IO.BinaryWriter sw)
            {
                // Mirrors LifeFileOpen field for field. The derived Flut values are not written,
                // because StateCheck rebuilds them on load.
                sw.Write(BoneSwim);
                sw.Write(VSwim);
                sw.Write(Bank);
                sw.Write(PitchSwim);
                sw.Write(PwidthSwim);

                sw.Write(HoverSpeed);
                // Writes BoneSwim + 1 entries, so the arrays must be at least that long. After
                // BoneSmooth this is the 33 resampled values.
                for (int i = 0; i <= BoneSwim; i++)
                {
                    sw.Write(BoneT[i]);
                }
                sw.Write(FinSwim);
                if (FinSwim)
                {
                    sw.Write(VFin);
                    sw.Write(PspeedFin);
                    sw.Write(PitchFin);
                    sw.Write(PwidthFin);
                    sw.Write(PosAdjust);

                    for (int i = 0; i <= BoneSwim; i++)
                    {
                        sw.Write(FinT0[i]);
                        sw.Write(FinT1[i]);
                    }
                }
                sw.Write(FinFlutter);
                if (FinFlutter)
                {
                    sw.Write(PspeedFlut);
                    sw.Write(PwidthFlut);
                    sw.Write(XFlut);
                    sw.Write(YFlut);
                }
            }

            /// <summary>
            /// Clone copies the value fields but shares the arrays, so new arrays are made and
            /// filled. The single loop uses BoneT.Length for all three arrays, which works because
            /// every allocation here sizes them together.
            /// </summary>
            public SwimState Copy()
            {
                SwimState dupState = (SwimState)this.Clone();
                //参照型フィールドのクローン作成
                dupState.BoneT = new float[BoneT.Length];
                dupState.FinT0 = new float[FinT0.Length];
                dupState.FinT1 = new float[FinT1.Length];
                for (int i = 0; i < BoneT.Length; i++)
                {
                    dupState.BoneT[i] = BoneT[i];
                    dupState.FinT0[i] = FinT0[i];
                    dupState.FinT1[i] = FinT1[i];
                }
                return dupState;
            }

            public object Clone()
            {
                // MemberwiseClone copies the fields one level deep; the array fields still refer
                // to the same arrays.
                return this.MemberwiseClone();
            }
            private void StateCheck()
            {
                // Pitches below 0.01, negative ones included, become 0.005, so the later divisions
                // by Pitch * 4 never divide by zero.
                if (PitchSwim < 0.01f) PitchSwim = 0.005f;
                if (PitchFin < 0.01f) PitchFin = 0.005f;
                // Flutter wave lengths at or below 0.001 zero all three coefficients.
                // FinFlutterCal then adds nothing, and 2π / XFlut is never computed with a
                // near-zero divisor.
                if (XFlut > 0.001f)
                {
                    FlutXR = 0.0625f * XFlut * PwidthFlut;
                    FlutXP = (float)((2.0 * Math.PI) / XFlut);
                    FlutXN = PwidthFlut * 0.3f;
                }
                else
                {
                    FlutXR = 0.0f;
                    FlutXP = 0.0f;
                    FlutXN = 0.0f;
                }
                if (YFlut > 0.001f)
                {
                    FlutYR = 0.0625f * YFlut * PwidthFlut;
                    FlutYP = (float)((2.0 * Math.PI) / YFlut);
                    FlutYN = PwidthFlut * 0.3f;
                }
                else
                {
                    FlutYR = 0.0f;
                    FlutYP = 0.0f;
                    FlutYN = 0.0f;
                }
            }

            /// <summary>
            /// Row count for SwimMatrix: body only, body plus one fin row, or body plus two fin
            /// rows. With 8 segments that is 9, 18 or 27.
            /// </summary>
            public int SwimMatrixLength
            {
                get
                {
                    if (FinSwim)
                    {
                        if (VFin)
                        {
                            return (BoneSwim + 1) * 3;
                        }
                        else
                        {
                            return (BoneSwim + 1) * 2;
                        }
                    }
                    else
                    {
                        return (BoneSwim + 1);
                    }
                }
            }

        }

        //----
        public SwimState State;
        /// <summary>
        /// Eased amplitudes actually applied, carried between frames and saved in detailed egg
        /// files.
        /// </summary>
        float SwimPwidthSwim;  //実際に使われる振幅
        float SwimPwidthFin;
        /// <summary>
        /// Per-segment horizontal (yaw) and vertical (roll) bend angles. They carry across frames
        /// and are shifted toward the tail as the creature moves, so a turn travels down the body.
        /// </summary>
        float[] mBoneRH;           //水平方向曲率
        float[] mBoneRV;
        /// <summary>
        /// Forward dash set by Think from the control speed. It stretches the travel distance and
        /// the wave amplitude in BornAnimation.
        /// </summary>
        float msngDash;                //蹴り出し力
        /// <summary>
        /// Phases; CycleSwim and CycleFin pass through % 1.0 after each update, so their size stays
        /// below 1 and keeps its sign.
        /// </summary>
        public float CycleSwim;            //サイクル
        public float CycleFin;
        /// <summary>
        /// Flutter phase, passed through Lib.ModPi on each update and read by FinFlutterCal.
        /// </summary>
        public float CycleFlut;
        /// <summary>
        /// Per-segment fin offset from the segment joint, added to that segment's translation when
        /// the fin rows are built.
        /// </summary>
        Vector3[] mFinUD;        //始点から終点への変位     (3.0.326)

        /// <summary>
        /// First BoneSwim + 1 entries are body segments, the next block is the first fin row and
        /// the last block is the mirrored vertical fin row.
        /// </summary>
        public Matrix[] SwimMatrix;    //行列線形補間

        //共通--------------------------------------------------------
        internal clsSwim(clsCore Core, System.IO.BinaryReader fr)
            : base(Core, fr)
        {
            // The swim settings follow the base record in the same reader, so the base constructor
            // must have consumed its part first.
            State = new SwimState();
            State.LifeFileOpen(fr);

            // Resampling to 32 segments happens only when the global flag is set and the table has
            // fewer than 32 segments; larger tables stay as read.
            if (clsALife.gboolBoneSmooth == true)
            {
                if (State.BoneSwim < 32)
                {
                    BoneSmooth();
                }
            }
        }

        /// <summary>
        /// Builds an instance from an existing one, sizing the per-frame arrays from the shared
        /// settings.
        /// </summary>
        internal clsSwim(clsCore Core, lifPrimitives LPrms, clsSwim orgSwim)
            : base(Core, LPrms, orgSwim)
        {
            // Assigns the reference, so both instances see later changes to State, including the
            // temporary pitch swap in the movie routines.
            this.State = orgSwim.State;

            this.mBoneRH = new float[State.BoneSwim + 1];
            this.mBoneRV = new float[State.BoneSwim + 1];
            this.mFinUD = new Vector3[State.BoneSwim + 1];
            // Sized from the flags, so FinSwim and VFin must not change afterwards or the fin rows
            // would not fit.
            this.SwimMatrix = new Matrix[State.SwimMatrixLength];
        }

        //---------------- (2.0.401) fish_gosimp 
        internal override void EggFileOpen(System.IO.BinaryReader r)
        {
            // Base fields come first and the swim fields follow in the order EggFileSave writes
            // them.
            base.EggFileOpen(r);

            // Detailed records carry the live animation state so a loaded creature resumes
            // mid-stroke instead of from a straight body.
            if (SaveDetail)
            {
                SwimPwidthSwim = r.ReadSingle();
                SwimPwidthFin = r.ReadSingle();

                // One horizontal and one vertical bend value per segment, interleaved.
                for (int i = 0; i <= State.BoneSwim; i++)
                {
                    mBoneRH[i] = r.ReadSingle();
                    mBoneRV[i] = r.ReadSingle();
                }

                // Fin offsets exist only for finned bodies. VFin reads Y and Z, otherwise only Y,
                // and X is always 0.
                if (State.FinSwim)
                {
                    for (int i = 0; i <= State.BoneSwim; i++)
                    {
                        if (State.VFin)
                        {
                            mFinUD[i] = new Vector3(0, r.ReadSingle(), r.ReadSingle());   //(3.0.335)
                        }
                        else
                        {
                            mFinUD[i] = new Vector3(0, r.ReadSingle(), 0.0f);  //(3.0.335)
                        }
                    }
                }
            }
        }
        internal override void EggFileSave(System.IO.BinaryWriter w)
        {
            base.EggFileSave(w);

            // Must write exactly what EggFileOpen reads under the same SaveDetail, FinSwim and
            // VFin values.
            if (SaveDetail)
            {
                w.Write(SwimPwidthSwim);
                w.Write(SwimPwidthFin);
                for (int i = 0; i <= State.BoneSwim; i++)
                {
                    w.Write(mBoneRH[i]);
                    w.Write(mBoneRV[i]);
                }

                if (State.FinSwim)
                {
                    for (int i = 0; i <= State.BoneSwim; i++)
                    {
                        if (State.VFin)
                        {
                            w.Write(mFinUD[i].Y);   //(3.0.335)
                            w.Write(mFinUD[i].Z);   //(3.0.335)
                        }
                        else
                        {
                            w.Write(mFinUD[i].Y);    //(3.0.335)
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Resets to the origin with an identity posture.
        /// </summary>
        public void PositionInit()
        {

            plaPosition = new Vector3(0.0f, 0.0f, 0.0f);
            PostureMatrix = Matrix.Identity;

        }

        //-------------------------------------------------------
        //体節を補間する   fish_srip3 2.0.576

        private void BoneSmooth()
        {
            // Resamples the three per-segment tables to 33 entries by linear interpolation.
            // Example with 8 segments: s = 0.25, entry 5 maps to x = 1.25 and blends 0.75 of the
            // old entry 1 with 0.25 of the old entry 2.
            float[] orgBoneT = new float[State.BoneSwim + 1];
            float[] orgFinT0 = new float[State.BoneSwim + 1];
            float[] orgFinT1 = new float[State.BoneSwim + 1];
            int j;
            float x, s;

            for (int n = 0; n <= State.BoneSwim; n++)
            {
                orgBoneT[n] = State.BoneT[n];
                orgFinT0[n] = State.FinT0[n];
                orgFinT1[n] = State.FinT1[n];
            }

            State.BoneT = new float[33];
            State.FinT0 = new float[33];
            State.FinT1 = new float[33];

            // Step between old entries per new entry: old count over 32.
            s = State.BoneSwim / 32.0f;

            for (int i = 0; i <= 32; i++)
            {
                x = i * s;
                j = (int)(x);
                // At the last entry x equals BoneSwim, so j is pulled back one and the fraction
                // becomes 1. The read of j + 1 then stays in range and returns the last old value.
                if (j == State.BoneSwim) j = j - 1;
                x = x - j;
                State.BoneT[i] = orgBoneT[j] * (1 - x) + orgBoneT[j + 1] * x;
                State.FinT0[i] = orgFinT0[j] * (1 - x) + orgFinT0[j + 1] * x;
                State.FinT1[i] = orgFinT1[j] * (1 - x) + orgFinT1[j + 1] * x;
            }

            // Set only after the loop, which still needed the old count for s.
            State.BoneSwim = 32;

        }

        //独立フラッタを計算する       fish_alflater 2.0.0
        public void FinFlutterCal(ref Vector3 V0, ref Vector3 N0, float FinWeight)
        {

            float theta;

            // Adds two travelling flutter waves to a fin vertex. One runs along X with phase
            // +CycleFlut and one along Y with phase -CycleFlut, both weighted by FinWeight. The
            // normal is tilted by the cosines, the slopes of those waves, and renormalized. With
            // zeroed coefficients it changes nothing except renormalizing N0.
            theta = V0.X * State.FlutXP + CycleFlut;
            V0.Z = V0.Z + (float)((Math.Sin(theta) * State.FlutXR)
                + (Math.Sin(V0.Y * State.FlutYP - CycleFlut) * State.FlutYR)) * FinWeight;
            N0.X = N0.X - N0.Z * (float)Math.Cos(theta) * State.FlutXN * FinWeight;
            N0.Y = N0.Y - N0.Z * (float)Math.Cos(V0.Y * State.FlutYP - CycleFlut) * State.FlutYN * FinWeight;
            N0.Normalize();
        }

        //下駄履き演算 (3.0.600) 魚専用なのでなし
        protected override Vector3 MouthCenterShift(float StepTime)
        {
            // Always returns a zero shift.
            return new Vector3(0, 0, 0);
        }
        //
        //
        //	３次元魚思考        (3.0.100)
        //
        protected override void Think(float StepTime)
        {
            // A zero step skips all thinking; the movie routines rely on this when they call
            // Animation(0).
            if (StepTime != 0)
            {
                FallForceCal(CommonState.Physical.Gravity);
                if (boolAnimated == true)
                {  //釣針以外
                    switch (mEcosphereStay)
                    {
                        case Ecosphere.TopWater:
                        case Ecosphere.UnderWater:   //水上・水中
                            // Relies on MotionKind ordering: any action valued below Fly, and
                            // Diving, become Fly in water.
                            if (DoAction < MotionKind.Fly ||
                                DoAction == MotionKind.Diving)
                            {
                                DoAction = MotionKind.Fly; //移動準備モード
                                DoPrepar = PreparKind.None;
                            }
                            // Accelerator is divided by AccelBase, given the dash, clamped and
                            // multiplied back. Example: AccelBase 2 and Accelerator 1 give 0.5.
                            // AccelSpeed 0.5 with SpeedDash 1 gives a dash of 1.5, and a 0.1 step
                            // adds 0.15 for 0.65 before the clamp.
                            AccelBase = CommonState.GetAccelBase(mEcosphereStay);

                            ThinkFlying(StepTime, false); //飛ぶ

                            DiveActionCheck(StepTime);
                            Accelerator = Accelerator / AccelBase;
                            // Chasing bait doubles the dash factor from 3 to 6, but only for
                            // positive AccelSpeed.
                            if (mDestKind == DKind.Bait && Control.AccelSpeed > 0)
                            {
                                msngDash = Control.AccelSpeed * 6.0f * SpeedDash;
                            }
                            else
                            {
                                msngDash = Control.AccelSpeed * 3.0f * SpeedDash;
                            }
                            Accelerator = Accelerator + msngDash * StepTime;
                            // The upper limit comes from the cruise table at gear SpeedGear + 1
                            // and the requested flock mode.
                            if (Accelerator > lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq])
                            {
                                Accelerator = lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq];
                            }
                            // Allows only slight reverse thrust.
                            if (Accelerator < -0.2f)
                            {   //(3.0.327)
                                Accelerator = -0.2f;
                            }
                            // Restores the ecosphere scale and applies drag for this step.
                            Accelerator = Accelerator * AccelBase * (1.0f - ResistDown * StepTime);

                            AdjustAngleFlying();
                            AccelAngleThrough(StepTime);

                            // Roll follows AngleB scaled by Bank / 90; Bank 15 uses one sixth of
                            // it.
                            AccelAngle.X = AngleSpeed(StepTime, AccelAngle.X, Control.AngleB * (State.Bank / 90.0f));

                            break;
                        default:
                            // Outside the water ecospheres the general land and air thinking
                            // applies.
                            ThinkLife(StepTime);
                            break;
                    }
                }
                else
                { //釣針
                    // Non-animated objects use object physics instead.
                    ThinkObject(StepTime);
                }

                //着地チェック
                if (mDestKind != DKind.Port)
                {
                    // Gravity is skipped while heading to a port, and while a prepared jump is
                    // ready.
                    if (DoAction != MotionKind.Jump || DoPrepar != PreparKind.Ok)
                    {
                        GravityForce(StepTime, CommonState.Physical.Cling);
                    }
                }
            }
        }

        //移住時の加速
        protected override void ThinkPort(float StepTime)
        {
            // Velocity that is turned into a steering angle and speed.
            Vector3 Speed3D;

            clsLife Target;

            //目標に近づこうとする
            base.ThinkPort(StepTime);

            // Only the port case steers. It matches the target's velocity, turned into local axes
            // with the inverse saved at the end of the previous Animation. AngleH = -atan2(z, x),
            // so local velocity (1, 0, 1) gives -π/4.
            if (mDestKind == DKind.Port)
            {
                //国へ飛行する
                Target = mCore.ALife.GetLife(mTargetModelID, mTargetLifeID);
                //水中を目標に飛行スピード
                if (Target.lifPrms.LifeKind == clsALife.Kind.Lady)
                {
                    //スピードベクトルを計算
                    Speed3D = Vector3.TransformNormal(-Force, PosMatrix);
                }
                else
                {
                    // Other targets give their velocity directly.
                    Speed3D = Target.Speed;
                }

                //ローカル座標系のベクトルに変換する
                Speed3D = Vector3.TransformNormal(Speed3D, WayMatrixInv);

                //目標方向へ舵(かじ)を取る
                Control.AngleH = -(float)Math.Atan2(Speed3D.Z, Speed3D.X);
                // Port travel steers in yaw only.
                Control.AngleV = 0.0f;

                //方向を一定に保つ加速度を得る
                AccelBase = CommonState.GetAccelBase(mEcosphereStay);

                if (Target.lifPrms.LifeKind == clsALife.Kind.Lady)
                {
                    // Turns speed into own body lengths per unit, normalized by AccelBase.
                    Accelerator = Speed3D.Length() / FullLength / AccelBase;
                }
                else
                {
                    // Matches the target's speed in own body lengths. Example: accelerator 2 on a
                    // target of length 3, with own length 1.5 and AccelBase 1, gives 4 before the
                    // cruise clamp.
                    Accelerator = Target.Accelerator * (Target.FullLength / FullLength) / AccelBase;
                }
                //自分のクルーズスピードよりだめなときは補正
                if (Accelerator > lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq])
                {
                    Accelerator = lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq]; //最大の２－５速
                }

                // Back to real units after the clamp.
                Accelerator = Accelerator * AccelBase;

                AccelAngleThrough(StepTime);
                // No roll while travelling to a port.
                AccelAngle.X = 0.0f;
            }
        }


        //
        //	３次元魚のアニメーション計算         (3.0.100)
        //

        protected override void Animation(float StepTime)
        {
            // Hover push in local axes; stays zero unless the slowdown near a target applies, and
            // is passed to FallingReactionSpeed either way.
            Vector3 tmpV0;
            float u;   //割合
            float d;

            if (StepTime != 0)
            {
                if (boolAnimated == true)
                {  //釣針以外
                    tmpV0 = new Vector3(0, 0, 0);
                    switch (mEcosphereStay)
                    {
                        case Ecosphere.TopWater:
                        case Ecosphere.UnderWater:    //水中
                            if (StepTime != 0)
                            {
                                //回転中
                                RotationAngle(StepTime);

                                // The upright correction is weaker for larger Bank; Bank 90
                                // removes it.
                                if (boolAcrobat == false)
                                {  //(5.0)
                                    //魚体ローカル座標系補正
                                    WayMatrix = WayIdentityUp(WayMatrix, StepTime * ((90.0f - State.Bank) / 90.0f));   //(2.0.580)
                                }

                                //---------------------
                                //Pitch=上下 Yaw=左右 Roll=Z回転

                                //ポスチャ計算用
                                mHoverAccelerator = 0.0f;
                                // Bait chases keep full speed; other targets cause a soft stop
                                // within distance d = min(AccelBase, 1).
                                if (mDestKind != DKind.Bait)
                                {
                                    //ターゲットが近づいたらふんわり止まる    '2.0.576
                                    if (AccelBase < 1.0f) { d = AccelBase; }
                                    else { d = 1.0f; }

                                    if (Control.Distance < d)
                                    {
                                        // u runs from 0 at the target to 1 at distance d. The push
                                        // is (1 - u) * HoverSpeed; for example d 1, distance 0.25
                                        // and HoverSpeed 0.5 give 0.375.
                                        u = Control.Distance / d;
                                        tmpV0 = Control.Hover * ((1.0f - u) * State.HoverSpeed);
                                        // Hover acceleration in body lengths, normalized like
                                        // Accelerator and used for posture.
                                        mHoverAccelerator = tmpV0.Length() / mFullLength / AccelBase;
                                        tmpV0 = Vector3.TransformNormal(tmpV0, PosMatrixInv);
                                        if (boolAcrobat == false)
                                        {  //(5.0)
                                            // The turn rate u(1 - u) * HoverSpeed * 4 peaks at u
                                            // 0.5, where HoverSpeed 0.5 gives 0.5 per unit time.
                                            u = (u * (1 - u) * State.HoverSpeed * 4) * StepTime;
                                            // When WayVectorX faces away from Hover, -Hover is
                                            // passed instead, so the direction given to
                                            // Lib.ParallelMatrix never has a negative dot product
                                            // with WayVectorX.
                                            if (Vector3.Dot(WayVectorX, Control.Hover) < 0)
                                            {
                                                WayMatrix *= Lib.ParallelMatrix(WayVectorX, -Control.Hover, u);
                                            }
                                            else
                                            {
                                                WayMatrix *= Lib.ParallelMatrix(WayVectorX, Control.Hover, u);
                                            }
                                        }
                                        //速度納め
                                    }
                                }

                                // Posture starts from the heading and is then adjusted by the
                                // joint or identity quaternion.
                                PostureMatrix = WayMatrix;

                                //姿勢補正 (3.0.577)
                                if (boolAcrobat == false)
                                {
                                    // Acrobatic motion uses the identity quaternion instead of the
                                    // joint quaternion.
                                    PostureQuatUpdate(JointQuat, StepTime);
                                }
                                else
                                {
                                    PostureQuatUpdate(mQuatIdentity, StepTime);
                                }


                                //------水または陸の着地計算
                                //慣性座標系からローカル座標系に変換
                                Speed = Vector3.TransformNormal(Speed, PosMatrixInv);

                                //ここから順に着地計算する
                                tmpV0 = Speed + FallingReactionSpeed(tmpV0, StepTime);
                                // Speed has been moved into local axes and combined with the
                                // falling reaction. When water is disabled, LandToWater blends the
                                // two. d = 1 - (1 - L²) * d0, where d0 = (Up · WayVectorX + 1) /
                                // 2. With L 0.5 and d0 1, d is 0.25, keeping 75% of the reaction
                                // result.
                                if (CommonState.EcosphereEnable[1] == false)
                                {  //水棲禁止
                                    if (LandToWater == 0.0f)
                                    {
                                        Speed = tmpV0;  //普通に陸棲
                                    }
                                    else
                                    {
                                        d = (Vector3.Dot(Up, WayVectorX) + 1) / 2; //バンク（横に立つ）なら１
                                        d = 1 - (1 - LandToWater * LandToWater) * d;
                                        Speed = Vector3.Lerp(tmpV0, Speed, d);
                                    }
                                }
                                else
                                {
                                    // With water allowed, the reaction result is always taken.
                                    Speed = tmpV0; //水棲OK なら無条件に着水
                                }
                                //慣性座標系に戻す
                                Speed = Vector3.TransformNormal(Speed + Force, PosMatrix);
                            }
                            break;
                        default:
                            AnimationLife(StepTime);
                            break;
                    }
                    // Landing and action updates run after every ecosphere branch.
                    EatLandingCheck(StepTime); //着地計算
                    ActionSet(StepTime);
                }
                else
                {  //釣針
                    AnimationObject(StepTime);
                }
            }

            //魚の変形計算
            if (boolAnimated == true)
            {  //釣針以外
                // Clones share the first instance's deformation, so only Life(0) rebuilds
                // SwimMatrix.
                if (lifPrms.boolClone == true)
                {
                    //共通物体の計算時は先頭のみ計算する
                    if (lifPrms.Life(0) == this)
                    {
                        BornAnimation(StepTime, out FrameShift);
                    }
                }
                else
                {
                    // Deformation is skipped only for a nonzero step on a hidden body with culling
                    // enabled. FrameShift then comes from the mouth position: negated, with 0.5
                    // added to X.
                    if (StepTime == 0 || VisibleRequest == true || lifPrms.boolCullingAnimation == false)
                    {
                        BornAnimation(StepTime, out FrameShift);
                    }
                    else
                    {
                        FrameShift = -ActionQue.MouthPosition();
                        FrameShift.X = 0.5f + FrameShift.X;
                    }
                }
            }

            //視線追従して行列計算
            TopBottomCalc(new Vector3(FrameShift.X - 0.5f, FrameShift.Y, FrameShift.Z));

            // Position before the move, for AdjustSphereLevel. After the move come FrameCalc, the
            // sphere update and the inverse of WayMatrix, which the next ThinkPort uses.
            Vector3 vecPastPosition = plaPosition;

            if (mDestKind == DKind.Port)
            {
                // Port travel and normal travel use different position updates from the core.
                SendMessage(mCore.PositionPort(this, CommonState.Physical));
            }
            else
            {
                SendMessage(mCore.PositionMove(this, StepTime, CommonState.Physical));
            }

            //フレーム計算
            FrameCalc();

            //気管球を更新
            AdjustSphereLevel(vecPastPosition);

            //１フレーム前の行列の逆行列準備 (2.0.601)
            WayMatrixInv = Matrix.Invert(WayMatrix);
        }

        //移住・出現アニメーション
        protected override void AnimationPort(float StepTime)
        {
            // The position is pinned to the destination plus the landing offset on every call,
            // even with a zero step.
            plaPosition = mDestPosition + LandingTopBottom;

            if (StepTime != 0)
            {
                //回転中
                RotationAngle(StepTime);

                //回転後マトリックス (3.0.100)
                WayMatrix *= Lib.ParallelMatrix(JointWayVector, mDestDir, StepTime);

                //姿勢を決める
                PostureMatrix = WayMatrix;
            }

            // Speed is cleared so nothing carries over after the port move.
            Speed = new Vector3(0.0f, 0.0f, 0.0f);
        }


        //
        //	タスク登録用フレーム計算 (2.0.575) クロス生物に共通計算で共用
        //
        internal override void FrameCalc()
        {
            //スクロールの場合は行列を逆補正する
            mCore.LoopShiftCheck(this);

            Matrix a;
            // Scale is applied before posture.
            a = mtxScale * PostureMatrix;

            // Row-vector order: shift by FrameShift, then scale and rotate, then move to the world
            // position.
            mFrame = Matrix.Translation(FrameShift) * a * Matrix.Translation(plaPosition);

            Vector3 p;
            //クローン生物は先頭の物の行列を使う
            if (lifPrms.boolClone == true)
            {
                // A clone reads the first instance's middle body matrix, since only that instance
                // runs BornAnimation.
                Matrix[] sws = lifPrms.LifeSwim(0).SwimMatrix;
                // The middle row is BoneSwim / 2, so 4 for 8 segments and 16 after resampling; M41
                // to M43 are its translation.
                p = new Vector3(sws[State.BoneSwim / 2].M41, sws[State.BoneSwim / 2].M42, sws[State.BoneSwim / 2].M43);   //中心
            }
            else
            {
                // The mid-body point goes through the same transform to become the reported
                // position.
                p = new Vector3(SwimMatrix[State.BoneSwim / 2].M41, SwimMatrix[State.BoneSwim / 2].M42, SwimMatrix[State.BoneSwim / 2].M43);   //中心
            }
            //最終位置を最新に
            NewPos(Vector3.TransformCoordinate(FrameShift + p, a) + plaPosition);
        }



        //誕生時の動き
        private void BornAnimation(float StepTime, out Vector3 vctMouth)
        {
            // Slides the stored bend toward the tail by the distance travelled, adds the current
            // turn, swim wave and fin strokes, and builds SwimMatrix and the mouth offset. Each
            // segment takes x = 1 / (BoneSwim + 1) of the length, for example 1/9 for 8 segments.
            Vector3 tmpV0;
            //節分担割合
            float x = 1.0f / (State.BoneSwim + 1);

            //---動きを記録する色紙
            //  10分の1秒ごとに、現在の動きと向きを記録する
            ActionQue.AnimationPass(StepTime);


            float u;
            //移動量を計算する--------------------------
            u = Accelerator;
            // Travel is at least one body length per unit time. Example: Accelerator 0.5 with a
            // 0.1 step gives u 0.1; a zero step gives 0.
            if (u < 1.0f) u = 1.0f;
            u = u * StepTime;

            if (msngDash > 0)
            {
                u = u * (1 + msngDash / 15);
            }

            // Capping below one body length keeps q at most BoneSwim, so the spread loop still
            // runs at least once.
            if (u > 0.99f)
            {
                u = 0.99f;   //曲げ処理の発散防止
            }

            int q;
            float r;
            float[] s = new float[State.BoneSwim + 1];
            float[] t = new float[State.BoneSwim + 1];
            float f;
            float aa;
            float bb;

            //曲面を移動させる（その１）
            if (u != 0)
            {
                // Turn per unit of travel. Zero travel, as in Animation(0), skips the division.
                aa = AccelAngle.Y * StepTime / u;
                bb = AccelAngle.Z * StepTime / u;
            }
            else
            {
                aa = 0;
                bb = 0;
            }

            // Whole segments shifted; r is the fraction. u 0.1 with x 1/9 gives q 0 and r 0.9.
            q = (int)(u / x);   //移動数
            r = u / x - q;      //てっぺんの高さ

            int i;

            //広げる
            for (i = 0; i <= State.BoneSwim - q; i++)
            {
                // The bend from segment i moves to i + q, blended with i - 1 by r. For i = 0 the
                // part ahead of the head enters as zero, so a q 0, r 0.9 step gives s[0] = 0.1 *
                // RH[0].
                if (i == 0)
                {
                    s[i + q] = mBoneRH[i] * (1 - r);
                    t[i + q] = mBoneRV[i] * (1 - r);
                }
                else
                {
                    s[i + q] = mBoneRH[i] * (1 - r) + mBoneRH[i - 1] * r;
                    t[i + q] = mBoneRV[i] * (1 - r) + mBoneRV[i - 1] * r;
                }
            }
            //後ろ１節
            f = 0;
            // Segments nearer the head than the shifted history get a growing share of this step's
            // turn. The total f = -(q + r) * x * aa equals -AccelAngle.Y * StepTime and is added
            // to every segment behind, so the body keeps its world direction while the head turns.
            for (i = 0; i < q; i++)
            {
                f = f - x * aa;
                s[i] = f;
            }
            f = f - r * x * aa;
            s[q] = s[q] + f;
            for (i = q + 1; i <= State.BoneSwim; i++)
            {
                s[i] = s[i] + f;
            }
            //左右
            f = 0;
            // Same layout for the vertical bend, from AccelAngle.Z.
            for (i = 0; i < q; i++)
            {
                f = f - x * bb;
                t[i] = f;
            }
            f = f - r * x * bb;
            t[q] = t[q] + f;
            for (i = q + 1; i <= State.BoneSwim; i++)
            {
                t[i] = t[i] + f;
            }

            //曲げ情報格納
            for (i = 0; i <= State.BoneSwim; i++)
            {
                // Saved before the swim wave is added, so the wave is not fed back into the next
                // frame's history.
                mBoneRH[i] = s[i];
                mBoneRV[i] = t[i];
            }

            //振幅計算
            if (msngDash > 0.0f)
            {
                // The dash raises the amplitude factor, scaled by conStopTurn.
                u = 0.8f + (msngDash / 7.5f) * conStopTurn; //止まるほど大きく
            }
            else
            {
                u = 0.8f + 0.0f;
            }

            // Above 1 the factor shrinks by (2 - MoveAccelerator); 1.2 with no dash gives 0.8 *
            // 0.8 = 0.64.
            if (MoveAccelerator > 1.0f) //上限突破
            {
                u = u * (2.0f - MoveAccelerator);    //より小さく
            }
            else
            {
                u = u * (MoveAccelerator * 0.75f + conApproach);
            }

            // Floor of conActionLanding on the amplitude factor.
            if (u < conActionLanding) u = conActionLanding;


            //２次元ワンド関数

            float[] W = new float[State.BoneSwim + 1];

            //振幅の遅れ追従
            SwimPwidthSwim = SwimPwidthSwim - (SwimPwidthSwim - State.PwidthSwim * u) * StepTime;
            // First-order easing, new = old - (old - target) * StepTime. From 0 toward 0.4 a 0.1
            // step gives 0.04, a step of 1 jumps to the target and a zero step leaves it
            // unchanged.
            SwimPwidthFin = SwimPwidthFin - (SwimPwidthFin - State.PwidthFin * u) * StepTime;

            //ひれ
            if (State.FinSwim)
            {
                // The phase moves back by u * (PspeedFin / 0.5) / (PitchFin * 4) per call. u 0.64
                // with both values at 0.5 moves it 0.32; this also happens on a zero step, because
                // u here is the amplitude factor.
                CycleFin = (CycleFin - (u * (State.PspeedFin / conHalfSize)) / (State.PitchFin * 4.0f)) % 1.0f;

                //茎を曲げる
                float r2;
                r = 0.0f;
                // r walks 0, x, 2x… along the body, delaying the phase of each segment by r /
                // (PitchFin * 4).
                for (i = 0; i <= State.BoneSwim; i++)
                {
                    W[i] = (float)((2.0 * Math.PI) * (CycleFin + r / (State.PitchFin * 4.0)));
                    f = W[i];

                    if (State.VFin == true)
                    {   //「垂直ひれ」

                        //前後に配置
                        r2 = Lib.ModPiM(f);
                        //-----閾値処理
                        //前方の0〜180°の倍数から前方-180〜180の範囲に収束させる
                        if (r2 > (Math.PI / 2.0))
                        {         //180°以上なら逆に戻す
                            // Folds angles beyond ±π/2 back inside, so 2π/3 becomes π/3 and the
                            // forward stroke reverses instead of wrapping.
                            r2 = (float)(Math.PI - r2);
                        }
                        if (r2 < -(Math.PI / 2.0))
                        {
                            r2 = (float)((-Math.PI) - r2);
                        }

                        //-------------------------------
                        r2 = (float)((r2 + State.PosAdjust * Math.PI) / (1.0 + Math.Abs(State.PosAdjust) * 2.0));
                        // After shifting by PosAdjust, 1 - cos gives the backward reach, from 0 at
                        // mid-stroke to 1 at the edge when PosAdjust is 0.
                        r2 = (float)((1.0 - Math.Cos(r2)));             //半サイクル後の後方位置

                        // Vertical fin height, with the sine remapped by PosAdjust as described on
                        // that field.
                        f = (float)(((Math.Sin(f) + State.PosAdjust * 2.0)
                                / (1.0 + Math.Abs(State.PosAdjust) * 2.0)));

                        tmpV0 = new Vector3(0, f, r2);   //垂直ひれ
                    }
                    else
                    {
                        tmpV0 = new Vector3(0, 0, (float)(Math.Sin(f)));    //水平ひれ
                    }
                    // Scaled by the eased fin amplitude and the segment's FinT span. 0.4 with span
                    // 1 gives 0.2.
                    tmpV0 = tmpV0 * (SwimPwidthFin * (State.FinT1[i] - State.FinT0[i]) * 0.5f);

                    mFinUD[i] = tmpV0;   //初期値からのベクトル
                    r = r + x;
                }
            }

            //体幹を曲げる

            CycleSwim = (CycleSwim - u / (State.PitchSwim * 4.0f)) % 1.0f;
            //曲げを変化させる
            r = 0.0f;

            // VSwim puts the wave in the vertical (roll) bend, otherwise in the horizontal (yaw)
            // bend.
            if (State.VSwim == true)
            {    //上下
                for (i = 0; i <= State.BoneSwim; i++)
                {
                    W[i] = (float)((2.0 * Math.PI) * (CycleSwim + r / (State.PitchSwim * 4.0)));  //(2.0.576)

                    // The peak added bend is π/4 times the amplitude, about 0.314 radians at 0.4.
                    t[i] = t[i] + (float)((Math.PI / 4.0) * Math.Sin(W[i])) * SwimPwidthSwim;
                    r = r + x;
                }
            }
            else
            {
                for (i = 0; i <= State.BoneSwim; i++)
                {
                    W[i] = (float)((2.0 * Math.PI) * (CycleSwim + r / (State.PitchSwim * 4.0)));
                    s[i] = s[i] + (float)((Math.PI / 4.0) * Math.Sin(W[i])) * SwimPwidthSwim;
                    r = r + x;
                }
            }

            //共通の体の曲率
            for (i = 0; i <= State.BoneSwim; i++)
            {
                // Applied after the stored bend and the wave, so a BoneT of 0 holds that segment
                // straight.
                s[i] *= State.BoneT[i];
                t[i] *= State.BoneT[i];
            }

            //曲げ行列

            Matrix mtxBone;           //魚体行列
            // Joint chain from the origin toward -X; BoneSwim + 2 points, because each segment
            // adds its far end.
            Vector3[] vecBonePos = new Vector3[State.BoneSwim + 2];
            Vector3 s0v = new Vector3(-x, 0, 0);
            Vector3 bonePos;
            for (i = 0; i <= State.BoneSwim; i++)
            {
                // Yaw from the horizontal bend, roll from the vertical bend.
                mtxBone = Matrix.RotationYawPitchRoll(s[i], 0, t[i]);

                // The translation makes the segment's rest point (0.5 - x * i, 0, 0) land on joint
                // i after rotation, so the head end starts at the origin.
                bonePos = vecBonePos[i] - Vector3.TransformCoordinate(new Vector3(0.5f - x * i, 0, 0), mtxBone);
                //体骨行列
                SwimMatrix[i] = Matrix.Multiply(mtxBone, Matrix.Translation(bonePos));

                // Fin rows use the segment rotation with the joint moved by the fin offset; the
                // VFin row mirrors Z for the opposite fin.
                if (State.FinSwim)
                {
                    //水平ひれZ
                    SwimMatrix[i + (State.BoneSwim + 1)] = Matrix.Multiply(mtxBone, Matrix.Translation(bonePos + mFinUD[i]));

                    if (State.VFin == true)
                    {
                        //垂直ひれX
                        SwimMatrix[i + (State.BoneSwim + 1) * 2] = Matrix.Multiply(mtxBone, Matrix.Translation(bonePos + new Vector3(mFinUD[i].X, mFinUD[i].Y, -mFinUD[i].Z)));
                    }
                }

                // Next joint is one segment length along this segment's rotated -X.
                vecBonePos[i + 1] = vecBonePos[i] + Vector3.TransformCoordinate(s0v, mtxBone);
            }

            //口と目を決める   生物行列でずらすのはあとで
            float d1, d2;
            // Mouth X becomes a body fraction 0.5 - X, clamped to 0..1 and scaled to segments. X
            // 0.5 gives the head joint; X -0.5 gives 9 for 8 segments, pulled back to q 8 with d2
            // 1.
            d1 = -ActionQue.MouthPosition().X + 0.5f;
            if (d1 < 0) d1 = 0;
            if (d1 > 1.0f) d1 = 1.0f;
            d1 = d1 * (State.BoneSwim + 1);
            q = (int)(d1);

            if (q == (State.BoneSwim + 1)) q -= 1;
            d2 = d1 - q;
            vctMouth = Vector3.Lerp(vecBonePos[q], vecBonePos[q + 1], d2);
            // X is negated and Y, Z are the mouth offset minus the joint, giving the shift that
            // FrameCalc applies. The flutter phase is advanced after this.
            vctMouth = new Vector3(-vctMouth.X, (-ActionQue.MouthPosition().Y) - vctMouth.Y, (-ActionQue.MouthPosition().Z) - vctMouth.Z);


            //独立フラッタのひれ震え位相
            CycleFlut = Lib.ModPi(CycleFlut - (0.5f * State.PspeedFlut * StepTime) * 30);


        }


        //観賞魚ムービー

        internal void Cycle2D(float StepTime, float anmTime, bool boolLeft)
        {

            // The movie drives ActionQue by the given time instead of the running clock.
            ActionQue.CurrentTime = anmTime;

            //魚体が水平ポスチャで横に泳ぐときは振幅はうまいやり方ある
            int k;
            float sngPitchFinSave, sngPitchSwimSave;
            float SwimPitch = State.PitchSwim;   //計算用の周期
            float FinPitch = State.PitchFin;

            //ひれ位相準備
            if (State.FinSwim)
            {
                // Locks the two pitches to a whole-number ratio so both cycles repeat together.
                // Swim 0.5 and fin 0.2 give ToInt32(2.5) = 2 by round-half-to-even, so the fin
                // pitch becomes 0.25. Both phases start at half a pitch minus the time.
                if (FinPitch < SwimPitch)
                {
                    CycleSwim = (-StepTime + SwimPitch * 0.5f);
                    k = System.Convert.ToInt32(SwimPitch / FinPitch);
                    FinPitch = SwimPitch / k;
                    CycleFin = (-StepTime + FinPitch * 0.5f);
                }
                else
                {
                    CycleFin = (-StepTime + FinPitch * 0.5f);
                    k = System.Convert.ToInt32(FinPitch / SwimPitch);
                    SwimPitch = FinPitch / k;
                    CycleSwim = (-StepTime + SwimPitch * 0.5f);
                }
            }
            else
            {
                // Without fins only the swim phase is set. SwimGO then clears the bend and
                // restores the full amplitudes.
                CycleSwim = (-StepTime + SwimPitch * 0.5f); //中央から初めて
            }

            //曲げ
            SwimGO();


            //swiモード

            Vector3 v0, v1;
            float Offset;   //可変オフセット長

            // The two ends of the swim path are ± the mouth X scaled by body length.
            v0 = Vector3.Scale(new Vector3(ActionQue.MouthPosition().X, 0, 0), mFullLength);
            v1 = Vector3.Scale(new Vector3(-ActionQue.MouthPosition().X, 0, 0), mFullLength);

            // Depth of the sideways curve during a turn, larger for smaller underwater turn rates.
            Offset = conActionLanding / CommonState.TurnH[(int)Ecosphere.UnderWater] * mFullLength * 0.45f;

            float ang;
            float TurnS1, TurnS2;
            float StopTime;
            // Timeline: 0–1 at v0 facing 0, 1–2 turn to v1, 2–3 at v1 facing π, 3 and later turn
            // back.
            if (StepTime < 1)
            {   //移動
                plaPosition = v0;
                ang = 0.0f;
            }
            else if (StepTime < 2)
            {
                // The bend window grows from the head to the whole body by 1.5, then its start
                // moves back toward the tail, so the bend runs down the body.
                if (StepTime < 1.5)
                {
                    TurnS1 = 0.0f;
                    TurnS2 = 1 * (StepTime - 1) / 0.5f;
                }
                else
                {
                    TurnS1 = (float)(1 * ((StepTime - 1.5) / 0.5));
                    TurnS2 = 1;
                }

                if (boolLeft)
                {
                    SwimTurn(1.0f, TurnS1, TurnS2);
                }
                else
                {
                    SwimTurn(-1.0f, TurnS1, TurnS2);
                }
                // The amplitude falls to 0 when the window spans the whole body; the fin amplitude
                // takes the same factor a second time.
                SwimPwidthSwim *= 1 - (TurnS2 - TurnS1);
                SwimPwidthFin = SwimPwidthSwim * (1 - (TurnS2 - TurnS1));

                if (StepTime < 1.7f)
                {
                    // Eases the path fraction from 1 at time 1 to 0.15 at 1.7. After 1.25 a second
                    // cosine removes up to 0.15 more, reaching 0, and so v1, at time 2.
                    StopTime = (float)(((Math.Cos(Math.PI * (StepTime - 1) / 0.7) + 1.0) / 2.0 * (1 - 0.15 * 1) + 0.15 * 1));
                }
                else
                {
                    StopTime = 0.15f;
                }
                if (StepTime > 1.25f)
                {
                    StopTime = (float)(StopTime - (1 - Math.Cos(Math.PI / 2.0 * (StepTime - 1.25) / 0.75)) * 0.15);
                }
                plaPosition = Vector3.Lerp(v1, v0, StopTime);
                if (StepTime < 1.75f)
                {      //曲がりをつける
                    // The sideways offset is 0 at times 1 and 1.75 and -2 * Offset at 1.375.
                    plaPosition.Z = (float)(Offset * -(Math.Cos(Math.PI + Math.PI * 2 * (StepTime - 1) / 0.75) + 1));
                }

                // Turns from 0 to -π by 1.5, then holds π, the same heading.
                if (StepTime < CSPEEDMAX)
                {   //反転
                    ang = (float)(-Math.PI * (StepTime - 1) / 0.5);
                }
                else
                {
                    ang = (float)Math.PI;
                }
            }
            else if (StepTime < 3)
            {
                // Holds at v1 facing π.
                plaPosition = v1;
                ang = (float)Math.PI;
            }
            else
            {
                if (StepTime < 3.5f)
                {
                    TurnS1 = 0.0f;
                    TurnS2 = 1 * (StepTime - 3) / 0.5f;
                }
                else
                {
                    TurnS1 = 1 * (StepTime - 3.5f) / 0.5f;
                    TurnS2 = 1;
                }

                if (boolLeft)
                {
                    SwimTurn(1.0f, TurnS1, TurnS2);
                }
                else
                {
                    SwimTurn(-1.0f, TurnS1, TurnS2);
                }
                SwimPwidthSwim *= 1 - (TurnS2 - TurnS1);
                SwimPwidthFin = SwimPwidthSwim * (1 - (TurnS2 - TurnS1));


                // Same easing as the first turn, from v1 back to v0.
                if (StepTime < 3.7f)
                {
                    StopTime = (float)(((Math.Cos(Math.PI * (StepTime - 3) / 0.7) + 1.0) / 2.0 * 0.85 + 0.15));
                }
                else
                {
                    StopTime = 0.15f;
                }
                if (StepTime > 3.25f)
                {
                    StopTime = (float)(StopTime - (1 - Math.Cos(Math.PI / 2.0 * (StepTime - 3.25) / 0.75)) * 0.15);
                }
                plaPosition = Vector3.Lerp(v0, v1, StopTime);
                if (StepTime < 3.75f)
                {              //曲がりをつける
                    // Bulges to the opposite side from the first turn.
                    plaPosition.Z = (float)(Offset * (Math.Cos(Math.PI + Math.PI * 2 * (StepTime - 3) / 0.75) + 1));
                }

                // Turns from π back to 0 by 3.5.
                if (StepTime < 3.5f)
                {   //反転
                    ang = (float)(Math.PI - Math.PI * (StepTime - 3) / 0.5);
                }
                else
                {
                    ang = 0.0f;
                }
            }

            // Left mirrors the angle; right mirrors the sideways offset instead.
            if (boolLeft)
            {
                ang = -ang;
            }
            else
            {
                plaPosition.Z = -plaPosition.Z;
            }
            PostureMatrix = Matrix.RotationY(ang);

            //魚体サイクル
            int m1 = System.Convert.ToInt32((1.0f / CommonState.Speed[(int)EcosphereWhere] * State.PspeedFlut)); //魚体進行に対する比率
            // Whole flutter cycles per unit time, at least 1. The phase is then set from time
            // alone so the loop repeats.
            if (m1 == 0) m1 = 1;
            CycleFlut = Lib.ModPi((float)(-StepTime * m1 * Math.PI * 2.0));


            //計算用の周期に一時的に差し替える
            sngPitchSwimSave = State.PitchSwim;
            // The locked pitches are written into the shared State only for the Animation call.
            State.PitchSwim = SwimPitch;

            sngPitchFinSave = State.PitchFin;
            State.PitchFin = FinPitch;
            // A zero step skips movement and thinking but rebuilds the body from the phases and
            // bends set here, then the frame.
            Animation(0);

            //もどす
            State.PitchSwim = sngPitchSwimSave;
            // Restored right away; until then other instances sharing State see the temporary
            // pitches.
            State.PitchFin = sngPitchFinSave;
        }


        /// <summary>
        /// 体節初期化 fish_rst
        /// </summary>
        private void SwimGO()
        {

            //体節初期化
            for (int i = 0; i <= State.BoneSwim; i++)
            {
                // Clears the stored bend, so only SwimTurn and the swim wave shape the body.
                mBoneRH[i] = 0f;
                mBoneRV[i] = 0f;
            }
            SwimPwidthSwim = State.PwidthSwim;
            SwimPwidthFin = State.PwidthFin;

            //姿勢初期化
            AccelAngle.Y = 0.0f;
            // Zero turn rates keep BornAnimation from adding its own turn bend.
            AccelAngle.Z = 0.0f;
            AccelAngle.X = 0.0f;  //2.0.540

        }

        //体節カーブ  fish_cury
        private void SwimTurn(float Pow, float StartPT, float EndPt)
        {

            float x;
            float s;
            float v1, v2;
            float d = 0.0f;
            float pos = 0.0f;

            // The segment width is x and the bend per unit of window is s, signed by Pow.
            x = 1.0f / (State.BoneSwim + 1);
            s = Pow * CommonState.TurnH[(int)Ecosphere.UnderWater] * 5;

            // Each segment adds its overlap with the window [StartPT, EndPt], times s, to a
            // running total. Example with 8 segments, window 0 to 0.5 and s 1: segments 0–3 add
            // 1/9 each, segment 4 adds 1/18, and segments 5–8 keep -0.5.
            for (int i = 0; i <= State.BoneSwim; i++)
            {
                v1 = pos;
                v2 = pos + x;
                // Zero-width windows add nothing, and segments past the window keep the full
                // total.
                if (v2 >= StartPT && v1 <= EndPt)
                {         //Mainの1つ前対応 (2.0.552)
                    if ((v1 <= StartPT && StartPT <= v2))
                    {
                        v1 = StartPT;
                    }
                    if ((v1 <= EndPt && EndPt <= v2))
                    {
                        v2 = EndPt;
                    }

                    d -= (v2 - v1) * s;
                }
                // Every segment is overwritten, including those before the window, which get the
                // total so far.
                mBoneRH[i] = d;
                pos = pos + x;
            }

        }



        //観賞魚ムービー（クマノミ）
        internal void Cycle2D_ClownFish(float StepTime, bool boolLeft)
        {

            //独立生物計算のときは0から始めるが、クマノミの場合1秒=1フレームで補正

            ActionQue.CurrentTime = StepTime % 1.0f;

            //魚体が水平ポスチャで横に泳ぐときは振幅はうまいやり方ある
            int k;
            // q is first the path fraction and later saves PitchFin.
            float q, sngPitchSwimSave;
            float SwimPitch = State.PitchSwim;   //計算用の周期
            float FinPitch = State.PitchFin;

            //ひれ位相準備
            if (State.FinSwim)
            {
                if (FinPitch < SwimPitch)
                {
                    CycleSwim = (-StepTime + SwimPitch * 0.5f);
                    k = System.Convert.ToInt32(SwimPitch / FinPitch);
                    FinPitch = SwimPitch / k;
                    CycleFin = (-StepTime + FinPitch * 0.5f);
                }
                else
                {
                    CycleFin = (-StepTime + FinPitch * 0.5f);
                    k = System.Convert.ToInt32(FinPitch / SwimPitch);
                    SwimPitch = FinPitch / k;
                    CycleSwim = (-StepTime + SwimPitch * 0.5f);
                }
            }
            else
            {
                CycleSwim = (-StepTime + SwimPitch * 0.5f);         //中央から初めて
            }

            //曲げ
            SwimGO();


            //swiモード

            Vector3 v0, v1;

            v0 = Vector3.Scale(new Vector3(ActionQue.MouthPosition().X, 0, 0), mFullLength);
            v1 = Vector3.Scale(new Vector3(-ActionQue.MouthPosition().X, 0, 0), mFullLength);

            float ang;
            float TurnS1, TurnS2;

            // Timeline: 0–0.5 turn sideways, 0.5–1.5 hold at fraction 0.7, 1.5–2 turn back. Left
            // and right swap the path ends, the bend sign and the angle base.
            if (boolLeft)
            {    //左方向

                if (StepTime < 0.5)
                {
                    if (StepTime < 0.25)
                    {                     //0 ;(1/4周)
                        TurnS1 = 0.0f;
                        // The window grows until 0.25, then its start moves, with both scaled by
                        // conApproach.
                        TurnS2 = StepTime / conApproach;
                    }
                    else
                    {
                        TurnS1 = (StepTime - conApproach) / conApproach;
                        TurnS2 = 1.0f;
                    }

                    SwimTurn(-0.75f, TurnS1, TurnS2);

                    // Eases the path fraction from 1 (v0) at time 0 to 0.7 at 0.5.
                    q = (float)((Math.Cos(Math.PI * StepTime / 0.5) + 1.0) / 2.0 * 0.3 + 0.7);
                    plaPosition = Vector3.Lerp(v1, v0, q);
                    // Turns from 0 to -π/2 by 0.25, facing sideways.
                    if (StepTime < 0.25)
                    {                      //(1/4周)
                        //姿勢補正
                        ang = (float)(-Math.PI * StepTime * 2.0);
                    }
                    else
                    {
                        ang = (float)(-Math.PI / 2);
                    }

                }
                else if (StepTime < 1.5)
                {           //(1/4〜5/4)
                    //方向転換完成
                    q = 0.7f;
                    // Holds sideways at fraction 0.7.
                    plaPosition = Vector3.Lerp(v1, v0, q);
                    ang = (float)(-Math.PI / 2);
                }
                else
                {
                    if (StepTime < 1.75)
                    {                      //(5/4〜1)
                        TurnS1 = 0.0f;
                        // Counts from the 1.5 mark held by CSPEEDMAX.
                        TurnS2 = (StepTime - CSPEEDMAX) / conApproach;
                    }
                    else
                    {
                        TurnS1 = (StepTime - 1.75f) / conApproach;
                        TurnS2 = 1.0f;
                    }

                    SwimTurn(0.75f, TurnS1, TurnS2);

                    // Eases the fraction from 0.7 at 1.5 back to 1 at 2.
                    q = (float)(((Math.Cos(Math.PI * (2.0 - StepTime) / 0.5) + 1.0) / 2.0 * 0.3 + 0.7));
                    plaPosition = Vector3.Lerp(v1, v0, q);
                    if (StepTime < 1.75)
                    {   //左に方向転換
                        // Turns from -π/2 at 1.5 back to 0 at 1.75.
                        ang = (float)(-(Math.PI * (0.25 - (StepTime - 1.5)) * 2.0));
                    }
                    else
                    {
                        ang = 0;
                    }
                }
            }
            else
            {
                // Mirror of the left case with the path ends swapped and headings offset by π.
                if (StepTime < 0.5)
                {
                    if (StepTime < 0.25)
                    {                            //0
                        TurnS1 = 0;
                        TurnS2 = StepTime / conApproach;
                    }
                    else
                    {
                        TurnS1 = (StepTime - conApproach) / conApproach;
                        TurnS2 = 1.0f;
                    }

                    SwimTurn(0.75f, TurnS1, TurnS2);

                    q = (float)(((Math.Cos(Math.PI * StepTime / 0.5) + 1.0) / 2.0 * 0.3 + 0.7));
                    plaPosition = Vector3.Lerp(v0, v1, q);
                    if (StepTime < 0.25)
                    {                      //0
                        // Turns from π to 3π/2 by 0.25.
                        ang = (float)(Math.PI * StepTime * 2.0 + Math.PI);
                    }
                    else
                    {
                        ang = (float)(Math.PI / 2.0 * 3);
                    }
                }
                else if (StepTime < 1.5)
                {                 //0
                    //方向転換完成
                    q = 0.7f;
                    plaPosition = Vector3.Lerp(v0, v1, q);
                    ang = (float)(Math.PI / 2.0 * 3);
                }
                else
                {
                    if (StepTime < 1.75)
                    {                     //1
                        TurnS1 = 0;
                        TurnS2 = (StepTime - CSPEEDMAX) / conApproach;

                    }
                    else
                    {
                        TurnS1 = (StepTime - 1.75f) / conApproach;
                        TurnS2 = 1.0f;
                    }

                    SwimTurn(-0.75f, TurnS1, TurnS2);
                    q = (float)(((Math.Cos(Math.PI * (2.0 - StepTime) / 0.5) + 1.0) / 2.0 * 0.3 + 0.7));
                    plaPosition = Vector3.Lerp(v0, v1, q);
                    if (StepTime < 1.75)
                    {                        //1
                        // Turns from 3π/2 at 1.5 back to π at 1.75.
                        ang = (float)(Math.PI * (0.25 - (StepTime - 1.5)) * 2.0 + Math.PI);   //右に方向転換
                    }
                    else
                    {
                        ang = (float)Math.PI;
                    }

                }
            }
            PostureMatrix = Matrix.RotationY(ang);

            //魚体サイクル
            int m1 = System.Convert.ToInt32((1.0f / CommonState.Speed[(int)EcosphereWhere] * State.PspeedFlut));  //魚体進行に対する比率
            // At least one flutter cycle per unit time.
            if (m1 == 0) m1 = 1;
            CycleFlut = Lib.ModPi((float)(-StepTime * m1 * Math.PI * 2.0));


            //計算用の周期に一時的に差し替える
            sngPitchSwimSave = State.PitchSwim;
            State.PitchSwim = SwimPitch;

            // q is reused to save PitchFin for the restore after Animation(0).
            q = State.PitchFin;
            State.PitchFin = FinPitch;
            Animation(0);

            //もどす
            State.PitchSwim = sngPitchSwimSave;
            State.PitchFin = q;
        }

        //２次元モードアニメーション     nod39CAL踏襲　
        internal override void Animation2D(float StepTime, string AnimKind)
        {
            float anmTime;

            // Maps each kind to a point on the movie timeline; unknown kinds do nothing.
            switch (AnimKind)
            {
                case "Turnaround":
                    //反転 ムービー用反転
                    StepTime = StepTime * 4.0f;
                    // ×4 lets an input of 0–1 cover the whole 0–4 Cycle2D loop; the remainder
                    // drives the action clock.
                    anmTime = StepTime % 1.0f;

                    Cycle2D(StepTime, anmTime, true);

                    break;
                // Plays the loop from the start.
                case "Left": //左に泳ぐ
                    anmTime = StepTime % 1.0f;
                    Cycle2D(StepTime, anmTime, true);

                    break;
                case "Right": //右に泳ぐ
                    // Starts at 2, the stretch held at v1.
                    StepTime = StepTime + 2.0f;
                    anmTime = StepTime % 1.0f;
                    Cycle2D(StepTime, anmTime, true);

                    break;
                // Same start as Right, with the action clock fixed at 0.5.
                case "OpenMouthed": //口開けアニメーション
                    StepTime = StepTime + 2.0f;
                    anmTime = 0.5f;
                    Cycle2D(StepTime, anmTime, true);
                    break;
                // ×2 maps an input of 0–1 onto the 0–2 clown-fish script.
                case "TurnRightStop":
                    StepTime *= 2.0f;
                    Cycle2D_ClownFish(StepTime, true);
                    break;

                case "TurnLeftStop":
                    StepTime *= 2.0f;
                    Cycle2D_ClownFish(StepTime, false);
                    break;
            }
        }

    }
}
