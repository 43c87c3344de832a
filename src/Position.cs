/*
 * Keeps one object's place on a planet as a map location (mapPosition) and a 3D point
 * (plaPosition), together with its velocity, the forces acting on it and the ecosphere it is in:
 * sky, water surface, underwater, land, sea floor or underground. Each step, ForceCalc settles
 * ground and water contact, updates the air/water blend LandToWater and sets Force to a drag
 * toward wind and current. FallForceCal and GravityForce then add weight or buoyancy, and
 * AnimationForce adds Force to Speed. GravityForce adds to Force instead of replacing it, so
 * ForceCalc or ForceCal must reset Force first. EggFileSave and EggFileOpen store and restore the
 * state field by field in one fixed order.
 */
using System;
using Microsoft.DirectX;
using Planet;
using Planet.ALife;
using Lib = Planet.Lib;
namespace Planet {
	/// <summary>
	/// clsPosition の概要の説明です。
	/// </summary>
	public class clsPosition : SpherePack {

		// clsCoreへのリンク

		protected clsCore mCore;

		// 惑星での位置

		public int ID;									// 歩く星では惑星仙台と共通のnewIndexWehterPeriod＆nochangeCountで、空と地面は97,98、空と海は95,96で使う

		/// <summary>
		/// No indexes mCore.Map, X and Y are multiplied by FaceWidth to pick the map chip, and Z is
		/// the height compared with GroundHeight and WaterHeight.
		/// </summary>
		public Location		mapPosition;				// 高度:0～1 緯度・経度:0.0～1.0 Positionから自動計算
		/// <summary>
		/// The 3D point obtained from mCore.mapLocationToPlanet; on a sphere its direction is also
		/// the local up used by PlaceUp.
		/// </summary>
		public Vector3		plaPosition;				// plaPositionとPositionふたつのメンバでデータ構造としては大容量だが
		protected float		mFullLength;				// 衝突で有利かどうかのベンチマークになるのは変わらず
		public Vector3		Speed;
		/// <summary>
		/// Speed at the end of the previous step; when the object crosses the water surface or the
		/// ground, the new velocity is blended from it.
		/// </summary>
		public Vector3		SpeedPast;					// FullLengthの初期値はLifrmsを参照するので、clsPosition.FullLength=1などを明示的に割り当てないと不整合が起きる

		public Ecosphere 	EcosphereGoing;				// enumEcosphere EcosphereGoing to: 着地地面の種類・・・実体がずっと無い海水面
		public Ecosphere	EcosphereWhere;				// enumEcosphere EcosphereWhere   : 立っている場所の種類
		/// <summary>
		/// The last ecosphere reported by MessageCheck, used to report a change only once.
		/// </summary>
		private Ecosphere 	EcosphereMsg;				// 前回の立場の種類

		public Ecolayer Ecolayer;						// enumEcolayer Ecolayer

		/// <summary>
		/// Its three rows are returned by PostureVectorX, PostureVectorY and PostureVectorZ.
		/// </summary>
		public Matrix 	PostureMatrix;					// 最初ProcessHeightを使って置いた姿勢

		public float	Top		= 0.05f;				// 位置からの当たり判定のオフセット 使うのはClsThingsだけで で提示から決められることはなくフィールドで持たせる Top>FullHeight/2
		public float	Bottom	= -0.05f;				// 位置からの当たり判定のオフセット Bottom<FullHeight/2

		/// <summary>
		/// Speed and Force are moved between the local frame and the world frame with these two
		/// matrices; EggFileOpen has mCore.InitPosMatrix set them after the posture is read.
		/// </summary>
		public Matrix 	PosMatrix    = Matrix.Identity;	// 自己位置/回転の行列 これから着地点を求める
		public Matrix 	PosMatrixInv = Matrix.Identity;	// 逆行列

		/// <summary>
		/// When WaterHeight is below GroundHeight the spot counts as dry, and the code treats it as
		/// having no water at all.
		/// </summary>
		public float	GroundHeight;					// 地面の高さ・・・今の位置で
		public float	WaterHeight;					// 海面の高さ・・・今の位置で

		public float	LODLevel;

		public Vector3 Force;							// 総合フォース
		public Vector3 StreamSpeed;						// 潮風速度
		public Vector3 AddStreamSpeed;					// 複合した潮風速度
		public Vector3 GroundNormal;					// プレイヤが動けないので接地法線が見つからないとき=0

		/// <summary>
		/// Running average written by ResistPowCol; each call moves it halfway toward the new drag
		/// factor.
		/// </summary>
		public float ResistDown = 1;					// 陸を走るときは1 循環で1未満(抵抗が0)になり0.98を維持 で推移する値 推力0で止まるぐらい低い値
		/// <summary>
		/// 1 is fully in air and 0 fully in water; values in between come from a smoothstep curve
		/// in SetLandToWater.
		/// </summary>
		internal float LandToWater;						// 0:海中 1:空中 その中間
		/// <summary>
		/// Written by FallForceCal and read by GravityForce, which scales it by the step time.
		/// </summary>
		public float FallForce;							// 陸上・陸海両方

