/*
 * Simulates one creature or object of an artificial-life world. Each frame FrameMove picks the
 * point to head for (a tracked life or part, a fixed destination, or the vecResult direction),
 * times out an unreachable EcosphereGoing, then calls Think, Animation and HabitatCalc in that
 * order. Think turns the destination into the Control struct and updates Accelerator and the turn
 * rates in AccelAngle; Animation applies them to WayMatrix, PostureMatrix and Speed, has mCore
 * move the body and re-inverts WayMatrix. HabitatCalc samples terrain ahead into steering vectors
 * for the next frame. Save and load methods must keep matching field order.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    /// <summary>
    /// A life or object that flocks, steers and animates itself. It is built by a constructor
    /// followed by CreateLife or EggFileOpen, advanced once per frame by FrameMove, and taken out
    /// of the factory by DeleteLife. Position, speed, force and the position matrices it uses are
    /// inherited, not declared here.
    /// </summary>
    public class clsLife : clsPosition
    {
        #region - Constants -
        /// <summary>
        /// Arrival hysteresis in body lengths per second. ThinkFlying and ThinkRuning mark arrival
        /// when Control.Length falls below conArrivalLength*StepTime, and clear it only above
        /// conPullLength*StepTime. With StepTime 0.1 that means arrival below 0.1 and departure
        /// above 0.5 body lengths, so a body hovering in between does not flip ARRIVED/STARTED
        /// every frame.
        /// </summary>
        private const float conArrivalLength = 1;
        /// <summary>
        /// Also caps the landing pull along mDestDir in ThinkFlying at 5 body lengths. With a
        /// random extra of up to the same amount, it sets how far a docked body may drift in
        /// ThinkPort before it drops back to Landing.
        /// </summary>
        private const float conPullLength = 5;
        /// <summary>
        /// Shared tuning number 0.2 with several roles. It is the default elasticity, the weight of
        /// the old cruise when blending, and the sway step feedback. It is also the reach distance
        /// in body lengths for biting and docking, the softener in the AdjustAngle methods and the
        /// shortest forward probe in HabitatCalc.
        /// </summary>
        protected const float conStopTurn = 0.2f;
        /// <summary>
        /// 0.25 is the posture approach rate (scaled by 20 in PostureQuatUpdate) and the minimum
        /// cruise while landing. Doubled to 0.5, it is the base step of every altitude push.
        /// </summary>
        protected const float conApproach = 0.25f;
        /// <summary>
        /// Turn-rate gain for the three-dimensional modes in AccelAngleThrough. conTurnEquality is
        /// the gain AccelAngleEquality uses in the sky and on surfaces.
        /// </summary>
        protected const float conTurnThrough = 5;
        protected const float conTurnEquality = 12.5f;
        /// <summary>
        /// 0.1 is a near-distance fraction for the landing posture, JointQuat and the braking
        /// radius in ThinkFlying. It is also the lowest rate in FlyAccelerator and the clearance
        /// subtracted in ClimbCalc. conActionTakeoff, 0.05, is the cruise magnitude under which an
        /// arrived body may stop.
        /// </summary>
        protected const float conActionLanding = 0.1f;
        protected const float conActionTakeoff = 0.05f;
        /// <summary>
        /// Seconds a body may spend outside EcosphereGoing before FrameMove gives up. The Sky and
        /// Jump variants give 5 seconds for the two shorter cases. 60 squared over 1000 also gives
        /// the 3.6 factor in SpeedPerHour, and the Sky value doubles as a fallback band width and
        /// as a fixed altitude push.
        /// </summary>
        private const float conHabitatEscapeLimit = 60;
        private const float conHabitatEscapeLimitSky = 5;
        private const float conHabitatEscapeLimitJump = 5;
        /// <summary>
        /// Total yaw in radians that EcosphereTurn may pile up while dodging a habitat edge. Past
        /// that, HabitatWay stops steering locally and searches the map for a waypoint.
        /// </summary>
        private const float conHabitatTurnLimit = (float)(2 * Math.PI);
        /// <summary>
        /// 20 serves as the seconds outside EcosphereGoing after which HabitatWay switches to map
        /// search, the number of random map samples and the base of the waypoint timer. It is also
        /// the cap on Accelerator for the forward probe and in CentrifugalCal, and the small-body
        /// acceleration in GetAccelBase.
        /// </summary>
        private const float conHabitatWayLimit = 20;
        /// <summary>
        /// Seconds the body must spend with zero altitude push and zero habitat push before
        /// HabitatCalc sends STAYHERE.
        /// </summary>
        private const float conHabitatArrivalPermit = 2;
        /// <summary>
        /// Gain that turns the sideways distance to a territory or charm center into a steering
        /// push in TerritoryCalc and CharmCalc.
        /// </summary>
        private const float conPullCenter = 0.02f;
        #endregion

        #region - LifeState -
        /// <summary>
        /// Species-level settings: per-ecosphere enable flags, speed and turn factors, jump
        /// settings, physics and real size. The clsLife constructor that takes orgLife assigns the
        /// same LifeState object, so lives built that way share it; Copy gives an independent one.
        /// </summary>
        public class LifeState : ICloneable
        {
            /// <summary>
            /// All four arrays are indexed by (int)Ecosphere and hold 8 slots. Every loop sizes
            /// itself by EcosphereEnable.Length, so the four arrays must keep equal length or Copy
            /// and the file methods run out of range.
            /// </summary>
            public bool[] EcosphereEnable = new bool[8];
            public Single[] Speed = new float[8];
            public Single[] TurnH = new float[8];
            public Single[] TurnV = new float[8];
            /// <summary>
            /// A zero jump ratio disables jumping in MoveActionCheck. There, the heights are
            /// multiplied by RealSize and mCore.MeterScale.
            /// </summary>
            public Single LandJumpRatio;
            public Single LandJumpHeight = 0.3f;
            public Single BottomWaterJumpRatio;
            public Single BottomWaterJumpHeight = 0.3f;
            public Physical Physical;
            /// <summary>
            /// Size factor. GetAccelBase treats anything above 1 as 1, and the value also scales
            /// SpeedDash, FlyAccelerator, jump height and the random size in CreateLife.
            /// </summary>
            public Single RealSize = 1;
            /// <summary>
            /// Ecosphere the species starts heading for; LifeFileOpen of clsLife copies it into
            /// EcosphereGoing.
            /// </summary>
            public Ecosphere EcosphereBase;

            /// <summary>
            /// Defaults: every ecosphere gets speed and turn factors of 0.5, but only Land is
            /// enabled. Elasticity takes conStopTurn (0.2).
            /// </summary>
            public LifeState()
            {
                for (int i = 0; i < EcosphereEnable.Length; i++)
                {
                    Speed[i] = 0.5f;
                    TurnH[i] = 0.5f;
                    TurnV[i] = 0.5f;
                }
                EcosphereEnable[(int)Ecosphere.Land] = true;
                Physical.Gravity = 0.5f;
                Physical.Elasticity = conStopTurn;
                Physical.Resist = 0.4f;
                Physical.Friction = 1f;
                Physical.StopFriction = 1f;
                Physical.Cling = 0.5f;
            }

            /// <summary>
            /// Reads the record LifeFileSave writes, field for field: eight groups of one bool and
            /// three floats, then four jump floats, RealSize, EcosphereBase as an int, and finally
            /// the Physical block. Any change to one method must be mirrored in the other.
            /// </summary>
            public void LifeFileOpen(BinaryReader fr)
            {
                for (int i = 0; i < EcosphereEnable.Length; i++)
                {
                    EcosphereEnable[i] = fr.ReadBoolean();
                    Speed[i] = fr.ReadSingle();
                    TurnH[i] = fr.ReadSingle();
                    TurnV[i] = fr.ReadSingle();
                }
                LandJumpRatio = fr.ReadSingle();
                LandJumpHeight = fr.ReadSingle();
                BottomWaterJumpRatio = fr.ReadSingle();
                BottomWaterJumpHeight = fr.ReadSingle();
                RealSize = fr.ReadSingle();
                EcosphereBase = (Ecosphere)fr.ReadInt32();
                Physical.LifeFileOpen(fr);
            }

            /// <summary>
            /// Writes in exactly the order LifeFileOpen reads; the enum goes out as a 32-bit int.
            /// </summary>
            public void LifeFileSave(BinaryWriter sw)
            {
                for (int i = 0; i < EcosphereEnable.Length; i++)
                {
                    sw.Write(EcosphereEnable[i]);
                    sw.Write(Speed[i]);
                    sw.Write(TurnH[i]);
                    sw.Write(TurnV[i]);
                }
                sw.Write(LandJumpRatio);
                sw.Write(LandJumpHeight);
                sw.Write(BottomWaterJumpRatio);
                sw.Write(BottomWaterJumpHeight);
                sw.Write(RealSize);
                sw.Write((int)EcosphereBase);
                Physical.LifeFileSave(sw);
            }

            /// <summary>
            /// Deep-copies the four arrays. Clone alone would leave the copy sharing them, so an
            /// edit to one life's Speed table would show up in the other. Every other field is
            /// whatever MemberwiseClone produced.
            /// </summary>
            public LifeState Copy()
            {
                LifeState state = (LifeState)Clone();
                //参照型フィールドのクローン作成
                state.EcosphereEnable = new bool[EcosphereEnable.Length];
                state.Speed = new float[Speed.Length];
                state.TurnH = new float[TurnH.Length];
                state.TurnV = new float[TurnV.Length];
                for (int i = 0; i < EcosphereEnable.Length; i++)
                {
                    state.EcosphereEnable[i] = EcosphereEnable[i];
                    state.Speed[i] = Speed[i];
                    state.TurnH[i] = TurnH[i];
                    state.TurnV[i] = TurnV[i];
                }
                return state;
            }

            /// <summary>
            /// Shallow copy: the arrays stay shared with the original. Use Copy when the result
            /// will be edited.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }

            /// <summary>
            /// Base acceleration for an ecosphere: a blend between a small-body value and 10,
            /// weighted by RealSize (capped at 1), times that ecosphere's Speed factor. Example:
            /// RealSize 0.5 and Speed 0.5 give Sky (70*0.5+10*0.5)*0.5 = 20 and Land
            /// (20*0.5+10*0.5)*0.5 = 7.5. Any RealSize of 1 or more gives 10*Speed for Sky, Land,
            /// TopWater and UnderWater. Ecospheres not listed get 1.
            /// </summary>
            public float GetAccelBase(Ecosphere EcosphereWhere)
            {
                float rate = RealSize;
                if (rate > 1f) rate = 1f;
                switch (EcosphereWhere)
                {
                    case Ecosphere.Sky:
                        return ((70 * (1 - rate)) + (10 * rate)) * Speed[(int)EcosphereWhere];
                    case Ecosphere.Land:
                        return ((conHabitatWayLimit * (1 - rate)) + (10 * rate)) * Speed[(int)EcosphereWhere];
                    case Ecosphere.UnderGround:
                        return 1 * Speed[(int)EcosphereWhere];
                    case Ecosphere.TopWater:
                        return ((conHabitatWayLimit * (1 - rate)) + (10 * rate)) * Speed[(int)EcosphereWhere];
                    case Ecosphere.UnderWater:
                        return ((25 * (1 - rate)) + (10 * rate)) * Speed[(int)EcosphereWhere];
                    case Ecosphere.BottomWater:
                        return ((5 * (1 - rate)) + (2 * rate)) * Speed[(int)EcosphereWhere];
                    case Ecosphere.UnderSeabed:
                        return 1 * Speed[(int)EcosphereWhere];
                }
                return 1f;
            }

            public string SpeedPerHour(Ecosphere EcosphereWhere, float MaxSpeed)
            {
                // Multiplies the base acceleration by MaxSpeed, RealSize and 60*60/1000 = 3.6.
                // Example: base 10, MaxSpeed 1 and RealSize 1 give 36, shown as "36.0"; results
                // below 1 keep two decimals, so 0.36 shows as "0.36".
                float speed = GetAccelBase(EcosphereWhere) * MaxSpeed * RealSize * conHabitatEscapeLimit * conHabitatEscapeLimit / 1000;
                if (speed >= 1) return string.Format("{0:0.0}", speed);
                return string.Format("{0:0.00}", speed);
            }
        }
        #endregion

        #region enum
        /// <summary>
        /// Declaration order matters because the code compares with &lt; and &gt;=. Stop and Rest
        /// are below Move; Fly, Hover, Glide and Diving are the values at or above Fly.
        /// </summary>
        public enum MotionKind
        {
            Stop,
            Rest,
            Move,
            Jump,
            Fly,
            Hover,
            Glide,
            Diving,
        }

        /// <summary>
        /// DestinationFood and LandingFood are views: the DestinationKind setter stores them as
        /// Destination or Landing plus a food flag. IsTargetFood treats every value from Landing
        /// onward as food, so the order is part of the logic.
        /// </summary>
        public enum DKind
        {
            Direction,
            Destination,
            DestinationFood,
            Landing,
            LandingFood,
            Bait,
            Port,
            None,
        }

        /// <summary>
        /// Phase of a jump or a flight start. Ready plays the preparation animation, Ok launches
        /// the jump, Finish plays the closing animation, and None means no phase is pending.
        /// </summary>
        protected enum PreparKind
        {
            None,
            Ok,
            Ready,
            Finish,
        }
        #endregion

        #region Globals
        /// <summary>
        /// Model-wide parameters. CruiseTri is indexed [row, flock mode], and this class reads rows
        /// 0 to 3. Row SpeedGear+1 is the current top cruise, so SpeedGear must stay low enough for
        /// that row to exist.
        /// </summary>
        public lifPrimitives lifPrms;
        public LifeState CommonState;
        /// <summary>
        /// Heading frame that steering rotates, and its inverse. WayMatrixInv is re-inverted at the
        /// end of Animation and at once by the Forward, Rightward, Upward and RightLeftBank
        /// setters. Other changes within a frame leave the old inverse in place until Animation
        /// ends.
        /// </summary>
        internal Matrix WayMatrix;
        internal Matrix WayMatrixInv;

        /// <summary>
        /// Rows of WayMatrix: row 1 is the axis Speed is built along (WayVectorX*Accelerator), row
        /// 2 is the yaw axis for RotationAngle, and row 3 is the sideways axis used by the habitat,
        /// climb, territory and charm pushes.
        /// </summary>
        protected Vector3 WayVectorX
        {
            get { return new Vector3(this.WayMatrix.M11, this.WayMatrix.M12, this.WayMatrix.M13); }
        }
        protected Vector3 WayVectorY
        {
            get { return new Vector3(this.WayMatrix.M21, this.WayMatrix.M22, this.WayMatrix.M23); }
        }
        protected Vector3 WayVectorZ
        {
            get { return new Vector3(this.WayMatrix.M31, this.WayMatrix.M32, this.WayMatrix.M33); }
        }

        /// <summary>
        /// Extra tilt on top of WayMatrix, smoothed every frame and reset to identity on docking.
        /// </summary>
        protected Quaternion PostureQuat = Quaternion.Identity;

        /// <summary>
        /// Slerps PostureQuat toward PQuat with factor StepTime*0.25*20, so StepTime 0.1 moves
        /// halfway and 0.2 reaches the target. The result is then multiplied into PostureMatrix.
        /// Every call here first sets PostureMatrix to WayMatrix; without that, the tilt would
        /// compound frame after frame.
        /// </summary>
        protected void PostureQuatUpdate(Quaternion PQuat, float StepTime)
        {
            PostureQuat = Quaternion.Slerp(PostureQuat, PQuat, StepTime * conApproach * 20);
            PostureMatrix *= Matrix.RotationQuaternion(PostureQuat);
        }

        /// <summary>
        /// Scaling by FullLength and Scale. ScalUpdate rebuilds it whenever either changes, and the
        /// mouth, tetra and frame transforms all use it.
        /// </summary>
        public Matrix mtxScale;

        /// <summary>
        /// Each scale setter calls ScalUpdate, so mtxScale, the radius and the bounding center
        /// follow at once.
        /// </summary>
        public float ScaleX
        {
            get { return mScale.X; }
            set { this.mScale.X = value; ScalUpdate(); }
        }
        public float ScaleY
        {
            get { return mScale.Y; }
            set { this.mScale.Y = value; ScalUpdate(); }
        }
        public float ScaleZ
        {
            get { return mScale.Z; }
            set { this.mScale.Z = value; ScalUpdate(); }
        }
        public Vector3 Scale
        {
            get { return mScale; }
            set { this.mScale = value; ScalUpdate(); }
        }
        private Vector3 mScale = new Vector3(1, 1, 1);

        public bool boolFlock;
        public int FlockID;
        public MotionKind DoAction;
        protected PreparKind DoPrepar;
        /// <summary>
        /// Forward drive: Speed along WayVectorX is Accelerator*FullLength. ThinkLife divides it by
        /// AccelBase, integrates and clamps, then multiplies back.
        /// </summary>
        public Single Accelerator;
        /// <summary>
        /// Extra animation rate set by HoverSpeed while the body drifts toward a close destination;
        /// MoveAccelerator folds it into the walking rate.
        /// </summary>
        protected Single mHoverAccelerator;

        /// <summary>
        /// Reads combine mDestinationKind with the food flag: Destination reads back as
        /// DestinationFood, and Landing or Port as LandingFood, when the flag is set.
        /// </summary>
        public DKind DestinationKind
        {
            get
            {
                if (mDestinationFood)
                {
                    if (mDestinationKind == DKind.Destination)
                        return DKind.DestinationFood;
                    else if (mDestinationKind == DKind.Landing || mDestinationKind == DKind.Port)
                        return DKind.LandingFood;
                }
                return mDestinationKind;
            }
            set
            {
                // Captured before the switch: if the body was docked at a port, setting any kind,
                // Port included, recomputes EcosphereWhere from GroundHeight - Bottom. Direct
                // writes to mDestinationKind in ThinkPort, EatLandingCheck and PortSet bypass this
                // setter, so they neither recompute it nor touch the food flag.
                var CurKindPort = mDestinationKind == DKind.Port;
                switch (value)
                {
                    case DKind.DestinationFood:
                        mDestinationKind = DKind.Destination;
                        mDestinationFood = true;
                        break;
                    case DKind.LandingFood:
                        mDestinationKind = DKind.Landing;
                        mDestinationFood = true;
                        break;
                    default:
                        mDestinationKind = value;
                        mDestinationFood = false;
                        break;
                }
                if (CurKindPort)
                    EcosphereWhere = GetEcosphere(false, GroundHeight - Bottom);
            }
        }
        /// <summary>
        /// mDestinationKind is the requested kind. mDestKind is the working copy that FrameMove
        /// rebuilds every frame and that the think and animation code reads.
        /// </summary>
        protected DKind mDestinationKind;
        private bool mDestinationFood;

        /// <summary>
        /// Write-only switch that reports only transitions: true sends ARRIVED, false sends
        /// STARTED, and writing the current value sends nothing.
        /// </summary>
        protected bool ArrivalSendMessage
        {
            set
            {
                if (boolArrival != value)
                {
                    if (value)
                        SendMessage(Lib.owlMsg.ARRIVED);
                    else
                        SendMessage(Lib.owlMsg.STARTED);
                    boolArrival = value;
                }
            }
        }

        /// <summary>
        /// Target as (model ID, life ID, parts ID) packed in a Vector3, with -1 meaning none. The
        /// getter rebuilds the vector from the three int fields.
        /// </summary>
        public Vector3 TargetLife
        {
            get { return new Vector3(this.mTargetModelID, this.mTargetLifeID, this.mTargetPartsID); }
            set
            {
                int oldModelID = this.mTargetModelID;
                int oldLifeID = this.mTargetLifeID;
                int oldPartsID = this.mTargetPartsID;
                // Convert.ToInt32 rounds to the nearest integer with ties to even, so 2.5 becomes
                // 2; callers should pass whole numbers.
                this.mTargetModelID = Convert.ToInt32(value.X);
                this.mTargetLifeID = Convert.ToInt32(value.Y);
                this.mTargetPartsID = Convert.ToInt32(value.Z);
                // TargetCheck may reset all three IDs to -1, switch DestinationKind to Direction
                // and send TARGETLOST; in that case the block below is skipped.
                TargetCheck();
                if (this.mTargetModelID != -1 && this.mTargetLifeID != -1)
                {
                    // TARGETME goes to the target and arrival is reset only when some ID changed.
                    // Setting the same target again only refreshes the destination state below.
                    if (oldModelID != mTargetModelID || oldLifeID != mTargetLifeID || oldPartsID != mTargetPartsID)
                    {
                        this.mCore.ALife.SendMessageID(Lib.owlMsg.TARGETME, lifPrms.ID, ID, -1, this.mTargetModelID, this.mTargetLifeID, this.mTargetPartsID);
                        this.ArrivalSendMessage = false;
                    }
                    // Clearing the fixed destination leaves the target as the only source
                    // FrameMove uses. mboolChangeDest makes the next ThinkFlying or ThinkRuning
                    // take the current speed from Speed instead of from how fast the hover vector
                    // shrank, which would jump when the destination moves.
                    this.mDestinationPosition = new Vector3(-1, -1, -1);
                    this.mboolChangeDest = (this.mDestinationKind != DKind.Direction);
                }
            }
        }

        /// <summary>
        /// Validates the target and refreshes mDestPosition. An unknown target clears all IDs and
        /// falls back to Direction. A part of a Lady life resolves to a nectar point and its
        /// direction, a part of any other life to a port-body vertex, and no part to that life's
        /// Center.
        /// </summary>
        private void TargetCheck()
        {
            if (this.mTargetModelID != -1 && this.mTargetLifeID != -1
                && !this.mCore.ALife.CheckLifeID(this.mTargetModelID, this.mTargetLifeID, this.mTargetPartsID))
            {
                this.mTargetModelID = -1;
                this.mTargetLifeID = -1;
                this.mTargetPartsID = -1;
                this.DestinationKind = DKind.Direction;
                SendMessage(Lib.owlMsg.TARGETLOST);
            }
            // Life ID -1 counts as no target, so the model ID is forced to -1 too. FrameMove
            // checks only mTargetModelID to decide whether a target exists.
            if (this.mTargetLifeID != -1)
            {
                clsLife boid = this.mCore.ALife.GetLife(this.mTargetModelID, this.mTargetLifeID);
                if (this.mTargetPartsID != -1)
                {
                    if (boid.lifPrms.LifeKind == clsALife.Kind.Lady)
                    {
                        clsLady lady = (clsLady)boid;
                        Lib.PartsPoint np = lady.Nectar(this.mTargetPartsID);
                        this.mDestPosition = np.Position;
                        this.mDestDir = Vector3.Normalize(np.Direction);
                    }
                    else
                    {
                        Vector3 Pos;
                        Vector3 Dir;
                        // GetPortBody returns false for an out-of-range part, but the fallback it
                        // writes (the target's own position and Upward) is used anyway.
                        boid.GetPortBody(out Pos, out Dir, this.mTargetPartsID);
                        this.mDestPosition = Pos;
                        this.mDestDir = Dir;
                    }
                }
                else
                {
                    this.mDestPosition = boid.Center;
                }
            }
            else
            {
                this.mTargetModelID = -1;
            }
        }
        protected int mTargetModelID = -1;
        protected int mTargetLifeID = -1;
        protected int mTargetPartsID = -1;

        /// <summary>
        /// Position and normal of port-body vertex PartsID. Only non-Lady lives with 0 &lt;=
        /// PartsID &lt; PortBodyVertexNum ask lifPrms.GetPortBody; every other case returns the
        /// body's own position and Upward with false.
        /// </summary>
        private bool GetPortBody(out Vector3 V0, out Vector3 N0, int PartsID)
        {
            if (this.lifPrms.LifeKind != clsALife.Kind.Lady)
            {
                if (0 <= PartsID && PartsID < this.lifPrms.PortBodyVertexNum)
                {
                    this.lifPrms.GetPortBody(out V0, out N0, PartsID, this);
                    return true;
                }
                else
                {
                    V0 = this.plaPosition;
                    N0 = this.Upward;
                    return false;
                }
            }
            else
            {
                V0 = this.plaPosition;
                N0 = this.Upward;
                return false;
            }
        }

        /// <summary>
        /// True when Life is the current target and the working destination means feeding: the food
        /// flag is set, or mDestKind is Landing or any later DKind value.
        /// </summary>
        internal bool IsTargetFood(clsLife Life)
        {
            if (Life.ID == this.mTargetLifeID && Life.lifPrms.ID == this.mTargetModelID)
            {
                return this.mDestFood || this.mDestKind >= DKind.Landing;
            }
            return false;
        }

        /// <summary>
        /// (-1,-1,-1) is the sentinel for no fixed destination. It is never offset by position, so
        /// a real absolute point of (-1,-1,-1) cannot be stored.
        /// </summary>
        private Vector3 mDestinationPosition = new Vector3(-1, -1, -1);
        private Vector3 mDestinationDir;

        /// <summary>
        /// Destination relative to the body: reading subtracts plaPosition, writing adds it, and
        /// the sentinel passes through unchanged both ways. A relative offset of exactly (-1,-1,-1)
        /// is therefore taken as the sentinel.
        /// </summary>
        public Vector3 Destination
        {
            get
            {
                if (this.mDestinationPosition == new Vector3(-1, -1, -1))
                    return this.mDestinationPosition;
                else
                    return Vector3.Subtract(this.mDestinationPosition, this.plaPosition);
            }
            set
            {
                if (value == new Vector3(-1, -1, -1))
                    this.mDestinationPosition = value;
                else
                    this.mDestinationPosition = Vector3.Add(this.plaPosition, value);
            }
        }

        /// <summary>
        /// Sets an absolute destination and direction and drops any target, so FrameMove uses this
        /// point. The kind goes through the DestinationKind setter, which splits food variants into
        /// kind plus flag. mboolChangeDest is set for every kind except Direction.
        /// </summary>
        internal void SetDestination(Vector3 vecDest, Vector3 vecDestDir, DKind dkDestKind)
        {
            this.mDestinationPosition = vecDest;
            this.mDestinationDir = vecDestDir;
            this.DestinationKind = dkDestKind;
            this.mTargetModelID = -1;
            this.mTargetLifeID = -1;
            this.mTargetPartsID = -1;
            this.mboolChangeDest = (this.mDestinationKind != DKind.Direction);
        }

        /// <summary>
        /// Territory center in planet coordinates and its size in body lengths; a size of 0
        /// disables TerritoryCalc.
        /// </summary>
        public Vector3 TerritoryCenter;
        public float TerritorySize;
        public int Joint;

        /// <summary>
        /// Updated only by CharmCheck, from a nectar point, a port-body vertex or the charm life's
        /// Center.
        /// </summary>
        private Vector3 mCharmCenter;
        internal Vector3 CharmCenter
        {
            get { return this.mCharmCenter; }
        }
        public float CharmSize;

        /// <summary>
        /// Charm life as (model, life, parts) IDs, with the same packing and rounding as
        /// TargetLife. CHARMME is sent only when the IDs changed and survived CharmCheck. Unlike
        /// the target setter, no arrival or destination state is touched.
        /// </summary>
        public Vector3 CharmLife
        {
            get { return new Vector3(this.mCharmModelID, this.mCharmLifeID, this.mCharmPartsID); }
            set
            {
                int oldModelID = this.mCharmModelID;
                int oldLifeID = this.mCharmLifeID;
                int oldPartsID = this.mCharmPartsID;
                this.mCharmModelID = Convert.ToInt32(value.X);
                this.mCharmLifeID = Convert.ToInt32(value.Y);
                this.mCharmPartsID = Convert.ToInt32(value.Z);
                CharmCheck();
                if (this.mCharmModelID != -1 && this.mCharmLifeID != -1)
                {
                    if (oldModelID != mCharmModelID || oldLifeID != mCharmLifeID || oldPartsID != mCharmPartsID)
                    {
                        this.mCore.ALife.SendMessageID(Lib.owlMsg.CHARMME, lifPrms.ID, ID, -1, this.mCharmModelID, this.mCharmLifeID, this.mCharmPartsID);
                    }
                }
            }
        }

        /// <summary>
        /// Same resolution as TargetCheck, but into mCharmCenter. An unknown charm clears the IDs
        /// and sends CHARMLOST without changing the destination kind.
        /// </summary>
        private void CharmCheck()
        {
            if (this.mCharmModelID != -1 && this.mCharmLifeID != -1
                && !this.mCore.ALife.CheckLifeID(this.mCharmModelID, this.mCharmLifeID, this.mCharmPartsID))
            {
                this.mCharmModelID = -1;
                this.mCharmLifeID = -1;
                this.mCharmPartsID = -1;
                SendMessage(Lib.owlMsg.CHARMLOST);
            }
            if (this.mCharmLifeID != -1)
            {
                clsLife boid = this.mCore.ALife.GetLife(this.mCharmModelID, this.mCharmLifeID);
                if (this.mCharmPartsID != -1)
                {
                    if (boid.lifPrms.LifeKind == clsALife.Kind.Lady)
                    {
                        clsLady lady = (clsLady)boid;
                        Lib.PartsPoint np = lady.Nectar(this.mCharmPartsID);
                        this.mCharmCenter = np.Position;
                    }
                    else
                    {
                        Vector3 Pos;
                        Vector3 Dir;
                        boid.GetPortBody(out Pos, out Dir, this.mCharmPartsID);
                        this.mCharmCenter = Pos;
                    }
                }
                else
                {
                    this.mCharmCenter = boid.Center;
                }
            }
            else
            {
                this.mCharmModelID = -1;
            }
        }
        protected int mCharmModelID = -1;
        protected int mCharmLifeID = -1;
        protected int mCharmPartsID = -1;

        public clsAction.clsActionQue ActionQue;

        /// <summary>
        /// Habitat-steering state: the escape timer (seconds outside EcosphereGoing), the
        /// accumulated dodge turn, the committed dodge side (-1, 0 or 1), the waypoint timer, the
        /// map waypoint and the settle timer for STAYHERE. SetEcosphereGoing resets all but the
        /// waypoint, and the egg files save all of them.
        /// </summary>
        private float mHabitatEscapeLimit = 0;
        private float mHabitatTurnLimit = 0;
        private int mHabitatTurn = 0;
        private float mHabitatWayLimit = 0;
        private Location mmapHabitatWay;
        private float mHabitatArrivalPermit = 0;
        /// <summary>
        /// Set when the destination changes; the next ThinkFlying or ThinkRuning consumes it.
        /// </summary>
        private bool mboolChangeDest;
        /// <summary>
        /// Countdown to the next jump roll and the launch speed chosen by MoveActionCheck;
        /// AnimationLife uses the speed when the jump starts.
        /// </summary>
        private float mJumpInterval;
        protected float mJumpSpeed;

        /// <summary>
        /// Ecosphere-dependent acceleration scale from CommonState.GetAccelBase, refreshed by
        /// ThinkLife for animated bodies.
        /// </summary>
        internal float AccelBase = 1f;
        /// <summary>
        /// Turn rates in radians per second about WayVectorY (Y), WayVectorZ (Z) and WayVectorX
        /// (X), applied by RotationAngle.
        /// </summary>
        public Vector3 AccelAngle = new Vector3(0, 0, 0);
        /// <summary>
        /// Wander value in -1..1 that picks a cruise between two CruiseTri rows; SwayBiasStep is
        /// its rate of change.
        /// </summary>
        public float SwayBias = 0;
        internal float SwayBiasStep = 0;
        /// <summary>
        /// Row offset into CruiseTri: row SpeedGear is the low cruise and SpeedGear+1 the top. It
        /// also raises SpeedDash.
        /// </summary>
        public int SpeedGear = 0;
        /// <summary>
        /// Whether the body may halt. SwayBiasCruise and ThinkLife set it; MoveActionCheck and
        /// AdjustAngleRuning read it.
        /// </summary>
        public bool StopOk = false;
        /// <summary>
        /// When true, the egg file also holds the brain and the sensing and steering vectors,
        /// provided the model enables the brain.
        /// </summary>
        public bool SaveDetail;

        /// <summary>
        /// Acceleration gain that falls with size: rate = 0.9*(1-RealSize/5)^2 + 0.1, floored at
        /// 0.1 for RealSize of 5 or more, times (SpeedGear*0.5+1). Example: RealSize 1 gives
        /// 0.9*0.64+0.1 = 0.676 at gear 0 and 1.352 at gear 2.
        /// </summary>
        internal float SpeedDash
        {
            get
            {
                float rate = 1f - CommonState.RealSize / 5f;
                if (rate < 0) rate = 0;
                rate = 0.9f * (rate * rate) + conActionLanding;
                return (SpeedGear * 0.5f + 1f) * rate;
            }
        }

        /// <summary>
        /// Two uniform draws summed minus one give a triangular value in [-1, 1) centred on 0.
        /// </summary>
        internal void SwayBiasRnd()
        {
            SwayBias = (float)(mCore.Rnd.NextDouble() + mCore.Rnd.NextDouble()) - 1;
        }

        /// <summary>
        /// A triangular random step plus a pull of 0.2 times the bias back toward 0, so a bias near
        /// either end tends to turn back.
        /// </summary>
        internal void SwayBiasStepRnd()
        {
            SwayBiasStep = (-SwayBias * conStopTurn) + ((float)(mCore.Rnd.NextDouble() + mCore.Rnd.NextDouble()) - 1);
        }

        /// <summary>
        /// Shapes sngCruise, the cruise the caller wants in body lengths, by the working
        /// destination kind, and sets StopOk. Direction wanders between CruiseTri rows. Destination
        /// caps at the top row and allows stopping after arrival. Landing holds a slow approach,
        /// and Bait matches the target's speed.
        /// </summary>
        internal void SwayBiasCruise(float StepTime, ref float sngCruise)
        {
            switch (mDestKind)
            {
                case DKind.Direction:
                    // SwayBiasStep decays toward 0 by CruiseSway*StepTime each frame and is
                    // redrawn as soon as it crosses 0, so the wander changes direction at random
                    // intervals.
                    if (SwayBiasStep >= 0)
                    {
                        SwayBiasStep -= StepTime * lifPrms.CruiseSway[this.mFlockModeReq];
                        if (SwayBiasStep <= 0) SwayBiasStepRnd();
                    }
                    else
                    {
                        SwayBiasStep += StepTime * lifPrms.CruiseSway[this.mFlockModeReq];
                        if (SwayBiasStep > 0) SwayBiasStepRnd();
                    }
                    // The bias integrates the step and bounces off the ends: reaching -1 or 1
                    // clamps it and reverses the step.
                    SwayBias += SwayBiasStep * StepTime * lifPrms.CruiseSway[this.mFlockModeReq];
                    if (SwayBias < -1) { SwayBias = -1; SwayBiasStep = -SwayBiasStep; }
                    if (SwayBias > 1) { SwayBias = 1; SwayBiasStep = -SwayBiasStep; }
                    {
                        // Sway cruise lies between rows SpeedGear and SpeedGear+1, at fraction
                        // (SwayBias+1)/2, so SwayBias 0 gives the midpoint. A sleeping body at
                        // gear 0 with no habitat push stays at the lower row.
                        float sngSwayCruise = (boolSleep && SpeedGear == 0 && vecHabitat == new Vector3(0, 0, 0))
                            ? lifPrms.CruiseTri[SpeedGear, this.mFlockModeReq]
                            : lifPrms.CruiseTri[SpeedGear, this.mFlockModeReq] + ((lifPrms.CruiseTri[SpeedGear + 1, this.mFlockModeReq] - lifPrms.CruiseTri[SpeedGear, this.mFlockModeReq]) * ((SwayBias + 1) * 0.5f));
                        // Stopping is allowed only on Land or BottomWater, and only while the
                        // avoidance push is under half a body length. In that case a non-positive
                        // sway cruise means stop.
                        if (this.vecAvoid.Length() < (this.mFullLength * 0.5f))
                        {
                            if (EcosphereWhere == Ecosphere.Land || EcosphereWhere == Ecosphere.BottomWater)
                            {
                                // When the sway would turn negative while a habitat push is
                                // active, the step is flipped positive so the body keeps moving
                                // out of bad habitat.
                                if (sngSwayCruise < 0 && this.vecHabitat != new Vector3(0, 0, 0) && SwayBiasStep < 0)
                                    SwayBiasStep = -SwayBiasStep;
                                StopOk = (sngSwayCruise <= 0);
                            }
                            else
                            {
                                StopOk = false;
                            }
                        }
                        else
                        {
                            StopOk = false;
                        }
                        if (StopOk)
                        {
                            sngCruise = 0;
                        }
                        else
                        {
                            // A positive wanted cruise is blended 20/80 with the sway value; for
                            // example, 2 and 1 give 0.4+0.8 = 1.2. A negative sway value forces 0.
                            // The result is then clamped to rows 0..3.
                            if (sngCruise > 0)
                            {
                                sngCruise = (sngCruise * conStopTurn) + (sngSwayCruise * 0.8f);
                                if (sngSwayCruise < 0) sngCruise = 0;
                            }
                            if (sngCruise > lifPrms.CruiseTri[3, this.mFlockModeReq]) sngCruise = lifPrms.CruiseTri[3, this.mFlockModeReq];
                            if (sngCruise < lifPrms.CruiseTri[0, this.mFlockModeReq]) sngCruise = lifPrms.CruiseTri[0, this.mFlockModeReq];
                        }
                    }
                    // Still in the sky but heading for another ecosphere. When the needed surface
                    // is below (ground above water for Going values up to UnderGround, water above
                    // ground otherwise), cruise is held between 0.25 and row 0.
                    if (this.EcosphereWhere == Ecosphere.Sky && this.EcosphereGoing != Ecosphere.Sky)
                    {
                        bool blGoingBelow = false;
                        if (EcosphereGoing <= Ecosphere.UnderGround)
                        {
                            if (WaterHeight < GroundHeight) blGoingBelow = true;
                        }
                        else
                        {
                            if (WaterHeight > GroundHeight) blGoingBelow = true;
                        }
                        if (blGoingBelow)
                        {
                            if (sngCruise < conApproach) sngCruise = conApproach;
                            if (sngCruise > lifPrms.CruiseTri[0, this.mFlockModeReq]) sngCruise = lifPrms.CruiseTri[0, this.mFlockModeReq];
                        }
                    }
                    break;
                case DKind.Destination:
                    // After arrival, StopOk latches on once |cruise| <= 0.05 and stays on until
                    // arrival is lost. Cruise is capped at the top row.
                    if (boolArrival)
                    {
                        if (!this.StopOk)
                        {
                            this.StopOk = (Math.Abs(sngCruise) <= conActionTakeoff);
                        }
                    }
                    else
                    {
                        this.StopOk = false;
                    }
                    if (sngCruise > lifPrms.CruiseTri[(SpeedGear + 1), this.mFlockModeReq])
                        sngCruise = lifPrms.CruiseTri[(SpeedGear + 1), this.mFlockModeReq];
                    break;
                // Landing never stops and keeps cruise between 0.25 and the lowest row.
                case DKind.Landing:
                    this.StopOk = false;
                    if (sngCruise < conApproach) sngCruise = conApproach;
                    if (sngCruise > lifPrms.CruiseTri[0, this.mFlockModeReq]) sngCruise = lifPrms.CruiseTri[0, this.mFlockModeReq];
                    break;
                // Chase speed is the target's CurrentSpeed converted into this body's lengths,
                // plus 25%. Example: target speed 2 at half this body's length gives 2*0.5*1.25 =
                // 1.25. Absolute speed is kept at least 0.5 and cruise at most the top row; with
                // no target life, the top row is used.
                case DKind.Bait:
                    this.StopOk = false;
                    if (this.mTargetLifeID != -1)
                    {
                        clsLife targetBoid = this.mCore.ALife.GetLife(this.mTargetModelID, this.mTargetLifeID);
                        sngCruise = (targetBoid.Control.CurrentSpeed * targetBoid.FullLength / this.mFullLength) * 1.25f;
                        if (sngCruise * AccelBase < 0.5f) sngCruise = 0.5f / AccelBase;
                        if (sngCruise > lifPrms.CruiseTri[(SpeedGear + 1), this.mFlockModeReq])
                        {
                            sngCruise = lifPrms.CruiseTri[(SpeedGear + 1), this.mFlockModeReq];
                        }
                    }
                    else
                    {
                        sngCruise = lifPrms.CruiseTri[(SpeedGear + 1), this.mFlockModeReq];
                    }
                    break;
            }
        }

        /// <summary>
        /// Sets the top cruise of the current gear for both flock modes. The value goes into
        /// lifPrms, the model's parameter object, not into a per-life field.
        /// </summary>
        public void SetMaxSpeed(float Speed)
        {
            this.lifPrms.CruiseTri[this.SpeedGear + 1, 0] = Speed;
            this.lifPrms.CruiseTri[this.SpeedGear + 1, 1] = Speed;
        }

        /// <summary>
        /// Ecosphere whose behaviour applies this frame, as chosen by GetEcosphereStay in
        /// FrameMoveInit.
        /// </summary>
        public Ecosphere EcosphereStay
        {
            get { return this.mEcosphereStay; }
        }

        /// <summary>
        /// Sends GOINGCHANGED only on a real change, but always resets the habitat timers and dodge
        /// state. Setting the same value again therefore still restarts the escape countdown and
        /// allows another STAYHERE.
        /// </summary>
        public void SetEcosphereGoing(Ecosphere value)
        {
            if (EcosphereGoing != value) SendMessage(Lib.owlMsg.GOINGCHANGED);
            EcosphereGoing = value;
            mHabitatEscapeLimit = 0;
            mHabitatTurnLimit = 0;
            mHabitatTurn = 0;
            mHabitatWayLimit = 0;
            mHabitatArrivalPermit = 0;
        }

        /// <summary>
        /// Acts only on a change: it reports WHERECHANGED, makes the new ecosphere the goal as
        /// well, and re-seats the body with InitPositionY.
        /// </summary>
        public void SetEcosphereWhere(Ecosphere value)
        {
            if (EcosphereWhere != value)
            {
                SendMessage(Lib.owlMsg.WHERECHANGED);
                EcosphereWhere = value;
                SetEcosphereGoing(value);
                InitPositionY(lifPrms);
            }
        }

        /// <summary>
        /// Chooses the behaviour ecosphere from where the body is and where it is going. A docked
        /// body on land stays Land. Going to Sky, a flying body on Land or TopWater counts as Sky;
        /// going to UnderWater, surface water counts as UnderWater. A non-flying body in Sky or
        /// UnderWater counts as on a surface, and surface water the species cannot use counts as
        /// UnderWater.
        /// </summary>
        private Ecosphere GetEcosphereStay()
        {
            if (EcosphereGoing == Ecosphere.Sky)
            {
                if (EcosphereWhere == Ecosphere.Land && mDestKind == DKind.Port && this.boolArrival)
                    return Ecosphere.Land;
                else if (EcosphereWhere == Ecosphere.Land || EcosphereWhere == Ecosphere.TopWater)
                {
                    // A take-off from ground or water counts as Sky only once a flight action with
                    // no preparation phase is running, so FlyReady still plays on the surface.
                    if (DoAction >= MotionKind.Fly && DoPrepar == PreparKind.None)
                        return Ecosphere.Sky;
                    else
                        return EcosphereWhere;
                }
                else if (EcosphereWhere == Ecosphere.BottomWater)
                    return Ecosphere.UnderWater;
                else
                    return EcosphereWhere;
            }
            if (EcosphereGoing == Ecosphere.UnderWater)
            {
                if (EcosphereWhere == Ecosphere.Land && mDestKind == DKind.Port && this.boolArrival)
                    return Ecosphere.Land;
                else if (EcosphereWhere == Ecosphere.TopWater || EcosphereWhere == Ecosphere.BottomWater)
                    return Ecosphere.UnderWater;
                else
                    return EcosphereWhere;
            }
            // A non-flying action in Sky or UnderWater means falling. The previous surface is kept
            // while FallForce is negative; otherwise Land is picked when LandToWater is positive,
            // TopWater from the sky, and BottomWater from underwater only when that is the goal.
            if (DoAction < MotionKind.Fly)
            {
                if (EcosphereWhere == Ecosphere.Sky || EcosphereWhere == Ecosphere.UnderWater)
                {
                    if ((mEcosphereStay == Ecosphere.BottomWater || mEcosphereStay == Ecosphere.Land) && FallForce < 0)
                        return mEcosphereStay;
                    else if (LandToWater > 0)
                        return Ecosphere.Land;
                    else if (EcosphereWhere == Ecosphere.Sky)
                        return Ecosphere.TopWater;
                    else if (EcosphereWhere == Ecosphere.UnderWater)
                    {
                        if (EcosphereGoing == Ecosphere.BottomWater)
                            return Ecosphere.BottomWater;
                        else
                            return EcosphereWhere;
                    }
                    return EcosphereWhere;
                }
            }
            if (EcosphereWhere == Ecosphere.BottomWater && (!CommonState.EcosphereEnable[(int)Ecosphere.BottomWater]))
                return Ecosphere.UnderWater;
            if (EcosphereWhere == Ecosphere.TopWater && (!CommonState.EcosphereEnable[(int)Ecosphere.TopWater]))
                return Ecosphere.UnderWater;
            return EcosphereWhere;
        }

        protected Ecosphere mEcosphereStay;
        /// <summary>
        /// Column into every per-mode parameter table: 1 in Sky or UnderWater, 0 elsewhere.
        /// FrameMoveInit sets it.
        /// </summary>
        protected int mFlockModeReq = 0;
        /// <summary>
        /// Middle of the model's bounding box, recomputed by ScalUpdate and used by SelectFrame and
        /// by the position FrameCalc hands to NewPos.
        /// </summary>
        protected Vector3 mBoundingCenter = new Vector3(0, 0, 0);
        /// <summary>
        /// Working destination for this frame, filled by FrameMove from the target, the fixed
        /// destination or vecResult. mDestDir is the surface normal or approach direction that
        /// docking and landing use.
        /// </summary>
        protected DKind mDestKind;
        protected bool mDestFood;
        protected Vector3 mDestPosition;
        protected Vector3 mDestDir;

        internal Matrix DestFrame
        {
            get { return this.mtxScale * Matrix.Translation(this.mDestPosition); }
        }

        protected Matrix mFrame;
        public virtual Matrix Frame
        {
            get { return this.mFrame; }
            set { mFrame = value; }
        }

        internal clsLife BiggestLife;
        /// <summary>
        /// Vertical speed in the position frame from the last sky frame; ActionSet uses it to start
        /// the landing animation early.
        /// </summary>
        protected float msngLandingSpeedY;

        private Vector3 mArg;
        private bool mBoolMain = true;
        public bool boolLife;
        public bool boolObstacle;
        public bool boolAcrobat;
        public bool boolSleep;
        public bool boolArrival;

        /// <summary>
        /// Mouth offset in model space; when non-zero it overrides the action queue's mouth in
        /// MouthCenterShift. MouthShift is the smoothed planet-space offset added to the working
        /// destination.
        /// </summary>
        internal Vector3 MouthPosition;
        protected Vector3 MouthShift;
        public Vector3 FrameShift;
        /// <summary>
        /// Action-table index whose mouth position to use, or -1. ActionSet resets it every frame,
        /// and ActionEatSet sets it for attack and eat actions.
        /// </summary>
        private int mintActionMouth = -1;

        /// <summary>
        /// Steering and sensing vectors. In this class, HabitatCalc writes vecSlope, vecHabitat and
        /// both climb vectors. FrameMove reads vecResult as the heading when there is no
        /// destination, and SwayBiasCruise, EatLandingCheck and AnimationObject read vecAvoid.
        /// </summary>
        public Vector3 vecSeparate;
        public Vector3 vecAlign;
        public Vector3 vecCohesion;
        public Vector3 vecAvoid;
        public Vector3 vecUnity;
        public Vector3 vecEscape;
        public Vector3 vecTerritory;
        public Vector3 vecCharm;
        public Vector3 vecHabitat;
        public Vector3 vecAltitude;
        public Vector3 vecClimbSteep;
        public Vector3 vecClimbFlat;
        public Vector3 vecSlope;
        public Vector3 vecResult;
        public Vector3 vecEnemySum;
        public int intEnemyCount;

        #region - Kill Life -
        /// <summary>
        /// Message this life sends, for each role, to a life it meets. COMMAND_NOT_FOUND disables
        /// the role; USER_MESSAGE means the paired string is looked up by name on the receiver's
        /// model.
        /// </summary>
        private Lib.owlMsg msendMsgRelative = Lib.owlMsg.COMMAND_NOT_FOUND;
        private Lib.owlMsg msendMsgFriend = Lib.owlMsg.COMMAND_NOT_FOUND;
        private Lib.owlMsg msendMsgEnemy = Lib.owlMsg.COMMAND_NOT_FOUND;
        private Lib.owlMsg msendMsgTarget = Lib.owlMsg.COMMAND_NOT_FOUND;
        private Lib.owlMsg msendMsgFood = Lib.owlMsg.COMMAND_NOT_FOUND;
        private string msendStrRelative = "";
        private string msendStrFriend = "";
        private string msendStrEnemy = "";
        private string msendStrTarget = "";
        private string msendStrFood = "";

        /// <summary>
        /// Choosing a built-in message clears any stored name, so an old string cannot linger.
        /// </summary>
        public void setSendRelative(Lib.owlMsg msg)
        {
            msendMsgRelative = msg;
            msendStrRelative = "";
        }
        public void setSendRelative(string str)
        {
            msendMsgRelative = Lib.owlMsg.USER_MESSAGE;
            msendStrRelative = str;
        }
        /// <summary>
        /// Sends the configured message from this life to BoidJ. A user message name is resolved
        /// with BoidJ's model, so a name that model does not know is dropped without notice. Part
        /// IDs are -1 on both sides, and the friend, enemy and target senders below follow the same
        /// rules.
        /// </summary>
        public void SendRelative(clsLife BoidJ)
        {
            if (Lib.owlMsg.COMMAND_NOT_FOUND != msendMsgRelative)
            {
                if (Lib.owlMsg.USER_MESSAGE == msendMsgRelative)
                {
                    Lib.owlMsg msg = BoidJ.lifPrms.NameToOwlMsg(msendStrRelative);
                    if (msg != Lib.owlMsg.COMMAND_NOT_FOUND)
                    {
                        mCore.ALife.SendMessageID(msg, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, -1);
                    }
                }
                else
                {
                    mCore.ALife.SendMessageID(msendMsgRelative, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, -1);
                }
            }
        }

        public void setSendFriend(Lib.owlMsg msg)
        {
            msendMsgFriend = msg;
            msendStrFriend = "";
        }
        public void setSendFriend(string str)
        {
            msendMsgFriend = Lib.owlMsg.USER_MESSAGE;
            msendStrFriend = str;
        }
        public void SendFriend(clsLife BoidJ)
        {
            if (Lib.owlMsg.COMMAND_NOT_FOUND != msendMsgFriend)
            {
                if (Lib.owlMsg.USER_MESSAGE == msendMsgFriend)
                {
                    Lib.owlMsg msg = BoidJ.lifPrms.NameToOwlMsg(msendStrFriend);
                    if (msg != Lib.owlMsg.COMMAND_NOT_FOUND)
                    {
                        mCore.ALife.SendMessageID(msg, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, -1);
                    }
                }
                else
                {
                    mCore.ALife.SendMessageID(msendMsgFriend, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, -1);
                }
            }
        }

        public void setSendEnemy(Lib.owlMsg msg)
        {
            msendMsgEnemy = msg;
            msendStrEnemy = "";
        }
        public void setSendEnemy(string str)
        {
            msendMsgEnemy = Lib.owlMsg.USER_MESSAGE;
            msendStrEnemy = str;
        }
        public void SendEnemy(clsLife BoidJ)
        {
            if (Lib.owlMsg.COMMAND_NOT_FOUND != msendMsgEnemy)
            {
                if (Lib.owlMsg.USER_MESSAGE == msendMsgEnemy)
                {
                    Lib.owlMsg msg = BoidJ.lifPrms.NameToOwlMsg(msendStrEnemy);
                    if (msg != Lib.owlMsg.COMMAND_NOT_FOUND)
                    {
                        mCore.ALife.SendMessageID(msg, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, -1);
                    }
                }
                else
                {
                    mCore.ALife.SendMessageID(msendMsgEnemy, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, -1);
                }
            }
        }

        public void setSendTarget(Lib.owlMsg msg)
        {
            msendMsgTarget = msg;
            msendStrTarget = "";
        }
        public void setSendTarget(string str)
        {
            msendMsgTarget = Lib.owlMsg.USER_MESSAGE;
            msendStrTarget = str;
        }
        public void SendTarget(clsLife BoidJ)
        {
            if (Lib.owlMsg.COMMAND_NOT_FOUND != msendMsgTarget)
            {
                if (Lib.owlMsg.USER_MESSAGE == msendMsgTarget)
                {
                    Lib.owlMsg msg = BoidJ.lifPrms.NameToOwlMsg(msendStrTarget);
                    if (msg != Lib.owlMsg.COMMAND_NOT_FOUND)
                    {
                        mCore.ALife.SendMessageID(msg, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, -1);
                    }
                }
                else
                {
                    mCore.ALife.SendMessageID(msendMsgTarget, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, -1);
                }
            }
        }

        public void setSendFood(Lib.owlMsg msg)
        {
            msendMsgFood = msg;
            msendStrFood = "";
        }
        public void setSendFood(string str)
        {
            msendMsgFood = Lib.owlMsg.USER_MESSAGE;
            msendStrFood = str;
        }
        /// <summary>
        /// Same scheme as the other senders, except that the receiver's part ID carries
        /// intNectarID, so the receiver can tell which part was taken.
        /// </summary>
        public void SendFood(clsLife BoidJ, int intNectarID)
        {
            if (Lib.owlMsg.COMMAND_NOT_FOUND != msendMsgFood)
            {
                if (Lib.owlMsg.USER_MESSAGE == msendMsgFood)
                {
                    Lib.owlMsg msg = BoidJ.lifPrms.NameToOwlMsg(msendStrFood);
                    if (msg != Lib.owlMsg.COMMAND_NOT_FOUND)
                    {
                        mCore.ALife.SendMessageID(msg, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, intNectarID);
                    }
                }
                else
                {
                    mCore.ALife.SendMessageID(msendMsgFood, lifPrms.ID, ID, -1, BoidJ.lifPrms.ID, BoidJ.ID, intNectarID);
                }
            }
        }
        #endregion
        #endregion

        #region Eyes
        /// <summary>
        /// Sensed lives for each role, each holding a (model, life, parts) vector; they are saved
        /// with the detailed egg data.
        /// </summary>
        internal owlSub.LifeValue lifRelative = new owlSub.LifeValue();
        internal owlSub.LifeValue lifFriend = new owlSub.LifeValue();
        internal owlSub.LifeValue lifEnemy = new owlSub.LifeValue();
        internal owlSub.LifeValue lifTarget = new owlSub.LifeValue();
        internal owlSub.LifeValue lifFood = new owlSub.LifeValue();
        internal owlSub.LifeValue lifBiggest = new owlSub.LifeValue();
        internal owlSub.LifeValue lifSmallest = new owlSub.LifeValue();
        internal owlSub.LifeValue lifNearest = new owlSub.LifeValue();

        /// <summary>
        /// Per-mode flocking weights. Each reads column mFlockModeReq of the model table, so the
        /// values switch when the body enters or leaves Sky or UnderWater.
        /// </summary>
        internal float egyAvoidance { get { return this.lifPrms.egyAvoidance[mFlockModeReq]; } }
        internal float egySensorDist { get { return this.lifPrms.egySensorDist[mFlockModeReq]; } }
        internal float egyAlignment { get { return this.lifPrms.egyAlignment[mFlockModeReq]; } }
        internal float egyCohesion { get { return this.lifPrms.egyCohesion[mFlockModeReq]; } }
        internal float egySeparation { get { return this.lifPrms.egySeparation[mFlockModeReq]; } }
        internal float egyUnity { get { return this.lifPrms.egyUnity[mFlockModeReq]; } }
        internal float egyEscape { get { return this.lifPrms.egyEscape[mFlockModeReq]; } }
        internal float egyClimb { get { return this.lifPrms.egyClimb[mFlockModeReq]; } }
        internal float egyViewTheta { get { return this.lifPrms.egyViewTheta[mFlockModeReq]; } }
        #endregion

        #region Create & Delete
        /// <summary>
        /// Bare constructor: lifPrms, ActionQue and CommonState stay null until the caller sets
        /// them.
        /// </summary>
        internal clsLife(clsCore Core)
            : base(Core)
        {
        }

        /// <summary>
        /// Loads only the species block, into a new CommonState; lifPrms and ActionQue are still
        /// unset afterwards.
        /// </summary>
        internal clsLife(clsCore Core, BinaryReader fr)
            : base(Core)
        {
            LifeFileOpen(fr);
        }

        /// <summary>
        /// Builds a sibling of orgLife with new model parameters and a fresh ID. CommonState is
        /// assigned, not copied, so both lives share one LifeState. Flags, gear and goal are
        /// copied, and the sway gets a new random start.
        /// </summary>
        internal clsLife(clsCore Core, lifPrimitives LPrms, clsLife orgLife)
            : base(Core)
        {
            this.lifPrms = LPrms;
            this.ActionQue = new clsAction.clsActionQue(this.lifPrms.Action);
            this.CommonState = orgLife.CommonState;
            this.boolFlock = orgLife.boolFlock;
            this.FlockID = orgLife.FlockID;
            this.SaveDetail = orgLife.SaveDetail;
            this.EcosphereGoing = orgLife.EcosphereGoing;
            this.SpeedGear = orgLife.SpeedGear;
            this.boolLife = orgLife.boolLife;
            this.boolObstacle = orgLife.boolObstacle;
            this.boolAnimated = orgLife.boolAnimated;
            this.ID = LPrms.NextLifeID();
            SwayBiasRnd();
        }

        /// <summary>
        /// Places and registers a new body. It sets size and position, derives the map position,
        /// lets mCore build the placement matrices, copies PlaceMatrix into PostureMatrix and
        /// WayMatrix, and inverts the latter. It then computes Top and Bottom, settles height or
        /// ecosphere, aims the working destination at itself, adds the body to the factory and
        /// queues the starting action for EcosphereGoing.
        /// </summary>
        public virtual void CreateLife(Vector3 vecPosition, float sngLength, bool boolInitPositionY)
        {
            this.FullLength = sngLength;
            this.plaPosition = vecPosition;
            this.mapPosition = mCore.PlanetToMapPosition(this.plaPosition);
            mCore.InitPosMatrix(this);
            this.PostureMatrix = this.PlaceMatrix;
            this.WayMatrix = this.PostureMatrix;
            this.WayMatrixInv = Matrix.Invert(this.WayMatrix);
            // Top and Bottom are computed at the origin before the height or ecosphere is settled,
            // so code below that reads them sees this body's extent.
            TopBottomCalc(new Vector3(0, 0, 0));
            if (boolInitPositionY)
                InitPositionY(lifPrms);
            else
                InitEcosphereWhere(lifPrms);
            // The working destination starts at the body itself, pointing along PlaceUp, so the
            // first frame has no pull.
            this.mDestPosition = this.plaPosition;
            this.mDestDir = this.PlaceUp;
            mCore.ALife.Factory.AddSphere(this);
            // Starting action per goal: Fly for Sky, Stop on ground or sea bottom, Dig below them,
            // Swim on the surface and Dive under water; any other value queues nothing.
            switch (EcosphereGoing)
            {
                case Ecosphere.Sky:
                    ActionQue.ActionIntercept(clsAction.ActionKind.Fly);
                    break;
                case Ecosphere.Land:
                case Ecosphere.BottomWater:
                    ActionQue.ActionIntercept(clsAction.ActionKind.Stop);
                    break;
                case Ecosphere.UnderGround:
                case Ecosphere.UnderSeabed:
                    ActionQue.ActionIntercept(clsAction.ActionKind.Dig);
                    break;
                case Ecosphere.TopWater:
                    ActionQue.ActionIntercept(clsAction.ActionKind.Swim);
                    break;
                case Ecosphere.UnderWater:
                    ActionQue.ActionIntercept(clsAction.ActionKind.Dive);
                    break;
            }
            // StepTime 0 skips all behaviour in Animation, but still runs the position, frame and
            // inverse updates, so the body is placed and drawable at once.
            Animation(0);
        }

        /// <summary>
        /// Random size: RealSize*((r1+r2)*egyRndSize + 1 - egyRndSize), with r1 and r2 uniform in
        /// [0,1), so the size is spread triangularly around RealSize. Example: egyRndSize 0.2 with
        /// draws 0.3 and 0.9 gives 1.04*RealSize, which is then scaled by MeterScale.
        /// </summary>
        public virtual void CreateLife(Vector3 vecPosition, bool boolInitPositionY)
        {
            float sngSize = (float)(CommonState.RealSize * ((mCore.Rnd.NextDouble() + mCore.Rnd.NextDouble()) * lifPrms.egyRndSize + (1f - lifPrms.egyRndSize)));
            CreateLife(vecPosition, sngSize * mCore.MeterScale, boolInitPositionY);
        }

        public virtual void DeleteLife()
        {
            FactoryRemove();
        }
        #endregion

        #region Save & Load EggFile
        /// <summary>
        /// Restores per-life state in the exact order EggFileSave writes it. lifPrms, ActionQue and
        /// CommonState must already be set, because the method reads through them. The detailed
        /// block is read only when SaveDetail and lifPrms.owlEnable are both true, so owlEnable
        /// must match its value at save time or the stream shifts.
        /// </summary>
        internal override void EggFileOpen(BinaryReader fr)
        {
            base.EggFileOpen(fr);
            this.WayMatrix = Lib.ReadRotationMatrix(fr);
            // WayMatrix was just replaced, so its inverse is rebuilt before anything reads it.
            this.WayMatrixInv = Matrix.Invert(this.WayMatrix);
            this.PostureQuat = new Quaternion(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
            this.Scale = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
            this.boolFlock = fr.ReadBoolean();
            this.FlockID = fr.ReadInt32();
            this.DoAction = (MotionKind)fr.ReadInt32();
            this.DoPrepar = (PreparKind)fr.ReadInt32();
            this.AccelBase = fr.ReadSingle();
            this.Accelerator = fr.ReadSingle();
            this.AccelAngle = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
            // Raw fields are restored directly, so the DestinationKind and TargetLife setters,
            // with their messages and checks, do not run during load.
            this.mDestinationKind = (DKind)fr.ReadInt32();
            this.mDestinationFood = fr.ReadBoolean();
            this.mDestinationPosition = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
            this.mDestinationDir = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
            this.TerritoryCenter = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
            this.TerritorySize = fr.ReadSingle();
            this.Joint = fr.ReadInt32();
            this.mTargetModelID = fr.ReadInt32();
            this.mTargetLifeID = fr.ReadInt32();
            this.mTargetPartsID = fr.ReadInt32();
            this.mCharmModelID = fr.ReadInt32();
            this.mCharmLifeID = fr.ReadInt32();
            this.mCharmPartsID = fr.ReadInt32();
            this.CharmSize = fr.ReadSingle();
            this.mHabitatEscapeLimit = fr.ReadSingle();
            this.mHabitatTurnLimit = fr.ReadSingle();
            this.mHabitatTurn = fr.ReadInt32();
            this.mHabitatWayLimit = fr.ReadSingle();
            this.mmapHabitatWay.No = fr.ReadInt32();
            this.mmapHabitatWay.X = fr.ReadSingle();
            this.mmapHabitatWay.Y = fr.ReadSingle();
            this.mmapHabitatWay.Z = fr.ReadSingle();
            this.mHabitatArrivalPermit = fr.ReadSingle();
            this.mJumpInterval = fr.ReadSingle();
            this.mJumpSpeed = fr.ReadSingle();
            this.SwayBias = fr.ReadSingle();
            this.SwayBiasStep = fr.ReadSingle();
            this.SpeedGear = fr.ReadInt32();
            this.StopOk = fr.ReadBoolean();
            // BoolMain and Arg load through their virtual setters, so an override also runs here.
            this.BoolMain = fr.ReadBoolean();
            this.Arg = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
            this.SaveDetail = fr.ReadBoolean();
            this.ActionQue.EggFileOpen(fr, this.SaveDetail);
            // Top and Bottom come from the action queue's tetra points and the posture, so they
            // are recomputed only after ActionQue has loaded.
            TopBottomCalc(new Vector3(0, 0, 0));
            if (this.SaveDetail && this.lifPrms.owlEnable)
            {
                this.Brain.EggFileOpen(fr);
                this.boolLife = fr.ReadBoolean();
                this.boolObstacle = fr.ReadBoolean();
                this.boolAnimated = fr.ReadBoolean();
                this.boolAcrobat = fr.ReadBoolean();
                this.boolSleep = fr.ReadBoolean();
                this.boolArrival = fr.ReadBoolean();
                this.PostureAxis = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.PostureAngle = fr.ReadSingle();
                this.MouthPosition = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.MouthShift = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.FrameShift = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.lifRelative.Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.lifFriend.Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.lifEnemy.Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.lifTarget.Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.lifFood.Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.lifBiggest.Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.lifSmallest.Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.lifNearest.Value = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecSeparate = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecAlign = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecCohesion = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecAvoid = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecUnity = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecEscape = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecTerritory = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecCharm = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecHabitat = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecAltitude = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecClimbSteep = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecClimbFlat = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecSlope = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecResult = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.vecEnemySum = new Vector3(fr.ReadSingle(), fr.ReadSingle(), fr.ReadSingle());
                this.intEnemyCount = fr.ReadInt32();
            }
            // Registers the loaded body in the factory, as CreateLife does for a new one.
            mCore.ALife.Factory.AddSphere(this);
        }

        /// <summary>
        /// Writes the same fields in the same order EggFileOpen reads them; the detail block uses
        /// the same SaveDetail and owlEnable condition.
        /// </summary>
        internal override void EggFileSave(BinaryWriter sw)
        {
            base.EggFileSave(sw);
            Lib.WriteRotationMatrix(sw, this.WayMatrix);
            Lib.WriteQuaternion(sw, this.PostureQuat);
            Lib.WriteVector3(sw, this.mScale);
            sw.Write(this.boolFlock);
            sw.Write(this.FlockID);
            sw.Write((int)this.DoAction);
            sw.Write((int)this.DoPrepar);
            sw.Write(this.AccelBase);
            sw.Write(this.Accelerator);
            Lib.WriteVector3(sw, this.AccelAngle);
            sw.Write((int)this.mDestinationKind);
            sw.Write(this.mDestinationFood);
            Lib.WriteVector3(sw, this.mDestinationPosition);
            Lib.WriteVector3(sw, this.mDestinationDir);
            Lib.WriteVector3(sw, this.TerritoryCenter);
            sw.Write(this.TerritorySize);
            sw.Write(this.Joint);
            sw.Write(this.mTargetModelID);
            sw.Write(this.mTargetLifeID);
            sw.Write(this.mTargetPartsID);
            sw.Write(this.mCharmModelID);
            sw.Write(this.mCharmLifeID);
            sw.Write(this.mCharmPartsID);
            sw.Write(this.CharmSize);
            sw.Write(this.mHabitatEscapeLimit);
            sw.Write(this.mHabitatTurnLimit);
            sw.Write(this.mHabitatTurn);
            sw.Write(this.mHabitatWayLimit);
            sw.Write(this.mmapHabitatWay.No);
            sw.Write(this.mmapHabitatWay.X);
            sw.Write(this.mmapHabitatWay.Y);
            sw.Write(this.mmapHabitatWay.Z);
            sw.Write(this.mHabitatArrivalPermit);
            sw.Write(this.mJumpInterval);
            sw.Write(this.mJumpSpeed);
            sw.Write(this.SwayBias);
            sw.Write(this.SwayBiasStep);
            sw.Write(this.SpeedGear);
            sw.Write(this.StopOk);
            sw.Write(this.BoolMain);
            Lib.WriteVector3(sw, this.Arg);
            sw.Write(this.SaveDetail);
            this.ActionQue.EggFileSave(sw, this.SaveDetail);
            if (this.SaveDetail && this.lifPrms.owlEnable)
            {
                this.Brain.EggFileSave(sw);
                sw.Write(this.boolLife);
                sw.Write(this.boolObstacle);
                sw.Write(this.boolAnimated);
                sw.Write(this.boolAcrobat);
                sw.Write(this.boolSleep);
                sw.Write(this.boolArrival);
                Lib.WriteVector3(sw, this.PostureAxis);
                sw.Write(this.PostureAngle);
                Lib.WriteVector3(sw, this.MouthPosition);
                Lib.WriteVector3(sw, this.MouthShift);
                Lib.WriteVector3(sw, this.FrameShift);
                Lib.WriteVector3(sw, this.lifRelative.Value);
                Lib.WriteVector3(sw, this.lifFriend.Value);
                Lib.WriteVector3(sw, this.lifEnemy.Value);
                Lib.WriteVector3(sw, this.lifTarget.Value);
                Lib.WriteVector3(sw, this.lifFood.Value);
                Lib.WriteVector3(sw, this.lifBiggest.Value);
                Lib.WriteVector3(sw, this.lifSmallest.Value);
                Lib.WriteVector3(sw, this.lifNearest.Value);
                Lib.WriteVector3(sw, this.vecSeparate);
                Lib.WriteVector3(sw, this.vecAlign);
                Lib.WriteVector3(sw, this.vecCohesion);
                Lib.WriteVector3(sw, this.vecAvoid);
                Lib.WriteVector3(sw, this.vecUnity);
                Lib.WriteVector3(sw, this.vecEscape);
                Lib.WriteVector3(sw, this.vecTerritory);
                Lib.WriteVector3(sw, this.vecCharm);
                Lib.WriteVector3(sw, this.vecHabitat);
                Lib.WriteVector3(sw, this.vecAltitude);
                Lib.WriteVector3(sw, this.vecClimbSteep);
                Lib.WriteVector3(sw, this.vecClimbFlat);
                Lib.WriteVector3(sw, this.vecSlope);
                Lib.WriteVector3(sw, this.vecResult);
                Lib.WriteVector3(sw, this.vecEnemySum);
                sw.Write(this.intEnemyCount);
            }
        }
        #endregion

        #region Size & Frame
        /// <summary>
        /// Setting the length rebuilds mtxScale, the radius and the bounding center through
        /// ScalUpdate.
        /// </summary>
        public override float FullLength
        {
            get { return this.mFullLength; }
            set
            {
                this.mFullLength = value;
                ScalUpdate();
            }
        }

        /// <summary>
        /// The radius is half the length times the largest scale axis. Example: FullLength 2 with
        /// Scale (1, 0.5, 3) gives mtxScale factors 2, 1 and 6 and a radius of 2*3/2 = 3, passed to
        /// NewPosRadius with the current Center.
        /// </summary>
        protected virtual void ScalUpdate()
        {
            this.mtxScale = Matrix.Scaling(this.mFullLength * this.mScale.X, this.mFullLength * this.mScale.Y, this.mFullLength * this.mScale.Z);
            float sngMax = this.mScale.X;
            if (sngMax < this.mScale.Y) sngMax = this.mScale.Y;
            if (sngMax < this.mScale.Z) sngMax = this.mScale.Z;
            NewPosRadius(this.Center, this.mFullLength * sngMax / 2f);
            this.mBoundingCenter = (this.lifPrms.BoundingBoxMax + this.lifPrms.BoundingBoxMin) * 0.5f;
        }

        /// <summary>
        /// A unit cube scaled to the model's bounding box, moved to its middle and placed with
        /// Frame.
        /// </summary>
        public virtual Matrix SelectFrame
        {
            get
            {
                Vector3 vecSize = this.lifPrms.BoundingBoxMax - this.lifPrms.BoundingBoxMin;
                return Matrix.Scaling(vecSize) * Matrix.Translation(this.mBoundingCenter) * this.Frame;
            }
        }

        public virtual Matrix SphereFrame
        {
            get
            {
                // Scale Radius*√2 around Center.
                float sngSize = this.Radius * (float)Math.Sqrt(2d);
                return Matrix.Scaling(sngSize, sngSize, sngSize) * Matrix.Translation(this.Center);
            }
        }

        /// <summary>
        /// Offset added to the destination so that the mouth, not the origin, reaches it. The
        /// negated mouth point (explicit MouthPosition, else the mouth of action mintActionMouth,
        /// else the current action's mouth) is scaled, rotated by posture and lerped into
        /// MouthShift with weight StepTime. On surface ecospheres its height is dropped. StepTime 0
        /// returns the last value, and inanimate bodies decay toward zero.
        /// </summary>
        protected virtual Vector3 MouthCenterShift(float StepTime)
        {
            if (StepTime != 0)
            {
                Vector3 vecMouth;
                if (this.boolAnimated)
                {
                    if (this.MouthPosition != new Vector3(0, 0, 0))
                        vecMouth = -this.MouthPosition;
                    else if (this.mintActionMouth != -1)
                        vecMouth = -this.ActionQue.AlterMouth(this.mintActionMouth);
                    else
                        vecMouth = -this.ActionQue.MouthPosition();
                }
                else
                {
                    vecMouth = new Vector3(0, 0, 0);
                }
                if (this.EcosphereWhere != Ecosphere.Sky && this.EcosphereWhere != Ecosphere.UnderWater)
                    vecMouth.Y = 0;
                this.MouthShift = Vector3.Lerp(this.MouthShift, Vector3.TransformNormal(vecMouth, this.mtxScale * this.PostureMatrix), StepTime);
            }
            return this.MouthShift;
        }

        public virtual int PartsCount
        {
            get { return this.lifPrms.PortBodyVertexNum; }
        }

        public virtual int PartsIDCheck(int PartsID)
        {
            return PartsID;
        }
        #endregion

        /// <summary>
        /// Steering results of the latest Think step, in body lengths and radians.
        /// </summary>
        protected Controller Control = new Controller();

        #region Think - Motion -
        /// <summary>
        /// Altitude push from HabitatAltitude, read by AltitudeCalc and by the STAYHERE timer.
        /// </summary>
        private float sngAltitude = 0;

        protected struct Controller
        {
            /// <summary>
            /// CurrentSpeed is the forward speed in body lengths; AccelSpeed is the wanted change,
            /// clamped to -1..2.5. AngleH, AngleV and AngleB are yaw, pitch and bank toward the
            /// destination in the way frame. Length and LengthPast are this and the previous
            /// frame's distance. Distance, DistanceH and DistanceV are the steering distance
            /// overall, horizontally and vertically; Hover is the planet vector to the destination.
            /// </summary>
            public float CurrentSpeed;
            public float AccelSpeed;
            public float AngleH;
            public float AngleV;
            public float AngleB;
            public float Length;
            public float LengthPast;
            public float Distance;
            public float DistanceH;
            public float DistanceV;
            public Vector3 Hover;
        }

        /// <summary>
        /// Posture target that FrameMoveInit builds from PostureAxis and PostureAngle; identity
        /// when no posture is set.
        /// </summary>
        protected Quaternion mQuatIdentity = Quaternion.Identity;

        /// <summary>
        /// Cleared at the end of every FrameMove.
        /// </summary>
        public bool VisibleRequest;

        /// <summary>
        /// Per-frame driver. StepTime 0 still refreshes the destination, frame and terrain probes,
        /// but nothing moves or thinks.
        /// </summary>
        internal virtual void FrameMove(float StepTime)
        {
            FrameMoveInit();
            // The target comes first: TargetCheck refreshes mDestPosition from the live target,
            // and the mouth offset is added so the mouth lands on it.
            if (this.mTargetModelID != -1)
            {
                TargetCheck();
                this.mDestKind = this.mDestinationKind;
                this.mDestFood = this.mDestinationFood;
                this.mDestPosition += MouthCenterShift(StepTime);
            }
            // A separate test rather than an else, so a target lost in TargetCheck just above
            // falls through to the fixed destination or the free direction in the same frame.
            if (this.mTargetModelID == -1)
            {
                if (this.mDestinationPosition != new Vector3(-1, -1, -1))
                {
                    this.mDestPosition = this.mDestinationPosition;
                    this.mDestDir = this.mDestinationDir;
                    this.mDestKind = this.mDestinationKind;
                    this.mDestFood = this.mDestinationFood;
                    this.mDestPosition += MouthCenterShift(StepTime);
                }
                else
                {
                    // No destination at all: head one vecResult ahead with kind Direction, and use
                    // the current Up as the destination direction.
                    this.mDestPosition = Vector3.Add(this.plaPosition, this.vecResult);
                    this.mDestDir = this.Up;
                    this.mDestKind = DKind.Direction;
                    this.mDestFood = false;
                }
            }

            // Escape timer. It resets while the body is where it wants to be, or docked on land.
            // Otherwise it counts up to 5 seconds for a take-off from ground or water and for
            // sinking from UnderWater to the bottom, and to 60 seconds in every other case.
            if (this.EcosphereWhere == this.EcosphereGoing)
            {
                this.mHabitatEscapeLimit = 0;
            }
            else if (this.EcosphereWhere == Ecosphere.Land && this.mDestKind == DKind.Port && this.boolArrival)
            {
                this.mHabitatEscapeLimit = 0;
            }
            else
            {
                float sngLimit;
                if ((this.EcosphereWhere == Ecosphere.Land || this.EcosphereWhere == Ecosphere.TopWater) && this.EcosphereGoing == Ecosphere.Sky)
                    sngLimit = conHabitatEscapeLimitJump;
                else if (this.EcosphereWhere == Ecosphere.UnderWater && this.EcosphereGoing == Ecosphere.BottomWater)
                    sngLimit = conHabitatEscapeLimitSky;
                else
                    sngLimit = conHabitatEscapeLimit;

                if (this.mHabitatEscapeLimit < sngLimit)
                {
                    this.mHabitatEscapeLimit += StepTime;
                    // At the limit, the goal is dropped with GOINGCANCELED if the present
                    // ecosphere is usable; otherwise GOINGEMERGENCY is sent. The timer stops
                    // growing at the limit, so either message goes out once until the timer
                    // resets.
                    if (this.mHabitatEscapeLimit >= sngLimit)
                    {
                        if (this.CommonState.EcosphereEnable[(int)this.EcosphereWhere])
                        {
                            this.EcosphereGoing = this.EcosphereWhere;
                            SendMessage(Lib.owlMsg.GOINGCANCELED);
                        }
                        else
                        {
                            SendMessage(Lib.owlMsg.GOINGEMERGENCY);
                        }
                    }
                }
            }
            // Think decides, Animation moves, and HabitatCalc then probes the terrain at the new
            // position for the next frame's steering.
            Think(StepTime);
            Animation(StepTime);
            HabitatCalc(StepTime);
            this.VisibleRequest = false;
        }

        /// <summary>
        /// Refreshes the behaviour ecosphere, the posture quaternion and the flock-mode column.
        /// STAYCHANGED is skipped when the previous value was None. FrameMove calls this first, so
        /// everything after it reads current values.
        /// </summary>
        internal void FrameMoveInit()
        {
            Ecosphere ecoStay = GetEcosphereStay();
            if (this.mEcosphereStay != ecoStay && this.mEcosphereStay != Ecosphere.None)
                SendMessage(Lib.owlMsg.STAYCHANGED);
            this.mEcosphereStay = ecoStay;

            // PostureAxis is given in the way frame, so it is rotated into planet space before the
            // rotation is built.
            if (this.PostureAngle != 0)
                this.mQuatIdentity = Quaternion.RotationAxis(Vector3.TransformNormal(this.PostureAxis, this.WayMatrix), this.PostureAngle);
            else
                this.mQuatIdentity = Quaternion.Identity;

            if (this.mEcosphereStay == Ecosphere.Sky || this.mEcosphereStay == Ecosphere.UnderWater)
                this.mFlockModeReq = 1;
            else
                this.mFlockModeReq = 0;
        }

        /// <summary>
        /// StepTime 0 does nothing. Animated bodies steer through ThinkLife and get gravity, except
        /// while docked or in the launch frame of a jump. Inanimate bodies only damp their spin and
        /// always get gravity.
        /// </summary>
        protected virtual void Think(float StepTime)
        {
            if (StepTime != 0)
            {
                FallForceCal(this.CommonState.Physical.Gravity);
                if (this.boolAnimated)
                {
                    ThinkLife(StepTime);
                    if (this.mDestKind != DKind.Port && (this.DoAction != MotionKind.Jump || this.DoPrepar != PreparKind.Ok))
                        GravityForce(StepTime, this.CommonState.Physical.Cling);
                }
                else
                {
                    ThinkObject(StepTime);
                    GravityForce(StepTime, this.CommonState.Physical.Cling);
                }
            }
        }

        /// <summary>
        /// Steering per behaviour ecosphere. Each branch sets AccelBase, fills Control with
        /// ThinkFlying or ThinkRuning, then integrates Accelerator and sets the turn rates.
        /// </summary>
        protected void ThinkLife(float StepTime)
        {
            switch (this.mEcosphereStay)
            {
                case Ecosphere.Sky:
                    // A species that cannot fly treats the sky as free fall.
                    if (this.CommonState.EcosphereEnable[(int)Ecosphere.Sky])
                    {
                        // Entering flight from a ground action gives a kick of one body length
                        // forward and one up, and a provisional destination at that point, so the
                        // first flight step has a direction.
                        if (this.DoAction < MotionKind.Fly)
                        {
                            this.DoAction = MotionKind.Fly;
                            this.DoPrepar = PreparKind.None;
                            this.Speed = (this.WayVectorX + this.PlaceUp) * this.mFullLength;
                            this.mDestPosition = this.plaPosition + this.Speed;
                        }
                        if (this.EcosphereWhere == Ecosphere.Sky && this.DoAction != MotionKind.Diving)
                        {
                            // Heading below water from the sky switches to Diving once the water
                            // under the body is deeper than its length.
                            if (this.EcosphereGoing == Ecosphere.UnderWater || this.EcosphereGoing == Ecosphere.BottomWater || this.EcosphereGoing == Ecosphere.UnderSeabed)
                            {
                                if (this.WaterHeight - this.GroundHeight > this.mFullLength)
                                    this.DoAction = MotionKind.Diving;
                            }
                        }
                        this.AccelBase = this.CommonState.GetAccelBase(this.mEcosphereStay);
                        ThinkFlying(StepTime, false);
                        FlyActionCheck(StepTime);
                        // Accelerator is handled normalised: divide by AccelBase, add AccelSpeed
                        // times a gain (2, or 4 when chasing bait) times SpeedDash and StepTime,
                        // clamp to [-0.5, top cruise row], then scale back and damp by
                        // ResistDown*StepTime. Example: 5 with AccelBase 10 is 0.5; AccelSpeed 1,
                        // SpeedDash 0.676 and StepTime 0.1 add 0.135, giving 0.635 before scaling
                        // back.
                        this.Accelerator /= this.AccelBase;
                        if (this.mDestKind == DKind.Bait && this.Control.AccelSpeed > 0)
                            this.Accelerator += this.Control.AccelSpeed * 4f * this.SpeedDash * StepTime;
                        else
                            this.Accelerator += this.Control.AccelSpeed * 2f * this.SpeedDash * StepTime;
                        if (this.Accelerator > this.lifPrms.CruiseTri[this.SpeedGear + 1, this.mFlockModeReq])
                            this.Accelerator = this.lifPrms.CruiseTri[this.SpeedGear + 1, this.mFlockModeReq];
                        if (this.Accelerator < -0.5f) this.Accelerator = -0.5f;
                        this.Accelerator = this.Accelerator * this.AccelBase * (1f - this.ResistDown * StepTime);
                        AdjustAngleFlying();
                        AccelAngleEquality(StepTime);
                        // Flight cancels falling, except during a dive.
                        if (this.DoAction != MotionKind.Diving)
                            this.FallForce = 0;
                    }
                    else
                    {
                        ThinkObject(StepTime);
                    }
                    break;

                case Ecosphere.UnderWater:
                    // Under water every action counts as Fly, which also ends a dive. The gain is
                    // 3, or 6 when chasing bait, and roll is always zero.
                    if (this.DoAction < MotionKind.Fly || this.DoAction == MotionKind.Diving)
                    {
                        this.DoAction = MotionKind.Fly;
                        this.DoPrepar = PreparKind.None;
                    }
                    this.AccelBase = this.CommonState.GetAccelBase(this.mEcosphereStay);
                    ThinkFlying(StepTime, false);
                    DiveActionCheck(StepTime);
                    this.Accelerator /= this.AccelBase;
                    if (this.mDestKind == DKind.Bait && this.Control.AccelSpeed > 0)
                        this.Accelerator += this.Control.AccelSpeed * 6f * this.SpeedDash * StepTime;
                    else
                        this.Accelerator += this.Control.AccelSpeed * 3f * this.SpeedDash * StepTime;
                    if (this.Accelerator > this.lifPrms.CruiseTri[this.SpeedGear + 1, this.mFlockModeReq])
                        this.Accelerator = this.lifPrms.CruiseTri[this.SpeedGear + 1, this.mFlockModeReq];
                    if (this.Accelerator < -0.5f) this.Accelerator = -0.5f;
                    this.Accelerator = this.Accelerator * this.AccelBase * (1f - this.ResistDown * StepTime);
                    AdjustAngleFlying();
                    AccelAngleThrough(StepTime);
                    this.AccelAngle.X = 0;
                    break;

                case Ecosphere.Land:
                case Ecosphere.TopWater:
                case Ecosphere.BottomWater:
                    // Docked: ThinkPort may undock the body; otherwise it may stop and picks Stop
                    // or Rest.
                    if (this.mDestKind == DKind.Port)
                    {
                        ThinkPort(StepTime);
                        this.StopOk = true;
                        this.DoAction = DoActionStop();
                        break;
                    }
                    // On the surface it belongs to, the body steers normally. Otherwise it is
                    // airborne or sinking, and only passive spin damping runs.
                    if (this.EcosphereWhere == this.mEcosphereStay)
                    {
                        // Back on the surface after a jump or a flight: a finished jump becomes
                        // Move. A flight with no pending preparation plays FlyFinish on land when
                        // the model has it, and becomes Move otherwise.
                        if (this.DoAction >= MotionKind.Jump)
                        {
                            if (this.DoAction == MotionKind.Jump)
                            {
                                if (this.DoPrepar == PreparKind.None)
                                    this.DoAction = MotionKind.Move;
                            }
                            else if (this.DoAction != MotionKind.Fly || this.DoPrepar == PreparKind.None)
                            {
                                if (this.EcosphereWhere == Ecosphere.Land && this.lifPrms.Action.Active(clsAction.ActionKind.FlyFinish))
                                {
                                    this.DoAction = MotionKind.Fly;
                                    this.DoPrepar = PreparKind.Finish;
                                }
                                else
                                {
                                    this.DoAction = MotionKind.Move;
                                    this.DoPrepar = PreparKind.None;
                                }
                            }
                        }
                        this.AccelBase = this.CommonState.GetAccelBase(this.mEcosphereStay);
                        // While a preparation animation runs, ThinkRuning gets boolStop, so the
                        // body stands and no new action is chosen.
                        if (this.DoPrepar == PreparKind.None)
                        {
                            ThinkRuning(StepTime, false);
                            MoveActionCheck(StepTime);
                        }
                        else
                        {
                            ThinkRuning(StepTime, true);
                        }
                        this.Accelerator /= this.AccelBase;
                        // Surface gains are 4, or 6 when chasing bait.
                        if (this.mDestKind == DKind.Bait && this.Control.AccelSpeed > 0)
                            this.Accelerator += this.Control.AccelSpeed * 6f * this.SpeedDash * StepTime;
                        else
                            this.Accelerator += this.Control.AccelSpeed * 4f * this.SpeedDash * StepTime;
                        if (this.Accelerator > this.lifPrms.CruiseTri[this.SpeedGear + 1, this.mFlockModeReq])
                            this.Accelerator = this.lifPrms.CruiseTri[this.SpeedGear + 1, this.mFlockModeReq];
                        if (this.Accelerator < -0.5f) this.Accelerator = -0.5f;
                        this.Accelerator = this.Accelerator * this.AccelBase * (1f - this.ResistDown * StepTime);
                        AdjustAngleRuning();
                        AccelAngleEquality(StepTime);
                    }
                    else
                    {
                        // Off the surface during a jump: once vertical speed in the position frame
                        // turns downward, the jump enters its Finish phase, or returns straight to
                        // Move if the model has no JumpFinish. Physics then carries the body.
                        if (this.DoAction == MotionKind.Jump && Vector3.TransformNormal(this.Speed, this.PosMatrixInv).Y < 0)
                        {
                            if (this.lifPrms.Action.Active(clsAction.ActionKind.JumpFinish))
                            {
                                this.DoPrepar = PreparKind.Finish;
                            }
                            else
                            {
                                this.DoAction = MotionKind.Move;
                                this.DoPrepar = PreparKind.None;
                            }
                        }
                        ThinkObject(StepTime);
                    }
                    // In the launch frame only yaw is kept, at a rate that covers 80% of AngleH in
                    // one step.
                    if (this.DoAction == MotionKind.Jump && this.DoPrepar == PreparKind.Ok)
                    {
                        this.AccelAngle.Y = this.Control.AngleH / StepTime * 0.8f;
                        this.AccelAngle.Z = 0;
                        this.AccelAngle.X = 0;
                    }
                    break;

                case Ecosphere.UnderGround:
                case Ecosphere.UnderSeabed:
                    // Underground every action counts as Fly, with gain 1 (1.5 for bait) and no
                    // SpeedDash; roll is zero.
                    if (this.DoAction < MotionKind.Fly || this.DoAction == MotionKind.Diving)
                    {
                        this.DoAction = MotionKind.Fly;
                        this.DoPrepar = PreparKind.None;
                    }
                    this.AccelBase = this.CommonState.GetAccelBase(this.mEcosphereStay);
                    ThinkFlying(StepTime, false);
                    DigActionCheck(StepTime);
                    this.Accelerator /= this.AccelBase;
                    if (this.mDestKind == DKind.Bait && this.Control.AccelSpeed > 0)
                        this.Accelerator += this.Control.AccelSpeed * 1.5f * StepTime;
                    else
                        this.Accelerator += this.Control.AccelSpeed * StepTime;
                    if (this.Accelerator > this.lifPrms.CruiseTri[this.SpeedGear + 1, this.mFlockModeReq])
                        this.Accelerator = this.lifPrms.CruiseTri[this.SpeedGear + 1, this.mFlockModeReq];
                    if (this.Accelerator < -0.5f) this.Accelerator = -0.5f;
                    this.Accelerator = this.Accelerator * this.AccelBase * (1f - this.ResistDown * StepTime);
                    AdjustAngleFlying();
                    AccelAngleThrough(StepTime);
                    this.AccelAngle.X = 0;
                    break;
            }
        }

        /// <summary>
        /// Smooths the turn rate near an ordinary destination (Distance under 2, not Bait or
        /// Landing): it returns AccelAngle + AnglePow*StepTime + (AnglePow-AccelAngle)/2, closing
        /// half the gap each step plus a nudge. Example: from 0 toward 2 at StepTime 0.1 gives
        /// 0.2+1 = 1.2. Elsewhere the new rate is taken at once.
        /// </summary>
        protected float AngleSpeed(float StepTime, float AccelAngle, float AnglePow)
        {
            if (this.mDestKind != DKind.Bait && this.mDestKind != DKind.Landing && this.Control.Distance < 2f)
            {
                float sngStep = AnglePow + (AnglePow - AccelAngle) * (1f / StepTime) * 0.5f;
                return AccelAngle + sngStep * StepTime;
            }
            return AnglePow;
        }

        /// <summary>
        /// Damps the spin of a body that is not steering. The factor is Resist*0.1*(LandToWater +
        /// 12*(1-LandToWater)), scaled by StepTime (times 5 on Land and 10.5 on BottomWater) and
        /// capped at 1; underground it is 1, so spin stops. Example: Resist 0.4, LandToWater 1 on
        /// Land at StepTime 0.1 gives 0.02, so each rate keeps 98%.
        /// </summary>
        protected void ThinkObject(float StepTime)
        {
            float sngResist = this.CommonState.Physical.Resist * conActionLanding * (this.LandToWater + 12f * (1f - this.LandToWater));
            switch (this.EcosphereWhere)
            {
                case Ecosphere.Sky:
                case Ecosphere.TopWater:
                case Ecosphere.UnderWater:
                    sngResist *= StepTime;
                    break;
                case Ecosphere.Land:
                    sngResist = sngResist * StepTime * 5f;
                    break;
                case Ecosphere.BottomWater:
                    sngResist = sngResist * StepTime * 10.5f;
                    break;
                case Ecosphere.UnderGround:
                case Ecosphere.UnderSeabed:
                    sngResist = 1f;
                    break;
            }
            if (sngResist > 1f) sngResist = 1f;
            this.AccelAngle.Y = this.AccelAngle.Y * (1f - sngResist);
            this.AccelAngle.Z = this.AccelAngle.Z * (1f - sngResist);
            this.AccelAngle.X = this.AccelAngle.X * (1f - sngResist);
        }

        protected void FlyActionCheck(float StepTime)
        {
        }

        protected void DiveActionCheck(float StepTime)
        {
        }

        protected void DigActionCheck(float StepTime)
        {
        }

        /// <summary>
        /// Picks the next surface action. Going to Sky starts flight, with FlyReady on land if the
        /// model has it. A standing body starts moving unless StopOk is set, and a moving body with
        /// StopOk stops. Otherwise a jump may be rolled.
        /// </summary>
        private void MoveActionCheck(float StepTime)
        {
            if (this.EcosphereGoing == Ecosphere.Sky)
            {
                this.DoAction = MotionKind.Fly;
                if (this.EcosphereWhere == Ecosphere.Land && this.lifPrms.Action.Active(clsAction.ActionKind.FlyReady))
                    this.DoPrepar = PreparKind.Ready;
                else
                    this.DoPrepar = PreparKind.None;
                return;
            }
            if (this.DoAction < MotionKind.Move)
            {
                if (!this.StopOk)
                    this.DoAction = MotionKind.Move;
                return;
            }
            if (this.StopOk)
            {
                this.DoAction = DoActionStop();
                return;
            }
            float sngJumpRatio = 0;
            float sngJumpHeight = 0;
            if (this.mEcosphereStay == Ecosphere.Land)
            {
                sngJumpRatio = this.CommonState.LandJumpRatio;
                sngJumpHeight = this.CommonState.LandJumpHeight;
            }
            else if (this.mEcosphereStay == Ecosphere.BottomWater)
            {
                sngJumpRatio = this.CommonState.BottomWaterJumpRatio;
                sngJumpHeight = this.CommonState.BottomWaterJumpHeight;
            }
            // Jumps are rolled only while moving with a non-zero ratio and more than half a body
            // length to go. The next roll waits (1-ratio)*10*random seconds, for example up to 2 s
            // for ratio 0.8.
            if (this.DoAction == MotionKind.Move && sngJumpRatio != 0 && this.Control.Distance > 0.5f)
            {
                this.mJumpInterval -= StepTime;
                if (this.mJumpInterval < 0)
                {
                    this.mJumpInterval = (float)((1f - sngJumpRatio) * 10f * mCore.Rnd.NextDouble());
                    // A jump needs the destination within 45 degrees of straight ahead and a
                    // downward FallForce. Height h = RealSize*JumpHeight*MeterScale gives t =
                    // sqrt(h/-FallForce) and speed -FallForce*t; for example, h 0.3 and FallForce
                    // -3 give t ≈ 0.316 and speed ≈ 0.949.
                    if (Math.Abs(this.Control.AngleH) < Math.PI / 4 && this.FallForce < 0)
                    {
                        float sngHeight = this.CommonState.RealSize * sngJumpHeight * mCore.MeterScale;
                        float sngTime = (float)Math.Sqrt(sngHeight / -this.FallForce);
                        this.mJumpSpeed = -this.FallForce * sngTime;
                        // The jump happens only if the destination is farther than speed*t. If it
                        // is closer than twice that, the speed is lowered to sqrt((distance -
                        // speed*StepTime) * -FallForce * 0.5).
                        if (this.Control.Distance * this.mFullLength > this.mJumpSpeed * sngTime)
                        {
                            this.DoAction = MotionKind.Jump;
                            if (this.lifPrms.Action.Active(clsAction.ActionKind.JumpReady))
                                this.DoPrepar = PreparKind.Ready;
                            else
                                this.DoPrepar = PreparKind.Ok;
                            if (this.Control.Distance * this.mFullLength < this.mJumpSpeed * sngTime * 2f)
                                this.mJumpSpeed = (float)Math.Sqrt((this.Control.Distance * this.mFullLength - this.mJumpSpeed * StepTime) * -this.FallForce * 0.5f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Three-dimensional steering for sky, water and underground. It measures the vector to the
        /// working destination in the way frame, estimates the current speed, updates arrival,
        /// derives the steering distance and wanted acceleration, and then the yaw, pitch and bank
        /// toward it. Every call here passes boolStop as false.
        /// </summary>
        protected void ThinkFlying(float StepTime, bool boolStop)
        {
            Vector3 vecHoverPast = this.Control.Hover;
            if (this.mDestKind == DKind.Landing)
                this.Control.Hover = Vector3.Subtract(this.mDestPosition + this.LandingTopBottom, this.plaPosition);
            else
                this.Control.Hover = Vector3.Subtract(this.mDestPosition, this.plaPosition);

            float sngSpeedX;
            // Current forward speed comes from Speed for free travel or right after a destination
            // change. Otherwise it comes from how fast the hover vector shrank since the last
            // frame, which measures closing speed on a moving goal. Either way it is projected
            // onto the way frame's forward axis.
            if (this.mDestinationKind == DKind.Direction || this.mboolChangeDest)
            {
                this.mboolChangeDest = false;
                sngSpeedX = this.Speed.X * this.WayMatrixInv.M11 + this.Speed.Y * this.WayMatrixInv.M21 + this.Speed.Z * this.WayMatrixInv.M31;
            }
            else
            {
                vecHoverPast = Vector3.Scale(vecHoverPast - this.Control.Hover, 1f / StepTime);
                sngSpeedX = vecHoverPast.X * this.WayMatrixInv.M11 + vecHoverPast.Y * this.WayMatrixInv.M21 + vecHoverPast.Z * this.WayMatrixInv.M31;
            }
            // Taken as an absolute value in body lengths, so moving backward also reads as
            // positive speed.
            this.Control.CurrentSpeed = Math.Abs(sngSpeedX) / this.mFullLength;

            Vector3 vecDest = Vector3.TransformNormal(this.Control.Hover, this.WayMatrixInv);
            Vector3 vecUnit = Vector3.Scale(vecDest, 1f / this.mFullLength);
            this.Control.LengthPast = this.Control.Length;
            this.Control.Length = vecUnit.Length();
            if (this.mDestKind == DKind.Destination || this.mDestKind == DKind.Landing)
            {
                if (this.Control.Length < conArrivalLength * StepTime)
                    this.ArrivalSendMessage = true;
                else if (this.Control.Length > conPullLength * StepTime)
                    this.ArrivalSendMessage = false;
            }
            else
            {
                this.ArrivalSendMessage = false;
            }

            if (boolStop)
            {
                this.Control.Distance = 0;
                this.Control.DistanceH = 0;
                this.Control.DistanceV = 0;
                this.Control.Hover = new Vector3(0, 0, 0);
            }
            else
            {
                // DistanceH uses the forward and sideways parts; DistanceV uses the up and
                // sideways parts.
                this.Control.DistanceH = (float)Math.Sqrt(vecUnit.X * vecUnit.X + vecUnit.Z * vecUnit.Z);
                this.Control.DistanceV = (float)Math.Sqrt(vecUnit.Y * vecUnit.Y + vecUnit.Z * vecUnit.Z);
                // Force times StepTime, mapped into the way frame, is subtracted from the aim, so
                // the steering leans against the current force.
                vecDest += Vector3.TransformNormal(Vector3.TransformNormal(this.Force * -StepTime, this.PosMatrix), this.WayMatrixInv);
                // Landing aims above the surface along mDestDir by half the remaining distance,
                // capped at 2.5 body lengths, so the final approach comes in along the normal.
                if (this.mDestKind == DKind.Landing)
                {
                    if (this.Control.Length < conPullLength)
                        vecDest += Vector3.TransformNormal(this.mDestDir * this.Control.Length * this.mFullLength * 0.5f, this.WayMatrixInv);
                    else
                        vecDest += Vector3.TransformNormal(this.mDestDir * conPullLength * this.mFullLength * 0.5f, this.WayMatrixInv);
                }
                this.Control.Distance = vecDest.Length() / this.mFullLength;
            }
            vecDest.Normalize();

            // Wanted cruise is the distance over AccelBase. Inside the braking radius
            // AccelBase*0.1/TurnH it shrinks according to how well the body faces the goal.
            // Example: AccelBase 10 and TurnH 0.5 give radius 2; at Distance 1 the factor is 0.5 +
            // 0.5*forward component, so facing directly away gives 0.
            float sngCruise = this.Control.Distance / this.AccelBase;
            float sngNear = this.AccelBase * conActionLanding / this.CommonState.TurnH[(int)this.mEcosphereStay];
            if (this.Control.Distance < sngNear)
            {
                float sngRate = this.Control.Distance / sngNear;
                sngCruise *= sngRate + vecDest.X * (1f - sngRate);
            }
            SwayBiasCruise(StepTime, ref sngCruise);
            // Wanted acceleration is the cruise minus the current forward speed in AccelBase
            // units, clamped to -1..2.5.
            this.Control.AccelSpeed = sngCruise - sngSpeedX / (this.mFullLength * this.AccelBase);
            if (this.Control.AccelSpeed > 2.5f) this.Control.AccelSpeed = 2.5f;
            if (this.Control.AccelSpeed < -1f) this.Control.AccelSpeed = -1f;

            this.Control.AngleH = -(float)Math.Atan2(vecDest.Z, vecDest.X);
            this.Control.AngleV = (float)Math.Atan2(vecDest.Y, vecDest.X);
            // Bank follows whichever turn is larger relative to the species' turn factors:
            // pitch-led turns bank by the vertical component, yaw-led turns by the sideways one.
            // The 0.99 keeps Asin away from ±90 degrees.
            if (Math.Abs(this.Control.AngleV / this.CommonState.TurnV[(int)this.mEcosphereStay]) > Math.Abs(this.Control.AngleH / this.CommonState.TurnH[(int)this.mEcosphereStay]))
            {
                if (vecDest.Z > 0)
                    this.Control.AngleB = -(float)Math.Asin(vecDest.Y * 0.99f);
                else
                    this.Control.AngleB = (float)Math.Asin(vecDest.Y * 0.99f);
            }
            else
            {
                if (vecDest.Y > 0)
                    this.Control.AngleB = (float)Math.Asin(vecDest.Z * 0.99f);
                else
                    this.Control.AngleB = -(float)Math.Asin(vecDest.Z * 0.99f);
            }
        }

        /// <summary>
        /// When mCore.boolSphere is set, the rotation Lib.ParallelMatrix gives from the old to the
        /// new position is applied to WayMatrix and Speed alike, so heading and velocity stay
        /// consistent after the move.
        /// </summary>
        protected void AdjustSphereLevel(Vector3 pastPosition)
        {
            if (mCore.boolSphere)
            {
                Matrix mtxParallel = Lib.ParallelMatrix(pastPosition, this.plaPosition);
                this.WayMatrix *= mtxParallel;
                this.Speed = Vector3.TransformNormal(this.Speed, mtxParallel);
            }
        }

        /// <summary>
        /// Drift toward a close destination for moving bodies, except when chasing bait. Inside
        /// min(AccelBase, 1) body lengths, the hover vector is scaled by 1 - Distance/near; for
        /// example, near 1 and Distance 0.25 keep 75% of it. It also records mHoverAccelerator and
        /// returns the drift in the position frame.
        /// </summary>
        protected Vector3 HoverSpeed()
        {
            this.mHoverAccelerator = 0;
            if (this.mDestKind != DKind.Bait && this.DoAction >= MotionKind.Move)
            {
                float sngNear = (this.AccelBase < 1f) ? this.AccelBase : 1f;
                if (this.Control.Distance < sngNear)
                {
                    Vector3 vecHover = Vector3.Scale(this.Control.Hover, 1f - this.Control.Distance / sngNear);
                    this.mHoverAccelerator = vecHover.Length() / this.mFullLength / this.AccelBase;
                    return Vector3.TransformNormal(vecHover, this.PosMatrixInv);
                }
            }
            return new Vector3(0, 0, 0);
        }

        /// <summary>
        /// Velocity change toward WayVectorX*Accelerator*FullLength plus drift, in the position
        /// frame. The horizontal parts apply fully; the vertical part applies only by
        /// (|Accelerator|+1)*StepTime, capped at 1, so falling and climbing react gradually.
        /// </summary>
        protected Vector3 FallingReactionSpeed(Vector3 HoverSpeed, float StepTime)
        {
            Vector3 vecTarget = Vector3.Scale(Vector3.TransformNormal(this.WayVectorX, this.PosMatrixInv), this.Accelerator * this.mFullLength) + HoverSpeed;
            Vector3 vecReaction = vecTarget - this.Speed;
            float sngRate = (Math.Abs(this.Accelerator) + 1f) * StepTime;
            if (sngRate > 1f) sngRate = 1f;
            vecReaction.Y = vecReaction.Y * sngRate;
            return vecReaction;
        }

        /// <summary>
        /// Ground version of ThinkFlying. Distance and hover are horizontal only and arrival uses
        /// the same hysteresis. boolStop true (during a preparation phase) zeroes distance and
        /// hover, so the body stands.
        /// </summary>
        protected void ThinkRuning(float StepTime, bool boolStop)
        {
            Vector3 vecDest = Vector3.TransformNormal(Vector3.Subtract(this.mDestPosition, this.plaPosition), this.WayMatrixInv);
            Vector3 vecUnit = Vector3.Scale(vecDest, 1f / this.mFullLength);
            this.Control.Distance = (float)Math.Sqrt(vecUnit.X * vecUnit.X + vecUnit.Z * vecUnit.Z);
            this.Control.LengthPast = this.Control.Length;
            this.Control.Length = this.Control.Distance;
            if (this.mDestKind == DKind.Destination || this.mDestKind == DKind.Landing)
            {
                if (this.Control.Length < conArrivalLength * StepTime)
                    this.ArrivalSendMessage = true;
                else if (this.Control.Length > conPullLength * StepTime)
                    this.ArrivalSendMessage = false;
            }
            else
            {
                this.ArrivalSendMessage = false;
            }

            Vector3 vecHoverPast = this.Control.Hover;
            if (boolStop)
            {
                this.Control.Distance = 0;
                this.Control.Hover = new Vector3(0, 0, 0);
            }
            else
            {
                // Hover is the horizontal part mapped back into planet space, so the speed
                // estimate taken from it below ignores height changes.
                this.Control.Hover = Vector3.TransformNormal(new Vector3(vecDest.X, 0, vecDest.Z), this.WayMatrix);
            }

            float sngSpeedX;
            if (this.mDestinationKind == DKind.Direction || this.mboolChangeDest)
            {
                this.mboolChangeDest = false;
                sngSpeedX = this.Speed.X * this.WayMatrixInv.M11 + this.Speed.Y * this.WayMatrixInv.M21 + this.Speed.Z * this.WayMatrixInv.M31;
            }
            else
            {
                vecHoverPast = Vector3.Scale(vecHoverPast - this.Control.Hover, 1f / StepTime);
                sngSpeedX = vecHoverPast.X * this.WayMatrixInv.M11 + vecHoverPast.Y * this.WayMatrixInv.M21 + vecHoverPast.Z * this.WayMatrixInv.M31;
            }
            this.Control.CurrentSpeed = Math.Abs(sngSpeedX) / this.mFullLength;

            vecDest.Normalize();
            Vector2 vecDir = Vector2.Normalize(new Vector2(vecDest.X, vecDest.Z));
            // The braking radius is AccelBase/TurnH, ten times that of ThinkFlying. When the goal
            // is behind, the facing term counts half, so the slowdown before turning is milder.
            float sngCruise = this.Control.Distance / this.AccelBase;
            float sngNear = this.AccelBase / this.CommonState.TurnH[(int)this.mEcosphereStay];
            if (this.Control.Distance < sngNear)
            {
                float sngRate = this.Control.Distance / sngNear;
                if (vecDir.X > 0)
                    sngCruise *= sngRate + vecDir.X * (1f - sngRate);
                else
                    sngCruise *= sngRate + vecDir.X * 0.5f * (1f - sngRate);
            }
            SwayBiasCruise(StepTime, ref sngCruise);
            // Only half of the current speed is subtracted, so ground bodies get a larger
            // AccelSpeed than flyers for the same gap.
            this.Control.AccelSpeed = sngCruise - sngSpeedX / (this.mFullLength * this.AccelBase) * 0.5f;
            if (this.Control.AccelSpeed > 2.5f) this.Control.AccelSpeed = 2.5f;
            if (this.Control.AccelSpeed < -1f) this.Control.AccelSpeed = -1f;

            this.Control.AngleH = -(float)Math.Atan2(vecDest.Z, vecDest.X);
            this.Control.AngleV = (float)Math.Atan2(vecDest.Y, vecDest.X);
        }

        /// <summary>
        /// Docked body: if the port point has moved away by more than (5 + 5*random)*StepTime body
        /// lengths, the body goes back to Landing, bypassing the setter, and loses its arrival.
        /// Otherwise all turning stops.
        /// </summary>
        protected virtual void ThinkPort(float StepTime)
        {
            Vector3 vecDest = Vector3.TransformNormal(Vector3.Subtract(this.mDestPosition + this.LandingTopBottom, this.plaPosition), this.WayMatrixInv);
            Vector3 vecUnit = Vector3.Scale(vecDest, 1f / this.mFullLength);
            this.Control.Distance = vecUnit.Length();
            this.Control.LengthPast = this.Control.Length;
            this.Control.Length = this.Control.Distance;
            if (this.Control.Length > (conPullLength + conPullLength * mCore.Rnd.NextDouble()) * StepTime)
            {
                this.mDestKind = DKind.Landing;
                this.mDestinationKind = DKind.Landing;
                this.ArrivalSendMessage = false;
                return;
            }
            this.AccelAngle.Y = 0;
            this.AccelAngle.Z = 0;
            this.AccelAngle.X = 0;
        }

        /// <summary>
        /// Turn softening for flight. For a goal more than 90 degrees behind and closer than
        /// CurrentSpeed*(1.5-TurnH), the angle blends toward its mirror π-angle, so a near goal
        /// behind does not demand a full turn. Example: AngleH 2.5 at ratio 0.5 gives
        /// (π-2.5)*0.5+2.5*0.5 ≈ 1.57.
        /// </summary>
        protected void AdjustAngleFlying()
        {
            if (Math.Abs(this.Control.AngleH) > Math.PI / 2)
            {
                float sngTurn = this.Control.CurrentSpeed * (1.5f - this.CommonState.TurnH[(int)this.mEcosphereStay]);
                if (this.Control.DistanceH < sngTurn)
                {
                    sngTurn = this.Control.DistanceH / sngTurn;
                    if (this.Control.AngleH > 0)
                        this.Control.AngleH = (float)(Math.PI - this.Control.AngleH) * (1f - sngTurn) + this.Control.AngleH * sngTurn;
                    else
                        this.Control.AngleH = -(float)(Math.PI + this.Control.AngleH) * (1f - sngTurn) + this.Control.AngleH * sngTurn;
                }
            }
            if (Math.Abs(this.Control.AngleV) > Math.PI / 2)
            {
                float sngTurn = this.Control.CurrentSpeed * (1.5f - this.CommonState.TurnV[(int)this.mEcosphereStay]);
                if (this.Control.DistanceV < sngTurn)
                {
                    sngTurn = this.Control.DistanceV / sngTurn;
                    if (this.Control.AngleV > 0)
                        this.Control.AngleV = (float)(Math.PI - this.Control.AngleV) * (1f - sngTurn) + this.Control.AngleV * sngTurn;
                    else
                        this.Control.AngleV = -(float)(Math.PI + this.Control.AngleV) * (1f - sngTurn) + this.Control.AngleV * sngTurn;
                }
            }
            // Except for Bait and Landing, angles shrink in proportion when the distance is under
            // CurrentSpeed+0.2, which damps circling around a goal.
            if (this.mDestKind != DKind.Bait && this.mDestKind != DKind.Landing)
            {
                float sngRate = this.Control.DistanceH / (this.Control.CurrentSpeed + conStopTurn);
                if (sngRate < 1f) this.Control.AngleH = this.Control.AngleH * sngRate;
                sngRate = this.Control.DistanceV / (this.Control.CurrentSpeed + conStopTurn);
                if (sngRate < 1f) this.Control.AngleV = this.Control.AngleV * sngRate;
            }
        }

        /// <summary>
        /// Ground version: only yaw is softened. When StopOk is set, and the body is neither
        /// chasing bait nor launching a jump, yaw is zeroed so a stopping body does not pivot.
        /// </summary>
        protected void AdjustAngleRuning()
        {
            if (Math.Abs(this.Control.AngleH) > Math.PI / 2)
            {
                float sngTurn = this.Control.CurrentSpeed * (1.5f - this.CommonState.TurnH[(int)this.mEcosphereStay]);
                if (this.Control.Distance < sngTurn)
                {
                    sngTurn = this.Control.Distance / sngTurn;
                    if (this.Control.AngleH > 0)
                        this.Control.AngleH = (float)(Math.PI - this.Control.AngleH) * (1f - sngTurn) + this.Control.AngleH * sngTurn;
                    else
                        this.Control.AngleH = -(float)(Math.PI + this.Control.AngleH) * (1f - sngTurn) + this.Control.AngleH * sngTurn;
                }
            }
            if (this.mDestKind != DKind.Bait && this.DoPrepar != PreparKind.Ok)
            {
                if (this.StopOk)
                {
                    this.Control.AngleH = 0;
                    return;
                }
                float sngRate = this.Control.Distance / (this.Control.CurrentSpeed + conStopTurn);
                if (sngRate < 1f) this.Control.AngleH = this.Control.AngleH * sngRate;
            }
        }

        /// <summary>
        /// Runs after moving. It adds the avoidance push, docks a landing that is within 0.2 body
        /// lengths, and for Bait and Landing tests whether this step's path passes the destination.
        /// </summary>
        protected void EatLandingCheck(float StepTime)
        {
            if (this.mDestKind != DKind.Port)
            {
                Vector3 vecB;
                // Within one body length of food or bait, the avoidance push is scaled by the
                // distance, so it fades as the body reaches its meal.
                if ((this.mDestFood || this.mDestKind == DKind.Bait) && this.Control.Length < 1)
                    vecB = vecAvoid * this.Control.Length;
                else
                    vecB = vecAvoid;
                // A standing body takes the push as force; a moving one takes it as speed.
                if (this.DoAction < MotionKind.Move)
                {
                    this.Force += vecB;
                }
                else
                {
                    this.Speed += vecB;
                }
            }
            if ((this.mDestKind == DKind.Landing && this.Control.Length < conStopTurn))
            {
                PortSet();
            }
            else if (this.mDestKind == DKind.Bait || this.mDestKind == DKind.Landing)
            {
                Vector3 vecDestPos = this.mDestPosition;
                Vector3 vecLifePos;
                Vector3 vecLifeSpeed;
                // For surface goals the test runs in the position frame and ignores height when
                // the two points are within one body length, so terrain height differences do not
                // spoil the hit.
                if (this.EcosphereGoing == Ecosphere.Land || this.EcosphereGoing == Ecosphere.TopWater || this.EcosphereGoing == Ecosphere.BottomWater)
                {
                    vecDestPos = Vector3.TransformCoordinate(vecDestPos, this.PosMatrixInv);
                    vecLifePos = Vector3.TransformCoordinate(this.plaPosition, this.PosMatrixInv);
                    vecLifeSpeed = Vector3.TransformNormal(this.Speed, PosMatrixInv);
                    if (Math.Abs(vecDestPos.Y - vecLifePos.Y) < this.mFullLength)
                    {
                        vecDestPos.Y = 0;
                        vecLifePos.Y = 0;
                        vecLifeSpeed.Y = 0;
                    }
                }
                else
                {
                    vecLifePos = this.plaPosition;
                    vecLifeSpeed = this.Speed;
                }
                // Closest approach: the destination is projected onto this step's movement. If
                // that point lies ahead and within the step, the miss distance is the offset from
                // it. Under 0.2 body lengths, a bait is bitten (kind becomes Destination and BITE
                // is sent) or a landing docks.
                Vector3 vecLifeMove = Vector3.Scale(vecLifeSpeed, StepTime);
                Vector3 vecOne = Vector3.Normalize(vecLifeMove);
                Vector3 vecPos = vecDestPos - vecLifePos;
                float pointL = Vector3.Dot(vecPos, vecOne);
                if (pointL > 0)
                {
                    Vector3 vecR = pointL * vecOne;
                    if (vecR.LengthSq() < vecLifeMove.LengthSq())
                    {
                        vecR = vecLifePos + vecR - vecDestPos;
                        if (this.mDestKind == DKind.Bait)
                        {
                            if (vecR.Length() < this.mFullLength * conStopTurn)
                            {
                                this.mDestKind = DKind.Destination;
                                this.mDestinationKind = DKind.Destination;
                                this.SendMessage(Lib.owlMsg.BITE);
                            }
                        }
                        else
                        {
                            if (vecR.Length() < this.mFullLength * conStopTurn)
                            {
                                PortSet();
                            }
                            else
                            {
                                // A landing that misses while moving into the surface is
                                // reflected: the speed component against mDestDir is flipped,
                                // WayMatrix turns to the mirrored heading, and PostureQuat
                                // receives the inverse turn.
                                float pointL2 = Vector3.Dot(mDestDir, Speed);
                                if (pointL2 < 0)
                                {
                                    this.Speed -= 2 * pointL2 * mDestDir;
                                    Vector3 vecB2 = this.WayVectorX - 2 * Vector3.Dot(this.mDestDir, this.WayVectorX) * mDestDir;
                                    Matrix mtxReflect = Lib.ParallelMatrix(this.WayVectorX, vecB2);
                                    this.WayMatrix *= mtxReflect;
                                    this.PostureQuat *= Quaternion.RotationMatrix(Matrix.Invert(mtxReflect));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Docks the body. The kind becomes Port (bypassing the setter), arrival is reported, all
        /// speeds are zeroed, posture is rebuilt by Lib.FixedUpMatrix from mDestDir and the current
        /// forward row, the heading is matched to it, and the position snaps to the port point plus
        /// the stand-off.
        /// </summary>
        private void PortSet()
        {
            this.mDestKind = DKind.Port;
            this.mDestinationKind = DKind.Port;
            this.ArrivalSendMessage = true;
            this.Control.LengthPast = 0;
            this.Control.Length = 0;
            this.Control.CurrentSpeed = 0;
            this.Speed = new Vector3(0, 0, 0);
            this.PostureQuat = Quaternion.Identity;
            this.PostureMatrix = Lib.FixedUpMatrix(this.mDestDir, new Vector3(this.PostureMatrix.M11, this.PostureMatrix.M12, this.PostureMatrix.M13));
            this.WayMatrix = this.PostureMatrix;
            this.plaPosition = this.mDestPosition + this.LandingTopBottom;
        }
        #endregion

        #region Habitat Control
        /// <summary>
        /// Terrain probe, run only when a map exists. Two points ahead, at max(0.2,
        /// min(Accelerator, 20)) body lengths and half that to each side, give front heights and a
        /// slope normal. These feed the habitat push, the altitude push, the STAYHERE timer and the
        /// climb pushes; for example, FullLength 1 and Accelerator 3 probe 3 ahead and 1.5 to each
        /// side.
        /// </summary>
        private void HabitatCalc(float StepTime)
        {
            if (mCore.hasMap)
            {
                float sngForward = conStopTurn * this.mFullLength;
                float fltCruise;
                if (this.Accelerator < conHabitatWayLimit)
                    fltCruise = this.Accelerator * this.mFullLength;
                else
                    fltCruise = conHabitatWayLimit * this.mFullLength;
                if (fltCruise > sngForward) sngForward = fltCruise;
                Vector3 Vc3LeftFront = plaPosition + Vector3.Scale(WayVectorX, sngForward) + Vector3.Scale(WayVectorZ, sngForward * 0.5f);
                Vector3 Vc3RightFront = plaPosition + Vector3.Scale(WayVectorX, sngForward) - Vector3.Scale(WayVectorZ, sngForward * 0.5f);
                clsCore.PosHeight LeftHeight = mCore.GetMapHeight(Vc3LeftFront);
                clsCore.PosHeight RightHeight = mCore.GetMapHeight(Vc3RightFront);
                clsCore.PosHeight FrontHeight = new clsCore.PosHeight();
                FrontHeight.GroundHeight = (LeftHeight.GroundHeight + RightHeight.GroundHeight) * 0.5f;
                FrontHeight.WaterHeight = (LeftHeight.WaterHeight + RightHeight.WaterHeight) * 0.5f;
                clsCore.PosHeight HerePos = new clsCore.PosHeight();
                HerePos.GroundHeight = this.GroundHeight;
                HerePos.WaterHeight = this.WaterHeight;
                float dX = sngForward;
                float dZ = sngForward * 0.5f;
                // Points are in the way frame (forward, height, side) relative to here. The cross
                // product of the two edge vectors gives an upward normal whose horizontal part
                // points downhill.
                Vector3 P1 = new Vector3(dX, LeftHeight.GroundHeight, dZ);
                Vector3 P2 = new Vector3(dX, RightHeight.GroundHeight, -dZ);
                Vector3 P3 = new Vector3(0, HerePos.GroundHeight, 0);
                Vector3 V1 = P3 - P2;
                Vector3 V2 = P3 - P1;
                this.vecSlope = Vector3.Normalize(Vector3.Cross(V2, V1));
                float UpDownHabitat;
                this.vecHabitat = HabitatWay(StepTime, HerePos, LeftHeight, RightHeight, out UpDownHabitat);
                this.sngAltitude = HabitatAltitude(FrontHeight, HerePos);
                // STAYHERE fires once after 2 seconds without altitude or habitat push; any push
                // before that resets the timer. After firing, the timer stays at or above the
                // limit, so there is no further STAYHERE until SetEcosphereGoing resets it.
                if (StepTime != 0)
                {
                    if (this.sngAltitude == 0 && this.vecHabitat == new Vector3(0, 0, 0))
                    {
                        if (this.mHabitatArrivalPermit < conHabitatArrivalPermit)
                        {
                            this.mHabitatArrivalPermit += StepTime;
                            if (this.mHabitatArrivalPermit >= conHabitatArrivalPermit)
                                this.SendMessage(Lib.owlMsg.STAYHERE);
                        }
                    }
                    else
                    {
                        if (this.mHabitatArrivalPermit < conHabitatArrivalPermit)
                            this.mHabitatArrivalPermit = 0;
                    }
                }
                ClimbCalc(HerePos, LeftHeight, RightHeight, UpDownHabitat);
            }
        }

        /// <summary>
        /// Side pushes for walking along slopes, computed only while the body stays in its goal
        /// ecosphere. For goals up to UnderGround, water surfaces count as ground. vecClimbFlat
        /// pushes by how far here lies off the left-right average, scaled by the steeper side.
        /// vecClimbSteep pushes toward one side, chosen by the sea-level push or, without one, by
        /// whether here is above the average.
        /// </summary>
        private void ClimbCalc(clsCore.PosHeight PosHere, clsCore.PosHeight PosLeft, clsCore.PosHeight PosRight, float UpDownHabitat)
        {
            if (this.mEcosphereStay == this.EcosphereGoing)
            {
                if (this.EcosphereGoing <= Ecosphere.UnderGround)
                {
                    if (PosHere.GroundHeight < PosHere.WaterHeight) PosHere.GroundHeight = PosHere.WaterHeight;
                    if (PosLeft.GroundHeight < PosLeft.WaterHeight) PosLeft.GroundHeight = PosLeft.WaterHeight;
                    if (PosRight.GroundHeight < PosRight.WaterHeight) PosRight.GroundHeight = PosRight.WaterHeight;
                }
                float fltFlat = PosLeft.GroundHeight - PosRight.GroundHeight;
                float fltAve = (PosLeft.GroundHeight + PosRight.GroundHeight) * 0.5f;
                // The offset is in units of the left-right height difference, clamped to ±2.
                // Example: left 1, right 0, here 0.5 and FullLength 1 give (0.5-0.1-0.5)/1 = -0.1,
                // then times 0.5 and times 2, so -0.1 along WayVectorZ.
                float fltC = (PosHere.GroundHeight - (this.mFullLength * conActionLanding) - fltAve) / fltFlat;
                if (fltC > 2) fltC = 2;
                if (fltC < -2) fltC = -2;
                float fltLeft = PosLeft.GroundHeight - PosHere.GroundHeight;
                float fltRight = PosRight.GroundHeight - PosHere.GroundHeight;
                if (Math.Abs(fltLeft) < Math.Abs(fltRight))
                    fltC *= Math.Abs(fltRight);
                else
                    fltC *= Math.Abs(fltLeft);
                this.vecClimbFlat = Vector3.Scale(this.WayVectorZ, fltC * 2);
                // NaN from the habitat band functions is treated as no push.
                if (float.IsNaN(UpDownHabitat)) UpDownHabitat = 0;
                bool i_right;
                if (UpDownHabitat == 0)
                {
                    if (fltAve < PosHere.GroundHeight - (this.mFullLength * conActionLanding))
                        i_right = (fltLeft > fltRight);
                    else
                        i_right = (fltLeft < fltRight);
                }
                else
                {
                    if (UpDownHabitat > 0)
                        i_right = (fltLeft < fltRight);
                    else
                        i_right = (fltLeft > fltRight);
                }
                if (i_right)
                    this.vecClimbSteep = Vector3.Scale(this.WayVectorZ, -Math.Abs(fltRight) * 2);
                else
                    this.vecClimbSteep = Vector3.Scale(this.WayVectorZ, Math.Abs(fltLeft) * 2);
            }
            else
            {
                this.vecClimbFlat = new Vector3(0, 0, 0);
                this.vecClimbSteep = new Vector3(0, 0, 0);
            }
        }

        /// <summary>
        /// Vertical correction for a desired direction: Up times (altitude push - 1.5*cosine of the
        /// angle between vecDes and Up) body lengths. Example: altitude 0.5 gives +0.5 for a
        /// horizontal vecDes and -1 for one pointing straight up.
        /// </summary>
        internal Vector3 AltitudeCalc(Vector3 vecDes)
        {
            return Vector3.Scale(PlaceUp, (this.sngAltitude - (Vector3.Dot(Vector3.Normalize(vecDes), PlaceUp) * 1.5f)) * this.FullLength);
        }

        /// <summary>
        /// Vertical push in steps of 0.5 per band width, positive upward. From the sky toward land
        /// or water it descends by the clearance above the surface, with 6 or 8 extra body lengths
        /// over the matching surface and no push over an unusable one. Toward deep water it dives;
        /// in water it rises or sinks toward the goal; below ground it surfaces. In the goal
        /// ecosphere it keeps the body inside its altitude or bottom band.
        /// </summary>
        private float HabitatAltitude(clsCore.PosHeight PosFront, clsCore.PosHeight PosHere)
        {
            float fltHabitat, fltH, fltK;
            float sngHabitat = 0;
            if (this.EcosphereWhere == Ecosphere.Sky)
            {
                switch (this.EcosphereGoing)
                {
                    case Ecosphere.Land:
                    case Ecosphere.UnderGround:
                        if (mEcosphereStay != EcosphereGoing)
                        {
                            bool CanWater = this.CommonState.EcosphereEnable[(int)Ecosphere.TopWater] || this.CommonState.EcosphereEnable[(int)Ecosphere.UnderWater];
                            if (PosHere.WaterHeight < PosHere.GroundHeight)
                                fltHabitat = AboveGroundHabitat(PosHere) + (this.mFullLength * 6);
                            else if (CanWater)
                                fltHabitat = AboveGroundHabitat(PosHere);
                            else
                                fltHabitat = 0;
                            // Normalised by the width of the altitude band, or by 5 body lengths
                            // when the band is empty. Example: clearance 10 and band width 20 give
                            // -0.5*0.5 = -0.25.
                            if (lifPrms.HabitatAltitude[0] != lifPrms.HabitatAltitude[1])
                                fltHabitat /= Math.Abs(lifPrms.HabitatAltitude[0] - lifPrms.HabitatAltitude[1]);
                            else
                                fltHabitat /= mFullLength * conHabitatEscapeLimitSky;
                            return -fltHabitat * conApproach * 2;
                        }
                        return 0;
                    case Ecosphere.TopWater:
                        bool CanLand = this.CommonState.EcosphereEnable[(int)Ecosphere.Land] || this.CommonState.EcosphereEnable[(int)Ecosphere.UnderGround];
                        if (PosHere.WaterHeight > PosHere.GroundHeight)
                            fltHabitat = AboveGroundHabitat(PosHere) + (this.mFullLength * 8);
                        else if (CanLand)
                            fltHabitat = AboveGroundHabitat(PosHere);
                        else
                            fltHabitat = 0;
                        if (lifPrms.HabitatAltitude[0] != lifPrms.HabitatAltitude[1])
                            fltHabitat /= Math.Abs(lifPrms.HabitatAltitude[0] - lifPrms.HabitatAltitude[1]);
                        else
                            fltHabitat /= mFullLength * conHabitatEscapeLimitSky;
                        return -fltHabitat * conApproach * 2;
                    case Ecosphere.UnderWater:
                    case Ecosphere.BottomWater:
                    case Ecosphere.UnderSeabed:
                        // Over water while diving, a fixed dive push of -2.5 applies.
                        if (PosHere.WaterHeight > PosHere.GroundHeight && this.DoAction == MotionKind.Diving)
                            return -conHabitatEscapeLimitSky * 0.5f;
                        return 0;
                }
            }
            if ((this.EcosphereWhere == Ecosphere.UnderWater || this.EcosphereWhere == Ecosphere.TopWater))
            {
                switch (this.EcosphereGoing)
                {
                    case Ecosphere.Sky:
                        return conHabitatEscapeLimitSky * 0.5f;
                    case Ecosphere.TopWater:
                        fltHabitat = BelowSeaHabitat(mapPosition.Z, PosHere.WaterHeight);
                        if (fltHabitat > 0)
                        {
                            if (lifPrms.HabitatSea[0] != lifPrms.HabitatSea[1])
                                fltHabitat /= Math.Abs(lifPrms.HabitatSea[0] - lifPrms.HabitatSea[1]);
                            else
                                fltHabitat /= mFullLength * conHabitatEscapeLimitSky;
                            if (fltHabitat > 1) fltHabitat = 1;
                            return fltHabitat * conApproach * 2;
                        }
                        return 0;
                    case Ecosphere.BottomWater:
                    case Ecosphere.UnderSeabed:
                        fltHabitat = AboveBottomHabitat(PosHere);
                        if (lifPrms.HabitatBottom[0] != lifPrms.HabitatBottom[1])
                            fltHabitat /= Math.Abs(lifPrms.HabitatBottom[0] - lifPrms.HabitatBottom[1]);
                        else
                            fltHabitat /= mFullLength * conHabitatEscapeLimitSky;
                        if (fltHabitat > 1) fltHabitat = 1;
                        return -fltHabitat * conApproach * 2;
                }
            }
            if (this.EcosphereGoing != Ecosphere.UnderGround && this.EcosphereGoing != Ecosphere.UnderSeabed)
            {
                if (this.EcosphereWhere == Ecosphere.UnderGround || this.EcosphereWhere == Ecosphere.UnderSeabed)
                {
                    // A body that should not be underground but is gets pushed up by 0.2 plus its
                    // depth in body lengths, at most 1.
                    fltHabitat = conStopTurn - this.AboveBottomHabitat(PosHere) / this.mFullLength;
                    if (fltHabitat > 1) fltHabitat = 1;
                    return fltHabitat;
                }
            }
            switch (this.EcosphereGoing)
            {
                case Ecosphere.Sky:
                    // Flying at its goal with no take-off pending: half the sea-level push, plus a
                    // band term on the clearance above the front surface. With HabitatAltitude[0]
                    // < [1], clearance above [0] pushes down by 0.5*(clearance-[0])/([1]-[0]); for
                    // example [0]=10, [1]=30 and clearance 20 give -0.25. With the order reversed,
                    // clearance below [0] pushes up.
                    if (this.DoPrepar == PreparKind.None)
                    {
                        fltHabitat = HabitatSeaLevel(mapPosition.Z);
                        if (!float.IsNaN(fltHabitat) && fltHabitat != 0)
                            sngHabitat = 0.5f * fltHabitat;
                        if (lifPrms.HabitatAltitude[0] != lifPrms.HabitatAltitude[1])
                        {
                            fltH = lifPrms.HabitatAltitude[0];
                            fltK = lifPrms.HabitatAltitude[1];
                            fltHabitat = AboveGroundHabitat(PosFront);
                            if (fltH < fltK)
                            {
                                if (fltHabitat > fltH)
                                {
                                    fltHabitat = (fltHabitat - fltH) / (fltK - fltH);
                                    sngHabitat += -conApproach * 2 * fltHabitat;
                                }
                            }
                            else
                            {
                                if (fltHabitat < fltH)
                                {
                                    fltHabitat = (fltHabitat - fltH) / (fltK - fltH);
                                    sngHabitat += conApproach * 2 * fltHabitat;
                                }
                            }
                        }
                    }
                    return sngHabitat;
                case Ecosphere.UnderGround:
                case Ecosphere.UnderSeabed:
                    // Goal underground: push down by 1 plus the height above the bottom in body
                    // lengths, until the body is one length deep. Example: 0.5 lengths deep gives
                    // -0.5.
                    fltHabitat = 1 + (AboveBottomHabitat(PosFront) / this.mFullLength);
                    if (fltHabitat > 0) sngHabitat = -fltHabitat;
                    return sngHabitat;
                case Ecosphere.UnderWater:
                    // Goal under water: half the depth band push, plus the same band logic as the
                    // sky case, applied to height above the bottom with HabitatBottom.
                    fltHabitat = HabitatBelowSea(mapPosition.Z, PosFront.WaterHeight);
                    if (!float.IsNaN(fltHabitat) && fltHabitat != 0)
                        sngHabitat = 0.5f * fltHabitat;
                    if (lifPrms.HabitatBottom[0] != lifPrms.HabitatBottom[1])
                    {
                        fltH = lifPrms.HabitatBottom[0];
                        fltK = lifPrms.HabitatBottom[1];
                        fltHabitat = AboveBottomHabitat(PosFront);
                        if (fltH < fltK)
                        {
                            if (fltHabitat > fltH)
                            {
                                fltHabitat = (fltHabitat - fltH) / (fltK - fltH);
                                sngHabitat += -conApproach * 2 * fltHabitat;
                            }
                        }
                        else
                        {
                            if (fltHabitat < fltH)
                            {
                                fltHabitat = (fltHabitat - fltH) / (fltK - fltH);
                                sngHabitat += conApproach * 2 * fltHabitat;
                            }
                        }
                    }
                    return sngHabitat;
            }
            return 0;
        }

        /// <summary>
        /// Sideways habitat push. It steers locally from water depth or sea-level bands at the
        /// three probes, along the downhill direction, or else it heads for a map waypoint and
        /// picks a new one when the waypoint timer runs out.
        /// </summary>
        private Vector3 HabitatWay(float StepTime, clsCore.PosHeight PosHere, clsCore.PosHeight PosLeft, clsCore.PosHeight PosRight, out float UpDownHabitat)
        {
            // Push gain is 0.25, or 0.5 for species that can use no water ecosphere, or that can
            // use neither Sky, Land nor UnderGround.
            float sngOldTurn = conApproach;
            if (CommonState.EcosphereEnable[(int)Ecosphere.Land] || CommonState.EcosphereEnable[(int)Ecosphere.UnderGround])
            {
                if (!(CommonState.EcosphereEnable[(int)Ecosphere.TopWater] || CommonState.EcosphereEnable[(int)Ecosphere.UnderWater] || CommonState.EcosphereEnable[(int)Ecosphere.BottomWater] || CommonState.EcosphereEnable[(int)Ecosphere.UnderSeabed]))
                {
                    sngOldTurn = conHabitatEscapeLimitSky * 0.1f;
                }
            }
            else
            {
                if (!(CommonState.EcosphereEnable[(int)Ecosphere.Sky] || CommonState.EcosphereEnable[(int)Ecosphere.Land] || CommonState.EcosphereEnable[(int)Ecosphere.UnderGround]))
                {
                    sngOldTurn = conHabitatEscapeLimitSky * 0.1f;
                }
            }
            float fltHabitat;
            UpDownHabitat = 0;
            // Local steering lasts while the dodge turn stays under 2π and the body has spent less
            // than 20 seconds outside its goal. FrameMove stops the escape timer at 5 seconds in
            // the short cases, so the 20-second switch happens only under the 60-second limit.
            if (Math.Abs(this.mHabitatTurnLimit) < conHabitatTurnLimit && this.mHabitatEscapeLimit < conHabitatWayLimit)
            {
                Vector3 vecB = new Vector3(0, 0, 0);
                float sngH = 0;
                Vector2 vecS = Vector2.Normalize(new Vector2(this.vecSlope.X, this.vecSlope.Z));
                if (this.EcosphereGoing >= Ecosphere.Land)
                {
                    float FrontHab, RightHab, LeftHab;
                    FrontHab = PosHere.WaterHeight - PosHere.GroundHeight;
                    RightHab = PosLeft.WaterHeight - PosLeft.GroundHeight;
                    LeftHab = PosRight.WaterHeight - PosRight.GroundHeight;
                    if (FrontHab < 0) FrontHab = 0;
                    if (RightHab < 0) RightHab = 0;
                    if (LeftHab < 0) LeftHab = 0;
                    // Land-side goal: water at the probes (total depth, capped at 3 body lengths)
                    // pushes by (depth + one length)*gain, plus the sea-level band push. A turn is
                    // made only when water is present.
                    if (EcosphereGoing <= Ecosphere.UnderGround)
                    {
                        FrontHab = LeftHab + RightHab + FrontHab;
                        if (FrontHab > 0)
                        {
                            if (FrontHab > this.mFullLength * 3) FrontHab = this.mFullLength * 3;
                            sngH = (FrontHab + this.mFullLength) * sngOldTurn;
                        }
                        // 深度調整
                        UpDownHabitat = HabitatSeaLevel(PosHere.GroundHeight - this.Bottom);
                        if (!float.IsNaN(UpDownHabitat) && UpDownHabitat != 0)
                            sngH += UpDownHabitat * this.mFullLength * sngOldTurn;
                        if (FrontHab != 0)
                            vecB = EcosphereTurn(StepTime, Vector2.Scale(vecS, sngH));
                    }
                    else
                    {
                        // Water-side goal: shallowness (3 body lengths minus total depth) pushes
                        // negatively, plus the depth band push for UnderWater or the bottom depth
                        // push otherwise.
                        FrontHab = this.mFullLength * 3 - (LeftHab + RightHab + FrontHab);
                        if (FrontHab > 0)
                        {
                            sngH = -(FrontHab + this.mFullLength) * sngOldTurn;
                        }
                        else
                            sngH = 0;
                        if (this.EcosphereGoing == Ecosphere.UnderWater)
                        {
                            UpDownHabitat = HabitatUnderWater(PosHere.GroundHeight, PosHere.WaterHeight);
                            if (!float.IsNaN(UpDownHabitat) && UpDownHabitat != 0)
                                sngH += UpDownHabitat * this.mFullLength * sngOldTurn;
                        }
                        else
                        {
                            UpDownHabitat = HabitatBelowSea(PosHere.GroundHeight - this.Bottom, PosHere.WaterHeight);
                            if (!float.IsNaN(UpDownHabitat) && UpDownHabitat != 0)
                                sngH += UpDownHabitat * this.mFullLength * sngOldTurn;
                        }
                        if (sngH != 0)
                            vecB = EcosphereTurn(StepTime, Vector2.Scale(vecS, sngH));
                    }
                }
                else
                {
                    UpDownHabitat = HabitatSky(PosHere.GroundHeight); // 海岸線以上へ
                    if (!float.IsNaN(UpDownHabitat) && UpDownHabitat != 0)
                        vecB = EcosphereTurn(StepTime, Vector2.Scale(vecS, UpDownHabitat * this.mFullLength * sngOldTurn));
                }
                return vecB;
            }
            else
            {
                // Map search: while the waypoint timer runs, the body keeps heading for the stored
                // waypoint.
                if (this.mHabitatWayLimit > 0)
                {
                    this.mHabitatWayLimit -= StepTime;
                    return MapHabitatWay(out UpDownHabitat) * sngOldTurn;
                }
                int nmapTopograph = 0, intTopographX = 0, intTopographY = 0;
                int nmapHeight = 0, intHeightX = 0, intHeightY = 0;
                // Samples 20 random cells within fltHabRange cells of here, where fltHabRange =
                // 20*top cruise*AccelBase/OneUnit, clamped to 3..FaceWidth. Offsets stay under
                // half a face, so one wrap into a neighbouring map is enough; with no neighbour,
                // the wrapped index is read from the current map.
                int intX = (int)(this.mapPosition.X * mCore.FaceWidth);
                int intY = (int)(this.mapPosition.Y * mCore.FaceWidth);
                float fltHeightMin = float.MaxValue;
                float fltTopography = float.MinValue;
                float fltHabRange = conHabitatWayLimit * this.lifPrms.CruiseTri[SpeedGear + 1, mFlockModeReq] * this.AccelBase;
                fltHabRange /= this.mCore.OneUnit;
                if (fltHabRange > this.mCore.FaceWidth) fltHabRange = this.mCore.FaceWidth;
                if (fltHabRange < 3) fltHabRange = 3;
                for (int i = 0; i < conHabitatWayLimit; i++)
                {
                    int intNewX = intX + (int)(fltHabRange * (mCore.Rnd.NextDouble() - 0.5));
                    int intNewY = intY + (int)(fltHabRange * (mCore.Rnd.NextDouble() - 0.5));
                    clsMap curMap = mCore.Map[mapPosition.No];
                    if (intNewX < 0)
                    {
                        intNewX += mCore.FaceWidth;
                        if (curMap.LeftMap != null) curMap = curMap.LeftMap;
                    }
                    else if (intNewX >= mCore.FaceWidth)
                    {
                        intNewX -= mCore.FaceWidth;
                        if (curMap.RightMap != null) curMap = curMap.RightMap;
                    }
                    if (intNewY < 0)
                    {
                        intNewY += mCore.FaceWidth;
                        if (curMap.UpMap != null) curMap = curMap.UpMap;
                    }
                    else if (intNewY >= mCore.FaceWidth)
                    {
                        intNewY -= mCore.FaceWidth;
                        if (curMap.DownMap != null) curMap = curMap.DownMap;
                    }
                    clsMap.cellData cell = curMap.Cell[intNewX, intNewY];
                    // Each sample is scored by its habitat value: the smallest absolute value
                    // wins, and 0 ends the search early. For land-side and water-side goals, the
                    // highest ground (or the deepest, for water) is kept as a fallback when every
                    // score is NaN.
                    if (EcosphereGoing >= Ecosphere.Land)
                    {
                        if (EcosphereGoing <= Ecosphere.UnderGround)
                        {
                            if (fltTopography < cell.GroundRockHeight)
                            {
                                fltTopography = cell.GroundRockHeight;
                                nmapTopograph = curMap.MapNo;
                                intTopographX = intNewX;
                                intTopographY = intNewY;
                            }
                            fltHabitat = HabitatSeaLevel(cell.GroundRockHeight - this.Bottom);
                            if (!float.IsNaN(fltHabitat) && fltHeightMin > Math.Abs(fltHabitat))
                            {
                                fltHeightMin = Math.Abs(fltHabitat);
                                nmapHeight = curMap.MapNo;
                                intHeightX = intNewX;
                                intHeightY = intNewY;
                            }
                        }
                        else
                        {
                            if (fltTopography < -cell.GroundRockHeight)
                            {
                                fltTopography = -cell.GroundRockHeight;
                                nmapTopograph = curMap.MapNo;
                                intTopographX = intNewX;
                                intTopographY = intNewY;
                            }
                            if (EcosphereGoing == Ecosphere.UnderWater)
                            {
                                fltHabitat = HabitatUnderWater(cell.GroundRockHeight, cell.WaterHeight);
                                if (!float.IsNaN(fltHabitat) && fltHeightMin > Math.Abs(fltHabitat))
                                {
                                    fltHeightMin = Math.Abs(fltHabitat);
                                    nmapHeight = curMap.MapNo;
                                    intHeightX = intNewX;
                                    intHeightY = intNewY;
                                }
                            }
                            else
                            {
                                fltHabitat = HabitatBelowSea(cell.GroundRockHeight - this.Bottom, cell.WaterHeight);
                                if (!float.IsNaN(fltHabitat) && fltHeightMin > Math.Abs(fltHabitat))
                                {
                                    fltHeightMin = Math.Abs(fltHabitat);
                                    nmapHeight = curMap.MapNo;
                                    intHeightX = intNewX;
                                    intHeightY = intNewY;
                                }
                            }
                        }
                    }
                    else
                    {
                        fltHabitat = HabitatSky(cell.GroundRockHeight);
                        if (!float.IsNaN(fltHabitat) && fltHeightMin > Math.Abs(fltHabitat))
                        {
                            fltHeightMin = Math.Abs(fltHabitat);
                            nmapHeight = curMap.MapNo;
                            intHeightX = intNewX;
                            intHeightY = intNewY;
                        }
                    }
                    if (fltHeightMin == 0)
                    {
                        break;
                    }
                }
                if (fltHeightMin == float.MaxValue)
                    this.mmapHabitatWay = new Location(nmapTopograph, (float)intTopographX / (float)mCore.FaceWidth, (float)intTopographY / (float)mCore.FaceWidth, mapPosition.Z);
                else
                    this.mmapHabitatWay = new Location(nmapHeight, (float)intHeightX / (float)mCore.FaceWidth, (float)intHeightY / (float)mCore.FaceWidth, mapPosition.Z);
                // New waypoint timer of 10 to 30 seconds.
                this.mHabitatWayLimit = conHabitatWayLimit * (float)(mCore.Rnd.NextDouble() + 0.5f);
                return MapHabitatWay(out UpDownHabitat) * sngOldTurn;
            }
        }

        /// <summary>
        /// Direction to the waypoint at the body's own height, taken via the nearest loop copy and
        /// scaled to one body length. Within two lengths, or after the timer runs out, the vertical
        /// push is 0. That clears the dodge state and timer, so HabitatWay returns to local
        /// steering next frame.
        /// </summary>
        private Vector3 MapHabitatWay(out float UpDownHabitat)
        {
            this.mmapHabitatWay.Z = this.mapPosition.Z;
            Vector3 vecB = mCore.mapLocationToPlanet(mmapHabitatWay);
            mCore.LoopShiftNear(ref vecB, this.plaPosition);
            vecB -= this.plaPosition;
            if (vecB.Length() < (this.mFullLength * 2) || this.mHabitatWayLimit <= 0)
            {
                UpDownHabitat = 0;
            }
            else
            {
                if (this.EcosphereGoing <= Ecosphere.UnderGround)
                {
                    UpDownHabitat = HabitatSeaLevel(this.mapPosition.Z);
                }
                else
                {
                    UpDownHabitat = HabitatBelowSea(this.mapPosition.Z, this.WaterHeight);
                }
            }
            if (!float.IsNaN(UpDownHabitat) && UpDownHabitat == 0)
            {
                this.mHabitatTurnLimit = 0;
                this.mHabitatTurn = 0;
                this.mHabitatWayLimit = 0;
            }
            return Vector3.Normalize(vecB) * this.mFullLength;
        }

        /// <summary>
        /// Turns Vn2 into a world push; Vn2 is the push along downhill in the way frame, with X
        /// ahead and Y to the side. When it points ahead, the body commits to one side (kept in
        /// mHabitatTurn), pushes sideways by |side| plus ahead, and adds its yaw to
        /// mHabitatTurnLimit. When it does not, the side is released, the accumulated turn moves
        /// toward zero by StepTime, and the push reverses both parts.
        /// </summary>
        private Vector3 EcosphereTurn(float StepTime, Vector2 Vn2)
        {
            if (Vn2.X > 0)
            {
                this.mHabitatTurnLimit += this.AccelAngle.Y * StepTime;
                if (this.mHabitatTurn != 0)
                {
                    Vn2.Y = Math.Abs(Vn2.Y) + Vn2.X;
                    if (this.mHabitatTurn > 0)
                        return Vector3.Scale(this.WayVectorZ, Vn2.Y);
                    else
                        return Vector3.Scale(this.WayVectorZ, -Vn2.Y);
                }
                else if (Vn2.Y < 0)
                {
                    mHabitatTurn = 1;
                    return Vector3.Scale(this.WayVectorZ, -Vn2.Y + Vn2.X);
                }
                else
                {
                    mHabitatTurn = -1;
                    return Vector3.Scale(this.WayVectorZ, -Vn2.Y - Vn2.X);
                }
            }
            else
            {
                this.mHabitatTurn = 0;
                if (this.mHabitatTurnLimit > 0)
                    this.mHabitatTurnLimit -= StepTime;
                else
                    this.mHabitatTurnLimit += StepTime;
                return Vector3.Scale(this.WayVectorZ, -Vn2.Y) + Vector3.Scale(this.WayVectorX, -Vn2.X);
            }
        }

        /// <summary>
        /// Height of the body's bottom above the higher of the ground and the water surface at Pos.
        /// </summary>
        private float AboveGroundHabitat(clsCore.PosHeight Pos)
        {
            if (Pos.WaterHeight < Pos.GroundHeight)
                return this.mapPosition.Z - (Pos.GroundHeight - this.Bottom);
            else
                return this.mapPosition.Z - (Pos.WaterHeight - this.Bottom);
        }

        /// <summary>
        /// Height of the body's bottom above the ground, ignoring water; negative when below
        /// ground.
        /// </summary>
        private float AboveBottomHabitat(clsCore.PosHeight Pos)
        {
            return this.mapPosition.Z - (Pos.GroundHeight - this.Bottom);
        }

        /// <summary>
        /// Depth of the body's top below the water surface at PositionZ; negative when the top
        /// sticks out.
        /// </summary>
        private float BelowSeaHabitat(float PositionZ, float WaterHeight)
        {
            return WaterHeight - this.Top - PositionZ;
        }

        /// <summary>
        /// Depth band push from HabitatSea. Shallower than [0] gives -1, ramping to 0 at [1];
        /// deeper than [3] gives 1, ramping from 0 at [2]; inside [1]..[2] gives 0. Example: band
        /// {2, 4, 10, 20} and depth 3 give -(3-4)/(2-4) = -0.5. A depth that falls in an undefined
        /// ramp (equal pair) outside [1]..[2] gives NaN.
        /// </summary>
        private float HabitatBelowSea(float PositionZ, float WaterHeight)
        {
            float HabitatM = BelowSeaHabitat(PositionZ, WaterHeight);
            if (lifPrms.HabitatSea[0] != lifPrms.HabitatSea[1])
            {
                float HabitatH = lifPrms.HabitatSea[0];
                float HabitatK = lifPrms.HabitatSea[1];
                if (HabitatM < HabitatH) return -1;
                else if (HabitatM < HabitatK) return -(HabitatM - HabitatK) / (HabitatH - HabitatK);
            }
            if (lifPrms.HabitatSea[2] != lifPrms.HabitatSea[3])
            {
                float HabitatH = lifPrms.HabitatSea[2];
                float HabitatK = lifPrms.HabitatSea[3];
                if (HabitatM > HabitatK) return 1;
                else if (HabitatM > HabitatH) return (HabitatM - HabitatH) / (HabitatK - HabitatH);
            }
            if (lifPrms.HabitatSea[1] <= HabitatM && HabitatM <= lifPrms.HabitatSea[2]) return 0;
            return float.NaN;
        }

        /// <summary>
        /// Clearance of the water column (depth minus top) against HabitatSea[0] and [2]: below [0]
        /// gives -1, ramping to 0 at [2], and 0 beyond. NaN when [0] equals [1].
        /// </summary>
        private float HabitatUnderWater(float GroundHeight, float WaterHeight)
        {
            if (lifPrms.HabitatSea[0] != lifPrms.HabitatSea[1])
            {
                float HabitatM = WaterHeight - this.Top - GroundHeight;
                float HabitatH = lifPrms.HabitatSea[0];
                float HabitatK = lifPrms.HabitatSea[2];
                if (HabitatM < HabitatH) return -1;
                else if (HabitatM < HabitatK) return -(HabitatM - HabitatK) / (HabitatH - HabitatK);
                else return 0;
            }
            else
                return float.NaN;
        }

        /// <summary>
        /// Sea-level band push from HabitatLand, on the height above sea level corrected by Bottom.
        /// Below [0] gives 1, ramping to 0 at [1]; above [3] gives -1, ramping from 0 at [2];
        /// inside [1]..[2] gives 0; NaN otherwise. Example: band {0, 10, 100, 200} and height 150
        /// give -(150-100)/(200-100) = -0.5.
        /// </summary>
        private float HabitatSeaLevel(float PositionZ)
        {
            float HabitatM = PositionZ - (mCore.SeaLevel - this.Bottom);
            if (lifPrms.HabitatLand[0] != lifPrms.HabitatLand[1])
            {
                float HabitatH = lifPrms.HabitatLand[0];
                float HabitatK = lifPrms.HabitatLand[1];
                if (HabitatM < HabitatH) return 1;
                else if (HabitatM < HabitatK) return (HabitatM - HabitatK) / (HabitatH - HabitatK);
            }
            if (lifPrms.HabitatLand[2] != lifPrms.HabitatLand[3])
            {
                float HabitatH = lifPrms.HabitatLand[2];
                float HabitatK = lifPrms.HabitatLand[3];
                if (HabitatM > HabitatK) return -1;
                else if (HabitatM > HabitatH) return -(HabitatM - HabitatH) / (HabitatK - HabitatH);
            }
            if (lifPrms.HabitatLand[1] <= HabitatM && HabitatM <= lifPrms.HabitatLand[2]) return 0;
            return float.NaN;
        }

        /// <summary>
        /// Ground height against HabitatLand[1] and [3]: above [3] gives -1, ramping from 0 at [1],
        /// and 0 at or below [1]. NaN when [2] equals [3].
        /// </summary>
        private float HabitatSky(float GroundHeight)
        {
            if (lifPrms.HabitatLand[2] != lifPrms.HabitatLand[3])
            {
                float HabitatM = GroundHeight - (mCore.SeaLevel - this.Bottom);
                float HabitatH = lifPrms.HabitatLand[1];
                float HabitatK = lifPrms.HabitatLand[3];
                if (HabitatM > HabitatK) return -1;
                else if (HabitatM > HabitatH) return -(HabitatM - HabitatH) / (HabitatK - HabitatH);
                else return 0;
            }
            else
                return float.NaN;
        }
        #endregion

        #region Xxxxx
        /// <summary>
        /// Pulls the body back toward its territory; the center is taken into the way frame. If it
        /// lies ahead, the push is sideways by atan2(side, ahead) times min(distance, size)*0.02.
        /// If it lies behind, only the part beyond half the size counts, capped at half the size;
        /// for example, size 10 with the center 8 behind gives (8-5)*0.02 = 0.06 times the angle.
        /// With loopNum other than 1, the nearest loop copy of the center is used.
        /// </summary>
        internal Vector3 TerritoryCalc()
        {
            if (this.TerritorySize != 0)
            {
                Vector3 Zone;
                if (mCore.loopNum != 1)
                {
                    Vector3 tmpCenter = mCore.mapLocationToPlanet(mCore.PlanetToMapPosition(this.TerritoryCenter));
                    mCore.LoopShiftNear(ref tmpCenter, this.Center);
                    Zone = tmpCenter - this.Center;
                }
                else
                {
                    Zone = this.TerritoryCenter - this.Center;
                }
                Zone = Vector3.TransformNormal(Zone, this.WayMatrixInv);
                float L = (float)Math.Sqrt(Math.Pow(Zone.X, 2) + Math.Pow(Zone.Z, 2));
                float size = (this.TerritorySize * this.mFullLength);
                if (Zone.X > 0)
                {
                    if (L > size) L = size;
                    L *= conPullCenter;
                    return Vector3.Scale(this.WayVectorZ, (float)Math.Atan2(Zone.Z, Zone.X) * L);
                }
                else
                {
                    L -= size * 0.5f;
                    if (L > 0)
                    {
                        if (L > size * 0.5f) L = size * 0.5f;
                        L *= conPullCenter;
                        return Vector3.Scale(this.WayVectorZ, (float)Math.Atan2(Zone.Z, Zone.X) * L);
                    }
                    else
                        return new Vector3(0, 0, 0);
                }
            }
            return new Vector3(0, 0, 0);
        }

        /// <summary>
        /// Like TerritoryCalc, but for the charm point, which CharmCheck refreshes first.
        /// Normalising does not change the atan2 angle. Ahead of the body, off-surface bodies also
        /// get a vertical push along WayVectorY, equal to the normalised height times the pull.
        /// </summary>
        internal Vector3 CharmCalc()
        {
            this.CharmCheck();
            if (this.CharmSize != 0 && this.mCharmModelID != -1)
            {
                Vector3 Charm;
                if (this.mCore.loopNum != 1)
                {
                    Vector3 tmpCharm = this.mCore.mapLocationToPlanet(this.mCore.PlanetToMapPosition(this.mCharmCenter));
                    this.mCore.LoopShiftNear(ref tmpCharm, this.Center);
                    Charm = tmpCharm - this.Center;
                }
                else
                {
                    Charm = this.mCharmCenter - this.Center;
                }
                Charm = Vector3.TransformNormal(Charm, this.WayMatrixInv);
                float L = (float)Math.Sqrt(Math.Pow(Charm.X, 2) + Math.Pow(Charm.Z, 2));
                float size = this.CharmSize * this.mFullLength;
                Charm.Normalize();
                if (Charm.X > 0)
                {
                    if (L > size) L = size;
                    L *= conPullCenter;
                    Vector3 result = Vector3.Scale(this.WayVectorZ, (float)Math.Atan2(Charm.Z, Charm.X) * L);
                    if (this.mEcosphereStay != Ecosphere.Land && this.mEcosphereStay != Ecosphere.TopWater && this.mEcosphereStay != Ecosphere.BottomWater)
                        result += Vector3.Scale(this.WayVectorY, Charm.Y * L);
                    return result;
                }
                else
                {
                    L -= size * 0.5f;
                    if (L > 0)
                    {
                        if (L > size * 0.5f) L = size * 0.5f;
                        L *= conPullCenter;
                        return Vector3.Scale(this.WayVectorZ, (float)Math.Atan2(Charm.Z, Charm.X) * L);
                    }
                    else
                        return new Vector3(0, 0, 0);
                }
            }
            return new Vector3(0, 0, 0);
        }
        #endregion

        #region brain
        internal owlInterpreter.brainData Brain;

        /// <summary>
        /// Creates the brain on first use and otherwise resets it in place.
        /// </summary>
        internal void brainInit()
        {
            if (Brain == null)
            {
                Brain = new owlInterpreter.brainData(this);
            }
            else
            {
                Brain.brainInit();
            }
        }
        #endregion

        #region Animation
        /// <summary>
        /// Applies one frame. Animated bodies run motion, avoidance and docking, then action
        /// selection; inanimate ones run passive physics. Then come Top/Bottom, the move by mCore
        /// (docked bodies are held at the port), Frame, sphere levelling and finally WayMatrixInv.
        /// The message the core returns is sent to this life.
        /// </summary>
        protected virtual void Animation(float StepTime)
        {
            if (StepTime != 0)
            {
                if (this.boolAnimated)
                {
                    AnimationLife(StepTime);
                    EatLandingCheck(StepTime);
                    ActionSet(StepTime);
                }
                else
                {
                    AnimationObject(StepTime);
                }
            }
            TopBottomCalc(new Vector3(0, 0, 0));
            // Position before the move, needed by AdjustSphereLevel to carry the heading along
            // with the distance travelled.
            Vector3 vecPastPosition = this.plaPosition;
            if (this.mDestKind == DKind.Port)
                SendMessage(mCore.PositionPort(this, this.CommonState.Physical));
            else
                SendMessage(mCore.PositionMove(this, StepTime, this.CommonState.Physical));
            FrameCalc();
            AdjustSphereLevel(vecPastPosition);
            this.WayMatrixInv = Matrix.Invert(this.WayMatrix);
        }

        internal virtual void Animation2D(float StepTime, string AnimKind)
        {
        }

        /// <summary>
        /// Lets the core wrap the position, then builds Frame from FrameShift, scale, posture and
        /// position. The bounding center is placed the same way for NewPos.
        /// </summary>
        internal virtual void FrameCalc()
        {
            mCore.LoopShiftCheck(this);
            Matrix mtxBody = this.mtxScale * this.PostureMatrix;
            this.mFrame = Matrix.Translation(this.FrameShift) * mtxBody * Matrix.Translation(this.plaPosition);
            NewPos(Vector3.TransformCoordinate(this.FrameShift + this.mBoundingCenter, mtxBody) + this.plaPosition);
        }

        /// <summary>
        /// Per behaviour ecosphere: turn with RotationAngle, settle WayMatrix and posture, then
        /// build Speed. Speed is converted into the position frame for the update and back
        /// afterwards, with Force added.
        /// </summary>
        protected void AnimationLife(float StepTime)
        {
            Vector3 vecReaction;
            switch (this.mEcosphereStay)
            {
                case Ecosphere.Sky:
                    if (this.CommonState.EcosphereEnable[(int)Ecosphere.Sky])
                    {
                        RotationAngle(StepTime);
                        if (!this.boolAcrobat)
                        {
                            this.WayMatrix = WayIdentityUp(this.WayMatrix, StepTime * 2f);
                            if (this.DoAction == MotionKind.Diving)
                            {
                                this.PostureMatrix = this.WayMatrix;
                                PostureQuatUpdate(this.mQuatIdentity, StepTime);
                            }
                            else
                            {
                                // Close to the goal vertically (DistanceV under 1, not chasing
                                // bait), WayIdentity is also applied, weighted by
                                // (1-DistanceV)*StepTime.
                                if (this.mDestKind != DKind.Bait && this.Control.DistanceV < 1f)
                                    this.WayMatrix = WayIdentity(this.WayMatrix, (1f - this.Control.DistanceV) * StepTime);
                                this.PostureMatrix = this.WayMatrix;
                                Quaternion quatPosture;
                                // Just before touchdown, the posture swings toward the landing
                                // normal through JointQuat. Otherwise it banks with the yaw rate,
                                // scaled by TurnH and 0.25.
                                if (this.mDestKind == DKind.Landing && this.Control.Length < this.AccelBase * conActionLanding)
                                {
                                    quatPosture = this.JointQuat;
                                }
                                else
                                {
                                    quatPosture = QuatIdentity(this.PostureMatrix, 1f - this.CommonState.TurnV[(int)Ecosphere.Sky]);
                                    quatPosture *= Quaternion.RotationAxis(this.PostureVectorX, -this.AccelAngle.Y * this.CommonState.TurnH[(int)this.mEcosphereStay] * conApproach);
                                }
                                PostureQuatUpdate(quatPosture, StepTime);
                            }
                        }
                        else
                        {
                            this.PostureMatrix = this.WayMatrix;
                        }
                        this.Speed = Vector3.TransformNormal(this.Speed, this.PosMatrixInv);
                        vecReaction = FallingReactionSpeed(HoverSpeed(), StepTime);
                        // A dive ignores the vertical reaction, so it keeps its vertical speed.
                        if (this.DoAction == MotionKind.Diving) vecReaction.Y = 0;
                        this.Speed += vecReaction;
                        this.msngLandingSpeedY = this.Speed.Y;
                        this.Speed = Vector3.TransformNormal(this.Speed + this.Force, this.PosMatrix);
                    }
                    else
                    {
                        AnimationObject(StepTime);
                    }
                    break;

                case Ecosphere.UnderWater:
                    {
                        RotationAngle(StepTime);
                        if (!this.boolAcrobat)
                        {
                            this.WayMatrix = WayIdentityUp(this.WayMatrix, StepTime * 0.5f);
                            if (this.mDestKind != DKind.Bait && this.Control.DistanceV < 1f)
                                this.WayMatrix = WayIdentity(this.WayMatrix, StepTime * (1f - this.Control.DistanceV));
                            this.PostureMatrix = this.WayMatrix;
                            PostureQuatUpdate(this.JointQuat, StepTime);
                        }
                        else
                        {
                            this.PostureMatrix = this.WayMatrix;
                            PostureQuatUpdate(this.mQuatIdentity, StepTime);
                        }
                        this.Speed = Vector3.TransformNormal(this.Speed, this.PosMatrixInv);
                        Vector3 vecSwim = this.Speed + FallingReactionSpeed(HoverSpeed(), StepTime);
                        // A species that cannot fly blends back toward the old speed by
                        // LandToWater; for example, 0.25 keeps 25% of the old speed and takes 75%
                        // of the new.
                        if (!this.CommonState.EcosphereEnable[(int)Ecosphere.Sky])
                            this.Speed = Vector3.Lerp(vecSwim, this.Speed, this.LandToWater);
                        else
                            this.Speed = vecSwim;
                        this.Speed = Vector3.TransformNormal(this.Speed + this.Force, this.PosMatrix);
                    }
                    break;

                case Ecosphere.Land:
                case Ecosphere.TopWater:
                case Ecosphere.BottomWater:
                    if (this.mDestKind == DKind.Port)
                    {
                        AnimationPort(StepTime);
                        break;
                    }
                    // Launch frame of a jump. Forward speed becomes mJumpSpeed and the change is
                    // taken out of Force; friction runs with the jump lift briefly removed from
                    // Force.Y; then the same mJumpSpeed is added upward. Yaw comes from AngleH,
                    // Accelerator goes to the top cruise, and DoPrepar goes to None, so the launch
                    // happens once.
                    if (this.DoAction == MotionKind.Jump && this.DoPrepar == PreparKind.Ok)
                    {
                        RotationAngle(StepTime);
                        if (!this.boolAcrobat)
                        {
                            this.WayMatrix = WayIdentityUp(this.WayMatrix, StepTime * 2f);
                            this.WayMatrix = WayIdentityNormal(this.WayMatrix, StepTime);
                        }
                        this.PostureMatrix = this.WayMatrix;
                        PostureQuatUpdate(this.mQuatIdentity, StepTime);
                        vecReaction = Vector3.Scale(this.WayVectorX, this.mJumpSpeed) - this.Speed;
                        this.Speed += vecReaction;
                        this.Force -= Vector3.TransformNormal(vecReaction, this.PosMatrixInv);
                        this.Force.Y = this.Force.Y - this.mJumpSpeed;
                        StopFrictionMove(this.CommonState.Physical.StopFriction, this.CommonState.Physical.Friction);
                        this.Force.Y = this.Force.Y + this.mJumpSpeed;
                        this.Speed = this.Speed + Vector3.Scale(this.WayVectorY, this.mJumpSpeed) + Vector3.TransformNormal(this.Force, this.PosMatrix);
                        this.AccelAngle.Y = this.Control.AngleH * this.CommonState.TurnH[(int)this.mEcosphereStay] * conTurnEquality * conStopTurn;
                        this.Accelerator = this.lifPrms.CruiseTri[this.SpeedGear + 1, this.mFlockModeReq] * this.AccelBase;
                        this.DoPrepar = PreparKind.None;
                        break;
                    }
                    // Moving on its own surface: TopWater only applies WayIdentity, while ground
                    // and bottom also apply WayIdentityUp and WayIdentityNormal. On Land and
                    // BottomWater the reaction is subtracted from Force before friction runs.
                    if (this.EcosphereWhere == this.mEcosphereStay)
                    {
                        RotationAngle(StepTime);
                        if (!this.boolAcrobat)
                        {
                            if (this.mEcosphereStay == Ecosphere.TopWater)
                            {
                                this.WayMatrix = WayIdentity(this.WayMatrix, StepTime);
                            }
                            else
                            {
                                this.WayMatrix = WayIdentityUp(this.WayMatrix, StepTime * 2f);
                                this.WayMatrix = WayIdentityNormal(this.WayMatrix, StepTime);
                            }
                        }
                        this.PostureMatrix = this.WayMatrix;
                        PostureQuatUpdate(this.mQuatIdentity, StepTime);
                        this.Speed = Vector3.TransformNormal(this.Speed, this.PosMatrixInv);
                        vecReaction = FallingReactionSpeed(HoverSpeed(), StepTime);
                        this.Speed += vecReaction;
                        if (this.EcosphereWhere == Ecosphere.Land || this.EcosphereWhere == Ecosphere.BottomWater)
                        {
                            this.Force -= vecReaction;
                            StopFrictionMove(this.CommonState.Physical.StopFriction, this.CommonState.Physical.Friction);
                        }
                        this.Speed = Vector3.TransformNormal(this.Speed + this.Force, this.PosMatrix);
                    }
                    else
                    {
                        AnimationObject(StepTime);
                    }
                    break;

                case Ecosphere.UnderGround:
                case Ecosphere.UnderSeabed:
                    {
                        RotationAngle(StepTime);
                        // Depth below the bottom, in body lengths. Within one length of the
                        // surface, the WayIdentity corrections and a share of Hover are applied,
                        // fading out with depth.
                        float sngDepth = -this.AboveBottomLevel / this.mFullLength;
                        if (!this.boolAcrobat && sngDepth < 1f)
                        {
                            this.WayMatrix = WayIdentityUp(this.WayMatrix, StepTime * (1f - sngDepth));
                            this.WayMatrix = WayIdentityNormal(this.WayMatrix, StepTime * (1f - sngDepth));
                        }
                        this.PostureMatrix = this.WayMatrix;
                        PostureQuatUpdate(this.mQuatIdentity, StepTime);
                        // Underground speed is set outright, not integrated: forward Accelerator
                        // plus the hover shares.
                        this.Speed = Vector3.Scale(this.WayVectorX, this.Accelerator * this.mFullLength);
                        if (sngDepth < 1f)
                            this.Speed += Vector3.Scale(this.Control.Hover, (1f - sngDepth) * this.AccelBase);
                        if (this.mDestKind != DKind.Bait)
                        {
                            float sngNear = (this.AccelBase < 1f) ? this.AccelBase : 1f;
                            if (this.Control.Distance < sngNear)
                                this.Speed += Vector3.Scale(this.Control.Hover, 1f - this.Control.Distance / sngNear);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Holds a docked body at the port point plus stand-off every frame, so it follows a moving
        /// port, and turns WayMatrix from the joint axis toward mDestDir with a StepTime-weighted
        /// ParallelMatrix.
        /// </summary>
        protected virtual void AnimationPort(float StepTime)
        {
            this.plaPosition = this.mDestPosition + this.LandingTopBottom;
            this.WayMatrix *= Lib.ParallelMatrix(this.JointWayVector, this.mDestDir, StepTime);
            this.PostureMatrix = this.WayMatrix;
        }

        /// <summary>
        /// Passive motion: spin, posture smoothing, avoidance applied as acceleration, then
        /// AnimationForce with the species physics.
        /// </summary>
        protected void AnimationObject(float StepTime)
        {
            RotationAngle(StepTime);
            this.PostureMatrix = this.WayMatrix;
            PostureQuatUpdate(this.mQuatIdentity, StepTime);
            this.Speed += Vector3.Scale(this.vecAvoid, StepTime);
            AnimationForce(StepTime, this.CommonState.Physical);
        }

        /// <summary>
        /// Applies the three turn rates in the order yaw, pitch, roll; each axis is read from
        /// WayMatrix after the previous rotation.
        /// </summary>
        protected void RotationAngle(float StepTime)
        {
            if (this.AccelAngle.Y != 0)
                this.WayMatrix *= Matrix.RotationAxis(this.WayVectorY, this.AccelAngle.Y * StepTime);
            if (this.AccelAngle.Z != 0)
                this.WayMatrix *= Matrix.RotationAxis(this.WayVectorZ, this.AccelAngle.Z * StepTime);
            if (this.AccelAngle.X != 0)
                this.WayMatrix *= Matrix.RotationAxis(this.WayVectorX, this.AccelAngle.X * StepTime);
        }

        /// <summary>
        /// Chooses and advances the animation for this frame. Jump and Fly preparation phases on
        /// the surface are handled first as small state machines: Ready plays its animation once,
        /// then moves on (to Ok for a jump, to None for flight), and Finish plays once and returns
        /// to Move. Otherwise the action depends on the behaviour ecosphere and the destination.
        /// </summary>
        protected void ActionSet(float StepTime)
        {
            if (StepTime == 0) return;

            this.mintActionMouth = -1;
            this.ActionQue.AlterUpdate(StepTime);
            this.ActionQue.CompositionClear();

            if (this.DoAction == MotionKind.Jump && this.mEcosphereStay != Ecosphere.Sky && this.mEcosphereStay != Ecosphere.UnderWater)
            {
                switch (this.DoPrepar)
                {
                    case PreparKind.None:
                        // Phase None while jumping uses the Jump animation, or Walk if the queue
                        // refuses Jump.
                        if (!this.ActionQue.ActionIntercept(clsAction.ActionKind.Jump))
                            this.ActionQue.ActionIntercept(clsAction.ActionKind.Walk);
                        break;
                    case PreparKind.Ready:
                        if (this.ActionQue.CurrentActionCheck(clsAction.ActionKind.JumpReady) && this.ActionQue.AnimationTimeOnce)
                            this.DoPrepar = PreparKind.Ok;
                        else
                            this.ActionQue.ActionChange(clsAction.ActionKind.JumpReady);
                        break;
                    case PreparKind.Finish:
                        if (this.ActionQue.CurrentActionCheck(clsAction.ActionKind.JumpFinish) && this.ActionQue.AnimationTimeOnce)
                        {
                            this.DoAction = MotionKind.Move;
                            this.DoPrepar = PreparKind.None;
                        }
                        else
                        {
                            this.ActionQue.ActionChange(clsAction.ActionKind.JumpFinish);
                        }
                        break;
                }
                this.ActionQue.AnimationPass(StepTime);
                return;
            }

            if (this.DoAction == MotionKind.Fly && this.mEcosphereStay != Ecosphere.Sky && this.mEcosphereStay != Ecosphere.UnderWater)
            {
                switch (this.DoPrepar)
                {
                    case PreparKind.Ready:
                        if (this.ActionQue.CurrentActionCheck(clsAction.ActionKind.FlyReady) && this.ActionQue.AnimationTimeOnce)
                            this.DoPrepar = PreparKind.None;
                        else
                            this.ActionQue.ActionChange(clsAction.ActionKind.FlyReady);
                        break;
                    case PreparKind.Finish:
                        if (this.ActionQue.CurrentActionCheck(clsAction.ActionKind.FlyFinish) && this.ActionQue.AnimationTimeOnce)
                        {
                            this.DoAction = MotionKind.Move;
                            this.DoPrepar = PreparKind.None;
                        }
                        else
                        {
                            this.ActionQue.ActionChange(clsAction.ActionKind.FlyFinish);
                        }
                        break;
                }
                this.ActionQue.AnimationPass(StepTime);
                return;
            }

            float sngAccel;
            switch (this.mEcosphereStay)
            {
                case Ecosphere.Sky:
                    // Sky: flying, attacking or eating is tried first. If that is refused, Glide
                    // is used when gliding and Walk otherwise.
                    if (!ActionEatSet(StepTime, clsAction.ActionKind.Fly, clsAction.ActionKind.FlyAttack, clsAction.ActionKind.FlyEat, false))
                    {
                        if (this.DoAction == MotionKind.Glide && this.lifPrms.Action.Active(clsAction.ActionKind.FlyGlide))
                            this.ActionQue.ActionChange(clsAction.ActionKind.FlyGlide);
                        else
                            this.ActionQue.ActionChange(clsAction.ActionKind.Walk);
                    }
                    // Landing overrides: FlyLanding within 0.25 body lengths. Docking plays
                    // FlyFinish when the model has it; otherwise the body goes straight to Move.
                    if (this.mDestKind == DKind.Landing && this.Control.Length < conApproach)
                    {
                        this.ActionQue.ActionChange(clsAction.ActionKind.FlyLanding);
                    }
                    else if (this.mDestKind == DKind.Port)
                    {
                        if (this.lifPrms.Action.Active(clsAction.ActionKind.FlyFinish))
                        {
                            this.DoAction = MotionKind.Fly;
                            this.DoPrepar = PreparKind.Finish;
                            this.ActionQue.ActionChange(clsAction.ActionKind.FlyFinish);
                        }
                        else
                        {
                            this.DoAction = MotionKind.Move;
                            this.DoPrepar = PreparKind.None;
                        }
                    }
                    else
                    {
                        switch (this.EcosphereGoing)
                        {
                            case Ecosphere.Sky:
                                // Take-off animation while the body is still within a quarter body
                                // length of the ground.
                                if (this.AboveGroundLevel / this.mFullLength < conApproach)
                                    this.ActionQue.ActionChange(clsAction.ActionKind.FlyTakeoff);
                                break;
                            case Ecosphere.Land:
                            case Ecosphere.UnderGround:
                            case Ecosphere.TopWater:
                                // Landing animation within a quarter body length, or when falling
                                // fast enough to reach the surface in under 0.5 s. Example:
                                // clearance 2 at a vertical speed of -5 gives 0.4 s.
                                if (this.AboveGroundLevel / this.mFullLength < conApproach
                                    || (this.msngLandingSpeedY < 0 && this.AboveGroundLevel / -this.msngLandingSpeedY < 0.5f))
                                    this.ActionQue.ActionChange(clsAction.ActionKind.FlyLanding);
                                break;
                            case Ecosphere.UnderWater:
                            case Ecosphere.BottomWater:
                            case Ecosphere.UnderSeabed:
                                if (this.DoAction == MotionKind.Diving && !this.ActionQue.ActionChange(clsAction.ActionKind.Dive))
                                    this.ActionQue.ActionChange(clsAction.ActionKind.Walk);
                                break;
                        }
                    }
                    // Flight cycles run at FlyAccelerator, which raises the rate as cruise falls.
                    if (this.ActionQue.CurrentActionInto(clsAction.ActionKind.Fly, clsAction.ActionKind.FlyEat))
                        this.ActionQue.AnimationPass(StepTime, this.FlyAccelerator);
                    else
                        this.ActionQue.AnimationPass(StepTime);
                    break;

                case Ecosphere.Land:
                case Ecosphere.BottomWater:
                    // Ground and sea bottom: a standing body sleeps, rests or stops, resting also
                    // when sleep is set but the model has no Sleep animation. A moving body walks
                    // or attacks, and uses StopEat's mouth when heading for food.
                    sngAccel = this.MoveAccelerator;
                    if (this.DoAction < MotionKind.Move)
                    {
                        clsAction.ActionKind akStop;
                        if (this.boolSleep || this.DoAction == MotionKind.Rest)
                        {
                            this.DoAction = MotionKind.Rest;
                            if (this.boolSleep && this.lifPrms.Action.Active(clsAction.ActionKind.Sleep))
                                akStop = clsAction.ActionKind.Sleep;
                            else
                                akStop = clsAction.ActionKind.StopRest;
                        }
                        else
                        {
                            akStop = clsAction.ActionKind.Stop;
                        }
                        if (!ActionEatSet(StepTime, akStop, clsAction.ActionKind.None, clsAction.ActionKind.StopEat, true))
                            this.ActionQue.ActionChange(clsAction.ActionKind.Stop);
                    }
                    else
                    {
                        ActionEatSet(StepTime, clsAction.ActionKind.Walk, clsAction.ActionKind.Attack, clsAction.ActionKind.None, false);
                        if (this.mDestFood && this.lifPrms.Action.Active(clsAction.ActionKind.StopEat))
                            this.mintActionMouth = this.lifPrms.Action.ActionKindTable[(int)clsAction.ActionKind.StopEat];
                    }
                    // Walk is blended with Run by the movement rate, which CompositionSet may
                    // adjust through the ref argument.
                    if (this.ActionQue.CurrentActionCheck(clsAction.ActionKind.Walk))
                    {
                        this.ActionQue.CompositionSet(clsAction.ActionKind.Run, ref sngAccel);
                        this.ActionQue.AnimationPass(StepTime, sngAccel);
                    }
                    else
                    {
                        this.ActionQue.AnimationPass(StepTime);
                    }
                    break;

                case Ecosphere.UnderGround:
                case Ecosphere.UnderSeabed:
                    // Digging falls back to Walk when the queue refuses Dig.
                    if (!this.ActionQue.ActionChange(clsAction.ActionKind.Dig))
                        this.ActionQue.ActionChange(clsAction.ActionKind.Walk);
                    this.ActionQue.AnimationPass(StepTime, this.MoveAccelerator);
                    break;

                case Ecosphere.TopWater:
                    if (!ActionEatSet(StepTime, clsAction.ActionKind.Swim, clsAction.ActionKind.SwimAttack, clsAction.ActionKind.SwimEat, false))
                        this.ActionQue.ActionChange(clsAction.ActionKind.Walk);
                    if (this.ActionQue.CurrentActionInto(clsAction.ActionKind.Swim, clsAction.ActionKind.SwimEat) || this.ActionQue.CurrentActionCheck(clsAction.ActionKind.Walk))
                    {
                        // Swim and dive cycles never run below 0.25 of the normal rate.
                        sngAccel = this.MoveAccelerator;
                        if (sngAccel < conApproach) sngAccel = conApproach;
                        this.ActionQue.AnimationPass(StepTime, sngAccel);
                    }
                    else
                    {
                        this.ActionQue.AnimationPass(StepTime);
                    }
                    break;

                case Ecosphere.UnderWater:
                    if (!ActionEatSet(StepTime, clsAction.ActionKind.Dive, clsAction.ActionKind.DiveAttack, clsAction.ActionKind.DiveEat, false))
                        this.ActionQue.ActionChange(clsAction.ActionKind.Walk);
                    if (this.ActionQue.CurrentActionInto(clsAction.ActionKind.Dive, clsAction.ActionKind.DiveEat) || this.ActionQue.CurrentActionCheck(clsAction.ActionKind.Walk))
                    {
                        sngAccel = this.MoveAccelerator;
                        if (sngAccel < conApproach) sngAccel = conApproach;
                        this.ActionQue.AnimationPass(StepTime, sngAccel);
                    }
                    else
                    {
                        this.ActionQue.AnimationPass(StepTime);
                    }
                    break;
            }
        }

        /// <summary>
        /// Stop or Rest at even odds; a sleeping body always rests.
        /// </summary>
        protected virtual MotionKind DoActionStop()
        {
            if (this.boolSleep || mCore.Rnd.NextDouble() < 0.5)
                return MotionKind.Rest;
            return MotionKind.Stop;
        }

        /// <summary>
        /// Picks Attack, Eat or Normal and returns whether the queue accepted it. When chasing
        /// bait, Attack starts within 0.8 body lengths or when the estimated time to reach the bait
        /// is under the attack interval; closing from 2.5 to 2 lengths in 0.1 s gives 2/5 = 0.4 s.
        /// When heading for food, Eat starts at once if stopped, and otherwise when distance over
        /// speed is under the eat interval.
        /// </summary>
        protected bool ActionEatSet(float StepTime, clsAction.ActionKind Normal, clsAction.ActionKind Attack, clsAction.ActionKind Eat, bool boolStop)
        {
            if (Attack != clsAction.ActionKind.None && this.mDestKind == DKind.Bait && this.lifPrms.Action.Active(Attack))
            {
                float sngArrivalTime;
                if (this.Control.Length < this.Control.LengthPast)
                    sngArrivalTime = this.Control.Length / ((this.Control.LengthPast - this.Control.Length) / StepTime);
                else
                    sngArrivalTime = 99f;
                this.mintActionMouth = this.lifPrms.Action.ActionKindTable[(int)Attack];
                if (this.Control.Length < 0.8f || sngArrivalTime < this.lifPrms.Action.Interval(Attack))
                    return this.ActionQue.ActionChange(Attack);
                return this.ActionQue.ActionChange(Normal);
            }
            if (Eat != clsAction.ActionKind.None && this.mDestFood && this.lifPrms.Action.Active(Eat))
            {
                this.mintActionMouth = this.lifPrms.Action.ActionKindTable[(int)Eat];
                if (boolStop || this.Control.Length / this.Control.CurrentSpeed < this.lifPrms.Action.Interval(Eat))
                    return this.ActionQue.ActionChange(Eat);
                return this.ActionQue.ActionChange(Normal);
            }
            return this.ActionQue.ActionChange(Normal);
        }

        internal float AboveGroundLevel
        {
            get
            {
                if (this.WaterHeight < this.GroundHeight)
                    return this.mapPosition.Z - (this.GroundHeight - this.Bottom);
                return this.mapPosition.Z - (this.WaterHeight - this.Bottom);
            }
        }

        internal float AboveBottomLevel
        {
            get { return this.mapPosition.Z - (this.GroundHeight - this.Bottom); }
        }

        /// <summary>
        /// Depth of the top below the water surface, or -1000 over dry land.
        /// </summary>
        internal float BelowSeaLevel
        {
            get
            {
                if (this.WaterHeight < this.GroundHeight)
                    return -1000f;
                return this.WaterHeight - this.Top - this.mapPosition.Z;
            }
        }

        /// <summary>
        /// Turn rates for the sky and surfaces. Bait and Landing force an aim of at least ±1
        /// radian, so the body commits to the turn. Centrifugal scaling cuts turning at speed, and
        /// rates are capped so that one step never turns past the target angle. Pitch is set only
        /// in the sky (dives use a plain gain), and roll is always zero.
        /// </summary>
        protected void AccelAngleEquality(float StepTime)
        {
            float sngAngleH = this.Control.AngleH;
            if (this.mDestKind == DKind.Bait || this.mDestKind == DKind.Landing)
            {
                if (Math.Abs(sngAngleH) < 1f)
                    sngAngleH = (sngAngleH > 0) ? 1f : -1f;
            }
            float sngCentrifugal = CentrifugalCal();
            sngAngleH *= sngCentrifugal;
            this.AccelAngle.Y = AngleSpeed(StepTime, this.AccelAngle.Y, sngAngleH * this.CommonState.TurnH[(int)this.mEcosphereStay] * conTurnEquality);
            // Cap example: with StepTime 0.1 and AngleH 0.3, any rate above 3 rad/s becomes
            // exactly 3.
            if (Math.Abs(this.AccelAngle.Y * StepTime) > Math.Abs(this.Control.AngleH))
                this.AccelAngle.Y = this.Control.AngleH / StepTime;

            if (this.mEcosphereStay == Ecosphere.Sky)
            {
                float sngAngleV = this.Control.AngleV;
                if (this.DoAction == MotionKind.Diving)
                {
                    this.AccelAngle.Z = AngleSpeed(StepTime, this.AccelAngle.Z, sngAngleV * conTurnEquality);
                }
                else
                {
                    if (this.mDestKind == DKind.Bait || this.mDestKind == DKind.Landing)
                    {
                        if (Math.Abs(sngAngleV) < 1f)
                            sngAngleV = (sngAngleV > 0) ? 1f : -1f;
                    }
                    sngAngleV *= sngCentrifugal;
                    this.AccelAngle.Z = AngleSpeed(StepTime, this.AccelAngle.Z, sngAngleV * this.CommonState.TurnV[(int)this.mEcosphereStay] * conTurnEquality);
                    if (Math.Abs(this.AccelAngle.Z * StepTime) > Math.Abs(this.Control.AngleV))
                        this.AccelAngle.Z = this.Control.AngleV / StepTime;
                }
            }
            else
            {
                this.AccelAngle.Z = 0;
            }
            this.AccelAngle.X = 0;
        }

        /// <summary>
        /// Turn rates for water and underground. Angles are clamped to ±1 radian, or set to ±1 for
        /// Bait and Landing. The turn per step scales with max(Accelerator, 1) and is capped at the
        /// remaining angle. Beyond 4 lengths, a rate whose product with a share ramping from 0 at 4
        /// to 0.5 at 8 lengths exceeds the remaining angle is scaled down to it.
        /// </summary>
        protected void AccelAngleThrough(float StepTime)
        {
            float sngAngleH = this.Control.AngleH;
            float sngAngleV = this.Control.AngleV;
            if (this.mDestKind != DKind.Bait && this.mDestKind != DKind.Landing)
            {
                if (sngAngleH > 1f) sngAngleH = 1f;
                if (sngAngleH < -1f) sngAngleH = -1f;
                if (sngAngleV > 1f) sngAngleV = 1f;
                if (sngAngleV < -1f) sngAngleV = -1f;
            }
            else
            {
                sngAngleH = (sngAngleH > 0) ? 1f : -1f;
                sngAngleV = (sngAngleV > 0) ? 1f : -1f;
            }
            float sngCentrifugal = CentrifugalCal();
            sngAngleH *= sngCentrifugal;
            sngAngleV *= sngCentrifugal;
            this.AccelAngle.Y = AngleSpeed(StepTime, this.AccelAngle.Y, sngAngleH * this.CommonState.TurnH[(int)this.mEcosphereStay] * conTurnThrough);
            this.AccelAngle.Z = AngleSpeed(StepTime, this.AccelAngle.Z, sngAngleV * this.CommonState.TurnV[(int)this.mEcosphereStay] * conTurnThrough);

            float sngStep = this.Accelerator;
            if (sngStep < 1f) sngStep = 1f;
            sngStep *= StepTime;
            float sngTurnH = sngStep * this.AccelAngle.Y;
            if (Math.Abs(sngTurnH) > Math.Abs(this.Control.AngleH)) sngTurnH = this.Control.AngleH;
            this.AccelAngle.Y = sngTurnH / StepTime;
            float sngTurnV = sngStep * this.AccelAngle.Z;
            if (Math.Abs(sngTurnV) > Math.Abs(this.Control.AngleV)) sngTurnV = this.Control.AngleV;
            this.AccelAngle.Z = sngTurnV / StepTime;

            if (this.Control.Distance > 4f)
            {
                float sngRate = (this.Control.Distance < 8f) ? (this.Control.Distance - 4f) * 0.125f : 0.5f;
                float sngTurn = Math.Abs(this.AccelAngle.Y * sngRate);
                if (sngTurn > Math.Abs(this.Control.AngleH))
                    this.AccelAngle.Y = this.AccelAngle.Y * Math.Abs(this.Control.AngleH / sngTurn);
                sngTurn = Math.Abs(this.AccelAngle.Z * sngRate);
                if (sngTurn > Math.Abs(this.Control.AngleV))
                    this.AccelAngle.Z = this.AccelAngle.Z * Math.Abs(this.Control.AngleV / sngTurn);
            }
        }

        /// <summary>
        /// Turn factor (1 - Accelerator/20)^2, floored at 0.1^2 = 0.01, and 1 when not moving
        /// forward. Example: Accelerator 10 gives 0.25.
        /// </summary>
        private float CentrifugalCal()
        {
            if (this.Accelerator > 0)
            {
                float sngRate = 1f - this.Accelerator / conHabitatWayLimit;
                if (sngRate < conActionLanding) sngRate = conActionLanding;
                return sngRate * sngRate;
            }
            return 1f;
        }

        /// <summary>
        /// Top and Bottom are the highest and lowest heights of the action queue's tetra points
        /// after scale and posture, expressed in the position frame, with the points shifted by
        /// vctMid first. Lady lives keep their values.
        /// </summary>
        protected void TopBottomCalc(Vector3 vctMid)
        {
            if (this.lifPrms.LifeKind != clsALife.Kind.Lady)
            {
                Vector3[] vecTetra;
                this.ActionQue.TetraPosition(out vecTetra);
                Matrix mtxBody = this.mtxScale * this.PostureMatrix * this.PosMatrixInv;
                for (int i = 0; i < vecTetra.Length; i++)
                {
                    vecTetra[i] = Vector3.TransformNormal(vecTetra[i] + vctMid, mtxBody);
                }
                this.Top = float.MinValue;
                this.Bottom = float.MaxValue;
                for (int i = 0; i < vecTetra.Length; i++)
                {
                    if (this.Top < vecTetra[i].Y) this.Top = vecTetra[i].Y;
                    if (this.Bottom > vecTetra[i].Y) this.Bottom = vecTetra[i].Y;
                }
            }
        }

        /// <summary>
        /// Stand-off from the destination along mDestDir, taken from the action queue's resting
        /// extent for the joint, in world units.
        /// </summary>
        protected Vector3 LandingTopBottom
        {
            get { return Vector3.Scale(this.mDestDir, this.ActionQue.StopTopBottom(this.mDestKind == DKind.Port, this.Joint) * this.mFullLength); }
        }

        /// <summary>
        /// Flight animation rate for normalised accelerator a: 0.1 at or above cruise row 3, rising
        /// to 2.1 at row 0, as 0.1 + 2*(row3 - a)/(row3 - row0). Bodies with RealSize under 0.5
        /// blend toward 1; for example, RealSize 0.25 gives 0.5*rate + 0.5.
        /// </summary>
        protected float FlyAccelerator
        {
            get
            {
                float sngAccel = this.Accelerator / this.AccelBase;
                if (sngAccel > this.lifPrms.CruiseTri[3, this.mFlockModeReq])
                    sngAccel = conActionLanding;
                else
                    sngAccel = conActionLanding + 2f * (this.lifPrms.CruiseTri[3, this.mFlockModeReq] - sngAccel) / (this.lifPrms.CruiseTri[3, this.mFlockModeReq] - this.lifPrms.CruiseTri[0, this.mFlockModeReq]);
                if (this.CommonState.RealSize < 0.5f)
                {
                    float sngRate = this.CommonState.RealSize / 0.5f;
                    return sngAccel * sngRate + (1f - sngRate);
                }
                return sngAccel;
            }
        }

        /// <summary>
        /// Walking animation rate: the normalised Accelerator with the hover drift rate added in
        /// its direction of travel.
        /// </summary>
        protected float MoveAccelerator
        {
            get
            {
                if (this.Accelerator > 0)
                    return this.Accelerator / this.AccelBase + this.mHoverAccelerator;
                return this.Accelerator / this.AccelBase - this.mHoverAccelerator;
            }
        }
        #endregion

        #region sendMessage
        /// <summary>
        /// Message to self: sender and receiver are both this life. COMMAND_NOT_FOUND is dropped,
        /// so results such as mCore.PositionMove's can be passed straight in.
        /// </summary>
        internal void SendMessage(Lib.owlMsg msg)
        {
            if (msg != Lib.owlMsg.COMMAND_NOT_FOUND)
            {
                mCore.ALife.SendMessageID(msg, lifPrms.ID, ID, -1, lifPrms.ID, ID, -1);
            }
        }
        #endregion

        #region Set Position
        /// <summary>
        /// Moves the body so that part PartsID, or the origin for -1, lands on value. Outside the
        /// underground ecospheres it then lifts the body so its bottom is not below ground, and
        /// rebuilds Frame.
        /// </summary>
        internal virtual void SetPosition(Vector3 value, int PartsID)
        {
            this.plaPosition = this.plaPosition + (value - this.GetPosition(PartsID));
            if (this.EcosphereWhere != Ecosphere.UnderGround && this.EcosphereWhere != Ecosphere.UnderSeabed)
            {
                float Bln = this.GroundHeight - this.Bottom;
                this.mapPosition = this.mCore.PlanetToMapPosition(this.plaPosition);
                if (this.mapPosition.Z < Bln)
                {
                    this.mapPosition.Z = Bln;
                    this.plaPosition = this.mCore.mapLocationToPlanet(this.mapPosition);
                }
            }
            this.FrameCalc();
        }

        /// <summary>
        /// As SetPosition, but for Center; here a body exactly at ground height is also re-seated.
        /// </summary>
        internal void SetCenter(Vector3 value)
        {
            this.plaPosition = this.plaPosition + (value - this.Center);
            if (this.EcosphereWhere != Ecosphere.UnderGround && this.EcosphereWhere != Ecosphere.UnderSeabed)
            {
                float Bln = this.GroundHeight - this.Bottom;
                this.mapPosition = this.mCore.PlanetToMapPosition(this.plaPosition);
                if (this.mapPosition.Z <= Bln)
                {
                    this.mapPosition.Z = Bln;
                    this.plaPosition = this.mCore.mapLocationToPlanet(this.mapPosition);
                }
            }
            this.FrameCalc();
        }
        #endregion

        #region Get Position
        /// <summary>
        /// World position of a part from GetPortBody, or plaPosition for -1.
        /// </summary>
        internal virtual Vector3 GetPosition(int PartsID)
        {
            if (PartsID != -1)
            {
                Vector3 Pos;
                Vector3 Dir;
                this.GetPortBody(out Pos, out Dir, PartsID);
                return Pos;
            }
            else
            {
                return this.plaPosition;
            }
        }

        internal virtual Vector3 GetUpward(int PartsID)
        {
            if (PartsID != -1)
            {
                Vector3 Position;
                Vector3 Upward;
                this.GetPortBody(out Position, out Upward, PartsID);
                return Upward;
            }
            else
            {
                return this.Upward;
            }
        }
        #endregion

        #region Position & Direction
        /// <summary>
        /// Sets vecResult to the forward axis turned by sngR degrees about WayVectorZ, with the
        /// sign reversed, keeping its length. The heading itself is unchanged.
        /// </summary>
        internal void UpDown(float sngR)
        {
            Matrix MatR = Matrix.RotationAxis(this.WayVectorZ, (float)(-sngR * Math.PI / 180));
            this.vecResult = Vector3.Scale(Vector3.TransformNormal(WayVectorX, MatR), this.vecResult.Length());
        }

        /// <summary>
        /// Same as UpDown, but about WayVectorY and with the sign kept.
        /// </summary>
        internal void RightLeft(float sngR)
        {
            Matrix MatR = Matrix.RotationAxis(this.WayVectorY, (float)(sngR * Math.PI / 180));
            this.vecResult = Vector3.Scale(Vector3.TransformNormal(WayVectorX, MatR), this.vecResult.Length());
        }

        /// <summary>
        /// Rolls the heading itself by sngR degrees per second about the forward axis and
        /// re-inverts it; vecResult is reset to straight ahead.
        /// </summary>
        internal void RightLeftBank(float sngR, float StepTime)
        {
            this.WayMatrix *= Matrix.RotationAxis(this.WayVectorX, (float)(sngR * StepTime * Math.PI / 180));
            this.WayMatrixInv = Matrix.Invert(this.WayMatrix);
            this.vecResult = Vector3.Scale(this.WayVectorX, this.vecResult.Length());
        }

        private Vector3 PostureAxis = new Vector3(0, 0, 0);
        private float PostureAngle = 0;

        /// <summary>
        /// Posture tilt of sngR degrees about Axis, which FrameMoveInit takes in the way frame. A
        /// zero angle or zero axis turns the tilt off but keeps the old axis.
        /// </summary>
        internal void Posture(Vector3 Axis, float sngR)
        {
            if (sngR == 0 || Axis == new Vector3(0, 0, 0))
            {
                PostureAngle = 0;
            }
            else
            {
                PostureAxis = Axis;
                PostureAngle = (float)(sngR * Math.PI / 180);
            }
        }

        /// <summary>
        /// These setters turn WayMatrix so that the given axis points at value, re-invert it, and
        /// reset vecResult to the new forward direction.
        /// </summary>
        internal Vector3 Forward
        {
            get { return this.WayVectorX; }
            set
            {
                this.WayMatrix *= Lib.ParallelMatrix(this.WayVectorX, value);
                this.WayMatrixInv = Matrix.Invert(this.WayMatrix);
                this.vecResult = Vector3.Scale(this.WayVectorX, this.vecResult.Length());
            }
        }

        internal Vector3 Rightward
        {
            get { return this.WayVectorZ; }
            set
            {
                this.WayMatrix *= Lib.ParallelMatrix(this.WayVectorZ, value);
                this.WayMatrixInv = Matrix.Invert(this.WayMatrix);
                this.vecResult = Vector3.Scale(this.WayVectorX, this.vecResult.Length());
            }
        }

        internal Vector3 Upward
        {
            get { return this.WayVectorY; }
            set
            {
                this.WayMatrix *= Lib.ParallelMatrix(this.WayVectorY, value);
                this.WayMatrixInv = Matrix.Invert(this.WayMatrix);
                this.vecResult = Vector3.Scale(this.WayVectorX, this.vecResult.Length());
            }
        }

        /// <summary>
        /// Directions of the position frame, from the rows of PosMatrix.
        /// </summary>
        internal Vector3 West
        {
            get { return new Vector3(this.PosMatrix.M11, this.PosMatrix.M12, this.PosMatrix.M13); }
        }

        internal Vector3 North
        {
            get { return new Vector3(this.PosMatrix.M31, this.PosMatrix.M32, this.PosMatrix.M33); }
        }

        internal Vector3 Up
        {
            get { return new Vector3(this.PosMatrix.M21, this.PosMatrix.M22, this.PosMatrix.M23); }
        }

        /// <summary>
        /// The first light direction, expressed in the position frame.
        /// </summary>
        internal Vector3 Sun
        {
            get { return Vector3.TransformNormal(this.mCore.LightDir[0], this.PosMatrixInv); }
        }

        /// <summary>
        /// Heading relative to the position frame as three angles. X is the forward axis angle in
        /// the horizontal plane, shifted by π when upside down; Y and Z follow after removing the
        /// earlier rotations. The setter composes the negated angles in reverse order onto
        /// PosMatrix and does not re-invert WayMatrix.
        /// </summary>
        internal Vector3 Rotate
        {
            get
            {
                Vector3 vecRotate = new Vector3(0, 0, 0);
                Matrix pM = this.WayMatrix * this.PosMatrixInv;
                vecRotate.X = (float)Math.Atan2(pM.M13, pM.M11);
                if (pM.M22 < 0) vecRotate.X = Lib.ModPiM(vecRotate.X - ((float)Math.PI));
                pM *= Matrix.RotationY(vecRotate.X);
                vecRotate.Y = (float)Math.Atan2(-pM.M12, pM.M11);
                pM *= Matrix.RotationZ(vecRotate.Y);
                vecRotate.Z = (float)Math.Atan2(-pM.M23, pM.M22);
                return vecRotate;
            }
            set
            {
                this.WayMatrix = Matrix.RotationX(-value.Z) * Matrix.RotationZ(-value.Y) * Matrix.RotationY(-value.X) * this.PosMatrix;
            }
        }

        /// <summary>
        /// Sun angle in degrees, in [0, 360]. Setting it rotates the planet by the difference;
        /// going from 90 to 180 adds π/2 to PlanetAngle.
        /// </summary>
        internal float Sundial
        {
            get
            {
                Vector3 vecSun = this.Sun;
                return (float)((Math.Atan2(vecSun.X, vecSun.Y) + Math.PI) * 180 / Math.PI);
            }
            set
            {
                value = (float)(value * Math.PI / 180);
                Vector3 vecSun = this.Sun;
                this.mCore.PlanetAngle = Lib.ModPi(this.mCore.PlanetAngle + (value - (float)(Math.Atan2(vecSun.X, vecSun.Y) + Math.PI)));
            }
        }
        #endregion

        #region Parts & Component
        /// <summary>
        /// Map cell under the body, from the map number and the scaled X and Y.
        /// </summary>
        internal clsMap.cellData Cell
        {
            get { return this.mCore.Map[this.mapPosition.No].Cell[(int)(this.mapPosition.X * this.mCore.FaceWidth), (int)(this.mapPosition.Y * this.mCore.FaceWidth)]; }
        }

        /// <summary>
        /// Relations by food-chain bitmasks, each requiring a valid, living (boolLife) other.
        /// Friend when none of this model's FoodChain bits are in the other's EatChain; enemy when
        /// some are; target when this EatChain meets the other's FoodChain.
        /// </summary>
        internal bool isFriend(Vector3 vctLife)
        {
            int modelID = Convert.ToInt32(vctLife.X);
            int lifeID = Convert.ToInt32(vctLife.Y);
            int partsID = Convert.ToInt32(vctLife.Z);
            if (!this.mCore.ALife.CheckLifeID(modelID, lifeID, partsID)) return false;
            clsLife boid = this.mCore.ALife.GetLife(modelID, lifeID);
            if (boid.boolLife)
            {
                if ((this.lifPrms.egyFoodChain & boid.lifPrms.egyEatChain) != 0)
                    return false;
                else
                    return true;
            }
            else
                return false;
        }

        internal bool isEnemy(Vector3 vctLife)
        {
            int modelID = Convert.ToInt32(vctLife.X);
            int lifeID = Convert.ToInt32(vctLife.Y);
            int partsID = Convert.ToInt32(vctLife.Z);
            if (!this.mCore.ALife.CheckLifeID(modelID, lifeID, partsID)) return false;
            clsLife boid = this.mCore.ALife.GetLife(modelID, lifeID);
            if (boid.boolLife)
            {
                if ((this.lifPrms.egyFoodChain & boid.lifPrms.egyEatChain) != 0)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        internal bool isTarget(Vector3 vctLife)
        {
            int modelID = Convert.ToInt32(vctLife.X);
            int lifeID = Convert.ToInt32(vctLife.Y);
            int partsID = Convert.ToInt32(vctLife.Z);
            if (!this.mCore.ALife.CheckLifeID(modelID, lifeID, partsID)) return false;
            clsLife boid = this.mCore.ALife.GetLife(modelID, lifeID);
            if (boid.boolLife)
            {
                if ((this.lifPrms.egyEatChain & boid.lifPrms.egyFoodChain) != 0)
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Food requires boolObstacle rather than boolLife. A Lady part with a valid nectar index
        /// is food when its own FoodChain meets this EatChain; otherwise the whole model's
        /// FoodChain is checked.
        /// </summary>
        internal bool isFood(Vector3 vctLife)
        {
            int modelID = Convert.ToInt32(vctLife.X);
            int lifeID = Convert.ToInt32(vctLife.Y);
            int partsID = Convert.ToInt32(vctLife.Z);
            if (!this.mCore.ALife.CheckLifeID(modelID, lifeID, partsID)) return false;
            clsLife boid = this.mCore.ALife.GetLife(modelID, lifeID);
            if (boid.boolObstacle)
            {
                if (boid.lifPrms.LifeKind == clsALife.Kind.Lady && partsID != -1 && partsID < boid.PartsCount
                    && ((clsLady)boid).Nectar(partsID).Index >= 0
                    && (this.lifPrms.egyEatChain & ((clsLady)boid).Nectar(partsID).FoodChain) != 0)
                    return true;
                if ((this.lifPrms.egyEatChain & boid.lifPrms.egyFoodChain) != 0)
                    return true;
                return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Near the landing point (under AccelBase*0.1 lengths), rotates the joint axis toward
        /// mDestDir: fully at contact and not at all at the edge of that range.
        /// </summary>
        internal Quaternion JointQuat
        {
            get
            {
                if (this.mDestKind == DKind.Landing && this.Control.Length < this.AccelBase * conActionLanding)
                    return Lib.ParallelQuaternion(this.JointWayVector, Vector3.Lerp(this.mDestDir, this.JointWayVector, this.Control.Length / (this.AccelBase * conActionLanding)));
                return Quaternion.Identity;
            }
        }

        /// <summary>
        /// Body axis that touches the port: 1 gives -Y, 2 gives -X, 3 gives +X, 4 gives +Z, 5 gives
        /// -Z, and any other value gives +Y.
        /// </summary>
        internal Vector3 JointWayVector
        {
            get
            {
                switch (this.Joint)
                {
                    case 1:
                        return -this.PostureVectorY;
                    case 2:
                        return -this.PostureVectorX;
                    case 3:
                        return this.PostureVectorX;
                    case 4:
                        return this.PostureVectorZ;
                    case 5:
                        return -this.PostureVectorZ;
                    default:
                        return this.PostureVectorY;
                }
            }
        }
        #endregion

        #region local wind
        /// <summary>
        /// Switches the added wind and stream on or off together.
        /// </summary>
        public bool TestLocalWindEnabled
        {
            get { return mCore.AddedWind.Enabled; }
            set
            {
                mCore.AddedWind.Enabled = value;
                mCore.AddedStream.Enabled = value;
            }
        }

        /// <summary>
        /// Sets wind and stream to the same speed, with a swing speed of a quarter and a swing
        /// width of ten times the value.
        /// </summary>
        public float TestLocalWindSpeed
        {
            get { return mCore.AddedWind.Speed; }
            set
            {
                mCore.AddedWind.Speed = value;
                mCore.AddedWind.SwingSpeed = value * 0.25f;
                mCore.AddedWind.SwingWidth = value * 10f;
                mCore.AddedStream.Speed = value;
                mCore.AddedStream.SwingSpeed = value * 0.25f;
                mCore.AddedStream.SwingWidth = value * 10f;
            }
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Virtual; the egg files load through these properties, so an override also runs on load.
        /// </summary>
        public virtual bool BoolMain
        {
            get { return this.mBoolMain; }
            set { this.mBoolMain = value; }
        }

        public bool boolAnimated = true;

        public virtual Vector3 Arg
        {
            get { return this.mArg; }
            set { this.mArg = value; }
        }

        public virtual float Arg0
        {
            get { return this.mArg.X; }
            set { this.mArg.X = value; }
        }

        public virtual float Arg1
        {
            get { return this.mArg.Y; }
            set { this.mArg.Y = value; }
        }

        public virtual float Arg2
        {
            get { return this.mArg.Z; }
            set { this.mArg.Z = value; }
        }
        #endregion

        #region File I/O
        /// <summary>
        /// Reads the species block into a fresh LifeState, replacing a shared one for this life
        /// only, and starts heading for its base ecosphere.
        /// </summary>
        public void LifeFileOpen(BinaryReader fr)
        {
            CommonState = new LifeState();
            CommonState.LifeFileOpen(fr);
            this.EcosphereGoing = CommonState.EcosphereBase;
        }
        #endregion
    }
}
