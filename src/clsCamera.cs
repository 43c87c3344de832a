/*
 * Drives the scene camera in three modes: a walk-through camera that trails a gaze point, a
 * satellite camera orbiting the planet, and a camera taken from an external view matrix. FrameMove
 * always advances the walk-through chain first, then copies the active mode's eye, look-at, up,
 * map position and ecolayer into the shared core, which UpdateView later hands to the clip. The
 * walk-through chain has three links: a target (free-walking, fixed on a look-at point, or chasing
 * a life), a spring-smoothed collocation point, and a camera held a fixed distance behind it.
 * InitDeviceObjects places these links on first start; FileOpen and FileSave persist them in one
 * fixed order.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Planet.ALife;
using System.IO;

namespace Planet
{
    internal class clsCamera
    {
        clsCore mMainC;
        /// <summary>
        /// The gaze point the player steers. In chase mode it is replaced by a per-frame copy of
        /// the chased life.
        /// </summary>
        clsPosition mWalkThroughTarget;          // 歩行者視点の凝視点
        clsPosition mWalkThroughCamera;          // 歩行者視点のカメラ（実際に使われる）
        /// <summary>
        /// Resting point behind the collocation point. WalkThroughFrame re-pins it to exactly
        /// WalkThroughSpace behind each frame, so it trails like a leash.
        /// </summary>
        Vector3 mCameraStandPosition;
        /// <summary>
        /// Smoothed collision push. It gains the flock collision response each frame, decays by (1
        /// - StepTime), and is added to the camera offset.
        /// </summary>
        Vector3 mCameraCollision;
        /// <summary>
        /// Spring velocity that pulls mMoveTarget toward the current target. It is kept between
        /// frames and saved to file.
        /// </summary>
        Vector3 mMoveTargetSpeed;
        clsPosition mMoveTarget;        // カメラコロケーション
        Physical mPhysical;
        clsPosition mSatellite;                  // 衛星カメラ
        clsPosition mCameraView;                 // カメラ視点
        Vector3 mCameraAt;                       // カメラのAt
        Vector3 mCameraUp;                       // カメラのUp
        Vector3 mWalkThroughPosition;            // 歩行者視点の位置
        Vector3 mWalkThroughAt;                  // 歩行者視点のAt
        Vector3 mWalkThroughPlaceUp;             // 歩行者視点のUp
        Vector3 mSatellitePosition;              // 衛星カメラの位置
        Vector3 mSatelliteAt;                    // 衛星カメラのAt
        Vector3 mSatellitePlaceUp;               // 衛星カメラのUp
        Vector3 mCameraViewPosition;             // カメラ視点の位置
        Vector3 mCameraViewAt;                   // カメラ視点のAt
        Vector3 mCameraViewPlaceUp;              // カメラ視点のUp

        public Vector3 WalkThroughCameraPosition
        {
            get
            {
                return mWalkThroughCamera.plaPosition;
            }
        }

        // 歩行者視点の方向ベクトル
        public Vector3 WalkThroughCameraDirection
        {
            get
            {
                // Points from the camera to the collocation point rather than to the gaze point,
                // so it matches the actual view direction.
                return Vector3.Normalize(mMoveTarget.plaPosition - mWalkThroughCamera.plaPosition);
            }
        }

        //歩行者視点の上方向ベクトル
        public Vector3 WalkThroughCameraPlaceUp
        {
            get
            {
                return mWalkThroughCamera.PlaceUp;
            }
        }

        public float WalkThroughCameraDepth
        {
            get
            {
                // Positive when the camera is under the water surface, negative above it.
                return mWalkThroughCamera.WaterHeight - mWalkThroughCamera.mapPosition.Z;
            }
        }

        public Vector3 WalkThroughTargetPosition
        {
            get
            {
                return mWalkThroughTarget.plaPosition;
            }
            set
            {
                mWalkThroughTarget.plaPosition = value;
            }
        }

        public float WalkThroughCameraSize
        {
            get
            {
                return mWalkThroughCamera.FullLength;
            }
            set
            {
                mWalkThroughCamera.FullLength = value;
            }
        }

        public float WalkThroughTargetSize
        {
            get
            {
                return mWalkThroughTarget.FullLength;
            }
            set
            {
                mWalkThroughTarget.FullLength = value;
            }
        }

        internal Vector3 LookAt
        {
            get
            {
                // While chasing, the collocation point wins over any fixed look-at. (-1,-1,-1) in
                // CameraLookAt is the core's "no look-at" marker.
                if (mMainC.WalkThroughChase)
                    return mMoveTarget.plaPosition;
                if (mMainC.CameraLookAt != new Vector3(-1, -1, -1))
                    return mMainC.CameraLookAt;
                return mMoveTarget.plaPosition;
            }
            set
            {
                mMainC.CameraLookAt = value;
            }
        }
        /// <summary>
        /// Smoothed walk input: X drives forward speed and Y drives turning. It lerps toward
        /// MoveVector every walk-through frame.
        /// </summary>
        internal Vector3 TargetSpeed = new Vector3(0, 0, 0);
        /// <summary>
        /// Raw input for one frame. WalkThroughFrame clears it after use, so callers must set it
        /// again every frame.
        /// </summary>
        public Vector3 MoveVector = new Vector3(0, 0, 0);

        public clsCamera(clsCore Core)                         // コンストラクター
        {
            // Movement settings shared by PositionMove for the target, the collocation point and
            // the camera: gravity with no bounce, drag or cling.
            mPhysical.Gravity = 1.2f;
            mPhysical.Elasticity = 0.0f;
            mPhysical.Resist = 0.0f;
            mPhysical.Friction = 1.0f;
            mPhysical.StopFriction = 1.0f;
            mPhysical.Cling = 0.0f;

            mMainC = Core;
            mWalkThroughTarget = new clsPosition(Core);
            mWalkThroughCamera = new clsPosition(Core);
            mSatellite = new clsPosition(Core);
            mCameraView = new clsPosition(Core);
            mMoveTarget = new clsPosition(Core);
        }

        public void InitDeviceObjects()
        {
            // A zero gaze position is treated as "never placed". A position restored by FileOpen
            // is kept, and only the matrices are rebuilt below.
            if (mWalkThroughTarget.plaPosition == new Vector3(0, 0, 0))
            {
                // The camera stands four units behind its target.
                mMainC.WalkThroughSpace = mMainC.OneUnit * 4;

                float mLengh = mMainC.OneUnit * 1;
                // 配置
                if (mMainC.boolSphere == true)
                {
                    mMainC.PositionSet(mWalkThroughTarget, 0, 0.5f, 0, mLengh, mLengh, 0, Ecosphere.BottomWater);
                }
                else
                {
                    float mXH = mMainC.PlaneSizeX / 2;
                    float mYH = mMainC.PlaneSizeZ / 2;

                    // On the flat map, the index is row * width + column for the middle cell, and
                    // the fractions are offsets inside that cell. For PlaneSizeX 8 and PlaneSizeZ
                    // 6: mXH = 4, mYH = 3, so mMapX = 3 * 8 + 4 = 28 with offsets 0 and 0.
                    int mMapX = (int)mYH * mMainC.PlaneSizeX + (int)mXH;
                    float mXSS = mXH - (int)mXH;
                    float mYSS = mYH - (int)mYH;
                    mMainC.PositionSet(mWalkThroughTarget, mMapX, mXSS, mYSS, mLengh, mLengh, 0, Ecosphere.BottomWater);
                }

                // The camera starts WalkThroughSpace behind the target along its forward axis. A
                // target in any ecosphere from TopWater upward gets TopWater for its camera;
                // otherwise the camera shares the target's ecosphere.
                if (mWalkThroughTarget.EcosphereWhere >= Ecosphere.TopWater)
                {
                    mMainC.PositionSet(mWalkThroughCamera, mWalkThroughTarget.plaPosition - Vector3.Scale(mWalkThroughTarget.PostureVectorX, mMainC.WalkThroughSpace), mLengh, mWalkThroughTarget.PostureMatrix, Ecosphere.TopWater);
                }
                else
                {
                    mMainC.PositionSet(mWalkThroughCamera, mWalkThroughTarget.plaPosition - Vector3.Scale(mWalkThroughTarget.PostureVectorX, mMainC.WalkThroughSpace), mLengh, mWalkThroughTarget.PostureMatrix, mWalkThroughTarget.EcosphereWhere);
                }
                mCameraStandPosition = mWalkThroughCamera.plaPosition;
                // The collocation point starts exactly on the target, so the spring begins at
                // rest.
                mMoveTarget.plaPosition = mWalkThroughTarget.plaPosition;
                mMoveTarget.mapPosition = mWalkThroughTarget.mapPosition;
                mMoveTarget.PostureMatrix = mWalkThroughTarget.PostureMatrix;
            }

            // Runs in both the fresh and the loaded case, rebuilding the derived matrices for all
            // three walk-through positions.
            mMainC.InitPosMatrix(mWalkThroughTarget);
            mMainC.InitPosMatrix(mWalkThroughCamera);
            mMainC.InitPosMatrix(mMoveTarget);
        }

        public void FileOpen(BinaryReader r)
        {
            // The read order must match FileSave exactly: three positions, then four vectors
            // (TargetSpeed, stand position, collision push, collocation speed), then the physical
            // settings.
            mWalkThroughTarget.EggFileOpen(r);
            mWalkThroughCamera.EggFileOpen(r);
            mMoveTarget.EggFileOpen(r);
            TargetSpeed = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            mCameraStandPosition = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            mCameraCollision = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            mMoveTargetSpeed = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            mPhysical.LifeFileOpen(r);
        }

        public void FileSave(BinaryWriter w)
        {
            mWalkThroughTarget.EggFileSave(w);
            mWalkThroughCamera.EggFileSave(w);
            mMoveTarget.EggFileSave(w);
            Lib.WriteVector3(w, TargetSpeed);
            Lib.WriteVector3(w, mCameraStandPosition);
            Lib.WriteVector3(w, mCameraCollision);
            Lib.WriteVector3(w, mMoveTargetSpeed);
            mPhysical.LifeFileSave(w);
        }

        public void UpdateView(ALife.clsClip Clip)
        {
            // Uses the eye, look-at and up that the last FrameMove published. Call this after
            // FrameMove, or the previous frame's view is used.
            Clip.SetViewMatrix(mMainC.CameraEye, mCameraAt, mCameraUp);
        }

        // カメラ視点の処理
        public void SetCameraView(Matrix mtxView)
        {
            // Takes the translation row as the eye, places the look-at one step back along the
            // matrix's third row, and takes the second row as up.
            mCameraViewPosition = new Vector3(mtxView.M41, mtxView.M42, mtxView.M43);
            mCameraViewAt = mCameraViewPosition - new Vector3(mtxView.M31, mtxView.M32, mtxView.M33);
            mCameraViewPlaceUp = new Vector3(mtxView.M21, mtxView.M22, mtxView.M23);
        }

        public void FrameMove(float StepTime)
        {
            // Runs in every mode, so the walk-through camera keeps following its target while the
            // satellite or camera view is shown.
            WalkThroughFrame(StepTime);
            // A mode not listed here leaves the core's camera values from the previous frame
            // untouched.
            switch (mMainC.CameraMode)
            {
                case clsCore.CAMERA_MODE.WalkThrough:
                    mMainC.CameraEye = mWalkThroughPosition;
                    mCameraAt = mWalkThroughAt;
                    mCameraUp = mWalkThroughPlaceUp;
                    mMainC.CameraEcolayer = mWalkThroughCamera.Ecolayer;
                    mMainC.CameraMapPosition = mWalkThroughCamera.mapPosition;
                    mMainC.CameraPlaceUp = mWalkThroughCamera.PlaceUp;
                    mMainC.CameraWaterHeight = mWalkThroughCamera.WaterHeight;
                    break;
                case clsCore.CAMERA_MODE.Satellite:
                    SatelliteFrame();
                    mMainC.CameraEye = mSatellitePosition;
                    mCameraAt = mSatelliteAt;
                    mCameraUp = mSatellitePlaceUp;
                    mMainC.CameraEcolayer = mSatellite.Ecolayer;
                    mMainC.CameraMapPosition = mSatellite.mapPosition;
                    mMainC.CameraPlaceUp = mSatellite.PlaceUp;
                    mMainC.CameraWaterHeight = mSatellite.WaterHeight;
                    break;
                case clsCore.CAMERA_MODE.CameraView:
                    CameraViewFrame();
                    mMainC.CameraEye = mCameraViewPosition;
                    mCameraAt = mCameraViewAt;
                    mCameraUp = mCameraViewPlaceUp;
                    mMainC.CameraEcolayer = mCameraView.Ecolayer;
                    mMainC.CameraMapPosition = mCameraView.mapPosition;
                    mMainC.CameraPlaceUp = mCameraView.PlaceUp;
                    mMainC.CameraWaterHeight = mCameraView.WaterHeight;
                    break;
            }
        }

        // カメラ視点の処理
        private void CameraViewFrame()
        {
            // Converts the external eye into map terms, then refreshes its height data and
            // ecolayer the same way the other cameras do.
            mCameraView.plaPosition = mCameraViewPosition;
            mCameraView.mapPosition = mMainC.PlanetToMapPosition(mCameraView.plaPosition);
            mMainC.mapHeightNormal(mCameraView);
            SetCameraEcolayer(mCameraView);
        }

        // 衛星カメラの処理
        private void SatelliteFrame()
        {
            Vector3 tmpVect;

            // Places the satellite SatelliteOffset planet radii out along -Z, turns it by the
            // satellite rotation and then the planet axis, and finally maps the result into planet
            // space with the inverse planet matrix.
            tmpVect = Vector3.TransformCoordinate(new Vector3(0, 0, -mMainC.SatelliteOffset * mMainC.PlanetRadius), mMainC.SatelliteRotationMatrix * mMainC.PlanetAxisMatrix);
            mSatellitePosition = Vector3.TransformCoordinate(tmpVect, mMainC.PlanetMatrixInvert);
            // The two cross products leave the part of world Y that is perpendicular to the eye
            // direction, normalised. This gives an up vector square to the line of sight from the
            // origin.
            mSatellitePlaceUp = Vector3.Cross(mSatellitePosition, new Vector3(0, 1, 0));
            mSatellitePlaceUp = Vector3.Normalize(Vector3.Cross(mSatellitePlaceUp, mSatellitePosition));
            // Side vector square to both up and the eye direction. Together with up, it spans the
            // plane used for panning.
            tmpVect = Vector3.Normalize(Vector3.Cross(mSatellitePlaceUp, mSatellitePosition));
            // The pan offset is added to the eye, and the same offset is used as the look-at
            // point. The view therefore slides sideways while staying parallel to the line toward
            // the origin.
            mSatelliteAt = Vector3.Scale(mSatellitePlaceUp, mMainC.SatelliteMoveY) + Vector3.Scale(tmpVect, mMainC.SatelliteMoveX);
            mSatellitePosition += mSatelliteAt;

            mSatellite.plaPosition = mSatellitePosition;
            mSatellite.mapPosition = mMainC.PlanetToMapPosition(mSatellite.plaPosition);
            mMainC.mapHeightNormal(mSatellite);
            SetCameraEcolayer(mSatellite);
        }

        // 歩行者視点の処理
        private void WalkThroughFrame(float StepTime)
        {
            // A zero step skips the whole update. This also keeps the 1 / StepTime term in the
            // spring below from dividing by zero.
            if (StepTime != 0)
            {
                clsPosition tmpTarget = null;
                Vector3 tmpVect;
                // Moves StepTime of the way toward the new input. Example: TargetSpeed 0,
                // MoveVector (1,0,0), StepTime 0.25 gives TargetSpeed 0.25.
                TargetSpeed = Vector3.Lerp(TargetSpeed, this.MoveVector, StepTime);
                MoveVector = new Vector3(0, 0, 0);
                if (mMainC.WalkThroughChase == true)
                {
                    // When the chased life, model or part no longer exists, chase is dropped. The
                    // gaze point is parked on the current collocation point so the view does not
                    // jump.
                    if (mMainC.ALife.CheckLifeID(mMainC.WalkThroughCameraModelID, mMainC.WalkThroughCameraLifeID, mMainC.WalkThroughCameraPartsID) == false)
                    {
                        mMainC.WalkThroughChase = false;
                        mWalkThroughTarget.plaPosition = mMoveTarget.plaPosition;
                        mWalkThroughTarget.mapPosition = mMoveTarget.mapPosition;
                        mWalkThroughTarget.PosMatrix = mMoveTarget.PosMatrix;
                        mWalkThroughTarget.PosMatrixInv = mMoveTarget.PosMatrixInv;
                    }
                    else
                    {
                        clsLife ChaseLife = mMainC.ALife.GetLife(mMainC.WalkThroughCameraModelID, mMainC.WalkThroughCameraLifeID);
                        tmpTarget = new clsPosition(mMainC);

                        // 取得
                        if (mMainC.WalkThroughCameraPartsID != -1)
                        {
                            tmpTarget.plaPosition = ChaseLife.GetPosition(mMainC.WalkThroughCameraPartsID);
                        }
                        else
                        {
                            tmpTarget.plaPosition = ChaseLife.Center;
                        }
                        tmpTarget.FullLength = ChaseLife.FullLength;

                        // Removes the vertical component of the life's velocity in the life's own
                        // frame. The prediction below then follows only its ground motion.
                        Vector3 tmpVect2 = Vector3.TransformNormal(ChaseLife.Speed, Matrix.Invert(ChaseLife.PostureMatrix));
                        tmpVect2.Y = 0;
                        tmpTarget.Speed = Vector3.TransformNormal(tmpVect2, ChaseLife.PostureMatrix);
                        tmpTarget.SpeedPast = tmpTarget.Speed;
                        tmpTarget.mapPosition = ChaseLife.mapPosition;

                        // Advances the copy one step using the life's own physics, then moves it
                        // to the looped copy nearest the camera.
                        mMainC.PositionMove(tmpTarget, StepTime, ChaseLife.CommonState.Physical);
                        mMainC.LoopShiftNear(ref tmpTarget.plaPosition, mWalkThroughCamera.plaPosition);
                    }
                }
                // Also runs in the same frame that chase was dropped above, so tmpTarget is set on
                // every path before it is used below.
                if (mMainC.WalkThroughChase == false)
                {
                    if (mMainC.CameraLookAt != new Vector3(-1, -1, -1))
                    {
                        mWalkThroughTarget.plaPosition = mMainC.CameraLookAt;
                        mWalkThroughTarget.mapPosition = mMainC.PlanetToMapPosition(mWalkThroughTarget.plaPosition);
                        mWalkThroughTarget.PosMatrix = mMainC.MapPositionMatrix(mWalkThroughTarget.plaPosition);
                        mWalkThroughTarget.PosMatrixInv = Matrix.Invert(mWalkThroughTarget.PosMatrix);
                    }
                    tmpVect = mWalkThroughTarget.plaPosition - mCameraStandPosition;

                    // Forward speed scaled by four units. Example: TargetSpeed.X 0.5 with OneUnit
                    // 2 gives 4.
                    float TargetSpeedLen = TargetSpeed.X * 4 * mMainC.OneUnit;
                    if (mMainC.CameraLookAt != new Vector3(-1, -1, -1))
                    {
                        // With a fixed look-at, the gaze point only turns to face away from the
                        // stand position and does not walk.
                        mWalkThroughTarget.PostureMatrix = Lib.FixedUpMatrix(mWalkThroughTarget.PlaceUp, tmpVect);
                    }
                    else
                    {
                        // Free walk: the gaze point faces away from the camera stand with the
                        // ground normal as up. It is yawed by the turn input and moved forward,
                        // with gravity along its local up.
                        mWalkThroughTarget.PostureMatrix = Lib.FixedUpMatrix(Vector3.TransformNormal(mWalkThroughTarget.GroundNormal, mWalkThroughTarget.PosMatrix), tmpVect);
                        mWalkThroughTarget.PostureMatrix *= Matrix.RotationAxis(mWalkThroughTarget.PostureVectorY, -TargetSpeed.Y * 4);
                        mWalkThroughTarget.FallForceCal(mPhysical.Gravity);
                        mWalkThroughTarget.Speed = Vector3.Scale(mWalkThroughTarget.PostureVectorX, TargetSpeedLen) + Vector3.TransformNormal(new Vector3(0, mWalkThroughTarget.FallForce, 0), mWalkThroughTarget.PosMatrix);
                        mMainC.PositionMove(mWalkThroughTarget, StepTime, mPhysical);
                    }
                    mMainC.LoopShiftNear(ref mWalkThroughTarget.plaPosition, mWalkThroughCamera.plaPosition);
                    tmpTarget = mWalkThroughTarget;
                }

                // カメラコロケーション移動
                mMoveTarget.FullLength = mWalkThroughTarget.FullLength;
                // Offset from the collocation point to the target. On a sphere, CircuVector bends
                // it along the surface.
                tmpVect = tmpTarget.plaPosition - mMoveTarget.plaPosition;
                if (mMainC.boolSphere == true)
                    CircuVector(mMoveTarget.plaPosition, tmpTarget.plaPosition, ref tmpVect);
                // Spring update. It works out to speed += offset * StepTime + 0.2 * (offset -
                // speed). Example: offset (10,0,0), speed 0, StepTime 0.1 gives 1 + 2 = 3.
                Vector3 Def = tmpVect + (tmpVect - mMoveTargetSpeed) * (1 / StepTime) * 0.2f;
                mMoveTargetSpeed += Def * StepTime;
                // While chasing with life updates paused, only the spring moves the point.
                // Otherwise the target's own velocity is added, reduced to its component along the
                // first axis of a frame built from PlaceUp and that velocity.
                if (mMainC.WalkThroughChase&&!mMainC.boolLifeUpdate)
                    mMoveTarget.Speed = mMoveTargetSpeed;
                else
                {
                    Matrix PMtx = Lib.FixedUpMatrix(mMoveTarget.PlaceUp, tmpTarget.Speed);
                    Vector3 PVect = Vector3.TransformNormal(tmpTarget.Speed, Matrix.Invert(PMtx));
                    PVect.Y = 0;
                    PVect.Z = 0;
                    PVect = Vector3.TransformNormal(PVect, PMtx);
                    mMoveTarget.Speed = mMoveTargetSpeed + PVect;
                }
                if (mMainC.boolSphere == true)
                {
                    // On a sphere, both velocities are turned by a matrix built from the current
                    // and the one-step-ahead position. This carries them along the surface
                    // curvature.
                    Matrix mtx1 = Lib.ParallelMatrix(mMoveTarget.plaPosition, mMoveTarget.plaPosition + mMoveTarget.Speed * StepTime);
                    mMoveTarget.Speed = Vector3.TransformNormal(mMoveTarget.Speed, mtx1);
                    mMoveTargetSpeed = Vector3.TransformNormal(mMoveTargetSpeed, mtx1);
                }
                mMainC.PositionMove(mMoveTarget, StepTime, mPhysical);
                // In a looped world, the planet position is rebuilt from the map position and
                // moved to the copy nearest the camera, keeping both in the same copy.
                if (mMainC.loopNum != 1)
                {
                    mMoveTarget.plaPosition = mMainC.mapLocationToPlanet(mMoveTarget.mapPosition);
                    mMainC.LoopShiftNear(ref mMoveTarget.plaPosition, mWalkThroughCamera.plaPosition);
                }

                // 位置計算
                if (mMainC.loopNum != 1)
                {
                    mCameraStandPosition = mMainC.mapLocationToPlanet(mMainC.PlanetToMapPosition(mCameraStandPosition));
                    mMainC.LoopShiftNear(ref mCameraStandPosition, mMoveTarget.plaPosition);
                }
                tmpVect = mMoveTarget.plaPosition - mCameraStandPosition;
                // Builds a frame that faces from the stand toward the collocation point, using the
                // camera's current up.
                Matrix tmpMtxs = Lib.FixedUpMatrix(mWalkThroughCamera.PlaceUp, tmpVect);
                tmpVect = Vector3.Scale(new Vector3(tmpMtxs.M11, tmpMtxs.M12, tmpMtxs.M13), mMainC.WalkThroughSpace);
                // Re-pins the stand to exactly WalkThroughSpace behind the collocation point along
                // the frame's first axis.
                mCameraStandPosition = mMoveTarget.plaPosition - tmpVect;
                Matrix mRollX = Matrix.RotationAxis(new Vector3(tmpMtxs.M11, tmpMtxs.M12, tmpMtxs.M13), mMainC.WalkThroughRoll);
                Matrix mRotateX = Matrix.RotationAxis(new Vector3(tmpMtxs.M31, tmpMtxs.M32, tmpMtxs.M33), mMainC.WalkThroughPitch);
                Matrix mRotateY = Matrix.RotationAxis(new Vector3(tmpMtxs.M21, tmpMtxs.M22, tmpMtxs.M23), mMainC.WalkThroughYaw);
                // User roll, pitch and yaw turn the camera offset about that frame's first, third
                // and second axes. Up is turned by the same matrix.
                Matrix mAngle = mRollX * mRotateX * mRotateY;
                tmpVect = Vector3.TransformNormal(tmpVect, mAngle);
                mWalkThroughPlaceUp = Vector3.TransformNormal(new Vector3(tmpMtxs.M21, tmpMtxs.M22, tmpMtxs.M23), mAngle);
                mWalkThroughCamera.PostureMatrix = Lib.FixedUpMatrix(mWalkThroughPlaceUp, tmpVect);
                if (mMainC.WalkThroughCollision == true)
                {
                    // Collision push is scaled by StepTime and then decays by (1 - StepTime) per
                    // frame. With StepTime 0.1, 90% of it carries into the next frame.
                    mCameraCollision += Vector3.Scale(mMainC.ALife.Flock.CollisionTest(mWalkThroughCamera.plaPosition, mWalkThroughCamera.FullLength * 0.5f), StepTime);
                    mCameraCollision.Scale(1 - StepTime);
                    tmpVect += mCameraCollision;
                }
                mWalkThroughCamera.plaPosition = mMoveTarget.plaPosition - tmpVect;
                mMainC.PositionMove(mWalkThroughCamera, StepTime, mPhysical);
                SetCameraEcolayer(mWalkThroughCamera);
                // The eye used for rendering is copied here and may be adjusted below. The
                // physical camera position is left as is.
                mWalkThroughPosition = mWalkThroughCamera.plaPosition;
                if (mMainC.loopNum != 1)
                {
                    mMoveTarget.plaPosition = mMainC.mapLocationToPlanet(mMoveTarget.mapPosition);
                    mMainC.LoopShiftNear(ref mMoveTarget.plaPosition, mWalkThroughCamera.plaPosition);
                }
                mWalkThroughAt = mMoveTarget.plaPosition;

                Location tmpMap2 = mWalkThroughCamera.mapPosition;
                // An eye within SurfaceGap of the water surface is pushed to exactly SurfaceGap on
                // its own side. Example: WaterHeight 10, gap 0.5, Z 10.2 becomes 10.5, and Z 9.9
                // becomes 9.5. A Z exactly on the surface goes below.
                if (tmpMap2.Z - mWalkThroughCamera.WaterHeight < mMainC.SurfaceGap && tmpMap2.Z - mWalkThroughCamera.WaterHeight > -mMainC.SurfaceGap)
                {
                    if (tmpMap2.Z - mWalkThroughCamera.WaterHeight > 0)
                    {
                        tmpMap2.Z = mWalkThroughCamera.WaterHeight + mMainC.SurfaceGap;
                    }
                    else
                    {
                        tmpMap2.Z = mWalkThroughCamera.WaterHeight - mMainC.SurfaceGap;
                    }
                    mWalkThroughPosition = mMainC.mapLocationToPlanet(tmpMap2);
                }
            }
        }

        // ベクトルの誤差修正
        private void CircuVector(Vector3 T1, Vector3 T2, ref Vector3 Distance)
        {
            // Rotating the chord from T1 to T2 by half the angle between them, about their common
            // normal, turns it tangent to the sphere at T1. Rotation keeps its length.
            Vector3 Cross = Vector3.Cross(T1, T2);
            float Angle = (float)Math.Acos(Vector3.Dot(T1, T2) / (Vector3.Length(T1) * Vector3.Length(T2)));
            // The chord is left unchanged when acos returns NaN (rounding can push the cosine past
            // 1) or when the points are parallel and the cross product is zero.
            if (!((float.IsNaN(Cross.X)) || (float.IsNaN(Angle)) || (Cross == new Vector3(0, 0, 0))))
                Distance = Vector3.TransformNormal(Distance, Matrix.RotationAxis(Cross, -Angle * 0.5f));
        }

        // 歩行者視点・凝視点の表示
        public void RenderEditSelect()
        {
            Matrix tmpMtx;
            // Scale, then posture, then translation: a unit box sized to FullLength. The gaze
            // point is drawn red and the camera blue.
            tmpMtx = Matrix.Scaling(mWalkThroughTarget.FullLength, mWalkThroughTarget.FullLength, mWalkThroughTarget.FullLength);
            tmpMtx *= mWalkThroughTarget.PostureMatrix;
            tmpMtx *= Matrix.Translation(mWalkThroughTarget.plaPosition);
            mMainC.EditShader.RenderBox(mMainC, tmpMtx, new ColorValue(1, 0, 0));
            tmpMtx = Matrix.Scaling(mWalkThroughCamera.FullLength, mWalkThroughCamera.FullLength, mWalkThroughCamera.FullLength);
            tmpMtx *= mWalkThroughCamera.PostureMatrix;
            tmpMtx *= Matrix.Translation(mWalkThroughCamera.plaPosition);
            mMainC.EditShader.RenderBox(mMainC, tmpMtx, new ColorValue(0, 0, 1));
        }

        // 編集モードの歩行者位置前進
        public void EditForward()
        {
            // Target, camera and stand all move by the same step along the target's forward axis,
            // so their spacing is kept.
            Vector3 tmpVect = Vector3.Scale(mWalkThroughTarget.PostureVectorX, mMainC.OneUnit);
            mWalkThroughTarget.plaPosition = mWalkThroughTarget.plaPosition + tmpVect;
            mWalkThroughCamera.plaPosition = mWalkThroughCamera.plaPosition + tmpVect;
            mCameraStandPosition = mCameraStandPosition + tmpVect;
        }

        // 編集モードの歩行者位置後退
        public void EditBack()
        {
            // Same as EditForward, with the step reversed.
            Vector3 tmpVect = Vector3.Scale(mWalkThroughTarget.PostureVectorX, -mMainC.OneUnit);
            mWalkThroughTarget.plaPosition = mWalkThroughTarget.plaPosition + tmpVect;
            mWalkThroughCamera.plaPosition = mWalkThroughCamera.plaPosition + tmpVect;
            mCameraStandPosition = mCameraStandPosition + tmpVect;
        }

        // 編集モードの歩行者位置左移動
        public void EditLeft()
        {
            // Sideways move along the target's Z axis. Left is the negative direction.
            Vector3 tmpVect = Vector3.Scale(mWalkThroughTarget.PostureVectorZ, -mMainC.OneUnit);
            mWalkThroughTarget.plaPosition = mWalkThroughTarget.plaPosition + tmpVect;
            mWalkThroughCamera.plaPosition = mWalkThroughCamera.plaPosition + tmpVect;
            mCameraStandPosition = mCameraStandPosition + tmpVect;
        }

        // 編集モードの歩行者位置右移動
        public void EditRight()
        {
            // Sideways move along the target's positive Z axis, keeping the spacing of all three
            // points.
            Vector3 tmpVect = Vector3.Scale(mWalkThroughTarget.PostureVectorZ, mMainC.OneUnit);
            mWalkThroughTarget.plaPosition = mWalkThroughTarget.plaPosition + tmpVect;
            mWalkThroughCamera.plaPosition = mWalkThroughCamera.plaPosition + tmpVect;
            mCameraStandPosition = mCameraStandPosition + tmpVect;
        }

        // エコレイヤーの設定
        private void SetCameraEcolayer(clsPosition uniPos)
        {
            // The order matters: above SkyHeight is Space even if the water height is higher. A
            // height exactly at WaterHeight counts as Air.
            if (uniPos.mapPosition.Z >= mMainC.SkyHeight)
            {
                uniPos.Ecolayer = Ecolayer.Space;
            }
            else if (uniPos.mapPosition.Z >= uniPos.WaterHeight)
            {
                uniPos.Ecolayer = Ecolayer.Air;
            }
            else
            {
                uniPos.Ecolayer = Ecolayer.UnderWater;
            }
        }
    }
}
