/*
 * Represents one life form whose shape lives in a graphics panel, built by a program interpreter
 * held in the shared LadyState. A new instance gets a random size in CreateLife. Run then has the
 * interpreter build the geometry, or copies it from the group's first life when clones are used.
 * ScalUpdate, FrameCalc and Animation then derive the bounds, world frame and obstacle capsule.
 * Each frame, FrameMove may fire the interpreter's timer event, then thinks and animates.
 * GetDiameter uses the capsule to push nearby lives away. EggFileSave/EggFileOpen and
 * GrapSave/GrapOpen are paired readers and writers whose field order must stay identical.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    public class clsLady : clsLife
    {
        public const int LBACK = 400;

        /// <summary>
        /// LadyState is a class, so the copy constructor shares one instance between the original
        /// and every copy, and a change to it is seen by all of them.
        /// </summary>
        public LadyState State;

        //非保存
        public Matrix mtxSouth;
        internal int intTimeSub;

        //通常記録されるデータ
        internal float AnimationTime = 0;
        internal float PassTimer = 0;

        // ヴァーテックスデータ
        private ladyInterpreter.keepParams keep;
        protected ladyGraphicsPanel ladyGrap;
        public int[] EcolayerCt = new int[3];

        /// <summary>
        /// mvctObsA/mvctObsB are the obstacle capsule's axis ends in model space, mObsA/mObsB the
        /// same points in world space after FrameCalc, and mObsR its radius.
        /// </summary>
        Vector3 mvctObsA;
        Vector3 mvctObsB;
        float mObsR;
        Vector3 mObsA;
        Vector3 mObsB;
        public bool boolZSorted = false;

        //生成や消滅の制御
        internal clsLady(clsCore Core, BinaryReader fr)
            : base(Core, fr)
        {
            State = new LadyState();

            //基本形態データの展開
            Arg0 = fr.ReadSingle();
            Arg1 = fr.ReadSingle();
            Arg2 = fr.ReadSingle();
            State.LifeFileOpen(fr);
        }

        /// <summary>
        /// The original's BoolMain and Arg properties return its panel's values when it has a
        /// panel, so the new panel starts with the same args before Initialize builds it.
        /// </summary>
        internal clsLady(clsCore Core, lifPrimitives LPrms, clsLady orgLady)
            : base(Core, LPrms, orgLady)
        {
            //基本形態データのコピー
            State = orgLady.State;

            //ヴァーテックスデータの初期化
            ladyGrap = new ladyGraphicsPanel();
            ladyGrap.boolMain = orgLady.BoolMain;
            ladyGrap.arg0 = orgLady.Arg0;
            ladyGrap.arg1 = orgLady.Arg1;
            ladyGrap.arg2 = orgLady.Arg2;
            ladyGrap.Initialize(this, mCore.ALifeShader);
        }

        public override void CreateLife(Vector3 vecPosition, bool boolInitPositionY)
        {
            // The two uniform draws sum to [0,2) with mean 1. For example, egyRndSize 0.2 and a
            // sum of 1.5 give 0.3 + 0.8 = 1.1, so the length is 1.1 × RealSize × MeterScale.
            float sngLength = (float)(CommonState.RealSize * ((mCore.Rnd.NextDouble() + mCore.Rnd.NextDouble()) * lifPrms.egyRndSize + (1f - lifPrms.egyRndSize))) * mCore.MeterScale;

            // Top comes out equal to sngLength. For example, HeightAverage 140 and length 280 give
            // Scale 2, Top 280 and Bottom 2.5 × 2 = 5.
            float Scale = sngLength / State.HeightAverage;
            Top = State.HeightAverage * Scale;
            Bottom = State.BtmAdjust * Scale;

            CreateLife(vecPosition, sngLength, boolInitPositionY);
            Run(boolInitPositionY);
        }

        public override void CreateLife(Vector3 vecPosition, float sngLength, bool boolInitPositionY)
        {
            base.CreateLife(vecPosition, sngLength, boolInitPositionY);

            // A position with negative Y gets the mirrored orientation.
            if (plaPosition.Y >= 0)
            {
                mtxSouth = Matrix.Identity;
            }
            else
            {
                mtxSouth = Matrix.Identity;
                mtxSouth.M11 = -1.0f;
                mtxSouth.M33 = -1.0f;
            }
        }

        // デストラクタ
        public override void DeleteLife()
        {
            base.DeleteLife();
            Dispose();
        }

        public void DeleteParts(int PartsID)
        {
            ladyGrap.DeleteParts(PartsID);
        }

        /// <summary>
        /// In a clone group the panel is disposed only when LifeCount reads 1. Non-clones always
        /// dispose their own panel.
        /// </summary>
        public void Dispose()
        {
            if (!lifPrms.boolClone || lifPrms.LifeCount == 1)
            {
                ladyGrap.Dispose();
            }
        }

        /// <summary>
        /// mFullLength is stored per unit of HeightAverage: setting 280 with HeightAverage 140
        /// stores 2, and reading returns 280 again.
        /// </summary>
        public override float FullLength
        {
            // 取得
            get
            {
                return mFullLength * State.HeightAverage;
            }

            // 設定
            set
            {
                mFullLength = value / State.HeightAverage;
                ScalUpdate();
            }
        }

        /// <summary>
        /// SizeMax becomes the largest scaled extent of the panel's bounding box. Zero means the
        /// panel has no geometry, and HeightAverage is used instead. Example: a box 100 tall with
        /// ScaleY 1 and mFullLength 2 gives a radius of 100 × 2 / 1.5 ≈ 133.3.
        /// </summary>
        protected override void ScalUpdate()
        {
            Vector3 v = ladyGrap.SizeMax - ladyGrap.SizeMin;
            float SizeMax = v.X * ScaleX;
            if (SizeMax < v.Y * ScaleY) SizeMax = v.Y * ScaleY;
            if (SizeMax < v.Z * ScaleZ) SizeMax = v.Z * ScaleZ;

            mtxScale = Matrix.Scaling(mFullLength * ScaleX, mFullLength * ScaleY, mFullLength * ScaleZ);
            if (SizeMax == 0) //抜け殻npcVG③
            {
                SizeMax = State.HeightAverage * ScaleY;
                Top = State.HeightAverage * mFullLength;
                mBoundingCenter = new Vector3(0, State.HeightAverage * 0.5f, 0);
            }
            else
            {
                Top = ladyGrap.SizeMax.Y * mFullLength;
                mBoundingCenter = Vector3.Scale(ladyGrap.SizeMax + ladyGrap.SizeMin, 0.5f);
            }
            Bottom = State.BtmAdjust * mFullLength;

            // Keeps Top above Bottom even when a tiny or empty shape would put it lower.
            if (Bottom > Top) Top = Bottom + 0.001f;
            NewPosRadius(Center, SizeMax * mFullLength / 1.5f);

            SetObstacleSize();
        }

        /// <summary>
        /// Reads exactly what EggFileSave writes, in the same order, after the base data.
        /// </summary>
        internal override void EggFileOpen(BinaryReader r)
        {
            base.EggFileOpen(r);
            mtxSouth = Matrix.Identity;
            mtxSouth.M11 = r.ReadSingle();
            mtxSouth.M33 = r.ReadSingle();
            ladyGrap.BaseSeed = r.ReadInt32();
            intTimeSub = r.ReadInt32();
            AnimationTime = r.ReadSingle();
            PassTimer = r.ReadSingle();
        }

        internal override void EggFileSave(BinaryWriter w)
        {
            base.EggFileSave(w);
            w.Write(mtxSouth.M11);
            w.Write(mtxSouth.M33);
            w.Write(ladyGrap.BaseSeed);
            w.Write(intTimeSub);
            w.Write(AnimationTime);
            w.Write(PassTimer);
        }

        /// <summary>
        /// Reads five header values, then the interpreter's kept state when AnimationTime is
        /// non-zero, then panel detail when SaveDetail is set; this mirrors GrapSave. Non-clones
        /// and the group's first life rebuild the geometry. Other clones copy it from life 0, so
        /// life 0 must be loaded first.
        /// </summary>
        public void GrapOpen(BinaryReader r)
        {
            FrameCalc();

            //基本因子
            keep.boolMain = r.ReadBoolean();
            keep.AnimationTime = r.ReadSingle();
            keep.Arg0 = r.ReadSingle();
            keep.Arg1 = r.ReadSingle();
            keep.Arg2 = r.ReadSingle();

            ladyGrap.AnimationTime = keep.AnimationTime;
            ladyGrap.boolMain = keep.boolMain;
            ladyGrap.arg0 = keep.Arg0;
            ladyGrap.arg1 = keep.Arg1;
            ladyGrap.arg2 = keep.Arg2;

            //ヴァーテックス
            if (!lifPrms.boolClone || lifPrms.Life(0) == this)
            {
                // With a timer, the saved interpreter sub-state is restored, the base is cleared
                // with the stored seed and the timer event replayed. Without one, the whole
                // program is rerun from BaseSeed.
                if (keep.AnimationTime != 0)
                {
                    State.ladyInter.InitGenSub(ladyGrap);
                    ladyGrap.genSub.OpenKeep(r, ref keep.Params);
                    ladyGrap.BaseClear(ladyGrap.BaseSeed);
                    State.ladyInter.TimerEventProcessor(ladyGrap);
                }
                else
                {
                    State.ladyInter.Run(ladyGrap.BaseSeed, ladyGrap, ref keep);
                }
                if (SaveDetail) ladyGrap.FileOpen(r);
            }

            //クローンだった場合のコピー処理
            if (lifPrms.boolClone && lifPrms.Life(0) != this) ladyGrap.Clone(lifPrms.LifeLady(0).ladyGrap);

            ScalUpdate();
        }

        /// <summary>
        /// Only the life that owns the geometry writes vertex data; clones write the header alone,
        /// matching what GrapOpen reads back for them.
        /// </summary>
        public void GrapSave(BinaryWriter w)
        {
            //基本因子
            w.Write(keep.boolMain);
            w.Write(keep.AnimationTime);
            w.Write(keep.Arg0);
            w.Write(keep.Arg1);
            w.Write(keep.Arg2);

            //ヴァーテックス
            if (!lifPrms.boolClone || lifPrms.Life(0) == this)
            {
                if (keep.AnimationTime != 0)
                {
                    ladyGrap.genSub.SaveKeep(w, keep.Params);
                }
                if (SaveDetail) ladyGrap.FileSave(w);
            }
        }

        //描画
        public override Matrix SelectFrame
        {
            get
            {
                // Maps a unit box onto the panel bounds. For example, min (-1,0,-1) and max
                // (1,4,1) give scale (2,4,2) and translation (0,2,0), then the lady's Frame is
                // applied.
                Vector3 vecPos = (ladyGrap.SizeMax + ladyGrap.SizeMin) * 0.5f;
                Vector3 vecSize = ladyGrap.SizeMax - ladyGrap.SizeMin;
                return Matrix.Scaling(vecSize) * Matrix.Translation(vecPos) * Frame;
            }
        }

        public void LadyRun(int intMain)
        {
            // 0 selects main, any other value clears it.
            ladyGrap.boolMain = intMain == 0;
            Run(false);
        }

        private void Run(bool boolInitPositionY)
        {
            // The interpreter runs with seed 0 here, while GrapOpen uses the stored BaseSeed.
            if (!lifPrms.boolClone || lifPrms.Life(0) == this)
            {
                State.ladyInter.Run(0, ladyGrap, ref keep);
            }

            //クローンだった場合のコピー処理
            if (lifPrms.boolClone && lifPrms.Life(0) != this) ladyGrap.Clone(lifPrms.LifeLady(0).ladyGrap);

            // Bounds must be updated before FrameCalc because FrameCalc uses mBoundingCenter and
            // the obstacle points set by ScalUpdate.
            UpdataAll(boolInitPositionY);
        }

        private void UpdataAll(bool boolInitPositionY)
        {
            ScalUpdate();
            FrameCalc();
            Animation(0);
        }

        public int BaseSeed { get { return ladyGrap.BaseSeed; } }

        public override bool BoolMain
        {
            get
            {
                // Before a panel exists (the file constructor), values go to the base class;
                // afterwards they go to the panel. Arg, Arg0, Arg1 and Arg2 follow the same rule.
                if (ladyGrap == null) return base.BoolMain;
                else return ladyGrap.boolMain;
            }
            set
            {
                if (ladyGrap == null) base.BoolMain = value;
                else ladyGrap.boolMain = value;
            }
        }

        public override Vector3 Arg
        {
            get
            {
                if (ladyGrap == null) return base.Arg;
                else return new Vector3(ladyGrap.arg0, ladyGrap.arg1, ladyGrap.arg2);
            }
            set
            {
                if (ladyGrap == null) base.Arg = value;
                else
                {
                    ladyGrap.arg0 = value.X;
                    ladyGrap.arg1 = value.Y;
                    ladyGrap.arg2 = value.Z;
                }
            }
        }

        public override float Arg0
        {
            get
            {
                if (ladyGrap == null) return base.Arg0;
                else return ladyGrap.arg0;
            }
            set
            {
                if (ladyGrap == null) base.Arg0 = value;
                else ladyGrap.arg0 = value;
            }
        }

        public override float Arg1
        {
            get
            {
                if (ladyGrap == null) return base.Arg1;
                else return ladyGrap.arg1;
            }
            set
            {
                if (ladyGrap == null) base.Arg1 = value;
                else ladyGrap.arg1 = value;
            }
        }

        public override float Arg2
        {
            get
            {
                if (ladyGrap == null) return base.Arg2;
                else return ladyGrap.arg2;
            }
            set
            {
                if (ladyGrap == null) base.Arg2 = value;
                else ladyGrap.arg2 = value;
            }
        }

        public void ResetAnimation()
        {
            ladyGrap.ResetAnimation();
        }

        public void StopProgram()
        {
            State.ladyInter.StopProgram();
        }

        public System.Drawing.Color BackColor { get { return ladyGrap.BackColor; } }

        public Lib.PartsPoint Nectar(int Index)
        {
            return ladyGrap.Nectar(Index);
        }

        /// <summary>
        /// The capsule axis runs vertically through the box's XZ centre from its lowest to its
        /// highest Y. The 0.001 keeps the axis from having zero length, which GetDiameter divides
        /// by. Radius example: half-extents X 2 and Z 4 with unit scales give 3, and mFullLength 2
        /// makes it 6.
        /// </summary>
        private void SetObstacleSize()
        {
            mvctObsA.X = (ladyGrap.SizeMin.X + ladyGrap.SizeMax.X) / 2;
            mvctObsA.Z = (ladyGrap.SizeMin.Z + ladyGrap.SizeMax.Z) / 2;
            mvctObsA.Y = ladyGrap.SizeMin.Y;
            mvctObsB = mvctObsA;
            mvctObsB.Y = ladyGrap.SizeMax.Y;
            if (mvctObsA.Y == mvctObsB.Y) mvctObsB.Y = mvctObsA.Y + 0.001f;

            mObsR = ((ladyGrap.SizeMax.X - mvctObsA.X) * ScaleX + (ladyGrap.SizeMax.Z - mvctObsA.Z) * ScaleZ) / 2;
            if (mObsR == 0) mObsR = 0.001f;
            mObsR *= mFullLength;
        }

        /// <summary>
        /// Tests the other life's sphere against this capsule, using the world points from the last
        /// FrameCalc. If the centre projects beyond end A or end B, the distance to that end is
        /// used; otherwise the distance to the axis is used. On overlap, vecAvoid points from the
        /// capsule toward the life with the overlap as its length. Example: radii 6 and 2 with the
        /// centre 5 from the axis give a push of 3. vecAvoid is left unchanged when false is
        /// returned.
        /// </summary>
        public bool GetDiameter(clsLife Life, ref Vector3 vecAvoid)
        {
            //衝突判定中かもしれないのでカレントの物を使うと話がおかしくなる
            float fv;
            float sngOverlap;
            Vector3 v = mObsB - mObsA;
            Vector3 v2 = Life.Center - mObsA;
            fv = Vector3.Dot(v, v2);

            if (fv < 0)
            {
                sngOverlap = mObsR + Life.Radius - v2.Length();
                if (sngOverlap > 0)
                {
                    vecAvoid = Vector3.Scale(Vector3.Normalize(v2), sngOverlap);
                    return true;
                }
                else
                    return false;
            }

            v = mObsA - mObsB;
            v2 = Life.Center - mObsB;
            fv = Vector3.Dot(v, v2);

            if (fv < 0)
            {
                sngOverlap = mObsR + Life.Radius - v2.Length();
                if (sngOverlap > 0)
                {
                    vecAvoid = Vector3.Scale(Vector3.Normalize(v2), sngOverlap);
                    return true;
                }
                else
                    return false;
            }

            // Pythagoras: squared distance to B minus the squared projection onto the axis leaves
            // the squared distance from the axis.
            float d = (float)System.Math.Sqrt(v2.LengthSq() - fv * fv / v.LengthSq());
            sngOverlap = mObsR + Life.Radius - d;
            if (sngOverlap > 0)
            {
                v.Normalize();
                // Removes the axial part of v2, so the push is perpendicular to the capsule.
                Vector3 v3 = v2 - Vector3.Dot(v2, v) * v;
                vecAvoid = Vector3.Scale(Vector3.Normalize(v3), sngOverlap);
                return true;
            }
            else
                return false;
        }

        public override int PartsCount { get { return ladyGrap.NectarCount; } }

        public override int PartsIDCheck(int PartsID)
        {
            // Skips nectars whose Index is negative and returns the first usable id at or after
            // PartsID, or PartsCount if none remains. Example: with 3 nectars where id 1 has Index
            // -1, input 1 returns 2. An input already at or past PartsCount comes back unchanged.
            if (PartsID < PartsCount) while (Nectar(PartsID).Index < 0) { PartsID++; if (PartsID >= PartsCount) break; };
            return PartsID;
        }


        //ネクターの残数チェック
        public int PartsRemain { get { return ladyGrap.NectarRemain; } }

        public int SeparatorRemain { get { return ladyGrap.SeparatorRemain; } }

        internal override void FrameMove(float StepTime)
        {
            //動作タイマー
            if (AnimationTime != 0)
            {
                // Example: AnimationTime 0.5, PassTimer 0.4 and a step of 0.2 give 0.6, so the
                // event fires and PassTimer keeps 0.1. At most one event fires per frame, even if
                // the step spans several periods.
                if (AnimationTime > 0)
                {
                    PassTimer += StepTime;
                    if (PassTimer > AnimationTime)
                    {
                        PassTimer -= AnimationTime;
                        State.ladyInter.GeneralKeep(ladyGrap, ref keep);
                        State.ladyInter.TimerEventProcessor(ladyGrap);

                        ScalUpdate();
                    }
                }
                else
                {
                    // PassTimer is not advanced in this branch, so the single event fires only
                    // when PassTimer is already positive, for example as restored by EggFileOpen.
                    if (PassTimer > 0)
                    {
                        PassTimer = 0;
                        State.ladyInter.GeneralKeep(ladyGrap, ref keep);
                        State.ladyInter.TimerEventProcessor(ladyGrap);

                        ScalUpdate();
                    }
                }
            }
            FrameMoveInit();

            Think(StepTime);
            Animation(StepTime);
        }

        /// <summary>
        /// In a clone group only life 0 animates the geometry. Other lives animate on the initial
        /// zero step, when drawing was requested, or when culling of animation is off.
        /// VisibleRequest is cleared after every call, so it must be set again each frame.
        /// </summary>
        protected override void Animation(float StepTime)
        {
            //クローン生命体の場合、メインでのVertexCalcの後、FrameCalcが２回呼ばれ
            //それがシェルタとの接触計算に使われるので、めんどうくさいけどこの処理が必要
            if (lifPrms.boolClone)
            {
                if (lifPrms.Life(0) == this)
                {
                    ladyGrap.Animation(StepTime);
                }
            }
            else if (StepTime == 0 || VisibleRequest || !lifPrms.boolCullingAnimation)
            {
                ladyGrap.Animation(StepTime);
            }
            VisibleRequest = false;

            if (StepTime != 0) AnimationObject(StepTime);

            // Moves the body before FrameCalc so the new frame and obstacle points use the updated
            // position.
            SendMessage(mCore.PositionMove(this, StepTime, CommonState.Physical));

            FrameCalc();
        }

        /// <summary>
        /// LoopShiftCheck runs first so a wrapped position is what the frame is built from. Rows
        /// multiply scale, then posture, then translation, so scaling happens in model space.
        /// </summary>
        internal override void FrameCalc()
        {
            mCore.LoopShiftCheck(this);

            Matrix mtxScaleRotate = mtxScale * PostureMatrix;
            Frame = mtxScaleRotate * Matrix.Translation(plaPosition);
            mObsA = Vector3.TransformCoordinate(mvctObsA, Frame);
            mObsB = Vector3.TransformCoordinate(mvctObsB, Frame);

            // The bounding centre is scaled and rotated like the model, then offset by the
            // position, which keeps the bounds centred on the shape.
            NewPos(Vector3.TransformCoordinate(mBoundingCenter, mtxScaleRotate) + plaPosition);
        }

        public void RenderModel(Ecolayer Where)
        {
            ladyGrap.Render(Where);
        }

        public void RenderSeparated(Ecolayer Where)
        {
            ladyGrap.RenderSeparated(Where);
        }

        public void SeparatorVisibleCheck()
        {
            ladyGrap.SeparatorVisibleCheck();
        }

        internal override void SetPosition(Vector3 value, int NectarID)
        {
            // Moves the whole body so that the chosen nectar lands on value: the body shifts by
            // the gap between value and the nectar's current position. An id at or past
            // NectarCount leaves the position unchanged.
            if (NectarID != -1)
            {
                if (NectarID < ladyGrap.NectarCount)
                {
                    Vector3 v = value - ladyGrap.Nectar(NectarID).Position;
                    base.SetPosition(plaPosition + v, NectarID);
                }
            }
            else
            {
                base.SetPosition(value, -1);
            }
        }

        //捕食を認めるネクターのFoodChainを返す
        internal int NectarFoodChain(int NectarID)
        {
            // An id at or past NectarCount gives FoodChain 0.
            if (NectarID < ladyGrap.NectarCount)
                return ladyGrap.Nectar(NectarID).FoodChain;
            else
                return 0;
        }

        internal override Vector3 GetPosition(int NectarID)
        {
            if (NectarID != -1)
            {
                // An id of -1, or one at or past NectarCount, falls back to the body position;
                // GetUpward falls back to Upward in the same way.
                if (NectarID < ladyGrap.NectarCount)
                    return ladyGrap.Nectar(NectarID).Position;
                else
                    return plaPosition;
            }
            else
            {
                return plaPosition;
            }
        }

        internal override Vector3 GetUpward(int NectarID)
        {
            if (NectarID != -1)
            {
                if (NectarID < ladyGrap.NectarCount)
                    return Vector3.Normalize(ladyGrap.Nectar(NectarID).Direction);
                else
                    return Upward;
            }
            else
            {
                return Upward;
            }
        }

        /// <summary>
        /// Per-species shape settings and the interpreter that builds every lady of that species.
        /// </summary>
        public class LadyState
        {
            /// <summary>
            /// Divisor in CreateLife and FullLength, so it must not be zero.
            /// </summary>
            public float HeightAverage = 140;	//生命体平均身長
            public float BtmAdjust = 2.5f;		//生命体調整値
            public int VertexSize = 5000;
            public bool WhipMode;
            public bool SimpleWind;
            public bool FreeVertex;
            public bool TransparentOrderMode;
            internal ladyInterpreter ladyInter;

            //ダウンロードに含まれるファイル群から
            public void LifeFileOpen(BinaryReader fr)
            {
                HeightAverage = fr.ReadSingle();
                BtmAdjust = fr.ReadSingle();
                VertexSize = fr.ReadInt32();
                WhipMode = fr.ReadBoolean();
                SimpleWind = fr.ReadBoolean();
                FreeVertex = fr.ReadBoolean();
                TransparentOrderMode = fr.ReadBoolean();

                ladyInter = new ladyInterpreter();
                ladyInter.Load(fr);
            }

            /// <summary>
            /// Writes the seven settings in LifeFileOpen's order. The interpreter that LifeFileOpen
            /// loads after them is not written here.
            /// </summary>
            public void LifeFileSave(BinaryWriter sw)
            {
                sw.Write(HeightAverage);
                sw.Write(BtmAdjust);
                sw.Write(VertexSize);
                sw.Write(WhipMode);
                sw.Write(SimpleWind);
                sw.Write(FreeVertex);
                sw.Write(TransparentOrderMode);
            }
        }
    }
}
