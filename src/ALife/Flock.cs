/*
 * Computes each tick's steering for every living Life by running the shared sphere-pack factory's
 * range test and collecting neighbours through callbacks. Each search method subscribes one
 * callback to mALife.Factory.RangeCallbackEvent, sets the shared working fields (mBoidI,
 * mBoidCount, the mDes distances), runs RangeTest, reads what the callback gathered, then
 * unsubscribes. Because that working state is shared, one call must finish before the next begins.
 * Update makes three passes over all models: resetting state and summing flock centres, a range
 * test per boid that blends vectors into vecResult, and publishing BiggestLife into lifBiggest.
 * AddSearch, RemoveSearch and CollisionTest reuse the same mechanism for spawn checks, lookup by
 * model ID and overlap push-out.
 */
using System;
using System.Collections.Generic;

using Microsoft.DirectX;

namespace Planet.ALife
{
	internal class clsFlock
	{
		//* 引数（変数）
		private	clsALife				mALife	;

		//* 作業用変数
		private	clsLife				mBoidI	;			//* 処理中の Life オブジェクトへの参照
		/// <summary>
		/// Set per boid in Update to egySensorDist × Radius × 2, e.g. 3 × 0.5 × 2 = 3;
		/// FlockCallback uses it as the reach of separation.
		/// </summary>
		private	float					mSensorDist;		//* 障害物感知距離
		/// <summary>
		/// Reused by each search: visible same-flock neighbours in Update, similar-sized lives in
		/// AddSearch, and every Life reported in CollisionTest.
		/// </summary>
		private	int					mBoidCount	;		//* 障害物カウンタ
		private	float					mDesRelative;		//* 最も近い同種の距離
		private	float					mDesFriend	;		//* 最も近い異種の距離
		private	float					mDesEnemy	;		//* 最も近い捕食種の距離
		private	float					mDesPrey	;		//* 最も近い餌食の距離
		/// <summary>
		/// Holds a squared length, unlike the other mDes fields, because every food comparison uses
		/// LengthSq or sngDistance squared.
		/// </summary>
		private	float					mDesFood	;		//* 最も近い餌の距離
		private	float					mDesNearest	;		//* 最も近い Life の距離
		private	float					mRadSmallest;		//* 最も小さい Life の半径
		private	int					mModelID;			//* 探索する MODELID
		/// <summary>
		/// These three are CollisionTest's centre, radius and running sum, read and written by
		/// CollisionCallback.
		/// </summary>
		private	Vector3				mvctCollision;		//* 衝突したときのベクトル
		private	Vector3				mvctCenter	;		//* 衝突チェックに使用する中心位置
		private	float					msngRadius	;		//* 衝突チェックに使用する半径

		//* Flocking の難易度調整のための定数
		private	 const	float	mcChaseAdjust		= 0.2f    ;		//* 追跡操作のベクトル調整用定数

		//* 衝突判定用コレクション
		private class FlockIDCollection :	System.Collections.DictionaryBase {
			/// <summary>
			/// Running sum of centres and how many were added for one FlockID.
			/// </summary>
			private class Position {
				public	Vector3	Vec	;
				public	int		Num	;
			}
			//* 読み取り・書込・削除用
			public	void Add(int FlockID,Vector3 Center) {
				Position pos = new Position();
				// Position is a class, so the cast yields the stored object and Vec.Add changes
				// the stored sum in place.
				if (base.Dictionary.Contains(FlockID)) {
					((Position)base.Dictionary[FlockID]).Vec.Add(Center);
				} else {
					pos.Vec = Center;
					base.Dictionary.Add(FlockID,pos);
				}
				((Position)base.Dictionary[FlockID]).Num++;
				return;
			}
			/// <summary>
			/// Turns each sum into a mean. It must run exactly once after all Add calls and before
			/// Average, since a second call would divide again; e.g. centres (0,0,0) and (2,4,0)
			/// sum to (2,4,0) with Num 2, giving (1,2,0).
			/// </summary>
			public void Update() {
				foreach (Position p in base.Dictionary.Values) {
					p.Vec.Scale(1f/p.Num);
				}
				return;
			}
			//* この key の Position コレクションを返す
			public Vector3 Average(int FlockID) {
				// Returns the stored mean; Update asks only for flocks of living boids, which the
				// first pass has added.
				return ((Position)base.Dictionary[FlockID]).Vec;
			}
		}
		/// <summary>
		/// Cleared and refilled on every Update.
		/// </summary>
		FlockIDCollection aveCol = new FlockIDCollection();

