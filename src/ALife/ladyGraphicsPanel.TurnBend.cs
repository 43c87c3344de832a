/*
 * Builds and poses a scripted body: turn commands change Base.Rotation or Base.LocalRotation, tilt
 * and crawl fit the body to the ground normal, and placement commands append Move, Separator and
 * Flexor entries to DrawCmd. Each placement hangs under Base.ParentIndex and then becomes the new
 * parent. A second group works on the entry at mRealIndex: it reads or writes separator and flexor
 * state, detaches a separator on its first cmdSepaMove and then moves it each step, and turns or
 * bends it. boolPony decides whether positions are used directly or passed through mLady's frame,
 * south and scale matrices.
 */
using System;
using Planet.ALife;
using Microsoft.DirectX;

namespace Planet.ALife {
	/// <summary>
	/// lifPrimitives クラス と 一緒に使うクラス
	/// </summary>
	public partial class ladyGraphicsPanel {
		/// <summary>
		/// Angles arrive in degrees and become radians, then Lib.ModPi wraps the sum. For example,
		/// angle 90 subtracts π/2 from Rotation.X. axisSet follows every change to Base.Rotation in
		/// this file, so the rotation and the values built from it stay in step.
		/// </summary>
		public virtual void cmdTurnLeft(float angle) {
			Base.Rotation.X = Lib.ModPi((float)(Base.Rotation.X-angle*Math.PI/180));
			axisSet();
		}
		/// <summary>
		/// Up subtracts from Rotation.Y and Down adds to it. The two are exact opposites, so Up(a)
		/// then Down(a) restores the angle, apart from wrapping and float rounding.
		/// </summary>
		public virtual void cmdTurnUp(float angle) {
			Base.Rotation.Y = Lib.ModPi((float)(Base.Rotation.Y-angle*Math.PI/180));
			axisSet();
		}
		public virtual void cmdTurnDown(float angle) {
			Base.Rotation.Y = Lib.ModPi((float)(Base.Rotation.Y+angle*Math.PI/180));
			axisSet();
		}
		/// <summary>
		/// Banking acts on Rotation.Z. RightBank subtracts the angle and LeftBank adds it.
		/// </summary>
		public virtual void cmdTurnRightBank(float angle) {
			Base.Rotation.Z = Lib.ModPi((float)(Base.Rotation.Z-angle*Math.PI/180));
			axisSet();
		}
		public virtual void cmdTurnLeftBank(float angle) {
			Base.Rotation.Z = Lib.ModPi((float)(Base.Rotation.Z+angle*Math.PI/180));
			axisSet();
		}

		/// <summary>
		/// These turns build a quaternion about a fixed unit axis and multiply it with the current
		/// LocalRotation, with the new turn as the first argument. Unlike the turns above, they do
		/// no ModPi wrap and call no axisSet. LRight uses +angle about Y and LLeft uses −angle.
		/// </summary>
		public virtual void cmdTurnLRight(float angle) {
			Base.LocalRotation = Quaternion.Multiply(Quaternion.RotationAxis(new Vector3(0,1,0), (float)(angle*Math.PI/180.0)), Base.LocalRotation);
		}
		public virtual void cmdTurnLLeft(float angle) {
			Base.LocalRotation = Quaternion.Multiply(Quaternion.RotationAxis(new Vector3(0,1,0), (float)(-angle*Math.PI/180.0)), Base.LocalRotation);
		}
		/// <summary>
		/// Up uses a negative angle about X and Down a positive one. The sign is the reverse of the
		/// Y-axis pair above.
		/// </summary>
		public virtual void cmdTurnLUp(float angle) {
			Base.LocalRotation = Quaternion.Multiply(Quaternion.RotationAxis(new Vector3(1,0,0), (float)(-angle*Math.PI/180.0)), Base.LocalRotation);
		}
		public virtual void cmdTurnLDown(float angle) {
			Base.LocalRotation = Quaternion.Multiply(Quaternion.RotationAxis(new Vector3(1,0,0), (float)(angle*Math.PI/180.0)), Base.LocalRotation);
		}
		public virtual void cmdTurnLRightBank(float angle) {
			Base.LocalRotation = Quaternion.Multiply(Quaternion.RotationAxis(new Vector3(0,0,1), (float)(angle*Math.PI/180.0)), Base.LocalRotation);
		}
		public virtual void cmdTurnLLeftBank(float angle) {
			Base.LocalRotation = Quaternion.Multiply(Quaternion.RotationAxis(new Vector3(0,0,1), (float)(-angle*Math.PI/180.0)), Base.LocalRotation);
		}

