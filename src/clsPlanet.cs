using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using Planet.ALife;

namespace Planet
{
    /// <summary>
    /// Planet(TIN)の統括クラス
    /// </summary>
    public class clsPlanet
    {
        public const string ToucanCopyright = "Copyright 2008 Example Corp. All rights reserved.";

        /// <summary>
        /// DirectXデバイス
        /// </summary>
        private Device mDXDevice = null;
        /// <summary>
        /// ALife航路編成モジュール
        /// </summary>
        public ALifeEffect ALifeShader;
        /// <summary>
        /// エディットモード用エフェクトクラス
        /// </summary>
        internal EditEffect EditShader;
        /// <summary>
        /// 宇宙背景用エフェクトクラス
        /// </summary>
        internal clsSpace.SpaceEffect SpaceShader;
        /// <summary>
        /// スカイプレーン用エフェクトクラス
        /// </summary>
        internal clsSky.SkyEffect SkyShader;
        /// <summary>
        /// 水面用エフェクトクラス
        /// </summary>
        internal clsWater.WaterEffect WaterShader;
        /// <summary>
        /// 地表用エフェクトクラス
        /// </summary>
        internal clsGround.GroundEffect GroundShader;
        /// <summary>
        /// 岩オブジェクト用エフェクトクラス
        /// </summary>
        internal clsRock.RockEffect RockShader;

        /// <summary>
        /// 波模様テクスチャ用(参照のみ
        /// </summary>
        internal Microsoft.DirectX.Direct3D.Texture[] NettedRayTexture;

        /// <summary>
        /// PictureBoxとバインドされたバッファリンググラフィック
        /// </summary>
        internal static BufferedGraphics BufferGrap;
        /// <summary>
        /// PictureBoxのサイズ
        /// </summary>
        internal static Rectangle GrapRect;
        /// <summary>
        /// 星座グラフの座標スケール
        /// </summary>
        internal static float GrapRatio;

        /// <summary>
        /// スフィア描画デモ
        /// </summary>
        internal static bool boolSphereDemo = false;

        /// <summary>
        /// Copyしたデータ
        /// </summary>
        private clsCore mCopyCore = null;
        /// <summary>
        /// Copyしたライフモデルインデックス
        /// </summary>
        private int mCopyModelIndex;
        /// <summary>
        /// Copyしたモード
        /// </summary>
        private CopyMode mCopyMode = CopyMode.DoNotPaste;

        /// <summary>
        /// 星を取りまとめるクラスコレクション
        /// </summary>
        private List<clsCore> mcolCore = new List<clsCore>();
        /// <summary>
        /// クラスコレクション内の現在有効なクラスのインデックスを取得・指定する
        /// </summary>
        public int CoreIndex
        {
            // Returns -1 while no core is current; that is both the field's initial value and what
            // the setter stores whenever the requested index cannot be used.
            get { return mintCoreIndex; }
            set
            {
                // The setter clamps rather than rejects. A value past the end snaps to the last
                // index, so Count 3 with value 5 selects index 2. RemoveCore relies on this:
                // reassigning the same index after a removal picks the following core, or the
                // previous one when the last core was removed.
                mintCoreIndex = value;
                if (mintCoreIndex >= mcolCore.Count)
                {
                    mintCoreIndex = mcolCore.Count - 1;
                }
                // Negative input and an empty list both end in the else branch. With Count 0 the
                // clamp above first turns any value into -1, so Core becomes null and the index
                // stays -1.
                if (mintCoreIndex >= 0 && mintCoreIndex < mcolCore.Count)
                {
                    // Core is the reference that every forwarding property below dereferences, so
                    // it is non-null only while the index is valid.
                    Core = mcolCore[mintCoreIndex];
                }
                else
                {
                    // While Core is null, any property or method of this class that touches Core
                    // throws NullReferenceException until a valid index is set again.
                    Core = null;
                    mintCoreIndex = -1;
                }
            }
        }
        /// <summary>
        /// クラスコレクション内のクラスの数を取得する
        /// </summary>
        public int CoreCount
        {
            // Counts every core added by the Genesis and open methods, not only the current one.
            get { return mcolCore.Count; }
        }
        /// <summary>
        /// 現在有効なクラスのインデックス
        /// </summary>
        private int mintCoreIndex = -1;
        /// <summary>
        /// 現在有効なクラス
        /// </summary>
        private clsCore Core;

        /// <summary>
        /// Full output path read by MapPictureSave, which derives the .map file name and the G- and
        /// W-suffixed picture names from it, so it must be set before that call.
        /// </summary>
        public string MapPictureFileName;
        /// <summary>
        /// Progress text that MapPictureSave writes before each ReportProgress call and on finish
        /// or cancel, for the BackgroundWorker's progress handler to read.
        /// </summary>
        public string MapPictureMessage;

        /// <summary>
        /// 現在有効なクラスのファイル名を取得する
        /// </summary>
        public string FileName
        {
            // The name properties forward straight to the current core with no fallback, so they
            // throw while no core is current.
            get { return Core.FileName; }
        }
        /// <summary>
        /// 現在有効なクラスのファイルのディレクトリ名を取得する
        /// </summary>
        public string GetDirectoryName
        {
            get { return Core.GetDirectoryName; }
        }
        /// <summary>
        /// 現在有効なクラスのファイルの名前を取得する
        /// </summary>
        public string GetFileName
        {
            get { return Core.GetFileName; }
        }
        /// <summary>
        /// 現在有効なクラスのユーザー設定用の惑星名を取得する
        /// </summary>
        public string GetName
        {
            get { return Core.GetName; }
        }

        /// <summary>
        /// カメラのFOV
        /// </summary>
        public float CameraFOV
        {
            // The core stores the field of view in radians and this property exposes degrees, so a
            // stored 0.7854 reads back as about 45.
            get { return (float)(Core.CameraFOV * 180.0f / Math.PI); }
            // Converts degrees to radians on the way in, so setting 60 stores about 1.0472.
            set { Core.CameraFOV = (float)(value * Math.PI / 180.0f); }
        }
        /// <summary>
        /// カメラのFront
        /// </summary>
        public float CameraFront
        {
            get { return Core.CameraFront; }
            set { Core.CameraFront = value; }
        }
        /// <summary>
        /// カメラのBack
        /// </summary>
        public float CameraBack
        {
            get { return Core.CameraBack; }
            set { Core.CameraBack = value; }
        }
        /// <summary>
        /// 最後に描画されたときのLookAtを取得する
        /// </summary>
        public Vector3 CameraLookAt
        {
            // Read-only pass-through. There is no setter here, and the look-at point is changed
            // only through the core's own camera handling.
            get { return Core.CameraLookAt; }
        }
        /// <summary>
        /// この惑星の最も近い描画範囲
        /// </summary>
        public float FrontPlane
        {
            get { return Core.FrontPlane; }
        }
        /// <summary>
        /// この惑星の最も遠い描画範囲
        /// </summary>
        public float BackPlane
        {
            get { return Core.BackPlane; }
        }

        /// <summary>
        /// 衛星カメラの画面中心「地表からみた高さはPlanetRadius/Offsetになる
        /// </summary>
        public float SatelliteOffset
        {
            get { return Core.SatelliteOffset; }
            set
            {
                Core.SatelliteOffset = value;
                // Enforces a lower bound of 0.01 and no upper bound, so negative, zero or very
                // small offsets are raised; setting -3 stores 0.01.
                if (Core.SatelliteOffset < 0.01f)
                {
                    Core.SatelliteOffset = 0.01f;
                }
            }
        }
        /// <summary>
        /// 衛星カメラの回転行列
        /// </summary>
        public Matrix SatelliteRotationMatrix
        {
            // Matrix is a value type, so the getter returns a copy, and changing that copy does
            // not affect the core until it is assigned back through the setter.
            get { return Core.SatelliteRotationMatrix; }
            set { Core.SatelliteRotationMatrix = value; }
        }
        /// <summary>
        /// 衛星カメラのYawの角度
        /// </summary>
        public float SatelliteRotateY
        {
            get { return Core.SatelliteRotateY; }
            set { Core.SatelliteRotateY = value; }
        }
        /// <summary>
        /// 衛星カメラのPitchの角度
        /// </summary>
        public float SatelliteRotateX
        {
            get { return Core.SatelliteRotateX; }
            set { Core.SatelliteRotateX = value; }
        }
        /// <summary>
        /// 衛星カメラの移動距離「左右方向」
        /// </summary>
        public float SatelliteMoveX
        {
            get { return Core.SatelliteMoveX; }
            set { Core.SatelliteMoveX = value; }
        }
        /// <summary>
        /// 衛星カメラの移動距離「前後方向」
        /// </summary>
        public float SatelliteMoveY
        {
            get { return Core.SatelliteMoveY; }
            set { Core.SatelliteMoveY = value; }
        }

        /// <summary>
        /// ウォークスルー空間サイズ
        /// </summary>
        public float WalkThroughSpace
        {
            get { return Core.WalkThroughSpace; }
            set { Core.WalkThroughSpace = value; }
        }
        /// <summary>
        /// カメラのイジェクト時半径
        /// </summary>
        public float WalkThroughCameraSize
        {
            // These two go through the core's Camera object rather than fields on the core itself;
            // Paste in Space mode copies them the same way.
            get { return Core.Camera.WalkThroughCameraSize; }
            set { Core.Camera.WalkThroughCameraSize = value; }
        }
        /// <summary>
        /// 追尾カメラON時のターゲットのカメラ半径
        /// </summary>
        public float WalkThroughTargetSize
        {
            get { return Core.Camera.WalkThroughTargetSize; }
            set { Core.Camera.WalkThroughTargetSize = value; }
        }
        /// <summary>
        /// カメラ左右方向の角度
        /// </summary>
        public float WalkThroughYaw
        {
            // Angles are stored in radians and exposed in degrees. On set, the radians first pass
            // through Lib.ModPiM, so the getter returns the degrees of ModPiM's result rather than
            // necessarily the value that was written.
            get { return (float)(Core.WalkThroughYaw * 180.0f / Math.PI); }
            set { Core.WalkThroughYaw = Lib.ModPiM((float)(value * Math.PI / 180.0f)); }
        }
        /// <summary>
        /// カメラ上下方向の角度
        /// </summary>
        public float WalkThroughPitch
        {
            // Same degree-radian conversion and ModPiM step as WalkThroughYaw.
            get { return (float)(Core.WalkThroughPitch * 180.0f / Math.PI); }
            set { Core.WalkThroughPitch = Lib.ModPiM((float)(value * Math.PI / 180.0f)); }
        }
        /// <summary>
        /// カメラロール方向の角度
        /// </summary>
        public float WalkThroughRoll
        {
            // Same degree-radian conversion and ModPiM step as WalkThroughYaw.
            get { return (float)(Core.WalkThroughRoll * 180.0f / Math.PI); }
            set { Core.WalkThroughRoll = Lib.ModPiM((float)(value * Math.PI / 180.0f)); }
        }
        /// <summary>
        /// ウォークスルーカメラの地表面と物体の衝突有効
        /// </summary>
        public bool WalkThroughCollision
        {
            get { return Core.WalkThroughCollision; }
            set { Core.WalkThroughCollision = value; }
        }
        /// <summary>
        /// 追尾カメラモード有効「Getの戻り値はboolの計算値があるので信用しないでいいから」
        /// </summary>
        public bool WalkThroughChaseSetID
        {
            get
            {
                return (Core.WalkThroughChase);
            }
            set
            {
                // Turning chase on needs a selected life. With LifeIndex -1 the request is
                // downgraded to false, so the stored flag stays off and no target IDs change.
                if (value)
                {
                    if (Core.LifeIndex != -1)
                    {
                        // Looks up the selected individual through ModelIndex and LifeIndex and
                        // records its model's parameter ID and its own ID, so the chase target is
                        // kept by IDs rather than by list positions.
                        clsLife Life = Core.ALife.Model(Core.ModelIndex).Life(Core.LifeIndex);
                        Core.WalkThroughCameraModelID = Life.lifPrms.ID;
                        Core.WalkThroughCameraLifeID = Life.ID;
                    }
                    else
                    {
                        value = false;
                    }
                }
                // Turning chase off clears only the flag; the recorded model and life IDs stay in
                // place and WalkThroughTargetID keeps reporting them.
                Core.WalkThroughChase = value;
            }
        }
        /// <summary>ウォークスルーカメラターゲット「Single:マルチ」</summary>
        public string WalkThroughTargetID
        {
            get
            {
                // A model ID of -1 means no target has been recorded, and the text is then the
                // literal None.
                if (Core.WalkThroughCameraModelID == -1)
                {
                    return "None";
                }
                else
                {
                    lifPrimitives Model = Core.ALife.GetModel(Core.WalkThroughCameraModelID);
                    // The result is the model name, the model ID and the life ID joined by spaces;
                    // for example a model named Fish with ID 3 and life ID 12 gives "Fish 3 12".
                    return (string.Format("{0} {1}", Model.Name + " " + Model.ID.ToString(), Core.WalkThroughCameraLifeID));
                }
            }
        }
        /// <summary>カメラの移動量「左右」を設定する</summary>
        public Vector3 CameraMoveVector
        {
            // Write-only, with no getter; the move vector is read back only indirectly, for
            // example through CameraTargetSpeed.
            set { Core.Camera.MoveVector = value; }
        }
        /// <summary>
        /// カメラの移動Vektorの取得「左右」
        /// </summary>
        public Vector3 CameraTargetSpeed
        {
            get { return Core.Camera.TargetSpeed; }
        }

        /// <summary>
        /// カメラのターゲット位置を惑星座標で取得する
        /// </summary>
        public Vector3 TargetPosition
        {
            get { return Core.Camera.WalkThroughTargetPosition; }
        }

        /// <summary>
        /// パーリンアニメ更新可能
        /// </summary>
        public bool boolPanimUpdate
        {
            get { return Core.boolPanimUpdate; }
            set { Core.boolPanimUpdate = value; }
        }

        /// <summary>
        /// 回転時の高度を設定する(惑星スケール)
        /// </summary>
        public void SettingHeight(Ecosphere EcosphereTest)
        {
            // Writes fixed heights into mcolCore[0], not into the current Core, so with several
            // cores loaded the first one is always the target, and an empty list throws.
            switch (EcosphereTest)
            {
                // Test and Sky share one setting: ground at -100 and water at -101, leaving water
                // one unit below ground.
                case Ecosphere.Test:
                case Ecosphere.Sky:
                    mcolCore[0].SettingGroundHeight = -100.0f;
                    mcolCore[0].SettingWaterHeight = -101.0f;
                    break;
                // Land and UnderGround put ground at 0 and water one unit below it, at -1.
                case Ecosphere.Land:
                case Ecosphere.UnderGround:
                    mcolCore[0].SettingGroundHeight = 0;
                    mcolCore[0].SettingWaterHeight = -1;
                    break;
                // TopWater puts the water surface at 0 over ground lowered to -100.
                case Ecosphere.TopWater:
                    mcolCore[0].SettingGroundHeight = -100.0f;
                    mcolCore[0].SettingWaterHeight = 0.0f;
                    break;
                // UnderWater raises water to 10 over ground at -100, so the reference height lies
                // beneath the surface.
                case Ecosphere.UnderWater:
                    mcolCore[0].SettingGroundHeight = -100.0f;
                    mcolCore[0].SettingWaterHeight = 10.0f;
                    break;
                // BottomWater and UnderSeabed keep ground at 0 under water at 200.
                case Ecosphere.BottomWater:
                case Ecosphere.UnderSeabed:
                    mcolCore[0].SettingGroundHeight = 0.0f;
                    mcolCore[0].SettingWaterHeight = 200.0f;
                    break;
                // Any other Ecosphere value leaves the previous heights unchanged.
                default:
                    break;
            }
        }
        /// <summary>
        /// 回転時の高度を取得する(惑星スケール)
        /// </summary>
        public float SettingGroundHeight
        {
            // Reads mcolCore[0], like SettingHeight, regardless of CoreIndex.
            get { return mcolCore[0].SettingGroundHeight; }
        }
        /// <summary>
        /// 回転時の高度を取得する(惑星スケール)
        /// </summary>
        public float SettingWaterHeight
        {
            get { return mcolCore[0].SettingWaterHeight; }
        }
        /// <summary>
        /// 回転時の地表法線を取得する
        /// </summary>
        public Vector3 SettingGroundNormal
        {
            get { return mcolCore[0].SettingGroundNormal; }
        }

        /// <summary>
        /// 球体の惑星ならtrue
        /// </summary>
        public bool boolSphere
        {
            get { return (Core.boolSphere); }
        }

        /// <summary>
        /// １辺のタイル数「１辺は(TileCount-1)*8の三角形で構成される」
        /// </summary>
        public int TileCount
        {
            // Read-only here; no member of this class changes the tile count after a core is
            // built.
            get { return (Core.TileCount); }
        }
        /// <summary>
        /// 惑星半径
        /// </summary>
        public float PlanetRadius
        {
            get { return (Core.PlanetRadius); }
            set
            {
                // Each assignment stores the value and then rebuilds the core at once, so setting
                // radius and ground height one after another runs two rebuilds.
                Core.PlanetRadius = value;
                Core.Remake();
            }
        }
        /// <summary>
        /// 惑星半径のメーターへの変換係数
        /// </summary>
        public float MeterScale
        {
            get { return (Core.MeterScale); }
            set { Core.MeterScale = value; }
        }
        /// <summary>
        /// 惑星表面の重力　メーター
        /// </summary>
        public float Gravity
        {
            get { return (Core.Gravity); }
            set { Core.Gravity = value; }
        }
        /// <summary>
        /// 平均地表高さ
        /// </summary>
        public float GroundHeight
        {
            get { return (Core.GroundHeight); }
            set
            {
                Core.GroundHeight = value;
                Core.Remake();
            }
        }
        /// <summary>
        /// 平均天空高さ
        /// </summary>
        public float SkyHeight
        {
            get { return (Core.SkyHeight); }
            set { Core.SkyHeight = value; }
        }
        /// <summary>
        /// Ｘ方向のマップ数
        /// </summary>
        public int PlaneSizeX
        {
            // Plane sizes, loop flags and latitude are read-only here; the map-mode Genesis
            // overload supplies them.
            get { return (Core.PlaneSizeX); }
        }
        /// <summary>
        /// Ｚ方向のマップ数
        /// </summary>
        public int PlaneSizeZ
        {
            get { return (Core.PlaneSizeZ); }
        }
        /// <summary>
        /// Ｘ方向のマップループ
        /// </summary>
        public bool PlaneLoopX
        {
            get { return (Core.boolPlaneLoopX); }
        }
        /// <summary>
        /// Ｚ方向のマップループ
        /// </summary>
        public bool PlaneLoopZ
        {
            get { return (Core.boolPlaneLoopZ); }
        }
        /// <summary>
        /// 惑星の緯度関係
        /// </summary>
        public float PlaneLatitude
        {
            get { return Core.PlaneLatitude; }
        }