		//* コンストラクタ
		public clsFlock(clsALife ALife) {
			mALife = ALife;
		}// end public clsFlock(clsALife ALife) {

		//* スレッドで呼出される個体群の Flock パラメータ変更メソッド
		public void Update(SortedList<int,lifPrimitives> colModel) {
			//* 球同士の衝突判定ツリー化による高速化したアルゴリズムから、緻密な計算を行う処理を呼出すよう指定
			mALife.Factory.boolSphereDemo = false;
			//* コールバック領域を明示してルーチンをハンドラの実行リストへ登録
			mALife.Factory.RangeCallbackEvent += new SpherePackFactory.RangeCallbackHandler(FlockCallback);
			//* 群れの中心位置変数を初期化
			aveCol.Clear();
			//* すべてのモデル、すべての個体で以下の処理を行なう
			foreach (lifPrimitives model in colModel.Values) {
				foreach (clsLife lf1 in model.colLife.Values) {
					//* 群れの中心位置の計算（自分と味方の個体の位置情報をプラス）
					lf1.BiggestLife = null;
					if (lf1.boolLife) {
						aveCol.Add(lf1.FlockID,lf1.Center);
						if (lf1.intEnemyCount != 0) {	//* 敵の平均位置を求めて Escape ど動作補正を行う（自分と投げたい）が敵に囲まれてることを考慮して補正ベクトルは自分と敵の重心から計算してる）
							// The enemy count and sum were gathered by FlockCallback during the
							// previous Update, so escape reacts to last tick's threats; e.g.
							// enemies at (4,0,0) and (0,4,0) give a mean of (2,2,0). Resetting
							// them lets this tick's callbacks start from zero.
							lf1.vecEscape = lf1.vecEnemySum * (1f/lf1.intEnemyCount);
							lf1.intEnemyCount = 0;
							lf1.vecEnemySum = new Vector3(0,0,0);
						} else {
							lf1.vecEscape = new Vector3(0,0,0);
						}
					} else {
						// Non-living lives start from zero vecAvoid; during the second pass
						// FlockCallback accumulates into it the opposite of each boid's push.
						lf1.vecAvoid = new Vector3(0,0,0);
						lf1.vecEscape = new Vector3(0,0,0);
					}
				}
			}
			// Sums become means here, before any Average call in the second pass.
			aveCol.Update();
			//* すべてのモデル、すべての個体で以下の処理を行なう
			foreach (lifPrimitives model in colModel.Values) {
				foreach (clsLife lf1 in model.colLife.Values) {
					if (lf1.boolLife) {	//* 生物は以下のように Flock してやる必要がある
						//* 基準となる Life
						mBoidI = lf1;
						//* Flock や障害物感知用著名関数初期化
						mBoidCount = 0;
						mBoidI.vecCohesion	= new Vector3(0,0,0);
						// Alignment starts from the boid's own speed, which is why it is later
						// divided by mBoidCount + 1, while cohesion starts empty and divides by
						// mBoidCount.
						mBoidI.vecAlign		= mBoidI.Speed;
						//* Boid が最大限に見渡せる距離を計算
						mSensorDist = mBoidI.egySensorDist * mBoidI.Radius * 2;
						mBoidI.vecSeparate	= new Vector3(0,0,0);
						mBoidI.vecAvoid		= new Vector3(0,0,0);
						mBoidI.lifRelative.Clear();
						mBoidI.lifFriend.Clear();
						mBoidI.lifEnemy.Clear();
						mBoidI.lifTarget.Clear();
						mDesRelative = float.MaxValue;
						mDesFriend = float.MaxValue;
						mDesEnemy = float.MaxValue;
						mDesPrey = float.MaxValue;
						mBoidI.lifFood.Clear();
						mDesFood = float.MaxValue;
						mBoidI.lifSmallest.Clear();
						mRadSmallest = float.MaxValue;
						mBoidI.lifNearest.Clear();
						mDesNearest = float.MaxValue;
						//* Boid の周囲を調査
						mALife.Factory.RangeTest(mBoidI.Center,mSensorDist);
						//* 近くに個体が居た場合には標的への通知を更新する
						if (mBoidCount > 0) {
							// Example: own speed (1,0,0) plus neighbours (0,1,0) and (1,1,0) sum
							// to (2,2,0), divided by 3.
							mBoidI.vecAlign.Scale( 1f/(float)(mBoidCount+1));
							mBoidI.vecCohesion.Scale(1f/(float)(mBoidCount  ));
						}
						mBoidI.setSendRelative(Lib.owlMsg.COMMAND_NOT_FOUND);
						mBoidI.setSendFriend(Lib.owlMsg.COMMAND_NOT_FOUND);
						mBoidI.setSendEnemy(Lib.owlMsg.COMMAND_NOT_FOUND);
						mBoidI.setSendTarget(Lib.owlMsg.COMMAND_NOT_FOUND);
						mBoidI.setSendFood(Lib.owlMsg.COMMAND_NOT_FOUND);
						//* 統一感を出すための番組に入り込んだり抜け出したりするような動作
						mBoidI.vecUnity = Vector3.Normalize(aveCol.Average(mBoidI.FlockID) - mBoidI.Center);
						//* 逃亡操作を入れて捕食者から逃げる
						if (mBoidI.vecEscape != new Vector3(0,0,0)) {
							// Points from the mean enemy position towards the boid, i.e. away from
							// the threats, with length FullLength × egySensorDist.
							mBoidI.vecEscape = Vector3.Normalize(mBoidI.plaPosition - mBoidI.vecEscape) * mBoidI.FullLength *mBoidI.egySensorDist;
						}
						//* 標的操作（縄張りを守る、異性にアピールする）
						mBoidI.vecTerritory = mBoidI.TerritoryCalc();
						mBoidI.vecCharm     = mBoidI.CharmCalc();
						//* 水平維持の作動を行う（Accelerator が Speed に比例するようだ…）
						mBoidI.vecAltitude = mBoidI.AltitudeCalc(mBoidI.Speed);
						//* Flock の効き具合＝速度で割ってやらんと速度に比例して恐れたり流されたりするようになってしまう？が…
						float len = System.Math.Abs(mBoidI.Accelerator);
						//* 停止中の操作が不安定なのでその対策…というか戦車形だとそもそも不安定　キャタピラが必要だな
						if (len < 0.1f) {
							// The 0.1 floor keeps every steering vector scaled by len from
							// collapsing to zero when Accelerator is near zero.
							len = 0.1f;
						}
						//* Boid 個体の操作ベクトル計算終了
						if (mBoidCount > 0) {
							// Turns the mean neighbour position into an offset from this boid
							// towards it; done only when neighbours were seen, since the mean
							// exists only then.
							mBoidI.vecCohesion = mBoidI.vecCohesion - mBoidI.plaPosition;
							mBoidI.vecCohesion.Scale(len);
						}
						//* 各ベクトルの属性度・速度への比例によるスケーリング
						mBoidI.vecSeparate.Scale(len);
						mBoidI.vecUnity.Scale(len);
						mBoidI.vecTerritory.Scale(len);
						mBoidI.vecCharm.Scale(len);
						mBoidI.vecHabitat.Scale(len);
						mBoidI.vecAltitude.Scale(len);
						mBoidI.vecClimbFlat.Scale(len);
						mBoidI.vecClimbSteep.Scale(len);
						//* モデリングデータに読込まれた操作情報による比例
						Vector3 vctMove = new Vector3(0,0,0);
						// Non-flocking lives ignore neighbours and steer only along their current
						// speed times egyAlignment.
						if (mBoidI.boolFlock) {
							vctMove = Vector3.Scale(mBoidI.vecAlign	 ,mBoidI.egyAlignment	);
							if (mBoidCount > 0) {
								vctMove.Add(Vector3.Scale(mBoidI.vecCohesion ,mBoidI.egyCohesion	));
							}
							vctMove.Add(Vector3.Scale(mBoidI.vecSeparate,mBoidI.egySeparation));
							vctMove.Add(Vector3.Scale(mBoidI.vecUnity	 ,mBoidI.egyUnity		));
							vctMove.Add(Vector3.Scale(mBoidI.vecEscape	 ,mBoidI.egyEscape	    ));
							vctMove.Add(mBoidI.vecTerritory);
							vctMove.Add(mBoidI.vecCharm);
						} else {
							vctMove = Vector3.Scale(mBoidI.Speed,mBoidI.egyAlignment);
						}
						//* habitat の前進度評価
						len = mBoidI.vecHabitat.Length();
						if (len != 0) {
							// Habitat takes a share that damps the rest: with |vctMove| 3 and
							// |vecHabitat| 1 the weight is 1 - 1/4 = 0.75, so the other steering
							// shrinks to length 2.25 before vecHabitat is added.
							len = 1 - len / (vctMove.Length() + len);
							vctMove = vctMove * len + mBoidI.vecHabitat;
						}
						//* 水平維持操作を加える
						vctMove.Add(mBoidI.vecAltitude);
						//* 登坂制御操作
						if (mBoidI.egyClimb != 0) {
							// A negative egyClimb selects vecClimbFlat with weight -egyClimb; zero
							// adds no climbing term.
							if (mBoidI.egyClimb < 0) {	//* 平地指向
								vctMove.Add(Vector3.Scale(mBoidI.vecClimbFlat	,-1*mBoidI.egyClimb));
							} else {							//* 坂道指向
								vctMove.Add(Vector3.Scale(mBoidI.vecClimbSteep	,mBoidI.egyClimb));
							}
						}
						//* 操作優先度に基づくベクトルを加算後代入
						mBoidI.vecResult = vctMove;
					}
				}// end foreach clsLife lf1 in model.colLife.Values
			}
			//* コールバック領域を明示してルーチンをハンドラ実行リストから解除
			mALife.Factory.RangeCallbackEvent -= new SpherePackFactory.RangeCallbackHandler(FlockCallback);

			//* 集計したサマリー情報から、頂点見立て情報が変更された個体に通知
			foreach (lifPrimitives model in colModel.Values) {
				foreach (clsLife lf1 in model.colLife.Values) {
					// Runs only after every boid has had its range test, because any later boid's
					// scan can still change BiggestLife.
					if (lf1.BiggestLife == null) {
						lf1.lifBiggest.Clear();
					} else {
						lf1.lifBiggest.SetID(lf1.BiggestLife);
					}
				}
			}
		}// end public void Update()

