/*
 * Holds the state of one planet and coordinates its parts. It stores every simulation and
 * appearance setting. It builds the tile maps for either a sphere (ten maps, each made of two
 * triangles placed by matrices from Lib.sphereMath.mtxIcosa) or a sheared plane grid that may
 * wrap, and it converts positions between world space and map locations. Ground, Water, Sky and
 * Space exist only after Bear, and FrameMove, Render, Update and Remake call them. Each frame,
 * FrameMove spins the planet, then CoreFrameMove sets projection, view, sun, moon, light and fog
 * before the other subsystems move. Update runs terrain evolution on a low-priority background
 * thread, and FileOpen and FileSave read and write every field in one fixed, matching order.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.IO;
using System.Drawing;
using Planet.ALife;

namespace Planet
{
    /// <summary>
    /// 惑星のコアクラス
    /// </summary>
    public class clsCore
    {
        // クラスポインタ
        internal Device DXDevice;  // Ｄｉｒｅｃｔ３Ｄデバイス
        /// <summary>
        /// Owning planet object. The shader properties, WPFDx, boolUniverseUse and NettedRayTexture
        /// are all read through it, so the constructor must receive one before any of those members
        /// are used.
        /// </summary>
        private clsPlanet mPlanet;  // 惑星クラス

        #region クラス定数

        // タイルの三角形面数
        public const int conTileVerts = 8;
        /// <summary>
        /// Sizes LightDir and LightDiffuse in the constructor. This class itself only fills index
        /// 0, with the sun, in CoreFrameMove.
        /// </summary>
        internal const int conMaxLights = 3;
        internal const int conLifeMax = 100;

        // 20角形の値
        internal const float conTriX0 = 2.886751f;
        internal const float conTriY0 = 7.557613f;
        internal const float conTriX1 = 8.660254f;
        internal const float conTriR0 = 9.510565f;
        internal const float conRadA = 0.85065f;
        /// <summary>
        /// Sine of 60 degrees. The plane layout, mapLocationToPlanet and loopReset use conSin60 as
        /// the height of one triangle row per unit of side length.
        /// </summary>
        internal const float conSin60 = 0.8660254f;
        internal const float conCos60 = 0.5f;
        internal const float conSin45 = 0.7071068f;

        private const float MapM11 = 0.8660254f;
        private const float MapM12 = -0.5f;

        /// <summary>
        /// InvM11 equals 1/conSin60 and InvM12 equals 0.5/conSin60. PlanetToMapPosition uses them
        /// to undo the plane shear: a world Z of -conSin60 × OneSide maps back to map Y 1, and the
        /// half-tile X offset that row added is removed again.
        /// </summary>
        private const float InvM11 = 1.1547005f;
        private const float InvM12 = 0.5773503f;

        // Planet Define
        private const float conEarthAxisZ = 23.4f;
        /// <summary>
        /// Tilt of the moon's orbit in degrees, applied in CoreFrameMove's moon matrix.
        /// conEarthAxisZ is both the default PlanetAxisZ set by Initialize and the fixed tilt used
        /// for SpaceMatrix.
        /// </summary>
        private const float conMoonAxisZ = 5.8f;

        internal const float conErosion = 0.25f;
        internal const float conDepositionSpeed = 0.05f;

        /// <summary>
        /// Format number taken from the first header string in FileOpen, which parses its last
        /// three characters, so the header written by FileSave yields 3.0. Because the field is
        /// static, the last file opened sets it for every instance.
        /// </summary>
        private static float EggVer;

        #endregion

        #region プロパティ

        /// <summary>
        /// These shader objects are not owned here. Each property reads the current object from the
        /// owning planet on every access.
        /// </summary>
        internal Planet.ALife.ALifeEffect ALifeShader => mPlanet.ALifeShader;
        internal clsPlanet.EditEffect EditShader => mPlanet.EditShader;
        internal clsSpace.SpaceEffect SpaceShader => mPlanet.SpaceShader;
        internal clsSky.SkyEffect SkyShader => mPlanet.SkyShader;
        internal clsWater.WaterEffect WaterShader => mPlanet.WaterShader;
        internal clsGround.GroundEffect GroundShader => mPlanet.GroundShader;
        internal clsRock.RockEffect RockShader => mPlanet.RockShader;

        /// <summary>
        /// Host wrapper read by PoolMode and boolFogEnable. boolFogEnable defers to its FogEnable
        /// whenever it is Enabled.
        /// </summary>
        internal clsWPFDx WPFDx => mPlanet.WPFDx;

        /// <summary>
        /// D3D Memory pool
        /// </summary>
        internal Pool PoolMode { get { if (WPFDx.boolExMode) { return Pool.Default; } else { return Pool.Managed; } } }

        /// <summary>
        /// DataFile名
        /// </summary>
        private string mFileName = "baby.egg";

        /// <summary>
        /// Full path of the current data file, set by FileOpen and FileSave. The helpers below
        /// split it with System.IO.Path, so with the default name the directory part is empty.
        /// </summary>
        internal string FileName { get { return mFileName; } }
        internal string GetDirectoryName { get { return Path.GetDirectoryName(mFileName); } }
        internal string GetFileName { get { return Path.GetFileName(mFileName); } }
        internal string GetName { get { return Path.GetFileNameWithoutExtension(mFileName); } }

        /// <summary>
        /// Makes a path relative to the data file's directory for saving. With the data file at
        /// maps\a.egg, maps\rock.bmp comes back as rock.bmp. The prefix test ignores case. Other
        /// paths, and any path when the data file has no directory, are returned unchanged.
        /// </summary>
        internal string RemoveDirectory(string strName)
        {
            string strDirectory = GetDirectoryName;

            if (strName.StartsWith(strDirectory, StringComparison.OrdinalIgnoreCase) & (strDirectory != ""))
            {
                // Removes the directory plus one more character, the separator that follows it.
                return strName.Remove(0, strDirectory.Length + 1);
            }
            else
            {
                return strName;
            }
        }

        /// <summary>
        /// 惑星のタイル数
        /// ０以上の整数
        /// </summary>
        private int mTileCount;
        /// <summary>
        /// Tiles per map edge. Setting it fixes FaceWidth at eight grid steps per tile and
        /// recomputes OneSide and OneUnit, so TileCount 4 gives FaceWidth 32 and OneUnit = OneSide
        /// / 32. Arrays that Initialize sizes by FaceWidth are not resized by this setter.
        /// </summary>
        internal int TileCount
        {
            get { return mTileCount; }
            set
            {
                mTileCount = value;

                mFaceWidth = mTileCount * conTileVerts;

                resetSize();
            }
        }

        /// <summary>
        /// Radius of the planet. For a plane it sets the size instead, so that the far corner of
        /// the tile grid lies two radii from the centre (see resetSize).
        /// </summary>
        private float mPlanetRadius;
        /// <summary>
        /// 惑星の半径 [m]
        /// </summary>
        internal float PlanetRadius
        {
            get { return mPlanetRadius; }
            set
            {
                mPlanetRadius = value;
                // Recomputes OneSide and OneUnit. For a plane it also rebuilds the tile matrices
                // through PlaneScaleCalc.
                resetSize();
            }
        }

        /// <summary>
        /// Height range of the terrain. SeaLevelRatio is derived from it, so changes go through the
        /// setter, or are followed by resetHight as in Initialize.
        /// </summary>
        private float mGroundHeight = 50;
        /// <summary>
        /// 標高の高さ[m]
        /// </summary>
        internal float GroundHeight
        {
            get { return mGroundHeight; }
            set
            {
                mGroundHeight = value;

                resetHight();
            }
        }

        /// <summary>
        /// Height of the sky layer above the surface. UpdateProjection, the light and fog code in
        /// CoreFrameMove, hiAlpha and EcolayerSet all compare camera or object heights against it.
        /// </summary>
        internal float SkyHeight = 5;

        private float mSeaLevel;
        /// <summary>
        /// 海面の高さ 標高以内[m]
        /// </summary>
        internal float SeaLevel
        {
            get { return mSeaLevel; }
            set
            {
                mSeaLevel = value;

                resetHight();
            }
        }
        /// <summary>
        /// SeaLevel divided by GroundHeight, kept current by resetHight; sea level 10 with ground
        /// height 50 gives 0.2. A GroundHeight of 0 gives infinity or NaN under float division
        /// rather than an exception.
        /// </summary>
        internal float SeaLevelRatio;

        private void resetHight()
        {
            SeaLevelRatio = mSeaLevel / mGroundHeight;
        }

        /// <summary>
        /// 平面状態のマップの横のサイズ
        /// </summary>
        internal int PlaneSizeX = 2;
        /// <summary>
        /// 平面状態のマップの縦のサイズ
        /// </summary>
        internal int PlaneSizeZ = 2;
        /// <summary>
        /// Wrap flags for the plane. They decide the edge connections in Initialize, the copy
        /// layout in loopReset and the coordinate wrapping in PlanetToMapPosition.
        /// </summary>
        internal bool boolPlaneLoopX;
        internal bool boolPlaneLoopZ;
        /// <summary>
        /// Latitude in degrees for a plane planet. Initialize turns it into mtxLatitude by rotating
        /// (latitude - 90) degrees about X, so 90 leaves the plane unrotated.
        /// </summary>
        internal float PlaneLatitude = 35;

        internal bool GroundVisible = true; // 大地を可視
        internal bool WaterVisible;  // 海洋を可視
        internal bool SkyVisible;  // 大気を可視
        internal bool SpaceVisible;  // 宇宙を可視
        internal bool LifeVisible;  // 生物を可視
        /// <summary>
        /// When false, FrameMove and CoreFrameMove stop advancing PlanetAngle, SunAngle and
        /// MoonAngle.
        /// </summary>
        internal bool boolClock = true;  // 時計の動作
        internal bool boolWireframe;  // 針金モード
        internal bool boolAllLevel = true;  // すべての標高で動作

        /// <summary>
        /// Enables the background terrain evolution that Update starts outside edit mode.
        /// </summary>
        internal bool boolPanimUpdate;  // 地形アニメーションの更新
        internal bool boolLifeUpdate;  // 生命アニメーションの更新

        /// <summary>
        /// Stored in the data file as its int value. UpdateProjection applies CameraFront and
        /// CameraBack only in WalkThrough.
        /// </summary>
        internal CAMERA_MODE CameraMode = CAMERA_MODE.Satellite;

        internal float Gravity = 9.8f;  // 重力加速度
        internal bool boolDig = true;  // 掘削機能

        /// <summary>
        /// Multiplier between Gravity and Gforce; the defaults give 9.8 × 10 = 98.
        /// </summary>
        internal float MeterScale = 10;  // [m/u*12]プレイヤー足長
                                         /// <summary>
                                         /// [m/s^2]重力加速度
                                         /// </summary>
        internal float Gforce => Gravity * MeterScale;

        internal float Erosion = 0.25f;  // 侵食性
        internal float EdgeErosion = 0.025f;  // 標高差による侵食性
        internal float DepositionShift = 0.02f;  // 堆積移動性
        internal float ErosionShift = 1;  // 侵食移動性
        internal bool DepositionAdjust = true;  // 堆積平滑化(崩れでは無効)
        internal float SlideSlope = 0.75f;  // 崩れ発生勾配
        internal float SlideFrequency = 0.001f;  // 崩れ発生確率
        internal float SlideRockContent = 1;  // 崩れてくる量
        internal float RockErosion = 0.1f;  // 岩盤侵食性

        /// <summary>
        /// Colors are saved with ToArgb and loaded with FromArgb, so after a save and load each
        /// channel keeps only its nearest step of 1/255.
        /// </summary>
        internal ColorValue Desert = new ColorValue(0.85f, 0.6f, 0.13f);  // 砂漠の色
        internal ColorValue Highland = new ColorValue(0.5f, 0.55f, 0.75f);  // 高原の色
        internal float DesertBlend = 0.5f;
        internal ColorValue Grass = new ColorValue(0.3f, 0.7f, 0);  // 草原の色
        internal ColorValue Swamp = new ColorValue(0, 0.3f, 0);  // 沼沢の色
        internal float WeatherBlend = 0.1f;
        internal ColorValue Shallow = new ColorValue(0.7f, 0.7f, 0.5f);  // 浅瀬の色
        internal ColorValue Deep = new ColorValue(0.2f, 0.2f, 0);  // 深水の色
        internal float UnderwaterDepth = 0.08f;
        internal float UnderwaterBlend = 0.05f;
        internal float StuffRockPow = 500;  // 岩の密度
        internal float StuffGrassPow = 0.02f;  // 草の密度
        internal float StuffBeachPow = 500;  // 石の密度
        /// <summary>
        /// Backing flag of ToppingEnable. FileOpen writes it directly, which skips the vertex
        /// buffer rebuild that the property performs.
        /// </summary>
        internal bool boolToppingEnable = true;
        internal float ToppingStonePow = 50;  // 玉石の密度
        internal float ToppingFlowerPow = 0.005f;  // 花の密度
        internal float TemperatureHighCold;
        internal float TemperatureSeason;
        internal float TemperatureSolarHeat;
        internal ColorValue SnowColor = new ColorValue(1, 1, 1);

        internal float TemperaturePow = 0.5f;

        /// <summary>
        /// Switching toppings rebuilds the ground vertex buffers and remakes the ground, so it
        /// needs Ground, which exists only after Bear.
        /// </summary>
        internal bool ToppingEnable
        {
            get { return boolToppingEnable; }
            set
            {
                // Setting the same value again does nothing, so no rebuild takes place.
                if (boolToppingEnable != value)
                {
                    boolToppingEnable = value;
                    Ground.InitVBuffer();
                    Ground.Remake();
                }
            }
        }

        /// <summary>
        /// Eight flower colors. FileOpen and FileSave loop over FlowerColor.Length and handle three
        /// floats per entry, so changing the array length changes the file layout.
        /// </summary>
        internal Vector3[] FlowerColor = {
            new Vector3(1, 0.25f, 0.25f),
            new Vector3(1, 0.5f, 0.25f),
            new Vector3(1, 0.75f, 0.8f),
            new Vector3(0.4f, 0.4f, 1),
            new Vector3(0.68f, 0.94f, 0.94f),
            new Vector3(1, 0.25f, 1),
            new Vector3(1, 1, 0.25f),
            new Vector3(1, 1, 1)};  // 淡色の花の色８種類(1.0未満丸め)

        internal ColorValue GroundAmbient = new ColorValue(0.25f, 0.25f, 0.25f);
        internal float GroundFogStart = 5;
        internal float GroundFogEnd = 50;
        internal ColorValue GroundFogColor = new ColorValue(0.76f, 0.76f, 0.83f);
        internal float GroundTextureScale = 1;
        internal string strRockTexture = "";
        internal string strGrassTexture = "";
        internal string strBeachTexture = "";
        internal string strFlowerTexture = "";
        internal string strStoneTexture = "";
        internal string strMaskTexture = "";
        internal string strRockObjectTexture = "";

        internal float GroundWater = 0.03f;  // 地下水面高
        internal float RiverLevel = 0.024f;  // 河川高さ
        internal float GroundWaterSpeed = 0.15f;  // 地下水移動性
        internal float StreamSpeed = 0.3f;  // 海流移動性
        internal float StreamScale = 15;  // 海流流れ幅

        internal ColorValue WaterColor = new ColorValue(0, 0.1f, 1, 1);
        internal float WaterTransparency = 0.6f;
        internal ColorValue WaterFrothColor = new ColorValue(1, 1, 1, 1);
        internal float WaterClarity = 0.05f;
        internal float WaterShininess = 0.06f;
        internal float WaterSpecularReflect = 1; // 鏡面反射レベル
        internal float WaveTextureScale = 1;
        internal bool boolStripeEnable = true;
        internal float StripeWaveSize = 1;
        internal float StripeWaveSpeed = 10;
        internal float WaveMinimum = 0;

        internal float NettedRayPow;
        internal ColorValue WaterAmbient = new ColorValue(0.125f, 0.125f, 0.125f);
        internal float WaterDepthLose = 1;
        /// <summary>
        /// Per-channel survival factors for red, green and blue, used by DepthLose and its
        /// variants; each is raised to the power depth / WaterDepthLose.
        /// </summary>
        internal Vector3 WaterDepthLoseRatio = new Vector3(0.5f, 0.7f, 0.9f);
        internal float WaterFogStart;  // フォグの開始距離
        internal float WaterFogEnd = 40;  // フォグの終了距離
        internal ColorValue WaterFogColor = new ColorValue(0.5f, 0.7f, 0.9f);  // フォグの色

        internal float StreamPower = 10; // 海流の最大移動パワー
        /// <summary>
        /// External current. FrameMove advances its animation each frame, and the data file stores
        /// its Enabled, Direction, Speed, SwingSpeed and SwingWidth.
        /// </summary>
        internal clsWind AddedStream = new clsWind(); // 外力による海流
        internal float StreamKeep = 0.94f; // 海流の維持
        internal float RainShift = -0;

        internal ColorValue CloudColor = new ColorValue(1, 1, 1, 1);
        internal ColorValue AtmosphereColor = new ColorValue(0, 0.5f, 1, 1);
        internal float CloudBlend = 0.8f;
        internal float AtmosphereBlend = 0.6f;
        internal float RainVolume = 0.02f;
        internal float DryVolume = 0.002f;

        internal ColorValue SkyColor = new ColorValue(0.3f, 0.5f, 0.9f);  // 天頂の色
        internal ColorValue SkyMorningColor = new ColorValue(1, 0.7f, 0.2f);  // 日光が豊富な時の地平線の色
        internal ColorValue SkyNightColor = new ColorValue(0.25f, 0.5f, 1);  // 夜間の地平線の色

        internal ColorValue SunDayColor = new ColorValue(0.8f, 0.9f, 1);  // 日中の太陽の色
        internal ColorValue SunMornigColor = new ColorValue(1, 1, 0.5f);  // 夜明けの太陽の色

        internal ColorValue SunLightColor = new ColorValue(1, 1, 1);  // 日光
        internal ColorValue SunLightMornigColor = new ColorValue(1, 0.85f, 0.6f);  // 夜明け時の日光

        internal ColorValue SunAmbient = new ColorValue(1, 1, 1);  // アンビエント
        internal float SunSize = 1;  // 太陽の大きさ

        internal float MoonSize = 1;  // 月の大きさ
        internal ColorValue MoonColor = new ColorValue(0.5f, 0.5f, 0.25f);  // 月の色

        internal float SkyPlaneSwelling = 12;  // 空の膨らみ

        internal float WindPower = 100;  // 風力 雲の移動速度を決定 wind_shift
        internal clsWind AddedWind = new clsWind();
        internal ColorValue SkyAmbient = new ColorValue(0.25f, 0.25f, 0.25f);
        internal float FogNightLose = 0.2f;  // 夜の視界の変化
        internal float SkyFogStart = 20;  // フォグの開始距離
        internal float SkyFogEnd = 70;  // フォグの終了距離
        internal ColorValue SkyFogColor = new ColorValue(0.76f, 0.76f, 0.83f);  // フォグの色

        /// <summary>
        /// Length of one planet day in StepTime units. FrameMove spins the planet 2π per DaySecond,
        /// and 0 stops the spin.
        /// </summary>
        internal float DaySecond = 60;  // [s]一日
        /// <summary>
        /// Month and year lengths. CoreFrameMove multiplies them by 60 to get the moon and sun
        /// periods in StepTime units, and 0 stops that body. Update also divides terrain time by
        /// YearMinute.
        /// </summary>
        internal float MonthMinute = 5; // [m]一月
        internal float YearMinute = 60; // [m]一年

        internal bool boolConstellation = true;  // 星座の有無
        internal string strCubeTexture = "";  // 空キューブテクスチャ名
        /// <summary>
        /// Sun position on its yearly circle, in radians. CoreFrameMove derives the sun direction
        /// (-sin, 0, -cos) from it, and SumMonth maps it to months.
        /// </summary>
        internal float SunAngle = (float)Math.PI / 4;  // 太陽の方向

        /// <summary>
        /// Walk-through near and far planes; 0 means the distances computed by UpdateProjection are
        /// used.
        /// </summary>
        internal float CameraFront;
        internal float CameraBack;
        internal float CameraFOV = (float)Math.PI / 4;
        /// <summary>
        /// Satellite distance. In map mode UpdateProjection also uses it to size the orthographic
        /// view, so 3 gives a view 120 units tall.
        /// </summary>
        internal float SatelliteOffset = 3;  // 衛星視点の補正距離[km](惑星中心から)
        /// <summary>
        /// The three IDs select a life model, a life and a part, and -1 means no target. The
        /// WalkThroughChase and CameraTarget setters reset all three to -1 when ALife cannot find
        /// them.
        /// </summary>
        internal int WalkThroughCameraModelID = -1;  // 対象ID
        internal int WalkThroughCameraLifeID = -1;  // 対象ID
        internal int WalkThroughCameraPartsID = -1;  // 対象ID
        /// <summary>
        /// The default (-1, -1, -1) marks the look-at point as not yet set.
        /// </summary>
        internal Vector3 CameraLookAt = new Vector3(-1, -1, -1);  // カメラ注視点（初期値ー未設定）

        internal float GroundTime;   // [分]現在時刻
        internal float GroundTimeScale = 0.00100f;   // [倍]１分当たりの速度

        /// <summary>
        /// Six noise layers for the ground. FileOpen rebuilds each noise from a stored seed and
        /// recomputes mtxRot from its yaw, pitch and roll.
        /// </summary>
        internal NOISE_SET[] NoiseGround = new NOISE_SET[6];

        internal float SkyTime;  // [分]現在時刻
        internal float SkyTimeScale = 1.0000f;   // [倍]１分当たりの速度

        internal NOISE_SET[] NoiseSky = new NOISE_SET[6];

        internal int SkyTextureSize;

        internal float PlanetLOD = 1f;  // 惑星LOD値
        internal float LifeLOD = 1f;  // 生物LOD最低値

        /// <summary>
        /// Tile maps: 10 for a sphere, or PlaneSizeX × PlaneSizeZ stored row by row for a plane.
        /// The array is null until Initialize runs, which hasMap reports.
        /// </summary>
        internal clsMap[] Map = null;  // 惑星データ
        /// <summary>
        /// Pole cells exist only for the sphere, and FileOpen and FileSave handle them only in that
        /// case.
        /// </summary>
        internal clsMap.cellData NorthPole;
        internal clsMap.cellData SouthPole;

        /// <summary>
        /// Cells where water enters (CellOverflow) or leaves (CellDrain). Each cell is saved as its
        /// map number and cell X and Y, and rebuilt with CELL_POINT on load.
        /// </summary>
        internal List<CELL_POINT> CellOverflow = new List<CELL_POINT>();  //空から発生
        internal List<CELL_POINT> CellDrain = new List<CELL_POINT>();  //空に発散

        /// <summary>
        /// Refers to one map cell by map number and cell indices. The constructor reads Core.Map,
        /// so a CELL_POINT can only be built after Initialize has created the maps, and only with
        /// indices inside that map's Cell array.
        /// </summary>
        internal struct CELL_POINT
        {
            internal clsMap.cellData Cell;
            public int No;
            public int X;
            public int Y;
            public CELL_POINT(clsCore Core, int intNo, int intX, int intY)
            {
                No = intNo;
                X = intX;
                Y = intY;
                Cell = Core.Map[No].Cell[X, Y];
            }
        }
        internal float DrainMax;
        internal float DrainVolume;
        internal float TotalBase;
        internal float TotalBaseShift;
        internal float TotalWater;

        internal float BiologyTime;  // [分]生物の現在時刻
        internal float BiologyTimeScale = 1.0000f;   // [倍]１分当たりの速度

        internal Vector3 PlanetVariable;

        /// <summary>
        /// Amount of time, as a fraction of YearMinute, handed to the background MapUpdate. Update
        /// writes it only while no map thread is alive.
        /// </summary>
        private float StepMap;
        /// <summary>
        /// Background thread running MapUpdate. Update starts a new one only when ThreadMapAlive is
        /// false, so at most one thread runs at a time.
        /// </summary>
        private System.Threading.Thread ThreadMap;

        /// <summary>
        /// Subsystems. ALife, Bio and Camera are created by the constructor, while Ground, Water,
        /// Sky and Space are created only by Bear. Dispose checks each of them for null.
        /// </summary>
        internal Planet.ALife.clsALife ALife;
        internal clsGround Ground;
        internal clsWater Water;
        internal clsSky Sky;
        internal clsSpace Space;

        internal clsBiology Bio;
        internal clsCamera Camera;

        /// <summary>
        /// Projection for the space layer, with a fixed near plane of 1 and far plane of 20,
        /// independent of the main clip planes. UpdateProjection rebuilds it every frame.
        /// </summary>
        internal Matrix ProjectionSpace;

        /// <summary>
        /// 誤差
        /// </summary>
        internal float SurfaceGap;

        /// <summary>
        /// Grid steps along one map edge, equal to TileCount × conTileVerts; it is set only through
        /// TileCount.
        /// </summary>
        private int mFaceWidth;

        /// <summary>
        /// 基本ジオメトリの一辺の長さ
        /// </summary>
        internal float OneSide;
        /// <summary>
        /// 基本ジオメトリの分割単位長さ
        /// </summary>
        internal float OneUnit;

        /// <summary>
        /// Noise scale ratio: 1 for a sphere and PlaneSizeZ / PlaneSizeX for a plane, so a 4 × 2
        /// plane gives 0.5.
        /// </summary>
        internal float NoiseAspect;

        internal SPHERE_STATE SphereState = SPHERE_STATE.SHOW_VIEW;
        private float mSphereRootsize = 50;
        private float mSphereLeafsize = 12.5f;
        private float mSphereGravy = 2;
        /// <summary>
        /// Each of these three setters also copies the value to Bio, so they work only after the
        /// constructor has created Bio. FileOpen goes through them so that Bio receives the loaded
        /// sizes.
        /// </summary>
        internal float SphereRootsize
        {
            get { return mSphereRootsize; }
            set
            {
                mSphereRootsize = value;
                Bio.SphereRootsize = value;
            }
        }
        internal float SphereLeafsize
        {
            get { return mSphereLeafsize; }
            set
            {
                mSphereLeafsize = value;
                Bio.SphereLeafsize = value;
            }
        }
        internal float SphereGravy
        {
            get { return mSphereGravy; }
            set
            {
                mSphereGravy = value;
                Bio.SphereGravy = value;
            }
        }

        internal int FaceWidth { get { return mFaceWidth; } }

        /// <summary>
        /// Recomputes OneSide, the world length of one map edge, and OneUnit, the length of one of
        /// the FaceWidth grid steps. For a sphere OneSide is PlanetRadius / conRadA, so radius 10
        /// gives about 11.756.
        /// </summary>
        private void resetSize()
        {
            if (boolSphere)
            {
                OneSide = mPlanetRadius / conRadA;
            }
            else
            {
                // Corner of the sheared grid in tile units, relative to its centre. For a 2 × 2
                // plane VecA is (-0.5, 1).
                Vector3 VecA = new Vector3(-PlaneSizeX / 2f + PlaneSizeZ / 2f / 2, PlaneSizeZ / 2f, 0);

                // VecC adds PlaneSizeZ rows downward together with their shear, giving (-1.5,
                // about -0.732) for the 2 × 2 plane.
                Vector3 VecC = VecA + new Vector3(-PlaneSizeZ / 2f, -conSin60 * PlaneSizeZ, 0);

                double dblL = Math.Sqrt(Math.Pow(VecC.X, 2) + Math.Pow(VecC.Y, 2));

                // Scales the grid so that this corner sits 2 × PlanetRadius from the centre. In
                // the 2 × 2 example the corner's length is about 1.669, so OneSide is about 1.198
                // × PlanetRadius.
                OneSide = mPlanetRadius * 2 / (float)dblL;
            }
            // For example, OneSide 12 with FaceWidth 32 gives a grid step of 0.375.
            OneUnit = OneSide / mFaceWidth;

            // The loop shifts are always recomputed here; the plane's tile matrices are rebuilt
            // only once Map exists, because both depend on OneSide.
            if (!boolSphere)
            {
                PlaneScaleCalc();
            }
        }

        /// <summary>
        /// Sphere grid of surface points from Lib.sphereMath.Swelling. It is filled for the
        /// triangle j ≤ i + 1 with a one-step border, and stored shifted by one so that getSwelling
        /// accepts -1.
        /// </summary>
        private Vector3[,] mvecSwelling;
        /// <summary>
        /// i may range from -1 through FaceWidth + 1, and j from -1 up to i + 1.
        /// </summary>
        internal Vector3 getSwelling(int j, int i) { return mvecSwelling[j + 1, i + 1]; }

        /// <summary>
        /// Plane counterpart of mvecSwelling, filled by PlaneScaleCalc with the sheared grid
        /// positions scaled by OneSide. getPlane uses the same shift by one.
        /// </summary>
        private Vector3[,] mvecPlane;
        internal Vector3 getPlane(int j, int i) { return mvecPlane[j + 1, i + 1]; }

        /// <summary>
        /// Basis at each sphere grid vertex: row 1 is the normalized tangent along X, row 2 is the
        /// Swelling point and row 3 is their normalized cross product. The translation stays zero.
        /// </summary>
        internal Matrix[,] matSwelling;

        /// <summary>
        /// One copy of a wrapping plane. ShiftLatitude is its world offset, already rotated by
        /// mtxLatitude. The other fields name the neighbouring copies by their index in loopData,
        /// with one Up and one Down entry per map column.
        /// </summary>
        internal struct LOOP_DATA
        {
            public Vector3 ShiftLatitude;
            public int LeftShiftNo;
            public int RightShiftNo;
            public int[] UpShiftNo;
            public int[] DownShiftNo;
        }

        /// <summary>
        /// Number of copies in loopData: 1 for a sphere or a plane without wrap, 3 with wrap on one
        /// axis, and 9 with both.
        /// </summary>
        internal int loopNum;
        internal LOOP_DATA[] loopData;

        /// <summary>
        /// ユーザー用
        /// </summary>
        internal string owlDebug;
        /// <summary>
        /// Error text from the brain of the life selected by ModelIndex and LifeIndex. It is empty
        /// when there is no such life or the life has no brain.
        /// </summary>
        internal string owlError {
            get
            {
                Planet.ALife.clsLife Life = this.ALife.GetLifeIndex(this.ModelIndex, this.LifeIndex);
                if (Life != null && Life.Brain != null) { return Life.Brain.Error; } else { return ""; }
            }
        }
        /// <summary>
        /// Position reported by that brain, or -1 under the same conditions.
        /// </summary>
        internal int owlErrorPosition
        {
            get
            {
                Planet.ALife.clsLife Life = this.ALife.GetLifeIndex(this.ModelIndex, this.LifeIndex);
                if (Life != null && Life.Brain != null) { return Life.Brain.Position; } else { return -1; }
            }
        }

        /// <summary>
        /// 全天体照射の場合として合計基礎高
        /// </summary>
        internal float TotalBaseSum;
        /// <summary>
        /// 全天体照射の場合として合計水面高
        /// </summary>
        internal float TotalWaterSum;
        /// <summary>
        /// 全天体照射の場合として時間経過合計水面高
        /// </summary>
        internal float TotalWaterAgo;
        /// <summary>
        /// 全天体照射の場合として掘削合計地盤高
        /// </summary>
        internal float TotalDigSum;
        /// <summary>
        /// 全天体照射の場合として時間経過合計掘削地盤高
        /// </summary>
        internal float TotalDigAgo;

        // Light
        internal Vector3[] LightDir;
        /// <summary>
        /// Light colors matching LightDir. CoreFrameMove sets entry 0 from the sun's height above
        /// the camera's horizon.
        /// </summary>
        internal ColorValue[] LightDiffuse;
        internal int ActiveLights = 1;

        #endregion

        #region 天体

        /// <summary>
        /// 惑星本体の自転の角度
        /// </summary>
        internal float PlanetAngle;
        /// <summary>
        /// 惑星本体の傾き
        /// </summary>
        private float mPlanetAxisZ;
        /// <summary>
        /// 惑星本体の傾きの方向
        /// </summary>
        private float mPlanetAxisY;
        /// <summary>
        /// Tilt in degrees. Both tilt setters rebuild PlanetAxisMatrix as a rotation of -tilt about
        /// Z followed by the tilt direction about Y, so a tilt of 23.4 gives about -0.408 radians
        /// about Z.
        /// </summary>
        internal float PlanetAxisZ
        {
            get { return mPlanetAxisZ; }
            set
            {
                mPlanetAxisZ = value;
                PlanetAxisMatrix = Matrix.RotationZ((float)Math.PI * (-mPlanetAxisZ / 180))
                    * Matrix.RotationY((float)Math.PI * (mPlanetAxisY / 180));
            }
        }
        internal float PlanetAxisY
        {
            get { return mPlanetAxisY; }
            set
            {
                mPlanetAxisY = value;
                PlanetAxisMatrix = Matrix.RotationZ((float)Math.PI * (-mPlanetAxisZ / 180))
                   * Matrix.RotationY((float)Math.PI * (mPlanetAxisY / 180));
            }
        }

        /// <summary>
        /// 惑星の自転行列
        /// </summary>
        private Matrix PlanetMatrix;
        /// <summary>
        /// Inverse of this frame's PlanetMatrix. FrameMove computes it before CoreFrameMove, which
        /// uses it for the space matrix, the moon and the sun direction.
        /// </summary>
        internal Matrix PlanetMatrixInvert;
        /// <summary>
        /// 惑星本体の傾きを取り入れた行列
        /// </summary>
        internal Matrix PlanetAxisMatrix;

        /// <summary>
        /// Transform for the star background: the fixed conEarthAxisZ tilt, the inverse spin and a
        /// move to the camera eye, rebuilt in CoreFrameMove.
        /// </summary>
        internal Matrix SpaceMatrix;
        /// <summary>
        /// Sky cube transform, updated only when boolFixedCube is set. For a sphere its rows carry
        /// over between frames, so its previous value matters.
        /// </summary>
        internal Matrix CubeMatrix;

        /// <summary>
        /// 惑星の衛星の自転の角度
        /// </summary>
        internal float MoonAngle;

        private float mSatelliteRotateY;
        /// <summary>
        /// Satellite view angle. Values are clamped to 0.0001 inside ±π/2, so the rotation never
        /// reaches exactly straight up or down. Either setter rebuilds SatelliteRotationMatrix from
        /// both angles.
        /// </summary>
        internal float SatelliteRotateY
        {
            get { return mSatelliteRotateY; }
            set
            {
                if (value < (float)(Math.PI / 2) * -1 + 0.0001f) value = (float)(Math.PI / 2) * -1 + 0.0001f;
                if (value > (float)(Math.PI / 2) - 0.0001f) value = (float)(Math.PI / 2) - 0.0001f;

                mSatelliteRotateY = value;
                SatelliteRotationMatrix = Matrix.RotationX(mSatelliteRotateY) * Matrix.RotationY(mSatelliteRotateX);
            }
        }
        private float mSatelliteRotateX;
        internal float SatelliteRotateX
        {
            get { return mSatelliteRotateX; }
            set
            {
                // The angle is wrapped by Lib.ModPiM before it is stored.
                mSatelliteRotateX = Lib.ModPiM(value);
                SatelliteRotationMatrix = Matrix.RotationX(mSatelliteRotateY) * Matrix.RotationY(mSatelliteRotateX);
            }
        }

        internal float SatelliteMoveY;
        internal float SatelliteMoveX;
        internal Matrix SatelliteRotationMatrix = Matrix.Identity;

        /// <summary>
        /// 月の行列
        /// </summary>
        internal Matrix MoonMatrix = Matrix.Identity;
        /// <summary>
        /// Moon phase angle: MoonAngle - SunAngle, made non-negative in CoreFrameMove.
        /// </summary>
        internal float MoonWax; // 月の満ち欠け

        /// <summary>
        /// Seasonal offset from CoreFrameMove, equal to -sin(SunAngle) × |PlanetAxisZ| / 90, so a
        /// 23.4 degree tilt swings it between about -0.26 and 0.26.
        /// </summary>
        internal float SeasonShift;  // 季節変化移動量

        #endregion

        #region ウォークスルー

        /// <summary>
        /// ウォークスルーモード時に使用する変数
        /// Up方向移動[km]
        /// </summary>
        internal float WalkThroughSpace;
        /// <summary>
        /// 注視方向
        /// </summary>
        internal float WalkThroughYaw;
        internal float WalkThroughPitch;
        internal float WalkThroughRoll;

        /// <summary>
        /// Backing field. FileOpen writes it directly, which skips the target check in the setter.
        /// </summary>
        private bool mWalkThroughChase;
        internal bool WalkThroughCollision;
        /// <summary>
        /// Turning chase on keeps it on only if the current target still exists in ALife. Otherwise
        /// the target IDs are cleared and chase falls back to off.
        /// </summary>
        internal bool WalkThroughChase
        {
            get { return mWalkThroughChase; }
            set
            {
                mWalkThroughChase = value;

                // 注視対象が今はないか確認
                if (!this.ALife.CheckLifeID(WalkThroughCameraModelID, WalkThroughCameraLifeID, WalkThroughCameraPartsID))
                {
                    WalkThroughCameraModelID = -1;
                    WalkThroughCameraLifeID = -1;
                    WalkThroughCameraPartsID = -1;
                }

                // 注視対象がなければ追尾しない
                if (mWalkThroughChase && WalkThroughCameraLifeID == -1)
                {
                    mWalkThroughChase = false;
                }
            }
        }

        #endregion

        #region ビュー

        internal bool boolEditView;

        /// <summary>
        /// Packs the model, life and part IDs into the X, Y and Z of a vector. The setter rounds
        /// each value with Convert.ToInt32, which rounds halves to even (2.5 becomes 2). It then
        /// applies the same existence check and chase reset as WalkThroughChase.
        /// </summary>
        internal Vector3 CameraTarget
        {
            get { return new Vector3(WalkThroughCameraModelID, WalkThroughCameraLifeID, WalkThroughCameraPartsID); }
            set
            {
                WalkThroughCameraModelID = Convert.ToInt32(value.X);
                WalkThroughCameraLifeID = Convert.ToInt32(value.Y);
                WalkThroughCameraPartsID = Convert.ToInt32(value.Z);

                // 注視対象が今はないか確認
                if (!this.ALife.CheckLifeID(WalkThroughCameraModelID, WalkThroughCameraLifeID, WalkThroughCameraPartsID))
                {
                    WalkThroughCameraModelID = -1;
                    WalkThroughCameraLifeID = -1;
                    WalkThroughCameraPartsID = -1;
                }

                // 注視対象がなければ追尾しない
                if (mWalkThroughChase && WalkThroughCameraLifeID == -1)
                {
                    mWalkThroughChase = false;
                }
            }
        }

        /// <summary>
        /// Main clip distances, recomputed by UpdateProjection every frame.
        /// </summary>
        internal float FrontPlane = 1;
        internal float BackPlane = 200;
        /// <summary>
        /// Rotation of the plane world for PlaneLatitude; it stays identity for a sphere. It is
        /// part of every plane tile matrix, every loop shift and every map-to-world conversion.
        /// </summary>
        internal Matrix mtxLatitude = Matrix.Identity;

        /// <summary>
        /// Camera state. CameraMapPosition.Z, the height in map terms, drives projection, light
        /// level and fog, and CameraEcolayer chooses the render order.
        /// </summary>
        internal Vector3 CameraEye;
        internal Ecolayer CameraEcolayer;
        internal Location CameraMapPosition;
        internal Vector3 CameraPlaceUp;
        internal float CameraWaterHeight;

        /// <summary>
        /// UpdateProjection multiplies HeightMax by GroundHeight, so it acts as a fraction of the
        /// terrain height range.
        /// </summary>
        internal float HeightMax;
        internal float HeightMin;

        /// <summary>
        /// Fog values computed every frame by CoreFrameMove: the Fog* fields are for ground and
        /// water, and the Fog*Sky fields for the sky.
        /// </summary>
        internal float Fogstart;
        internal float Fogend;
        internal Color FogColor;
        internal float FogstartSky;
        internal float FogendSky;
        internal Color FogColorSky;
        /// <summary>
        /// Fog switch set by CoreFrameMove. It is on while the camera is below SkyHeight + 5, and
        /// boolFogEnable reads it.
        /// </summary>
        private bool mboolFogEnable;

        internal ColorValue SunColor;
        internal ColorValue ZenithColor;

        /// <summary>
        /// Wave cycle position in [0, 1), advancing half a unit per StepTime unit. NettedRayTexture
        /// maps it to one of 60 frames.
        /// </summary>
        internal float WaterWaveTime;

        #endregion

        #region 編集

        /// <summary>
        /// With boolEditMode set, Update edits and remakes according to the three remake flags
        /// instead of running terrain evolution, and Render draws the edit points.
        /// </summary>
        internal bool boolEditMode;
        internal bool boolEditLife;
        internal bool boolTemperatureShow;
        internal bool boolEditGroudRemake;
        internal bool boolEditWaterRemake;
        internal bool boolEditSkyTextureRemake;

        #endregion

        #region プレーヤー/生物


        //- プレーヤーに近い生物 -

        internal int ModelIndex = -1;
        /// <summary>
        /// Model and life indices of the creature near the player, or -1 when there is none. The
        /// owl properties look up this creature.
        /// </summary>
        internal int LifeIndex = -1;

        #endregion


        #region マップ
        /// <summary>
        /// Surface used when no map exists: the normal points straight up, the ground is at 0 and
        /// the water at -1, below the ground.
        /// </summary>
        internal Vector3 SettingGroundNormal = new Vector3(0, 1, 0);


        internal float SettingGroundHeight = 0;

        internal float SettingWaterHeight = -1f;


        internal bool hasMap { get { return (Map != null); } }

        #endregion

        /// <summary>
        /// 乱数
        /// </summary>
        internal Random Rnd = new Random();
        /// <summary>
        /// Returns an entry of the fixed table, wrapping every 256, so the same index always yields
        /// the same value. The index must be non-negative, because % keeps the sign of a negative
        /// index and the lookup would then fall outside the table.
        /// </summary>
        internal int rnd256(int index) { return mrnd256[index % 256]; }
        private int[] mrnd256 = { 63, 171, 5, 138, 113, 120, 56, 127, 22, 134, 11, 124, 73, 203, 33
                                , 3, 225, 129, 52, 81, 24, 197, 152, 10, 186, 67, 143, 85, 180, 16
                                , 192, 95, 150, 70, 89, 161, 132, 1, 210, 116, 248, 41, 240, 91, 38
                                , 104, 147, 48, 218, 103, 36, 200, 32, 188, 19, 169, 13, 235, 122
                                , 78, 68, 176, 107, 60, 178, 8, 238, 94, 206, 75, 141, 87, 158, 26
                                , 223, 118, 212, 29, 136, 208, 45, 155, 148, 62, 145, 233, 99, 228
                                , 163, 47, 190, 231, 114, 54, 167, 220, 21, 252, 84, 244, 109, 51
                                , 214, 106, 193, 59, 154, 7, 133, 79, 242, 43, 165, 98, 230, 72, 18
                                , 137, 195, 65, 111, 34, 101, 174, 184, 40, 69, 160, 39, 157, 126
                                , 222, 57, 237, 28, 182, 204, 15, 202, 93, 25, 199, 187, 17, 245, 131
                                , 254, 115, 31, 215, 4, 172, 83, 191, 55, 217, 140, 23, 128, 119, 90
                                , 226, 12, 247, 142, 53, 207, 64, 229, 239, 80, 251, 110, 243, 76, 253
                                , 236, 61, 211, 77, 224, 117, 232, 44, 249, 151, 30, 156, 0, 97, 246
                                , 102, 241, 168, 42, 139, 216, 6, 88, 159, 135, 14, 227, 105, 35, 149
                                , 9, 183, 146, 255, 49, 175, 112, 74, 198, 100, 2, 177, 123, 205, 86
                                , 234, 71, 173, 121, 196, 50, 108, 181, 144, 20, 153, 201, 58, 46, 194
                                , 162, 92, 130, 209, 96, 250, 125, 219, 27, 166, 82, 185, 189, 37, 179
                                , 164, 213, 66, 170, 221 };

        #region プロパティ系

        /// <summary>
        /// 惑星が球体であるか
        /// </summary>
        internal bool boolSphere;

        /// <summary>
        /// Fog is off in wireframe or map mode. Otherwise the host's setting wins when WPFDx is
        /// enabled, and the per-frame mboolFogEnable is used only when it is not.
        /// </summary>
        internal bool boolFogEnable {
            get {
                if (boolWireframe || boolMapMode)
                {
                    return false;
                }

                if (WPFDx.Enabled) { return WPFDx.FogEnable; }

                return mboolFogEnable;
            }
        }

        /// <summary>
        /// テクスチャを星座の見方で動かせる
        /// </summary>
        internal bool boolFixedCube;

        /// <summary>
        /// 空のテクスチャを貼り付けの対象外に
        /// </summary>
        internal bool boolStarTexture;

        #endregion


        /// <summary>
        /// オンザフライ地図更新用変数
        /// </summary>
        internal float PanimTime;
        /// <summary>
        /// Length of one terrain evolution step in StepTime units. With 0, each new thread takes
        /// all the time gathered since the previous one.
        /// </summary>
        internal float PanimInterval = 0;

        #region LOD

        /// <summary>
        /// Planet spin expressed as a 0-24 hour clock. The setter wraps any value: -3 becomes 21,
        /// which is stored as 21 × 2π / 24, about 5.50 radians.
        /// </summary>
        internal float PlanetHour
        {
            get { return (PlanetAngle * 24 / (float)(Math.PI * 2)); }
            set
            {
                value %= 24;
                if (value < 0) { value = 24 + value; }
                PlanetAngle = value / (24 / (float)(Math.PI * 2));
            }
        }

        /// <summary>
        /// Moon angle expressed as a 0-30 day cycle, wrapped the same way, so 35 becomes 5.
        /// </summary>
        internal float MoonDay
        {
            get { return (MoonAngle * 30 / (float)(Math.PI * 2)); }
            set
            {
                value %= 30;
                if (value < 0) { value = 30 + value; }
                MoonAngle = value / (30 / (float)(Math.PI * 2));
            }
        }
        /// <summary>
        /// 日数合計値表
        /// 惑星は太陽(右回転)と逆に(左回転)回っている
        /// </summary>
        internal float SumMonth
        {
            // Month of the year from SunAngle, with π/2 marking month 0 before Lib.ModPi wraps the
            // angle. The setter wraps the month into 0-12, so month 3 gives an angle of π before
            // that wrap.
            get { return (Lib.ModPi(SunAngle - (float)(Math.PI / 2)) * 12 / (float)(Math.PI * 2)); }
            set
            {
                value %= 12;
                if (value < 0) { value = 12 + value; }
                SunAngle = Lib.ModPi((value / (12 / (float)(Math.PI * 2))) + (float)(Math.PI / 2));
            }
        }
        #endregion


        #region コンストラクター／デストラクタ

        /// <summary>
        /// Creates only the device-independent parts: the light arrays, ALife, Bio and Camera. The
        /// terrain subsystems come later from Bear, and the maps from Initialize.
        /// </summary>
        internal clsCore(Device plaDXDevice, clsPlanet plaPlanet)
        {
            DXDevice = plaDXDevice;
            mPlanet = plaPlanet;

            LightDir = new Vector3[conMaxLights];
            LightDiffuse = new ColorValue[conMaxLights];

            this.ALife = new Planet.ALife.clsALife(this);
            Bio = new clsBiology(this);
            Camera = new clsCamera(this);
        }

        // Desructor
        internal void Dispose()
        {
            if (ALife != null) { ALife.Dispose(); }
            if (Ground != null) { Ground.Dispose(); }
            if (Water != null) { Water.Dispose(); }
            if (Sky != null) { Sky.Dispose(); }
            if (Space != null) { Space.Dispose(); }
            if (Bio != null) { Bio.Dispose(); }
        }
        /// <summary>
        /// Builds the Ground, Water, Sky and Space objects and sets the water edge. It creates
        /// their device objects only when the planet's universe flag is on, while Bio and Camera
        /// always initialize, Bio reading from r. Messages from the ground and space setup are
        /// joined into the returned string.
        /// </summary>
        internal string Bear(BinaryReader r)
        {
            string strMessage = "";

            Ground = new clsGround(this);
            Water = new clsWater(this);
            Sky = new clsSky(this);
            Space = new clsSpace(this);

            // 海面外縁型
            Water.WaterEdge();

            //変数を有効ならばDXオブジェクト構築します
            if (mPlanet.boolUniverseUse)
            {
                strMessage += Ground.InitDeviceObjects();
                Water.InitDeviceObjects();
                Sky.InitDeviceObjects();
                strMessage += Space.InitDeviceObjects();
            }
            Bio.InitDeviceObjects(r);
            Camera.InitDeviceObjects();

            return strMessage;
        }

        #endregion

        #region 変化及び描画

        /// <summary>
        /// 地形の再計算を行う
        /// </summary>
        internal void Update(float StepTime)
        {
            // Edit mode first waits for any running terrain thread, so MapUpdate and the editor
            // never work on the maps at the same time.
            if (boolEditMode)
            {
                ThreadJoin();
                //レンダビュー編集で地表を編集するならば、ビューのフレーム移動時に各要素を変化させます
                Ground.EditFrame();
                if (boolEditWaterRemake)
                {
                    Water.Remake();
                }
                if (boolEditGroudRemake)
                {
                    Ground.Remake();
                }
                if (boolEditSkyTextureRemake)
                {
                    Sky.TextureRemake();
                }
            }
            else
            {
                //更新がオンの場合、地形のアニメーションを更新します
                if (boolPanimUpdate)
                {
                    // Time keeps accumulating while a map thread runs, and the next thread
                    // consumes it.
                    PanimTime += StepTime;
                    if (ThreadMapAlive == false)
                    {
                        StepMap = 0;
                        // Without an interval, all accumulated time goes to the next step; 3 units
                        // with YearMinute 60 gives a step of 0.05.
                        if (PanimInterval == 0)
                        {
                            StepMap = PanimTime / YearMinute;
                            PanimTime = 0;
                        }
                        else if (PanimTime > PanimInterval)
                        {
                            // With an interval, only one interval is consumed per thread and the
                            // rest carries over: an interval of 2 with 5.5 accumulated leaves 1.5
                            // and passes 2 / 60.
                            PanimTime %= PanimInterval;
                            StepMap = PanimInterval / YearMinute;
                        }

                        if (StepMap != 0)
                        {
                            // Marked as a background thread, so it does not keep the process
                            // running, and given the lowest scheduling priority.
                            ThreadMap = new System.Threading.Thread(MapUpdate);
                            ThreadMap.IsBackground = true;
                            ThreadMap.Priority = System.Threading.ThreadPriority.Lowest;
                            ThreadMap.Start();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns True if Thread IsAlive
        /// </summary>
        private bool ThreadMapAlive
        {
            get
            {
                if (ThreadMap == null) { return false; }

                return ThreadMap.IsAlive;
            }
        }
        /// <summary>
        /// Thread終了待ち
        /// </summary>
        internal void ThreadJoin()
        {
            // Blocks until the current map thread ends. It returns at once if no thread was ever
            // started or the last one has finished.
            if (ThreadMap != null)
            {
                ThreadMap.Join();
            }
        }

        /// <summary>
        /// マップ更新
        /// </summary>
        private void MapUpdate()
        {
            // Runs on the map thread. It advances sky, ground, water and biology by StepMap, then
            // rebuilds the water, the ground and the sky texture, while the main thread keeps
            // running unless edit mode has joined it.
            Sky.Update(StepMap);
            Ground.Update(StepMap);
            Water.Update(StepMap);
            Bio.Update(StepMap);
            Water.Remake();
            Ground.Remake();
            Sky.TextureRemake();
        }

        /// <summary>
        /// Rebuilds sky, water and ground from the current data, in that order.
        /// </summary>
        internal void Remake()
        {
            Sky.Remake();
            Water.Remake();
            Ground.Remake();
        }

        #endregion

        #region 地球初期化

        /// <summary>
        /// 新規に球体の惑星を作成する
        /// </summary>
        internal void Initialize(int inTileCount, float inPlanetRadius, float inGroundHeight, float inSkyHeight, float inSeaLevel)
        {
            // Sets up a new sphere. The order matters: boolSphere must be set before TileCount and
            // PlanetRadius, whose setters size OneSide according to the shape, and FaceWidth must
            // be final before the grids below are allocated.
            boolSphere = true;

            TileCount = inTileCount;
            if (inTileCount == 1)
            {
                GroundTextureScale = 2;
            }
            else if (inTileCount % 2 == 1)
            {
                // Odd tile counts get a scale of (n / 2) × 2 / n, with integer division first, so
                // 3 gives 0.667 and 5 gives 0.8. Even counts above 1 keep the current
                // GroundTextureScale.
                GroundTextureScale = (inTileCount / 2) * 2 / (float)inTileCount;
            }

            PlanetRadius = inPlanetRadius;
            // Height and sea level go straight to the backing fields, so resetHight computes
            // SeaLevelRatio only once, at the end.
            mGroundHeight = inGroundHeight;
            SkyHeight = inSkyHeight;
            mSeaLevel = inSeaLevel;


            NoiseAspect = 1f;


            // 惑星本体軸設定
            PlanetAxisZ = conEarthAxisZ;


            // オブジェクト定義／配列
            mvecSwelling = new Vector3[FaceWidth + 4, FaceWidth + 3];
            // Fills the bordered triangle. With FaceWidth 8, i runs from -1 to 9 and j from -1 to
            // i + 1, at grid fractions j / 8 and i / 8.
            for (int i = -1; i < FaceWidth + 2; i++)
            {
                for (int j = -1; j < i + 2; j++)
                {
                    float x = (float)j / (float)FaceWidth;
                    float y = (float)i / (float)FaceWidth;
                    mvecSwelling[j + 1, i + 1] = Lib.sphereMath.Swelling(x, y);
                }
            }

            matSwelling = new Matrix[FaceWidth + 1, FaceWidth + 1];
            for (int i = 0; i < FaceWidth + 1; i++)
            {
                for (int j = 0; j < i + 1; j++)
                {
                    float x = (float)j / (float)FaceWidth;
                    float y = (float)i / (float)FaceWidth;
                    // Tangent along X, taken as a central difference 0.001 to either side of the
                    // point.
                    Vector3 vecA = Vector3.Normalize(Lib.sphereMath.Swelling(x + 0.001f, y) - Lib.sphereMath.Swelling(x - 0.001f, y));
                    Vector3 vecB = getSwelling(j, i);
                    Vector3 vecC = Vector3.Normalize(Vector3.Cross(vecA, vecB));
                    matSwelling[j, i] = Matrix.Identity;
                    matSwelling[j, i].M11 = vecA.X;
                    matSwelling[j, i].M12 = vecA.Y;
                    matSwelling[j, i].M13 = vecA.Z;
                    matSwelling[j, i].M21 = vecB.X;
                    matSwelling[j, i].M22 = vecB.Y;
                    matSwelling[j, i].M23 = vecB.Z;
                    matSwelling[j, i].M31 = vecC.X;
                    matSwelling[j, i].M32 = vecC.Y;
                    matSwelling[j, i].M33 = vecC.Z;
                }
            }

            // A sphere has no wrap copies, only the identity copy.
            loopNull();

            // Passes this core to clsMap.cellData before any map or cell is created.
            clsMap.cellData.ValueSet(this);

            Map = new clsMap[10];

            for (int i = 0; i < 10; i++)
            {
                // Each map takes two consecutive matrices from Lib.sphereMath.mtxIcosa, one per
                // triangle, 20 in all.
                Map[i] = new clsMap(this, i, Lib.sphereMath.mtxIcosa[i * 2], Lib.sphereMath.mtxIcosa[i * 2 + 1]);
            }

            // The poles are separate cells whose Latitude points straight up and straight down.
            NorthPole = new clsMap.cellData();
            NorthPole.Latitude = new Vector3(0, 1, 0);

            SouthPole = new clsMap.cellData();
            SouthPole.Latitude = new Vector3(0, -1, 0);

            // Stitches the ten maps together. Each even map's right edge meets the next odd map's
            // left edge. Even maps also link downward to the next even map's left edge, wrapping 8
            // to 0. Odd maps link right to the next odd map's up edge, wrapping 9 to 1, and down
            // to the next even map's up edge, wrapping 9 to 0.
            Map[0].ConnectSet(clsMap.WAY.RIGHT, Map[1], clsMap.WAY.LEFT, false);
            Map[2].ConnectSet(clsMap.WAY.RIGHT, Map[3], clsMap.WAY.LEFT, false);
            Map[4].ConnectSet(clsMap.WAY.RIGHT, Map[5], clsMap.WAY.LEFT, false);
            Map[6].ConnectSet(clsMap.WAY.RIGHT, Map[7], clsMap.WAY.LEFT, false);
            Map[8].ConnectSet(clsMap.WAY.RIGHT, Map[9], clsMap.WAY.LEFT, false);

            Map[0].ConnectSet(clsMap.WAY.DOWN, Map[2], clsMap.WAY.LEFT, false);
            Map[2].ConnectSet(clsMap.WAY.DOWN, Map[4], clsMap.WAY.LEFT, false);
            Map[4].ConnectSet(clsMap.WAY.DOWN, Map[6], clsMap.WAY.LEFT, false);
            Map[6].ConnectSet(clsMap.WAY.DOWN, Map[8], clsMap.WAY.LEFT, false);
            Map[8].ConnectSet(clsMap.WAY.DOWN, Map[0], clsMap.WAY.LEFT, false);

            Map[1].ConnectSet(clsMap.WAY.RIGHT, Map[3], clsMap.WAY.UP, false);
            Map[3].ConnectSet(clsMap.WAY.RIGHT, Map[5], clsMap.WAY.UP, false);
            Map[5].ConnectSet(clsMap.WAY.RIGHT, Map[7], clsMap.WAY.UP, false);
            Map[7].ConnectSet(clsMap.WAY.RIGHT, Map[9], clsMap.WAY.UP, false);
            Map[9].ConnectSet(clsMap.WAY.RIGHT, Map[1], clsMap.WAY.UP, false);

            Map[1].ConnectSet(clsMap.WAY.DOWN, Map[2], clsMap.WAY.UP, false);
            Map[3].ConnectSet(clsMap.WAY.DOWN, Map[4], clsMap.WAY.UP, false);
            Map[5].ConnectSet(clsMap.WAY.DOWN, Map[6], clsMap.WAY.UP, false);
            Map[7].ConnectSet(clsMap.WAY.DOWN, Map[8], clsMap.WAY.UP, false);
            Map[9].ConnectSet(clsMap.WAY.DOWN, Map[0], clsMap.WAY.UP, false);

            // Derives SeaLevelRatio now that both heights are set.
            resetHight();
        }

        /// <summary>
        /// 新規に平面の惑星を作成する
        /// </summary>
        internal void Initialize(int inTileCount, float inPlanetRadius, float inGroundHeight, float inSkyHeight, float inSeaLevel
                                , int inPlaneSizeX, int inPlaneSizeZ, bool inPlaneLoopX, bool inPlaneLoopZ, float inPlaneLatitude)
        {
            // Sets up a new plane. The size, wrap and latitude fields are assigned before
            // TileCount and PlanetRadius, because those setters call resetSize, which reads them.
            boolSphere = false;

            PlaneSizeX = inPlaneSizeX;
            PlaneSizeZ = inPlaneSizeZ;
            boolPlaneLoopX = inPlaneLoopX;
            boolPlaneLoopZ = inPlaneLoopZ;
            PlaneLatitude = inPlaneLatitude;

            TileCount = inTileCount;
            if (inTileCount == 1)
            {
                GroundTextureScale = 2;
            }
            else if (inTileCount % 2 == 1)
            {
                GroundTextureScale = (inTileCount / 2) * 2 / (float)inTileCount;
            }

            PlanetRadius = inPlanetRadius;
            mGroundHeight = inGroundHeight;
            SkyHeight = inSkyHeight;
            mSeaLevel = inSeaLevel;

            //平面での地面を作成する時に関する処理
            NoiseAspect = (float)PlaneSizeZ / PlaneSizeX;


            // 惑星本体軸設定
            PlanetAxisZ = conEarthAxisZ;

            // A latitude of 35 rotates the plane by -55 degrees about X. This must come before
            // PlaneScaleCalc, which bakes the rotation into every tile matrix.
            mtxLatitude = Matrix.RotationX((float)((PlaneLatitude - 90) / 180 * Math.PI));

            clsMap.cellData.ValueSet(this);

            // Row-major layout: map No = row × PlaneSizeX + column.
            Map = new clsMap[PlaneSizeX * PlaneSizeZ];

            // Allocated before PlaneScaleCalc, which fills it and also creates each map, so the
            // connection loop below finds every map in place.
            mvecPlane = new Vector3[FaceWidth + 4, FaceWidth + 3];
            PlaneScaleCalc();

            for (int index = 0; index < PlaneSizeZ; index++)
            {
                for (int i = 0; i < PlaneSizeX; i++)
                {
                    int No = index * PlaneSizeX + i;
                    // The last column's right edge always points back to the first map of its row.
                    // With X wrap it joins that map's left edge with the wrap flag set; otherwise
                    // the far side is NONE.
                    if (i == PlaneSizeX - 1)
                    {
                        if (boolPlaneLoopX)
                        {
                            Map[No].ConnectSet(clsMap.WAY.RIGHT, Map[index * PlaneSizeX], clsMap.WAY.LEFT, true);
                        }
                        else
                        {
                            Map[No].ConnectSet(clsMap.WAY.RIGHT, Map[index * PlaneSizeX], clsMap.WAY.NONE, false);
                        }
                    }
                    else
                    {
                        Map[No].ConnectSet(clsMap.WAY.RIGHT, Map[No + 1], clsMap.WAY.LEFT, false);
                    }

                    if (index == PlaneSizeZ - 1)
                    {
                        // The bottom row links to the top row shifted left by PlaneSizeZ / 2
                        // columns, matching the half-tile shear per row; with 4 columns and 2
                        // rows, column 0 links to (0 + 20 - 1) % 4 = 3. Adding 5 × PlaneSizeX
                        // keeps the sum non-negative as long as PlaneSizeZ / 2 does not exceed it.
                        int NoReal = (i + PlaneSizeX * 5 - PlaneSizeZ / 2) % PlaneSizeX;

                        if (boolPlaneLoopZ)
                        {
                            Map[No].ConnectSet(clsMap.WAY.DOWN, Map[NoReal], clsMap.WAY.UP, true);
                        }
                        else
                        {
                            Map[No].ConnectSet(clsMap.WAY.DOWN, Map[NoReal], clsMap.WAY.NONE, false);
                        }
                    }
                    else
                    {
                        // Inner rows link straight down to the same column of the next row.
                        Map[No].ConnectSet(clsMap.WAY.DOWN, Map[(index + 1) * PlaneSizeX + i], clsMap.WAY.UP, false);
                    }
                }
            }

            resetHight();
        }

        #region 平面
        /// <summary>
        /// Places the plane tiles for the current OneSide and mtxLatitude, then refills mvecPlane.
        /// On the first call it creates the maps, and later it only updates their matrices.
        /// loopReset runs first, even before Map exists.
        /// </summary>
        private void PlaneScaleCalc()
        {
            loopReset();

            if (Map != null)
            {
                // Two matrices per map: the upright triangle at No × 2 and the triangle turned 180
                // degrees about Y at No × 2 + 1.
                Matrix[] mtxTile = new Matrix[PlaneSizeX * PlaneSizeZ * 2];

                float fltX;
                float fltZ;
                float fltRightX;
                float fltRightZ;

                for (int z = 0; z < PlaneSizeZ; z++)
                {
                    for (int x = 0; x < PlaneSizeX; x++)
                    {
                        int No = z * PlaneSizeX + x;

                        // Tile origin. The grid is centred; each column then adds one side, and
                        // each row moves half a side left and conSin60 of a side toward -Z. For a
                        // 2 × 2 grid with OneSide 1, map 0 sits at (-0.5, 1), map 1 at (0.5, 1)
                        // and map 2 at (-1, about 0.134).
                        fltX = -OneSide * (PlaneSizeX / 2f - PlaneSizeZ / 2f / 2)
                                + (OneSide * x - OneSide * 0.5f * z);

                        fltZ = OneSide * (PlaneSizeZ / 2f) - OneSide * conSin60 * z;

                        mtxTile[No * 2] = Matrix.Translation(fltX, 0, fltZ) * mtxLatitude;

                        // The second triangle's corner lies half a side to the right of the tile
                        // origin and one row lower; with the 180 degree turn it fills the other
                        // half of the parallelogram.
                        fltRightX = -OneSide * (PlaneSizeX / 2f - PlaneSizeZ / 2f / 2)
                                + (OneSide * x - OneSide * 0.5f * z + OneSide * 0.5f);

                        fltRightZ = OneSide * (PlaneSizeZ / 2f) - OneSide * conSin60 * (z + 1);

                        mtxTile[No * 2 + 1] = Matrix.RotationY((float)Math.PI) * Matrix.Translation(fltRightX, 0, fltRightZ) * mtxLatitude;

                        if (Map[No] == null)
                        {
                            Map[No] = new clsMap(this, No, mtxTile[No * 2], mtxTile[No * 2 + 1]);
                        }
                        else
                        {
                            Map[No].SetTileMatrix(mtxTile[No * 2], mtxTile[No * 2 + 1]);
                        }
                        // Corner points before the latitude rotation, kept on the map.
                        Map[No].topLeftDown = new Vector3(fltX, 0, fltZ);
                        Map[No].topRightUp = new Vector3(fltRightX, 0, fltRightZ);
                    }
                }

                for (int i = -1; i < FaceWidth + 2; i++)
                {
                    for (int j = -1; j < i + 2; j++)
                    {
                        float x = (float)j / (float)FaceWidth;
                        float y = (float)i / (float)FaceWidth;

                        // Uses the same shear as mapLocationToPlanet: grid fraction (x, y) goes to
                        // ((x - 0.5y) × OneSide, 0, -conSin60 × y × OneSide).
                        mvecPlane[j + 1, i + 1] = Vector3.Scale(new Vector3(-0.5f * y + x, 0, conSin60 * -y), OneSide);
                    }
                }
            }
        }
        #endregion

        #endregion


        #region データファイル

        /// <summary>
        /// データファイルを開く
        /// </summary>
        internal void FileOpen(string FileName, BinaryReader r)
        {
            // Reads a data file written by FileSave. The format has no field tags, so every read
            // must match the order and type of the corresponding write exactly.
            mFileName = FileName;

            string data;

            data = r.ReadString();
            // Takes the last three characters of the header as the version, which gives 3.0 for
            // the header FileSave writes.
            EggVer = Convert.ToSingle(data.Substring(data.Length - 3));
            // The second header string is read and discarded.
            data = r.ReadString();

            bool boolSphereFlag;
            boolSphereFlag = r.ReadBoolean();

            if (boolSphereFlag == true)
            {
                // C# evaluates arguments left to right, so these reads follow the order FileSave
                // wrote them: tile count, radius, ground height, sky height and sea level,
                // followed for a plane by its size, wrap flags and latitude.
                Initialize(r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }
            else
            {
                Initialize(r.ReadInt32(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                        r.ReadInt32(), r.ReadInt32(), r.ReadBoolean(), r.ReadBoolean(), r.ReadSingle());
            }
            GroundVisible = r.ReadBoolean();
            WaterVisible = r.ReadBoolean();
            SkyVisible = r.ReadBoolean();
            SpaceVisible = r.ReadBoolean();
            LifeVisible = r.ReadBoolean();

            boolClock = r.ReadBoolean();
            boolWireframe = r.ReadBoolean();
            boolAllLevel = r.ReadBoolean();

            boolPanimUpdate = r.ReadBoolean();
            boolLifeUpdate = r.ReadBoolean();

            // Enums are stored as their int values, so reordering the members of CAMERA_MODE or
            // SPHERE_STATE changes what existing files mean.
            CameraMode = (CAMERA_MODE)r.ReadInt32();

            boolDig = r.ReadBoolean();

            this.MeterScale = r.ReadSingle();
            this.Gravity = r.ReadSingle();
            this.Erosion = r.ReadSingle();
            this.EdgeErosion = r.ReadSingle();
            this.DepositionShift = r.ReadSingle();

            this.ErosionShift = r.ReadSingle();
            this.DepositionAdjust = r.ReadBoolean();
            this.SlideSlope = r.ReadSingle();
            this.SlideFrequency = r.ReadSingle();
            this.SlideRockContent = r.ReadSingle();
            this.RockErosion = r.ReadSingle();

            this.Desert = ColorValue.FromArgb(r.ReadInt32());
            this.Highland = ColorValue.FromArgb(r.ReadInt32());
            this.DesertBlend = r.ReadSingle();

            this.Grass = ColorValue.FromArgb(r.ReadInt32());
            this.Swamp = ColorValue.FromArgb(r.ReadInt32());
            this.WeatherBlend = r.ReadSingle();

            this.Shallow = ColorValue.FromArgb(r.ReadInt32());
            this.Deep = ColorValue.FromArgb(r.ReadInt32());
            this.UnderwaterDepth = r.ReadSingle();
            this.UnderwaterBlend = r.ReadSingle();

            this.StuffRockPow = r.ReadSingle();
            this.StuffGrassPow = r.ReadSingle();
            this.StuffBeachPow = r.ReadSingle();
            // Written to the backing field, so no ground rebuild happens during the load.
            this.boolToppingEnable = r.ReadBoolean();
            this.ToppingStonePow = r.ReadSingle();
            this.ToppingFlowerPow = r.ReadSingle();

            this.TemperatureHighCold = r.ReadSingle();
            this.TemperatureSeason = r.ReadSingle();
            this.TemperatureSolarHeat = r.ReadSingle();

            this.SnowColor = ColorValue.FromArgb(r.ReadInt32());
            this.TemperaturePow = r.ReadSingle();

            for (int i = 0; i < this.FlowerColor.Length; i++)
            {
                this.FlowerColor[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }

            this.GroundAmbient = ColorValue.FromArgb(r.ReadInt32());
            this.GroundFogStart = r.ReadSingle();
            this.GroundFogEnd = r.ReadSingle();
            this.GroundFogColor = ColorValue.FromArgb(r.ReadInt32());
            this.GroundTextureScale = r.ReadSingle();

            // Texture names come back as they were saved; FileSave made them relative to the data
            // file's directory where it could.
            this.strRockTexture = r.ReadString();
            this.strGrassTexture = r.ReadString();
            this.strBeachTexture = r.ReadString();
            this.strFlowerTexture = r.ReadString();
            this.strStoneTexture = r.ReadString();
            this.strMaskTexture = r.ReadString();
            this.strRockObjectTexture = r.ReadString();

            this.GroundWater = r.ReadSingle();
            this.RiverLevel = r.ReadSingle();
            this.GroundWaterSpeed = r.ReadSingle();
            this.StreamSpeed = r.ReadSingle();
            this.StreamScale = r.ReadSingle();

            this.WaterColor = ColorValue.FromArgb(r.ReadInt32());
            this.WaterTransparency = r.ReadSingle();
            this.WaterFrothColor = ColorValue.FromArgb(r.ReadInt32());
            this.WaterClarity = r.ReadSingle();
            this.WaterShininess = r.ReadSingle();
            this.WaterSpecularReflect = r.ReadSingle();

            this.WaveTextureScale = r.ReadSingle();
            this.WaveMinimum = r.ReadSingle();
            this.boolStripeEnable = r.ReadBoolean();
            this.StripeWaveSize = r.ReadSingle();
            this.StripeWaveSpeed = r.ReadSingle();

            this.NettedRayPow = r.ReadSingle();
            this.WaterAmbient = ColorValue.FromArgb(r.ReadInt32());

            this.WaterDepthLose = r.ReadSingle();
            this.WaterDepthLoseRatio = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            this.WaterFogStart = r.ReadSingle();
            this.WaterFogEnd = r.ReadSingle();
            this.WaterFogColor = ColorValue.FromArgb(r.ReadInt32());

            this.StreamPower = r.ReadSingle();
            this.AddedStream.Enabled = r.ReadBoolean();
            // Direction, speed, swing speed and swing width are read in the order FileSave writes
            // them.
            this.AddedStream.Setup(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            this.StreamKeep = r.ReadSingle();

            this.RainShift = r.ReadSingle();

            this.CloudColor = ColorValue.FromArgb(r.ReadInt32());
            this.AtmosphereColor = ColorValue.FromArgb(r.ReadInt32());
            this.CloudBlend = r.ReadSingle();
            this.AtmosphereBlend = r.ReadSingle();
            this.RainVolume = r.ReadSingle();
            this.DryVolume = r.ReadSingle();

            this.SkyColor = ColorValue.FromArgb(r.ReadInt32());
            this.SkyMorningColor = ColorValue.FromArgb(r.ReadInt32());
            this.SkyNightColor = ColorValue.FromArgb(r.ReadInt32());

            this.SunDayColor = ColorValue.FromArgb(r.ReadInt32());
            this.SunMornigColor = ColorValue.FromArgb(r.ReadInt32());

            this.SunLightColor = ColorValue.FromArgb(r.ReadInt32());
            this.SunLightMornigColor = ColorValue.FromArgb(r.ReadInt32());
            this.SunAmbient = ColorValue.FromArgb(r.ReadInt32());
            this.SunSize = r.ReadSingle();
            this.MoonSize = r.ReadSingle();
            this.MoonColor = ColorValue.FromArgb(r.ReadInt32());

            this.SkyPlaneSwelling = r.ReadSingle();

            this.WindPower = r.ReadSingle();
            this.AddedWind.Enabled = r.ReadBoolean();
            this.AddedWind.Setup(new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

            this.SkyAmbient = ColorValue.FromArgb(r.ReadInt32());
            this.FogNightLose = r.ReadSingle();
            this.SkyFogStart = r.ReadSingle();
            this.SkyFogEnd = r.ReadSingle();
            this.SkyFogColor = ColorValue.FromArgb(r.ReadInt32());

            this.DaySecond = r.ReadSingle();
            this.MonthMinute = r.ReadSingle();
            this.YearMinute = r.ReadSingle();
            this.PanimTime = r.ReadSingle();
            this.PanimInterval = r.ReadSingle();

            this.boolConstellation = r.ReadBoolean();
            this.boolStarTexture = r.ReadBoolean();
            this.boolFixedCube = r.ReadBoolean();
            this.strCubeTexture = r.ReadString();

            // Going through both axis setters rebuilds PlanetAxisMatrix, and the second call sees
            // the tilt loaded just before it.
            this.PlanetAxisZ = r.ReadSingle();
            this.PlanetAxisY = r.ReadSingle();
            this.PlanetAngle = r.ReadSingle();

            this.MoonAngle = r.ReadSingle();

            this.SunAngle = r.ReadSingle();

            this.CameraFOV = r.ReadSingle();
            this.CameraFront = r.ReadSingle();
            this.CameraBack = r.ReadSingle();
            this.SatelliteOffset = r.ReadSingle();
            // The Y angle goes straight to the field, skipping the clamp. The X setter that
            // follows then rebuilds SatelliteRotationMatrix from both loaded angles.
            this.mSatelliteRotateY = r.ReadSingle();
            this.SatelliteRotateX = r.ReadSingle();
            this.SatelliteMoveY = r.ReadSingle();
            this.SatelliteMoveX = r.ReadSingle();

            this.WalkThroughSpace = r.ReadSingle();  // Up方向移動[km]
            this.WalkThroughYaw = r.ReadSingle();  // 注視方向
            this.WalkThroughPitch = r.ReadSingle();
            this.WalkThroughRoll = r.ReadSingle();

            // The chase flag and the target IDs are restored without the ALife check that the
            // setters perform.
            this.mWalkThroughChase = r.ReadBoolean();
            this.WalkThroughCollision = r.ReadBoolean();
            this.WalkThroughCameraModelID = r.ReadInt32();  // 対象ID
            this.WalkThroughCameraLifeID = r.ReadInt32();  // 対象ID
            this.CameraLookAt = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());  // カメラ注視点（初期値ー未設定）

            this.GroundTime = r.ReadSingle();
            this.GroundTimeScale = r.ReadSingle();

            // NOISE_SET is a struct, so each element is changed in place through the array index.
            // Copying an element into a local first would leave the array untouched.
            for (int i = 0; i < 6; i++)
            {
                NoiseGround[i].Noise = new clsNoise(r.ReadInt32(), 3);
                NoiseGround[i].Noise.bmX = r.ReadInt32();
                NoiseGround[i].Noise.bmY = r.ReadInt32();
                NoiseGround[i].Yaw = r.ReadSingle();
                NoiseGround[i].Pitch = r.ReadSingle();
                NoiseGround[i].Roll = r.ReadSingle();
                // mtxRot is not stored in the file and is rebuilt from the loaded angles.
                NoiseGround[i].mtxRot = Matrix.RotationYawPitchRoll(NoiseGround[i].Yaw, NoiseGround[i].Pitch, NoiseGround[i].Roll);
                NoiseGround[i].Pow = r.ReadSingle();
            }

            this.SkyTime = r.ReadSingle();  // [分]現在時刻
            this.SkyTimeScale = r.ReadSingle();   // [倍]１分当たりの速度

            for (int i = 0; i < 6; i++)
            {
                NoiseSky[i].Noise = new clsNoise(r.ReadInt32(), 3);
                NoiseSky[i].Noise.bmX = r.ReadInt32();
                NoiseSky[i].Noise.bmY = r.ReadInt32();
                NoiseSky[i].Yaw = r.ReadSingle();
                NoiseSky[i].Pitch = r.ReadSingle();
                NoiseSky[i].Roll = r.ReadSingle();
                NoiseSky[i].mtxRot = Matrix.RotationYawPitchRoll(NoiseSky[i].Yaw, NoiseSky[i].Pitch, NoiseSky[i].Roll);
                NoiseSky[i].Pow = r.ReadSingle();
            }

            this.SkyTextureSize = r.ReadInt32();

            this.PlanetLOD = r.ReadSingle();  // 惑星LOD値
            this.LifeLOD = r.ReadSingle();  // 生物LOD最低値

            // Map contents come after all the settings, because Initialize above has just created
            // the maps. Pole cells follow only for a sphere.
            for (int i = 0; i < Map.Length; i++)
            {
                Map[i].FileOpen(r);
            }
            if (boolSphereFlag == true)
            {
                NorthPole.FileOpen(r);
                SouthPole.FileOpen(r);
            }

            int intCount;

            // Each list is a count followed by that many map, X, Y triples. CELL_POINT then reads
            // each cell from the maps just loaded.
            intCount = r.ReadInt32();
            this.CellOverflow.Clear();
            for (int i = 0; i < intCount; i++)
            {
                this.CellOverflow.Add(new CELL_POINT(this, r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
            }

            intCount = r.ReadInt32();
            this.CellDrain.Clear();
            for (int i = 0; i < intCount; i++)
            {
                this.CellDrain.Add(new CELL_POINT(this, r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
            }

            this.DrainMax = r.ReadSingle();
            this.TotalBase = r.ReadSingle();
            this.TotalBaseShift = r.ReadSingle();
            this.TotalWater = r.ReadSingle();

            this.BiologyTime = r.ReadSingle();  // [分]生物の現在時刻
            this.BiologyTimeScale = r.ReadSingle();   // [倍]１分当たりの速度

            this.PlanetVariable = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

            this.SphereState = (SPHERE_STATE)r.ReadInt32();
            // These setters also forward the sizes to Bio.
            this.SphereRootsize = r.ReadSingle();
            this.SphereLeafsize = r.ReadSingle();
            this.SphereGravy = r.ReadSingle();

            // Camera and biology data close the file, in the same order FileSave writes them.
            Camera.FileOpen(r);

            Bio.FileOpen(r);
        }


        /// <summary>
        /// データファイルを保存する
        /// </summary>
        internal void FileSave(string FileName, BinaryWriter w)
        {
            // Writes the whole planet. FileName is set to the new path before RemoveDirectory
            // runs, so texture names become relative to the new location.
            mFileName = FileName;
            // Header string. FileOpen parses the last three characters of this first string as the
            // version.
            w.Write("Egg V3.0");
            w.Write("Copyright 2008 Sample Works. All rights reserved.");

            // The shape flag comes first, then the five Initialize arguments, then the plane-only
            // fields. FileOpen branches on the flag to know whether those plane fields follow.
            w.Write(this.boolSphere);
            w.Write(this.TileCount);
            w.Write(this.PlanetRadius);
            w.Write(this.GroundHeight);
            w.Write(this.SkyHeight);
            w.Write(this.SeaLevel);
            if (!this.boolSphere)
            {
                w.Write(this.PlaneSizeX);
                w.Write(this.PlaneSizeZ);
                w.Write(this.boolPlaneLoopX);
                w.Write(this.boolPlaneLoopZ);
                w.Write(this.PlaneLatitude);
            }
            w.Write(this.GroundVisible);
            w.Write(this.WaterVisible);
            w.Write(this.SkyVisible);
            w.Write(this.SpaceVisible);
            w.Write(this.LifeVisible);

            w.Write(this.boolClock);
            w.Write(this.boolWireframe);
            w.Write(this.boolAllLevel);

            w.Write(this.boolPanimUpdate);
            w.Write(this.boolLifeUpdate);

            w.Write((int)this.CameraMode);

            w.Write(this.boolDig);

            w.Write(this.MeterScale);
            w.Write(this.Gravity);
            w.Write(this.Erosion);
            w.Write(this.EdgeErosion);
            w.Write(this.DepositionShift);
            w.Write(this.ErosionShift);
            w.Write(this.DepositionAdjust);
            w.Write(this.SlideSlope);
            w.Write(this.SlideFrequency);
            w.Write(this.SlideRockContent);
            w.Write(this.RockErosion);

            // Colors are packed into 32-bit ARGB integers.
            w.Write(this.Desert.ToArgb());
            w.Write(this.Highland.ToArgb());
            w.Write(this.DesertBlend);
            w.Write(this.Grass.ToArgb());
            w.Write(this.Swamp.ToArgb());
            w.Write(this.WeatherBlend);
            w.Write(this.Shallow.ToArgb());
            w.Write(this.Deep.ToArgb());
            w.Write(this.UnderwaterDepth);
            w.Write(this.UnderwaterBlend);

            w.Write(this.StuffRockPow);
            w.Write(this.StuffGrassPow);
            w.Write(this.StuffBeachPow);
            w.Write(this.boolToppingEnable);
            w.Write(this.ToppingStonePow);
            w.Write(this.ToppingFlowerPow);

            w.Write(this.TemperatureHighCold);
            w.Write(this.TemperatureSeason);
            w.Write(this.TemperatureSolarHeat);
            w.Write(this.SnowColor.ToArgb());
            w.Write(this.TemperaturePow);

            for (int i = 0; i < this.FlowerColor.Length; i++)
            {
                w.Write(this.FlowerColor[i].X);
                w.Write(this.FlowerColor[i].Y);
                w.Write(this.FlowerColor[i].Z);
            }

            w.Write(this.GroundAmbient.ToArgb());
            w.Write(this.GroundFogStart);
            w.Write(this.GroundFogEnd);
            w.Write(this.GroundFogColor.ToArgb());
            w.Write(this.GroundTextureScale);

            w.Write(this.RemoveDirectory(this.strRockTexture));
            w.Write(this.RemoveDirectory(this.strGrassTexture));
            w.Write(this.RemoveDirectory(this.strBeachTexture));
            w.Write(this.RemoveDirectory(this.strFlowerTexture));
            w.Write(this.RemoveDirectory(this.strStoneTexture));
            w.Write(this.RemoveDirectory(this.strMaskTexture));
            w.Write(this.RemoveDirectory(this.strRockObjectTexture));

            w.Write(this.GroundWater);
            w.Write(this.RiverLevel);
            w.Write(this.GroundWaterSpeed);
            w.Write(this.StreamSpeed);
            w.Write(this.StreamScale);

            w.Write(this.WaterColor.ToArgb());
            w.Write(this.WaterTransparency);
            w.Write(this.WaterFrothColor.ToArgb());
            w.Write(this.WaterClarity);
            w.Write(this.WaterShininess);
            w.Write(this.WaterSpecularReflect);

            w.Write(this.WaveTextureScale);
            w.Write(this.WaveMinimum);
            w.Write(this.boolStripeEnable);
            w.Write(this.StripeWaveSize);
            w.Write(this.StripeWaveSpeed);

            w.Write(this.NettedRayPow);
            w.Write(this.WaterAmbient.ToArgb());

            w.Write(this.WaterDepthLose);
            Lib.WriteVector3(w, this.WaterDepthLoseRatio);
            w.Write(this.WaterFogStart);
            w.Write(this.WaterFogEnd);
            w.Write(this.WaterFogColor.ToArgb());

            w.Write(this.StreamPower);
            w.Write(this.AddedStream.Enabled);
            w.Write(this.AddedStream.Direction.X);
            w.Write(this.AddedStream.Direction.Y);
            w.Write(this.AddedStream.Direction.Z);
            w.Write(this.AddedStream.Speed);
            w.Write(this.AddedStream.SwingSpeed);
            w.Write(this.AddedStream.SwingWidth);
            w.Write(this.StreamKeep);

            w.Write(this.RainShift);

            w.Write(this.CloudColor.ToArgb());
            w.Write(this.AtmosphereColor.ToArgb());
            w.Write(this.CloudBlend);
            w.Write(this.AtmosphereBlend);
            w.Write(this.RainVolume);
            w.Write(this.DryVolume);

            w.Write(this.SkyColor.ToArgb());
            w.Write(this.SkyMorningColor.ToArgb());
            w.Write(this.SkyNightColor.ToArgb());

            w.Write(this.SunDayColor.ToArgb());
            w.Write(this.SunMornigColor.ToArgb());

            w.Write(this.SunLightColor.ToArgb());
            w.Write(this.SunLightMornigColor.ToArgb());
            w.Write(this.SunAmbient.ToArgb());
            w.Write(this.SunSize);
            w.Write(this.MoonSize);
            w.Write(this.MoonColor.ToArgb());

            w.Write(this.SkyPlaneSwelling);

            w.Write(this.WindPower);
            w.Write(this.AddedWind.Enabled);
            w.Write(this.AddedWind.Direction.X);
            w.Write(this.AddedWind.Direction.Y);
            w.Write(this.AddedWind.Direction.Z);
            w.Write(this.AddedWind.Speed);
            w.Write(this.AddedWind.SwingSpeed);
            w.Write(this.AddedWind.SwingWidth);

            w.Write(this.SkyAmbient.ToArgb());
            w.Write(this.FogNightLose);
            w.Write(this.SkyFogStart);
            w.Write(this.SkyFogEnd);
            w.Write(this.SkyFogColor.ToArgb());

            w.Write(this.DaySecond);
            w.Write(this.MonthMinute);
            w.Write(this.YearMinute);
            w.Write(this.PanimTime);
            w.Write(this.PanimInterval);

            w.Write(this.boolConstellation);
            w.Write(this.boolStarTexture);
            w.Write(this.boolFixedCube);
            // The cube texture name is made relative in the same way as the ground textures.
            w.Write(this.RemoveDirectory(this.strCubeTexture));

            w.Write(this.PlanetAxisZ);
            w.Write(this.PlanetAxisY);
            w.Write(this.PlanetAngle);

            w.Write(this.MoonAngle);

            w.Write(this.SunAngle);

            w.Write(this.CameraFOV);
            w.Write(this.CameraFront);
            w.Write(this.CameraBack);
            w.Write(this.SatelliteOffset);
            // The backing fields are written directly, and FileOpen restores them in the same
            // order.
            w.Write(this.mSatelliteRotateY);
            w.Write(this.mSatelliteRotateX);
            w.Write(this.SatelliteMoveY);
            w.Write(this.SatelliteMoveX);

            w.Write(this.WalkThroughSpace);  // Up方向移動[km]
            w.Write(this.WalkThroughYaw);  // 注視方向
            w.Write(this.WalkThroughPitch);
            w.Write(this.WalkThroughRoll);

            w.Write(this.mWalkThroughChase);
            w.Write(this.WalkThroughCollision);
            w.Write(this.WalkThroughCameraModelID);
            w.Write(this.WalkThroughCameraLifeID);
            Lib.WriteVector3(w, this.CameraLookAt);

            w.Write(this.GroundTime);
            w.Write(this.GroundTimeScale);

            for (int i = 0; i < 6; i++)
            {
                // Only the seed and the two noise fields are stored for each noise; the noise
                // itself is regenerated from them on load.
                w.Write(this.NoiseGround[i].Noise.Seed);
                w.Write(this.NoiseGround[i].Noise.bmX);
                w.Write(this.NoiseGround[i].Noise.bmY);
                w.Write(this.NoiseGround[i].Yaw);
                w.Write(this.NoiseGround[i].Pitch);
                w.Write(this.NoiseGround[i].Roll);
                w.Write(this.NoiseGround[i].Pow);
            }

            w.Write(this.SkyTime);
            w.Write(this.SkyTimeScale);

            for (int i = 0; i < 6; i++)
            {
                w.Write(this.NoiseSky[i].Noise.Seed);
                w.Write(this.NoiseSky[i].Noise.bmX);
                w.Write(this.NoiseSky[i].Noise.bmY);
                w.Write(this.NoiseSky[i].Yaw);
                w.Write(this.NoiseSky[i].Pitch);
                w.Write(this.NoiseSky[i].Roll);
                w.Write(this.NoiseSky[i].Pow);
            }

            w.Write(this.SkyTextureSize);

            w.Write(this.PlanetLOD);
            w.Write(this.LifeLOD);

            // Each map writes itself. The map count is not stored, because FileOpen already knows
            // it from the shape and size read earlier.
            for (int i = 0; i < Map.Length; i++)
            {
                Map[i].FileSave(w);
            }
            if (this.boolSphere)
            {
                NorthPole.FileSave(w);
                SouthPole.FileSave(w);
            }

            // The cell lists are stored by position only, not by cell content.
            w.Write(this.CellOverflow.Count);
            foreach (CELL_POINT Point in this.CellOverflow)
            {
                w.Write(Point.No);
                w.Write(Point.X);
                w.Write(Point.Y);
            }

            w.Write(this.CellDrain.Count);
            foreach (CELL_POINT Point in this.CellDrain)
            {
                w.Write(Point.No);
                w.Write(Point.X);
                w.Write(Point.Y);
            }

            w.Write(this.DrainMax);
            w.Write(this.TotalBase);
            w.Write(this.TotalBaseShift);
            w.Write(this.TotalWater);

            w.Write(this.BiologyTime);  // [分]生物の現在時刻
            w.Write(this.BiologyTimeScale);   // [倍]１分当たりの速度

            Lib.WriteVector3(w, this.PlanetVariable);

            w.Write((int)this.SphereState);
            w.Write(this.SphereRootsize);
            w.Write(this.SphereLeafsize);
            w.Write(this.SphereGravy);

            Camera.FileSave(w);

            Bio.FileSave(w);
        }


        #endregion

        #region 動作


        /// <summary>
        /// 各オブジェクトの動作(1フレーム事）
        /// </summary>
        internal void FrameMove(float StepTime)
        {
            // Per-frame step. Edit view freezes the planet at its tilt alone. Otherwise, while the
            // clock runs, the spin advances 2π / DaySecond per time unit, so DaySecond 60 with
            // StepTime 0.5 adds about 0.052 radians.
            if (boolEditView)
            {
                PlanetMatrix = PlanetAxisMatrix;
            }
            else
            {
                // 時計が動作中なら惑星を自転させる
                if (this.DaySecond != 0 && boolClock == true)
                {
                    float fltPlanetAngleSpeed = (float)(Math.PI * 2 / this.DaySecond);

                    this.PlanetAngle += fltPlanetAngleSpeed * StepTime;
                    this.PlanetAngle %= (float)Math.PI * 2;  // ２π以上の内容は削除
                }

                // Spins about Y first and then applies the tilt, following Managed DirectX's
                // row-vector order.
                PlanetMatrix = Matrix.RotationY(PlanetAngle) * PlanetAxisMatrix;
            }

            // The inverse is computed before CoreFrameMove, which uses it for the space matrix,
            // the moon and the light direction.
            PlanetMatrixInvert = Matrix.Invert(PlanetMatrix);

            AddedWind.Animation(StepTime);
            AddedStream.Animation(StepTime);

            // Advances half a cycle per time unit and wraps, so one full wave cycle takes 2 units.
            WaterWaveTime += StepTime * 0.5f;
            WaterWaveTime %= 1;
            
            Camera.FrameMove(StepTime);

            // Runs after Camera.FrameMove and before Bio and the terrain subsystems move, so
            // projection, sun, moon and fog are current for them.
            CoreFrameMove(StepTime);
            Bio.FrameMove(StepTime);

            // The terrain subsystems move only when the universe is in use; Bear builds their
            // device objects only in that case.
            if (mPlanet.boolUniverseUse == true)
            {
                Ground.FrameMove();
                Water.FrameMove(StepTime);
                Sky.FrameMove();
                Space.FrameMove();
            }
        }

        /// <summary>
        /// 世界を描く
        /// </summary>
        internal void Render()
        {
            // Map mode draws a flat overview and returns early. Its modes draw ground and then
            // water, ground alone regardless of visibility, or ground and then water over a
            // cleared target.
            if (this.boolMapMode)
            {
                switch (this.MapRenderMode)
                {
                    case MapRender.GroundWater:
                        if (this.GroundVisible) this.Ground.Render();
                        if (this.WaterVisible) this.Water.Render();
                        break;

                    case MapRender.GroundMask:
                        this.Ground.Render();
                        break;

                    case MapRender.Water:
                        if (this.GroundVisible) this.Ground.Render();
                        // Clears only the color target, to ARGB (1, 0, 0, 0), after the ground is
                        // drawn. The depth buffer is kept, so the ground still hides water behind
                        // it.
                        DXDevice.Clear(ClearFlags.Target, Color.FromArgb(1, 0, 0, 0), 1, 0);
                        if (this.WaterVisible) this.Water.Render();
                        break;
                }
                return;
            }


            // The draw order depends on the camera's layer. Underwater it is ground, underwater
            // life, water, air life, sky, then space life.
            if (this.CameraEcolayer == Ecolayer.UnderWater)
            {
                if (this.mPlanet.boolUniverseUse == true)
                {
                    if (GroundVisible) Ground.Render();
                    if (LifeVisible) Bio.Render(Ecolayer.UnderWater);
                    if (WaterVisible) Water.Render();
                    if (LifeVisible) Bio.Render(Ecolayer.Air);
                    if (SkyVisible) Sky.Render();  // スカイボックスは最後
                    if (LifeVisible) Bio.Render(Ecolayer.Space);
                }
                else
                {
                    // Without the universe only the life layers are drawn, in the same relative
                    // order.
                    if (LifeVisible) Bio.Render(Ecolayer.UnderWater);
                    if (LifeVisible) Bio.Render(Ecolayer.Air);
                    if (LifeVisible) Bio.Render(Ecolayer.Space);
                }
            }
            else if (this.CameraEcolayer == Ecolayer.Air)
            {
                // In the air the order is ground, underwater life, water, space life, sky, and air
                // life last.
                if (this.mPlanet.boolUniverseUse == true)
                {
                    if (GroundVisible) Ground.Render();
                    if (LifeVisible) Bio.Render(Ecolayer.UnderWater);
                    if (WaterVisible) Water.Render();
                    if (LifeVisible) Bio.Render(Ecolayer.Space);
                    if (SkyVisible) Sky.Render();  // スカイボックスは最後
                    if (LifeVisible) Bio.Render(Ecolayer.Air);
                }
                else
                {
                    if (LifeVisible) Bio.Render(Ecolayer.UnderWater);
                    if (LifeVisible) Bio.Render(Ecolayer.Space);
                    if (LifeVisible) Bio.Render(Ecolayer.Air);
                }
            }
            else
            {
                // From space the sky is drawn first, then ground, air life, water and underwater
                // life.
                if (this.mPlanet.boolUniverseUse == true)
                {
                    if (SkyVisible) Sky.Render();
                    if (GroundVisible) Ground.Render();
                    if (LifeVisible) Bio.Render(Ecolayer.Air);
                    if (WaterVisible) Water.Render();
                    if (LifeVisible) Bio.Render(Ecolayer.UnderWater);
                }
                else
                {
                    if (LifeVisible) Bio.Render(Ecolayer.Air);
                    if (LifeVisible) Bio.Render(Ecolayer.UnderWater);
                }
            }



            //地表編集中なら編集ポイントを描く
            if (boolEditMode)
            {
                // Edit overlays are drawn after the whole scene, and the stream marker only for
                // the Stream edit kind.
                Ground.RenderEditPoint();
                if (Ground.EditKind == EDIT_KIND.Stream)
                {
                    Water.RenderEditStream();
                }
            }
            //生物編集中なら選択表示を描く
            if (boolEditLife)
            {
                if (LifeVisible)
                    Bio.RenderEditSelect();

                Camera.RenderEditSelect();
            }

        }

        #endregion


        /// <summary>
        /// カメラの設定
        /// </summary>
        private void UpdateProjection()
        {
            // Picks a distance that covers terrain and sky: the larger of twice SkyHeight and
            // HeightMax × GroundHeight + SkyHeight. SkyHeight 5 with HeightMax 0.5 and
            // GroundHeight 50 gives 30.
            float fltDist;//遠景距離

            if (this.SkyHeight > this.HeightMax * (this.GroundHeight))
            {
                fltDist = this.SkyHeight + this.SkyHeight;
            }
            else
            {
                fltDist = this.HeightMax * (this.GroundHeight) + this.SkyHeight;
            }

            // Near and far planes depend on the camera height. At height 40 with radius 100, the
            // far plane is 30 + 200 + 40 = 270 and the near plane (40 - 30) × 0.85 = 8.5.
            FrontPlane = -fltDist + this.CameraMapPosition.Z;
            BackPlane = fltDist + this.PlanetRadius * 2 + this.CameraMapPosition.Z;
            FrontPlane *= 0.85f;

            if (CameraMode == CAMERA_MODE.WalkThrough)
            {
                if (this.CameraFront != 0)
                {
                    FrontPlane = this.CameraFront;
                }
                if (this.CameraBack != 0)
                {
                    BackPlane = this.CameraBack;
                }
            }

            // The near plane never drops below 0.1. If it ends up beyond the far plane, it is
            // raised to at least 1 and the far plane is moved one unit past it.
            if (FrontPlane < 0.1f) { FrontPlane = 0.1f; }

            if (FrontPlane > BackPlane)
            {
                if (FrontPlane < 1) { FrontPlane = 1; }
                BackPlane = FrontPlane + 1;
            }

            // Width of the view at the near plane: a near plane of 8.5 with a 45 degree FOV gives
            // 8.5 × sin(22.5°) × 2, about 6.51.
            SurfaceGap = FrontPlane * (float)Math.Sin((CameraFOV * 0.5F)) * 2;

            Viewport viewPort = DXDevice.Viewport;

            float aspect = (float)viewPort.Width / viewPort.Height;

            if (boolMapMode == false)
            {
                if (CameraEcolayer == Ecolayer.UnderWater)
                {
                    // Underwater, the field of view narrows by a factor of 1.33.
                    Clip.SetProjMatrixFov(CameraFOV / 1.33f, aspect, FrontPlane, BackPlane);
                    ProjectionSpace = Matrix.PerspectiveFovRH(CameraFOV / 1.33f, aspect, 1.000f, 20f);
                }
                else
                {
                    Clip.SetProjMatrixFov(CameraFOV, aspect, FrontPlane, BackPlane);
                    ProjectionSpace = Matrix.PerspectiveFovRH(CameraFOV, aspect, 1.000f, 20f);
                }
            }
            else
            {
                // Map mode uses an orthographic view SatelliteOffset × 40 tall and aspect times
                // that wide.
                Clip.SetProjMatrixOrtho(aspect * this.SatelliteOffset * 40, this.SatelliteOffset * 40, FrontPlane, BackPlane);
                ProjectionSpace = Matrix.PerspectiveFovRH(CameraFOV, aspect, 1.000f, 20f);
            }
        }



        /// <summary>
        /// カメラ位置計算
        /// </summary>
        private void CoreFrameMove(float StepTime)
        {
            //Projectionの設定

            UpdateProjection();


            // The view is updated with Clip after UpdateProjection has filled it with this frame's
            // projection.
            Camera.UpdateView(Clip);

            SpaceMatrix = Matrix.RotationZ(-conEarthAxisZ * (float)Math.PI / 180) * PlanetMatrixInvert * Matrix.Translation(CameraEye);

            Vector3 vecSide;
            Vector3 vecUp;

            if (boolFixedCube == true)
            {
                if (boolSphere == true)
                {
                    // 空が固定の場合には、カメラ向きが回転すると、テクスチャ星座も回転
                    Vector3 vecPlacePast = Camera.WalkThroughCameraPlaceUp;
                    // An all-zero second row means the cube basis has never been set, so the side
                    // axis is built from the camera's up and world Z.
                    if ((CubeMatrix.M21 == 0) && (CubeMatrix.M22 == 0) && (CubeMatrix.M23 == 0))
                    {
                        vecSide = Vector3.Normalize(Vector3.Cross(vecPlacePast, new Vector3(0, 0, 1)));
                        vecUp = Vector3.Normalize(Vector3.Cross(vecSide, vecPlacePast));
                    }
                    else
                    {
                        // Otherwise the previous basis is turned from its old up row onto the new
                        // up with Lib.ParallelMatrix, and the side axis is rebuilt from the turned
                        // third row, so the basis carries over from frame to frame.
                        Matrix MatrixP = Lib.ParallelMatrix(
                        new Vector3(CubeMatrix.M21, CubeMatrix.M22, CubeMatrix.M23), vecPlacePast);
                        CubeMatrix = CubeMatrix * MatrixP;
                        vecSide = Vector3.Normalize(Vector3.Cross(vecPlacePast, new Vector3(CubeMatrix.M31, CubeMatrix.M32, CubeMatrix.M33)));
                        vecUp = Vector3.Normalize(Vector3.Cross(vecSide, vecPlacePast));
                    }

                    // Rows are side, camera up and their cross product; the translation row places
                    // the cube at the camera eye.
                    CubeMatrix.M11 = vecSide.X;
                    CubeMatrix.M12 = vecSide.Y;
                    CubeMatrix.M13 = vecSide.Z;
                    CubeMatrix.M14 = 0;
                    CubeMatrix.M21 = vecPlacePast.X;
                    CubeMatrix.M22 = vecPlacePast.Y;
                    CubeMatrix.M23 = vecPlacePast.Z;
                    CubeMatrix.M24 = 0;
                    CubeMatrix.M31 = vecUp.X;
                    CubeMatrix.M32 = vecUp.Y;
                    CubeMatrix.M33 = vecUp.Z;
                    CubeMatrix.M34 = 0;
                    CubeMatrix.M41 = CameraEye.X;
                    CubeMatrix.M42 = CameraEye.Y;
                    CubeMatrix.M43 = CameraEye.Z;
                    CubeMatrix.M44 = 1;
                }
                else
                {
                    // 平面の場合
                    CubeMatrix = mtxLatitude * Matrix.Translation(CameraEye);
                }
            }


            Vector3 vecSun;

            if (boolEditView)
            {
                // In edit view the sun is fixed along the normalized (0, 1, -1), turned by the
                // satellite view and the tilt.
                vecSun = Vector3.TransformCoordinate(
                        Vector3.Normalize(new Vector3(0, 1, -1)),
                        SatelliteRotationMatrix * PlanetAxisMatrix);

            }
            else
            {
                // 太陽角度更新
                if (this.YearMinute != 0 && boolClock == true)
                {
                    // The sun circles once per YearMinute × 60 time units; a YearMinute of 60
                    // gives 3600 units, about 0.00175 radians per unit.
                    float fltSunAngleSpeed = (float)(Math.PI * 2 / (this.YearMinute * 60));
                    this.SunAngle += fltSunAngleSpeed * StepTime;
                    this.SunAngle %= (float)Math.PI * 2;  // ２π以上の内容は削除
                }

                // Sun direction in the XZ plane; a SunAngle of 0 gives (0, 0, -1).
                vecSun = new Vector3(-(float)Math.Sin(SunAngle), 0, -(float)Math.Cos(SunAngle));
            }

            this.SeasonShift = -(float)Math.Sin(SunAngle) * Math.Abs(mPlanetAxisZ / 90);

            // 月角度更新
            if (this.MonthMinute != 0 && boolClock == true)
            {
                // The moon circles once per MonthMinute × 60 time units.
                float MoonAngleSpeed = (float)(Math.PI * 2 / (this.MonthMinute * 60));
                this.MoonAngle += MoonAngleSpeed * StepTime;
                this.MoonAngle %= (float)Math.PI * 2;  // ２π以上の内容は削除
            }

            //月行列の設定

            Matrix mtxA = Matrix.RotationY(MoonAngle)
                          * Matrix.RotationZ(-conMoonAxisZ * (float)Math.PI / 180)
                          * PlanetMatrixInvert;

            // Moon basis built from its angle, its own 5.8 degree tilt and the inverse planet
            // spin: front is -Z and up is +Y, both pushed through that transform.
            Vector3 vecFront = Vector3.TransformNormal(new Vector3(0, 0, -1), mtxA);
            Vector3 vecUpper = Vector3.TransformNormal(new Vector3(0, 1, 0), mtxA);
            Vector3 vecLeft = Vector3.Cross(vecUpper, vecFront);

            // Rows are left, up and front. Of the remaining entries this method touches only M44
            // and leaves the others as they were.
            this.MoonMatrix.M11 = vecLeft.X;
            this.MoonMatrix.M12 = vecLeft.Y;
            this.MoonMatrix.M13 = vecLeft.Z;

            this.MoonMatrix.M21 = vecUpper.X;
            this.MoonMatrix.M22 = vecUpper.Y;
            this.MoonMatrix.M23 = vecUpper.Z;

            this.MoonMatrix.M31 = vecFront.X;
            this.MoonMatrix.M32 = vecFront.Y;
            this.MoonMatrix.M33 = vecFront.Z;

            this.MoonMatrix.M44 = 1;

            this.MoonWax = this.MoonAngle - this.SunAngle;

            // A negative difference gets one 2π added, so a moon angle of 1 and a sun angle of 5
            // give 1 - 5 + 6.283, about 2.283.
            if (this.MoonWax < 0) { this.MoonWax = this.MoonWax + (float)(Math.PI * 2); }




            // The sun direction is moved into the planet's frame through PlanetMatrixInvert;
            // LightDir[0] is then dotted with CameraPlaceUp.
            LightDir[0] = Vector3.TransformCoordinate(vecSun, PlanetMatrixInvert);

            // 地図モードではない場合だけ
            if (this.CameraMapPosition.Z - this.SkyHeight < 5)
            {
                // Sun height over the camera's horizon, positive by day. Its square root brightens
                // a low sun: a dot of 0.25 gives 0.5, halfway from the morning colors to the day
                // colors.
                float dblDot = Vector3.Dot(this.CameraPlaceUp, LightDir[0]);
                float fltTempeture;

                if (dblDot > 0)
                {
                    fltTempeture = (float)Math.Sqrt(dblDot);
                    LightDiffuse[0] = ColorOperator.Lerp(this.SunLightMornigColor, this.SunLightColor, fltTempeture);
                    SunColor = ColorOperator.Lerp(this.SunMornigColor, this.SunDayColor, fltTempeture);

                }
                else
                {
                    // At night the value turns negative, the light moves toward SkyNightColor and
                    // the sun disk toward black.
                    fltTempeture = -(float)Math.Sqrt(-dblDot);
                    LightDiffuse[0] = ColorOperator.Lerp(this.SunLightMornigColor, this.SkyNightColor, -fltTempeture);
                    SunColor = ColorOperator.Lerp(this.SunMornigColor, new ColorValue(0, 0, 0), -fltTempeture);

                }
                ColorValue tmpClr;

                //宇宙空間では太陽光で最大照度
                float fltLevel = 0;

                // Above SkyHeight, fltLevel rises from 0 to 1 over the next five units (0.4 at two
                // units up) and pulls the light and the sun toward full day colors.
                if (this.CameraMapPosition.Z >= this.SkyHeight)
                {
                    //上層では日光で照度
                    fltLevel = (this.CameraMapPosition.Z - this.SkyHeight) / 5f;
                    LightDiffuse[0] = ColorOperator.Lerp(LightDiffuse[0], this.SunLightColor, fltLevel);
                    SunColor = ColorOperator.Lerp(SunColor, this.SunDayColor, fltLevel);
                }

                if (CameraEcolayer == Ecolayer.UnderWater && dblDot > 0)
                {
                    //海中は曇
                    fltTempeture = dblDot;
                }

                // Fog brightness is t × (1 - FogNightLose) + FogNightLose by day and ((1 + t) ×
                // FogNightLose + FogNightLose) / 2 at night. With FogNightLose 0.2, t 0.5 gives
                // 0.6, t 0 gives 0.2 and t -1 gives 0.1, so the two branches meet at 0. Underwater
                // with the sun up, t is the raw dot rather than its root.
                if (fltTempeture > 0)
                {
                    fltTempeture = fltTempeture * (1 - this.FogNightLose) + this.FogNightLose;

                }
                else
                {
                    fltTempeture = ((1 + fltTempeture) * this.FogNightLose + this.FogNightLose) * 0.5f;
                }

                // Above the sky, the brightness is pulled toward 1 by fltLevel.
                if (fltLevel != 0)
                {
                    fltTempeture += (1 - fltTempeture) * fltLevel;
                }

                if (CameraEcolayer == Ecolayer.UnderWater)
                {
                    this.Fogstart = this.WaterFogStart;
                    this.Fogend = this.WaterFogEnd;
                    // Underwater fog uses the water settings, darkened by the brightness and by
                    // DepthLose over the camera's depth below the water surface.
                    tmpClr = this.DepthLose(ColorOperator.Scale(this.WaterFogColor, fltTempeture), this.CameraWaterHeight - this.CameraMapPosition.Z);
                    this.FogColor = Color.FromArgb(tmpClr.ToArgb());

                }
                else
                {
                    this.Fogstart = this.GroundFogStart;
                    this.Fogend = this.GroundFogEnd;
                    // Ground and sky fog colors blend from SkyMorningColor toward their own colors
                    // and are then scaled by the same brightness. The sky fog color is updated
                    // only here, not underwater.
                    tmpClr = ColorOperator.Lerp(this.SkyMorningColor, this.GroundFogColor, fltTempeture);
                    this.FogColor = Color.FromArgb(ColorOperator.Scale(tmpClr, fltTempeture).ToArgb());

                    tmpClr = ColorOperator.Lerp(this.SkyMorningColor, this.SkyFogColor, fltTempeture);
                    this.FogColorSky = Color.FromArgb(ColorOperator.Scale(tmpClr, fltTempeture).ToArgb());
                }

                this.FogstartSky = this.SkyFogStart;
                this.FogendSky = this.SkyFogEnd;

                if (fltLevel != 0)
                {
                    float Lng1 = this.PlanetRadius + this.SkyHeight + 5;
                    float FogSpan = this.Fogend - this.Fogstart;

                    // Above the sky, the fog start slides toward 1.05 × (PlanetRadius + SkyHeight
                    // + 5), and the sky fog start toward 1.1 × that length; each keeps its span.
                    this.Fogstart += (Lng1 * 1.05f - this.Fogstart) * fltLevel;
                    this.Fogend = this.Fogstart + FogSpan;

                    FogSpan = this.FogendSky - this.FogstartSky;
                    this.FogstartSky += (Lng1 * 1.1f - this.FogstartSky) * fltLevel;
                    this.FogendSky = this.FogstartSky + FogSpan;
                }
                this.mboolFogEnable = true;

            }
            else
            {
                // From five units above SkyHeight upward, the light is plain day light and fog is
                // off.
                LightDiffuse[0] = this.SunLightColor;
                SunColor = this.SunDayColor;

                this.mboolFogEnable = false;
            }
            // Computed last, because it reads this frame's LightDir[0] and hiAlpha.
            this.ZenithColor = this.ZenithColorCalc();

        }

        /// <summary>
        /// 高空状態
        /// </summary>
        public float hiAlpha
        {
            // Fades the sky from 1 at SkyHeight to 0 five units above it, so two units up gives
            // 0.6. The fog branch in CoreFrameMove ends at the same height.
            get
            {
                float fltAlpha;
                if (this.CameraMapPosition.Z >= this.SkyHeight)
                {
                    fltAlpha = 1f - (this.CameraMapPosition.Z - this.SkyHeight) * 0.2f;
                }
                else
                {
                    fltAlpha = 1f;
                }

                if (fltAlpha < 0)
                {
                    return 0;
                }
                else
                {
                    return fltAlpha;
                }
            }
        }

        /// <summary>
        /// 天頂色の設定
        /// </summary>
        private ColorValue ZenithColorCalc()
        {
            // Returns an all-zero, transparent color once the camera is above the atmosphere.
            if (this.hiAlpha == 0)
            {
                return ColorValue.FromArgb(0);
            }

            ColorValue tmpClr;
            float dblDot = Vector3.Dot(this.CameraPlaceUp, LightDir[0]);

            if (dblDot > 0)
            {
                // By day the color blends from morning to sky color by the dot, with alpha 0.5 +
                // sqrt(dot) capped at 1, so a dot of 0.04 gives 0.7.
                tmpClr = ColorOperator.Lerp(this.SkyMorningColor, this.SkyColor, dblDot);
                tmpClr.Alpha = 0.5f + (float)Math.Sqrt(dblDot);
                if (tmpClr.Alpha > 1) tmpClr.Alpha = 1;

            }
            else
            {
                tmpClr = this.SkyMorningColor;
                // At night the morning color is kept, with alpha 0.5 - sqrt(-dot) floored at 0: a
                // dot of -0.09 gives 0.2, and -0.25 or lower gives 0.
                tmpClr.Alpha = 0.5f - (float)Math.Sqrt(-dblDot);
                if (tmpClr.Alpha < 0) tmpClr.Alpha = 0;
            }

            // Then the color fades with camera height.
            tmpClr.Alpha = tmpClr.Alpha * this.hiAlpha;

            return tmpClr;
        }

        /// <summary>
        /// [0-1.沖ほど深い]の値に対応して深さによるに色設定を返す
        /// </summary>
        internal ColorValue DepthLose(ColorValue Col, float Depth)
        {
            // Exponential light loss in water: each channel is multiplied by its ratio raised to
            // depth / WaterDepthLose. Ratios (0.5, 0.7, 0.9) at depth 2 with WaterDepthLose 1 give
            // factors 0.25, 0.49 and 0.81. A zero or negative depth returns the color unchanged,
            // and alpha is always kept.
            if (Depth > 0)
            {
                Depth = Depth / this.WaterDepthLose;
                float dblR = (float)(Math.Pow(this.WaterDepthLoseRatio.X, Depth));
                float dblG = (float)(Math.Pow(this.WaterDepthLoseRatio.Y, Depth));
                float dblB = (float)(Math.Pow(this.WaterDepthLoseRatio.Z, Depth));

                return new ColorValue(Col.Red * dblR, Col.Green * dblG, Col.Blue * dblB, Col.Alpha);
            }
            else
            {
                return Col;
            }
        }
        /// <summary>
        /// Same factors as DepthLose, returned as a vector; (1, 1, 1) at zero or negative depth.
        /// </summary>
        internal Vector3 DepthLoseVector3(float Depth)
        {
            if (Depth > 0)
            {
                Depth = Depth / this.WaterDepthLose;
                float dblR = (float)(Math.Pow(this.WaterDepthLoseRatio.X, Depth));
                float dblG = (float)(Math.Pow(this.WaterDepthLoseRatio.Y, Depth));
                float dblB = (float)(Math.Pow(this.WaterDepthLoseRatio.Z, Depth));

                return new Vector3(dblR, dblG, dblB);
            }
            else
            {
                return new Vector3(1, 1, 1);
            }
        }
        /// <summary>
        /// Same factors as an opaque color; white at zero or negative depth.
        /// </summary>
        internal ColorValue DepthLoseColor(float Depth)
        {
            if (Depth > 0)
            {
                Depth = Depth / this.WaterDepthLose;
                float dblR = (float)(Math.Pow(this.WaterDepthLoseRatio.X, Depth));
                float dblG = (float)(Math.Pow(this.WaterDepthLoseRatio.Y, Depth));
                float dblB = (float)(Math.Pow(this.WaterDepthLoseRatio.Z, Depth));

                return new ColorValue(dblR, dblG, dblB, 1);
            }
            else
            {
                return new ColorValue(1, 1, 1, 1);
            }
        }

        /// <summary>
        /// Picks one of the planet's netted-ray frames from WaterWaveTime, so 0.5 gives frame 30.
        /// The index stays within 0-59 while WaterWaveTime is below 1.
        /// </summary>
        internal Texture NettedRayTexture()
        {
            return mPlanet.NettedRayTexture[(int)(this.WaterWaveTime * 60)];
        }

        /// <summary>
        /// Moves a position by its speed for one step and applies forces. Without a map, world Y is
        /// the height and the Setting* surface is used. With a map, the speed is turned into the
        /// local surface frame for ForceCalc and back again, and the world position is rebuilt from
        /// the resulting map location.
        /// </summary>
        internal Lib.owlMsg PositionMove(clsPosition uniPos, float StepTime, Physical Physical)
        {
            if (!hasMap)//マップデータなしならば
            {
                // Height before the move, handed to ForceCalc.
                float fltHeightFront = uniPos.mapPosition.Z;

                uniPos.plaPosition = uniPos.plaPosition + Vector3.Scale(uniPos.Speed, StepTime);
                uniPos.mapPosition.Z = uniPos.plaPosition.Y;

                this.mapHeightNormal(uniPos);

                Lib.owlMsg Msg = uniPos.MessageCheck(uniPos.ForceCalc(StepTime, Physical, fltHeightFront));

                // Carries mapPosition.Z, as ForceCalc leaves it, back into world Y.
                uniPos.plaPosition.Y = uniPos.mapPosition.Z;

                return Msg;
            }
            else
            {
                //マップデータありならば
                float fltHeightFront = uniPos.mapPosition.Z;

                uniPos.plaPosition = uniPos.plaPosition + Vector3.Scale(uniPos.Speed, StepTime);

                uniPos.mapPosition = this.PlanetToMapPosition(uniPos.plaPosition);

                this.mapHeightNormal(uniPos);

                // Local frame at the new spot. Speed and SpeedPast are expressed in it through the
                // inverse while ForceCalc runs, then turned back to world space.
                uniPos.PosMatrix = this.MapPositionMatrix(uniPos.plaPosition);
                uniPos.PosMatrixInv = Matrix.Invert(uniPos.PosMatrix);
                uniPos.Speed = Vector3.TransformNormal(uniPos.Speed, uniPos.PosMatrixInv);
                uniPos.SpeedPast = Vector3.TransformNormal(uniPos.SpeedPast, uniPos.PosMatrixInv);


                Lib.owlMsg Msg = uniPos.MessageCheck(uniPos.ForceCalc(StepTime, Physical, fltHeightFront));

                uniPos.Speed = Vector3.TransformNormal(uniPos.Speed, uniPos.PosMatrix);
                uniPos.SpeedPast = Vector3.TransformNormal(uniPos.SpeedPast, uniPos.PosMatrix);
                

                // The world position is rebuilt from the map location, so any height change made
                // by ForceCalc ends up in plaPosition.
                uniPos.plaPosition = this.mapLocationToPlanet(uniPos.mapPosition);

                return Msg;
            }
        }

        /// <summary>
        /// Fills the local frame and its inverse for the current world position without moving it.
        /// </summary>
        internal void InitPosMatrix(clsPosition uniPos)
        {
            uniPos.PosMatrix = this.MapPositionMatrix(uniPos.plaPosition);
            uniPos.PosMatrixInv = Matrix.Invert(uniPos.PosMatrix);
        }

        /// <summary>
        /// Places a position at its current world point. With a map it derives the map location and
        /// runs ForceCal; the message check always treats the place as land.
        /// </summary>
        internal Lib.owlMsg PositionPort(clsPosition uniPos, Physical Physical)
        {
            if (hasMap) //マップデータあり
            {
                uniPos.mapPosition = this.PlanetToMapPosition(uniPos.plaPosition);

                uniPos.ForceCal(Physical);
            }

            return uniPos.MessageCheck(Ecosphere.Land);
        }

        internal struct PosHeight
        {
            public float GroundHeight;
            public float WaterHeight;
        }

        /// <summary>
        /// Ground and water heights at a world point, looked up in the map that contains it; this
        /// requires a map.
        /// </summary>
        internal PosHeight GetMapHeight(Vector3 plaPosition)
        {
            PosHeight retPosHeight;

            retPosHeight = new PosHeight();

            Location mapLocaltion = this.PlanetToMapPosition(plaPosition);

            this.Map[mapLocaltion.No].CalHeight(ref retPosHeight.GroundHeight, ref retPosHeight.WaterHeight, mapLocaltion.X, mapLocaltion.Y);

            return retPosHeight;
        }

        /// <summary>
        /// マップ高さを返す
        /// </summary>
        internal float GetHeight(Vector3 plaPosition)
        {
            PosHeight posHeight;

            posHeight = new PosHeight();

            Location mapLocaltion = this.PlanetToMapPosition(plaPosition);

            Map[mapLocaltion.No].CalHeight(ref posHeight.GroundHeight, ref posHeight.WaterHeight, mapLocaltion.X, mapLocaltion.Y);

            // Height above the ground: map Z minus ground height.
            return (mapLocaltion.Z - posHeight.GroundHeight) ;
        }

        /// <summary>
        /// マップの陸地からの深さを返す
        /// </summary>
        internal float GetDepth(Vector3 plaPosition)
        {
            PosHeight posHeight;

            posHeight = new PosHeight();

            Location mapLocaltion = this.PlanetToMapPosition(plaPosition);

            this.Map[mapLocaltion.No].CalHeight(ref posHeight.GroundHeight, ref posHeight.WaterHeight, mapLocaltion.X, mapLocaltion.Y);


            // Returns -1000 where the water surface lies below the ground. Otherwise it returns
            // water height minus map Z, which is positive under water.
            if (posHeight.WaterHeight < posHeight.GroundHeight)
            {
                return -1000; //海なし
            }
            else
            {
                return (posHeight.WaterHeight - mapLocaltion.Z);
            }
        }

        /// <summary>
        /// マップ法線を返す
        /// </summary>
        internal Vector3 GetMapNormal(Vector3 plaPosition)
        {
            // マップあれば
            if (hasMap)
            {
                // ローカル空間での法線
                Location mapLoca = this.PlanetToMapPosition(plaPosition);
                // Inverts the local frame at the point for the map's GetNormal.
                Matrix matPosMatrixInv = Matrix.Invert(MapPositionMatrix(plaPosition));

                return Map[mapLoca.No].GetNormal(mapLoca, matPosMatrixInv);
            }
            else
            {
                return SettingGroundNormal;
            }
        }

        /// <summary>
        /// Fills the ground normal, ground height and water height of a position: from the map cell
        /// when a map exists, otherwise from the Setting* defaults.
        /// </summary>
        internal void mapHeightNormal(clsPosition uniPos)
        {
            if (hasMap)
            {
                this.Map[uniPos.mapPosition.No].CalHeightNormal(ref uniPos);
            }
            else
            {
                uniPos.GroundNormal = this.SettingGroundNormal;
                uniPos.GroundHeight = this.SettingGroundHeight;
                uniPos.WaterHeight = this.SettingWaterHeight;
            }
        }

        /// <summary>
        /// 潜っているか水上か等の判定変数のecolayによる処理をする
        /// </summary>
        internal void EcolayerSet(clsPosition uniPos)
        {
            // Chooses a position's layer with thresholds that depend on the camera's layer. Seen
            // from space, an object counts as in space once its Bottom reaches SkyHeight;
            // otherwise its Top must reach it. Below the sky, a LandToWater of 1 means air in the
            // space and air cases, while from underwater any non-zero value means air.
            switch (this.CameraEcolayer)
            {
                case Ecolayer.Space:
                    if (uniPos.mapPosition.Z + uniPos.Bottom >= this.SkyHeight)
                    {
                        uniPos.Ecolayer = Ecolayer.Space;
                    }
                    else if (uniPos.LandToWater == 1)
                    {
                        uniPos.Ecolayer = Ecolayer.Air;
                    }
                    else
                    {
                        uniPos.Ecolayer = Ecolayer.UnderWater;
                    }
                    break;
                case Ecolayer.Air:
                    if (uniPos.mapPosition.Z + uniPos.Top >= this.SkyHeight)
                    {
                        uniPos.Ecolayer = Ecolayer.Space;
                    }
                    else if (uniPos.LandToWater == 1)
                    {
                        uniPos.Ecolayer = Ecolayer.Air;
                    }
                    else
                    {
                        uniPos.Ecolayer = Ecolayer.UnderWater;
                    }
                    break;
                case Ecolayer.UnderWater:
                    if (uniPos.mapPosition.Z + uniPos.Top >= this.SkyHeight)
                    {
                        uniPos.Ecolayer = Ecolayer.Space;
                    }
                    else if (uniPos.LandToWater != 0)
                    {
                        uniPos.Ecolayer = Ecolayer.Air;
                    }
                    else
                    {
                        uniPos.Ecolayer = Ecolayer.UnderWater;
                    }
                    break;
            }
        }

        /// <summary>
        /// 自己位置に合わせて移動
        /// </summary>
        internal void LoopShiftCheck(clsPosition Pos)
        {
            // On a wrapping plane, moves a position to the copy nearest the camera that lies in
            // front of it. The unshifted spot is the starting candidate, unless it lies more than
            // two radii away and behind the camera, in which case any copy in front wins. If no
            // copy is closer, nothing changes.
            if (this.loopNum != 1)
            {
                Vector3 vecRay;
                Vector3 vecWay = this.Camera.WalkThroughCameraDirection;
                float fltDot, fltMin;
                int intNo = -1;

                vecRay = Pos.plaPosition - this.Camera.WalkThroughCameraPosition;

                //初期化
                fltMin = vecRay.Length();

                if (fltMin > Pos.Radius * 2)
                {
                    if (Vector3.Dot(vecRay, vecWay) < 0)
                    {
                        fltMin = float.MaxValue;
                    }
                }

                for (int i = 0; i < this.loopNum; i++)
                {
                    vecRay = Pos.plaPosition + this.loopData[i].ShiftLatitude - this.Camera.WalkThroughCameraPosition;

                    //前方のみチェック
                    if (Vector3.Dot(vecRay, vecWay) > 0)
                    {
                        fltDot = vecRay.Length();

                        if (fltDot < fltMin)
                        {
                            intNo = i;
                            fltMin = fltDot;
                        }
                    }
                }
                // plaPosition itself is shifted, so later code sees the moved copy.
                if (intNo != -1) { Pos.plaPosition = Pos.plaPosition + this.loopData[intNo].ShiftLatitude; }
            }
        }
        /// <summary>
        /// 指定場所を中心にループコピーした移動先を返す
        /// </summary>
        internal void LoopShiftNear(ref Vector3 plaPosition, Vector3 posCenter)
        {
            // Like LoopShiftCheck, but with no facing test: the copy nearest posCenter wins, and
            // ties keep the current position.
            if (this.loopNum != 1)
            {
                Vector3 vecRay;
                float fltDot, fltMin;
                int intNo = -1;

                vecRay = plaPosition - posCenter;

                //初期化
                fltMin = vecRay.Length();


                for (int i = 0; i < this.loopNum; i++)
                {
                    vecRay = plaPosition + this.loopData[i].ShiftLatitude - posCenter;

                    fltDot = vecRay.Length();

                    if (fltDot < fltMin)
                    {
                        intNo = i;
                        fltMin = fltDot;
                    }
                }
                if (intNo != -1) { plaPosition = plaPosition + this.loopData[intNo].ShiftLatitude; }
            }
        }


        /// <summary>
        /// 惑星表面での位置行列
        /// </summary>
        internal Matrix MapPositionMatrix(Vector3 plaPosition)
        {
            // Local surface frame: taken from Lib.sphereMath for a sphere, and the single latitude
            // rotation everywhere on a plane.
            if (this.boolSphere)
            {
                return Lib.sphereMath.MapPositionMatrix(plaPosition);
            }
            else
            {
                return mtxLatitude;
            }
        }

        /// <summary>
        /// マップ位置を惑星に
        /// </summary>
        internal Vector3 mapLocationToPlanet(Location mapLoca)
        {
            // Converts a map location to a world point. On a sphere, X ≤ Y lies in the first
            // triangle and X > Y is mirrored to (1 - X, 1 - Y) in the second, so (0.8, 0.3) is
            // placed as (0.2, 0.7) with mtxTile(false). The Swelling point is normalized and
            // scaled to PlanetRadius + Z.
            Vector3 retVector3 = new Vector3(0, 0, 0);

            if (this.boolSphere)
            {
                if (mapLoca.X <= mapLoca.Y)
                {
                    retVector3 = Lib.sphereMath.Swelling(mapLoca.X, mapLoca.Y);
                    retVector3 = Vector3.Scale(Vector3.Normalize(retVector3), this.PlanetRadius + mapLoca.Z);
                    retVector3 = Vector3.TransformCoordinate(retVector3, this.Map[mapLoca.No].mtxTile(true));
                }
                else
                {
                    retVector3 = Lib.sphereMath.Swelling(1 - mapLoca.X, 1 - mapLoca.Y);
                    retVector3 = Vector3.Scale(Vector3.Normalize(retVector3), this.PlanetRadius + mapLoca.Z);
                    retVector3 = Vector3.TransformCoordinate(retVector3, this.Map[mapLoca.No].mtxTile(false));
                }
            }
            else
            {
                // On a plane both halves share one sheared mapping and the first tile matrix, and
                // Z becomes world height Y.
                retVector3.X = (-0.5f * mapLoca.Y + mapLoca.X) * OneSide;
                retVector3.Y = mapLoca.Z;
                retVector3.Z = conSin60 * -mapLoca.Y * OneSide;
                retVector3 = Vector3.TransformCoordinate(retVector3, this.Map[mapLoca.No].mtxTile(true));
            }
            return retVector3;
        }

        /// <summary>
        /// Places a position from map coordinates and a heading in radians about the local up axis,
        /// combined with PlaceMatrix.
        /// </summary>
        internal void PositionSet(clsPosition uniPos, int lngMap, float sngX, float sngY, float sngZ, float Length, float DirRadian, Ecosphere EcosphereGoing)
        {
            uniPos.mapPosition.No = lngMap;
            uniPos.mapPosition.X = sngX;
            uniPos.mapPosition.Y = sngY;
            uniPos.mapPosition.Z = sngZ;
            uniPos.plaPosition = this.mapLocationToPlanet(uniPos.mapPosition);

            uniPos.FullLength = Length;
            uniPos.EcosphereGoing = EcosphereGoing;

            uniPos.PostureMatrix = Matrix.RotationAxis(new Vector3(0, 1, 0), DirRadian) * uniPos.PlaceMatrix;
        }

        /// <summary>
        /// Places a position from a world point and a ready-made posture matrix.
        /// </summary>
        internal void PositionSet(clsPosition uniPos, Vector3 Pos, float Length, Matrix DirMatrix, Ecosphere EcosphereGoing)
        {
            uniPos.plaPosition = Pos;
            uniPos.mapPosition = this.PlanetToMapPosition(uniPos.plaPosition);

            uniPos.FullLength = Length;
            uniPos.EcosphereGoing = EcosphereGoing;


            uniPos.PostureMatrix = DirMatrix;
        }

        /// <summary>
        /// マップ位置を返す
        /// </summary>
        internal Location PlanetToMapPosition(Vector3 plaPosition)
        {
            // Converts a world point to a map location. For a plane this inverts
            // mapLocationToPlanet: the point is unrotated by mtxLatitude, shifted so that map 0's
            // origin is at zero, and unsheared into grid units with InvM11 and InvM12. Its height
            // is the rotated Y.
            if (boolSphere)
            {
                return Lib.sphereMath.PlanetToMapLocation(plaPosition, this.PlanetRadius);
            }
            else
            {
                float fltShiftHorizontal = -OneSide * (PlaneSizeX / 2f - PlaneSizeZ / 2f / 2);
                float fltShiftLength = OneSide * (PlaneSizeZ / 2f);

                //座標を移動して
                Vector3 vecWk = Vector3.TransformNormal(plaPosition, Matrix.Invert(mtxLatitude));
                vecWk.X -= fltShiftHorizontal;
                vecWk.Z -= fltShiftLength;

                // With a 2 × 2 grid, OneSide 1 and latitude 90, world (0.5, 0, 1) becomes grid (1,
                // 0) and lands in map 1 at X 0, Y 0.
                Vector3 vecPos = new Vector3((-vecWk.Z * InvM12 + vecWk.X) / OneSide, (-vecWk.Z * InvM11) / OneSide, vecWk.Y);

                // With X wrap, X is folded into [0, PlaneSizeX). It is then clamped just below
                // PlaneSizeX so its integer part stays a valid column.
                if (boolPlaneLoopX)
                {
                    while (vecPos.X < 0) { vecPos.X = vecPos.X + PlaneSizeX; }
                    while (vecPos.X >= PlaneSizeX) { vecPos.X = vecPos.X - PlaneSizeX; }
                }
                if (vecPos.X < 0)
                {
                    vecPos.X = 0;
                }
                else if (vecPos.X > PlaneSizeX - 0.00001f)
                {
                    vecPos.X = PlaneSizeX - 0.00001f;
                }

                // With Z wrap, each full pass of PlaneSizeZ rows moves X by PlaneSizeZ / 2
                // columns, the accumulated shear, and X is then folded again. On a 4 × 2 grid, a Y
                // of -0.5 becomes 1.5 and X rises by 1.
                if (boolPlaneLoopZ)
                {
                    while (vecPos.Y < 0)
                    {
                        vecPos.Y = vecPos.Y + PlaneSizeZ;
                        vecPos.X = vecPos.X + PlaneSizeZ / 2f;
                    }

                    while (vecPos.Y >= PlaneSizeZ)
                    {
                        vecPos.Y = vecPos.Y - PlaneSizeZ;
                        vecPos.X = vecPos.X - PlaneSizeZ / 2f;
                    }

                    while (vecPos.X < 0) { vecPos.X = vecPos.X + PlaneSizeX; }
                    while (vecPos.X >= PlaneSizeX) { vecPos.X = vecPos.X - PlaneSizeX; }

                }
                if (vecPos.Y < 0)
                {
                    vecPos.Y = 0;
                }
                else if (vecPos.Y > PlaneSizeZ - 0.00001f)
                {
                    vecPos.Y = PlaneSizeZ - 0.00001f;
                }

                Location retLoca = new Location();

                // The integer parts pick the map and the fractions give the position inside it: X
                // 2.3 and Y 1.6 on 4 columns give map 6 at (0.3, 0.6).
                retLoca.No = (int)vecPos.Y * PlaneSizeX + (int)vecPos.X;
                retLoca.X = vecPos.X - (int)vecPos.X;
                retLoca.Y = vecPos.Y - (int)vecPos.Y;
                retLoca.Z = vecPos.Z;

                return retLoca;
            }
        }

        /// <summary>
        /// １つ扱い
        /// </summary>
        private void loopNull()
        {
            // A single copy with zero shift, used for the sphere.
            loopNum = 1;

            loopData = new LOOP_DATA[1];

            loopData[0].ShiftLatitude = new Vector3(0, 0, 0);
        }
        /// <summary>
        /// Selects what map mode renders; see the switch in Render.
        /// </summary>
        internal enum MapRender
        {
            GroundWater,
            GroundMask,
            Water,
        }

        /// <summary>
        /// Map mode switches fog off and uses the orthographic projection.
        /// </summary>
        internal bool boolMapMode;
        internal MapRender MapRenderMode;
        internal Color MapBackColr;


        /// <summary>
        /// 全体をコピーループする範囲を準備する
        /// </summary>
        private void loopReset()
        {
            // Builds loopData, the grid of shifted copies for a wrapping plane. fltDepth is the
            // plane's full height (negative, toward -Z), fltHorizontal its full width, and
            // fltDirect the whole-width part of the shear that PlaneSizeZ rows add.
            if (boolPlaneLoopZ || boolPlaneLoopX)
            {
                float fltDepth = -PlaneSizeZ * conSin60 * OneSide;
                float fltHorizontal = PlaneSizeX * OneSide;

                // Whole widths contained in half the row count: PlaneSizeZ 6 over 2 columns gives
                // floor(1.5) = 1, so fltDirect is 2 × OneSide; a 4 × 2 plane gives 0.
                float fltDirect = ((int)(PlaneSizeZ * 0.5f / PlaneSizeX)) * PlaneSizeX * OneSide;

                //すべてループ可能
                if (boolPlaneLoopZ && boolPlaneLoopX)
                {
                    // With both axes wrapping, copy 0 sits in the middle, copies 1-3 above, 4 and
                    // 5 to the left and right, and 6-8 below. Each neighbour field names the copy
                    // on that side.
                    loopNum = 9;

                    loopData = new LOOP_DATA[loopNum];

                    //@0
                    loopData[0].ShiftLatitude = new Vector3(0, 0, 0);

                    loopData[0].LeftShiftNo = 4;
                    loopData[0].RightShiftNo = 5;
                    SetUpShiftNo(ref loopData[0].UpShiftNo, 3, 2);
                    SetDownShiftNo(ref loopData[0].DownShiftNo, 6, 7);

                    //@1
                    loopData[1].ShiftLatitude = Vector3.TransformNormal(new Vector3(-fltHorizontal + fltDirect, 0, -fltDepth), this.mtxLatitude);

                    loopData[1].LeftShiftNo = 1;
                    loopData[1].RightShiftNo = 2;
                    SetUpShiftNo(ref loopData[1].UpShiftNo, 1, 1);
                    SetDownShiftNo(ref loopData[1].DownShiftNo, 1, 4);

                    //@2
                    loopData[2].ShiftLatitude = Vector3.TransformNormal(new Vector3(fltDirect, 0, -fltDepth), this.mtxLatitude);

                    loopData[2].LeftShiftNo = 1;
                    loopData[2].RightShiftNo = 3;
                    SetUpShiftNo(ref loopData[2].UpShiftNo, 2, 2);
                    SetDownShiftNo(ref loopData[2].DownShiftNo, 4, 0);

                    //@3
                    loopData[3].ShiftLatitude = Vector3.TransformNormal(new Vector3(fltHorizontal + fltDirect, 0, -fltDepth), this.mtxLatitude);

                    loopData[3].LeftShiftNo = 2;
                    loopData[3].RightShiftNo = 3;
                    SetUpShiftNo(ref loopData[3].UpShiftNo, 3, 3);
                    SetDownShiftNo(ref loopData[3].DownShiftNo, 0, 5);

                    //@4
                    loopData[4].ShiftLatitude = Vector3.TransformNormal(new Vector3(-fltHorizontal, 0, 0), this.mtxLatitude);

                    loopData[4].LeftShiftNo = 4;
                    loopData[4].RightShiftNo = 0;
                    SetUpShiftNo(ref loopData[4].UpShiftNo, 2, 1);
                    SetDownShiftNo(ref loopData[4].DownShiftNo, 4, 6);

                    //@5
                    loopData[5].ShiftLatitude = Vector3.TransformNormal(new Vector3(fltHorizontal, 0, 0), this.mtxLatitude);

                    loopData[5].LeftShiftNo = 0;
                    loopData[5].RightShiftNo = 5;
                    SetUpShiftNo(ref loopData[5].UpShiftNo, 5, 3);
                    SetDownShiftNo(ref loopData[5].DownShiftNo, 7, 8);

                    //@6
                    loopData[6].ShiftLatitude = Vector3.TransformNormal(new Vector3(-fltHorizontal - fltDirect, 0, fltDepth), this.mtxLatitude);

                    loopData[6].LeftShiftNo = 6;
                    loopData[6].RightShiftNo = 7;
                    SetUpShiftNo(ref loopData[6].UpShiftNo, 0, 4);
                    SetDownShiftNo(ref loopData[6].DownShiftNo, 6, 6);

                    //- 7
                    loopData[7].ShiftLatitude = Vector3.TransformNormal(new Vector3(-fltDirect, 0, fltDepth), this.mtxLatitude);

                    loopData[7].LeftShiftNo = 6;
                    loopData[7].RightShiftNo = 8;
                    SetUpShiftNo(ref loopData[7].UpShiftNo, 5, 0);
                    SetDownShiftNo(ref loopData[7].DownShiftNo, 7, 7);

                    //@8
                    loopData[8].ShiftLatitude = Vector3.TransformNormal(new Vector3(fltHorizontal - fltDirect, 0, fltDepth), this.mtxLatitude);

                    loopData[8].LeftShiftNo = 7;
                    loopData[8].RightShiftNo = 8;
                    SetUpShiftNo(ref loopData[8].UpShiftNo, 8, 5);
                    SetDownShiftNo(ref loopData[8].DownShiftNo, 8, 8);
                }
                else if (boolPlaneLoopZ)
                {
                    // Z wrap only: one copy above and one below.
                    loopNum = 3;

                    loopData = new LOOP_DATA[loopNum];

                    //@０
                    loopData[0].ShiftLatitude = new Vector3(0, 0, 0);

                    SetUpShiftNo(ref loopData[0].UpShiftNo, 0, 1);
                    SetDownShiftNo(ref loopData[0].DownShiftNo, 0, 2);

                    //@1
                    loopData[1].ShiftLatitude = Vector3.TransformNormal(new Vector3(fltDirect, 0, -fltDepth), this.mtxLatitude);

                    SetUpShiftNo(ref loopData[1].UpShiftNo, 1, 1);
                    SetDownShiftNo(ref loopData[1].DownShiftNo, 1, 0);

                    //@2
                    loopData[2].ShiftLatitude = Vector3.TransformNormal(new Vector3(-fltDirect, 0, fltDepth), this.mtxLatitude);

                    SetUpShiftNo(ref loopData[2].UpShiftNo, 2, 0);
                    SetDownShiftNo(ref loopData[2].DownShiftNo, 2, 2);
                }
                else
                {
                    // X wrap only: copies to the left and right; no up or down lists are made.
                    loopNum = 3;

                    loopData = new LOOP_DATA[loopNum];

                    //@０
                    loopData[0].ShiftLatitude = new Vector3(0, 0, 0);

                    loopData[0].LeftShiftNo = 1;
                    loopData[0].RightShiftNo = 2;

                    //@1
                    loopData[1].ShiftLatitude = Vector3.TransformNormal(new Vector3(-fltHorizontal, 0, 0), this.mtxLatitude);

                    loopData[1].LeftShiftNo = 1;
                    loopData[1].RightShiftNo = 0;

                    //@2
                    loopData[2].ShiftLatitude = Vector3.TransformNormal(new Vector3(fltHorizontal, 0, 0), this.mtxLatitude);

                    loopData[2].LeftShiftNo = 0;
                    loopData[2].RightShiftNo = 2;
                }
            }
            else
            {
                loopNum = 1;

                loopData = new LOOP_DATA[1];

                loopData[0].ShiftLatitude = new Vector3(0, 0, 0);
            }
        }

        /// <summary>
        /// 背後からを除外した上に行を生成
        /// </summary>
        private void SetUpShiftNo(ref int[] UpShiftNo, int UpRight, int Up)
        {
            // Names the copy above, per column. When PlaneSizeZ / 2 is a multiple of PlaneSizeX
            // the shear lines up and every column uses Up. Otherwise columns with i + PlaneSizeZ /
            // 2 ≥ PlaneSizeX use UpRight, which on a 4 × 2 plane is only column 3.
            UpShiftNo = new int[PlaneSizeX];

            //偶数の場合
            if (PlaneSizeZ / 2 % PlaneSizeX == 0)
            {
                for (int i = 0; i < PlaneSizeX; i++)
                {
                    UpShiftNo[i] = Up;
                }
            }

            else
            {
                for (int i = 0; i < PlaneSizeX; i++)
                {
                    if (i + PlaneSizeZ / 2 >= PlaneSizeX)
                    {
                        UpShiftNo[i] = UpRight;
                    }
                    else
                    {
                        UpShiftNo[i] = Up;
                    }
                }
            }
        }
        /// <summary>
        /// 背後からを除外した下に行を生成
        /// </summary>
        private void SetDownShiftNo(ref int[] DownShiftNo, int DownLeft, int Down)
        {
            // Counterpart of SetUpShiftNo for the copy below. Under the same test, columns with i
            // < PlaneSizeZ / 2 use DownLeft, which on a 4 × 2 plane is only column 0.
            DownShiftNo = new int[PlaneSizeX];

            //偶数の場合
            if (PlaneSizeZ / 2 % PlaneSizeX == 0)
            {
                for (int i = 0; i < PlaneSizeX; i++)
                {
                    DownShiftNo[i] = Down;
                }
            }
            else
            {
                for (int i = 0; i < PlaneSizeX; i++)
                {
                    if (i - PlaneSizeZ / 2 < 0)
                    {
                        DownShiftNo[i] = DownLeft;
                    }
                    else
                    {
                        DownShiftNo[i] = Down;
                    }
                }
            }
        }

        /// <summary>
        /// ランダムなマップ位置を返す
        /// </summary>
        internal Location RandomMapPosition()
        {
            // Returns a random map with uniform X and Y in [0, 1) at height 0. Because X > Y
            // selects the second triangle on a sphere, both halves of a map are covered.
            Location mapLoca;

            if (this.boolSphere)
            {
                mapLoca.No = this.Rnd.Next(10);
            }
            else
            {
                mapLoca.No = this.Rnd.Next(this.PlaneSizeX * this.PlaneSizeZ);
            }

            mapLoca.X = (float)this.Rnd.NextDouble();
            mapLoca.Y = (float)this.Rnd.NextDouble();
            mapLoca.Z = 0;

            return mapLoca;
        }

        /// <summary>
        /// Projection holder that UpdateProjection sets every frame and then hands to
        /// Camera.UpdateView.
        /// </summary>
        internal Planet.ALife.clsClip Clip = new Planet.ALife.clsClip();

        #region カメラ

        /// <summary>
        /// Stored as ints, so the order of these values is part of the file format.
        /// </summary>
        public enum CAMERA_MODE : int
        {
            WalkThrough,
            Satellite,
            CameraView,
        }
        #endregion

        #region 惑星変数定義

        #region 地面

        /// <summary>
        /// Edit kinds with explicit values; Render draws the stream marker for Stream.
        /// </summary>
        public enum EDIT_KIND : int
        {
            GroundHeight = 0,
            WaterDepth = 1,
            Surface = 2,
            Rock = 3,
            Grass = 4,
            Beach = 5,
            Stone = 6,
            Flower = 7,
            Snow = 8,
            FlowerColor = 9,
            StoneColor = 10,
            Stream = 11,
            SetRock = 12,
            SetRockKind = 13,
            SetLife = 14,
            Overflow = 15,
            Drain = 16,
            Base = 17,
            Cloud = 18,
        }

        public enum EDIT_PAINT : int
        {
            Paint = 0,
            Flat = 1,
            Average = 2
        }

        #endregion


        #endregion

        #region 固定変数的な大域変数


        /// <summary>
        /// Settings of one noise layer. mtxRot is derived from Yaw, Pitch and Roll on load and is
        /// not saved.
        /// </summary>
        public struct NOISE_SET
        {
            public clsNoise Noise;
            public float Yaw;
            public float Pitch;
            public float Roll;
            public Matrix mtxRot;
            public float Pow;
        }
        #endregion
    }
}