		// 位置等表示
		public virtual float FullLength {
			get { return mFullLength; }
			// Setting the length also resets the hit offsets symmetrically: a length of 0.2 gives
			// Top 0.1 and Bottom -0.1.
			set {
				mFullLength = value;
				Top		= mFullLength/2; 		// デフォルトまたはLoadFileで再定義出来る
				Bottom	= -mFullLength/2; 		// デフォルトまたはLoadFileで再定義出来る
			}
		}

		public Vector3 PostureVectorX {
			get {return new Vector3(PostureMatrix.M11, PostureMatrix.M12, PostureMatrix.M13);}
		}

		public Vector3 PostureVectorY {
			get {return new Vector3(PostureMatrix.M21, PostureMatrix.M22, PostureMatrix.M23);}
		}

		public Vector3 PostureVectorZ {
			get {return new Vector3(PostureMatrix.M31, PostureMatrix.M32, PostureMatrix.M33);}
		}

		/// <summary>
		/// Starts with identity matrices so the frame conversions work before a real pose is set.
		/// </summary>
		internal clsPosition(clsCore Core) {
			mCore = Core;
			PosMatrix    = Matrix.Identity;
			PosMatrixInv = Matrix.Identity;
		}

		/// <summary>
		/// Reads the fields in the order EggFileSave writes them. Top, Bottom, Center and Radius
		/// are rebuilt from the stored length instead of being read.
		/// </summary>
		internal virtual void EggFileOpen(System.IO.BinaryReader r) {

			ID = r.ReadInt32();
			mapPosition.No = r.ReadInt32();
			mapPosition.X = r.ReadSingle();
			mapPosition.Y = r.ReadSingle();
			mapPosition.Z = r.ReadSingle();

			plaPosition = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

			mFullLength = r.ReadSingle();
			Top		= mFullLength / 2;
			Bottom	= -mFullLength / 2;
			Center = plaPosition;
			Radius = mFullLength/2;

			Speed = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
			SpeedPast = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

			EcosphereGoing = (Ecosphere) r.ReadInt32();	// Lifeで判定ロジック・・・しかし復帰時にUpdateしてのメモリへの位置登録を
			EcosphereWhere = (Ecosphere) r.ReadInt32();	// 初めてなのでGeometryBlocksが作られてない状態で行うのはエラー
			EcosphereMsg = (Ecosphere) r.ReadInt32();
			Ecolayer = (Ecolayer) r.ReadInt32();

			PostureMatrix = Lib.ReadRotationMatrix(r);
			// Must run after PostureMatrix is read, because the position matrices are built from
			// this object.
			mCore.InitPosMatrix(this);
		}

		/// <summary>
		/// Reads values from r and throws them away, so the stream moves forward without any object
		/// being changed; it is static and needs no core.
		/// </summary>
		internal static void EggFileOpenDummy(System.IO.BinaryReader r) {

			r.ReadInt32();		//ID
			r.ReadInt32();		//mapPosition.No
			r.ReadSingle();		//mapPosition.X
			r.ReadSingle();		//mapPosition.Y
			r.ReadSingle();		//mapPosition.Z
			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();

			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();
			r.ReadSingle();

			r.ReadInt32();		//EcosphereGoing
			r.ReadInt32();		//EcosphereWhere
			r.ReadInt32();		//EcosphereMsg
			r.ReadInt32();		//Ecolayer

			Lib.ReadRotationMatrix(r);
		}

		/// <summary>
		/// The format has no tags, so this write order must match the reads in EggFileOpen exactly.
		/// Heights, forces and Top and Bottom are not stored.
		/// </summary>
		internal virtual void EggFileSave(System.IO.BinaryWriter w) {

			w.Write(ID);
			w.Write(mapPosition.No);
			w.Write(mapPosition.X);
			w.Write(mapPosition.Y);
			w.Write(mapPosition.Z);

			Lib.WriteVector3(w,plaPosition);		//Vec3 plaPosition

			w.Write(mFullLength);

			Lib.WriteVector3(w, Speed);
			Lib.WriteVector3(w,SpeedPast);

			w.Write((int)EcosphereGoing);
			w.Write((int)EcosphereWhere);
			w.Write((int)EcosphereMsg);
			w.Write((int)Ecolayer);

			Lib.WriteRotationMatrix(w, PostureMatrix);
		}

		// 最初に置くときの高さ指定