		//* 生誕によって個体を増やす時の「ぶつかるよってメッセージ」取りに行きに使う（返値でも返す方法があります）
		internal bool AddSearch(clsLife newLife) {
			//* 球同士の衝突判定ツリー化による高速化したアルゴリズムから、緻密な計算を行う処理を呼出すよう指定
			mALife.Factory.boolSphereDemo = false;
			//* コールバック領域を明示してルーチンをハンドラの実行リストへ登録
			mALife.Factory.RangeCallbackEvent += new SpherePackFactory.RangeCallbackHandler(AddLifeCallback);
			mBoidCount = 0;
			// Must be set before RangeTest because AddLifeCallback compares radii against it.
			mBoidI = newLife;
			//* 個体の登録届には 1 meter 以下にも近付くなという届出がないことを確認
			mALife.Factory.RangeTest(newLife.Center,newLife.Radius);
			//* コールバック領域を明示してルーチンをハンドラ実行リストから解除
			mALife.Factory.RangeCallbackEvent -= new SpherePackFactory.RangeCallbackHandler(AddLifeCallback);
			// True only when no Life within newLife.Radius has a radius strictly between a third
			// of and three times newLife's.
			return mBoidCount == 0;
		}// end internal bool AddSearch(clsLife newLife)

		//* Modeled ID から Life を捜し出す処理
		internal clsLife RemoveSearch(Vector3 Center,float Radius,int ModelID) {
			//* 球同士の衝突判定ツリー化による高速化したアルゴリズムから、緻密な計算を行う処理を呼出すよう指定
			mALife.Factory.boolSphereDemo = false;
			//* コールバック領域を明示してルーチンをハンドラの実行リストへ登録
			mALife.Factory.RangeCallbackEvent += new SpherePackFactory.RangeCallbackHandler(RemoveLifeCallback);
			mModelID = ModelID;
			// Cleared so that a miss returns null; if several lives match, the last one reported
			// wins.
			mBoidI = null;
			mALife.Factory.RangeTest(Center,Radius);
			//* コールバック領域を明示してルーチンをハンドラ実行リストから解除
			mALife.Factory.RangeCallbackEvent -= new SpherePackFactory.RangeCallbackHandler(RemoveLifeCallback);
			return mBoidI;
		}// end internal clsLife RemoveSearch(Vector3 Core,float Radius,int ModelID)