        /// <summary>
        /// 水面高度 地表からの高さ
        /// </summary>
        public float SeaLevel
        {
            get { return (Core.SeaLevel); }
            set
            {
                // The order matters: the level is stored first, then the water resets and the
                // ground is remade, so both see the new level.
                Core.SeaLevel = value;
                Core.Water.Reset();
                Core.Ground.Remake();       //海深度依存変更のため再構築
            }
        }

        /// <summary>
        /// 任意ワイヤーフレーム　通常の描画によってtrue/falseされるので注意
        /// </summary>
        public bool Wireframe
        {
            get { return (Core.boolWireframe); }
            set { Core.boolWireframe = value; }
        }
        /// <summary>
        /// 最上位三角形から詳細表示
        /// </summary>
        public bool AllLevel
        {
            get { return (Core.boolAllLevel); }
            set { Core.boolAllLevel = value; }
        }

        /// <summary>
        /// ウォークスルーモード
        /// </summary>
        public bool WalkThrough
        {
            get
            {
                // True only for the WalkThrough mode; every other mode reads false, not only
                // Satellite.
                return (Core.CameraMode == clsCore.CAMERA_MODE.WalkThrough);
            }
            set
            {
                // Setting false always selects Satellite, so any other mode chosen through
                // CameraMode is overwritten.
                if (value == true)
                {
                    Core.CameraMode = clsCore.CAMERA_MODE.WalkThrough;
                }
                else
                {
                    Core.CameraMode = clsCore.CAMERA_MODE.Satellite;
                }
            }
        }
        /// <summary>
        /// カメラの操作モード
        /// </summary>
        public clsCore.CAMERA_MODE CameraMode
        {
            get { return (Core.CameraMode); }
            set { Core.CameraMode = value; }
        }

        /// <summary>
        /// 地表可視
        /// </summary>
        public bool GroundVisible
        {
            get { return Core.GroundVisible; }
            set { Core.GroundVisible = value; }
        }
        /// <summary>
        /// 水面可視
        /// </summary>
        public bool WaterVisible
        {
            get { return Core.WaterVisible; }
            set { Core.WaterVisible = value; }
        }
        /// <summary>
        /// 天空可視
        /// </summary>
        public bool SkyVisible
        {
            get { return Core.SkyVisible; }
            set { Core.SkyVisible = value; }
        }
        /// <summary>
        /// 宇宙可視
        /// </summary>
        public bool SpaceVisible
        {
            get { return Core.SpaceVisible; }
            set { Core.SpaceVisible = value; }
        }
        /// <summary>
        /// ライフ可視 天空に非依存
        /// </summary>
        public bool LifeVisible
        {
            get { return Core.LifeVisible; }
            set { Core.LifeVisible = value; }
        }
        /// <summary>
        /// マップデータの出力モード
        /// </summary>
        public bool MapMode
        {
            get { return (Core.boolMapMode); }
            set { Core.boolMapMode = value; }
        }

        /// <summary>
        /// 時計表示モード
        /// </summary>
        public bool boolClock
        {
            get { return (Core.boolClock); }
            set { Core.boolClock = value; }
        }

        /// <summary>
        /// 地表を掘る
        /// </summary>
        public bool Dig
        {
            get { return (Core.boolDig); }
            set
            {
                // Stores the flag and rebuilds the core every time, even when the value has not
                // changed.
                Core.boolDig = value;
                Core.Remake();
            }
        }

        /// <summary>
        /// 地表ノイズセット
        /// </summary>
        public clsCore.NOISE_SET[] NoiseGround
        {
            // Arrays are returned by reference, so edits to their elements change the core's noise
            // sets directly without passing through a setter.
            get { return (Core.NoiseGround); }
            set { Core.NoiseGround = value; }
        }
        /// <summary>
        /// 天空ノイズセット
        /// </summary>
        public clsCore.NOISE_SET[] NoiseSky
        {
            get { return (Core.NoiseSky); }
            set { Core.NoiseSky = value; }
        }
        /// <summary>
        /// ノイズアスペクト
        /// </summary>
        public float NoiseAspect
        {
            get { return (Core.NoiseAspect); }
            set { Core.NoiseAspect = value; }
        }
        /// <summary>
        /// 地表の時間进行スケール
        /// </summary>
        public float GroundTimeScale
        {
            get { return (Core.GroundTimeScale); }
            set { Core.GroundTimeScale = value; }
        }
        /// <summary>
        /// 天空の時間进行スケール
        /// </summary>
        public float SkyTimeScale
        {
            get { return (Core.SkyTimeScale); }
            set { Core.SkyTimeScale = value; }
        }

        /// <summary>
        /// 天空気団テクスチャの１辺の大きさをピクセルで(保存する場合の分解能)
        /// </summary>
        public int SkyTextureSize
        {
            // Goes through the core's Sky object; Paste in Creation mode writes the same field
            // from the source core.
            get { return (Core.Sky.TextureSize); }
            set { Core.Sky.TextureSize = value; }
        }

        /// <summary>
        /// 地表のLOD
        /// </summary>
        public float PlanetLOD
        {
            get { return (Core.PlanetLOD); }
            set { Core.PlanetLOD = value; }
        }
        /// <summary>
        /// ライフのLOD
        /// </summary>
        public float LifeLOD
        {
            get { return (Core.LifeLOD); }
            set { Core.LifeLOD = value; }
        }