		/// <summary>
		/// Samples the map normal under the body and sets yaw and pitch so the body leans with it.
		/// Roll is reset to 0.
		/// </summary>
		public virtual void cmdTilt() {
			//傾き・前肢後肢
			Vector3 Gravity;
			// In pony mode the position only goes through ObjectMatrixCmd.Top. Otherwise
			// mLady.Frame is applied after it as well, so the map is sampled at the world
			// position.
			if (boolPony) {
				Gravity = Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top);
			} else {
				Gravity = Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top * mLady.Frame);
			}
			Gravity = mALife.Core.GetMapNormal(Gravity);

			if (!boolPony) {
				// The non-pony normal is turned by mtxSouth. On a spherical planet it is also
				// turned by the correction from SphereRevise, which is built at the position given
				// by Top alone.
				Gravity = Vector3.TransformNormal(Gravity, mLady.mtxSouth);
				if (mALife.Core.boolSphere) {
					Gravity = Vector3.TransformNormal(Gravity, SphereRevise(Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top)));
				}
			}

			// TopInvert brings the normal into the object's own frame before any angle is taken
			// from it.
			Gravity = Vector3.TransformNormal(Gravity, ObjectMatrixCmd.TopInvert);
			// Yaw is folded into [−π/2, π/2], so the body never turns more than a quarter turn to
			// face the slope. For example, an atan2 result of 2.5 becomes 2.5 − π ≈ −0.64. The
			// lean then points along −Z, so the pitch below takes the opposite sign.
			float Yaw = -(float)Math.Atan2(Gravity.X, Gravity.Z);
			if (Yaw > Math.PI/2) {
				Yaw = (float)(Yaw-Math.PI);
			}	else if (Yaw < -Math.PI/2) {
				Yaw = (float)(Yaw+Math.PI);
			}
			// Rotating by Yaw clears the normal's X component. That leaves the lean in the Y–Z
			// plane, where atan2(Z, Y) gives the pitch.
			Gravity = Vector3.TransformNormal(Gravity, Matrix.RotationY(Yaw));
			float Pitch = (float)Math.Atan2(Gravity.Z, Gravity.Y);
			Base.Rotation.X = Lib.ModPi(Yaw);
			Base.Rotation.Y = Lib.ModPi(Pitch);
			Base.Rotation.Z = 0;
			axisSet();
		}

		/// <summary>
		/// Finds the ground normal the same way cmdTilt does. The angles, however, come from the
		/// body's own axis laid flat along the ground, not from the normal.
		/// </summary>
		public virtual void cmdCrawl() {
			//移動方向に体を倒す用
			Vector3 Direction;
			if (boolPony) {
				Direction = Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top);
			} else {
				Direction = Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top * mLady.Frame);
			}
			Direction = mALife.Core.GetMapNormal(Direction);
			
			if (!boolPony) {
				Direction = Vector3.TransformNormal(Direction, mLady.mtxSouth);
				if (mALife.Core.boolSphere) {
					Direction = Vector3.TransformNormal(Direction, SphereRevise(Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top)));
				}
			}
			Direction = Vector3.TransformNormal(Direction, ObjectMatrixCmd.TopInvert);

			// Row two of BaseMatrixCmd (M21..M23) is the body's current Y axis. Subtracting its
			// dot product with Direction removes the part along the normal and keeps only the part
			// in the ground plane.
			Vector3 Forward = new Vector3(BaseMatrixCmd.M21, BaseMatrixCmd.M22, BaseMatrixCmd.M23);
				Forward -= Vector3.Dot(Direction, Forward)*Direction;
			// The same quarter-turn fold as in cmdTilt applies, so a body facing backwards pitches
			// the other way instead of yawing half a turn.
			float Yaw = -(float)Math.Atan2(Forward.X, Forward.Z);
			if (Yaw > Math.PI/2) {
				Yaw = (float)(Yaw-Math.PI);
			}	else if (Yaw < -Math.PI/2) {
				Yaw = (float)(Yaw+Math.PI);
			}
			Forward = Vector3.TransformNormal(Forward, Matrix.RotationY(Yaw));
			float Pitch = (float)Math.Atan2(Forward.Z, Forward.Y);
			Base.Rotation.X = Lib.ModPi(Yaw);
			Base.Rotation.Y = Lib.ModPi(Pitch);
			Base.Rotation.Z = 0;
			axisSet();
		}

		/// <summary>
		/// The reference point lies on the −Y axis, at PlanetRadius divided by mLady's Y scale.
		/// ParallelMatrix receives two vectors from that point: one to the origin and one to Pos.
		/// </summary>
		private Matrix SphereRevise(Vector3 Pos) {
			Vector3 FromCenter = new Vector3(0, -mALife.Core.PlanetRadius/mLady.mtxScale.M22, 0);
			//地球が球の時の文字・動物用
			return Lib.ParallelMatrix(-FromCenter, Pos-FromCenter);
		}

		//動かす関数。
		public bool cmdAxis(float Sx, float Sy, float Sz, float Rx, float Ry, float Rz) {
			// Degrees become wrapped radians. Scale and rotation replace the old values outright,
			// and the method always returns false.
			Rx = Lib.ModPi((float)(Rx*Math.PI/180));
			Ry = Lib.ModPi((float)(Ry*Math.PI/180));
			Rz = Lib.ModPi((float)(Rz*Math.PI/180));
			Base.Scale = new Vector3(Sx, Sy, Sz);
			Base.Rotation = new Vector3(Rx, Ry, Rz);
			axisSet();
			return false;
		}
		/// <summary>
		/// Same as cmdAxis, but Base.Scale is left unchanged.
		/// </summary>
		public virtual void cmdRotate(float Rx, float Ry, float Rz) {
			Rx = Lib.ModPi((float)(Rx*Math.PI/180));
			Ry = Lib.ModPi((float)(Ry*Math.PI/180));
			Rz = Lib.ModPi((float)(Rz*Math.PI/180));
			Base.Rotation = new Vector3(Rx, Ry, Rz);
			axisSet();
		}
		public bool cmdPosition(float Cx, float Cy, float Cz) {
			// The offset is multiplied by the top scale, so it is in scaled units before it is
			// stored and queued.
			Cx *= ObjectMatrixCmd.TopScale.X;
			Cy *= ObjectMatrixCmd.TopScale.Y;
			Cz *= ObjectMatrixCmd.TopScale.Z;
			MoveCommand Move = new MoveCommand();
			Move.Distance = new Vector3(Cx, Cy, Cz);
			// The Move entry is attached to Base.RootIndex, not ParentIndex, so every position
			// command starts a new chain from the root. ParentIndex is then set to
			// DrawCmd.CommandNum, read after Add, so later entries hang under this move.
			DrawCmd.Add(DrawType.Move, Move, Base.RootIndex);
			Base.ParentIndex = DrawCmd.CommandNum;
			
			Base.Position = new Vector3(Cx, Cy, Cz);
			VectorReset();
			mboolMoveCancel = false;

			return false;
		}

		public bool cmdForce(int fieldType, float dirX, float dirY, float dirZ, float strength) {
			// The values are stored as given, with no range check. The method always returns
			// false.
			Base.ForceType = fieldType;
			Base.ForceDirection = new Vector3(dirX, dirY, dirZ);
			Base.ForceStrength = strength;
			return false;
		}

		public bool cmdWind(float dirX, float dirY, float dirZ, float WSpeed, float SSpeed, float SWidth) {
			// Outside pony mode this does nothing. The enable test reads AddedWind.Direction after
			// Setup. The wind stays off only when the main flow is absent (zero direction length
			// or zero WSpeed) and SSpeed is also 0. For example, direction (0,0,0) with SSpeed 0
			// disables it, and adding SSpeed 2 enables it.
			if (boolPony) {
				mALife.Core.AddedWind.Setup(new Vector3(dirX, dirY, dirZ), WSpeed, SSpeed, SWidth);
				if (mALife.Core.AddedWind.Direction.Length() == 0 || WSpeed == 0) {
					if (SSpeed == 0) {
						mALife.Core.AddedWind.Enabled = false;
					} else {
						mALife.Core.AddedWind.Enabled = true;
					}
				} else {
					mALife.Core.AddedWind.Enabled = true;
				}
			}
			return false;
		}

		public virtual float Bendy {
			get {
				return Base.Bendy;
			}
			set {
				// Values are clamped to [−10, 10] before they are stored. For example, 12 is
				// stored as 10.
				if (value < -10) {
					value = -10;
				} else if (value > 10) {
					value = 10;
				}
				Base.Bendy = value;
			}
		}

		public void cmdSendMessage(string Message) {
			// Unknown message names map to COMMAND_NOT_FOUND and are dropped without any error.
			// The fourth argument is always −1 here.
			Lib.owlMsg Msg = mPrms.NameToOwlMsg(Message);

			if (Msg != Lib.owlMsg.COMMAND_NOT_FOUND) {
				mALife.SendMessageID(Msg, mPrms.ID, mLady.ID, -1, mPrms.ID, mLady.ID, -1);
			}
		}

		public bool cmdSeparator(int SubNo, float CenterX, float CenterY, float CenterZ, float Radius, int FoodChain, float StaA, float StaB) {
			SeparatorCommand Separator = new SeparatorCommand();
			Separator.SubNo = SubNo;
			// The current BaseMatrixCmd is captured at build time, so later turns do not change
			// this entry's base.
			Separator.BaseMatrix = BaseMatrixCmd;
			
			Vector3 Scl = ObjectMatrixCmd.MultiplyTopScale(Base.Scale);
			// The centre is scaled by the combined top scale and then placed by BaseMatrixCmd, so
			// it is stored in command space.
			Separator.Center = Vector3.TransformCoordinate(new Vector3(CenterX, CenterY, CenterZ), Matrix.Multiply(Matrix.Scaling(Scl), BaseMatrixCmd));
			Separator.Rotation = Quaternion.Identity;
			
			Separator.StaA = StaA;
			Separator.StaB = StaB;
			
			// InitA and InitB keep the starting StaA and StaB, while StaA and StaB themselves can
			// be changed later through RealStaA and RealStaB.
			Separator.InitA = StaA;
			Separator.InitB = StaB;

			Separator.Pos = new clsPositionEx(mALife.Core);
			Separator.Pos.EcosphereGoing = (Ecosphere)Where;
			Separator.Pos.EcosphereWhere = Separator.Pos.EcosphereGoing;
			// FullLength is the diameter, Radius × Y scale × 2, multiplied by mLady's Y scale
			// outside pony mode. For example, Radius 0.5 and Scl.Y 2 give FullLength 2 and
			// Pos.Radius 1.
			if (boolPony) {
				Separator.Pos.FullLength = Radius*Scl.Y*2;
			} else {
				Separator.Pos.FullLength = Radius*Scl.Y*2*mLady.mtxScale.M22;
			}
			Separator.Pos.Radius = Separator.Pos.FullLength/2;
			Separator.Pos.Grap = this;
			// With a food chain, NectarIndex is the NectarCount read before AddNectar runs.
			// FoodChain −1 means there is no nectar, and the −1 index is also what cmdSepaMove and
			// cmdRealSendMessage test for or pass on.
			if (FoodChain != -1) {
				Separator.Pos.NectarIndex = DrawCmd.NectarCount;
			} else {
				Separator.Pos.NectarIndex = -1;
			}
				
			// Add must run first, so that DrawCmd.CommandNum refers to this separator when
			// AddNectar, AddSeparator and ParentIndex read it.
			DrawCmd.Add(DrawType.Separator, Separator, Base.ParentIndex);
				
			if (FoodChain != -1) {
				DrawCmd.AddNectar(DrawCmd.CommandNum, FoodChain);
				DrawCmd.AddSeparator(DrawCmd.CommandNum);
			}
			Base.ParentIndex = DrawCmd.CommandNum;
			return false;
		}

		public float RealStepTime {
			get { return mStepTime;}
		}

		/// <summary>
		/// These accessors return panel fields unchanged and do no conversion.
		/// </summary>
		public float RealPosX() {
			return mRealPosition.X;
		}
		public float RealPosY() {
			return mRealPosition.Y;
		}
		public float RealPosZ() {
			return mRealPosition.Z;
		}
		public float RealWindX() {
			return mSepaWDir.X;
		}
		public float RealWindY() {
			return mSepaWDir.Y;
		}
		public float RealWindZ() {
			return mSepaWDir.Z;
		}
		public float RealWindP() {
			return mSepaWPow;
		}

		public float RealStaA {
			get { 
				// Separator entries are read through the FlexorCommand cast just like Flexor
				// entries. Any other entry type reads as 0.
				if (DrawCmd.Command[mRealIndex].Type == DrawType.Separator || DrawCmd.Command[mRealIndex].Type == DrawType.Flexor) {
					return ((FlexorCommand)DrawCmd.Command[mRealIndex].Command).StaA;
				} else {
					return 0;
				}
			}
			set {
				// For any entry that is neither a Separator nor a Flexor, the assignment is
				// ignored and nothing signals it.
				if (DrawCmd.Command[mRealIndex].Type == DrawType.Separator || DrawCmd.Command[mRealIndex].Type == DrawType.Flexor) {
					((FlexorCommand)DrawCmd.Command[mRealIndex].Command).StaA = value;
				}
			}
		}

		public float RealStaB {
			get { 
				if (DrawCmd.Command[mRealIndex].Type == DrawType.Separator || DrawCmd.Command[mRealIndex].Type == DrawType.Flexor) {
					return ((FlexorCommand)DrawCmd.Command[mRealIndex].Command).StaB;
				} else {
					return 0;
				}
			}
			set {
				if (DrawCmd.Command[mRealIndex].Type == DrawType.Separator || DrawCmd.Command[mRealIndex].Type == DrawType.Flexor) {
					((FlexorCommand)DrawCmd.Command[mRealIndex].Command).StaB = value;
				}
			}
		}

		/// <summary>
		/// Unlike RealStaA, these accessors cast without checking the type, so the entry at
		/// mRealIndex must be a separator. The setter overloads always return false.
		/// </summary>
		public bool SepaApart() {
			return ((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Apart;
		}
		public float SepaSpeedX() {
			return ((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Speed.X;
		}
		public bool SepaSpeedX(float Value) {
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Speed.X = Value;
			return false;
		}
		public float SepaSpeedY() {
			return ((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Speed.Y;
		}
		public bool SepaSpeedY(float Value) {
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Speed.Y = Value;
			return false;
		}
		public float SepaSpeedZ() {
			return ((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Speed.Z;
		}
		public bool SepaSpeedZ(float Value) {
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Speed.Z = Value;
			return false;
		}

		/// <summary>
		/// Replaces the whole speed vector. cmdSepaMove adds this speed, times the step time, to
		/// the detached body's velocity on every step after the first.
		/// </summary>
		public bool cmdSepaSpeed(float speedX, float speedY, float speedZ) {
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Speed = new Vector3(speedX, speedY, speedZ);
			return false;
		}

		/// <summary>
		/// The first call detaches the separator and places it in the world. Later calls add its
		/// own speed and the physics forces. Every call then moves it with PositionMove and maps
		/// the result back into draw space.
		/// </summary>
		public virtual void cmdSepaMove(Physical SepaPhysical) {
			SeparatorCommand Cmd = (SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
			if (!Cmd.Apart) {
				//分割
				DrawCmd.SeparatorApart(Cmd, true);

				// The start point is the parent entry's Position1 plus the centre turned by the
				// separator's rotation. MatrixDrawTop then carries it to the planet, and from
				// there to map coordinates.
				Cmd.Transfer = DrawCmd.Command[DrawCmd.Command[mRealIndex].ParentIndex].Position1 +
					Vector3.TransformCoordinate(Cmd.Center, Matrix.RotationQuaternion(Cmd.Rotation));
				Cmd.Pos.plaPosition = Vector3.TransformCoordinate(Cmd.Transfer, Cmd.MatrixDrawTop);
				Cmd.Pos.mapPosition = mALife.Core.PlanetToMapPosition(Cmd.Pos.plaPosition);

				// A piece that leaves the ground becomes airborne: Land changes to Sky and
				// BottomWater to UnderWater. Other ecospheres are kept as they are.
				if (Cmd.Pos.EcosphereWhere == Ecosphere.Land) {
					Cmd.Pos.EcosphereWhere = Ecosphere.Sky;
				} else if (Cmd.Pos.EcosphereWhere == Ecosphere.BottomWater) {
					Cmd.Pos.EcosphereWhere = Ecosphere.UnderWater;
				}
				mALife.Core.InitPosMatrix(Cmd.Pos);
				if (!boolPony) {
					mALife.Factory.AddSphere(Cmd.Pos);
				}
			} else {
				Cmd.Pos.plaPosition = Vector3.TransformCoordinate(Cmd.Transfer, Cmd.MatrixDrawTop);

				// Outside pony mode the speed is scaled by mLady's Y scale and turned by mtxSouth
				// and then by Pos.PosMatrix. For example, in pony mode Speed (0,1,0) with
				// mStepTime 0.5 adds (0,0.5,0) to Pos.Speed.
				Vector3 PosSpeed = Cmd.Speed;
				if (!boolPony) {
					PosSpeed *= mLady.mtxScale.M22;
					PosSpeed = Vector3.TransformNormal(PosSpeed, mLady.mtxSouth);
					PosSpeed = Vector3.TransformNormal(PosSpeed, Cmd.Pos.PosMatrix);
				}
				Cmd.Pos.Speed +=  PosSpeed * mStepTime;
				Cmd.Pos.FallForceCal(SepaPhysical.Gravity);
				Cmd.Pos.GravityForce(mStepTime, SepaPhysical.Cling);
				Cmd.Pos.AnimationForce(mStepTime, SepaPhysical);
			}
			mALife.Core.PositionMove(Cmd.Pos, mStepTime, SepaPhysical);

			// Transfer is recomputed from the moved planet position through the inverse draw
			// matrix, so the next step starts from where the physics left the body.
			Cmd.Transfer = Vector3.TransformCoordinate(Cmd.Pos.plaPosition, Cmd.MatrixDrawTopInvert);
			Cmd.Pos.NewPos(Cmd.Pos.plaPosition);
			// A linked nectar follows the piece, and its direction is taken from row two of
			// MatrixDrawTop.
			if (Cmd.Pos.NectarIndex!=-1) {
				DrawCmd.Nectar[Cmd.Pos.NectarIndex].Position = Cmd.Pos.plaPosition;
				DrawCmd.Nectar[Cmd.Pos.NectarIndex].Direction = new Vector3(
					Cmd.MatrixDrawTop.M21,
					Cmd.MatrixDrawTop.M22,
					Cmd.MatrixDrawTop.M23);
			}
		}
		/// <summary>
		/// The axis is a unit axis taken into the object's frame by ObjectMatrixDraw.TopInvert. The
		/// angle is in degrees per time unit: 90 with mStepTime 0.1 turns 9° per call. The turn is
		/// multiplied onto the right of the current Rotation.
		/// </summary>
		public void cmdSepaRight(float angle) {
			Vector3 lookAt = Vector3.TransformNormal(new Vector3(0, 1, 0), ObjectMatrixDraw.TopInvert);
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation = Quaternion.Multiply(((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation, Quaternion.RotationAxis(lookAt, (float)(angle*mStepTime*Math.PI/180.0)));
		}
		public void cmdSepaLeft(float angle) {
			Vector3 lookAt = Vector3.TransformNormal(new Vector3(0, 1, 0), ObjectMatrixDraw.TopInvert);
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation = Quaternion.Multiply(((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation, Quaternion.RotationAxis(lookAt, (float)(-angle*mStepTime*Math.PI/180.0)));
		}
		/// <summary>
		/// Up uses −angle and Down uses +angle about the X-based axis.
		/// </summary>
		public void cmdSepaUp(float angle) {
			Vector3 lookAt = Vector3.TransformNormal(new Vector3(1, 0, 0), ObjectMatrixDraw.TopInvert);
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation = Quaternion.Multiply(((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation, Quaternion.RotationAxis(lookAt, (float)(-angle*mStepTime*Math.PI/180.0)));
		}
		public void cmdSepaDown(float angle) {
			Vector3 lookAt = Vector3.TransformNormal(new Vector3(1, 0, 0), ObjectMatrixDraw.TopInvert);
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation = Quaternion.Multiply(((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation, Quaternion.RotationAxis(lookAt, (float)(angle*mStepTime*Math.PI/180.0)));
		}
		/// <summary>
		/// RightBank uses −angle and LeftBank uses +angle about the Z-based axis.
		/// </summary>
		public void cmdSepaRightBank(float angle) {
			Vector3 lookAt = Vector3.TransformNormal(new Vector3(0, 0, 1), ObjectMatrixDraw.TopInvert);
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation = Quaternion.Multiply(((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation, Quaternion.RotationAxis(lookAt, (float)(-angle*mStepTime*Math.PI/180.0)));
		}
		public void cmdSepaLeftBank(float angle) {
			Vector3 lookAt = Vector3.TransformNormal(new Vector3(0, 0, 1), ObjectMatrixDraw.TopInvert);
			((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation = Quaternion.Multiply(((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Rotation, Quaternion.RotationAxis(lookAt, (float)(angle*mStepTime*Math.PI/180.0)));
		}

		/// <summary>
		/// Power is clamped to [−1, 1]. The direction is turned by mtxSouth outside pony mode, then
		/// by the separator's PosMatrix, before it goes to the private overload.
		/// </summary>
		public virtual void cmdSepaUpright(float dirX, float dirY, float dirZ, float sngPow) {
			if (sngPow < -1) {
				sngPow = -1;
			} else if (sngPow > 1) {
				sngPow = 1;
			}
			Vector3 dir = new Vector3(dirX, dirY, dirZ);
			if (!boolPony) {
				dir = Vector3.TransformNormal(dir, mLady.mtxSouth);
			}
			SeparatorCommand Sep = (SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
			cmdSepaUpright(Vector3.TransformNormal(dir, Sep.Pos.PosMatrix), sngPow);
		}

		/// <summary>
		/// The turn axis is the rotated separator centre, or rotated +Y when the centre has zero
		/// length. The target direction is brought into draw space. The strength is sngPow × 6.25 ×
		/// mStepTime: for example, 1 and 0.1 give 0.625.
		/// </summary>
		private void cmdSepaUpright(Vector3 dir, float sngPow) {
			Vector3 newdir, jikudir;
			SeparatorCommand Sep = (SeparatorCommand)DrawCmd.Command[mRealIndex].Command;

			if (((SeparatorCommand)DrawCmd.Command[mRealIndex].Command).Center.Length() == 0) {
				//親分割物の無い鉛直方向分割物
				jikudir = Vector3.TransformCoordinate(new Vector3(0, 1, 0), Matrix.RotationQuaternion(Sep.Rotation));
			} else {
				jikudir = Vector3.TransformCoordinate(Sep.Center, Matrix.RotationQuaternion(Sep.Rotation));
			}
			newdir = Vector3.TransformNormal(dir, Sep.MatrixDrawTopInvert);
			Sep.Rotation = Quaternion.Multiply(Sep.Rotation, forceCalculation(jikudir, newdir, sngPow*6.25f*mStepTime));
		}

		/// <summary>
		/// Power is clamped the same way, and the target direction is the light direction. That is
		/// LightDirection in pony mode, otherwise the first entry of Core.LightDir, which is passed
		/// on without the south or PosMatrix turns.
		/// </summary>
		public virtual void cmdSepaSunright(float sngPow) {
			if (sngPow < -1) {
				sngPow = -1;
			} else if (sngPow > 1) {
				sngPow = 1;
			}
			Vector3 dir;
			if (boolPony) {
				dir = LightDirection;
			} else {
				dir = mALife.Core.LightDir[0];
			}
			cmdSepaUpright(dir, sngPow);
		}

		/// <summary>
		/// A Flexor is built like a Separator, with the current base matrix and initial StaA and
		/// StaB, but it gets no position object or nectar. It becomes the new parent.
		/// </summary>
		public void cmdFlexor(int SubNo, float StaA, float StaB) {
			FlexorCommand Flexor = new FlexorCommand();
			Flexor.SubNo = SubNo;
			Flexor.BaseMatrix = BaseMatrixCmd;

			Flexor.StaA = StaA;
			Flexor.StaB = StaB;

			Flexor.InitA = StaA;
			Flexor.InitB = StaB;

			DrawCmd.Add(DrawType.Flexor, Flexor, Base.ParentIndex);
			Base.ParentIndex = DrawCmd.CommandNum;
		}

		/// <summary>
		/// For a separator, its NectarIndex is sent, which is −1 when it has no food chain. Every
		/// other entry type sends −1.
		/// </summary>
		public void cmdRealSendMessage(string Message) {
			SeparatorCommand Separator;
			Lib.owlMsg Msg = mPrms.NameToOwlMsg(Message);

			if (Msg != Lib.owlMsg.COMMAND_NOT_FOUND) {
				switch (DrawCmd.Command[mRealIndex].Type) {
					case DrawType.Separator:
						Separator = (SeparatorCommand)DrawCmd.Command[mRealIndex].Command;
						mALife.SendMessageID(Msg, mPrms.ID, mLady.ID, Separator.Pos.NectarIndex, mPrms.ID, mLady.ID, -1);
						break;
					default:
						mALife.SendMessageID(Msg, mPrms.ID, mLady.ID, -1, mPrms.ID, mLady.ID, -1);
						break;
				}
			}
		}

		/// <summary>
		/// BendRot is read and written on the entry at mRealIndex, but the rebuilt quaternion is
		/// stored on the entry at mFlexorIndex. Each component is wrapped by Lib.ModPiM. Right adds
		/// to X and Left subtracts from it.
		/// </summary>
		public void cmdBendRight(float angle) {
			((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.X = Lib.ModPiM((float)(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.X+angle*Math.PI/180));
			DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot, ((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BaseMatrix);
		}
		public void cmdBendLeft(float angle) {
			((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.X = Lib.ModPiM((float)(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.X-angle*Math.PI/180));
			DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot, ((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BaseMatrix);
		}
		/// <summary>
		/// Up subtracts from BendRot.Y and Down adds to it. Each change rebuilds the quaternion
		/// from all three components together with the stored BaseMatrix.
		/// </summary>
		public void cmdBendUp(float angle) {
			((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.Y = Lib.ModPiM((float)(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.Y-angle*Math.PI/180));
   		DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot, ((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BaseMatrix);
		}
		public void cmdBendDown(float angle) {
			((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.Y = Lib.ModPiM((float)(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.Y+angle*Math.PI/180));
   		DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot, ((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BaseMatrix);
		}
		/// <summary>
		/// RightBank subtracts from BendRot.Z and LeftBank adds to it, the same sign pattern as
		/// cmdTurnRightBank and cmdTurnLeftBank.
		/// </summary>
		public void cmdBendRightBank(float angle) {
			((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.Z = Lib.ModPiM((float)(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.Z-angle*Math.PI/180));
			DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot, ((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BaseMatrix);
		}
		public void cmdBendLeftBank(float angle) {
			((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.Z = Lib.ModPiM((float)(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot.Z+angle*Math.PI/180));
      DrawCmd.Command[mFlexorIndex].RotateQuaternion = DrawCommand.FlexRotationYawPitchRoll(((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BendRot, ((FlexorCommand)DrawCmd.Command[mRealIndex].Command).BaseMatrix);
		}
		/// <summary>
		/// Power is clamped to [−1, 1]. Outside pony mode the direction goes through mtxSouth times
		/// mLady.PosMatrix before it is handed to the vector overload.
		/// </summary>
		public virtual void cmdBendUpright(float dirX, float dirY, float dirZ, float sngPow) {
			if (sngPow < -1) {
				sngPow = -1;
			} else if (sngPow > 1) {
				sngPow = 1;
			}
			Vector3 dir = new Vector3(dirX, dirY, dirZ);
			if (!boolPony) {
				dir = Vector3.TransformNormal(dir, mLady.mtxSouth * mLady.PosMatrix);
			}
			cmdBendUpright(dir, sngPow);
		}
	}
}