		//* 生物同士の衝突判定
		internal Vector3 CollisionTest(Vector3 Center,float Radius) {
			//* 球同士の衝突判定ツリー化による高速化したアルゴリズムから、緻密な計算を行う処理を呼出すよう指定
			mALife.Factory.boolSphereDemo = false;
			//* コールバック領域を明示してルーチンをハンドラの実行リストへ登録
			mALife.Factory.RangeCallbackEvent += new SpherePackFactory.RangeCallbackHandler(CollisionCallback);
			mvctCenter = Center;
			mvctCollision = new Vector3(0,0,0);
			msngRadius = Radius;
			mBoidCount = 0;
			//* 個体の登録届には 1 meter 以下にも近付くなという届出がないことを確認したら
			mALife.Factory.RangeTest(Center,Radius);
			//* 衝突個数で割って平均する
			if (mBoidCount > 1) {
				// Every Life in range is counted, overlapping or not, so one overlap of 0.5 beside
				// one non-overlapping neighbour returns a length of 0.25.
				mvctCollision.Scale(1f/mBoidCount);
			}
			//* コールバック領域を明示してルーチンをハンドラ実行リストから解除
			mALife.Factory.RangeCallbackEvent -= new SpherePackFactory.RangeCallbackHandler(CollisionCallback);
			return mvctCollision;
		}// end internal Vector3 CollisionTest(Vector3 Core,float Radius)