		protected void InitPositionY(lifPrimitives lifPrms) {
			// Places the object vertically when it is first set down. The heights at its spot are
			// fetched first, and Z is then chosen from EcosphereGoing and the habitat limits.
			mCore.mapHeightNormal(this);

			// Grm is the Z at which the hit box bottom touches the ground: with GroundHeight 1.0
			// and Bottom -0.05 it is 1.05. WatS puts the top at the water surface and WatB puts
			// the bottom there.
			float Grm = GroundHeight - Bottom;			//下への当たり判定の位置 PlayerはここにくるとShadowを出す
			float WatS = WaterHeight - Top;
			float WatB = WaterHeight - Bottom;
			// With Top 0.05, Bottom -0.05 and water at 1.0, WatS is 0.95. Gravity 0 gives 0.95 +
			// 0.1*1/2 = 1.0, a body half under water, while gravity 1 gives 0.95, fully submerged.
			float Lnd = WatS + (Top - Bottom) * (1 - lifPrms.orgPhysical.Gravity) / (2 - lifPrms.orgPhysical.Gravity);	// 陸に上がっているとき下端も抵抗がないようにする
			float Depth, Height, Brth;
			bool boolLanding = false;

			switch (EcosphereGoing) {

				case Ecosphere.Sky:	//空中なら生息空間の範囲内で初期化
					// Brth is the base height. Z is that base plus the mean of Depth and Height,
					// so HabitatLand limits of 0.2 and 0.4 place the object 0.3 above it. Without
					// limits it sits half of SkyHeight up.
					Depth = 0;						// 高さは差し引く値なので、下限と上限を問わずより大きい方が上下限として採用＝片方が有効指定なら他方は足し算の結果をなす
					Height = mCore.SkyHeight;
					if (WaterHeight < GroundHeight) Brth = mCore.SeaLevel;
					else							Brth = WatB;
					if (lifPrms.HabitatLand[0] != lifPrms.HabitatLand[1]) Depth = lifPrms.HabitatLand[1];	// 最大
					if (lifPrms.HabitatLand[2] != lifPrms.HabitatLand[3]) Height = lifPrms.HabitatLand[2];	// 最小
					mapPosition.Z = Brth + (Depth + Height) / 2;
					// Keeps a flying object at least half its length above ground contact.
					if (mapPosition.Z < Grm + mFullLength * 0.5f) mapPosition.Z = Grm + mFullLength * 0.5f;
					break;

				case Ecosphere.BottomWater:// 海底なら地面の高さに置く
					mapPosition.Z = Grm;
					boolLanding = true;
					break;

				case Ecosphere.Land:
				case Ecosphere.TopWater:// 海岸と海面なら海面の高さを基準に地面+海への緩衝遷移点
					mapPosition.Z = Lnd;

					if (mapPosition.Z <= Grm) {
						mapPosition.Z = Grm;
						boolLanding = true;
					}

					break;

				case Ecosphere.UnderWater:	// 海中なら生息空間の範囲内で初期化
					Depth = 0;
					// Height starts as the water column above ground contact. With WatS 0.95, Grm
					// 0.5 and HabitatSea limits 0.1 and 0.3, Depth becomes 0.1, Height becomes
					// 0.3, and Z = 0.95 - 0.2 = 0.75.
					Height = WatS - Grm;
					if (Height < 0)	 Height = 0;
					if (lifPrms.HabitatSea[0] != lifPrms.HabitatSea[1] && Height > lifPrms.HabitatSea[1])	Depth = lifPrms.HabitatSea[1];	// 最大
					if (lifPrms.HabitatSea[2] != lifPrms.HabitatSea[3] && Height > lifPrms.HabitatSea[2])	Height = lifPrms.HabitatSea[2];	// 最小
					mapPosition.Z = WatS - (Depth + Height) / 2;
					if (mapPosition.Z   <  Grm) {
						mapPosition.Z = Grm;
						boolLanding = true;
					}
					break;

				case Ecosphere.UnderGround: // 洞窟なら生息空間の範囲内で初期化
				case Ecosphere.UnderSeabed: // 海底洞窟なら生息空間の範囲内で初期化
					// Buried 0.8 of the length below ground contact.
					mapPosition.Z = Grm - mFullLength*0.8f;
					boolLanding = true;
					break;
			}
			// LandToWater must be set before GetEcosphere, which reads it.
			SetLandToWater(WatB, WatS);
			EcosphereWhere = GetEcosphere(boolLanding, Grm);

			// The 3D point is derived only after the final Z is known.
			plaPosition = mCore.mapLocationToPlanet(mapPosition);
		}

		/// <summary>
		/// Works out the ecosphere again for an object already placed, for example after loading:
		/// grounded objects are snapped to ground contact and the rest keep their height.
		/// </summary>
		public void InitEcosphereWhere(lifPrimitives lifPrms) {
			mCore.mapHeightNormal(this);

			float Grm = GroundHeight - Bottom;				//下への当たり判定の位置 PlayerはここにくるとShadowを出す
			float WatS = WaterHeight - Top;
			float WatB = WaterHeight - Bottom;
			bool boolLanding = false;

			// 地面に座っている時は、着地地点を変更する

			if (EcosphereWhere == Ecosphere.Land || EcosphereWhere == Ecosphere.BottomWater) {
				mapPosition.Z = Grm;
				boolLanding = true;
			}

			SetLandToWater(WatB, WatS);			// LandToWater=着陸前にLandToWaterを求める
			EcosphereWhere = GetEcosphere(boolLanding, Grm);

			if (mCore.hasMap) {
				plaPosition = mCore.mapLocationToPlanet(mapPosition);	// EcosphereWhereが計算できて..3D高さが判明してから
			} else {
				// Without a map, the height is used directly as the Y coordinate.
				plaPosition.Y = mapPosition.Z;
			}
		}