        /// <summary>
        /// 草原カラー「RGB」
        /// </summary>
        public System.Drawing.Color GrassColor
        {
            // The core keeps colours as Direct3D ColorValue. Reads convert through a packed ARGB
            // integer and writes through ColorValue.FromColor, so alpha passes through in both
            // directions.
            get { return System.Drawing.Color.FromArgb(Core.Grass.ToArgb()); }
            set { Core.Grass = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 沼地カラー「RGB」
        /// </summary>
        public System.Drawing.Color SwampColor
        {
            get { return System.Drawing.Color.FromArgb(Core.Swamp.ToArgb()); }
            set { Core.Swamp = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 気象変化に対する草地ブレンド率
        /// </summary>
        public float WeatherBlend
        {
            // The UI value is five times the stored one: setting 1.0 stores 0.2, and a stored 0.2
            // reads back as 1.0.
            get { return (Core.WeatherBlend * 5.0f); }
            set { Core.WeatherBlend = value * 0.2f; }
        }

        /// <summary>
        /// 砂漠カラー「RGB」
        /// </summary>
        public System.Drawing.Color DesertColor
        {
            get { return System.Drawing.Color.FromArgb(Core.Desert.ToArgb()); }
            set { Core.Desert = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 高地カラー「RGB」
        /// </summary>
        public System.Drawing.Color HighlandColor
        {
            get { return System.Drawing.Color.FromArgb(Core.Highland.ToArgb()); }
            set { Core.Highland = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 砂漠と高地のブレンド率
        /// </summary>
        public float DesertBlend
        {
            get { return (Core.DesertBlend); }
            set { Core.DesertBlend = value; }
        }

        /// <summary>
        /// 浅瀬カラー「RGB」
        /// </summary>
        public System.Drawing.Color ShallowColor
        {
            get { return System.Drawing.Color.FromArgb(Core.Shallow.ToArgb()); }
            set { Core.Shallow = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 深海カラー「RGB」
        /// </summary>
        public System.Drawing.Color DeepColor
        {
            get { return System.Drawing.Color.FromArgb(Core.Deep.ToArgb()); }
            set { Core.Deep = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 摩周湖ブレンド率
        /// </summary>
        public float UnderwaterBlend
        {
            // The UI value is ten times the stored one: UI 3 is stored as 0.3.
            get { return (Core.UnderwaterBlend * 10.0f); }
            set { Core.UnderwaterBlend = value * 0.1f; }
        }
        /// <summary>
        /// 深海深度
        /// </summary>
        public float UnderwaterDepth
        {
            // Same tenfold scaling as UnderwaterBlend.
            get { return (Core.UnderwaterDepth * 10.0f); }
            set { Core.UnderwaterDepth = value * 0.1f; }
        }

        /// <summary>
        /// Rock55から転がってくる石の存在率
        /// </summary>
        public float StuffRockPow
        {
            // The setter multiplies by 500 and the getter by 0.002, so UI 0.4 is stored as 200 and
            // reads back as 0.4.
            get { return (Core.StuffRockPow * 0.002f); }
            set { Core.StuffRockPow = value * 500.0f; }
        }
        /// <summary>
        /// 草原の砂漠または雨による侵食感度
        /// </summary>
        public float StuffGrassPow
        {
            // The setter multiplies by 0.02 and the getter by 50, so UI 1.0 is stored as 0.02.
            get { return (Core.StuffGrassPow * 50.0f); }
            set { Core.StuffGrassPow = value * 0.02f; }
        }
        /// <summary>
        /// 浜辺に侵食の露出
        /// </summary>
        public float StuffBeachPow
        {
            // Same 500 and 0.002 factors as StuffRockPow.
            get { return (Core.StuffBeachPow * 0.002f); }
            set { Core.StuffBeachPow = value * 500.0f; }
        }

        /// <summary>
        /// トッピングを表示
        /// </summary>
        public bool ToppingEnable
        {
            get { return (Core.ToppingEnable); }
            set { Core.ToppingEnable = value; }
        }
        /// <summary>
        /// 草原に石をトッピングする
        /// </summary>
        public float ToppingStonePow
        {
            // The setter multiplies by 50 and the getter by 0.02, so UI 0.5 is stored as 25.
            get { return (Core.ToppingStonePow * 0.02f); }
            set { Core.ToppingStonePow = value * 50.0f; }
        }
        /// <summary>
        /// 草原に花をトッピングする
        /// </summary>
        public float ToppingFlowerPow
        {
            // The setter multiplies by 0.005 and the getter by 200, so UI 2 is stored as 0.01.
            get { return (Core.ToppingFlowerPow * 200.0f); }
            set { Core.ToppingFlowerPow = value * 0.005f; }
        }

        /// <summary>
        /// 温度　高低 実測値での温度補正(Temperature/20.0f+15.0f)
        /// </summary>
        public float TemperatureHighCold
        {
            // The stored value is twenty times the UI value, so UI 1.5 is stored as 30, and the
            // getter divides by 20.
            get { return (Core.TemperatureHighCold / 20.0f); }
            set
            {
                Core.TemperatureHighCold = value * 20.0f;
                // The ground is rebuilt only while the temperature display is on; otherwise only
                // the field changes here.
                if (Core.boolTemperatureShow)
                {
                    //温度表示中ならエフェクトに反映
                    Core.Ground.Remake();
                }
            }
        }
        /// <summary>
        /// 温度　季節
        /// </summary>
        public float TemperatureSeason
        {
            get { return (Core.TemperatureSeason); }
            set
            {
                Core.TemperatureSeason = value;
                if (Core.boolTemperatureShow)
                {
                    //温度表示中ならエフェクトに反映
                    Core.Ground.Remake();
                }
            }
        }
        /// <summary>
        /// 温度　太陽熱
        /// </summary>
        public float TemperatureSolarHeat
        {
            // Stored at half the UI value: UI 4 stores 2, and the getter doubles it back.
            get { return (Core.TemperatureSolarHeat * 2.0f); }
            set
            {
                Core.TemperatureSolarHeat = value / 2.0f;
                if (Core.boolTemperatureShow)
                {
                    //温度表示中ならエフェクトに反映
                    Core.Ground.Remake();
                }
            }
        }
        /// <summary>
        /// 雪のカラー
        /// </summary>
        public System.Drawing.Color SnowColor
        {
            get { return System.Drawing.Color.FromArgb(Core.SnowColor.ToArgb()); }
            set { Core.SnowColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 温度の草と雪のブレンド率
        /// </summary>
        public float TemperaturePow
        {
            get { return (Core.TemperaturePow); }
            set
            {
                Core.TemperaturePow = value;
                if (Core.boolTemperatureShow)
                {
                    //温度表示中ならエフェクトに反映
                    Core.Ground.Remake();
                }
            }
        }

        /// <summary>
        /// 地表の侵食
        /// </summary>
        public float Erosion
        {
            get { return (Core.Erosion); }
            set { Core.Erosion = value; }
        }
        /// <summary>
        /// 地表マップ外側の侵食
        /// </summary>
        public float EdgeErosion
        {
            // Stored at a tenth of the UI value: UI 5 stores 0.5, and the getter multiplies by
            // ten.
            get { return (Core.EdgeErosion * 10.0f); }
            set { Core.EdgeErosion = value / 10.0f; }
        }
        /// <summary>
        /// 地表の沈殿量を調整する
        /// </summary>
        public bool DepositionAdjust
        {
            get { return (Core.DepositionAdjust); }
            set { Core.DepositionAdjust = value; }
        }
        /// <summary>
        /// 沈殿量調整用 調整不可
        /// </summary>
        public float DepositionShift
        {
            // Read-only; there is no setter anywhere in this class.
            get { return (Core.DepositionShift); }
        }
        /// <summary>
        /// 岩料表出の侵食される勾配の係数
        /// </summary>
        public float SlideSlope
        {
            get { return Core.SlideSlope; }
            set { Core.SlideSlope = value; }
        }
        /// <summary>
        /// 壊れた岩の落下物が海につかることによる　ｆｒｅｑの低下
        /// </summary>
        public float SlideFrequency
        {
            get { return Core.SlideFrequency; }
            set { Core.SlideFrequency = value; }
        }
        /// <summary>
        /// 海におちた岩の破片が混じった土砂の割合
        /// </summary>
        public float SlideRockContent
        {
            get { return Core.SlideRockContent; }
            set { Core.SlideRockContent = value; }
        }
        /// <summary>
        /// 岩料表出量の侵食感度
        /// </summary>
        public float RockErosion
        {
            get { return (Core.RockErosion); }
            set { Core.RockErosion = value; }
        }

        /// <summary>
        /// 花カラー
        /// </summary>
        public System.Drawing.Color GetFlowerColor(int index)
        {
            // The index goes into Core.FlowerColor with no range check here. Paste's Ground case
            // reads and writes indexes 0 through 7 of this array.
            Vector3 vecColor = Core.FlowerColor[index];
            // Each 0-to-1 component becomes a byte by multiplying by 255.5 and truncating, so 1.0
            // gives 255 and 0.5 gives 127. A component a little above 1.0, such as 1.002, gives
            // 256, which Color.FromArgb rejects with an exception.
            return System.Drawing.Color.FromArgb((int)(vecColor.X * 255.5f), (int)(vecColor.Y * 255.5f), (int)(vecColor.Z * 255.5f));
        }
        public void SetFlowerColor(int index, System.Drawing.Color value)
        {
            // The reverse step divides each byte by 255, so 127 becomes about 0.498, which reads
            // back as 127 again because 0.498 × 255.5 ≈ 127.2. Alpha is dropped.
            Core.FlowerColor[index] = new Vector3((float)value.R / 255.0f, (float)value.G / 255.0f, (float)value.B / 255.0f);
            // Unlike the plain colour properties, a flower colour change rebuilds the whole core.
            Core.Remake();
        }

        /// <summary>
        /// 地表環境光
        /// </summary>
        public System.Drawing.Color GroundAmbient
        {
            get { return System.Drawing.Color.FromArgb(Core.GroundAmbient.ToArgb()); }
            set { Core.GroundAmbient = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 始点
        /// </summary>
        public float GroundFogStart
        {
            get { return Core.GroundFogStart; }
            set { Core.GroundFogStart = value; }
        }
        /// <summary>
        /// 終点
        /// </summary>
        public float GroundFogEnd
        {
            get { return Core.GroundFogEnd; }
            set { Core.GroundFogEnd = value; }
        }
        /// <summary>
        /// フォグカラー「好みの模様に応じて地表のリニアドラッグを修正(ARGB)」
        /// </summary>
        public System.Drawing.Color GroundFogColor
        {
            get { return System.Drawing.Color.FromArgb(Core.GroundFogColor.ToArgb()); }
            set { Core.GroundFogColor = ColorValue.FromColor(value); }
        }

        /// <summary>
        /// 描画するテクスチャの基本サイズ
        /// <remarks>
        /// 地表に描画可能なテクスチャは最大1024×1024ピクセル（模様のサイズ：惑星主菱形（一つのポリゴン）を４分割した三角形に相当する）
        /// </remarks>
        /// </summary>
        public float GroundTextureScale
        {
            get { return (Core.GroundTextureScale); }
            set
            {
                Core.GroundTextureScale = value;
                Core.Ground.Remake();   //テクスチャ反映処理
            }
        }
        /// <summary>
        /// 岩テクスチャのファイル名
        /// </summary>
        public string RockTexture
        {
            get
            {
                // An empty stored name reads back as the placeholder Rock.
                if (Core.strRockTexture == "")
                {
                    return ("Rock");
                }
                else
                {
                    return (Core.strRockTexture);
                }
            }
            set
            {
                // The setter does not store the string itself; it hands the name to the ground
                // object and discards the bool result, whereas Paste collects failures into its
                // message.
                Core.Ground.RockTextureSet(value);
            }
        }
        /// <summary>
        /// 草地テクスチャのファイル名
        /// </summary>
        public string GrassTexture
        {
            get
            {
                // Same empty-name fallback as RockTexture, returning Grass.
                if (Core.strGrassTexture == "")
                {
                    return ("Grass");
                }
                else
                {
                    return (Core.strGrassTexture);
                }
            }
            set
            {
                Core.Ground.GrassTextureSet(value);
            }
        }
        /// <summary>
        /// 浜辺テクスチャのファイル名
        /// </summary>
        public string BeachTexture
        {
            get
            {
                // Same empty-name fallback, returning Beach.
                if (Core.strBeachTexture == "")
                {
                    return ("Beach");
                }
                else
                {
                    return (Core.strBeachTexture);
                }
            }
            set
            {
                Core.Ground.BeachTextureSet(value);
            }
        }
        /// <summary>
        /// 花テクスチャのファイル名
        /// </summary>
        public string FlowerTexture
        {
            get
            {
                // Same empty-name fallback, returning Flower.
                if (Core.strFlowerTexture == "")
                {
                    return ("Flower");
                }
                else
                {
                    return (Core.strFlowerTexture);
                }
            }
            set
            {
                Core.Ground.FlowerTextureSet(value);
            }
        }
        /// <summary>
        /// 石テクスチャのファイル名
        /// </summary>
        public string StoneTexture
        {
            get
            {
                // Same empty-name fallback, returning Stone.
                if (Core.strStoneTexture == "")
                {
                    return ("Stone");
                }
                else
                {
                    return (Core.strStoneTexture);
                }
            }
            set
            {
                Core.Ground.StoneTextureSet(value);
            }
        }
        /// <summary>
        /// 地表模様の境界を調整するマスク模様ファイル名
        /// </summary>
        public string MaskTexture
        {
            get
            {
                // Same empty-name fallback, returning Mask.
                if (Core.strMaskTexture == "")
                {
                    return ("Mask");
                }
                else
                {
                    return (Core.strMaskTexture);
                }
            }
            set
            {
                Core.Ground.MaskTextureSet(value);
            }
        }
        /// <summary>
        /// 地表の岩オブジェクトに貼る模様
        /// </summary>
        public string RockObjectTexture
        {
            get
            {
                // Same empty-name fallback, returning Rock Object.
                if (Core.strRockObjectTexture == "")
                {
                    return ("Rock Object");
                }
                else
                {
                    return (Core.strRockObjectTexture);
                }
            }
            set
            {
                // Goes through the ground's Rock object rather than the ground itself, and the
                // result is ignored.
                Core.Ground.Rock.RockObjectTextureSet(value);
            }
        }

        /// <summary>
        /// 星の初期化時の総水の量　ファイルロード後の微調整用
        /// </summary>
        public float TotalWater
        {
            get { return Core.TotalWater; }
            set { Core.TotalWater = value; }
        }
        /// <summary>
        /// 河川の水位
        /// </summary>
        public float RiverLevel
        {
            get { return Core.RiverLevel; }
            // Setting the river level immediately calls Water.Update with a zero step after the
            // store.
            set { Core.RiverLevel = value; Core.Water.Update(0); }
        }
        /// <summary>
        /// 地下から染み出る水量
        /// </summary>
        public float GroundWater
        {
            get { return Core.GroundWater; }
            set { Core.GroundWater = value; Core.Water.Remake(); }    //物理変数依存パラメータ
        }
        /// <summary>
        /// 染み出る流れの保持力
        /// </summary>
        public float WaterHolding
        {
            // Not stored; derived as 1 - GroundWaterSpeed / StreamSpeed. For example, StreamSpeed
            // 2 and GroundWaterSpeed 0.5 read as 0.75. A StreamSpeed of 0 yields infinity or NaN
            // under float division.
            get { return (1.0f - Core.GroundWaterSpeed / Core.StreamSpeed); }
            // The inverse of the getter: setting 0.75 with StreamSpeed 2 stores 0.5, so the stored
            // speed depends on StreamSpeed at the moment of setting.
            set { Core.GroundWaterSpeed = (1.0f - value) * Core.StreamSpeed; }
        }
        /// <summary>
        /// 流れのスケール
        /// </summary>
        public float StreamScale
        {
            get { return (Core.StreamScale); }
            set { Core.StreamScale = value; Core.Water.Remake(); }    //物理変数依存パラメータ
        }
        /// <summary>
        /// 海の色「RGB」
        /// </summary>
        public System.Drawing.Color WaterColor
        {
            get { return System.Drawing.Color.FromArgb(Core.WaterColor.ToArgb()); }
            set { Core.WaterColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 海の透過率 「１.０未満で有効になる」
        /// </summary>
        public float WaterTransparency
        {
            get { return (Core.WaterTransparency); }
            set { Core.WaterTransparency = value; }
        }
        /// <summary>
        /// 波頭の色「RGB」模様に違和感があるとき調整する項目
        /// </summary>
        public System.Drawing.Color WaterFrothColor
        {
            get { return System.Drawing.Color.FromArgb(Core.WaterFrothColor.ToArgb()); }
            set { Core.WaterFrothColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 海の透明度  １．０未満で有効
        /// </summary>
        public float WaterClarity
        {
            get { return (Core.WaterClarity); }
            set { Core.WaterClarity = value; Core.Water.Remake(); }        //マクロテクスチャに依存
        }
        /// <summary>
        /// 輝度
        /// </summary>
        public float WaterShininess
        {
            get { return (Core.WaterShininess); }
            set { Core.WaterShininess = value; }
        }
        /// <summary>
        /// 太陽入射反射光の強さ設定　初期値２０
        /// </summary>
        public float WaterSpecularReflect
        {
            get { return (Core.WaterSpecularReflect); }
            set { Core.WaterSpecularReflect = value; }
        }
        /// <summary>
        /// 波模様の数 根元１より大きい整数
        /// </summary>
        public float WaveTextureScale
        {
            get { return (Core.WaveTextureScale); }
            set { Core.WaveTextureScale = value; }
        }
        /// <summary>
        /// 波模様の最小
        /// </summary>
        public float WaveMinimum
        {
            get { return (Core.WaveMinimum); }
            set { Core.WaveMinimum = value; }
        }
        /// <summary>
        /// 波模様オプション　表示　小模様として太陽方向の移動縞を表示する
        /// </summary>
        public bool StripeEnable
        {
            get { return (Core.boolStripeEnable); }
            set { Core.boolStripeEnable = value; }
        }
        /// <summary>
        /// 波オプションの太さ
        /// </summary>
        public float StripeWaveSize
        {
            get { return (Core.StripeWaveSize); }
            set { Core.StripeWaveSize = value; }
        }
        /// <summary>
        /// 波オプションの間隔
        /// </summary>
        public float StripeWaveSpeed
        {
            get { return (Core.StripeWaveSpeed); }
            set { Core.StripeWaveSpeed = value; }
        }
        /// <summary>
        /// 波模様の角度感度
        /// </summary>
        public float NettedRayPow
        {
            get { return (Core.NettedRayPow); }
            set { Core.NettedRayPow = value; }
        }
        /// <summary>
        /// 海の環境光
        /// </summary>
        public System.Drawing.Color WaterAmbient
        {
            get { return System.Drawing.Color.FromArgb(Core.WaterAmbient.ToArgb()); }
            set { Core.WaterAmbient = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 海水の水深による緑の透明化率
        /// </summary>
        public float WaterDepthLose
        {
            get { return (Core.WaterDepthLose); }
            set { Core.WaterDepthLose = value; Core.Ground.Remake(); }  //物理変数に依存
        }
        /// <summary>
        /// 海水の水深による透明化ファクタ
        /// </summary>
        public System.Drawing.Color WaterDepthLoseColor
        {
            get
            {
                // Treats the X, Y and Z ratios as red, green and blue and packs them to ARGB
                // through ColorValue.
                return System.Drawing.Color.FromArgb(new ColorValue(Core.WaterDepthLoseRatio.X, Core.WaterDepthLoseRatio.Y, Core.WaterDepthLoseRatio.Z).ToArgb());
            }
            set
            {
                // Each byte is divided by 255 into a 0-to-1 ratio, so R 255 gives X 1.0. The
                // colour's alpha is dropped, and the ground is then rebuilt.
                Core.WaterDepthLoseRatio = new Vector3((float)value.R / 255.0f, (float)value.G / 255.0f, (float)value.B / 255.0f);
                Core.Ground.Remake();
            }
        }
        /// <summary>
        /// フォグ表示開始距離
        /// </summary>
        public float WaterFogStart
        {
            get { return Core.WaterFogStart; }
            set { Core.WaterFogStart = value; }
        }
        /// <summary>
        /// フォグ表示終了距離
        /// </summary>
        public float WaterFogEnd
        {
            get { return Core.WaterFogEnd; }
            set { Core.WaterFogEnd = value; }
        }
        /// <summary>
        /// 水面のフォグカラー
        /// </summary>
        public System.Drawing.Color WaterFogColor
        {
            get { return System.Drawing.Color.FromArgb(Core.WaterFogColor.ToArgb()); }
            set { Core.WaterFogColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 水面を流れる水の強さ
        /// </summary>
        public float StreamPower
        {
            get { return (Core.StreamPower); }
            set { Core.StreamPower = value; }
        }
        /// <summary>
        /// 追加の水流あり
        /// </summary>
        public bool AddedStream
        {
            // The added stream properties edit the core's AddedStream object in place, without any
            // rebuild.
            get { return (Core.AddedStream.Enabled); }
            set { Core.AddedStream.Enabled = value; }
        }
        /// <summary>
        /// 追加の水流方向
        /// </summary>
        public Vector3 AddedStreamDirection
        {
            get { return (Core.AddedStream.Direction); }
            set { Core.AddedStream.Direction = value; }
        }
        /// <summary>
        /// 追加の水流速度
        /// </summary>
        public float AddedStreamSpeed
        {
            get { return (Core.AddedStream.Speed); }
            set { Core.AddedStream.Speed = value; }
        }
        /// <summary>
        /// 追加の水流方向角度の時間
        /// </summary>
        public float AddedStreamSwingSpeed
        {
            get { return (Core.AddedStream.SwingSpeed); }
            set { Core.AddedStream.SwingSpeed = value; }
        }
        /// <summary>
        /// 追加の水流方向角度の振幅度
        /// </summary>
        public float AddedStreamSwingWidth
        {
            get { return (Core.AddedStream.SwingWidth); }
            set { Core.AddedStream.SwingWidth = value; }
        }

        /// <summary>
        /// 雲の色「RGB」
        /// </summary>
        public System.Drawing.Color CloudColor
        {
            get { return System.Drawing.Color.FromArgb(Core.CloudColor.ToArgb()); }
            set { Core.CloudColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 大気の色「RGB」
        /// </summary>
        public System.Drawing.Color AtmosphereColor
        {
            get { return System.Drawing.Color.FromArgb(Core.AtmosphereColor.ToArgb()); }
            set { Core.AtmosphereColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 大気と雲のブレンド度
        /// </summary>
        public float CloudBlend
        {
            get { return (Core.CloudBlend); }
            set { Core.CloudBlend = value; }
        }
        /// <summary>
        /// 個々の大気天体の混ざる度　名称お惑星間に共通と思われる
        /// </summary>
        public float AtmosphereBlend
        {
            get { return (Core.AtmosphereBlend); }
            set { Core.AtmosphereBlend = value; }
        }
        /// <summary>
        /// 湿潤表示
        /// </summary>
        public float RainVolume
        {
            // The UI value is fifty times the stored one: UI 1 stores 0.02.
            get { return (Core.RainVolume * 50.0f); }
            set { Core.RainVolume = value * 0.02f; }
        }
        /// <summary>
        /// 乾燥表示
        /// </summary>
        public float DryVolume
        {
            // Same fiftyfold scaling as RainVolume.
            get { return (Core.DryVolume * 50.0f); }
            set { Core.DryVolume = value * 0.02f; }
        }
        /// <summary>
        /// 空の基本色系 LightShaft
        /// </summary>
        public System.Drawing.Color SkyColor
        {
            get { return System.Drawing.Color.FromArgb(Core.SkyColor.ToArgb()); }
            set { Core.SkyColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 空の日の出色系
        /// </summary>
        public System.Drawing.Color SkyMorningColor
        {
            get { return System.Drawing.Color.FromArgb(Core.SkyMorningColor.ToArgb()); }
            set { Core.SkyMorningColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 空の日没色系
        /// </summary>
        public System.Drawing.Color SkyNightColor
        {
            get { return System.Drawing.Color.FromArgb(Core.SkyNightColor.ToArgb()); }
            set { Core.SkyNightColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 太陽の日中色
        /// </summary>
        public System.Drawing.Color SunDayColor
        {
            get { return System.Drawing.Color.FromArgb(Core.SunDayColor.ToArgb()); }
            set { Core.SunDayColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 太陽の日没色
        /// </summary>
        public System.Drawing.Color SunMornigColor
        {
            get { return System.Drawing.Color.FromArgb(Core.SunMornigColor.ToArgb()); }
            set { Core.SunMornigColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 太陽の光の基本色
        /// </summary>
        public System.Drawing.Color SunLightColor
        {
            get { return System.Drawing.Color.FromArgb(Core.SunLightColor.ToArgb()); }
            set { Core.SunLightColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 太陽の光の日没色
        /// </summary>
        public System.Drawing.Color SunLightMornigColor
        {
            get { return System.Drawing.Color.FromArgb(Core.SunLightMornigColor.ToArgb()); }
            set { Core.SunLightMornigColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 太陽光の環境光
        /// </summary>
        public System.Drawing.Color SunAmbient
        {
            get { return System.Drawing.Color.FromArgb(Core.SunAmbient.ToArgb()); }
            set { Core.SunAmbient = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// フレアーの大きさ
        /// </summary>
        public float SunSize
        {
            get { return (Core.SunSize); }
            set { Core.SunSize = value; }
        }
        /// <summary>
        /// 月の大きさ
        /// </summary>
        public float MoonSize
        {
            get { return (Core.MoonSize); }
            set { Core.MoonSize = value; }
        }
        /// <summary>
        /// 月の基本色
        /// </summary>
        public System.Drawing.Color MoonColor
        {
            get { return System.Drawing.Color.FromArgb(Core.MoonColor.ToArgb()); }
            set { Core.MoonColor = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 標準気流への影響
        /// </summary>
        public float SkyPlaneSwelling
        {
            get { return (Core.SkyPlaneSwelling); }
            set { Core.SkyPlaneSwelling = value; }
        }
        /// <summary>
        /// 強風パワー　水平方向の速度
        /// </summary>
        public float WindPower
        {
            // Stored at ten times the UI value: UI 2 stores 20, and the getter divides by ten.
            get { return (Core.WindPower / 10.0f); }
            set { Core.WindPower = value * 10.0f; }
        }
        /// <summary>
        /// 追加の風あり
        /// </summary>
        public bool AddedWind
        {
            // The added wind properties edit the core's AddedWind object in place; WindFrameMove
            // animates it.
            get { return (Core.AddedWind.Enabled); }
            set { Core.AddedWind.Enabled = value; }
        }
        /// <summary>
        /// 追加の風方向
        /// </summary>
        public Vector3 AddedWindDirection
        {
            get { return (Core.AddedWind.Direction); }
            set { Core.AddedWind.Direction = value; }
        }
        /// <summary>
        /// 追加の風速度
        /// </summary>
        public float AddedWindSpeed
        {
            get { return (Core.AddedWind.Speed); }
            set { Core.AddedWind.Speed = value; }
        }
        /// <summary>
        /// 追加の風の方向角度の時間
        /// </summary>
        public float AddedWindSwingSpeed
        {
            get { return (Core.AddedWind.SwingSpeed); }
            set { Core.AddedWind.SwingSpeed = value; }
        }
        /// <summary>
        /// 追加の風の方向角度の振幅度
        /// </summary>
        public float AddedWindSwingWidth
        {
            get { return (Core.AddedWind.SwingWidth); }
            set { Core.AddedWind.SwingWidth = value; }
        }
        /// <summary>
        /// 空の環境光
        /// </summary>
        public System.Drawing.Color SkyAmbient
        {
            get { return System.Drawing.Color.FromArgb(Core.SkyAmbient.ToArgb()); }
            set { Core.SkyAmbient = ColorValue.FromColor(value); }
        }
        /// <summary>
        /// 夜間の空のフォグのイボ感
        /// </summary>
        public float FogNightLose
        {
            get { return (Core.FogNightLose); }
            set { Core.FogNightLose = value; }
        }
        /// <summary>
        /// 空のフォグの表示開始距離
        /// </summary>
        public float SkyFogStart
        {
            get { return (Core.SkyFogStart); }
            set { Core.SkyFogStart = value; }
        }
        /// <summary>
        /// 空のフォグの表示終了距離
        /// </summary>
        public float SkyFogEnd
        {
            get { return (Core.SkyFogEnd); }
            set { Core.SkyFogEnd = value; }
        }
        /// <summary>
        /// 空のフォグのカラー
        /// </summary>
        public System.Drawing.Color SkyFogColor
        {
            get { return System.Drawing.Color.FromArgb(Core.SkyFogColor.ToArgb()); }
            set { Core.SkyFogColor = ColorValue.FromColor(value); }
        }

        /// <summary>
        /// 時間進行スケール　0.0＝停止、1.0=実時間、1576.15f=１年
        /// </summary>
        public float DaySecond
        {
            get { return Core.DaySecond; }
            set { Core.DaySecond = value; }
        }
        /// <summary>
        /// 月と惑星の会合周期
        /// </summary>
        public float MonthMinute
        {
            get { return Core.MonthMinute; }
            set { Core.MonthMinute = value; }
        }
        /// <summary>
        /// 年単位「惑星が太陽を１周するのにかかる日数」
        /// </summary>
        public float YearMinute
        {
            get { return Core.YearMinute; }
            set { Core.YearMinute = value; }
        }
        /// <summary>
        /// 惑星１日の公転速度の補正
        /// <remarks>
        /// MonthMinute&gt;&gt;YearMinuteのときに（例えば周期の長い惑星と短い月）
        /// 公転速度補正係数が0になってしまうので、ＰｌａｎｅｔＨｏｕｒを継続させるための補正係数を作る、通常は１時間
        /// </remarks>
        /// </summary>
        public float PlanetHour
        {
            get
            {
                return (Core.PlanetHour);
            }
            set
            {
                Core.PlanetHour = value;
            }
        }
        /// <summary>
        /// 月の公転速度補正
        /// </summary>
        public float MoonDay
        {
            get { return Core.MoonDay; }
            set { Core.MoonDay = value; }
        }
        /// <summary>
        /// 惑星のチルトに対する通年の傾き　北半球での夏の日射量になる日周の節
        /// </summary>
        public float SumMonth
        {
            get { return Core.SumMonth; }
            set { Core.SumMonth = value; }
        }
        /// <summary>
        /// パーリンアニメ更新間隔
        /// </summary>
        public float PanimInterval
        {
            get { return (Core.PanimInterval); }
            set { Core.PanimInterval = value; }
        }

        /// <summary>
        /// 星座を表示有効
        /// </summary>
        public bool Constellation
        {
            get { return Core.boolConstellation; }
            set { Core.boolConstellation = value; }
        }
        /// <summary>
        /// 星キューブテクスチャの有効
        /// </summary>
        public bool StarTexture
        {
            get { return Core.boolStarTexture; }
            set { Core.boolStarTexture = value; }
        }
        /// <summary>
        /// 星キューブテクスチャ固定
        /// </summary>
        public bool FixedCube
        {
            get { return Core.boolFixedCube; }
            set { Core.boolFixedCube = value; }
        }

        /// <summary>
        /// 星キューブテクスチャ模様
        /// </summary>
        public string CubeTexture
        {
            get
            {
                // Same empty-name fallback as the ground textures, returning Star.
                if (Core.strCubeTexture == "")
                {
                    return ("Star");
                }
                else
                {
                    return (Core.strCubeTexture);
                }
            }
            set
            {
                // The setter goes through the core's Space object, while Paste in Space mode
                // assigns strCubeTexture directly without that call.
                Core.Space.CubeTextureSet(value);
            }
        }

        /// <summary>
        /// ＺＸ平面に対するＹ軸の角度、α
        /// </summary>
        public float PlanetAxisZ
        {
            get { return (Core.PlanetAxisZ); }
            set { Core.PlanetAxisZ = value; }
        }

        /// <summary>
        /// ライフ模様モディファイアインスタンス
        /// </summary>
        public clsALife ALife
        {
            // Returns the current core's ALife object by reference, so callers can reach its
            // models and lives directly.
            get { return (Core.ALife); }
        }
        /// <summary>
        /// ライフ模様モディファイア更新　リバースＴＩＮ用
        /// </summary>
        public bool boolLifeUpdate
        {
            get { return Core.boolLifeUpdate; }
            set { Core.boolLifeUpdate = value; }
        }
        /// <summary>
        /// 現在編集している生物
        /// </summary>
        public int ModelIndex
        {
            // ModelIndex and LifeIndex form the selection that WalkThroughChaseSetID and
            // owlException read; a LifeIndex of -1 is treated as no selection.
            get { return Core.ModelIndex; }
            set { Core.ModelIndex = value; }
        }
        /// <summary>
        /// 選択した種全体から選択した１個体のインデックス
        /// </summary>
        public int LifeIndex
        {
            get { return Core.LifeIndex; }
            set { Core.LifeIndex = value; }
        }
        /// <summary>
        /// 表示をＤｏｕｂｌｅＥｄｉｔモードにする
        /// </summary>
        public bool EditView
        {
            get { return Core.boolEditView; }
            set { Core.boolEditView = value; }
        }
        /// <summary>
        /// 編集主モード
        /// </summary>
        public bool EditMode
        {
            get { return Core.boolEditMode; }
            set { Core.boolEditMode = value; }
        }
        /// <summary>
        /// 選択ライフ「オブジェクト・匍匐体」編集モード　練習範囲は大きめのタイルサイズ
        /// </summary>
        public bool EditLife
        {
            get { return Core.boolEditLife; }
            set { Core.boolEditLife = value; }
        }
        /// <summary>
        /// 温度感度表示
        /// </summary>
        public bool TemperatureShow
        {
            get { return (Core.boolTemperatureShow); }
            // Toggling the view always rebuilds the ground. The temperature setters above rebuild
            // only while this flag is true.
            set { Core.boolTemperatureShow = value; Core.Ground.Remake(); }
        }
        /// <summary>
        /// Read-only value from the core; DrainMax below is its settable counterpart.
        /// </summary>
        public float DrainVolume
        {
            get { return (Core.DrainVolume); }
        }
        public bool EditDrow
        {
            // The Edit properties from here on forward to the current core's Ground object rather
            // than to the core.
            get { return (Core.Ground.EditDrow); }
            set { Core.Ground.EditDrow = value; }
        }
        public int EditSize
        {
            get { return (Core.Ground.EditSize); }
            set { Core.Ground.EditSize = value; }
        }
        public int EditDepth
        {
            // Stored in hundredths. The getter multiplies by 100.01 before truncating, so a stored
            // 0.2499999 gives 25.0025 → 25, where ×100 would truncate 24.99999 to 24.
            get { return (int)(Core.Ground.EditDepth * 100.01f); }
            // The integer is divided by the float 100.0f, so the division is fractional: 7 becomes
            // 0.07.
            set { Core.Ground.EditDepth = value / 100.0f; }
        }
        public clsCore.EDIT_PAINT EditPaintMode
        {
            get { return (Core.Ground.EditPaintMode); }
            set { Core.Ground.EditPaintMode = value; }
        }
        public clsCore.EDIT_KIND EditKind
        {
            get { return (Core.Ground.EditKind); }
            set { Core.Ground.EditKind = value; }
        }
        public System.Drawing.Color EditSurfaceColor
        {
            get { return System.Drawing.Color.FromArgb(Core.Ground.EditSurfaceColor.ToArgb()); }
            set { Core.Ground.EditSurfaceColor = ColorValue.FromColor(value); }
        }
        public int FlowerIndex
        {
            get { return (Core.Ground.EditFlowerIndex); }
            set { Core.Ground.EditFlowerIndex = value; }
        }
        public System.Drawing.Color EditStoneColor
        {
            get { return System.Drawing.Color.FromArgb(Core.Ground.EditStoneColor.ToArgb()); }
            set { Core.Ground.EditStoneColor = ColorValue.FromColor(value); }
        }
        public int StreamIndex
        {
            get { return (Core.Ground.EditStreamIndex); }
            set { Core.Ground.EditStreamIndex = value; }
        }
        public float DrainMax
        {
            get { return (Core.DrainMax); }
            set { Core.DrainMax = value; }
        }

        /// <summary>
        /// The four edit steps forward to the core's Camera with no arguments; any step size is
        /// decided there.
        /// </summary>
        public void EditForward()
        {
            Core.Camera.EditForward();
        }
        public void EditBack()
        {
            Core.Camera.EditBack();
        }
        public void EditLeft()
        {
            Core.Camera.EditLeft();
        }
        public void EditRight()
        {
            Core.Camera.EditRight();
        }

        /// <summary>
        /// 惑星をカメラでレイピックしたときのＭｏｄｅｌ，Ｌｉｆｅインデックスを検索
        /// </summary>
        public bool RayPickUp(Point e, ref int ModelIndex, ref int LifeIndex)
        {
            // Builds the far-plane point under the cursor in view space, carries it into world
            // space, and asks the life factory to trace from the camera to it. Hits come back
            // through RayCallback, which fills mRayPickLife and mRayPickDistance before the check
            // below.
            float length;
            Vector3 rayPos = new Vector3(0, 0, 0);
            // Z is minus the back-plane distance, and the X and Y scaling below is derived from
            // this Z.
            rayPos.Z = -Core.BackPlane;
            // The frustum height at that depth is Z × tan(fov/2) × 2, which is negative because Z
            // is. With back plane 1000 and fov 90°, length is -2000, so the top pixel row gives Y
            // = +1000 and the bottom row gives Y = -1000.
            length = rayPos.Z * (float)Math.Tan(Core.Clip.Fov / 2.0f) * 2.0f;
            // Uses the size of render target 0, so the cursor point must be in that surface's
            // pixel coordinates.
            SurfaceDescription sd = mDXDevice.GetRenderTarget(0).Description;
            rayPos.Y = length * (((float)e.Y) / (float)sd.Height - 0.5f);
            length = length * Core.Clip.Aspect;
            // Width is height times aspect. With aspect 1.333 the length becomes -2666, so the
            // left edge gives X = -1333 and the right edge +1333.
            rayPos.X = -length * (((float)e.X) / (float)sd.Width - 0.5f);
            // The inverse view matrix moves the view-space point into the same space as
            // cameraPosition, which is the ray start passed to RayTrace.
            rayPos = Vector3.TransformCoordinate(rayPos, Matrix.Invert(Core.Clip.ViewMatrix));
            // Clears the factory's sphere-demo flag before tracing; the static boolSphereDemo of
            // this class is a separate field.
            Core.ALife.Factory.boolSphereDemo = false;

            // The incoming indices name the previous selection. When both are valid, that life
            // becomes mRaySelectLife, which RayCallback favours whenever the ray touches it, so
            // clicking it again keeps it selected even if another life is nearer.
            if (ModelIndex >= 0 && LifeIndex >= 0)
            {
                mRaySelectLife = Core.ALife.Model(ModelIndex).Life(LifeIndex);
            }
            else
            {
                mRaySelectLife = null;
            }
            // Reset before every trace; float.MaxValue doubles as the nothing-hit marker checked
            // after RayTrace.
            mRayPickLife = null;
            mRayPickDistance = float.MaxValue;

            // The check that follows assumes RayCallback has run for every hit before RayTrace
            // returns.
            Core.ALife.Factory.RayTrace(Core.Clip.cameraPosition, rayPos);
            if (mRayPickDistance != float.MaxValue)
            {
                // Converts the picked life back into model and life indices through the ref
                // parameters.
                Core.ALife.LifeIndexGet(mRayPickLife, ref ModelIndex, ref LifeIndex);
                return true;
            }
            else
            {
                // On a miss both ref indices become -1, which clears the caller's selection.
                ModelIndex = -1;
                LifeIndex = -1;
                return false;
            }
        }
        /// <summary>
        /// The picked life stays stored after RayPickUp returns so that MoveLife can drag it later.
        /// </summary>
        private clsLife mRayPickLife = null;                              //レイピックキャリブレーション
        private clsLife mRaySelectLife = null;                            //レイピックキャリブレーション
        /// <summary>
        /// Distance from the camera to the best hit so far; 0 marks a hit on the previously
        /// selected life.
        /// </summary>
        private float mRayPickDistance;                            //レイピックキャリブレーション
        //コールバック
        private void RayCallback(SpherePack Life)
        {
            // Only clsLife hits count; other SpherePack objects reported by the factory are
            // ignored.
            if (Life is clsLife)
            {
                float distance = Vector3.Length(Core.Clip.cameraPosition - Life.Center);
                // A hit on the previous selection sets the distance to 0, and because a length is
                // never negative no later hit can replace it.
                if ((clsLife)Life == mRaySelectLife)
                {
                    mRayPickLife = (clsLife)Life;
                    mRayPickDistance = 0.0f;
                }
                // Otherwise keeps the hit whose sphere centre is nearest the camera; the distance
                // is measured to the centre, not to where the ray enters.
                if (distance < mRayPickDistance)
                {
                    mRayPickDistance = distance;
                    mRayPickLife = (clsLife)Life;
                }
            }
        }
        /// <summary>
        /// 惑星をカメラでドラッグしたときのライフ移動のループ
        /// </summary>
        public void MoveLife(Point P0, Point P1, bool ControlKey)
        {
            // Drags mRayPickLife by the mouse motion from P0 to P1. It needs an earlier successful
            // RayPickUp; with no picked life the field is null and the first dereference throws.
            float length;
            Vector3 vTraction = new Vector3(0, 0, 0);
            // With the control key, vertical motion moves the life along the line to the camera at
            // 0.02 units per pixel; dragging 50 pixels down moves it 1 unit closer.
            if (ControlKey)
            {
                vTraction = Vector3.Normalize(Core.Clip.cameraPosition - mRayPickLife.Center) * (float)(P1.Y - P0.Y) * 0.02f;
            }
            else
            {
                // Without the key, the frustum height at the life's own distance converts pixels
                // to world units so the object follows the cursor at its depth. At distance 100
                // and fov 90° the screen height spans 200 units, so dragging half the height moves
                // it 100.
                length = Vector3.Length(Core.Clip.cameraPosition - mRayPickLife.Center);
                length = length * (float)Math.Tan(Core.Clip.Fov / 2.0f) * 2.0f;
                SurfaceDescription sd = mDXDevice.GetRenderTarget(0).Description;
                // P0 minus P1 makes upward drags positive Y, and negating the X term makes
                // rightward drags positive X.
                vTraction.Y = length * ((float)(P0.Y - P1.Y) / (float)sd.Height);
                length = length * Core.Clip.Aspect;
                vTraction.X = -length * ((float)(P0.X - P1.X) / (float)sd.Width);
                // TransformNormal ignores translation, so the inverse view only rotates the offset
                // into world axes before it is added to the position.
                vTraction = Vector3.TransformNormal(vTraction, Matrix.Invert(Core.Clip.ViewMatrix));
            }

            mRayPickLife.SetPosition(mRayPickLife.plaPosition + vTraction, -1);
        }

        /// <summary>
        /// マップデータ
        /// </summary>
        public clsMap[] Map
        {
            // Returns the current core's map array by reference.
            get { return Core.Map; }
        }
        /// <summary>
        /// マップ指定から惑星座標を求める
        /// </summary>
        public Vector3 mapLocationToPlanet(Location mapLoca)
        {
            return Core.mapLocationToPlanet(mapLoca);
        }
        /// <summary>
        /// 惑星座標からマップ座標を求める
        /// </summary>
        public Location PlanetToMapPosition(Vector3 plaPosition)
        {
            return Core.PlanetToMapPosition(plaPosition);
        }

        /// <summary>
        /// スフィアベース描画
        /// </summary>
        public bool SphereDemo
        {
            // Reads and writes the static field, so the value is shared by every clsPlanet
            // instance instead of following the current core.
            get { return boolSphereDemo; }
            set { boolSphereDemo = value; }
        }
        /// <summary>
        /// スフィア編集
        /// </summary>
        public SPHERE_STATE SphereState
        {
            get
            {
                return Core.SphereState;
            }
            set
            {
                Core.SphereState = value;
            }
        }
        /// <summary>
        /// 葉を生成する範囲
        /// </summary>
        public float SphereRootsize
        {
            get
            {
                return Core.SphereRootsize;
            }
            set
            {
                Core.SphereRootsize = value;
            }
        }
        /// <summary>
        /// 葉の生成サイズ
        /// </summary>
        public float SphereLeafsize
        {
            get
            {
                return Core.SphereLeafsize;
            }
            set
            {
                Core.SphereLeafsize = value;
            }
        }
        /// <summary>
        /// 重力係数
        /// </summary>
        public float SphereGravy
        {
            get { return (Core.SphereGravy); }
            set { Core.SphereGravy = value; }
        }

        /// <summary>
        /// ｏｗｌで検出された脳ミソのエラー
        /// </summary>
        public bool owlException
        {
            get
            {
                // Reports an error only when a life is selected, that life exists, and its owl
                // flag is enabled, and then only for a non-zero Exception; every other path
                // returns false.
                if (Core.LifeIndex != -1)
                {
                    clsLife Life = Core.ALife.Model(Core.ModelIndex).Life(Core.LifeIndex);
                    if (Life != null)
                    {
                        if (Life.lifPrms.owlEnable)
                        {
                            return ((Life.Brain.Exception != 0) ? true : false);
                        }
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// ｏｗｌ編集脳ミソ中のデバッグフラグ
        /// </summary>
        public string owlDebug
        {
            get { return (Core.owlDebug); }
            set { Core.owlDebug = value; }
        }
        /// <summary>
        /// ｏｗｌで検出されたエラーメッセージ
        /// </summary>
        public string owlError
        {
            get { return (Core.owlError); }
        }
        /// <summary>
        /// ｏｗｌで発生したエラーの転送先はエディットの行位置
        /// </summary>
        public int owlErrorPosition
        {
            get { return (Core.owlErrorPosition); }
        }

        /// <summary>
        /// 惑星をドロー可能にする
        /// </summary>
        /// <param name="SetDevice"></param>
        public void InitializeDevice(Device SetDevice)
        {
            // The device is stored first because every effect constructor and texture load below
            // uses it. The ALife effect is always built; the six other effects are built only when
            // boolUniverseUse is true.
            mDXDevice = SetDevice;
            ALifeShader = new ALifeEffect(mDXDevice, WPFDx);
            if (boolUniverseUse)
            {
                EditShader = new EditEffect(mDXDevice, WPFDx);
                SpaceShader = new clsSpace.SpaceEffect(mDXDevice, WPFDx);
                SkyShader = new clsSky.SkyEffect(mDXDevice, WPFDx);
                WaterShader = new clsWater.WaterEffect(mDXDevice, WPFDx);
                GroundShader = new clsGround.GroundEffect(mDXDevice, WPFDx);
                RockShader = new clsRock.RockEffect(mDXDevice, WPFDx);
            }

            // The 60 wave textures are embedded resources named with a three-digit index from
            // {0:000}, running from 000 to 059.
            Assembly Asy = System.Reflection.Assembly.GetExecutingAssembly();
            NettedRayTexture = new Texture[60];
            //WPF用テクスチャ
            if (WPFDx.boolExMode)
            {
                // In Ex mode each texture is created through WPFDx.TextureCreateEx; otherwise
                // TextureLoader reads each resource stream onto the device directly.
                for (int Index = 0; Index < 60; Index++)
                {
                    NettedRayTexture[Index] = WPFDx.TextureCreateEx(Asy.GetManifestResourceStream(string.Format("Planet.Texture.Water.NettedRay{0:000}.dds", Index)));
                }
            }
            else
            {
                for (int Index = 0; Index < 60; Index++)
                {
                    NettedRayTexture[Index] = Microsoft.DirectX.Direct3D.TextureLoader.FromStream(mDXDevice, Asy.GetManifestResourceStream(string.Format("Planet.Texture.Water.NettedRay{0:000}.dds", Index)));
                }
            }
        }

        /// <summary>
        /// 文字バッファをピクチャボックスに割り当てる
        /// </summary>
        public static void SetBufferGrap(PictureBox Pic)
        {
            // Static, so one buffer is shared by all instances. Any previous buffer is disposed
            // before a new one is allocated at the picture box's size, and GrapRatio is the height
            // divided by 130, so a 260-pixel-high box gives 2.0.
            Graphics grap = Pic.CreateGraphics();
            Rectangle Rect = new Rectangle(0, 0, Pic.Width, Pic.Height);
            if (BufferGrap != null)
            {
                BufferGrap.Dispose();
            }
            BufferGrap = BufferedGraphicsManager.Current.Allocate(grap, Rect);
            GrapRect = Rect;
            GrapRatio = (float)Rect.Height / 130.0f;
        }

        /// <summary>
        /// Joins each core's thread before disposing the device, so no core is still running when
        /// the device goes away; the shared static buffer is disposed as well.
        /// </summary>
        public void Dispose()
        {
            foreach (clsCore s in mcolCore)
            {
                s.ThreadJoin();
            }
            if (mDXDevice != null)
            {
                mDXDevice.Dispose();
            }
            if (BufferGrap != null)
            {
                BufferGrap.Dispose();
            }
        }

        /// <summary>
        /// Owns one effect loaded from an embedded resource, handles for its diffuse colour and
        /// world-view-projection parameters, a position-only vertex declaration, a fixed 24-vertex
        /// box buffer and a two-vertex line buffer. Each Render method sets render states, runs
        /// every pass of EditTechnique and restores the depth states it changed.
        /// </summary>
        public class EditEffect
        {
            public Microsoft.DirectX.Direct3D.Device Device;

            private Microsoft.DirectX.Direct3D.Pool mPoolMode;
            private Microsoft.DirectX.Direct3D.Effect Effect;
            private Microsoft.DirectX.Direct3D.EffectHandle EditDiffuse;
            private Microsoft.DirectX.Direct3D.EffectHandle worldViewProjection;
            private Microsoft.DirectX.Direct3D.EffectHandle EditTechnique;
            private Microsoft.DirectX.Direct3D.VertexDeclaration EditPointDeclaration;
            private Microsoft.DirectX.Direct3D.VertexBuffer VBBox;                   //レイピック用の足場になるキューブボックスのライン
            private Microsoft.DirectX.Direct3D.VertexBuffer VBLine;                   //ライン描画用

            public EditEffect(Microsoft.DirectX.Direct3D.Device DXDevice, clsWPFDx WPFDx)
            {
                Device = DXDevice;
                // Ex mode uses Pool.Default and otherwise Pool.Managed; both vertex buffers below
                // are created in this pool.
                if (WPFDx.boolExMode)
                {
                    mPoolMode = Microsoft.DirectX.Direct3D.Pool.Default;
                }
                else
                {
                    mPoolMode = Microsoft.DirectX.Direct3D.Pool.Managed;
                }

                System.Reflection.Assembly Asy = System.Reflection.Assembly.GetExecutingAssembly();
                // The parameter and technique names fetched next must exist in the loaded effect
                // for the handles to be usable.
                this.Effect = Microsoft.DirectX.Direct3D.Effect.FromStream(this.Device, Asy.GetManifestResourceStream("Planet.Universe.Edit.fx"), null, null, Microsoft.DirectX.Direct3D.ShaderFlags.None, null);
                this.EditDiffuse = this.Effect.GetParameter(null, "EditDiffuse");
                this.worldViewProjection = this.Effect.GetParameter(null, "worldViewProjection");
                this.EditTechnique = this.Effect.GetTechnique("EditTechnique");

                // A single float3 position at offset 0, matching POINT_FORMAT's 12-byte stride.
                Microsoft.DirectX.Direct3D.VertexElement[] Elem = new Microsoft.DirectX.Direct3D.VertexElement[] {
                    new Microsoft.DirectX.Direct3D.VertexElement(0, 0, Microsoft.DirectX.Direct3D.DeclarationType.Float3, Microsoft.DirectX.Direct3D.DeclarationMethod.Default, Microsoft.DirectX.Direct3D.DeclarationUsage.Position, 0),
		            Microsoft.DirectX.Direct3D.VertexElement.VertexDeclarationEnd
	            };
                this.EditPointDeclaration = new Microsoft.DirectX.Direct3D.VertexDeclaration(this.Device, Elem);

                // 24 vertices are 12 edges × 2 endpoints of a unit cube centred on the origin with
                // corners at ±0.5, drawn later as a 12-line LineList.
                VBBox = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(EditEffect.POINT_FORMAT), 24, this.Device, 0, EditEffect.POINT_FORMAT.Format, mPoolMode);
                Microsoft.DirectX.GraphicsStream pLine = VBBox.Lock(0, 0, Microsoft.DirectX.Direct3D.LockFlags.NoSystemLock);
                // The first four calls trace the top square at y = +0.5, the next four the bottom
                // square at y = -0.5, and the last four the vertical edges joining them.
                SelectBoxLine(pLine, new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.5f, 0.5f, -0.5f));
                SelectBoxLine(pLine, new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f));
                SelectBoxLine(pLine, new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, 0.5f));
                SelectBoxLine(pLine, new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f));
                SelectBoxLine(pLine, new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, -0.5f));
                SelectBoxLine(pLine, new Vector3(0.5f, -0.5f, -0.5f), new Vector3(-0.5f, -0.5f, -0.5f));
                SelectBoxLine(pLine, new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(-0.5f, -0.5f, 0.5f));
                SelectBoxLine(pLine, new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f));
                SelectBoxLine(pLine, new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f));
                SelectBoxLine(pLine, new Vector3(0.5f, 0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f));
                SelectBoxLine(pLine, new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(-0.5f, -0.5f, -0.5f));
                SelectBoxLine(pLine, new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(-0.5f, -0.5f, 0.5f));
                VBBox.Unlock();

                // Two-vertex buffer that every RenderLine call refills.
                VBLine = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(EditEffect.POINT_FORMAT), 2, this.Device, 0, EditEffect.POINT_FORMAT.Format, mPoolMode);
            }

            /// <summary>
            /// ＶＢにセレクションキューブの１辺を書き込む
            /// </summary>
            private void SelectBoxLine(Microsoft.DirectX.GraphicsStream pLine, Vector3 P0, Vector3 P1)
            {
                // Each call appends two vertices at the stream's current position, so the order of
                // calls fixes the order of vertices.
                EditEffect.POINT_FORMAT S;
                S.Position = P0;
                EditEffect.POINT_FORMAT E;
                E.Position = P1;
                pLine.Write(S);
                pLine.Write(E);
            }
            /// <summary>
            /// ラインオブジェクトの描画
            /// </summary>
            internal void RenderPoint(clsCore mCore, Microsoft.DirectX.Direct3D.VertexBuffer OverflowBuffer, Microsoft.DirectX.Direct3D.VertexBuffer DrainBuffer, Microsoft.DirectX.Direct3D.VertexBuffer EditBuffer, int EditPointCount)
            {
                // Points are drawn at size 3 with fog and depth testing off, so they stay visible
                // through terrain.
                Device.RenderState.FogEnable = false;
                Device.RenderState.ZBufferEnable = false;
                Device.RenderState.ZBufferWriteEnable = false;
                Device.RenderState.PointScaleEnable = false;
                Device.RenderState.PointSize = 3.0f;

                // Only view × projection is set, so the point buffers are drawn as world-space
                // positions.
                this.Effect.SetValue(worldViewProjection, mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
                this.Effect.Technique = this.EditTechnique;
                this.Device.VertexDeclaration = EditPointDeclaration;
                int Pass = this.Effect.Begin(0);
                for (int IndexP = 0; IndexP < Pass; IndexP++)
                {
                    this.Effect.BeginPass(IndexP);
                    // Each set is drawn only when it is non-empty: overflow cells in dark green,
                    // drain cells in dark red, and edit points in blue. The counts come from the
                    // core's lists or the caller.
                    if (mCore.CellOverflow.Count != 0)
                    {
                        this.Effect.SetValue(EditDiffuse, new Microsoft.DirectX.Direct3D.ColorValue(0.0f, 0.5f, 0.0f));
                        // CommitChanges is required because the colour changes inside an active
                        // pass.
                        this.Effect.CommitChanges();
                        this.Device.SetStreamSource(0, OverflowBuffer, 0);
                        this.Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.PointList, 0, mCore.CellOverflow.Count);
                    }
                    if (mCore.CellDrain.Count != 0)
                    {
                        this.Effect.SetValue(EditDiffuse, new Microsoft.DirectX.Direct3D.ColorValue(0.5f, 0.0f, 0.0f));
                        this.Effect.CommitChanges();
                        this.Device.SetStreamSource(0, DrainBuffer, 0);
                        this.Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.PointList, 0, mCore.CellDrain.Count);
                    }
                    if (EditPointCount != 0)
                    {
                        this.Effect.SetValue(EditDiffuse, new Microsoft.DirectX.Direct3D.ColorValue(0.0f, 0.0f, 1.0f));
                        this.Effect.CommitChanges();
                        this.Device.SetStreamSource(0, EditBuffer, 0);
                        this.Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.PointList, 0, EditPointCount);
                    }
                    this.Effect.EndPass();
                }
                this.Effect.End();

                // Restores point size and depth states and forces point sprites and point scaling
                // off; fog is left off.
                Device.RenderState.PointSize = 1.0f;
                Device.RenderState.PointSpriteEnable = false;
                Device.RenderState.PointScaleEnable = false;
                Device.RenderState.ZBufferEnable = true;
                Device.RenderState.ZBufferWriteEnable = true;
            }
            /// <summary>
            /// 川の形を探査する
            /// </summary>
            internal void RenderStream(clsCore mCore, clsWater.DIAMOND_TILE[] mDiaTile)
            {
                // Draws every tile's stream lines in red with depth testing on but depth writes
                // off, so the lines are hidden by nearer terrain but do not occlude anything.
                Device.RenderState.FogEnable = false;
                Device.RenderState.ZBufferWriteEnable = false;
                this.Effect.SetValue(EditDiffuse, new Microsoft.DirectX.Direct3D.ColorValue(1.0f, 0.0f, 0.0f));
                this.Effect.Technique = this.EditTechnique;
                this.Device.VertexDeclaration = EditPointDeclaration;

                // Each tile buffer holds 64 lines: the first 36 belong to the LD half and the
                // remaining 28 (8 × 8 - 36) to the RU half.
                int LineCountLD = 32 + 4;
                int LineCountRU = 8 * 8 - LineCountLD;
                int Pass = this.Effect.Begin(0);
                for (int IndexP = 0; IndexP < Pass; IndexP++)
                {
                    this.Effect.BeginPass(IndexP);
                    // Loops maps by the length of mDiaTile and indexes mCore.Map with the same i,
                    // so both arrays must line up entry for entry.
                    for (int i = 0; i < mDiaTile.Length; i++)
                    {
                        for (int IndexZ = 0; IndexZ < mCore.TileCount; IndexZ++)
                        {
                            for (int IndexA = 0; IndexA < mCore.TileCount; IndexA++)
                            {
                                // Diagonal tiles straddle both halves, so each visible half gets
                                // its own matrix from mtxTile(true) or mtxTile(false) and draws
                                // from its own range of the buffer.
                                if (IndexA == IndexZ)
                                {

                                    if (mCore.Map[i].WTile[IndexA, IndexZ].VisibleLD[0] == true)
                                    {
                                        Microsoft.DirectX.Matrix mtxView = mCore.Map[i].mtxTile(true);
                                        this.Effect.SetValue(worldViewProjection, mtxView * mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
                                        this.Effect.CommitChanges();
                                        Device.SetStreamSource(0, mDiaTile[i].TerrainTile[IndexA, IndexZ].VBStream, 0);
                                        Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.LineList, 0, LineCountLD);
                                    }
                                    if (mCore.Map[i].WTile[IndexA, IndexZ].VisibleRU[0] == true)
                                    {
                                        Microsoft.DirectX.Matrix mtxView = mCore.Map[i].mtxTile(false);
                                        this.Effect.SetValue(worldViewProjection, mtxView * mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
                                        this.Effect.CommitChanges();
                                        // RU lines start after the LD vertices, at 36 lines × 2
                                        // vertices × 12 bytes = 864 bytes into the buffer.
                                        Device.SetStreamSource(0, mDiaTile[i].TerrainTile[IndexA, IndexZ].VBStream, LineCountLD * 2 * POINT_FORMAT.StrideSize);
                                        Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.LineList, 0, LineCountRU);
                                    }
                                }
                                else
                                {
                                    Microsoft.DirectX.Matrix mtxView;
                                    // Off the diagonal, one matrix serves the whole tile:
                                    // mtxTile(true) when IndexA < IndexZ and mtxTile(false)
                                    // otherwise.
                                    if (IndexA < IndexZ)
                                    {
                                        mtxView = mCore.Map[i].mtxTile(true);
                                    }
                                    else
                                    {
                                        mtxView = mCore.Map[i].mtxTile(false);
                                    }
                                    this.Effect.SetValue(worldViewProjection, mtxView * mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
                                    this.Effect.CommitChanges();
                                    // When both halves are visible, all 64 lines go out in one
                                    // draw; otherwise each visible half is drawn alone, using the
                                    // same offsets as the diagonal case.
                                    if (mCore.Map[i].WTile[IndexA, IndexZ].VisibleLD[0] == true && mCore.Map[i].WTile[IndexA, IndexZ].VisibleRU[0] == true)
                                    {
                                        Device.SetStreamSource(0, mDiaTile[i].TerrainTile[IndexA, IndexZ].VBStream, 0);
                                        Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.LineList, 0, 64);
                                    }
                                    else
                                    {
                                        if (mCore.Map[i].WTile[IndexA, IndexZ].VisibleLD[0] == true)
                                        {
                                            Device.SetStreamSource(0, mDiaTile[i].TerrainTile[IndexA, IndexZ].VBStream, 0);
                                            Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.LineList, 0, LineCountLD);
                                        }
                                        if (mCore.Map[i].WTile[IndexA, IndexZ].VisibleRU[0] == true)
                                        {
                                            Device.SetStreamSource(0, mDiaTile[i].TerrainTile[IndexA, IndexZ].VBStream, LineCountLD * 2 * POINT_FORMAT.StrideSize);
                                            Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.LineList, 0, LineCountRU);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    this.Effect.EndPass();
                }
                this.Effect.End();
                Device.RenderState.ZBufferWriteEnable = true;
            }
            /// <summary>
            /// ラインボックスの描画
            /// </summary>
            internal void RenderBox(clsCore mCore, Matrix mtxWorld, Microsoft.DirectX.Direct3D.ColorValue colDiffuse)
            {
                // Draws the unit cube scaled and placed by mtxWorld, so the caller's matrix sets
                // the box size; depth is ignored so the box stays visible.
                Device.RenderState.FogEnable = false;
                Device.RenderState.ZBufferEnable = false;
                Device.RenderState.ZBufferWriteEnable = false;

                this.Effect.SetValue(EditDiffuse, colDiffuse);
                this.Effect.SetValue(worldViewProjection, mtxWorld * mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
                this.Effect.Technique = this.EditTechnique;
                this.Device.VertexDeclaration = EditPointDeclaration;
                int Pass = this.Effect.Begin(0);
                for (int IndexP = 0; IndexP < Pass; IndexP++)
                {
                    this.Effect.BeginPass(IndexP);
                    Device.SetStreamSource(0, VBBox, 0);
                    // The 12 lines read the 24 vertices written in the constructor.
                    Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.LineList, 0, 12);
                    this.Effect.EndPass();
                }
                this.Effect.End();
                Device.RenderState.ZBufferWriteEnable = true;
                Device.RenderState.ZBufferEnable = true;
            }
            /// <summary>
            /// ライン描画
            /// </summary>
            internal void RenderLine(clsCore mCore, Vector3 V0, Vector3 V1, Microsoft.DirectX.Direct3D.ColorValue Col)
            {
                // Rewrites both vertices of the shared line buffer on every call, then draws one
                // segment; only view × projection is applied, so V0 and V1 are world coordinates.
                Microsoft.DirectX.GraphicsStream pLine = VBLine.Lock(0, 0, Microsoft.DirectX.Direct3D.LockFlags.NoSystemLock);
                EditEffect.POINT_FORMAT S;
                S.Position = V0;
                EditEffect.POINT_FORMAT E;
                E.Position = V1;
                pLine.Write(S);
                pLine.Write(E);
                VBLine.Unlock();

                Device.RenderState.FogEnable = false;
                Device.RenderState.ZBufferEnable = false;
                Device.RenderState.ZBufferWriteEnable = false;

                this.Effect.SetValue(EditDiffuse, Col);
                this.Effect.SetValue(worldViewProjection, mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
                this.Effect.Technique = this.EditTechnique;
                this.Device.VertexDeclaration = EditPointDeclaration;
                int Pass = this.Effect.Begin(0);
                for (int IndexP = 0; IndexP < Pass; IndexP++)
                {
                    this.Effect.BeginPass(IndexP);
                    Device.SetStreamSource(0, VBLine, 0);
                    Device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.LineList, 0, 1);
                    this.Effect.EndPass();
                }
                this.Effect.End();

                // Only the two depth states are restored; fog stays off after the call.
                Device.RenderState.ZBufferWriteEnable = true;
                Device.RenderState.ZBufferEnable = true;
            }

            //内部構造体
            public struct POINT_FORMAT
            {
                /// <summary>
                /// Stride 12 is three 4-byte floats of Position; RenderStream uses it to compute
                /// byte offsets into tile buffers.
                /// </summary>
                public const int StrideSize = 12;
                public const Microsoft.DirectX.Direct3D.VertexFormats Format = Microsoft.DirectX.Direct3D.VertexFormats.Position;
                public Microsoft.DirectX.Vector3 Position;
            };
        }

        //------------------------------------------------------
        //コピー＆ペースト用
        public void Copy()
        {
            // Stores the core reference, not a snapshot, so edits to the source core between Copy
            // and Paste show up in what gets pasted.
            mCopyCore = Core;
            mCopyModelIndex = Core.ModelIndex;
        }
        /// <summary>
        /// コピー目的を設定し、ペースト可能状態「コピーした種と同じ種の場合false」
        /// </summary>
        public bool PasteEnable(CopyMode Mode)
        {
            // The mode is stored even when the result is false, and Paste uses whatever mode was
            // requested last.
            mCopyMode = Mode;
            switch (Mode)
            {
                case CopyMode.Creation:
                case CopyMode.Ground:
                case CopyMode.Water:
                case CopyMode.Sky:
                case CopyMode.Space:
                    // The whole-core modes need a copied core other than the current one; copying
                    // a core onto itself reports false.
                    if (mCopyCore != null && mCopyCore != Core) return true;
                    break;
                case CopyMode.Life:
                    if (mCopyCore != null)
                    {
                        // Life mode looks up both models by their stored index and allows pasting
                        // only when both exist and are different objects, so two species within
                        // one core also qualify.
                        lifPrimitives CopyModel = mCopyCore.ALife.GetModelIndex(mCopyModelIndex);
                        lifPrimitives thisModel = Core.ALife.GetModelIndex(Core.ModelIndex);
                        if (CopyModel != null && thisModel != null)
                        {
                            if (CopyModel != thisModel) return true;
                        }
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// コピーしたデータを指定した対象に貼り付ける　テキスト系など無毒なのでコピー元に直接上書きします
        /// </summary>
        /// <returns>文字列で指定されたものは模様にかかわらず，以下指定のないプロパティは設定されていません</returns>
        public string Paste()
        {
            // Every case dereferences mCopyCore, so a prior Copy is required; a true result from
            // PasteEnable guarantees one. With DoNotPaste no case matches and an empty message
            // returns.
            string Msg = "";
            switch (mCopyMode)
            {
                case CopyMode.Creation:
                    // Creation assigns core fields directly instead of going through this class's
                    // properties, so no per-field Remake runs; the sky, ground and water resets
                    // happen once at the end.
                    Core.PlanetRadius = mCopyCore.PlanetRadius;
                    Core.GroundHeight = mCopyCore.GroundHeight;
                    Core.SkyHeight = mCopyCore.SkyHeight;
                    Core.SeaLevel = mCopyCore.SeaLevel;
                    Core.boolDig = mCopyCore.boolDig;
                    Core.MeterScale = mCopyCore.MeterScale;
                    Core.Gravity = mCopyCore.Gravity;
                    Core.GroundTime = mCopyCore.GroundTime;
                    Core.GroundTimeScale = mCopyCore.GroundTimeScale;
                    // The six noise entries are copied member by member into the target's existing
                    // arrays rather than by replacing the arrays, so the two cores do not end up
                    // sharing one array.
                    for (int Index = 0; Index < 6; Index++)
                    {
                        Core.NoiseGround[Index].Noise.bmX = mCopyCore.NoiseGround[Index].Noise.bmX;
                        Core.NoiseGround[Index].Noise.bmY = mCopyCore.NoiseGround[Index].Noise.bmY;
                        Core.NoiseGround[Index].Yaw = mCopyCore.NoiseGround[Index].Yaw;
                        Core.NoiseGround[Index].Pitch = mCopyCore.NoiseGround[Index].Pitch;
                        Core.NoiseGround[Index].Roll = mCopyCore.NoiseGround[Index].Roll;
                        Core.NoiseGround[Index].mtxRot = mCopyCore.NoiseGround[Index].mtxRot;
                        Core.NoiseGround[Index].Pow = mCopyCore.NoiseGround[Index].Pow;
                    }
                    Core.SkyTime = mCopyCore.SkyTime;
                    Core.SkyTimeScale = mCopyCore.SkyTimeScale;
                    for (int Index = 0; Index < 6; Index++)
                    {
                        Core.NoiseSky[Index].Noise.bmX = mCopyCore.NoiseSky[Index].Noise.bmX;
                        Core.NoiseSky[Index].Noise.bmY = mCopyCore.NoiseSky[Index].Noise.bmY;
                        Core.NoiseSky[Index].Yaw = mCopyCore.NoiseSky[Index].Yaw;
                        Core.NoiseSky[Index].Pitch = mCopyCore.NoiseSky[Index].Pitch;
                        Core.NoiseSky[Index].Roll = mCopyCore.NoiseSky[Index].Roll;
                        Core.NoiseSky[Index].mtxRot = mCopyCore.NoiseSky[Index].mtxRot;
                        Core.NoiseSky[Index].Pow = mCopyCore.NoiseSky[Index].Pow;
                    }
                    // Reads SkyTextureSize from the source core and writes it through the target's
                    // Sky object.
                    Core.Sky.TextureSize = mCopyCore.SkyTextureSize;
                    Core.PlanetLOD = mCopyCore.PlanetLOD;
                    Core.LifeLOD = mCopyCore.LifeLOD;
                    Core.Sky.Reset();
                    Core.Ground.Reset();
                    Core.Water.Reset();
                    Core.Ground.Reset();
                    break;
                case CopyMode.Ground:
                    // Ground mode copies raw core fields, so the UI scale factors of the
                    // properties above do not apply.
                    Core.Erosion = mCopyCore.Erosion;
                    Core.EdgeErosion = mCopyCore.EdgeErosion;
                    Core.DepositionAdjust = mCopyCore.DepositionAdjust;
                    Core.SlideSlope = mCopyCore.SlideSlope;
                    Core.SlideFrequency = mCopyCore.SlideFrequency;
                    Core.SlideRockContent = mCopyCore.SlideRockContent;
                    Core.RockErosion = mCopyCore.RockErosion;
                    Core.Desert = mCopyCore.Desert;
                    Core.Highland = mCopyCore.Highland;
                    Core.DesertBlend = mCopyCore.DesertBlend;
                    Core.Grass = mCopyCore.Grass;
                    Core.Swamp = mCopyCore.Swamp;
                    Core.WeatherBlend = mCopyCore.WeatherBlend;
                    Core.Shallow = mCopyCore.Shallow;
                    Core.Deep = mCopyCore.Deep;
                    Core.UnderwaterDepth = mCopyCore.UnderwaterDepth;
                    Core.UnderwaterBlend = mCopyCore.UnderwaterBlend;
                    Core.StuffRockPow = mCopyCore.StuffRockPow;
                    Core.StuffGrassPow = mCopyCore.StuffGrassPow;
                    Core.StuffBeachPow = mCopyCore.StuffBeachPow;
                    Core.ToppingEnable = mCopyCore.boolToppingEnable;
                    Core.ToppingStonePow = mCopyCore.ToppingStonePow;
                    Core.ToppingFlowerPow = mCopyCore.ToppingFlowerPow;
                    Core.TemperatureHighCold = mCopyCore.TemperatureHighCold;
                    Core.TemperatureSeason = mCopyCore.TemperatureSeason;
                    Core.TemperatureSolarHeat = mCopyCore.TemperatureSolarHeat;
                    Core.SnowColor = mCopyCore.SnowColor;
                    Core.TemperaturePow = mCopyCore.TemperaturePow;
                    // Copies eight flower colours entry by entry.
                    for (int Loop = 0; Loop < 8; Loop++)
                    {
                        Core.FlowerColor[Loop] = mCopyCore.FlowerColor[Loop];
                    }
                    Core.GroundAmbient = mCopyCore.GroundAmbient;
                    Core.GroundFogStart = mCopyCore.GroundFogStart;
                    Core.GroundFogEnd = mCopyCore.GroundFogEnd;
                    Core.GroundFogColor = mCopyCore.GroundFogColor;
                    Core.GroundTextureScale = mCopyCore.GroundTextureScale;
                    // Each texture setter returns false when the named texture cannot be set. The
                    // name is then appended to the returned message, and the remaining textures
                    // are still tried.
                    if (Core.Ground.RockTextureSet(mCopyCore.strRockTexture) == false)
                    {
                        Msg += mCopyCore.strRockTexture + "が見つかりません。\r\n";
                    }
                    if (Core.Ground.GrassTextureSet(mCopyCore.strGrassTexture) == false)
                    {
                        Msg += mCopyCore.strGrassTexture + "が見つかりません。\r\n";
                    }
                    if (Core.Ground.FlowerTextureSet(mCopyCore.strFlowerTexture) == false)
                    {
                        Msg += mCopyCore.strFlowerTexture + "が見つかりません。\r\n";
                    }
                    if (Core.Ground.StoneTextureSet(mCopyCore.strStoneTexture) == false)
                    {
                        Msg += mCopyCore.strStoneTexture + "が見つかりません。\r\n";
                    }
                    if (Core.Ground.MaskTextureSet(mCopyCore.strMaskTexture) == false)
                    {
                        Msg += mCopyCore.strMaskTexture + "が見つかりません。\r\n";
                    }
                    if (Core.Ground.Rock.RockObjectTextureSet(mCopyCore.strRockObjectTexture) == false)
                    {
                        Msg += mCopyCore.strRockObjectTexture + "が見つかりません。\r\n";
                    }
                    // One Remake runs after all fields and textures are set.
                    Core.Remake();

                    break;
                case CopyMode.Water:
                    // Water mode copies raw fields, then rebuilds the water followed by the
                    // ground.
                    Core.GroundWater = mCopyCore.GroundWater;
                    Core.RiverLevel = mCopyCore.RiverLevel;
                    Core.TotalWater = mCopyCore.TotalWater;
                    Core.GroundWaterSpeed = mCopyCore.GroundWaterSpeed;
                    Core.StreamScale = mCopyCore.StreamScale;
                    Core.WaterColor = mCopyCore.WaterColor;
                    Core.WaterTransparency = mCopyCore.WaterTransparency;
                    Core.WaterFrothColor = mCopyCore.WaterFrothColor;
                    Core.WaterClarity = mCopyCore.WaterClarity;
                    Core.WaterShininess = mCopyCore.WaterShininess;
                    Core.WaterSpecularReflect = mCopyCore.WaterSpecularReflect;
                    Core.WaveTextureScale = mCopyCore.WaveTextureScale;
                    Core.WaveMinimum = mCopyCore.WaveMinimum;
                    Core.boolStripeEnable = mCopyCore.boolStripeEnable;
                    Core.StripeWaveSize = mCopyCore.StripeWaveSize;
                    Core.StripeWaveSpeed = mCopyCore.StripeWaveSpeed;
                    Core.NettedRayPow = mCopyCore.NettedRayPow;
                    Core.WaterAmbient = mCopyCore.WaterAmbient;
                    Core.WaterDepthLose = mCopyCore.WaterDepthLose;
                    Core.WaterDepthLoseRatio = mCopyCore.WaterDepthLoseRatio;
                    Core.WaterFogStart = mCopyCore.WaterFogStart;
                    Core.WaterFogEnd = mCopyCore.WaterFogEnd;
                    Core.WaterFogColor = mCopyCore.WaterFogColor;
                    Core.StreamPower = mCopyCore.StreamPower;
                    Core.AddedStream.Enabled = mCopyCore.AddedStream.Enabled;
                    Core.AddedStream.Direction = mCopyCore.AddedStream.Direction;
                    Core.AddedStream.SwingSpeed = mCopyCore.AddedStream.SwingSpeed;
                    Core.AddedStream.SwingWidth = mCopyCore.AddedStream.SwingWidth;
                    Core.Water.Remake();
                    Core.Ground.Remake();
                    break;
                case CopyMode.Sky:
                    // Sky mode only assigns fields; no reset or remake runs afterwards.
                    Core.CloudColor = mCopyCore.CloudColor;
                    Core.AtmosphereColor = mCopyCore.AtmosphereColor;
                    Core.CloudBlend = mCopyCore.CloudBlend;
                    Core.AtmosphereBlend = mCopyCore.AtmosphereBlend;
                    Core.RainVolume = mCopyCore.RainVolume;
                    Core.DryVolume = mCopyCore.DryVolume;
                    Core.SkyColor = mCopyCore.SkyColor;
                    Core.SkyMorningColor = mCopyCore.SkyMorningColor;
                    Core.SkyNightColor = mCopyCore.SkyNightColor;
                    Core.SunDayColor = mCopyCore.SunDayColor;
                    Core.SunMornigColor = mCopyCore.SunMornigColor;
                    Core.SunLightColor = mCopyCore.SunLightColor;
                    Core.SunLightMornigColor = mCopyCore.SunLightMornigColor;
                    Core.SunAmbient = mCopyCore.SunAmbient;
                    Core.SunSize = mCopyCore.SunSize;
                    Core.MoonSize = mCopyCore.MoonSize;
                    Core.MoonColor = mCopyCore.MoonColor;
                    Core.SkyPlaneSwelling = mCopyCore.SkyPlaneSwelling;
                    Core.WindPower = mCopyCore.WindPower;
                    Core.AddedWind.Enabled = mCopyCore.AddedWind.Enabled;
                    Core.AddedWind.Direction = mCopyCore.AddedWind.Direction;
                    Core.AddedWind.SwingSpeed = mCopyCore.AddedWind.SwingSpeed;
                    Core.AddedWind.SwingWidth = mCopyCore.AddedWind.SwingWidth;
                    Core.SkyAmbient = mCopyCore.SkyAmbient;
                    Core.FogNightLose = mCopyCore.FogNightLose;
                    Core.SkyFogStart = mCopyCore.SkyFogStart;
                    Core.SkyFogEnd = mCopyCore.SkyFogEnd;
                    Core.SkyFogColor = mCopyCore.SkyFogColor;
                    break;
                case CopyMode.Space:
                    // Space mode copies time scales, angles, star settings and both camera setups;
                    // CameraFOV and the walk-through angles move as raw radians.
                    Core.DaySecond = mCopyCore.DaySecond;
                    Core.MonthMinute = mCopyCore.MonthMinute;
                    Core.YearMinute = mCopyCore.YearMinute;
                    Core.PlanetAngle = mCopyCore.PlanetAngle;
                    Core.MoonAngle = mCopyCore.MoonAngle;
                    Core.SunAngle = mCopyCore.SunAngle;
                    Core.boolConstellation = mCopyCore.boolConstellation;
                    Core.boolStarTexture = mCopyCore.boolStarTexture;
                    Core.boolFixedCube = mCopyCore.boolFixedCube;
                    Core.strCubeTexture = mCopyCore.strCubeTexture;
                    Core.PlanetAxisZ = mCopyCore.PlanetAxisZ;
                    Core.CameraFOV = mCopyCore.CameraFOV;
                    Core.SatelliteMoveX = mCopyCore.SatelliteMoveX;
                    Core.SatelliteMoveY = mCopyCore.SatelliteMoveY;
                    Core.SatelliteOffset = mCopyCore.SatelliteOffset;
                    Core.SatelliteRotateX = mCopyCore.SatelliteRotateX;
                    Core.SatelliteRotateY = mCopyCore.SatelliteRotateY;
                    Core.WalkThroughYaw = mCopyCore.WalkThroughYaw;
                    Core.WalkThroughPitch = mCopyCore.WalkThroughPitch;
                    Core.WalkThroughRoll = mCopyCore.WalkThroughRoll;
                    Core.WalkThroughSpace = mCopyCore.WalkThroughSpace;
                    Core.Camera.WalkThroughCameraSize = mCopyCore.Camera.WalkThroughCameraSize;
                    Core.Camera.WalkThroughTargetSize = mCopyCore.Camera.WalkThroughTargetSize;
                    Core.WalkThroughCollision = mCopyCore.WalkThroughCollision;
                    break;
                case CopyMode.Life:
                    {
                        //航路編成モジュールの確認
                        lifPrimitives CopyModel = mCopyCore.ALife.GetModelIndex(mCopyModelIndex);
                        // Life mode checks both models again, so it does nothing when either is
                        // missing or both are the same object.
                        lifPrimitives thisModel = Core.ALife.GetModelIndex(Core.ModelIndex);
                        if (CopyModel != null && thisModel != null)
                        {
                            if (CopyModel != thisModel)
                            {
                                //食物連鎖
                                thisModel.egyFoodChain = CopyModel.egyFoodChain;
                                // Copies food chain, habitat ranges, behaviour weights and cruise
                                // values into the target species: four entries for HabitatSea and
                                // HabitatLand, two each for bottom, altitude and the behaviour
                                // arrays, and 4 × 2 for CruiseTri.
                                thisModel.egyEatChain = CopyModel.egyEatChain;
                                for (int Index = 0; Index < 4; Index++)
                                {
                                    thisModel.HabitatSea[Index] = CopyModel.HabitatSea[Index];
                                }
                                thisModel.HabitatBottom[0] = CopyModel.HabitatBottom[0];
                                thisModel.HabitatBottom[1] = CopyModel.HabitatBottom[1];
                                for (int Index = 0; Index < 4; Index++)
                                {
                                    thisModel.HabitatLand[Index] = CopyModel.HabitatLand[Index];
                                }
                                thisModel.HabitatAltitude[0] = CopyModel.HabitatAltitude[0];
                                thisModel.HabitatAltitude[1] = CopyModel.HabitatAltitude[1];
                                for (int Index = 0; Index < 2; Index++)
                                {
                                    thisModel.egyAlignment[Index] = CopyModel.egyAlignment[Index];
                                    thisModel.egyCohesion[Index] = CopyModel.egyCohesion[Index];
                                    thisModel.egySeparation[Index] = CopyModel.egySeparation[Index];
                                    thisModel.egyAvoidance[Index] = CopyModel.egyAvoidance[Index];
                                    thisModel.egyClimb[Index] = CopyModel.egyClimb[Index];
                                    thisModel.egySensorDist[Index] = CopyModel.egySensorDist[Index];
                                    thisModel.egyViewTheta[Index] = CopyModel.egyViewTheta[Index];
                                    thisModel.egyUnity[Index] = CopyModel.egyUnity[Index];
                                    for (int Tri = 0; Tri < 4; Tri++)
                                    {
                                        thisModel.CruiseTri[Tri, Index] = CopyModel.CruiseTri[Tri, Index];
                                    }
                                    thisModel.CruiseSway[Index] = CopyModel.CruiseSway[Index];
                                }
                                thisModel.egyRndSize = CopyModel.egyRndSize;
                            }
                        }
                    }
                    break;
            }
            // Empty when every texture loaded, or when the mode sets no textures.
            return Msg;
        }
        /// <summary>
        /// 天空模様のテクスチャリセット
        /// </summary>
        public void SkyReset()
        {
            Core.Sky.Reset();
        }
        /// <summary>
        /// 地表模様のテクスチャリセット
        /// </summary>
        public void GroundReset()
        {
            Core.Ground.Reset();
        }
        /// <summary>
        /// 海模様のテクスチャリセット
        /// </summary>
        public void WaterReset()
        {
            Core.Water.Reset();
        }

        /// <summary>
        /// Both projection setters forward to the current core's Clip object.
        /// </summary>
        public void SetProjMatrixFov(float fov, float aspect, float front, float back)
        {
            Core.Clip.SetProjMatrixFov(fov, aspect, front, back);
        }
        public void SetProjMatrix(float width, float height, float front, float back)
        {
            Core.Clip.SetProjMatrix(width, height, front, back);
        }
        public Matrix WorldMatrix
        {
            get { return Core.Clip.WorldMatrix; }
            set { Core.Clip.WorldMatrix = value; }
        }
        /// <summary>
        /// Update receives the raw step, but FrameMove receives it capped at 0.08, so a 0.5-second
        /// stall advances FrameMove by only 0.08.
        /// </summary>
        public void Render(float StepTime)
        {
            Core.Update(StepTime);
            if (StepTime > 0.08f) StepTime = 0.08f;
            Core.FrameMove(StepTime);
            mDXDevice.RenderState.FogEnable = false;
            // The clear colour depends on the mode. Map mode uses a fixed colour per render pass;
            // otherwise space visibility, the star texture, an underwater camera and a flat planet
            // decide between black, the fog colour and a zenith blend.
            mDXDevice.BeginScene();

            System.Drawing.Color ClearColor;
            if (Core.boolMapMode)
            {
                switch (Core.MapRenderMode)
                {
                    case clsCore.MapRender.GroundMask:
                        // Magenta is the key colour that MapPictureSave later tests pixel by pixel
                        // in the mask picture.
                        ClearColor = System.Drawing.Color.Magenta;
                        break;
                    case clsCore.MapRender.GroundWater:
                        ClearColor = Core.MapBackColr;
                        break;
                    default:
                        ClearColor = System.Drawing.Color.FromArgb(255, 0, 0, 0);
                        break;
                }
            }
            else
            {
                // Space counts as visible unless the camera is underwater and no cube texture name
                // is set.
                if (Core.SpaceVisible && (Core.CameraEcolayer != Ecolayer.UnderWater || Core.strCubeTexture != ""))
                {
                    // With the star cube texture on, the background clears to black.
                    if (Core.boolStarTexture)
                    {
                        ClearColor = System.Drawing.Color.FromArgb(255, 0, 0, 0);
                    }
                    else
                    {
                        // A flat, non-sphere planet seen from underwater clears to the fog colour.
                        if (Core.CameraEcolayer == Ecolayer.UnderWater && Core.boolSphere == false)
                        {
                            ClearColor = Core.FogColor;
                        }
                        else
                        {
                            // Lerps from opaque black toward the zenith colour by its alpha, which
                            // scales RGB by alpha: alpha 0.25 on (0.4, 0.8, 1.0) gives (0.1, 0.2,
                            // 0.25).
                            ClearColor = System.Drawing.Color.FromArgb(ColorOperator.Lerp(new ColorValue(0.0f, 0.0f, 0.0f, 1.0f), Core.ZenithColor, Core.ZenithColor.Alpha).ToArgb());
                        }
                    }
                }
                else
                {
                    if (Core.CameraEcolayer == Ecolayer.UnderWater && Core.boolSphere == false)
                    {
                        ClearColor = Core.FogColor;
                    }
                    else
                    {
                        // Same zenith blend as in the space-visible branch.
                        ClearColor = System.Drawing.Color.FromArgb(ColorOperator.Lerp(new ColorValue(0.0f, 0.0f, 0.0f, 1.0f), Core.ZenithColor, Core.ZenithColor.Alpha).ToArgb());
                    }
                }
            }


            // On an alpha-enabled WPF surface, universe drawing writes hiAlpha as the target
            // alpha, so 0.5 becomes 128 because Math.Round(127.5) rounds to the even 128. Drawing
            // without the universe clears to fully transparent black.
            if (WPFDx.Enabled && WPFDx.UseAlpha)
            {
                //WPF対応デバイス
                if (boolUniverseUse == true)
                {
                    //レンダーターゲットのアルファを指定する
                    ClearColor = System.Drawing.Color.FromArgb((int)((byte)Math.Round(Core.hiAlpha * 255.0f)), ClearColor);
                    mDXDevice.Clear(ClearFlags.Target | ClearFlags.ZBuffer, ClearColor.ToArgb(), 1.0f, 0);
                }
                else
                {
                    //惑星描画のときのクリアアルファは０
                    mDXDevice.Clear(ClearFlags.Target | ClearFlags.ZBuffer, System.Drawing.Color.FromArgb(0, 0, 0, 0), 1.0f, 0);
                }
            }
            else
            {
                // Without WPF alpha the computed colour is used as is, including its own alpha.
                mDXDevice.Clear(ClearFlags.Target | ClearFlags.ZBuffer, ClearColor.ToArgb(), 1.0f, 0);
            }

            // Space is drawn first, before fog is enabled, only outside map mode, and under the
            // same visibility test used for the clear colour.
            if (Core.boolMapMode == false)
            {
                if (Core.SpaceVisible == true && (Core.CameraEcolayer != Ecolayer.UnderWater || Core.strCubeTexture != ""))
                {
                    Core.Space.Render();
                }
            }
            // Fog follows the core's flag only for the core's own drawing.
            mDXDevice.RenderState.FogEnable = Core.boolFogEnable;

            Core.Render();
            mDXDevice.EndScene();
        }
        public void Present()
        {
            // Kept apart from Render so that callers such as MapPictureSave control when the frame
            // is flipped.
            mDXDevice.Present();
        }
        public void FrameMove(float StepTime)
        {
            Core.FrameMove(StepTime);
        }
        /// <summary>
        /// Advances the added wind and stream animations; Render in this class does not call it.
        /// </summary>
        public void WindFrameMove(float StepTime)
        {
            Core.AddedWind.Animation(StepTime);
            Core.AddedStream.Animation(StepTime);
        }
        public void CoreRender()
        {
            // For hosts that manage the scene themselves, this runs no BeginScene, Clear or
            // Present. It pushes this core's world, view and projection matrices into the ALife
            // shader, draws with fog per the core flag, then turns fog off.
            ALifeShader.SetTransform(this.WorldMatrix, this.ViewMatrix, this.ProjMatrix);
            mDXDevice.RenderState.FogEnable = Core.boolFogEnable;
            Core.Render();
            mDXDevice.RenderState.FogEnable = false;
        }
        public void Pick(Point e)
        {
            // Maps the cursor to normalised device coordinates: x runs from -1 at the left edge to
            // +1 at the right, and y is flipped so the top row is +1; the centre pixel gives (0,
            // 0).
            SurfaceDescription SurfDesc = mDXDevice.GetRenderTarget(0).Description;
            float x = ((float)e.X / (float)SurfDesc.Width - 0.5f) * 2.0f;
            float y = -((float)e.Y / (float)SurfDesc.Height - 0.5f) * 2.0f;
            // z = 1 puts the point on the far plane. Unprojecting it and subtracting the eye gives
            // a ray direction that is not normalised.
            Vector3 v = new Vector3(x, y, 1);
            Matrix mtxViewProjInv = Matrix.Invert(Core.Clip.ViewMatrix * Core.Clip.ProjMatrix);
            Vector3 vRay = Vector3.TransformCoordinate(v, mtxViewProjInv) - Core.CameraEye;
            Core.Ground.Pick(Core.CameraEye, vRay);
        }
        public void EditNorthUp()
        {
            // Each slope edit passes a unit amount along one axis and zero along the other.
            Core.Ground.EditSlope(1.0f, 0f);
        }
        public void EditEastUp()
        {
            Core.Ground.EditSlope(0f, 1.0f);
        }

        public Vector3 getSwelling(int j, int i)
        {
            // Forwards to the current core, whereas Swelling below reads the shared table
            // directly.
            return Core.getSwelling(j, i);
        }

        /// <summary>
        /// Parameter groups used by PasteEnable and Paste; DoNotPaste is the initial mode, for
        /// which Paste changes nothing.
        /// </summary>
        public enum CopyMode
        {
            DoNotPaste = 0,
            Creation = 1,
            Ground = 2,
            Water = 3,
            Sky = 4,
            Space = 5,
            Life = 6,
        }

        public Vector3 Swelling(int j, int i)
        {
            // Reads Lib.sphereMath's table without touching Core, so it needs no current core; the
            // constructor initialises that table.
            return Lib.sphereMath.mSwelling[j, i];
        }

        public void SetCameraView(Matrix mtxView)
        {
            Core.Camera.SetCameraView(mtxView);
        }
        public void SetViewMatrix(Vector3 veye, Vector3 vat, Vector3 vUp)
        {
            Core.Clip.SetViewMatrix(veye, vat, vUp);
        }
        public Matrix ViewMatrix
        {
            get { return Core.Clip.ViewMatrix; }
        }
        public Matrix ProjMatrix
        {
            get { return Core.Clip.ProjMatrix; }
        }
        public Matrix mtxLatitude
        {
            get { return Core.mtxLatitude; }
            set { Core.mtxLatitude = value; }
        }
        public Vector3 LatitudeUp
        {
            // The up vector is the second row of mtxLatitude, M21 through M23.
            get { return new Vector3(Core.mtxLatitude.M21, Core.mtxLatitude.M22, Core.mtxLatitude.M23); }
        }
        public float OneUnit
        {
            get { return Core.OneUnit; }
        }

        public Ecolayer CameraEcolayer
        {
            get { return Core.CameraEcolayer; }
        }











        #region "たとこ用プラネットモジュール"
        /// <summary>
        /// 宇宙背景などを含む全体描画を使う
        /// </summary>
        public bool boolUniverseUse = true;
        /// <summary>
        /// DirectXデバイスの管理クラス
        /// </summary>
        public clsWPFDx WPFDx = new clsWPFDx();

        public clsPlanet()
        {
            // Initialises the shared sphere-math data each time an instance is constructed, before
            // any core exists.
            Lib.sphereMath.Initialize();
        }

        /// <summary>
        /// ＴＩＮ円を組み立てる
        /// </summary>
        /// <remarks>
        /// ３角辺の数は（ＴｉｌｅＣｏｕｎｔ様に省力化して構築｝
        /// </remarks>
        public void GenesisNull()
        {
            // Adds a core without Initialize or Bear and without attaching RayCallback, so
            // RayPickUp on this core leaves the pick distance at its reset value.
            mcolCore.Add(new clsCore(mDXDevice, this));
            // The new core becomes current before the defaults below are written to it.
            CoreIndex = mcolCore.Count - 1;
            //初期値
            Core.AddedWind.Speed = 2.0f;
            Core.WaterDepthLoseRatio = new Vector3(1.0f, 1.0f, 1.0f);
        }

        /// <summary>
        /// ＴＩＮ円を組み立てる
        /// </summary>
        /// <remarks>
        /// ３角辺の数は（ＴｉｌｅＣｏｕｎｔ様に省力化して構築｝
        /// </remarks>
        public void Genesis(int TileCount, float PlanetRadius, float GroundHeight, float SkyHeight, float SeaLevel)
        {
            // Build order: add, make current, Initialize with the given sizes, Bear with no
            // reader, then attach RayCallback so that picks on this core report back here.
            mcolCore.Add(new clsCore(mDXDevice, this));
            CoreIndex = mcolCore.Count - 1;
            Core.Initialize(TileCount, PlanetRadius, GroundHeight, SkyHeight, SeaLevel);
            Core.Bear(null);
            Core.ALife.Factory.RayCallbackEvent += new SpherePackFactory.RayCallbackHandler(RayCallback);
        }
        /// <summary>
        /// マップ表示用のＴＩＮ円を組み立てる
        /// </summary>
        public void Genesis(int TileCount, float PlanetRadius, float GroundHeight, float SkyHeight, float SeaLevel, int PlaneSizeX, int PlaneSizeZ, bool PlaneLoopX, bool PlaneLoopZ, float PlaneLatitude)
        {
            mcolCore.Add(new clsCore(mDXDevice, this));
            CoreIndex = mcolCore.Count - 1;
            // The map-mode overload follows the same order but also passes plane counts, loop
            // flags and latitude to Initialize.
            Core.Initialize(TileCount, PlanetRadius, GroundHeight, SkyHeight, SeaLevel, PlaneSizeX, PlaneSizeZ, PlaneLoopX, PlaneLoopZ, PlaneLatitude);
            Core.Bear(null);
            Core.ALife.Factory.RayCallbackEvent += new SpherePackFactory.RayCallbackHandler(RayCallback);
        }

        public void RemoveCore()
        {
            // Joins the core's thread before disposing it, removes it, then reassigns the same
            // index so the clamp in CoreIndex selects the next core, the previous one after
            // removing the last, or none when the list is empty.
            Core.ThreadJoin();
            Core.Dispose();
            mcolCore.Remove(Core);
            CoreIndex = mintCoreIndex;
        }

        /// <summary>
        /// DirectXインスタンスを初期化する
        /// </summary>
        public void WPFDxCreate(bool EXMode, int iWidth, int iHeight, bool fUseAlpha)
        {
            // Sets mode, size and alpha on WPFDx before creating its device, then builds the
            // shaders and textures on that device through InitializeDevice.
            WPFDx.Enabled = true;
            WPFDx.boolExMode = EXMode;
            WPFDx.SetSizeEx(iWidth, iHeight);
            WPFDx.SetAlphaEx(fUseAlpha);
            WPFDx.CreateDeviceEx();
            InitializeDevice(WPFDx.DXDevice);
        }
        /// <summary>
        /// サーフェースサイズを更新する
        /// </summary>
        public void WPFDxSetSize(int iWidth, int iHeight)
        {
            WPFDx.SetSizeEx(iWidth, iHeight);
        }
        /// <summary>
        /// サーフェースを管理する
        /// </summary>
        public void CheckSurface()
        {
            WPFDx.CheckSurfaceEx();
        }

        /// <summary>
        /// ＴＩＮ円ファイルを開く
        /// </summary>
        public string FileOpen(string strFileName)
        {
            // Adds and selects a new core before reading, so if reading throws part-way, a partly
            // loaded core remains in the list as the current one.
            string Msg = "";
            FileStream fs = new FileStream(strFileName, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            mcolCore.Add(new clsCore(mDXDevice, this));
            CoreIndex = mcolCore.Count - 1;
            // FileOpen and Bear read the same BinaryReader in sequence, so Bear continues where
            // FileOpen stopped; Bear's message is returned to the caller.
            Core.FileOpen(strFileName, br);
            Msg = Core.Bear(br);
            br.Close();
            fs.Close();
            Core.ALife.Factory.RayCallbackEvent += new SpherePackFactory.RayCallbackHandler(RayCallback);
            return Msg;
        }
        /// <summary>
        /// ストリームからTIN/PTNを開く
        /// </summary>
        public string StreamOpen(Stream fs)
        {
            string Msg = "";
            BinaryReader br = new BinaryReader(fs);
            mcolCore.Add(new clsCore(mDXDevice, this));
            CoreIndex = mcolCore.Count - 1;
            // The stream variant passes an empty file name and closes the caller's stream once
            // loading ends.
            Core.FileOpen("", br);
            Msg = Core.Bear(br);
            br.Close();
            fs.Close();
            Core.ALife.Factory.RayCallbackEvent += new SpherePackFactory.RayCallbackHandler(RayCallback);
            return Msg;
        }

        /// <summary>
        /// ファイルをセーブする
        /// </summary>
        public void FileSave()
        {
            // Saves under the current core's stored file name.
            FileSave(Core.FileName);
        }
        /// <summary>
        /// 指定の名前でセーブする
        /// </summary>
        public void FileSave(string strFileName)
        {
            // Joins the core's thread before writing, and FileMode.Create overwrites an existing
            // file of the same name.
            Core.ThreadJoin();
            FileStream fs = new FileStream(strFileName, FileMode.Create);
            BinaryWriter bw = new BinaryWriter(fs);
            Core.FileSave(strFileName, bw);
            bw.Close();
            fs.Close();
        }

        /// <summary>
        /// マップ画像を作る
        /// </summary>
        public void MapPictureSave(System.ComponentModel.BackgroundWorker bwMapPicture, float radTilt, System.Drawing.Color MapBackColr, bool boolCameraRestore)
        {
            //Coreの現在の状態を保存しておく
            bool boolMapMode = Core.boolMapMode;
            // These camera and mode values are saved here and written back at the end only when
            // boolCameraRestore is true.
            float SatelliteRotateX = Core.SatelliteRotateX;
            float SatelliteRotateY = Core.SatelliteRotateY;
            float SatelliteOffset = Core.SatelliteOffset;
            clsCore.CAMERA_MODE CameraMode = Core.CameraMode;
            float SatelliteMoveX = Core.SatelliteMoveX;
            float SatelliteMoveY = Core.SatelliteMoveY;
            //ロケーションでつかう
            Vector3 v1, MapCenterMaxY, MapCenterZX;
            // radTilt rotates the whole map about X, and every MapCenter call applies this matrix.
            Matrix mtxTilt = Matrix.RotationX(radTilt);
            Core.MapBackColr = MapBackColr;       //背景の色

            //Renderの呼び出しをマップ表示モードで実行
            Core.boolMapMode = true;

            // Yaw follows PlanetHour as π × hour / 12, so hour 6 gives π/2; pitch is the latitude
            // in radians minus the tilt.
            Core.SatelliteRotateX = (float)(Math.PI * (Core.PlanetHour / 12.0f));
            Core.SatelliteRotateY = (float)(Math.PI * (Core.PlaneLatitude / 180.0f)) - radTilt;
            Core.CameraMode = clsCore.CAMERA_MODE.Satellite;
            // The factor maps 2 × 8 × OneUnit world units to 512 pixels; with OneUnit 4 it is 512
            // / 64 = 8 pixels per unit.
            Core.SatelliteOffset = Core.OneUnit * 8 * 2.0f * 1.171875f / 40.0f;
            float MapmagnificationFactor = 512 / (Core.OneUnit * 8 * 2.0f);       //Render512を直方体として扱うための拡大係数

            // Samples odd tile positions along the top map row to find the largest Z; the loop
            // after it finds the smallest Z along the last row. Together these bound the picture
            // and fix its origin Mc.
            MapCenterMaxY = MapCenter(Core.PlaneSizeX - 1, (Core.TileCount - 1) * clsCore.conTileVerts, clsCore.conTileVerts, mtxTilt) * MapmagnificationFactor;
            for (int i = 0; i < Core.PlaneSizeX; i++)
            {
                for (int j = 1; j < Core.TileCount; j += 2)
                {
                    v1 = MapCenter(i, j * clsCore.conTileVerts, clsCore.conTileVerts, mtxTilt) * MapmagnificationFactor;
                    if (MapCenterMaxY.Z < v1.Z)
                    {
                        MapCenterMaxY.Z = v1.Z;         //Zがマップで北を設定するからマップ座標なら負の時に最大になる
                    }
                }
            }
            MapCenterZX = MapCenter((Core.PlaneSizeZ - 1) * Core.PlaneSizeX, clsCore.conTileVerts, (Core.TileCount - 1) * clsCore.conTileVerts, mtxTilt) * MapmagnificationFactor;
            for (int MapZX = (Core.PlaneSizeZ - 1) * Core.PlaneSizeX; MapZX < Core.PlaneSizeZ * Core.PlaneSizeX; MapZX++)
            {
                for (int j = 1; j < Core.TileCount; j += 2)
                {
                    v1 = MapCenter(MapZX, j * clsCore.conTileVerts, (Core.TileCount - 1) * clsCore.conTileVerts, mtxTilt) * MapmagnificationFactor;
                    if (MapCenterZX.Z > v1.Z)
                    {
                        MapCenterZX.Z = v1.Z;           //Zがマップで北を設定するからマップ座標なら正の時に最小になる
                    }
                }
            }
            // Picture size is the span between the two extremes plus an 800 × 600 margin.
            Point MapSize = new Point((int)Math.Round(MapCenterMaxY.X - MapCenterZX.X + 800.0f), (int)Math.Round(MapCenterMaxY.Z - MapCenterZX.Z + 600.0f));
            Bitmap mapPicture = new Bitmap(MapSize.X, MapSize.Y, System.Drawing.Imaging.PixelFormat.Format24bppRgb);     //地味に容量を食うので必要な時だけ確保
            Bitmap WaterPicture = new Bitmap(MapSize.X, MapSize.Y, System.Drawing.Imaging.PixelFormat.Format24bppRgb);     //水面だけの図柄
            Bitmap GroundMaskPicture = new Bitmap(MapSize.X, MapSize.Y, System.Drawing.Imaging.PixelFormat.Format24bppRgb);     //マスクの図柄
            int OX, OY, TX, TY;
            System.Drawing.Graphics G1;
            G1 = System.Drawing.Graphics.FromImage(mapPicture);
            G1.Clear(Core.MapBackColr);       //背景の色
            // Mc is the pixel origin, and each tile's paste offset below is measured from it.
            PointF Mc = new PointF(MapCenterMaxY.X, MapCenterMaxY.Z);//Matrix.TransformCoordinateは２次元のマップ伏せた座標が目的なので。
            // For every map and every odd tile pair, moves the satellite over the tile and renders
            // three passes, each copied into its own bitmap at (OX, OY): the mask, ground with
            // water, and water alone.
            for (int i = 0; i < Core.Map.Length; i++)
            {
                for (int j = 1; j < Core.TileCount; j += 2)
                {
                    for (int k = 1; k < Core.TileCount; k += 2)
                    {
                        MapPictureMessage = string.Format("マップ{0} {1} {2}", i, k, j) + "のレンダリング";
                        bwMapPicture.ReportProgress(0);
                        v1 = MapCenter(i, k * clsCore.conTileVerts, j * clsCore.conTileVerts, mtxTilt);

                        // Camera moves use unscaled world coordinates, while the pixel offsets
                        // below use the magnified ones.
                        Core.SatelliteMoveX = -v1.X;
                        Core.SatelliteMoveY = v1.Z;
                        v1 = v1 * MapmagnificationFactor;

                        OX = (int)Math.Round(-v1.X + Mc.X);
                        OY = (int)Math.Round(-v1.Z + Mc.Y);

                        //①マスク映像
                        Core.MapRenderMode = clsCore.MapRender.GroundMask;
                        // Render(0) advances no time, so all three passes show the same state.
                        Render(0.0f);
                        mDXDevice.Present();
                        SurfaceToPic(GroundMaskPicture, OX, OY);
                        // A pending cancel breaks the innermost loop, and the checks after each
                        // outer loop break the rest.
                        if (bwMapPicture.CancellationPending == true) break;

                        //②地表＋水面
                        Core.MapRenderMode = clsCore.MapRender.GroundWater;
                        Render(0.0f);
                        mDXDevice.Present();
                        SurfaceToPic(mapPicture, OX, OY);
                        if (bwMapPicture.CancellationPending == true) break;

                        //③水面だけ
                        Core.MapRenderMode = clsCore.MapRender.Water;
                        Render(0.0f);         //河川の表示は水があるときのみ
                        mDXDevice.Present();
                        SurfaceToPic(WaterPicture, OX, OY);
                        if (bwMapPicture.CancellationPending == true) break;

                    }
                    if (bwMapPicture.CancellationPending == true) break;
                }
                if (bwMapPicture.CancellationPending == true) break;
            }
            //キャンセルした時は画像の加工をしない
            if (bwMapPicture.CancellationPending == true)
            {
                // After a cancel no files are written and the bitmaps are left unprocessed.
                MapPictureMessage = MapPictureFileName + "の保存をキャンセルしました。";
            }
            else
            {
                MapPictureMessage = string.Format("画像の加工中・・・", 0);
                bwMapPicture.ReportProgress(0);
                // Recomputes two map corners at the full tile edge and shifts them by the 400 and
                // 300 half-margins, giving the corners (OX, OY) and (TX, TY) in pixel space.
                MapCenterMaxY = MapCenter(Core.PlaneSizeX - 1, Core.TileCount * clsCore.conTileVerts, 0, mtxTilt) * MapmagnificationFactor;
                MapCenterZX = MapCenter((Core.PlaneSizeZ - 1) * Core.PlaneSizeX, 0, Core.TileCount * clsCore.conTileVerts, mtxTilt) * MapmagnificationFactor;
                OX = (int)Math.Round(-MapCenterMaxY.X + Mc.X) + 400;
                OY = (int)Math.Round(-MapCenterMaxY.Z + Mc.Y) + 300;
                TX = (int)Math.Round(-MapCenterZX.X + Mc.X) + 400;
                TY = (int)Math.Round(-MapCenterZX.Z + Mc.Y) + 300;
                Color px;
                // The slope dx/dy of the line between the two corners; if TY equals OY the float
                // division gives infinity.
                float ClipLimit = (float)(TX - OX) / (float)(TY - OY);   //東側境界用スロープ
                float sl;
                // Every pixel that is still magenta in the mask lies outside rendered terrain and
                // is normally set to the background in the main picture and to zero in the water
                // picture. On the side past the slope line, or above OY, only pixels that are
                // black in the water picture are cleared, so water there is kept.
                for (int Y = 0; Y < mapPicture.Height; Y++)
                {
                    for (int X = 0; X < mapPicture.Width; X++)
                    {
                        px = GroundMaskPicture.GetPixel(X, Y);
                        if (px.ToArgb() == Color.Magenta.ToArgb())
                        {
                            // Slope from (OX, OY) to this pixel; when Y equals OY the float
                            // division gives ±infinity or NaN.
                            sl = (float)(X - OX) / (float)(Y - OY);
                            if (X > OX)
                            {
                                //東側
                                if (sl > ClipLimit || Y < OY)
                                {
                                    //東側にある海と画像データ上部の北側の海は消さない
                                    px = WaterPicture.GetPixel(X, Y);
                                    if (px.ToArgb() == Color.Black.ToArgb())
                                    {
                                        mapPicture.SetPixel(X, Y, Core.MapBackColr);
                                        WaterPicture.SetPixel(X, Y, Color.FromArgb(0));
                                    }
                                    continue;
                                }
                            }
                            mapPicture.SetPixel(X, Y, Core.MapBackColr);
                            WaterPicture.SetPixel(X, Y, Color.FromArgb(0));
                        }
                    }
                }

                string Ex = Path.GetExtension(MapPictureFileName);
                string FName = Path.GetFileNameWithoutExtension(MapPictureFileName);
                string Dir = Path.GetDirectoryName(MapPictureFileName);
                //三角座標データ保存
                string Fil = Path.Combine(Dir, FName + ".map");
                FileStream fs = File.Open(Fil, FileMode.Create);
                BinaryWriter w = new BinaryWriter(fs);
                clsMap.cellData cdr;
                // Walks Z upward and X downward over every vertex of all maps, mirroring X against
                // the picture, and for each vertex finds the owning map fx, fz and the local
                // offsets ox, oz.
                for (int Z = 0; Z <= (Core.PlaneSizeZ) * Core.TileCount * clsCore.conTileVerts; Z++)
                {
                    for (int X = Core.PlaneSizeX * Core.TileCount * clsCore.conTileVerts; X >= 0; X--)     //マップと反転
                    {
                        int fx = X / (Core.TileCount * clsCore.conTileVerts);
                        // The far-edge vertex would map to index PlaneSizeX, so it is folded into
                        // the last map with a local offset of a full map width. With PlaneSizeX 2
                        // and 64 vertices per map, X 128 gives fx 1 and ox 64.
                        if (fx == Core.PlaneSizeX) fx--;        //境界でループ
                        int ox = X - fx * Core.TileCount * clsCore.conTileVerts;
                        int fz = Z / (Core.TileCount * clsCore.conTileVerts);
                        if (fz == Core.PlaneSizeZ) fz--;        //境界でループ
                        int oz = Z - fz * Core.TileCount * clsCore.conTileVerts;
                        cdr = Core.Map[fx + fz * Core.PlaneSizeX].ConnectCell(ox, oz);   //８分の一のセル
                        // The header is written once, at the first vertex visited (Z 0, X at its
                        // maximum): picture width and height, then six floats relating vertex
                        // indices and height to pixels.
                        if (Z == 0 && X == Core.PlaneSizeX * Core.TileCount * clsCore.conTileVerts)
                        {
                            //マップのセーブ形式
                            float kx = 32;              // 8 * 4
                            float gx = 0.5f * Core.OneSide * MapmagnificationFactor / Core.FaceWidth;
                            float ky = 0;
                            float hx = MapmagnificationFactor * mtxTilt.M32;
                            float lx = clsCore.conSin60 * Core.OneSide * MapmagnificationFactor * mtxTilt.M33 / Core.FaceWidth;
                            float ly = 0;
                            int x = Core.PlaneSizeX * Core.TileCount * clsCore.conTileVerts - X;
                            // TX and TY are reused as the predicted pixel of this first vertex,
                            // where x and Z are both 0, so TX is 0 and TY is round(height × hx);
                            // ky and ly are the offsets from that point to the corner OX, OY.
                            TX = (int)Math.Round((float)(x * kx + Z * gx));
                            TY = (int)Math.Round((float)(cdr.GroundHeight * hx + Z * lx));
                            ky = OX - TX;
                            ly = OY - TY;
                            w.Write(mapPicture.Width);
                            w.Write(mapPicture.Height);
                            w.Write(kx);
                            w.Write(gx);
                            w.Write(ky);
                            w.Write(hx);
                            w.Write(lx);
                            w.Write(ly);
                        }
                        // Per vertex: ground height, rock, water height and the two stream
                        // components, in that order.
                        w.Write(cdr.GroundHeight);
                        w.Write(cdr.Rock);
                        w.Write(cdr.WaterHeight);
                        w.Write(cdr.watStream.X);
                        w.Write(cdr.watStream.Y);
                    }
                }
                fs.Close();
                //ビットマップを保存
                Fil = Path.Combine(Dir, FName + "G" + Ex);
                mapPicture.Save(Fil, System.Drawing.Imaging.ImageFormat.Png);
                Fil = Path.Combine(Dir, FName + "W" + Ex);
                WaterPicture.Save(Fil, System.Drawing.Imaging.ImageFormat.Png);
                MapPictureMessage = MapPictureFileName + "を保存しました。";
            }
            //次の処理に備えて
            Core.MapRenderMode = clsCore.MapRender.GroundWater;
            if (boolCameraRestore == true)
            {
                Core.boolMapMode = boolMapMode;
                Core.SatelliteRotateX = SatelliteRotateX;
                Core.SatelliteRotateY = SatelliteRotateY;
                Core.SatelliteOffset = SatelliteOffset;
                Core.CameraMode = CameraMode;
                Core.SatelliteMoveX = SatelliteMoveX;
                Core.SatelliteMoveY = SatelliteMoveY;
            }
        }
        /// <summary>
        /// 指定したマップナンバーの指定した三角点を指定した傾き行列の元でロケーションする
        /// </summary>
        Vector3 MapCenter(int MapNo, int j, int i, Matrix mtxTilt)
        {
            // Converts a grid index into a position. j and i become fractions of FaceWidth, and
            // the offset (z0 - x0/2, 0, -conSin60 × x0) scaled by OneSide sets the vertex, so j =
            // FaceWidth with i = 0 gives (OneSide, 0, 0). The cell height becomes Y, the map's
            // topLeftDown corner is added, and the tilt is applied.
            float z0, x0;
            Vector3 vTIN;
            clsMap.cellData cdr = Core.Map[MapNo].ConnectCell(j, i);         //８分の一のセル
            z0 = (float)j / (float)Core.FaceWidth;
            x0 = (float)i / (float)Core.FaceWidth;
            vTIN = Vector3.Scale(new Vector3(-0.5f * x0 + z0, 0, clsCore.conSin60 * -x0), Core.OneSide);
            vTIN.Y = cdr.GroundHeight;
            vTIN = vTIN + Core.Map[MapNo].topLeftDown;
            vTIN = Vector3.TransformCoordinate(vTIN, mtxTilt);
            return vTIN;
        }
        //サーフェスデータをおとして座標系を合わせる
        void SurfaceToPic(System.Drawing.Bitmap Pic, int SX, int SY)
        {
            // Copies the current picture into Pic at (SX, SY). It creates a system-memory surface
            // matching the back buffer, fetches render target 0 into it, and reads its pixels byte
            // by byte according to the format; any other format copies nothing.
            int G, R, B;
            Microsoft.DirectX.GraphicsStream PixelColor;
            int Pixel16;
            Microsoft.DirectX.Direct3D.Surface SurfaceBack;
            Microsoft.DirectX.Direct3D.Surface BackBuffer = mDXDevice.GetBackBuffer(0, 0, Microsoft.DirectX.Direct3D.BackBufferType.Mono);
            SurfaceBack = mDXDevice.CreateOffscreenPlainSurface(BackBuffer.Description.Width, BackBuffer.Description.Height, BackBuffer.Description.Format, Microsoft.DirectX.Direct3D.Pool.SystemMemory);
            // The back buffer is needed only for its description and is released right away.
            BackBuffer.Dispose();
            mDXDevice.GetRenderTargetData(mDXDevice.GetRenderTarget(0), SurfaceBack);

            PixelColor = SurfaceBack.LockRectangle(Microsoft.DirectX.Direct3D.LockFlags.ReadOnly);
            if (SurfaceBack.Description.Format == Microsoft.DirectX.Direct3D.Format.R5G6B5)
            {
                //16ビットカラー(R5G6B5)
                for (int j = 0; j < SurfaceBack.Description.Height; j++)
                {
                    for (int i = 0; i < SurfaceBack.Description.Width; i++)
                    {
                        // Assembles a little-endian 16-bit pixel. Red takes the top five bits into
                        // the byte's high bits plus 7 when non-zero, so 0xF800 gives 248 + 7 =
                        // 255; green's six bits give 252 + 3 = 255; blue × 8 + 7 gives 255.
                        Pixel16 = PixelColor.ReadByte() + PixelColor.ReadByte() * 0x100;
                        R = (Pixel16 & 0xf800) >> 8;      //0xf800=赤
                        if (R != 0) R += 7;             //0xff=赤
                        G = (Pixel16 & 0x7e0) >> 3;               //0x7e0=緑、6ビット
                        if (G != 0) G += 3;         //0xff=緑
                        B = (Pixel16 & 0x1f) << 3;                //0x1F=青、*8で0x1fから0xffに
                        if (B != 0) B += 7;
                        Pic.SetPixel(i + SX, j + SY, System.Drawing.Color.FromArgb(R, G, B));
                    }
                    // Rows are treated as padded to a four-byte boundary, so odd widths skip two
                    // bytes per row.
                    if (SurfaceBack.Description.Width % 2 == 1)
                    {
                        PixelColor.ReadByte();
                        PixelColor.ReadByte();
                    }
                }
            }
            else if (SurfaceBack.Description.Format == Microsoft.DirectX.Direct3D.Format.R8G8B8)
            {
                //24ビットカラー(R8G8B8)
                for (int j = 0; j < SurfaceBack.Description.Height; j++)
                {
                    for (int i = 0; i < SurfaceBack.Description.Width; i++)
                    {
                        // Bytes arrive in blue, green, red order. Width mod 4 extra bytes are
                        // skipped per row to reach a four-byte boundary, so width 5 reads 15 bytes
                        // and skips 1.
                        B = PixelColor.ReadByte();
                        G = PixelColor.ReadByte();
                        R = PixelColor.ReadByte();
                        Pic.SetPixel(i + SX, j + SY, System.Drawing.Color.FromArgb(R, G, B));
                    }
                    if (SurfaceBack.Description.Width % 4 == 1)
                    {
                        PixelColor.ReadByte();
                    }
                    else if (SurfaceBack.Description.Width % 4 == 2)
                    {
                        PixelColor.ReadByte();
                        PixelColor.ReadByte();
                    }
                    else if (SurfaceBack.Description.Width % 4 == 3)
                    {
                        PixelColor.ReadByte();
                        PixelColor.ReadByte();
                        PixelColor.ReadByte();
                    }
                }
            }
            else if (SurfaceBack.Description.Format == Microsoft.DirectX.Direct3D.Format.X8R8G8B8)
            {
                //32ビットカラー(X8R8G8B8)
                for (int j = 0; j < SurfaceBack.Description.Height; j++)
                {
                    for (int i = 0; i < SurfaceBack.Description.Width; i++)
                    {
                        // 32-bit pixels are blue, green, red and an ignored fourth byte, so rows
                        // need no padding skip.
                        B = PixelColor.ReadByte();
                        G = PixelColor.ReadByte();
                        R = PixelColor.ReadByte();
                        PixelColor.ReadByte();
                        Pic.SetPixel(i + SX, j + SY, System.Drawing.Color.FromArgb(R, G, B));
                    }
                }
            }

            // Unlocks and disposes the temporary surface and the pixel stream once the copy ends.
            SurfaceBack.UnlockRectangle();
            SurfaceBack.Dispose();
            PixelColor.Dispose();

        }

        #endregion
    }
}
