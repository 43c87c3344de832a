/*
 * Holds the drawing and environment state for one organism's command-driven geometry. A
 * turtle-like Base state (position, rotation, scale, pen colour, level) is changed by the cmd*
 * methods and rotation properties, and axisSet rebuilds BaseMatrixCmd after each rotation or scale
 * change. The constructor fills two dispatch tables that map each DrawType to a draw or animate
 * handler. Initialize must run before most members, because it wires the lady, core and DrawCmd
 * that the pass-through properties read. Environment queries have two sources: preview mode
 * (boolPony) reads this panel's own Setting fields and LightDirection, while world mode reads the
 * lady's cell, frame and sun. The Real* variants switch to a separator command at mRealIndex when
 * it is apart, and cache sun values until SkipReset or SkipResetSepa clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using Planet;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

using static Planet.Lib;

namespace Planet.ALife {
    public partial class ladyGraphicsPanel {
        protected const int MAXPOINT = 800;
        protected const int MAXSCALE = 20;

        /// <summary>
        /// Initialize assigns mState, mLady, mPrms and mALife from the lady passed to it, and
        /// InitializeGraphics assigns mDX; the pass-through properties below depend on these being
        /// set first.
        /// </summary>
        protected clsLady.LadyState mState;
        internal ladySub genSub;
        protected clsALife mALife;
        protected clsLady mLady;
        protected lifPrimitives mPrms;
        protected ALifeEffect mDX;

        protected int mCommandIndex;
        /// <summary>
        /// boolColor is true when the flag was set explicitly or when the command being processed
        /// is the selected one. With the default of -1, only the explicit flag counts, as long as
        /// mCommandIndex never holds -1.
        /// </summary>
        protected int mSelectCommandIndex = -1;
        private bool mboolColor;

        protected bool boolColor {
            get { return mboolColor || mSelectCommandIndex == mCommandIndex; }
            set { mboolColor = value; }
        }

        /// <summary>
        /// This reference is shared by Clone, so panels cloned from one root all work on the same
        /// command list.
        /// </summary>
        protected DrawCommand DrawCmd;


        /// <summary>
        /// NectarCount, NectarRemain and SeparatorRemain read straight from DrawCmd, so they can
        /// only be used after Initialize or Clone has assigned it.
        /// </summary>
        public int NectarCount {
            get { return DrawCmd.NectarCount; }
        }
        public int NectarRemain {
            get { return DrawCmd.NectarRemain; }
        }
        public int SeparatorRemain {
            get { return DrawCmd.SeparatorRemain; }
        }

        public int BaseSeed;
        public bool penIsDown = true;
        public bool progressIsShowing = true;
        public bool boolMain;

        public float arg0, arg1, arg2;
        internal clsLady Lady {
            get { return mLady; }
        }
        internal int intTimeSub {
            get { return mLady.intTimeSub; }
            set { mLady.intTimeSub = value; }
        }
        /// <summary>
        /// Outside preview mode, a running animation (nonzero time) that is set back to zero sends
        /// one TERMINATED message before the value is stored. Setting zero when the time is already
        /// zero sends nothing.
        /// </summary>
        internal float AnimationTime {
            get { return mLady.AnimationTime; }
            set {
                if (!boolPony && mLady.AnimationTime != 0f && value == 0f) {
                    mALife.SendMessageID(owlMsg.TERMINATED, mPrms.ID, mLady.ID, -1, mPrms.ID, mLady.ID, -1);
                }
                mLady.AnimationTime = value; }
        }
        internal float PassTimer {
            get { return mLady.PassTimer; }
            set { mLady.PassTimer = value; }
        }

        public Color BackColor;
        public Color LightDiffuse;
        public Vector3 LightDirection;
        public float LightAmbient;

        /// <summary>
        /// Only the command list is taken from Root; base position, lighting and environment
        /// settings keep whatever this panel already holds.
        /// </summary>
        public void Clone(ladyGraphicsPanel Root) {
            DrawCmd = Root.DrawCmd;
        }

        public Color Draftcolor;

        private ColorValue mSunDiffuse;

        /// <summary>
        /// Environment queries use these values instead of the lady's cell only while boolPony is
        /// set. SettingLatitude starts at 35 and stands in for the degree value that Latitude
        /// returns in world mode.
        /// </summary>
        public float SettingTemperature;
        public float SettingRain;
        public float SettingSnow;
        public float SettingLatitude = 35;

        /// <summary>
        /// Wind, ground height, water height and ground normal read and write the shared core
        /// directly, so a change here is seen by anything else using that core.
        /// </summary>
        public clsWind Wind {
            get { return mALife.Core.AddedWind; }
        }

        public float SettingGroundHeight {
            get { return mALife.Core.SettingGroundHeight; }
            set { mALife.Core.SettingGroundHeight = value; }
        }

        public float SettingWaterHeight {
            get { return mALife.Core.SettingWaterHeight; }
            set { mALife.Core.SettingWaterHeight = value; }
        }

        /// <summary>
        /// Builds an orientation frame whose first row points along the upward side of the ground
        /// normal, since the normal is negated before VectorToMatrix negates it again.
        /// </summary>
        public Matrix MatrixGroundNormal {
            get { return VectorToMatrix(-mALife.Core.SettingGroundNormal); }
        }
        public Vector3 SettingGroundNormal {
            get { return mALife.Core.SettingGroundNormal; }
            set { mALife.Core.SettingGroundNormal = value; }
        }

        /// <summary>
        /// In transparent order mode, drawing runs in two passes. The opaque pass (mTransparentDraw
        /// false) skips materials with nonzero transparency, and the transparent pass skips opaque
        /// materials and null materials. For example, a null material is drawn in the opaque pass
        /// but skipped in the transparent one. Outside order mode, nothing is skipped.
        /// </summary>
        public bool OrderSkip(PrimMaterial Mat) {
            if (mTransparentOrderMode) {
                if (!mTransparentDraw) {
                    if (Mat != null && Mat.Transparency != 0)
                        return true;
                }
                else {
                    if (Mat != null) {
                        if (Mat.Transparency == 0) return true;
                    }
                    else {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A dial of -1 and a zero vector are the "not yet computed" markers for the sunDial and
        /// sunX/Y/Z caches. Resetting them forces the next read to recompute from the lady.
        /// </summary>
        public void SkipReset() {
            mSunDial = -1;
            mSun = new Vector3(0, 0, 0);
        }
        /// <summary>
        /// Also clears the separator caches behind RealSunX/Y/Z and RealSunDial. Call it whenever
        /// mRealIndex or the separator's position changes, because those caches are not tied to a
        /// particular command.
        /// </summary>
        public void SkipResetSepa() {
            mSunDial = -1;
            mSun = new Vector3(0, 0, 0);

            mSepaSunDial = -1;
            mSepaSun = new Vector3(0, 0, 0);
        }

        /// <summary>
        /// When boolPony is set, the environment queries below use the Setting fields and
        /// LightDirection, and Height and Depth skip the lady's frame and scale.
        /// </summary>
        protected bool mboolPreview;
        public bool boolPony;
        public Ecosphere EcospherePony;
        protected float mStepTime;

        /// <summary>
        /// Transforms the base position by the top of the command matrix stack. In preview mode,
        /// the result is its Y minus the ground height. In world mode, the lady's Frame is also
        /// applied and the core's height is divided by the lady's Y scale (M22) to give local
        /// units; for example, a core height of 4 with M22 of 2 returns 2.
        /// </summary>
        public float Height {
            get {
                Vector3 Pos;
                if (boolPony) {
                    Pos = Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top);
                    return Pos.Y - mALife.Core.SettingGroundHeight;
                }
                else {
                    Pos = Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top * mLady.Frame);
                    return mALife.Core.GetHeight(Pos) / mLady.mtxScale.M22;
                }
            }
        }
        public float Depth {
            get {
                Vector3 Pos;
                if (boolPony) {
                    Pos = Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top);
                    return mALife.Core.SettingWaterHeight - Pos.Y;
                }
                else {
                    Pos = Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top * mLady.Frame);
                    float ret = mALife.Core.GetDepth(Pos);
                    // -1000 comes back from GetDepth as a marker and is returned unscaled.
                    // Dividing it by a scale of 2 would give -500, which a caller could not
                    // recognise.
                    if (ret == -1000) return ret;
                    return ret / mLady.mtxScale.M22;
                }
            }
        }
        /// <summary>
        /// Returns the ecosphere as an int, taken from EcospherePony in preview mode and from the
        /// lady otherwise.
        /// </summary>
        public int Where {
            get {
                if (boolPony) {
                    return (int)EcospherePony;
                }
                return (int)mLady.EcosphereWhere;
            }
        }

        /// <summary>
        /// mRealIndex selects the command that the Real* properties inspect. mRealPosition is used
        /// as it is, with no matrix applied, in the place where Height and Depth use their
        /// transformed position.
        /// </summary>
        protected int mRealIndex;
        protected Vector3 mRealPosition;
        protected int mFlexorIndex;
        protected int mNectarIndex;
        protected float mSepaWPow;
        protected Vector3 mSepaWDir;
        public float RealHeight {
            get {
                if (boolPony) {
                    return mRealPosition.Y - mALife.Core.SettingGroundHeight;
                }
                else {
                    return mALife.Core.GetHeight(mRealPosition) / mLady.mtxScale.M22;
                }
            }
        }
        public float RealDepth {
            get {
                if (boolPony) {
                    return mALife.Core.SettingWaterHeight - mRealPosition.Y;
                }
                else {
                    float ret = mALife.Core.GetDepth(mRealPosition);
                    // Same -1000 marker as in Depth, passed through before scaling.
                    if (ret == -1000) return ret;
                    return ret / mLady.mtxScale.M22;
                }
            }
        }
        /// <summary>
        /// When the command at mRealIndex is an apart separator, its own position's ecosphere is
        /// reported; in every other case the lady's Where is used. mRealIndex must be a valid
        /// command index.
        /// </summary>
        public int RealWhere {
            get {
                if (DrawCmd.Command[mRealIndex].Type == ladyGraphicsPanel.DrawType.Separator) {
                    ladyGraphicsPanel.SeparatorCommand sepaCmd = (ladyGraphicsPanel.SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
                    if (sepaCmd.Apart) {
                        return (int)sepaCmd.Pos.EcosphereWhere;
                    }
                    else {
                        return Where;
                    }
                }
                else {
                    return Where;
                }
            }
        }

        /// <summary>
        /// Both tables are indexed by (int)DrawType and have 16 slots, so every DrawType value must
        /// stay below 16. Slots that the constructor does not fill stay null.
        /// </summary>
        private SubFunction[] DrawSubTable = new SubFunction[16];
        private SubFunction[] AnimateSubTable = new SubFunction[16];

        /// <summary>
        /// ObjectMatrixCmd supplies the current transform and scale for Height, Depth and curX/Y/Z.
        /// </summary>
        protected StackMatrix ObjectMatrixCmd = new StackMatrix();
        protected SortedList<int, ladyFold> msortFold = new SortedList<int, ladyFold>();
        protected StackMatrix ObjectMatrixDraw = new StackMatrix();

        /// <summary>
        /// Sets lighting and base defaults, then fills the dispatch tables. The light direction
        /// (-1,1,-1) normalises to about (-0.577,0.577,-0.577). axisSet runs after the rotation is
        /// zeroed, so BaseMatrixCmd starts as the identity.
        /// </summary>
        public ladyGraphicsPanel(){
            BackColor = Color.SkyBlue;
            LightDiffuse = Color.White;
            LightAmbient = 0.2f;
            LightDirection = new Vector3(-1, 1, -1);
            LightDirection.Normalize();

            Base.Pencolor = Color.Green;
            Base.Position = new Vector3(0, 0, 0);
            Base.Rotation = new Vector3(0, 0, 0);
            Base.LocalRotation = Quaternion.Identity;
            Base.Scale = new Vector3(1, 1, 1);
            Base.Rnd = new Random();
            Base.ForceQuaternion = Quaternion.Identity;
            Base.Bendy = 0.5f;
            axisSet();
            VectorReset();

            // Stump, Tape and Bud share the pass handlers in both tables. The draw table has no
            // entries for Root, Move or Nectar, which only have animate handlers.
            DrawSubTable[(int)DrawType.Line] = DrawLine;
            DrawSubTable[(int)DrawType.Curve] = DrawCurve;
            DrawSubTable[(int)DrawType.Stump] = DrawPass;
            DrawSubTable[(int)DrawType.Tape] = DrawPass;
            DrawSubTable[(int)DrawType.Bud] = DrawPass;
            DrawSubTable[(int)DrawType.Model] = DrawModel;
            DrawSubTable[(int)DrawType.Morph] = DrawMorph;
            DrawSubTable[(int)DrawType.Group] = DrawGroup;
            DrawSubTable[(int)DrawType.GroupUse] = DrawGroupUse;
            DrawSubTable[(int)DrawType.Part] = DrawPart;
            DrawSubTable[(int)DrawType.EndSub] = DrawEndSub;
            DrawSubTable[(int)DrawType.Separator] = DrawSeparator;
            DrawSubTable[(int)DrawType.Flexor] = DrawFlexor;
            AnimateSubTable[(int)DrawType.Root] = AnimateRoot;
            AnimateSubTable[(int)DrawType.Move] = AnimateMove;
            AnimateSubTable[(int)DrawType.Line] = AnimateLine;
            AnimateSubTable[(int)DrawType.Curve] = AnimateCurve;
            AnimateSubTable[(int)DrawType.Stump] = AnimatePass;
            AnimateSubTable[(int)DrawType.Tape] = AnimatePass;
            AnimateSubTable[(int)DrawType.Bud] = AnimatePass;
            AnimateSubTable[(int)DrawType.Model] = AnimateModel;
            AnimateSubTable[(int)DrawType.Morph] = AnimateMorph;
            AnimateSubTable[(int)DrawType.Group] = AnimateGroup;
            AnimateSubTable[(int)DrawType.GroupUse] = AnimateGroupUse;
            AnimateSubTable[(int)DrawType.Part] = AnimatePart;
            AnimateSubTable[(int)DrawType.EndSub] = AnimateEndSub;
            AnimateSubTable[(int)DrawType.Separator] = AnimateSeparator;
            AnimateSubTable[(int)DrawType.Flexor] = AnimateFlexor;
            AnimateSubTable[(int)DrawType.Nectar] = AnimateNectar;
        }

        public bool boolRealTimeAnim = true;

        /**
         * ファイルから
         */
        public void FileOpen(BinaryReader r) {
            // Reading needs mALife, so it must follow Initialize.
            DrawCmd.FileOpen(r, mALife);
        }

        /**
         * ファイルへ
         */
        public void FileSave(BinaryWriter w) {
            // The lady state's WhipMode is passed along, which requires mState to have been set by
            // Initialize.
            DrawCmd.FileSave(w, mState.WhipMode);
        }

        /**
         * DirectX 初期化
         */
        protected void InitializeGraphics(ALifeEffect LadyDX) {
            mDX = LadyDX;
            LightInit();
        }

        /// <summary>
        /// Graphics are set up first, so LightInit runs before mLady and mALife are assigned, and
        /// an override of LightInit cannot rely on them. DrawCmd is then created with the state's
        /// vertex size and cleared, which may update Base.ParentIndex through the ref argument.
        /// </summary>
        internal void Initialize(clsLady lady, ALifeEffect Shader) {
            InitializeGraphics(Shader);
            mLady = lady;
            mPrms = lady.lifPrms;
            mState = lady.State;
            mALife = lady.lifPrms.ALife;
            DrawCmd = new DrawCommand(mState.VertexSize);
            DrawCmd.boolFreeVerts = mState.FreeVertex;

            DrawCmd.Clear(ref Base.ParentIndex, Base.Position);
        }

        /// <summary>
        /// These virtual hooks forward to the lady state's ladyInter by default. An override can
        /// route group, flexor and separator processing elsewhere.
        /// </summary>
        protected virtual void ResetGroup() {
            mLady.State.ladyInter.ResetGroup();
        }

        protected virtual void RunFlexor(int SubNo, ladyGraphicsPanel ladyGrap) {
            mLady.State.ladyInter.RunFlexor(SubNo, ladyGrap);
        }
        
        protected virtual void RunSeparator(int SubNo, ladyGraphicsPanel ladyGrap) {
            mLady.State.ladyInter.RunSeparator(SubNo, ladyGrap);
        }

        protected virtual void RenderUpdate() {
        }

        public float MeterScale {
            get { return mALife.Core.MeterScale; }
            // The sky height follows the meter scale at 25 units per meter, so setting a scale of
            // 2 sets the sky height to 50.
            set { mALife.Core.MeterScale = value;
                  mALife.Core.SkyHeight = 25 * mALife.Core.MeterScale;
            }
        }

        /// <summary>
        /// Returns the sign of the scalar triple product of the three row vectors, which is the
        /// sign of the upper 3x3 determinant. It gives 1 for the identity (Y cross Z is X, and X
        /// dot X is 1), -1 for a mirrored frame and 0 for a degenerate one.
        /// </summary>
        private int MatrixSign(Matrix Mtx) {
            Vector3 Crs;
            Crs = Vector3.Cross(new Vector3(Mtx.M21, Mtx.M22, Mtx.M23), new Vector3(Mtx.M31, Mtx.M32, Mtx.M33));
            return Math.Sign(Vector3.Dot(new Vector3(Mtx.M11, Mtx.M12, Mtx.M13), Crs));
        }

        /**
         * 後片付け
         * @par
         * ポイント初期化
         */
        public void Dispose() {
            // Clearing the command list resets the point data; when Initialize never ran and
            // DrawCmd is null, the call does nothing.
            if (DrawCmd != null) {
                DrawCmd.Clear(ref Base.ParentIndex, Base.Position);
            }
        }

        public int Level {
            get { return Base.Level; }
        }
        public Color Pencolor {
            get { return Base.Pencolor; }
        }
        public Random Rnd {
            get { return Base.Rnd; }
        }
        /// <summary>
        /// Reshapes the weight0 values of the selected command's vertices when its Y scale crosses
        /// to or from 1. It compares the stored YScale with the new value, so it must be called
        /// before the command's YScale is replaced.
        /// </summary>
        protected virtual void YScaleCheck(int SelectIndex, float sngYScale) {
            // With no vertices there is nothing to reshape.
            if (DrawCmd.verts.Length == 0) return;

            // Moving from a non-1 scale back to 1 squares each weight, which undoes the square
            // root applied on the way out; for example, 0.5 becomes 0.25. At most one of the two
            // branches can match in a call.
            if (
                   !(DrawCmd.Command[SelectIndex].YScale == 1) &
                   (sngYScale == 1)
               ) {
                //Ｙの大きさが１以外から１になったとき

//              <<<ＰｏＷの計算:：それぞれの座標値の自乗分の変位になるように(sqr((1.0-0.3)+(0.0-0.3)+(0.3-0.3)))/sqr(1-0.3);

                if ((DrawCmd.Command[SelectIndex].Type == DrawType.Stump) ||
                    (DrawCmd.Command[SelectIndex].Type == DrawType.Bud) ||
                    (DrawCmd.Command[SelectIndex].Type == DrawType.Tape)
                   ) {
                    PassCommand passCmd = (PassCommand)DrawCmd.Command[SelectIndex].Command;

                    // Levels run from the command's own level up to 4, the highest level that
                    // cmdLevel accepts. For pass commands, each level's vertex count comes from
                    // the pass index table chosen by that level's notch.
                    for (int lv = passCmd.Level; lv <= 4; lv++) {
                        int vertexNum = mDX.PassIndex[lv, passCmd.Notch[lv]].VertexNum;
                        int p = passCmd.VertexIndex[lv];

                        for (int i = 0; i < vertexNum; i++) {
                            // 重みをヨコ方向に尖らせる方向へ
                            DrawCmd.verts[p + i].weight0 = (float)Math.Pow(DrawCmd.verts[p + i].weight0, 2d);
                        }
                        // The vertex buffer is refreshed after each level's weights change, so it
                        // is refreshed once per level.
                        DrawCmd.RefreshVertex(mDX);
                    }
                }
                else if (DrawCmd.Command[SelectIndex].Type == DrawType.Curve) {
                    CurveCommand curveCmd = (CurveCommand)DrawCmd.Command[SelectIndex].Command;

                    for (int lv = curveCmd.Level; lv <= 4; lv++) {
                        // Curve levels store lines, and each line takes two vertices, so LineNum
                        // lines occupy LineNum * 2 vertices starting at LineIndex.
                        int vertexNum = curveCmd.LineNum[lv] * 2;
                        int p = curveCmd.LineIndex[lv];

                        for (int i = 0; i < vertexNum; i++) {
                            // 重みをヨコ方向に尖らせる方向へ
                            DrawCmd.verts[p + i].weight0 = (float)Math.Pow(DrawCmd.verts[p + i].weight0, 2d);
                        }
                        DrawCmd.RefreshVertex(mDX);
                    }
                }
            }

            // Moving from a scale of 1 to any other value takes the square root of each weight,
            // which raises weights below 1; for example, 0.25 becomes 0.5.
            if (
                   DrawCmd.Command[SelectIndex].YScale == 1 &
                   !(sngYScale == 1)
               ) {
                //Ｙの大きさが１から１以外になったとき

                //<<<ＰｏＷの計算:：それぞれ０．５乗にして、重みをヨコ方向に膨らませる方向へ。

                if ((DrawCmd.Command[SelectIndex].Type == DrawType.Stump) ||
                    (DrawCmd.Command[SelectIndex].Type == DrawType.Bud) ||
                    (DrawCmd.Command[SelectIndex].Type == DrawType.Tape)
                   ) {
                    PassCommand passCmd = (PassCommand)DrawCmd.Command[SelectIndex].Command;

                    for (int lv = passCmd.Level; lv <= 4; lv++) {
                        int vertexNum = mDX.PassIndex[lv, passCmd.Notch[lv]].VertexNum;
                        int p = passCmd.VertexIndex[lv];

                        for (int i = 0; i < vertexNum; i++) {
                            // 重みをヨコ方向に膨らませる方向へ
                            DrawCmd.verts[p + i].weight0 = (float)Math.Sqrt(DrawCmd.verts[p + i].weight0);
                        }
                        DrawCmd.RefreshVertex(mDX);
                    }
                }
                else if (DrawCmd.Command[SelectIndex].Type == DrawType.Curve) {
                    CurveCommand curveCmd = (CurveCommand)DrawCmd.Command[SelectIndex].Command;

                    for (int lv = curveCmd.Level; lv <= 4; lv++) {
                        int vertexNum = curveCmd.LineNum[lv] * 2;
                        int p = curveCmd.LineIndex[lv];

                        for (int i = 0; i < vertexNum; i++) {
                            // 重みをヨコ方向に膨らませる方向へ
                            DrawCmd.verts[p + i].weight0 = (float)Math.Sqrt(DrawCmd.verts[p + i].weight0);
                        }
                        DrawCmd.RefreshVertex(mDX);
                    }
                }
            }
        }

        public Matrix MatrixLightDirection {
            get {
                return VectorToMatrix(LightDirection);
            }
        }
        /// <summary>
        /// Builds a rotation matrix whose rows are -Vct, a unit vector VctY perpendicular to Vct,
        /// and a third vector VctZ, with the translation zeroed. Vct is a value copy, so
        /// normalising it does not change the caller's vector.
        /// </summary>
        private Matrix VectorToMatrix(Vector3 Vct) {
            Vector3 VctY, VctZ;
            Vct.Normalize();
            Matrix mtx = Matrix.RotationAxis(Vct, (float)Math.PI);
            // A helper vector is rotated by pi about Vct, and subtracting the result from the
            // helper leaves twice the helper's component perpendicular to Vct. When Vct's
            // components are all equal, (1,1,1) would be parallel to Vct and the difference would
            // be zero, so (1,-1,-1) is used instead.
            if (Vct.X == Vct.Y & Vct.X == Vct.Z) {
                VctZ = new Vector3(1, -1, -1);
            }
            else {
                VctZ = new Vector3(1, 1, 1);
            }
            // For example, with Vct = (0,1,0), (1,1,1) rotates to (-1,1,-1), and the difference
            // (2,0,2) normalises to about (0.707,0,0.707).
            VctY = Vector3.TransformCoordinate(VctZ, mtx);
            VctY = Vector3.Subtract(VctZ, VctY);
            VctY.Normalize();
            // Rotating Vct by 90 degrees about VctY gives a vector perpendicular to both, which
            // completes the frame.
            mtx = Matrix.RotationAxis(VctY, (float)(Math.PI / 2));
            VctZ = Vector3.TransformCoordinate(Vct, mtx);
            mtx.M11 = -Vct.X;
            mtx.M12 = -Vct.Y;
            mtx.M13 = -Vct.Z;
            mtx.M14 = 0;
            mtx.M21 = VctY.X;
            mtx.M22 = VctY.Y;
            mtx.M23 = VctY.Z;
            mtx.M24 = 0;
            mtx.M31 = VctZ.X;
            mtx.M32 = VctZ.Y;
            mtx.M33 = VctZ.Z;
            mtx.M34 = 0;
            mtx.M41 = 0;
            mtx.M42 = 0;
            mtx.M43 = 0;
            mtx.M44 = 1;
            return mtx;
        }

        /**
         * 光源データ初期化
         */
        public virtual void LightInit() {
        }

        /// <summary>
        /// Base holds the current turtle state that the cmd* methods and rotation and scale
        /// properties modify.
        /// </summary>
        protected BasePosition Base;
        protected int BaseNum;
        protected int BaseMax;
        protected BasePosition[] BaseStack;

        protected Matrix BaseMatrixCmd;

        protected bool mboolMoveCancel;
        private bool mSimpleWindSet;
        private Vector3 mFVector;
        private float mFPow;
        protected bool mboolFoldOrder;
        protected Color mMonoColor;
        protected PrimMaterial mMonoMat;
        protected float mDrawLevel;
        protected bool mTransparentOrderMode;
        protected bool mTransparentDraw;

        /// <summary>
        /// Only the rotation goes into this matrix: X is used as a negated yaw, Y as pitch and Z as
        /// a negated roll. Scale is not included, even though cmdScale calls this method too.
        /// </summary>
        protected void axisSet() {
            BaseMatrixCmd = Matrix.RotationYawPitchRoll(-Base.Rotation.X, Base.Rotation.Y, -Base.Rotation.Z);
        }

        protected Quaternion BaseQuaternionCmd {
            // The quaternion is rebuilt from BaseMatrixCmd on every read.
            get { return Quaternion.RotationMatrix(BaseMatrixCmd); }
        }

        /**
         * ポイント制限アイゾー
         */
        public bool cmdLevel(int L) {
            // Returns true to signal failure, the same convention that cmdSetPenColor uses. A
            // level outside 0 to 4 leaves Base.Level unchanged; for example, 5 returns true.
            if (L < 0 | L > 4) {
                return true;
            }
            Base.Level = L;
            return false;
        }

        /**
         * ペン上げろアイゾー．
         * @par
         * 次から追加するポイントでペンが上がる。
         * ペンが上がると、そこからのポイントで新たなひとまとまり。
         */
        public void cmdPenUp() {
            penIsDown = false;
        }

        /**
         * ペン下ろせアイゾー。
         * @par
         * 次から追加するポイントでペンが降りる。
         * ペンが降りると、そこまでのポイントでひとまとまり。
         */
        public void cmdPenDown() {
            penIsDown = true;
        }

        /**
         * 表示アイゾー
         * @par
         * 進捗状況を表す演出を表示する。
         */
        public void cmdShowProgress() {
            progressIsShowing = true;
            repaint();
        }

        /**
         * 表示しないアイゾー
         * @par
         * 進捗状況を表す演出を表示しない。
         */
        public void cmdHideProgress() {
            progressIsShowing = false;
        }

        /**
         * 枝が拡大するように生長アイゾー
         */
        public void cmdInSize() {
            // The flag is stored on DrawCmd, so panels that share DrawCmd through Clone also share
            // this growth mode.
            DrawCmd.boolInSize = true;
        }

        /**
         * 葉が拡大するように生長アイゾー
         */
        public void cmdOutSize() {
            DrawCmd.boolInSize = false;
        }

        /// <summary>
        /// Rotations are stored in radians and exposed in degrees, and the setter wraps the stored
        /// value with Lib.ModPi. For example, 90 stores about 1.5708 before wrapping, then
        /// BaseMatrixCmd is rebuilt.
        /// </summary>
        public virtual float rotX {
            get { return (float)((double)Base.Rotation.X * 180 / System.Math.PI); }
            set {
                Base.Rotation.X = Lib.ModPi((float)(value * System.Math.PI / 180));
                axisSet();
            }
        }
        public virtual float rotY {
            get { return (float)((double)Base.Rotation.Y * 180 / System.Math.PI); }
            set {
                Base.Rotation.Y = Lib.ModPi((float)(value * System.Math.PI / 180));
                axisSet();
            }
        }
        public virtual float rotZ {
            get { return (float)((double)Base.Rotation.Z * 180 / System.Math.PI); }
            set {
                Base.Rotation.Z = Lib.ModPi((float)(value * System.Math.PI / 180));
                axisSet();
            }
        }

        /**
         * 大きさアイゾー。
         * @par
         * 原点と各ポイントの間隔ぶん、大きくする。
         * 大きくしたら、戻すアイゾー２のときに大きさを戻しておく。
         * 戻さないと発散するでの注意。
         */
        public float scaX() {
            return Base.Scale.X;
        }
        /// <summary>
        /// Each setter overload replaces one scale component through cmdScale, keeps the other two,
        /// and always returns false.
        /// </summary>
        public bool scaX(float Value) {
            return cmdScale(Value, Base.Scale.Y, Base.Scale.Z);
        }
        public float scaY() {
            return Base.Scale.Y;
        }
        public bool scaY(float Value) {
            return cmdScale(Base.Scale.X, Value, Base.Scale.Z);
        }
        public float scaZ() {
            return Base.Scale.Z;
        }
        public bool scaZ(float Value) {
            return cmdScale(Base.Scale.X, Base.Scale.Y, Value);
        }

        /// <summary>
        /// mSun caches the lady's sun direction after the mtxSouth transform. sunX, sunY and sunZ
        /// share it, so all three components come from one calculation until SkipReset clears it.
        /// </summary>
        private Vector3 mSun;
        private float mSunDial;
        public float sunX {
            get {
                if (boolPony) {
                    return LightDirection.X;
                }
                if (mSun == new Vector3(0, 0, 0)) {
                    mSun =
                        Vector3.TransformNormal(mLady.Sun, mLady.mtxSouth);
                }
                return mSun.X;
            }
        }
        public float sunY {
            get {
                if (boolPony) {
                    return LightDirection.Y;
                }
                if (mSun == new Vector3(0, 0, 0)) {
                    mSun =
                        Vector3.TransformNormal(mLady.Sun, mLady.mtxSouth);
                }
                return mSun.Y;
            }
        }
        public float sunZ {
            get {
                if (boolPony) {
                    return LightDirection.Z;
                }
                if (mSun == new Vector3(0, 0, 0)) {
                    mSun =
                        Vector3.TransformNormal(mLady.Sun, mLady.mtxSouth);
                }
                return mSun.Z;
            }
        }
        /// <summary>
        /// In preview mode, the dial is atan2(X, Y) plus pi, in degrees, which covers 0 to 360.
        /// With the default light (-0.577,0.577,-0.577), atan2 gives -45 degrees and adding 180
        /// gives 135. In world mode, the lady's Sundial is cached until SkipReset.
        /// </summary>
        public float sunDial {
            get {
                if (boolPony) {
                    return (float)((Math.Atan2(LightDirection.X, LightDirection.Y)
                        + Math.PI) * 180 / Math.PI);
                }
                if (mSunDial == -1) {
                    mSunDial =
                        mLady.Sundial;
                }
                return mSunDial;
            }
        }
        public float Temperature {
            get {
                if (boolPony) {
                    return SettingTemperature;
                }
                return mLady.Cell.Temperature;
            }
        }
        public float Rain {
            get {
                if (boolPony) {
                    return SettingRain;
                }
                return mLady.Cell.Rain;
            }
        }
        public float Snow {
            get {
                if (boolPony) {
                    return SettingSnow;
                }
                return mLady.Cell.Snow;
            }
        }
        /// <summary>
        /// In world mode, the latitude in degrees is the arcsine of the Y component of the cell's
        /// latitude vector; for example, a Y of 0.5 gives 30.
        /// </summary>
        public float Latitude {
            get {
                if (boolPony) {
                    return SettingLatitude;
                }
                return (float)(Math.Asin(mLady.Cell.Latitude.Y) * 180 / Math.PI);
            }
        }
        /// <summary>
        /// DateTimeX, DateTimeY and DateTimeZ read and write the core's month sum, moon day and
        /// planet hour directly. They do not depend on preview mode.
        /// </summary>
        public float DateTimeX {
            get {
                return mALife.Core.SumMonth;
            }
            set {
                mALife.Core.SumMonth = value;
            }
        }
        public float DateTimeY {
            get {
                return mALife.Core.MoonDay;
            }
            set {
                mALife.Core.MoonDay = value;
            }
        }
        public float DateTimeZ {
            get {
                return mALife.Core.PlanetHour;
            }
            set {
                mALife.Core.PlanetHour = value;
            }
        }

        /// <summary>
        /// These caches belong to the separator at mRealIndex, and only SkipResetSepa clears them.
        /// </summary>
        private Vector3 mSepaSun;
        private float mSepaSunDial;
        public float RealSunX {
            get {
                if (boolPony) {
                    return LightDirection.X;
                }
                // For an apart separator, the core's first light direction is moved into the
                // separator's local frame through its inverse position matrix, then through the
                // lady's mtxSouth. The result is cached in mSepaSun. All other commands fall back
                // to sunX.
                if (DrawCmd.Command[mRealIndex].Type == ladyGraphicsPanel.DrawType.Separator) {
                    ladyGraphicsPanel.SeparatorCommand sepaCmd = (ladyGraphicsPanel.SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
                    if (sepaCmd.Apart) {
                        if (mSepaSun == new Vector3(0, 0, 0)) {
                            mSepaSun =
                                Vector3.TransformNormal(
                                    Vector3.TransformNormal(mALife.Core.LightDir[0], sepaCmd.Pos.PosMatrixInv),
                                    mLady.mtxSouth);
                        }
                        return mSepaSun.X;
                    }
                    else {
                        return sunX;
                    }
                }
                else {
                    return sunX;
                }
            }
        }
        public float RealSunY {
            get {
                if (boolPony) {
                    return LightDirection.Y;
                }
                if (DrawCmd.Command[mRealIndex].Type == ladyGraphicsPanel.DrawType.Separator) {
                    ladyGraphicsPanel.SeparatorCommand sepaCmd = (ladyGraphicsPanel.SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
                    if (sepaCmd.Apart) {
                        if (mSepaSun == new Vector3(0, 0, 0)) {
                            mSepaSun =
                                Vector3.TransformNormal(
                                    Vector3.TransformNormal(mALife.Core.LightDir[0], sepaCmd.Pos.PosMatrixInv),
                                    mLady.mtxSouth);
                        }
                        return mSepaSun.Y;
                    }
                    else {
                        return sunY;
                    }
                }
                else {
                    return sunY;
                }
            }
        }
        public float RealSunZ {
            get {
                if (boolPony) {
                    return LightDirection.Z;
                }
                if (DrawCmd.Command[mRealIndex].Type == ladyGraphicsPanel.DrawType.Separator) {
                    ladyGraphicsPanel.SeparatorCommand sepaCmd = (ladyGraphicsPanel.SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
                    if (sepaCmd.Apart) {
                        if (mSepaSun == new Vector3(0, 0, 0)) {
                            mSepaSun =
                                Vector3.TransformNormal(
                                    Vector3.TransformNormal(mALife.Core.LightDir[0], sepaCmd.Pos.PosMatrixInv),
                                    mLady.mtxSouth);
                        }
                        return mSepaSun.Z;
                    }
                    else {
                        return sunZ;
                    }
                }
                else {
                    return sunZ;
                }
            }
        }
        public float RealSunDial {
            get {
                if (boolPony) {
                    return (float)((Math.Atan2(LightDirection.X, LightDirection.Y)
                        + Math.PI) * 180 / Math.PI);
                }
                if (DrawCmd.Command[mRealIndex].Type == ladyGraphicsPanel.DrawType.Separator) {
                    ladyGraphicsPanel.SeparatorCommand sepaCmd = (ladyGraphicsPanel.SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
                    if (sepaCmd.Apart) {
                        if (mSepaSunDial == -1) {
                            // The dial angle is computed as in sunDial, but from the light
                            // direction in the separator's frame, without the mtxSouth step that
                            // RealSunX applies.
                            Vector3 sun = Vector3.TransformNormal(mALife.Core.LightDir[0], sepaCmd.Pos.PosMatrixInv);
                            mSepaSunDial = (float)((Math.Atan2(sun.X, sun.Y)
                                + Math.PI) * 180 / Math.PI);
                        }
                        return mSepaSunDial;
                    }
                    else {
                        return sunDial;
                    }
                }
                else {
                    return sunDial;
                }
            }
        }
        public float RealTemperature {
            get {
                if (boolPony) {
                    return SettingTemperature;
                }
                if (DrawCmd.Command[mRealIndex].Type == ladyGraphicsPanel.DrawType.Separator) {
                    ladyGraphicsPanel.SeparatorCommand sepaCmd =
                        (ladyGraphicsPanel.SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
                    if (sepaCmd.Apart) {
                        // An apart separator's cell is found on the map face given by
                        // mapPosition.No. The indices are the fractional X and Y times FaceWidth,
                        // truncated; for example, X = 0.5 with a width of 64 gives column 32.
                        clsMap.cellData cell = mALife.Core.Map[sepaCmd.Pos.mapPosition.No].Cell[
                            (int)(sepaCmd.Pos.mapPosition.X * mALife.Core.FaceWidth),
                            (int)(sepaCmd.Pos.mapPosition.Y * mALife.Core.FaceWidth)];
                        return cell.Temperature;
                    }
                    else {
                        return Temperature;
                    }
                }
                else {
                    return Temperature;
                }
            }
        }
        public float RealRain {
            get {
                if (boolPony) {
                    return SettingRain;
                }
                if (DrawCmd.Command[mRealIndex].Type == ladyGraphicsPanel.DrawType.Separator) {
                    ladyGraphicsPanel.SeparatorCommand sepaCmd =
                        (ladyGraphicsPanel.SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
                    if (sepaCmd.Apart) {
                        clsMap.cellData cell = mALife.Core.Map[sepaCmd.Pos.mapPosition.No].Cell[
                            (int)(sepaCmd.Pos.mapPosition.X * mALife.Core.FaceWidth),
                            (int)(sepaCmd.Pos.mapPosition.Y * mALife.Core.FaceWidth)];
                        return cell.Rain;
                    }
                    else {
                        return Rain;
                    }
                }
                else {
                    return Rain;
                }
            }
        }
        public float RealSnow {
            get {
                if (boolPony) {
                    return SettingSnow;
                }
                if (DrawCmd.Command[mRealIndex].Type == ladyGraphicsPanel.DrawType.Separator) {
                    ladyGraphicsPanel.SeparatorCommand sepaCmd =
                        (ladyGraphicsPanel.SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
                    if (sepaCmd.Apart) {
                        clsMap.cellData cell = mALife.Core.Map[sepaCmd.Pos.mapPosition.No].Cell[
                            (int)(sepaCmd.Pos.mapPosition.X * mALife.Core.FaceWidth),
                            (int)(sepaCmd.Pos.mapPosition.Y * mALife.Core.FaceWidth)];
                        return cell.Snow;
                    }
                    else {
                        return Snow;
                    }
                }
                else {
                    return Snow;
                }
            }
        }
        public float RealLatitude {
            get {
                if (boolPony) {
                    return SettingLatitude;
                }
                if (DrawCmd.Command[mRealIndex].Type == ladyGraphicsPanel.DrawType.Separator) {
                    ladyGraphicsPanel.SeparatorCommand sepaCmd =
                        (ladyGraphicsPanel.SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
                    if (sepaCmd.Apart) {
                        // This uses the same cell lookup as RealTemperature, and the same
                        // arcsine-to-degrees conversion as Latitude.
                        clsMap.cellData cell = mALife.Core.Map[sepaCmd.Pos.mapPosition.No].Cell[
                            (int)(sepaCmd.Pos.mapPosition.X * mALife.Core.FaceWidth),
                            (int)(sepaCmd.Pos.mapPosition.Y * mALife.Core.FaceWidth)];
                        return (float)(Math.Asin(cell.Latitude.Y) * 180 / Math.PI);
                    }
                    else {
                        return Latitude;
                    }
                }
                else {
                    return Latitude;
                }
            }
        }


        /**
         * 大きさアイゾー
         */
        public bool cmdScale(float Sx, float Sy, float Sz) {
            // axisSet runs here even though the rotation is unchanged. The method always returns
            // false.
            Base.Scale = new Vector3(Sx, Sy, Sz);
            axisSet();
            return false;
        }

        /**
         * 場所を教えて
         */
        public float curX() {
            // The position is divided by the scale at the top of the command matrix stack; for
            // example, a position X of 4 under a scale of 2 reports 2.
            return Base.Position.X / ObjectMatrixCmd.TopScale.X;
        }
        public float curY() {
            return Base.Position.Y / ObjectMatrixCmd.TopScale.Y;
        }
        public float curZ() {
            return Base.Position.Z / ObjectMatrixCmd.TopScale.Z;
        }

        /**
         * 色をつけます。
         * @par
         * （ 赤，緑，青 ） の色に塗ります。
         * 0～ 255での値で表します。
         */
        public bool cmdSetPenColor(int Cr, int Cg, int Cb) {
            // Color.FromArgb throws for any component outside 0 to 255, and the catch turns that
            // into a true failure result with the pen colour unchanged; for example, (300, 0, 0)
            // returns true.
            try {
                Base.Pencolor = System.Drawing.Color.FromArgb(Cr, Cg, Cb);
                return false;
            }
            catch (System.Exception) {
                return true;
            }
        }
        public virtual void cmdTurnRight(float angle) {
            // The angle in degrees is added to Rotation.X, which feeds the negated yaw in axisSet,
            // and the sum is wrapped by Lib.ModPi. For example, 90 adds about 1.5708 radians.
            Base.Rotation.X = Lib.ModPi((float)(Base.Rotation.X + (angle * Math.PI / 180)));
            axisSet();
        }
    }
}