		/// <summary>
		/// Advances contact handling for one step and returns the resulting ecosphere. PastY is the
		/// height before the move, and StepTime 0 skips contact handling and returns the current
		/// ecosphere unchanged.
		/// </summary>
		public Ecosphere ForceCalc(float StepTime, Physical Physical, float PastY) {	// 経過時間

			float Grm = GroundHeight - Bottom;				//下への当たり判定の位置 PlayerはここにくるとShadowを出す
			float WatS = WaterHeight - Top;
			float WatB = WaterHeight - Bottom;
			bool boolLanding = false;

			if (StepTime != 0) {

				if (EcosphereWhere == Ecosphere.Land || EcosphereWhere == Ecosphere.BottomWater) {
					if (mapPosition.Z <= Grm) {
						// Vertical speed becomes the snap distance over the step time: PastY 1.0,
						// Grm 1.02 and a step of 0.5 give 0.04.
						Speed.Y = (Grm - PastY) / StepTime;
						mapPosition.Z = Grm;
						boolLanding = true;
					}
				} else if (EcosphereWhere == Ecosphere.UnderGround || EcosphereWhere == Ecosphere.UnderSeabed) {
					if (mapPosition.Z <= Grm) {
						boolLanding = true;
					}
				} else {
					Vector3 Velocity = Speed;

					// 水面越え……地中からの物理の忠実移動と、移動の過多によるとび出しの、見えにくい面倒なロジックは略
					if (!(WaterHeight < GroundHeight) && EcosphereWhere == Ecosphere.Sky && mapPosition.Z < WatB) {
						float f0 = 0;
						if (0 > Velocity.Y) {
							f0 = ( WatB - mapPosition.Z ) / -Velocity.Y;	// >0~1 どこかの割合でずっと空中になったときの、空中面との交点比率~交点で止められるまでの要する割合
							// With StepTime 1, a depth of 0.1 below WatB and Velocity.Y -0.4, f0
							// is 0.25, f1 is 0.75 and its square root about 0.866, which is the
							// weight of the new velocity against SpeedPast.
							float f1 = (StepTime - f0) / StepTime;			// 着水点~今位置の要する割合~その間空中速度で経過した時間の対空中比率 = 着水点~今位置の間の空中では移動済み
							if (f1 > 0)	f1 = (float) Math.Sqrt(f1);			// 二次の滑らかな変化になるように
							else {
								f1 = 0;
								f0 = StepTime;
							}
							Velocity = Vector3.Lerp(SpeedPast, Velocity, f1);
						}
						if (0.0f >= Velocity.Y) {							// 空中では>0で上昇
							// LandToWater is set to 0 before the drag is taken, so ResistPowCol
							// uses the water multiplier of 12.
							LandToWater = 0;
							Velocity += ResistPowCol(-Velocity, Physical.Resist);
							mapPosition.Z = (WatB + Velocity.Y * f0 - 0.001f * mFullLength);	// 交点からの着水の初速と時間から鏡像位置への降り際の瞬きを再計算
						} else {
							mapPosition.Z = (WatB - 0.001f*mFullLength);	// 上昇中に空中面と交点=着水は瞬きし接水面に目立たないように移動させる（EcosphereWhere != Ecosphere.Skyのときは次の計算ブロックで修正される）
						}
					}

					// Ground hit. The code works out the share of the step that was spent before
					// contact, blends the velocity from SpeedPast in the same way, and mirrors it
					// about GroundNormal.
					if (mapPosition.Z < Grm) {
						boolLanding = true;
						float f0 = 0;

						//  地面反射……地上からの忠実移動と、移動の過多によるとび出しは…略
						if (Velocity.Y < 0.0f) {
							f0 = (Grm - mapPosition.Z) / -Velocity.Y;		// >0~1 どこかの割合でずっと空中になったときの、着陸点との交点比率 
							float f1 = (StepTime - f0) / StepTime;			//着陸点~今位置の要する割合~その間空中速度で経過した時間の空中比率 = 着陸点~今位置の間の空中では移動済み
							if (f1 > 0)	f1 = (float)Math.Sqrt(f1);			//二次の滑らかな変化に
							else {
								f1 = 0;
								f0 = StepTime;
							}
							Velocity = Vector3.Lerp(SpeedPast, Velocity, f1);
							float a = Vector3.Dot(GroundNormal, -Velocity);
							// The part of the velocity pointing into the ground is reversed. With
							// normal (0,1,0) and velocity (1,-2,0), a is 2 and the result is
							// (1,2,0); elasticity 0.5 then gives (0.5,1,0).
							if (0 < a)	Velocity = Velocity + 2*a*GroundNormal;
							Velocity.Scale(Physical.Elasticity);					//方向変化されたVelocityと弾力から速度ベクトルを求め
						}
						mapPosition.Z = Grm;						//着地点に乗っているように
						// A bouncing object is lifted by the distance it would rise in the time
						// measured by f0.
						if (Velocity.Y > 0) mapPosition.Z = (mapPosition.Z + Velocity.Y * f0); //で鏡像位置を力飲みで再計算
						Speed = Velocity;	//反射したSpeedからプレイヤは移動するので
					}
				}

				// Stored for the blending in the next step.
				SpeedPast = Speed;
			}

			// 陸海判定と行く場所により接水面・接陸面への接地でわずかな反射や大きな反射+ズレがあり、
			// 行った後で接水面・接陸面に奇麗に立たせる処理もする必要（通常の地面と地中は bInitで立ってない処理がある）
			// 海面と空は通常 sngWaterHeight<sngGroundHeightで最大高さは埋まっている..海面=0の気体層の惑星がある場合は別の地表面指定にする

			SetLandToWater(WatB, WatS);

			StreamCal();
			AddedStream();

			// Drag pulls Speed toward the scaled wind or current velocity; if Resist is 0, no
			// stream force is applied at all.
			if (Physical.Resist != 0)	Force = ResistPowCol(Vector3.Subtract(Vector3.Scale((StreamSpeed + AddStreamSpeed),mCore.MeterScale), Speed) , Physical.Resist);
			else		 					Force = new Vector3(0, 0, 0);

			if (StepTime != 0) {
				return GetEcosphere(boolLanding, Grm);
			} else return EcosphereWhere;
		}

