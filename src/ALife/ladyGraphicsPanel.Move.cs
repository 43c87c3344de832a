/*
 * Turns turtle-style motion and bending commands into entries in the DrawCmd command list, and
 * exposes live properties of those entries for the simulation. cmdGoward is the core of movement:
 * it scales and rotates a local offset, bends it through ForceSet, then appends a Line command
 * when the pen is down or merges into a Move command when it is up. Base carries the shared turtle
 * state (position, parent index, force quaternion, the last stored vector), which VectorCheck,
 * VectorNew and VectorReset read and overwrite. Animation sets mStepTime before AnimateAll runs,
 * and the bend methods then ease BendRot by that fraction each step.
 */
using System;

namespace Planet.ALife
{

    public partial class ladyGraphicsPanel
    {

        #region cmdBend section

        /// <summary>
        /// Eases the flexor at mRealIndex toward lining up with Vec0, weighted by sngPow, and
        /// writes the result to the rotation of the command at mFlexorIndex. BendRot moves only a
        /// fraction mStepTime of the way each call. With mStepTime 0.1, a BendRot.X of 0.5 and a
        /// zero target, X becomes 0.45.
        /// </summary>
        private void cmdBendUpright(Microsoft.DirectX.Vector3 Vec0, float sngPow)
        {
            // A zero power takes the else branch, which only decays all three angles toward zero.
            if (sngPow != 0)
            {
                Microsoft.DirectX.Matrix Mat3;
                // Builds the flexor's frame from its base matrix, the parent's deform rotation and
                // the top of ObjectMatrixDraw. The inverse below brings Vec0 into that local
                // frame.
                Mat3 = (((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BaseMatrix) * (Microsoft.DirectX.Matrix.RotationQuaternion(DrawCmd.Command[DrawCmd.Command[mRealIndex].ParentIndex].DeformQuaternion)) * ObjectMatrixDraw.Top;
                Vec0 = Microsoft.DirectX.Vector3.TransformNormal(Vec0, Microsoft.DirectX.Matrix.Invert(Mat3));
                // Heading about the local Y axis. It is folded into [-π/2, π/2], so a direction
                // pointing backwards is treated like its forward mirror. For X=1 and Z=-1, atan2
                // gives 3π/4, TrgtY is -3π/4, and adding π makes it π/4.
                float TrgtY = (float)-Math.Atan2(Vec0.X, Vec0.Z);
                if (TrgtY > (Math.PI / 2))
                {
                    TrgtY = (float)(TrgtY - Math.PI);
                }
                else if (TrgtY < -(Math.PI / 2))
                {
                    TrgtY = (float)(TrgtY + Math.PI);
                }
                // Undoes the heading so the remaining tilt can be read in the Y–Z plane as TrgtX.
                Vec0 = Microsoft.DirectX.Vector3.TransformNormal(Vec0, Microsoft.DirectX.Matrix.RotationY(TrgtY));
                float TrgtX = (float)Math.Atan2(Vec0.Z, Vec0.Y);
                // Each target is scaled by sngPow, and the current BendRot is subtracted, leaving
                // the error that the next lines add in steps of mStepTime. TrgtY is compared with
                // BendRot.X and TrgtX with BendRot.Y.
                TrgtY = Lib.ModPiM(Lib.ModPiM(TrgtY) * sngPow - ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.X);
                TrgtX = Lib.ModPiM(Lib.ModPiM(TrgtX) * sngPow - ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.Y);
                ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.X += TrgtY * mStepTime;
                ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.Y += TrgtX * mStepTime;
                ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.Z *= (1f - mStepTime);
            }
            else
            {
                // When growing stops, turns to vertical
                ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.X *= (1f - mStepTime);
                ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.Y *= (1f - mStepTime);
                ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.Z *= (1f - mStepTime);
            }
            // Bending
            DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot, ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BaseMatrix);
        }

        // Отклонить побег от солнца
        // Light deflect from sunny side
        public virtual void cmdBendSunright(float sngPow)
        {
            if (sngPow < -1)
            {
                sngPow = -1;
            }
            else if (sngPow > 1)
            {
                sngPow = 1;
            }

            Microsoft.DirectX.Vector3 Vec0;
            // When boolPony is set, the local LightDirection is used; otherwise the first light of
            // mALife.Core is used.
            if (boolPony)
            {
                Vec0 = LightDirection;
            }
            else
            {
                Vec0 = mALife.Core.LightDir[0];
            }
            // The light direction takes the place of the target that cmdBendUpright bends toward.
            cmdBendUpright(Vec0, sngPow);
        }
        #endregion

        #region DynamicData
        // Растяжение
        public float RealStretch {
            // Reads the Y scale of the flexor's draw command.
            get => DrawCmd.Command[mFlexorIndex].YScale;
            set {
                float oldValue = DrawCmd.Command[mFlexorIndex].YScale;
                // Clamps the stored value to [0.1, 3]: 5 is stored as 3 and 0 as 0.1. YScaleCheck
                // gets the index and the previous value.
                DrawCmd.Command[mFlexorIndex].YScale = Math.Max(Math.Min(value, 3), 0.1f);
                YScaleCheck(mFlexorIndex, oldValue);
            }
        }
        // Растяжение 二次曲線
        public virtual float RealMorphTime {get {
                // Only Morph commands have a morph time; for any other type the getter returns 0.
                if (DrawCmd.Command[mFlexorIndex].Type == DrawType.Morph) {
                    // The getter returns the absolute value, so it is the same whether the stored
                    // sign is positive or negative.
                    return Math.Abs(((MorphCommand)(DrawCmd.Command[mFlexorIndex].Command)).MorphTime);
                }
                else {
                    return 0;
                }
        } set {
                if (DrawCmd.Command[mFlexorIndex].Type == DrawType.Morph)
                {
                    MorphCommand MorphCmd = (MorphCommand)(DrawCmd.Command[mFlexorIndex].Command);
                    // -1 is a special value. It does not set a time; it only flips a stored
                    // negative MorphTime to positive and leaves a positive one alone.
                    if (value == -1)
                    {
                        if (MorphCmd.MorphTime < 0)
                        {
                            MorphCmd.MorphTime = -MorphCmd.MorphTime;
                        }
                    }
                    else
                    {
                        // Any other value is clamped to [1e-20, 1] and stored negated. Setting 0.5
                        // stores -0.5, the getter reports 0.5, and a later set of -1 stores 0.5.
                        if (value < 0.00000000000000000001f) value = 0.00000000000000000001f;
                        if (value > 1) value = 1;
                        MorphCmd.MorphTime = -value;
                    }
                }
            }
        }

        // Прослеживаемость
        public virtual int RealFoodChain {
            get
            {
                // mNectarIndex of -1 means there is no nectar entry: the getter returns 0 and the
                // setter does nothing.
                if (mNectarIndex != -1)
                {
                    // A Nectar command holds its index into DrawCmd.Nectar directly. Any other
                    // type at this index is cast to SeparatorCommand, and its Pos supplies the
                    // index.
                    if (DrawCmd.Command[mNectarIndex].Type == DrawType.Nectar)
                    {
                        return DrawCmd.Nectar[((NectarCommand)(DrawCmd.Command[mNectarIndex].Command)).NectarIndex].FoodChain;
                    }
                    else
                    {
                        SeparatorCommand SepCmd = (SeparatorCommand)(DrawCmd.Command[mNectarIndex].Command);
                        return DrawCmd.Nectar[SepCmd.Pos.NectarIndex].FoodChain;
                    }
                }
                else
                {
                    return 0;
                }
            }
            set {
                if (mNectarIndex != -1)
                {
                    if (DrawCmd.Command[mNectarIndex].Type == DrawType.Nectar)
                    {
                        DrawCmd.Nectar[((NectarCommand)(DrawCmd.Command[mNectarIndex].Command)).NectarIndex].FoodChain = value;
                    }
                    else
                    {
                        SeparatorCommand SepCmd = (SeparatorCommand)(DrawCmd.Command[mNectarIndex].Command);
                        DrawCmd.Nectar[SepCmd.Pos.NectarIndex].FoodChain = value;
                    }
                }
            }
        }
        // Нагрузка ветра в направлениях X, Y и Z
        public virtual float BendRotX {
            get {
                // BendRot is stored in radians and exposed in degrees: π/2 reads as 90.
                return ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.X * 180f / (float)Math.PI;
            }
            // Converts degrees to radians and passes them through Lib.ModPiM. Then it rebuilds the
            // flexor's RotateQuaternion so the change shows without waiting for a bend step.
            // BendRotY and BendRotZ follow the same pattern.
            set {
                ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.X = Lib.ModPiM(value * (float)Math.PI / 180f);
                DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot, ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BaseMatrix);
            }
        }
        public virtual float BendRotY {
            get {
                return ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.Y * 180f / (float)Math.PI;
            }
            set {
                ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.Y = Lib.ModPiM(value * (float)Math.PI / 180f);
                DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot, ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BaseMatrix);
            }
        }
        public virtual float BendRotZ {
            get {
                return ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.Z * 180f / (float)Math.PI;
            }
            set {
                ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot.Z = Lib.ModPiM(value * (float)Math.PI / 180f);
                DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BendRot, ((FlexorCommand)(DrawCmd.Command[mRealIndex].Command)).BaseMatrix);
            }
        }
        #endregion

        #region Other commands

        // exec pruning
        public void cmdRealPrune()
        {
            // A Separator is pruned by removing its subtree state and nectar at once; a flexor
            // only gets its Prune flag set.
            if (DrawCmd.Command[mRealIndex].Type == DrawType.Separator)
            {
                SeparatorCommand SepCmd = (SeparatorCommand)(DrawCmd.Command[mRealIndex].Command);
                SepCmd.Prune = true;
                // FactoryRemove on the separator's Pos is skipped when boolPony is set.
                if (boolPony == false) {
                    SepCmd.Pos.FactoryRemove();
                }
                // Called after the flag is set. DeleteNectar then uses the nectar index still held
                // by SepCmd.Pos.
                DrawCmd.SeparatorApart(SepCmd, false);
                DrawCmd.DeleteNectar(SepCmd.Pos.NectarIndex);
            }
            else
            {
                FlexorCommand FlxCmd = (FlexorCommand)(DrawCmd.Command[mRealIndex].Command);
                FlxCmd.Prune = true;
            }
        }
        // Симуляция
        public void Animation(float StepTime) {
            // mStepTime must be set before AnimateAll, because the bend methods read it as their
            // per-step easing fraction.
            mStepTime = StepTime;
            SkipReset();
            // Added wind is advanced only when boolPony is set. mSimpleWindSet is cleared on every
            // step before animating.
            if (boolPony) mALife.Core.AddedWind.Animation(mStepTime);
            mSimpleWindSet = false;
            AnimateAll();
        }
        #endregion
        #region Cmds for moving

        // cmdGoward; Distance = (Vector3)Distance * (Matrix)Scale * (Matrix)Quaternions * Matrix
        // 指定位置へ移動 Move to the specified position
        protected virtual void cmdGoward(float disX, float disY, float disZ) {
            Microsoft.DirectX.Vector3 Distance;
            Microsoft.DirectX.Matrix BaseMatrix;
            // The scale comes from the object-matrix stack top combined with Base.Scale. The
            // offset is then scaled and turned by LocalRotation before any force or base matrix
            // applies.
            Microsoft.DirectX.Vector3 ScaleSet = ObjectMatrixCmd.MultiplyTopScale(Base.Scale);
            Distance = Microsoft.DirectX.Vector3.TransformCoordinate(new Microsoft.DirectX.Vector3(disX, disY, disZ), Microsoft.DirectX.Matrix.Multiply(Microsoft.DirectX.Matrix.Scaling(ScaleSet), Microsoft.DirectX.Matrix.RotationQuaternion(Base.LocalRotation)));
            BaseMatrix = BaseMatrixCmd;

            // With the pen down, the step is bent by ForceSet and becomes a Line. The line is
            // parented at Base.ParentIndex, and VectorNew then moves the turtle and re-parents it.
            if (penIsDown == true) {
                ForceSet(ref Distance, ref BaseMatrix);
                // Add a drawing line command
                LineCommand LinCmd = new LineCommand();
                LinCmd.Distance = Distance;
                LinCmd.Pencolor = Base.Pencolor;
                LinCmd.Bendy = Base.Bendy;
                DrawCmd.Add(DrawType.Line, LinCmd, Base.ParentIndex);
                // The same vector is passed as both the command distance and the position offset.
                // The end frame is LocalRotation times BaseQuaternionCmd.
                VectorNew(LinCmd.Distance, Distance, 0f, -1f, Microsoft.DirectX.Quaternion.Multiply(Base.LocalRotation, BaseQuaternionCmd));
            } else {
                // With the pen up, the existing force quaternion is applied as it is; ForceSet is
                // not called, so the force does not grow during moves.
                BaseMatrix = Microsoft.DirectX.Matrix.Multiply(BaseMatrix, Microsoft.DirectX.Matrix.RotationQuaternion(Base.ForceQuaternion));
                Distance = Microsoft.DirectX.Vector3.TransformCoordinate(Distance, BaseMatrix);
                // Add a drawing move command
                MoveCommand MvCmd = new MoveCommand();
                // Consecutive moves are merged into one Move command by adding their distances,
                // unless mboolMoveCancel is set. Moving (1,0,0) and then (0,2,0) leaves a single
                // Move of (1,2,0).
                if ((DrawCmd.TopType == DrawType.Move) & (mboolMoveCancel == false))
                {
                    //MvCommand join
                    MvCmd = (MoveCommand)(DrawCmd.TopCommand);
                    MvCmd.Distance = Microsoft.DirectX.Vector3.Add(MvCmd.Distance, Distance);
                    DrawCmd.TopCommand = MvCmd;
                }
                else
                {
                    MvCmd.Distance = Distance;
                    DrawCmd.Add(DrawType.Move, MvCmd, Base.ParentIndex);
                }
                // The turtle's parent becomes DrawCmd.CommandNum as read after the add or merge,
                // and the world position advances by the transformed distance.
                Base.ParentIndex = DrawCmd.CommandNum;
                Base.Position = Microsoft.DirectX.Vector3.Add(Base.Position, Distance);
            }
            // Reset the current position for branching
            VectorReset();
            // mboolMoveCancel only affects the single move that follows it.
            mboolMoveCancel = false;
        }

        #region cmdGoward shourtcut
        // 前へ全長distanceで移動 Move forward distance
        public bool cmdForward(float distance) {
            // Forward is +Y in the turtle's local frame. Every shortcut here returns false.
            cmdGoward(0, distance, 0);
            return false;
        }

        // 後ろへ全長distanceで移動 Move back distance
        public bool cmdBack(float distance) {
            // Back is forward with the sign flipped: a back of 3 is a forward of -3, which is
            // (0,-3,0).
            cmdForward(-distance);
            return false;
        }

        // 右へ全長distanceで移動 Move right distance
        public bool cmdRightward(float distance) {
            // Right is a negated left, so right is -X and left is +X.
            cmdLeftward(-distance);
            return false;
        }

        // 左へ全長distanceで移動 Move left distance
        public bool cmdLeftward(float distance) {
             cmdGoward(distance, 0, 0);
            return false;
        }

        // 下へ全長distanceで移動 Move down distance
        public bool cmdDownward(float distance) {
             // Down is +Z, and up is a negated down, so up is -Z.
             cmdGoward(0, 0, distance);
            return false;
        }

        // 上へ全長distanceで移動 Move up distance
        public bool cmdUpward(float distance) {
             cmdDownward(-distance);
            return false;
        }

        // 任意の位置に全長distanceで移動 Move toward in any directions
        public bool cmdToward(float Cx, float Cy, float Cz) {
            // Passes an arbitrary local offset straight through.
            cmdGoward(Cx, Cy, Cz);
            return false;
        }
        #endregion

        // Forceへ指定した角度Distanceのベクトルを&掛け合わせる
        // specified angle Distance to Force vector
        private void ForceSet(ref Microsoft.DirectX.Vector3 Distance, ref Microsoft.DirectX.Matrix BaseMatrix) {
            // Stays the zero vector if ForceType is outside 0–5, and that zero direction is then
            // passed to forceCalculation.
            Microsoft.DirectX.Vector3 BaseDirection = new Microsoft.DirectX.Vector3(0f, 0f, 0f);
            // A zero strength skips the force entirely: only the accumulated ForceQuaternion and
            // BaseMatrix are applied.
            if (Base.ForceStrength != 0) {
                Microsoft.DirectX.Vector3 BasePosition;
                switch (Base.ForceType)
                {
                    // Types 0 and 3 pull along a fixed direction. Type 3 first maps it through the
                    // inverse of the object-matrix top.
                    case 0:
                    case 3:
                        if (Base.ForceType == 3)
                        {
                            BaseDirection = Microsoft.DirectX.Vector3.TransformNormal(Base.ForceDirection, ObjectMatrixCmd.TopInvert);
                        }
                        else
                        {
                            BaseDirection = Base.ForceDirection;
                        }
                        break;
                    // Types 1 and 4 turn the direction about Y by the angle of the position in the
                    // X–Z plane, so it follows where the turtle sits around the axis. At position
                    // (1,0,1), atan2 gives π/4, and the rotation is -π/4.
                    case 1:
                    case 4:
                        if (Base.ForceType == 4)
                        {
                            BasePosition = Microsoft.DirectX.Vector3.TransformNormal(Base.Position, ObjectMatrixCmd.TopInvert);
                        }
                        else
                        {
                            BasePosition = Base.Position;
                        }
                        // On the Y axis, with X and Z both zero, there is no horizontal angle. The
                        // distance is bent by the current force, and the method returns without
                        // changing ForceQuaternion. A position of (0,5,0) takes this path.
                        if (BasePosition.X == 0 & BasePosition.Z == 0)
                        {
                            BaseMatrix = Microsoft.DirectX.Matrix.Multiply(BaseMatrix, Microsoft.DirectX.Matrix.RotationQuaternion(Base.ForceQuaternion));
                            Distance = Microsoft.DirectX.Vector3.TransformCoordinate(Distance, BaseMatrix);
                            return;
                        }
                        BaseDirection = Microsoft.DirectX.Vector3.TransformCoordinate(Base.ForceDirection, Microsoft.DirectX.Matrix.RotationY((float)-Math.Atan2(BasePosition.Z, BasePosition.X)));
                        break;
                    // Types 2 and 5 also tilt the direction by the elevation of the position,
                    // using RotationZ of atan2(Y, horizontal distance), before turning it about Y.
                    case 2:
                    case 5:
                        if (Base.ForceType == 5)
                        {
                            BasePosition = Microsoft.DirectX.Vector3.TransformNormal(Base.Position, ObjectMatrixCmd.TopInvert);
                        }
                        else
                        {
                            BasePosition = Base.Position;
                        }
                        if (BasePosition.X == 0 & BasePosition.Z == 0)
                        {
                            BaseMatrix = Microsoft.DirectX.Matrix.Multiply(BaseMatrix, Microsoft.DirectX.Matrix.RotationQuaternion(Base.ForceQuaternion));
                            Distance = Microsoft.DirectX.Vector3.TransformCoordinate(Distance, BaseMatrix);
                            return;
                        }
                        BaseDirection = Microsoft.DirectX.Vector3.TransformCoordinate(Base.ForceDirection, Microsoft.DirectX.Matrix.Multiply(Microsoft.DirectX.Matrix.RotationZ((float)Math.Atan2(BasePosition.Y, Math.Sqrt(Math.Pow(BasePosition.X, 2) + Math.Pow(BasePosition.Z, 2)))), Microsoft.DirectX.Matrix.RotationY((float)-Math.Atan2(BasePosition.Z, BasePosition.X))));
                        break;
                }
                // The step is transformed with the force so far. forceCalculation then compares
                // that direction with the force direction and strength, and its result is
                // multiplied into ForceQuaternion. The force therefore builds up across calls.
                Microsoft.DirectX.Vector3 BaseVec = Microsoft.DirectX.Vector3.TransformCoordinate(Distance, Microsoft.DirectX.Matrix.Multiply(BaseMatrix, Microsoft.DirectX.Matrix.RotationQuaternion(Base.ForceQuaternion)));
                Base.ForceQuaternion = Microsoft.DirectX.Quaternion.Multiply(Base.ForceQuaternion, forceCalculation(BaseVec, BaseDirection, Base.ForceStrength));
                // The updated ForceQuaternion bends this step as well as later ones.
                BaseMatrix = Microsoft.DirectX.Matrix.Multiply(BaseMatrix, Microsoft.DirectX.Matrix.RotationQuaternion(Base.ForceQuaternion));
                Distance = Microsoft.DirectX.Vector3.TransformCoordinate(Distance, BaseMatrix);
            } else {
                BaseMatrix = Microsoft.DirectX.Matrix.Multiply(BaseMatrix, Microsoft.DirectX.Matrix.RotationQuaternion(Base.ForceQuaternion));
                Distance = Microsoft.DirectX.Vector3.TransformCoordinate(Distance, BaseMatrix);
            }
        }

        #endregion
        #region cmdSetVector for dicoration

        // 染色される次の色と方角を設定（detect vector)
        // Store current direction and tension for next polygon color
        // only flexor commands
        public void cmdSetVector() {
            // Probes a 10-unit +Y step through the same scaling, rotation and ForceSet as
            // cmdGoward, but adds no draw command. ForceSet can still update Base.ForceQuaternion.
            Microsoft.DirectX.Vector3 Distance;
            Microsoft.DirectX.Vector3 ScaleSet = ObjectMatrixCmd.MultiplyTopScale(Base.Scale);
            Distance = Microsoft.DirectX.Vector3.TransformCoordinate(new Microsoft.DirectX.Vector3(0f, 10f, 0f), Microsoft.DirectX.Matrix.Multiply(Microsoft.DirectX.Matrix.Scaling(ScaleSet), Microsoft.DirectX.Matrix.RotationQuaternion(Base.LocalRotation)));
            Microsoft.DirectX.Matrix BaseMatrix = BaseMatrixCmd;

            ForceSet(ref Distance, ref BaseMatrix);

            // Only the normalized direction is kept; later commands rescale it to their own length
            // in VectorCheck.
            Base.lastVector = Distance;
            Base.lastVector.Normalize();
            // A tension and angle of -1 mark them as not yet known, so VectorCheck fills them from
            // the next drawing command.
            Base.lastTension = -1;
            // Unlike VectorCheck, this frame also includes ForceQuaternion, and ParallelFrame is
            // rebuilt from it.
            Base.lastFrame = Microsoft.DirectX.Quaternion.Multiply(Microsoft.DirectX.Quaternion.Multiply(Base.LocalRotation, BaseQuaternionCmd), Base.ForceQuaternion);
            Base.lastScale = Base.Scale;
            Base.lastAngle = -1;
            Base.ParallelFrame = Microsoft.DirectX.Matrix.RotationQuaternion(Base.lastFrame);
        }

        // clear direction
        protected void VectorReset() {
            // A zero lastVector makes the next VectorCheck record a new direction instead of
            // reusing an old one.
            Base.lastVector = new Microsoft.DirectX.Vector3(0f, 0f, 0f);
            Base.lastAngle = -1;
            Base.lastTension = -1;
        }

        // apply stored vector to Draw command vector and scale
        private Microsoft.DirectX.Vector3 VectorCheck(Microsoft.DirectX.Vector3 Distance, float Tension, float Angle) {
            // With no stored vector, this command's own direction, tension, angle and frame are
            // recorded, and Distance is returned unchanged.
            if (Base.lastVector.Length() == 0) {
                Base.lastVector = Distance;
                Base.lastVector.Normalize();
                Base.lastTension = Tension;
                Base.lastFrame = Microsoft.DirectX.Quaternion.Multiply(Base.LocalRotation, BaseQuaternionCmd);
                Base.lastScale = Base.Scale;
                Base.lastAngle = Angle;
                Base.ParallelFrame = Microsoft.DirectX.Matrix.RotationQuaternion(Base.lastFrame);
                return Distance;
            } else {
                // The placeholder values of -1 left by cmdSetVector or VectorReset are filled in
                // here from the current command.
                if (Base.lastAngle < 0)
                    Base.lastAngle = Angle;
                if (Base.lastTension < 0)
                    Base.lastTension = Tension;
            }
            // Keeps the stored direction but uses this command's length. With lastVector (0,1,0)
            // and Distance (3,4,0), whose length is 5, the result is (0,5,0).
            return Microsoft.DirectX.Vector3.Scale(Base.lastVector, Distance.Length());
        }

        /// <summary>
        /// Moves the turtle to the end of a newly added drawing command and records that command's
        /// direction, tension, angle and end frame as the stored vector.
        /// </summary>
        private void VectorNew(Microsoft.DirectX.Vector3 cmdDistance, Microsoft.DirectX.Vector3 vecDistance, float Tension, float Angle, Microsoft.DirectX.Quaternion QuatEnd) {
            // Later commands are parented at DrawCmd.CommandNum, as read right after the add.
            Base.ParentIndex = DrawCmd.CommandNum;
            Base.Position = Microsoft.DirectX.Vector3.Add(Base.Position, vecDistance);
            // Uses the command's distance, normalized, while the position advances by vecDistance.
            Base.lastVector = Microsoft.DirectX.Vector3.Normalize(cmdDistance);
            Base.lastTension = Tension;
            Base.lastFrame = QuatEnd;
            Base.lastScale = Base.Scale;
            Base.lastAngle = Angle;
        }
#endregion
        #region Stump マッドキャップ・ストンプ cmdStump
        #region ストンプ・マッドキャップ：cmdStump
        /// <summary>
        /// Shorthand overload: it passes a new PassCommand and a null vector array to the full
        /// cmdStump and returns its result.
        /// </summary>
        internal bool cmdStump(float DistanceY, float Tension, int TwoSides, int Texflag, int Spiral) {
            return cmdStump(new PassCommand(), DistanceY, Tension, TwoSides, Texflag, Spiral, (Microsoft.DirectX.Vector3[])null);
        }
        #endregion

        #endregion
    }
}