		//* 送られ指示によって RangeTest() の引数に指定された delegate メソッド
		public void FlockCallback(SpherePack Pack,Vector3 vctDirection,float sngDistance) {
			// RangeTest calls this once per pack in range while Update has it subscribed; mBoidI
			// is the boid currently being scanned.
			if (Pack is clsLife) {
				clsLife boidTarget = (clsLife)Pack;
				//* 動かず生き物以外の Life（例えば落し物等）も判定の対象にする、自分自身は対象外とする
				if ((boidTarget.boolLife || boidTarget.boolObstacle) && (!mBoidI.Equals(boidTarget))) {
					//* 衝突逃亡物同士が一致する位置関係にあるときの特殊処理フラグ
					if (sngDistance == 0) {
						// A reported distance of zero is recomputed from the centres, giving a
						// direction from mBoidI towards the target.
						vctDirection = boidTarget.Center - mBoidI.Center;
						sngDistance = vctDirection.Length();
					}
					Vector3 norDirection = Vector3.Normalize(vctDirection);
					//* 最も近くに居る Life の更新
					if (sngDistance < mDesNearest) {
						mDesNearest = sngDistance;
						mBoidI.lifNearest.SetID(boidTarget);
					}
					//* 見つけた環境の内もっとも小さいもの更新
					if (boidTarget.Radius < mRadSmallest) {
						mRadSmallest = boidTarget.Radius;
						mBoidI.lifSmallest.SetID(boidTarget);
					}
					//* 見つけた環境の内もっとも大きいもの更新（大きさの規則は他の理由で大きくなってしまった物が居るとなかなか切り替わらないのは平等ではない…）
					if (boidTarget.BiggestLife == null) {
						// BiggestLife is updated both ways, so each Life ends the pass holding the
						// largest Life that either scanned it or was found by it.
						boidTarget.BiggestLife = mBoidI;
					} else {
						if (boidTarget.BiggestLife.Radius < mBoidI.Radius) {
							boidTarget.BiggestLife = mBoidI;
						}
					}
					if (mBoidI.BiggestLife == null) {
						mBoidI.BiggestLife = boidTarget;
					} else {
						if (mBoidI.BiggestLife.Radius < boidTarget.Radius) {
							mBoidI.BiggestLife = boidTarget;
						}
					}
					//* モデリングリソースの IO から登録されたもの以外の実体は Modeling 以外の生き物と Command による定義は異なるが、同じリソースに基づく以上は同じ捉え方をするはず
					if (boidTarget.boolLife) {
						// Set by one of the two branches below before the overlap scaling uses it:
						// mcChaseAdjust when chasing prey, otherwise the target's egyAvoidance.
						float egyAvoidance = 0;
						//* 対象が生き物のとき
						if ((mBoidI.lifPrms.egyFoodChain & boidTarget.lifPrms.egyEatChain) != 0) {
							//* 最も近にいる敵を更新
							if (sngDistance < mDesEnemy) {
								mDesEnemy = sngDistance;
								mBoidI.lifEnemy.SetID(boidTarget);
							}
							//* この Life の前や脇を通らせないように領域を通告
							mBoidI.SendEnemy(boidTarget);
							//* 攻撃や逃亡の向きを算出するための処理・カウント
							mBoidI.intEnemyCount++;
							// Feeds this boid's escape vector on the next Update.
							mBoidI.vecEnemySum = mBoidI.vecEnemySum + boidTarget.plaPosition;
						} else if (mBoidI.FlockID == boidTarget.FlockID) {
							//* 最も近にいる同属を更新
							if (sngDistance < mDesRelative) {
								mDesRelative = sngDistance;
								mBoidI.lifRelative.SetID(boidTarget);
							}
							//* この Life の前や脇を通らせないように領域を通告
							mBoidI.SendRelative(boidTarget);
						} else {
							//* 最も近にいる友種を更新
							if (sngDistance < mDesFriend) {
								mDesFriend = sngDistance;
								mBoidI.lifFriend.SetID(boidTarget);
							}
							//* この Life の前や脇を通らせないように領域を通告
							mBoidI.SendFriend(boidTarget);
						}
						//* 餌の探索は敵から逃げてるときでも行う
						if ((mBoidI.lifPrms.egyEatChain & boidTarget.lifPrms.egyFoodChain) != 0) {
							//* 最も近にいる餌を更新
							if (sngDistance < mDesPrey) {
								mDesPrey = sngDistance;
								mBoidI.lifTarget.SetID(boidTarget);
							}
							//* 餌に接近できるように通知
							mBoidI.SendTarget(boidTarget);

							//* ターゲットを追いかけるときの逃走度を上達する計算
							egyAvoidance = mcChaseAdjust;
							//* 逃亡値の行列反映（重心から自分を引いて補正ベクトルの計算前の処理）
							boidTarget.intEnemyCount++;
							// Marks mBoidI as a threat to its prey, so the prey's next Update
							// gives it an escape vector.
							boidTarget.vecEnemySum = boidTarget.vecEnemySum + mBoidI.plaPosition;
						} else if ((mBoidI.FlockID == boidTarget.FlockID) && (!boidTarget.StopOk)) {
							float cosView;
							// egyViewTheta is used as a cosine threshold; -1 means all-round view,
							// as the forced cosView of 1 always exceeds -1.
							if (mBoidI.egyViewTheta == -1) {
								cosView = 1;
							} else {
								cosView = Vector3.Dot(mBoidI.Forward,norDirection);
							}
							//* 視界角の計算や視界の距離（長さ）の影響が分かりにくいため、視界内にいるかどうかは内積を使ってシンプルに判定
							if (cosView > mBoidI.egyViewTheta) {
								//* 向心性（味方が視界に入ったら重心方向へ翔ぶ）
								mBoidI.vecCohesion.Add(boidTarget.plaPosition);
								//* 方向一致性（視界内の仲間が行ってる方向に向きを合わせる…草原などで目立つのを防ぐ）
								mBoidI.vecAlign = mBoidI.vecAlign + boidTarget.Speed;
								//* すれ違う判定カウント（空間が十分あるのに進行方向が逸れてしまったのを防ぐ）
								mBoidCount++;
							}
						}
						//* 餌探索中に遭遇して、餌の位置はホントは判明していないが、知っているとしてその位置に向かっていく処理は空振りしやすいので敵対関係になる相手は障害物として認識しない
						if (!(boidTarget.IsTargetFood(mBoidI)) && (!mBoidI.IsTargetFood(boidTarget))) {
							//* 0.2f は Avoidance のデフォルト値
							float egy;
							// Separation applies only to lives this boid does not eat; for prey,
							// egyAvoidance stays at mcChaseAdjust.
							if ((mBoidI.lifPrms.egyEatChain & boidTarget.lifPrms.egyFoodChain) == 0) {
								//* 自分を囲む球の半径より近くに障害物がある場合は位置を正方向に戻す（ベクトルは逆に方位変更させる）力をのみ作用させる
								if (mSensorDist > (mBoidI.Radius + boidTarget.Radius)) {
									// Example: mSensorDist 10, radii 1 and 1, distance 4 gives
									// strength 6, pushing away from the target.
									egy = mSensorDist - sngDistance;
								} else {
									egy = mBoidI.Radius + boidTarget.Radius - sngDistance;
								}
								if (egy > 0) {
									//* 強度は障害物との距離に反比例したもの（反比例の強弱は悩ましいところだが…）
									mBoidI.vecSeparate.Add( Vector3.Scale(norDirection,-egy) );
								}
								//* 追跡のときは避けるベクトルの作用のバランスを適当にずらしてやるんよ
								egyAvoidance = boidTarget.egyAvoidance;
							}
							//* 障害物との距離が感知距離に等しいか小さい場合は障害物回避する（こんどは位置を負方向（逆方向）に再設定してやんの）
							egy =(mBoidI.Radius + boidTarget.Radius) - sngDistance;
							if (egy > 0) {
								//* 強度は障害物との距離に反比例したもの（反比例の強弱は悩ましいところだが…）
								egy = egy * mBoidI.egyAvoidance * egyAvoidance;
								mBoidI.vecAvoid.Add( Vector3.Scale(norDirection,-egy) );
							}
						}
					} else {
						//* 対象が障害物のとき
						Vector3 vecAvoid = new Vector3(0,0,0);
						bool boolOverlap = false;
						//* エサがあれば判定、なければニアミスじゃなくて、まさに衝突状態のとき接近させないようにぶつかる
						int diaID = -1;
						if (boidTarget.lifPrms.LifeKind == clsALife.Kind.Lady) {
							// For a Lady the shape test may fill vecAvoid itself; when it reports
							// no overlap, the plain sphere test below is used instead.
							boolOverlap = ((clsLady)boidTarget).GetDiameter(mBoidI,ref vecAvoid);
							for (int idx = 0;idx < boidTarget.PartsCount;idx++) {
								if (((clsLady)boidTarget).Nectar(idx).Index < 0) continue;
								if ((mBoidI.lifPrms.egyEatChain & ((clsLady)boidTarget).Nectar(idx).FoodChain) != 0) {
									Vector3 vctLen = Vector3.Subtract(mBoidI.Center,((clsLady)boidTarget).Nectar(idx).Position);
									// Squared distance, matching mDesFood.
									float len = vctLen.LengthSq();
									if (len < mDesFood) {
										mDesFood = len;
										diaID = idx;
										mBoidI.lifFood.SetID(boidTarget,idx);
									}
								}
							}
						}
						if (!boolOverlap) {
							float egy = mBoidI.Radius + boidTarget.Radius - sngDistance;
							if (egy > 0) {
								boolOverlap = true;
								vecAvoid = Vector3.Scale(norDirection,-egy);
							}
						}
						// diaID is set only when one of this Lady's nectar parts beat the nearest
						// food so far; finding food clears the overlap flag, so the avoidance
						// below uses the 0.2 default.
						if (diaID != -1) {
							boolOverlap = false;
							mBoidI.SendFood(boidTarget,diaID);
						} else if ((mBoidI.lifPrms.egyEatChain & boidTarget.lifPrms.egyFoodChain) != 0) {
							boolOverlap = false;
							//* 最も近くにある一塊の食べ物を登録
							if (sngDistance * sngDistance < mDesFood) {
								mDesFood = sngDistance * sngDistance;
								mBoidI.lifFood.SetID(boidTarget);
							}
							//* 遠くからでも餌部分に接近できるパラメータを伝える
							mBoidI.SendFood(boidTarget,-1);
						}
						//* 餌を探索中で餌の場所が分かっていない状態ではたまたまその個体と同じ餌を狙ってることに気が付く前に衝突したとき避けるのは違和感がある
						if (!mBoidI.IsTargetFood(boidTarget)) {
							//* 重なっているときは相手の回避度、そうでなければ既定値で回避ベクトルをスケーリング
							if (boolOverlap) {
								vecAvoid = Vector3.Scale(vecAvoid,mBoidI.egyAvoidance * boidTarget.egyAvoidance);
							} else {
								vecAvoid = Vector3.Scale(vecAvoid,mBoidI.egyAvoidance * 0.2f);
							}
							//* ベクトルの正方向・逆方向への変更
							mBoidI.vecAvoid.Add(vecAvoid);
							// The obstacle receives the opposite push; since obstacles are not
							// reset in the second pass, these add up across all boids.
							boidTarget.vecAvoid.Add(-vecAvoid);
						}
					}	// end if (MBoidTarget.boolLife) else (context is object);
				}	// end if ((boidTarget.boolLife || boidTarget.boolObstacle) && (!mBoidI.Equals(boidTarget)))
			} else if (Pack is ladyGraphicsPanel.clsPositionEx) {
				// A nectar position pack only updates the nearest food; unlike the Lady branch it
				// makes no SendFood call.
				ladyGraphicsPanel.clsPositionEx pos = (ladyGraphicsPanel.clsPositionEx)Pack;
				//* パックがネクタリウムを持った Life の場合
				if (pos.NectarIndex != -1) {
					//* 食用のネクター（食用ではない条件では処理しない）
					if (pos.Grap.Nectar(pos.NectarIndex).Index < 0) return;
					if ((mBoidI.lifPrms.egyEatChain & pos.Grap.Nectar(pos.NectarIndex).FoodChain) != 0) {
						Vector3 vctLen = Vector3.Subtract(mBoidI.Center,pos.Grap.Nectar(pos.NectarIndex).Position);
						float len = vctLen.LengthSq();
						//* 最も近くにある食料を確認
						if (len < mDesFood) {
							mDesFood = len;
							mBoidI.lifFood.SetID((clsLife)pos.Grap.Lady,pos.NectarIndex);
						}
					}
				}
			}// end if (context is clsLife) else if (context is clsPositionEx)
		}// end public void FlockCallback(SpherePack Pack,Vector3 vctDirection,float sngDistance)