		/// <summary>
		/// The air share decides first: 1 gives Sky, 0 gives UnderWater and anything between gives
		/// TopWater. Landing then overrides this with a ground kind.
		/// </summary>
		protected Ecosphere GetEcosphere(bool boolLanding, float BottomPoint) {
			Ecosphere res;

			if (LandToWater == 1)	res = Ecosphere.Sky;
			else if (LandToWater == 0)	 res = Ecosphere.UnderWater;
			else					res = Ecosphere.TopWater;

			// 着陸・・・sngWaterBottomの判定より以前にセット
			if (boolLanding) {
				// Below ground contact, or heading underground, the object is classed as under
				// ground (dry spot) or under the sea bed, and its Force is cleared.
				if (mapPosition.Z < BottomPoint || EcosphereGoing == Ecosphere.UnderGround || EcosphereGoing == Ecosphere.UnderSeabed) {
					if (WaterHeight < GroundHeight) res = Ecosphere.UnderGround;
					else							res = Ecosphere.UnderSeabed;
					Force = new Vector3(0, 0, 0);

				} else if (this.LandToWater > 0) {
					res = Ecosphere.Land;
				} else {
					res = Ecosphere.BottomWater;
				}
			}
			return res;
		}

		/// <summary>
		/// The two bounds are WatB and WatS, which are Top - Bottom apart, so t runs from 0 to 1. A
		/// point a quarter of the way up gives -2*0.015625 + 3*0.0625 = 0.15625.
		/// </summary>
		private void SetLandToWater(float WaterBottomPoint,float WaterTopPoint ) {
			if (WaterHeight < GroundHeight) {
				LandToWater = 1;
			} else if (mapPosition.Z > WaterBottomPoint) {
				LandToWater = 1;
			} else if (mapPosition.Z > WaterTopPoint) {
				LandToWater = (mapPosition.Z - WaterTopPoint) / (Top - Bottom);
				LandToWater = (float) (-2 * Math.Pow(LandToWater, 3) + 3 * Math.Pow(LandToWater, 2));
			} else {
				LandToWater = 0;
			}
		}

		// 行った後でEcosphereWherGoing-GetEcosphere(GroundHeight,WaterStart);して
		// 到着した位置のEcosphereWhereをチェックして・・・前復帰コマンドのを応用するのは前のmodのユーザーの動作でUpdateしてなかったらバグる
		public Lib.owlMsg MessageCheck(Ecosphere ReqEcosphereWhere) {
			Lib.owlMsg res = Lib.owlMsg.COMMAND_NOT_FOUND;
			if (EcosphereWhere == ReqEcosphereWhere) {
				if (EcosphereMsg != ReqEcosphereWhere) res = Lib.owlMsg.WHERECHANGED;
				EcosphereMsg = ReqEcosphereWhere;
			}
			//一つ前の位置を記憶して判定したEcosphereWhereGoingが単なる速度変化とかの場合プレイヤが動けないこともある
			EcosphereWhere = ReqEcosphereWhere;
			return res;
		}

		// Contourの曲面では板ポリと異なってべき乗して絶対値にしないと減速に逆行する場合がある
		private Vector3 ResistPowCol(Vector3 vctTotal, float ResistPow) {
			// The factor grows with the square of speed relative to length and is twelve times
			// stronger in water. At zero speed, in water with Resist 1, it is 0.0001*12 = 0.0012,
			// and ResistDown then moves from 1 to 0.5006.
			float f0 = vctTotal.Length()*0.02f / mFullLength + 0.01f;
			f0 *= f0 * ResistPow * (1 * LandToWater + 12 * (1 - LandToWater));
			if (f0 > 1) f0 = 1;
			ResistDown = (ResistDown + f0) * 0.5f;
			return Vector3.Scale(vctTotal, ResistDown);
		}

		public Vector3 PlaceUp {
			get {
				// On a sphere, up is the direction from the centre; otherwise it is the second row
				// of mtxLatitude.
				if (mCore.boolSphere) return Vector3.Normalize(plaPosition);
				else return new Vector3(mCore.mtxLatitude.M21, mCore.mtxLatitude.M22, mCore.mtxLatitude.M23);
			}
		}

