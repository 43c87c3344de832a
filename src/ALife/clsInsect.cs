/*
 * Simulates and animates an insect-like life form on top of clsLife. Each frame Think picks a
 * motion mode (fly, glide, hover, walk, stop or rest, jump) from where the creature stays and
 * where it is heading, then sets Accelerator and AccelAngle. Animation turns those into posture
 * and Speed, moves the body through the core and rebuilds the frame matrix. Private countdown
 * timers and random wander angles are shared between the Think helpers and Animation: Think adds
 * the wander angle to the control angle, and Animation rotates Speed back by it after the move.
 * InsectState holds the tuning values that drive all the random timings.
 */
using System;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    /// <summary>
    /// Insect の状態値を集めたクラスの定義
    /// </summary>
    public class clsInsect : clsLife
    {
        #region 定数
        /// <summary>
        /// While gliding, Speed and SpeedPast are scaled by this before PositionMove and by its
        /// reciprocal after it, so the glider covers half the distance this step but keeps its
        /// stored speed; it must be non-zero because its reciprocal is applied.
        /// </summary>
        const float conGlideSlowdown = 0.5f;
        /// <summary>
        /// Multiplier on the per-ecosphere turn rates. For example, TurnH of 0.01 gives a sky turn
        /// rate of 0.01 * π * 12.5 ≈ 0.393 rad/s; the jump turn in Animation also uses it.
        /// </summary>
        const float conSkyTurn = 12.5f;

        #endregion
        #region 変数
        /// <summary>
        /// Tuning values for this insect. Because InsectState is a class, the copying constructor
        /// assigns the same object, so both insects share it unless Copy is used.
        /// </summary>
        public InsectState State;

        /// <summary>
        /// Countdown until a new wander angle is drawn, for both flying and walking; setting it to
        /// 0 forces a redraw at the next check.
        /// </summary>
        private float msngMoveInterval;

        /// <summary>
        /// Random horizontal wander, added to Control.AngleH each Think step and taken back out of
        /// Speed after the move.
        /// </summary>
        private float msngMoveAngleH;

        /// <summary>
        /// Random vertical wander, used only while flying or gliding.
        /// </summary>
        private float msngMoveAngleV;

        /// <summary>
        /// Countdown for a hover in the sky, or for a stop or rest on the ground.
        /// </summary>
        private float msngStopTime;

        /// <summary>
        /// Countdown until the next fly/glide re-roll in the sky, the next stop/rest re-roll on the
        /// ground, or the end of a stay at a port.
        /// </summary>
        private float msngSubTime; 
        #endregion
        #region コンストラクター
        /// <summary>
        /// Builds the new insect from orgInsect's base data and takes over its State object.
        /// </summary>
        internal clsInsect(clsCore Core, lifPrimitives LPrms, clsInsect orgInsect) : base(Core, LPrms, orgInsect)
        {
            State = orgInsect.State;
        }
        /// <summary>
        /// ファイルからオープン
        /// </summary>
        internal clsInsect(clsCore Core, System.IO.BinaryReader fr) : base(Core, fr)
        {
            // The InsectState values come after the base data in the stream, in the order
            // LifeFileSave writes them.
            State = new InsectState();
            State.LifeFileOpen(fr);
        }
        /// <summary>
        /// The five timer floats are read after the base egg data, and only when SaveDetail is set.
        /// Their order and the SaveDetail condition must match EggFileSave, or every later read in
        /// the stream goes out of step.
        /// </summary>
        internal override void EggFileOpen(System.IO.BinaryReader r)
        {
            base.EggFileOpen(r);
            if (SaveDetail)
            {
                msngMoveInterval = r.ReadSingle();
                msngMoveAngleH = r.ReadSingle();
                msngMoveAngleV = r.ReadSingle();
                msngStopTime = r.ReadSingle();
                msngSubTime = r.ReadSingle();
            }
        }
        #endregion

        #region ファイルに保存
        /// <summary>
        /// Writes the timer state in exactly the order EggFileOpen reads it back.
        /// </summary>
        internal override void EggFileSave(System.IO.BinaryWriter w)
        {
            base.EggFileSave(w);
            if (SaveDetail)
            {
                w.Write(msngMoveInterval);
                w.Write(msngMoveAngleH);
                w.Write(msngMoveAngleV);
                w.Write(msngStopTime);
                w.Write(msngSubTime);
            }
        }
        #endregion

        #region フレーム状態の計算
        /// <summary>
        /// シミュレーション
        /// </summary>
        /// <param name="StepTime"></param>
        protected override void Think(float StepTime)
        {
            // A zero step skips all decisions; it also guards the divisions by StepTime in the
            // turn caps and in the jump take-off turn.
            if (StepTime != 0)
            {
                // FallForce is computed first because the jump calculation in MoveActionCheck
                // needs it negative, so that l / -FallForce is positive under the square root.
                FallForceCal(CommonState.Physical.Gravity);
                
                // A creature that is not animated is moved passively as an object.
                if (boolAnimated)
                {
                    switch (mEcosphereStay)
                    {
                        case Ecosphere.Sky:
                            // Motion kinds ordered below Fly are treated as non-flying. On
                            // entering the sky from one of them, the timers are zeroed so the next
                            // FlyHoverCheck draws a new wander angle and re-rolls fly or glide.
                            // The creature gets a launch speed of forward plus up, times two body
                            // lengths; for example, with forward (1,0,0), up (0,1,0) and
                            // mFullLength 1, Speed is (2,2,0), and the destination is set that far
                            // ahead.
                            if (DoAction < MotionKind.Fly)
                            {
                                DoAction = MotionKind.Fly;
                                DoPrepar = PreparKind.None;
                                msngMoveInterval = 0;
                                msngSubTime = 0;
                                Speed = (WayVectorX + PlaceUp) * mFullLength * 2;
                                mDestPosition = plaPosition + Speed;
                            }
                            
                            // 移動状態を設定して計算
                            AccelBase = CommonState.GetAccelBase(mEcosphereStay);
                            // Fly and Glide pass false; every other sky motion, such as Hover,
                            // passes true.
                            if (DoAction == MotionKind.Fly || DoAction == MotionKind.Glide)
                                ThinkFlying(StepTime, false);
                            else
                                ThinkFlying(StepTime, true);

                            // FlyHoverCheck may change DoAction, so the wander step below sees the
                            // updated mode.
                            FlyHoverCheck(StepTime);

                            if (DoAction == MotionKind.Fly || DoAction == MotionKind.Glide)
                            {
                                // 直飛行
                                Control.AngleH = Control.AngleH + msngMoveAngleH;
                                Control.AngleV = Control.AngleV + msngMoveAngleV;
                            }
                            
                            // Accelerator is normalised by AccelBase and integrated from
                            // AccelSpeed. The gain is 6 when chasing bait while speeding up, and 4
                            // otherwise. The result is clamped between -0.5 and the cruise value
                            // for gear+1 and the requested flock mode, then rescaled and damped.
                            // Example: Accelerator 2 with AccelBase 2 gives 1; adding 0.5*4*1*0.1
                            // gives 1.2; a cruise value of 1 clamps it to 1; ResistDown 1 gives
                            // 1*2*0.9 = 1.8.
                            Accelerator = Accelerator / AccelBase;
                            if (mDestKind == DKind.Bait && Control.AccelSpeed > 0)
                                Accelerator += Control.AccelSpeed * 6f * SpeedDash * StepTime;
                            else
                                Accelerator += Control.AccelSpeed * 4f * SpeedDash * StepTime;
                            if (Accelerator > lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq])
                                Accelerator = lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq];
                            if (Accelerator < -0.5f)
                                Accelerator = -0.5f;
                            Accelerator = Accelerator * AccelBase * (1 - ResistDown * StepTime);

                            AdjustAngleFlying();

                            float AAI;
                            // The turn rate takes the sign of the remaining angle. The cap below
                            // stops one step from overshooting it: with a rate of 0.393, a
                            // StepTime of 0.1 and an AngleH of 0.02, the rate becomes 0.2.
                            AAI = (float)(CommonState.TurnH[(int)mEcosphereStay] * Math.PI * conSkyTurn);
                            if (Control.AngleH > 0)
                                AccelAngle.Y = AAI;
                            else
                                AccelAngle.Y = -AAI;
                            if (Math.Abs(AccelAngle.Y * StepTime) > Math.Abs(Control.AngleH))
                                AccelAngle.Y = Control.AngleH / StepTime;
                            AAI = (float)(CommonState.TurnV[(int)mEcosphereStay] * Math.PI * conSkyTurn);
                            if (Control.AngleV > 0)
                                AccelAngle.Z = AAI;
                            else
                                AccelAngle.Z = -AAI;
                            if (Math.Abs(AccelAngle.Z * StepTime) > Math.Abs(Control.AngleV))
                                AccelAngle.Z = Control.AngleV / StepTime;
                            // Flight never rolls the body.
                            AccelAngle.X = 0;
                            
                            // Clears the fall force computed at the start of the step, while in
                            // the sky.
                            FallForce = 0;
                            break;
                        case Ecosphere.Land:
                        case Ecosphere.TopWater:
                        case Ecosphere.BottomWater:
                            // When the creature stands on its own sphere it walks. Otherwise it is
                            // between spheres and moves passively as an object.
                            if (EcosphereWhere == mEcosphereStay)
                            {
                                // Kinds from Jump upward are treated as airborne and are resolved
                                // on touchdown. A Jump with no pending preparation becomes Move. A
                                // Fly with a preparation pending is kept, so its animation can
                                // finish. On Land with a FlyFinish action, the creature plays that
                                // finish; otherwise it walks with fresh timers.
                                if (DoAction >= MotionKind.Jump)
                                {
                                    if (DoAction == MotionKind.Jump)
                                    {
                                        if (DoPrepar == PreparKind.None)
                                        {
                                            DoAction = MotionKind.Move;
                                            msngMoveInterval = 0;
                                            msngSubTime = 0;
                                        }                                        
                                    }
                                    else if (DoAction != MotionKind.Fly || DoPrepar == PreparKind.None)
                                    {                                        
                                        if (EcosphereWhere == Ecosphere.Land && lifPrms.Action.Active(clsAction.ActionKind.FlyFinish))
                                        {
                                            DoAction = MotionKind.Fly;
                                            DoPrepar = PreparKind.Finish;
                                        }
                                        else
                                        {
                                            DoAction = MotionKind.Move;
                                            DoPrepar = PreparKind.None;
                                            msngMoveInterval = 0;
                                            msngSubTime = 0;
                                        }
                                    }
                                }

                                // 地上(下水面)移動
                                AccelBase = CommonState.GetAccelBase(mEcosphereStay);
                                // At a port, the creature stays until msngSubTime runs out, then
                                // re-rolls stop or rest.
                                if (mDestKind == DKind.Port)
                                {
                                    ThinkPort(StepTime);
                                    msngSubTime -= StepTime;
                                    if (msngSubTime < 0)
                                        DoAction = DoActionStop();
                                }
                                else
                                {
                                    // 移動状態を設定して計算
                                    if (DoPrepar == PreparKind.None)
                                    {
                                        if (DoAction == MotionKind.Move)
                                            ThinkRuning(StepTime, false);
                                        else
                                            ThinkRuning(StepTime, true);
                                        MoveActionCheck(StepTime);
                                    }
                                    else
                                        ThinkRuning(StepTime, true);

                                    if (DoAction == MotionKind.Move)
                                    {
                                        // 直歩行
                                        Control.AngleH = Control.AngleH + msngMoveAngleH;
                                    }
                                    
                                    // This is the same integration as in flight. When the current
                                    // action is not Walk, the gain drops to 2; while walking it is
                                    // 6 toward bait and 4 otherwise.
                                    Accelerator = Accelerator / AccelBase;
                                    if (ActionQue.CurrentActionCheck(clsAction.ActionKind.Walk))
                                    {
                                        if (mDestKind == DKind.Bait)
                                            Accelerator += Control.AccelSpeed * 6f * SpeedDash * StepTime;
                                        else
                                            Accelerator += Control.AccelSpeed * 4f * SpeedDash * StepTime;
                                    }
                                    else
                                        Accelerator += Control.AccelSpeed * 2f * SpeedDash * StepTime;
                                    if (Accelerator > lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq])
                                        Accelerator = lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq];

                                    if (Accelerator < -0.5f)
                                        Accelerator = -0.5f;
                                    Accelerator = Accelerator * AccelBase * (1 - ResistDown * StepTime);

                                    AdjustAngleRuning();

                                    AccelAngleEquality(StepTime);
                                }
                            }
                            else
                            {
                                // A jumper whose speed in its own frame points downward is
                                // landing. It plays JumpFinish if that action is active; otherwise
                                // it walks on.
                                if (DoAction == MotionKind.Jump && Microsoft.DirectX.Vector3.TransformNormal(Speed, PosMatrixInv).Y < 0)
                                {
                                    if (lifPrms.Action.Active(clsAction.ActionKind.JumpFinish))
                                        DoPrepar = PreparKind.Finish;
                                    else
                                        DoAction = MotionKind.Move;
                                }
                                
                                ThinkObject(StepTime);
                            }
                            // On the take-off frame the creature turns 0.8 of the remaining angle
                            // per unit time. For example, an AngleH of 0.5 and a StepTime of 0.1
                            // give 4 rad/s, with no pitch or roll.
                            if (DoAction == MotionKind.Jump && DoPrepar == PreparKind.Ok)
                            {
                                AccelAngle.Y = Control.AngleH / StepTime * 0.8f;
                                AccelAngle.Z = 0;
                                AccelAngle.X = 0;
                            }
                            break;
                        default :
                            // Any other ecosphere uses the generic life behaviour.
                            ThinkLife(StepTime);
                            break;
                    }
                }
                else
                    ThinkObject(StepTime);

                // Gravity is skipped while docked at a port and on the jump take-off frame, where
                // Animation sets the jump velocity itself.
                if (mDestKind != DKind.Port)
                {
                    if (DoAction != MotionKind.Jump || DoPrepar != PreparKind.Ok)
                    {
                        GravityForce(StepTime, CommonState.Physical.Cling);
                    }
                }
            }
        }
        /// <summary>
        /// In Hover, expiry of msngStopTime or having bait as the destination switches to a
        /// fly/glide roll. Because the Fly/Glide block is not an else, it runs in the same call.
        /// When the move interval expires, a new one is drawn as FlyInterval*5*(0.5..1.5); for 0.2
        /// that is 0.5 to 1.5 s.
        /// </summary>
        private void FlyHoverCheck(float StepTime)
        {
            if (DoAction == MotionKind.Hover)
            {
                msngStopTime -= StepTime;
                if (mDestKind == DKind.Bait || msngStopTime < 0)
                    DoAction = DoActionFly();
            }
            if (DoAction == MotionKind.Fly || DoAction == MotionKind.Glide)
            {
                msngSubTime -= StepTime;
                if (msngSubTime < 0)
                    DoAction = DoActionFly();
                msngMoveInterval -= StepTime;
                if (msngMoveInterval < 0)
                {
                    msngMoveInterval = (float)(State.FlyInterval * 5 * (mCore.Rnd.NextDouble() + 0.5));
                    // Wander is drawn only without a destination, or when the destination is
                    // farther than the creature travels in the new interval. The horizontal angle
                    // lies within ±FlyStraight*π/2 (±0.393 rad for 0.25), and the vertical angle
                    // within half of that.
                    if (mDestKind == DKind.None || Control.Distance > Control.CurrentSpeed * msngMoveInterval)
                    {
                        msngMoveAngleH = (float)((mCore.Rnd.NextDouble() - 0.5) * State.FlyStraight * Math.PI);
                        msngMoveAngleV = (float)((mCore.Rnd.NextDouble() - 0.5) * State.FlyStraight * Math.PI * 0.5);
                    }
                    else
                    {
                        msngMoveAngleH = 0;
                        msngMoveAngleV = 0;
                    }
                    // A hover starts only if the creature is not chasing bait, the roll is below
                    // HoverRatio, it is not close to a landing destination, and it is not low
                    // above the ground in body lengths. Its length is HoverTime*5*(0.5..1.5); for
                    // 0.5 that is 1.25 to 3.75 s.
                    if (mDestKind != DKind.Bait && mCore.Rnd.NextDouble() < State.HoverRatio &&
                        !(mDestKind == DKind.Landing && Control.Length < AccelBase * conActionLanding)
                        && !(AboveGroundLevel / mFullLength < AccelBase * conActionLanding))
                    {
                        msngStopTime = (float)(State.HoverTime * 5 * (mCore.Rnd.NextDouble() + 0.5));
                        DoAction = MotionKind.Hover;
                    }
                }
            }
        }
        /// <summary>
        /// Draws the next fly/glide duration as GlideTime*5*(0.5..1.5), 0.5 to 1.5 s for 0.2. Glide
        /// is chosen only when the roll is below GlideRatio and the creature is decelerating.
        /// </summary>
        private MotionKind DoActionFly()
        {
            msngSubTime = (float)(State.GlideTime * 5 * (mCore.Rnd.NextDouble() + 0.5));
            if (mCore.Rnd.NextDouble() < State.GlideRatio && Control.AccelSpeed < 0)
                return MotionKind.Glide;
            return MotionKind.Fly;
        }

        private void MoveActionCheck(float StepTime)
        {
            // Heading into the sky starts Fly at once. The FlyReady preparation is used only when
            // standing on Land. The return skips all walking logic.
            if (EcosphereGoing == Ecosphere.Sky)
            {
                DoAction = MotionKind.Fly;
                if (EcosphereWhere == Ecosphere.Land && lifPrms.Action.Active(clsAction.ActionKind.FlyReady))
                    DoPrepar = PreparKind.Ready;
                else
                    DoPrepar = PreparKind.None;
                return;
            }
            // Kinds below Move are the stopped ones. When the stop time runs out, or bait is the
            // target, the creature walks unless StopOk holds; if it does, a new stop time is
            // drawn, StopTime*10*(0.5..1.5), 1.25 to 3.75 s for 0.25. Otherwise msngSubTime
            // re-rolls between stop and rest.
            if (DoAction < MotionKind.Move)
            {
                msngStopTime -= StepTime;
                if (mDestKind == DKind.Bait || msngStopTime < 0)
                {
                    if (!StopOk)
                        DoAction = MotionKind.Move;
                    else
                        msngStopTime = (float)(State.StopTime * 10 * (mCore.Rnd.NextDouble() + 0.5));
                }
                else
                {
                    msngSubTime -= StepTime;
                    if (msngSubTime < 0)
                        DoAction = DoActionStop();
                }
            }
            // This also runs in the same call right after a stopped creature switches to Move.
            if (DoAction == MotionKind.Move)
            {
                if (StopOk)
                {
                    msngStopTime = (float)(State.StopTime * 10 * (mCore.Rnd.NextDouble() + 0.5));
                    DoAction = DoActionStop();
                    return;
                }
                msngMoveInterval -= StepTime;
                if (msngMoveInterval < 0)
                {
                    // WalkInterval 0.8 gives a new interval between 2 and 6 s. The horizontal
                    // wander lies within ±WalkStraight*π/2.
                    msngMoveInterval = (float)(State.WalkInterval * 5 * (mCore.Rnd.NextDouble() + 0.5));
                    if (mDestKind == DKind.None || Control.Distance > Control.CurrentSpeed * msngMoveInterval)
                    {
                        msngMoveAngleH = (float)((mCore.Rnd.NextDouble() - 0.5) * State.WalkStraight * Math.PI);
                    }
                    else
                        msngMoveAngleH = 0;
                    if (mDestKind != DKind.Bait && mCore.Rnd.NextDouble() < State.StopRatio)
                    {
                        msngStopTime = (float)(State.StopTime * 10 * (mCore.Rnd.NextDouble() + 0.5));
                        DoAction = DoActionStop();
                        return;
                    }
                    else
                    {
                        // Only Land and BottomWater set a jump ratio. TopWater keeps 0, and since
                        // NextDouble() < 0 is never true, a creature on TopWater never jumps.
                        float JRatio = 0, JHeight = 0;
                        if (mEcosphereStay == Ecosphere.Land)
                        {
                            JRatio = CommonState.LandJumpRatio;
                            JHeight = CommonState.LandJumpHeight;
                        }
                        else if (mEcosphereStay == Ecosphere.BottomWater)
                        {
                            JRatio = CommonState.BottomWaterJumpRatio;
                            JHeight = CommonState.BottomWaterJumpHeight;
                        }
                        // A jump needs a distance above 1, a successful roll, and the target
                        // within ±45° ahead.
                        if (Control.Distance > 1 && mCore.Rnd.NextDouble() < JRatio && Control.AngleH < Math.PI / 4 && Control.AngleH > -Math.PI / 4)
                        {
                            float l, t;
                            // l is the jump height in world units, t = sqrt(l / -FallForce), and
                            // the launch speed is -FallForce * t. Example: l 0.5 and FallForce -2
                            // give t 0.5 and speed 1. Control.Distance is scaled by mFullLength so
                            // it is compared in the same units as speed * t, here 0.5.
                            l = CommonState.RealSize * JHeight * mCore.MeterScale;
                            t = (float)Math.Sqrt(l / -FallForce);
                            mJumpSpeed = -FallForce * t;
                            if (Control.Distance * mFullLength > mJumpSpeed * t)
                            {
                                DoAction = MotionKind.Jump;
                                if (lifPrms.Action.Active(clsAction.ActionKind.JumpReady))
                                    DoPrepar = PreparKind.Ready;
                                else
                                    DoPrepar = PreparKind.Ok;
                                // No wander is applied during a jump.
                                msngMoveAngleH = 0;
                                // A target closer than twice speed*t gets a reduced speed.
                                // Example: a distance of 0.8, speed 1 and StepTime 0.1 give
                                // sqrt((0.8 - 0.1) * 2 * 0.5) ≈ 0.837.
                                if (Control.Distance * mFullLength < mJumpSpeed * t * 2)
                                {
                                    mJumpSpeed = (float)Math.Sqrt((Control.Distance * mFullLength - mJumpSpeed * StepTime) * -FallForce * 0.5f);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sets msngSubTime to RestTime*10*(0.5..1.5), 1.25 to 3.75 s for 0.25, which the walking
        /// and port logic count down before the next re-roll. The creature rests if the roll is
        /// below RestRatio and stops otherwise.
        /// </summary>
        protected override MotionKind DoActionStop()
        {
            msngSubTime = (float)(State.RestTime * 10 * (mCore.Rnd.NextDouble() + 0.5));
            if (mCore.Rnd.NextDouble() < State.RestRatio)
            {
                return MotionKind.Rest;
            }
            return MotionKind.Stop;
        }

        #endregion

        #region アニメーションの処理
        /// <summary>
        /// アニメーション
        /// </summary>
        /// <param name="StepTime"></param>
        protected override void Animation(float StepTime)
        {
            // A zero step skips posture and speed changes, but the frame is still re-placed and
            // moved below.
            if (StepTime != 0)
            {
                if (boolAnimated)
                {
                    Microsoft.DirectX.Vector3 JMPSpeed;
                    JMPSpeed = new Microsoft.DirectX.Vector3(0, 0, 0);
                    switch (mEcosphereStay)
                    {
                        // In the sky, a non-acrobatic creature is levelled and, unless chasing
                        // bait, eased straight in proportion to how far DistanceV is below 1. Near
                        // a landing destination, its up axis is blended from the destination
                        // direction (at zero length) to its current up (at the landing threshold).
                        // A diving or acrobatic creature only updates its posture toward
                        // mQuatIdentity.
                        case Ecosphere.Sky:
                            RotationAngle(StepTime);
                            if (!boolAcrobat)
                            {
                                WayMatrix = WayIdentityUp(WayMatrix, StepTime * 2f);
                                if (DoAction != MotionKind.Diving)
                                {
                                    if (mDestKind != DKind.Bait && Control.DistanceV < 1)
                                        WayMatrix = WayIdentity(WayMatrix, (1 - Control.DistanceV) * StepTime);

                                    PostureMatrix = WayMatrix;
                                    if (mDestKind == DKind.Landing && Control.Length < AccelBase * conActionLanding)
                                    {
                                        PostureQuatUpdate(Lib.ParallelQuaternion(PostureVectorY, Vector3.Lerp(mDestDir, PostureVectorY, Control.Length / (AccelBase * conActionLanding))), StepTime);
                                    }
                                    else
                                        PostureQuatUpdate(QuatIdentity(PostureMatrix, 1 - CommonState.TurnV[(int)Ecosphere.Sky]), StepTime);
                                }
                                else
                                {
                                    PostureMatrix = WayMatrix;
                                    PostureQuatUpdate(mQuatIdentity, StepTime);
                                }
                            }
                            else
                            {
                                PostureMatrix = WayMatrix;
                                PostureQuatUpdate(mQuatIdentity, StepTime);
                            }
                            // Speed is taken into the body frame, the hover/fall reaction is added
                            // and its vertical part is kept as msngLandingSpeedY, and the result
                            // is returned to world space with Force added.
                            Speed = Microsoft.DirectX.Vector3.TransformNormal(Speed, PosMatrixInv);
                            Speed += FallingReactionSpeed(HoverSpeed(), StepTime);
                            msngLandingSpeedY = Speed.Y;
                            Speed = Microsoft.DirectX.Vector3.TransformNormal(Speed + Force, PosMatrix);
                            break;
                        case Ecosphere.Land:
                        case Ecosphere.TopWater:
                        case Ecosphere.BottomWater:
                            // On the take-off frame, the way matrix is rebuilt from the place up
                            // vector and forward. JMPSpeed replaces the current velocity with
                            // forward*mJumpSpeed, and the same change is removed from Force.
                            // Force.Y is lowered by mJumpSpeed only for the friction call and then
                            // restored. The final Speed is forward and up jump speed plus Force;
                            // with mJumpSpeed 1 that is about (1,1,0) before Force. Clearing
                            // DoPrepar ends the take-off case in both Think and Animation.
                            if (DoAction == MotionKind.Jump && DoPrepar == PreparKind.Ok)
                            {
                                // ジャンプ中

                                RotationAngle(StepTime);
                                if (!boolAcrobat)
                                {
                                    WayMatrix = Lib.FixedUpMatrix(PlaceUp, WayVectorX);
                                    PostureMatrix = WayMatrix;
                                    PostureQuatUpdate(mQuatIdentity, StepTime);
                                }
                                else
                                {
                                    PostureMatrix = WayMatrix;
                                    PostureQuatUpdate(mQuatIdentity, StepTime);
                                }

                                JMPSpeed = Vector3.Scale(WayVectorX, mJumpSpeed) - Speed;
                                Speed += JMPSpeed;
                                Force -= Vector3.TransformNormal(JMPSpeed, PosMatrixInv);
                                Force.Y -= mJumpSpeed;
                                StopFrictionMove(CommonState.Physical.StopFriction, CommonState.Physical.Friction);
                                Force.Y += mJumpSpeed;
                                Speed = Speed + Vector3.Scale(WayVectorY, mJumpSpeed) + Vector3.TransformNormal(Force, PosMatrix);
                                AccelAngle.Y = Control.AngleH * CommonState.TurnH[(int)mEcosphereStay] * conSkyTurn * conStopTurn;
                                Accelerator = lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq] * AccelBase;
                                DoPrepar = PreparKind.None;
                            }
                            else if (EcosphereWhere == mEcosphereStay)
                            {
                                if (mDestKind == DKind.Port)
                                {
                                    // At a port, the creature is pinned to the destination plus
                                    // its landing offset and turned toward mDestDir, without
                                    // integrating Speed.
                                    plaPosition = mDestPosition + LandingTopBottom;

                                    WayMatrix *= Lib.ParallelMatrix(JointWayVector, mDestDir, StepTime);
                                    PostureMatrix = WayMatrix;
                                }
                                else
                                {
                                    RotationAngle(StepTime);
                                    if (!boolAcrobat)
                                    {
                                        // On TopWater only WayIdentity is applied; other surfaces
                                        // get WayIdentityUp followed by WayIdentityNormal.
                                        if (mEcosphereStay == Ecosphere.TopWater)
                                            WayMatrix = WayIdentity(WayMatrix, StepTime);
                                        else
                                        {
                                            WayMatrix = WayIdentityUp(WayMatrix, StepTime * 2f);
                                            WayMatrix = WayIdentityNormal(WayMatrix, StepTime);
                                        }
                                        PostureMatrix = WayMatrix;
                                        PostureQuatUpdate(mQuatIdentity, StepTime);
                                    }
                                    else
                                    {
                                        PostureMatrix = WayMatrix;
                                        PostureQuatUpdate(mQuatIdentity, StepTime);
                                    }
                                    Speed = Microsoft.DirectX.Vector3.TransformNormal(Speed, PosMatrixInv);
                                    JMPSpeed = FallingReactionSpeed(HoverSpeed(), StepTime);
                                    Speed += JMPSpeed;
                                    // Only on Land and BottomWater is the reaction taken out of
                                    // Force and friction applied; on TopWater it is not.
                                    if (EcosphereWhere == Ecosphere.Land || EcosphereWhere == Ecosphere.BottomWater)
                                    {
                                        Force -= JMPSpeed;
                                        StopFrictionMove(CommonState.Physical.StopFriction, CommonState.Physical.Friction);
                                    }
                                    Speed = Microsoft.DirectX.Vector3.TransformNormal(Speed + Force, PosMatrix);
                                }
                            }
                            else
                            {
                                // 縁の間移動中
                                AnimationObject(StepTime);
                            }
                            break;
                        default :
                            AnimationLife(StepTime);
                            break;
                    }

                    EatLandingCheck(StepTime);
                    ActionSet(StepTime);
                }
                else
                    AnimationObject(StepTime);
            }
            // The vibration offset and top/bottom extents are computed before the move, because
            // FrameCalc uses FrameShift.
            FrameShift = CenterShiftVibration(StepTime);
            TopBottomCalc(FrameShift);
            // The pre-move position is kept for AdjustSphereLevel.
            Microsoft.DirectX.Vector3 vecPastPosition = plaPosition;
            if (mDestKind == DKind.Port)
                SendMessage(mCore.PositionPort(this, CommonState.Physical));
            else
            {
                if (DoAction == MotionKind.Glide)
                {
                    Speed.Scale(conGlideSlowdown);
                    SpeedPast.Scale(conGlideSlowdown);
                }
                SendMessage(mCore.PositionMove(this, StepTime, CommonState.Physical));
                if (DoAction == MotionKind.Glide)
                {
                    Speed.Scale(1/conGlideSlowdown);
                    SpeedPast.Scale(1/conGlideSlowdown);
                }
            }
            FrameCalc();
            AdjustSphereLevel(vecPastPosition);

            // WayMatrixInv is refreshed after every change to WayMatrix in this frame.
            WayMatrixInv = Matrix.Invert(WayMatrix);

            // After the move, Speed is rotated back by the wander angles: both axes for Fly and
            // Glide, horizontal only for Move. Jump, Hover and any other kind are left as they
            // are.
            if (StepTime != 0)
            {
                switch (DoAction)
                {
                    case MotionKind.Jump:
                    case MotionKind.Hover:
                        break;
                    case MotionKind.Glide:
                    case MotionKind.Fly:
                        if (msngMoveAngleH != 0)
                            Speed = Microsoft.DirectX.Vector3.TransformNormal(Speed, Microsoft.DirectX.Matrix.RotationAxis(WayVectorY, -msngMoveAngleH));
                        if (msngMoveAngleV != 0)
                            Speed = Microsoft.DirectX.Vector3.TransformNormal(Speed, Microsoft.DirectX.Matrix.RotationAxis(WayVectorZ, -msngMoveAngleV));
                        break;
                    case MotionKind.Move:
                        if (msngMoveAngleH != 0)
                            Speed = Microsoft.DirectX.Vector3.TransformNormal(Speed, Microsoft.DirectX.Matrix.RotationAxis(WayVectorY, -msngMoveAngleH));
                        break;
                }
            }
        }

        /// <summary>
        /// With DirectX row-vector matrices, FrameShift is applied in model space first, then scale
        /// and posture, then the world position. NewPos receives the mouth plus bounding-centre
        /// point carried through the same transform.
        /// </summary>
        internal override void FrameCalc()
        {
            mCore.LoopShiftCheck(this);
            Microsoft.DirectX.Matrix CurPostMat;
            CurPostMat = mtxScale * PostureMatrix;
            mFrame = Matrix.Translation(FrameShift) * CurPostMat * Matrix.Translation(plaPosition);
            NewPos(Microsoft.DirectX.Vector3.TransformCoordinate(MouthShift + mBoundingCenter, CurPostMat) + plaPosition);
        }
        /// <summary>
        /// Produces a vertical bob while flying. If FlyVibration is 0, or there is no flying time,
        /// the result is zero. A flight that follows a non-flying action fades in by PastRatio; a
        /// flight that has just ended fades out by 1 - PastRatio.
        /// </summary>
        private Microsoft.DirectX.Vector3 CenterShiftVibration(float StepTime)
        {
            Microsoft.DirectX.Vector3 BaseShift;
            BaseShift = new Microsoft.DirectX.Vector3(0, 0, 0);
            if (State.FlyVibration != 0)
            {
                float CTm;
                bool Past = false, Current = false;
                if (ActionQue.CurrentActionCheck(clsAction.ActionKind.Fly) || ActionQue.CurrentActionCheck(clsAction.ActionKind.FlyEat))
                {
                    if (ActionQue.PastAction >= 0 && !ActionQue.PastActionCheck(clsAction.ActionKind.Fly) && !ActionQue.PastActionCheck(clsAction.ActionKind.FlyEat))
                        Past = true;
                    CTm = ActionQue.CurrentTime;
                }
                else if (ActionQue.PastActionCheck(clsAction.ActionKind.Fly) || ActionQue.PastActionCheck(clsAction.ActionKind.FlyEat))
                {
                    Current = true;
                    CTm = ActionQue.PastTime;
                }
                else
                    CTm = 0;
                if (CTm != 0)
                {
                    // The time rises linearly over 0.4, falls over the next 0.6, and is then eased
                    // by a cosine. Example: 0.2 gives 0.5 and then 0.5; 0.4 gives 1.0; 0.7 gives
                    // 0.5. With FlyVibration 0.3, the peak shift is 0.3.
                    if (CTm < 0.4f)
                        CTm = CTm / 0.4f;
                    else
                        CTm = 1 - (CTm - 0.4f) / 0.6f;

                    CTm = (float)(0.5 - Math.Cos(CTm * Math.PI) * 0.5);
                    if (Past)
                        CTm = CTm * ActionQue.PastRatio;
                    else if (Current)
                        CTm *= (1 - ActionQue.PastRatio);
                    // Near a landing or port target, the bob shrinks linearly to zero with the
                    // remaining length.
                    if (mDestKind == DKind.Landing || mDestKind == DKind.Port)
                        if (Control.Length < AccelBase * conActionLanding)
                            CTm = CTm * Control.Length / (AccelBase * conActionLanding);
                    BaseShift = new Microsoft.DirectX.Vector3(0, CTm * State.FlyVibration, 0);
                }

            }
            return BaseShift;

        }

        /// <summary>
        /// 2Dアニメーションの計算
        /// </summary>
        /// <param name="StepTime"></param>
        /// <param name="AnimKind"></param>
        internal override void Animation2D(float StepTime, string AnimKind)
        {
            float StpAngle, FrmAngleH, FrmAngle, FrmAngleV;
            switch (AnimKind)
            {
                case "Butterfly":
                    if (StepTime < 0.2)
                        StepTime *= 10;
                    else
                        StepTime = 2 + (StepTime - conStopTurn) * 2.5f;
                    StpAngle = StepTime % 1;

                    if (StepTime < 1)
                    {
                        FrmAngle = 145;
                        FrmAngleV = 20;
                        FrmAngleH = -25;
                        ActionQue.ActionSet(clsAction.ActionKind.Fly, 0.4f + StpAngle * 0.6f);
                    }
                    else if (StepTime < 2)
                    {
                        FrmAngle = 35;
                        FrmAngleV = 20;
                        FrmAngleH = 25;
                        ActionQue.ActionSet(clsAction.ActionKind.Fly, 0.4f + StpAngle * 0.6f);
                    }
                    else if (StepTime < 3)
                    {
                        FrmAngle = 120;
                        FrmAngleV = 60;
                        FrmAngleH = -25;
                        ActionQue.ActionSet(clsAction.ActionKind.Stop, 0.5f + StpAngle * 0.5f);
                    }
                    else
                    {
                        FrmAngle = 215;
                        FrmAngleV = 0;
                        FrmAngleH = -25;
                        ActionQue.ActionSet(clsAction.ActionKind.Stop, 0.5f + StpAngle * 0.5f);
                    }
                    mFrame =
                        Microsoft.DirectX.Matrix.Multiply(mtxScale, Microsoft.DirectX.Matrix.RotationYawPitchRoll((float)(FrmAngle * Math.PI / 180), (float)(FrmAngleH * Math.PI / 180), (float)(FrmAngleV * Math.PI / 180)));
                    break;
                default:
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Insectの運動状態を定義するクラス
        /// </summary>
        public class InsectState : ICloneable
        {
            // Default value
            #region 定数定義領域

            // 移動時の横ぶれの半角
            public float WalkStraight = 0.25f;
            // 移動時の直進時間
            public float WalkInterval = 0.8f;
            // Sp＝０の時の静止比率
            public float StopRatio = 0.5f;
            // Sp＝０の時の静止時間
            public float StopTime = 0.25f;
            // 静止時の休憩比率
            public float RestRatio = 0.2f;
            // 静止時の休憩時間
            public float RestTime = 0.25f;

            // 飛行時の横ぶれ
            public float FlyStraight = 0.25f;
            // 飛行時の直進時間
            public float FlyInterval = 0.2f;
            // 飛行時の縦振動
            public float FlyVibration = 0.3f;
            // 飛行時のホバーリング比率
            public float HoverRatio = 0.25f;
            // 飛行時のホバーリング時間
            public float HoverTime = 0.5f;
            // 飛行時の滑空比率
            public float GlideRatio = 0.25f;
            // 飛行時の滑空時間
            public float GlideTime = 0.2f;
            #endregion

            #region コンストラクタ
            public InsectState()
            {
            }
            #endregion

            #region データローダー
            /// <summary>
            /// Reads the 13 floats in the same order LifeFileSave writes them; the two methods must
            /// change together.
            /// </summary>
            public void LifeFileOpen(System.IO.BinaryReader fr)
            {
                WalkStraight = fr.ReadSingle();
                WalkInterval = fr.ReadSingle();
                StopRatio = fr.ReadSingle();
                StopTime = fr.ReadSingle();
                RestRatio = fr.ReadSingle();
                RestTime = fr.ReadSingle();

                FlyStraight = fr.ReadSingle();
                FlyInterval = fr.ReadSingle();
                FlyVibration = fr.ReadSingle();
                HoverRatio = fr.ReadSingle();
                HoverTime = fr.ReadSingle();
                GlideRatio = fr.ReadSingle();
                GlideTime = fr.ReadSingle();
            }
            #endregion
            #region データセーブ
            /// <summary>
            /// The write order must match LifeFileOpen.
            /// </summary>
            public void LifeFileSave(System.IO.BinaryWriter sw)
            {
                sw.Write(WalkStraight);
                sw.Write(WalkInterval);
                sw.Write(StopRatio);
                sw.Write(StopTime);
                sw.Write(RestRatio);
                sw.Write(RestTime);

                sw.Write(FlyStraight);
                sw.Write(FlyInterval);
                sw.Write(FlyVibration);
                sw.Write(HoverRatio);
                sw.Write(HoverTime);
                sw.Write(GlideRatio);
                sw.Write(GlideTime);
            }
            #endregion

            #region 量産複製
            /// <summary>
            /// All fields are floats, so the memberwise clone is fully independent of the original.
            /// </summary>
            public InsectState Copy()
            {
                return (InsectState)this.Clone();
            }
            public object Clone()
            {
                return this.MemberwiseClone();
            }
            #endregion
        }
    }
}