		//* 指定個体のコレクション
		public void AddLifeCallback(SpherePack Pack,Vector3 vctDirection,float sngDistance) {
			if (Pack is clsLife) {
				clsLife boidTarget = (clsLife)Pack;
				// Example: with a newLife radius of 2, only lives with a radius strictly between
				// about 0.67 and 6 are counted.
				if ((boidTarget.Radius > (mBoidI.Radius / 3f)) && (boidTarget.Radius < (mBoidI.Radius * 3f))) {
					mBoidCount++;
				}
			}
		}// end public void AddLifeCallback(clsLife checkLife,Vector3 vctDirection,float sngDistance)

		//* 指定個体のコレクション
		public void RemoveLifeCallback(SpherePack Pack,Vector3 vctDirection,float sngDistance) {
			if (Pack is clsLife) {
				clsLife boidTarget = (clsLife)Pack;
				// Each match overwrites mBoidI.
				if (boidTarget.lifPrms.ID == mModelID) {
					mBoidI = boidTarget;
				}
			}
		}// end public void RemoveLifeCallback(clsLife checkLife,Vector3 vctDirection,float sngDistance)

		//* 押し合いへし合いの生き物たちの乱雑さを調べる
		public void CollisionCallback(SpherePack Pack,Vector3 vctDirection,float sngDistance) {
			if (Pack is clsLife) {
				clsLife boidTarget = (clsLife)Pack;
				if (sngDistance == 0) {
					vctDirection = boidTarget.Center - mvctCenter;
					sngDistance = vctDirection.Length();
				}
				// Positive egy is the penetration depth; the added vector points from mvctCenter
				// towards the other Life.
				float egy = msngRadius + boidTarget.Radius - sngDistance;
				if (egy > 0) {
					mvctCollision.Add( Vector3.Scale(Vector3.Normalize(vctDirection),egy) );
				}
				mBoidCount++;
			}// end if (context is clsLife)
		}// end public void CollisionCallback(clsLife checkLife,Vector3 vctDirection,float sngDistance)
	}// end internal class clsFlock
}// end namespace Planet.ALife