		public Quaternion PlaceQuaternion {
			get {
				// On a sphere, turns about Y by the longitude angle atan2(X, Z) and combines this
				// with Lib.ParallelQuaternion of the Y axis and the local up; otherwise the
				// mtxLatitude rotation is returned with its components reordered.
				if (mCore.boolSphere) {
					float sngRadW = (float) Math.Atan2(plaPosition.X, plaPosition.Z);
					return Quaternion.RotationAxis(new Vector3(0, 1, 0), sngRadW) * Lib.ParallelQuaternion(new Vector3(0, 1, 0), Vector3.Normalize(plaPosition));
				}
				Quaternion Qt = Quaternion.RotationMatrix(mCore.mtxLatitude);
				return new Quaternion(Qt.Z, Qt.W, Qt.X, Qt.Y);
			}
		}

		public Matrix PlaceMatrix {
			get {
				if (mCore.boolSphere) {
					float sngRadW = (float) Math.Atan2(plaPosition.X, plaPosition.Z);
					// For points with Y of 0 or more, half a turn is added to the yaw.
					if (plaPosition.Y >= 0) return Matrix.RotationAxis(new Vector3(0, 1, 0), (float) (sngRadW + Math.PI)) * Lib.ParallelMatrix(new Vector3(0, 1, 0), Vector3.Normalize(plaPosition));
					return Matrix.RotationAxis(new Vector3(0, 1, 0), sngRadW) * Lib.ParallelMatrix(new Vector3(0, 1, 0), Vector3.Normalize(plaPosition));
				}
				return mCore.mtxLatitude;
			}
		}

		/// <summary>
		/// Turns mtxWay about the axis across its Y row and PlaceUp by sngRatio times the angle
		/// between them. If the axis is zero or Acos gives NaN, it returns mtxWay unchanged.
		/// </summary>
		internal Matrix WayIdentity(Matrix mtxWay, float sngRatio) {
			Vector3 Way = new Vector3(mtxWay.M21, mtxWay.M22, mtxWay.M23);
			Vector3 Nor = Vector3.Cross(PlaceUp, Way);
			float f0 = (float) Math.Acos(Vector3.Dot(PlaceUp, Way));
			if (float.IsNaN(Nor.X) || float.IsNaN(f0) || Nor == new Vector3(0, 0, 0)) return mtxWay;				// 表示$%$?
			mtxWay *= Matrix.RotationAxis(Nor, -f0 * sngRatio);
			return mtxWay;
		}

		/// <summary>
		/// Returns the same rotation WayIdentity would apply, as a quaternion, or Identity when the
		/// guard trips.
		/// </summary>
		internal Quaternion QuatIdentity(Matrix mtxWay, float sngRatio) {
			Vector3 Way = new Vector3(mtxWay.M21, mtxWay.M22, mtxWay.M23);
			Vector3 Nor = Vector3.Cross(PlaceUp, Way);
			float f0 = (float) Math.Acos(Vector3.Dot(PlaceUp, Way));
			if (float.IsNaN(Nor.X) || float.IsNaN(f0) || Nor == new Vector3(0, 0, 0)) return Quaternion.Identity;	// 表示$%$?
			return Quaternion.RotationAxis(Nor, -f0 * sngRatio);
		}

		/// <summary>
		/// Takes GroundNormal into the world frame and drops its part along the Z row, so the turn
		/// only changes the tilt around that axis. The cosine is divided by the length of UpTan.
		/// </summary>
		internal Matrix WayIdentityNormal(Matrix mtxWay, float sngRatio) {
			Vector3 UpWay = Vector3.TransformNormal(GroundNormal, this.PosMatrix);
			Vector3 AxisZ = new Vector3(mtxWay.M31, mtxWay.M32, mtxWay.M33);
			Vector3 AxisY = new Vector3(mtxWay.M21, mtxWay.M22, mtxWay.M23);
			Vector3 UpTan = UpWay - Vector3.Dot(UpWay, AxisZ) * AxisZ;
			Vector3 Nor = Vector3.Cross(UpTan, AxisY);
			float f0 = (float) Math.Acos(Vector3.Dot(UpTan, AxisY) / Vector3.Length(UpTan));
			if (float.IsNaN(Nor.X) || float.IsNaN(f0) || Nor == new Vector3(0, 0, 0)) return mtxWay;				// 表示$%$?
			mtxWay *= Matrix.RotationAxis(Nor, -f0 * sngRatio);
			return mtxWay;
		}

		/// <summary>
		/// Same as WayIdentityNormal, but uses PlaceUp and drops its part along the X row.
		/// </summary>
		internal Matrix WayIdentityUp(Matrix mtxWay, float sngRatio) {
			Vector3 AxisX = new Vector3(mtxWay.M11, mtxWay.M12, mtxWay.M13);
			Vector3 AxisY = new Vector3(mtxWay.M21, mtxWay.M22, mtxWay.M23);
			Vector3 UpTan = PlaceUp - Vector3.Dot(PlaceUp, AxisX) * AxisX;
			Vector3 Nor = Vector3.Cross(UpTan, AxisY);
			float f0 = (float) Math.Acos(Vector3.Dot(UpTan, AxisY) / Vector3.Length(UpTan));
			if (float.IsNaN(Nor.X) || float.IsNaN(f0) || Nor == new Vector3(0, 0, 0)) return mtxWay;				// 表示$%$?
			mtxWay *= Matrix.RotationAxis(Nor, -f0 * sngRatio);
			return mtxWay;
		}

		public void FallForceCal(float sngGravity) {
			// In full air the balance point f is 0.0012, falling linearly above half of SkyHeight:
			// it is 0.0006 at SkyHeight and 0 at 1.5 times SkyHeight. Gravity 0.0062 against f
			// 0.0012 gives -0.5 times Gforce.
			if (LandToWater == 1) {
				float f = 0.0012f;
				if (this.mapPosition.Z >= mCore.SkyHeight * 0.5f) f = 0.0012f * (mCore.SkyHeight * 1.5f - this.mapPosition.Z) / mCore.SkyHeight;
				if (sngGravity > f + 0.01f) {
					FallForce =  - mCore.Gforce;									// 非常に重いとき
				} else if (sngGravity > f) {
					FallForce = -mCore.Gforce * (sngGravity - f) / 0.01f;				// やや重いとき
				} else if (sngGravity < f) {
					FallForce = mCore.Gforce * (f - sngGravity) / 0.01f;				// 軽いとき
				} else {
					FallForce = 0;												// 天界の標準
				}
			} else {
				// Fully under water (LandToWater 0) this is +Gforce*(1-g), so gravity 0.3 pushes
				// up with 0.7 times Gforce.
				FallForce =  - mCore.Gforce * (LandToWater*sngGravity - (1 - LandToWater)*(1 - sngGravity));			// 海面を境に浮力増大
			}
		}

		// 着地時に判定=重力を適用しない・着地点の法線が分かった時の参照
		public void GravityForce(float StepTime, float sngCling) {
			// Force is in the local frame; AnimationForce turns it to world axes.
			if (EcosphereWhere == Ecosphere.UnderGround || EcosphereWhere == Ecosphere.UnderSeabed) {
				Force = new Vector3(0, 0, 0);
			} else {
				float f0 = FallForce * StepTime;
				if (EcosphereWhere == Ecosphere.Land || EcosphereWhere == Ecosphere.BottomWater) {
					Force += new Vector3(GroundNormal.X * -f0, GroundNormal.Y * f0, GroundNormal.Z * -f0);
					if (sngCling > 0 && (EcosphereWhere == Ecosphere.Land || EcosphereWhere == Ecosphere.BottomWater)) {
						// Cling adds an extra downward pull, scaled by MeterScale, for objects on
						// the ground.
						Force.Y = Force.Y - sngCling * mCore.MeterScale;
					}
				} else {
					Force += new Vector3(0, f0, 0);
				}

			}
		}

		// フォース合成し回転移動移動の速度ベクトルを求めアニメーション
		public void AnimationForce(float StepTime, Physical Physical) {

			// On the ground, Speed is taken into the local frame so friction can work on its
			// horizontal part, then turned back.
			if (EcosphereWhere == Ecosphere.Land || EcosphereWhere == Ecosphere.BottomWater) {
				Speed = Vector3.TransformNormal(Speed, PosMatrixInv);
				Speed += Force;
				StopFrictionObject(Physical.StopFriction, Physical.Friction);
				Speed = Vector3.TransformNormal(Speed, PosMatrix);
			} else {
				Speed += Vector3.TransformNormal(Force, PosMatrix);
			}
		}

		/// <summary>
		/// Reads the wind or water flow of the map chip under the object, blended by LandToWater,
		/// with the map's second axis turned into negative Z. Without a map, StreamSpeed keeps its
		/// last value.
		/// </summary>
		private void StreamCal() {
			if (mCore.hasMap) {
				int chipX = (int) (Math.Round(mapPosition.X * mCore.FaceWidth));
				int chipY = (int) (Math.Round(mapPosition.Y * mCore.FaceWidth));

				if (LandToWater >= 1) {
					Vector2 Downhill = mCore.Map[mapPosition.No].ConnectCell(chipX, chipY).windStream;
					StreamSpeed = new Vector3(Downhill.X * mCore.WindPower, 0, -Downhill.Y * mCore.WindPower);
				} else if (LandToWater <= 0) {
					Vector2 Downhill = mCore.Map[mapPosition.No].ConnectCell(chipX, chipY).watStream;
					StreamSpeed = new Vector3(Downhill.X * mCore.StreamPower, 0, -Downhill.Y * mCore.StreamPower);
				} else {
					Vector2 DownhillLand = mCore.Map[mapPosition.No].ConnectCell(chipX, chipY).windStream;
					Vector2 DownhillWater = mCore.Map[mapPosition.No].ConnectCell(chipX, chipY).watStream;
					StreamSpeed = new Vector3(DownhillLand.X * mCore.WindPower * LandToWater + DownhillWater.X * mCore.StreamPower * (1 - LandToWater), 0, -DownhillLand.Y * mCore.WindPower * LandToWater - DownhillWater.Y * mCore.StreamPower * (1 - LandToWater));
				}

				if (mCore.boolSphere) {
					// Chips with X above Y use the mirrored chip index and a flipped vector.
					if (chipX > chipY) {
						StreamSpeed = Vector3.TransformNormal(new Vector3( - StreamSpeed.X, StreamSpeed.Y, -StreamSpeed.Z), mCore.matSwelling[mCore.FaceWidth - chipX, mCore.FaceWidth - chipY]
							* mCore.Map[mapPosition.No].mtxTile(false));				// 対角線下は対角線上のチップの回転-マッピング
					} else {
						StreamSpeed = Vector3.TransformNormal(StreamSpeed, mCore.matSwelling[chipX, chipY]
							* mCore.Map[mapPosition.No].mtxTile(true));						// オプションで面の境界部の法線を急激に変えない回転テクスチャ処理
					}
					StreamSpeed = Vector3.TransformNormal(StreamSpeed, PosMatrixInv);
				}
			}
		}

		// 海面と接陸面で海側流と陸側風を混ぜる場合はオプション、陸と陸海では風栗と、風栗と海流を指定する
		private void AddedStream() {
			// Adds the optional global wind or current, sampled at the position in metres. If only
			// one is enabled in the mixed zone, it is scaled by its own share.
			Vector3 AddStrSpd = new Vector3(0, 0, 0);
			if (LandToWater >= 1) {
				if (mCore.AddedWind.Enabled)
					AddStrSpd = mCore.AddedWind.WindVector(Vector3.Scale(plaPosition,1/mCore.MeterScale));
			} else if (LandToWater <= 0) {
				if (mCore.AddedStream.Enabled)
					AddStrSpd = mCore.AddedStream.WindVector(Vector3.Scale(plaPosition,1/mCore.MeterScale));
			} else {
				Vector3 LndWnd = new Vector3(0, 0, 0);
				Vector3 WatWnd = new Vector3(0, 0, 0);
				if (mCore.AddedWind.Enabled) LndWnd = mCore.AddedWind.WindVector(Vector3.Scale(plaPosition,1/mCore.MeterScale));
				if (mCore.AddedStream.Enabled) WatWnd = mCore.AddedStream.WindVector(Vector3.Scale(plaPosition,1/mCore.MeterScale));

				if (mCore.AddedWind.Enabled && mCore.AddedStream.Enabled)
					AddStrSpd = Vector3.Lerp(WatWnd , LndWnd , LandToWater);
				else if (mCore.AddedWind.Enabled) AddStrSpd = Vector3.Scale(LndWnd , LandToWater);
				else AddStrSpd = Vector3.Scale(WatWnd , 1 - LandToWater);
			}
			AddStreamSpeed = Vector3.TransformNormal(AddStrSpd , PosMatrixInv);
			// Vertical part removed after the change to the local frame, so the flow only pushes
			// horizontally.
			AddStreamSpeed.Y = 0;
		}

		/// <summary>
		/// Does the same drag as ForceCalc without any contact handling, using the LandToWater left
		/// by the last call.
		/// </summary>
		public void ForceCal(Physical Physical) {
			StreamCal();					// 各loopだが、clsPositionだけになっているので、着陸予定前に緩衝をなめらかに変化する是正処理は無用になったかもしれない
			AddedStream();					// 同左だが回転脚カムチャツカのハイパースポットの励磁率を是正するモード

			if (Physical.Resist != 0)	Force = ResistPowCol(Vector3.Subtract(Vector3.Scale((StreamSpeed + AddStreamSpeed),mCore.MeterScale), Speed) , Physical.Resist);
			else						Force = new Vector3(0, 0, 0);
		}

		internal void StopFrictionMove(float sngStopFriction, float sngFriction) {		// lifregにも似て残っているがメモリ袈裟をしていない

			// Static friction on Force. Force (3,-2,4) with stop 2 and friction 1 gives Weight 4
			// and f0 5; since 5 is not below 4, the horizontal part is scaled by (5-2)/5 = 0.6 to
			// (1.8,-2,2.4).
			float Weight = sngStopFriction * -Force.Y;
			if (Weight > 0) {
				float f0 = (float) Math.Sqrt(Force.X * Force.X + Force.Z * Force.Z);
				if (f0 != 0) {
					if (f0 < Weight) {
						Force.X = 0;
						Force.Z = 0;
					} else {
						f0 = (f0 - sngFriction * -Force.Y) / f0;
						Force.X = Force.X * f0;
						Force.Z = Force.Z * f0;
					}
				}
			}
		}

		internal void StopFrictionObject(float sngStopFriction, float sngFriction) {		// lifregにも似て残っているがメモリ袈裟をしていない

			// Same rule applied to the local Speed, where a negative Y means pressing into the
			// ground; with no downward speed nothing is done.
			float Weight = sngStopFriction * -Speed.Y;
			if (Weight > 0) {
				float f0 = (float) Math.Sqrt(Speed.X * Speed.X + Speed.Z * Speed.Z);
				if (f0 != 0) {
					if (f0 < Weight) {
						Speed.X = 0;
						Speed.Z = 0;
					} else {
						f0 = (f0 - sngFriction * -Speed.Y) / f0;
						Speed.X = Speed.X * f0;
						Speed.Z = Speed.Z * f0;
					}
				}
			}
		}
	}
}
