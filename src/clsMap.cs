/*
 * Simulates one rhombus face of the planet as a FaceWidth by FaceWidth grid of cellData: terrain
 * height, water, erosion, surface colour, cloud and wind. ConnectCell and Step carry coordinates
 * that fall outside the face into the linked neighbour faces or onto the two shared pole cells, so
 * each per-cell rule (Slide, Flow, DigCell, Edge, Wind) sees six neighbours from Next, while the
 * poles see five from PoleNext. The instance passes scan their own face, and matching static
 * ...Pole methods handle the poles. Totals shared through clsCore let totalBaseStart/End and
 * totalCheckStart/End bracket those passes. This keeps the mean uplift and the total water and dig
 * amounts steady from step to step.
 */
using System;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Planet.ALife;

namespace Planet
{
    /// <summary>惑星の菱形１枚分の地形・水・雲のマップ</summary>
    public class clsMap
    {
        /// <summary>
        /// NONE marks an open edge; the values also index mLoop.
        /// </summary>
        public enum WAY { NONE, LEFT, RIGHT, UP, DOWN }
        /// <summary>
        /// Detail level of a tile, one entry per loop shift number; TileLevel reports LEVEL_3
        /// across an open edge.
        /// </summary>
        public enum LEVEL { LEVEL_0, LEVEL_1, LEVEL_2, LEVEL_3 }
        /// <summary>
        /// Flags are combined with OR. DIG is set by the Dig setter and by DigCell once water has
        /// flowed out; NO_DIG makes DigCell skip the cell, both as the source and as a neighbour.
        /// </summary>
        [Flags] public enum CELLFLAG { NONE = 0, DIG = 1, NO_DIG = 2 }

        /// <summary>
        /// Bounds and visibility of one tile, split into its left-down and right-up triangle
        /// halves; CellTileCenterSet fills the centre, normal and radius of each half.
        /// </summary>
        public struct TILE_INFO
        {
            /// <summary>
            /// These arrays and DetailLevel hold one entry per loop shift number; TileResize sizes
            /// them to mCore.loopNum.
            /// </summary>
            public bool[] VisibleLD;
            public bool[] VisibleRU;
            public LEVEL[] DetailLevel;
            public Vector3 Center;
            public Vector3 CenterLD;
            public Vector3 CenterRU;
            public Vector3 NormalLD;
            public Vector3 NormalRU;
            public float RadiusLD;
            public float RadiusRU;
            public float SideCheckLD;
            public float SideCheckRU;
            public float MaxLD;
            public float MaxRU;
            public float MinLD;
            public float MinRU;
        }

        /// <summary>
        /// セル１つ分のデータ
        /// grd～は標高で正規化した値、大文字の高さは[m]
        /// </summary>
        public class cellData
        {
            /// <summary>
            /// Set by ValueSet and copied into mCore by every cell created afterwards, so ValueSet
            /// must be called with the owning planet before its clsMap objects are built.
            /// </summary>
            private static clsCore sCore;
            internal clsCore mCore = sCore;  // 作成時の惑星

            /// <summary>
            /// Uplift from NoiseSum, kept within -1 to 1. It is not written to file, so it has to
            /// be regenerated after loading.
            /// </summary>
            internal float grdNoise;  // 隆起(ノイズ)
            public float grdDig;  // 掘削・堆積
            public float grdRock;  // 岩の大きさ
            public float grdRockHeight;  // 地面＋岩
            /// <summary>
            /// Offset of the sea level for this cell in normalized units, as used by SeaDepth.
            /// </summary>
            public float grdBase;  // 液体基準
            public float watDepth;  // 水深[m]
            /// <summary>
            /// Starts at -GroundWater*GroundHeight; Edge later either caps it at 0 below a
            /// neighbouring water surface or resets it to that groundwater value. WaterHeight uses
            /// it only while watDepth is not positive.
            /// </summary>
            internal float watEdge;  // 水の無いセルの水面(地面から)[m]
            /// <summary>
            /// Reset and summed by Flow on each pass, then read by DigCell, so in a step Flow must
            /// run before DigCell.
            /// </summary>
            internal float watFlow;  // 今回流れ出た水[m]
            public bool boolWater;
            public float skyCloud;
            public float Temperature;
            public float Rain;
            public float Snow;
            /// <summary>
            /// Index into mCore.FlowerColor.
            /// </summary>
            public int intFlower;
            public CELLFLAG cellFlag;
            public Vector3 GroundNormal = new Vector3(0, 1, 0);
            /// <summary>
            /// Unit direction of the cell from the constructor. Its Y component serves as latitude
            /// in TemperatureCalc, and the whole vector is the noise position on a sphere.
            /// </summary>
            public Vector3 Latitude;
            public Vector3 vecStuff = new Vector3(0, 1, 0);  // 岩・草・浜
            public Vector3 vecTopping;  // 玉石・花・雪
            public Vector3 vecStoneColor = new Vector3(0.5f, 0.5f, 0.5f);
            public Vector2 watStream;
            public Vector2 windStream;
            public ColorValue colSurface = new ColorValue(1f, 1f, 1f);

            /// <summary>以後作るセルの惑星</summary>
            public static void ValueSet(clsCore core) { sCore = core; }

            /// <summary>
            /// Normalized ground height: uplift plus the accumulated excavation or deposit.
            /// </summary>
            internal float grdHeight { get { return grdNoise + grdDig; } }
            /// <summary>
            /// The setter leaves grdNoise alone and puts the whole change into grdDig. With
            /// GroundHeight 1000 and grdNoise 0.2, setting 500 m gives grdDig = 0.5 - 0.2 = 0.3.
            /// Unlike Dig, it does not set the DIG flag.
            /// </summary>
            public float GroundHeight
            {
                get { return grdHeight * mCore.GroundHeight; }
                set { grdDig = value / mCore.GroundHeight - grdNoise; }
            }
            /// <summary>
            /// A dry cell reports its edge or groundwater level, so a shoreline cell shares the
            /// level of the water beside it.
            /// </summary>
            public float WaterHeight { get { return GroundHeight + (watDepth > 0 ? watDepth : watEdge); } }
            public float WaterVolume
            {
                get { return watDepth; }
                // Negative volumes are clamped to zero.
                set { watDepth = Math.Max(0, value); }
            }
            public float GroundRockHeight { get { return grdRockHeight * mCore.GroundHeight; } }
            public float Rock
            {
                get { return grdRock * mCore.GroundHeight; }
                set { grdRock = value / mCore.GroundHeight; }
            }
            public float Dig
            {
                get { return grdDig * mCore.GroundHeight; }
                // Assigning an excavation in metres also marks the cell as dug.
                set { grdDig = value / mCore.GroundHeight; SetCellFlag(CELLFLAG.DIG); }
            }
            public Vector3 vecFlower { get { return mCore.FlowerColor[intFlower]; } }
            public ColorValue StoneColor { get { return new ColorValue(vecStoneColor.X, vecStoneColor.Y, vecStoneColor.Z); } }

            public void SetCellFlag(CELLFLAG f) { cellFlag |= f; }
            public void ClearCellFlag(CELLFLAG f) { cellFlag &= ~f; }

            /// <summary>岩を乗せた高さ[m]</summary>
            public float GroundRockSet(float h)
            {
                // h is in normalized units and is added to grdHeight; the return value is the same
                // height converted back to metres.
                grdRockHeight = grdHeight + h;
                return GroundRockHeight;
            }

            /// <summary>緯度・季節・標高から温度、雲から雨と雪</summary>
            public void TemperatureCalc()
            {
                // Has a period of 12 months: SumMonth 3 gives 1 and SumMonth 9 gives -1. Because
                // it is multiplied by Latitude.Y below, the two hemispheres get opposite seasons.
                float season = (float)Math.Sin(mCore.SumMonth * Math.PI / 6);
                // The equator (Y = 0) gets +TemperaturePow and the poles (|Y| = 1) get
                // -TemperaturePow. Cooling with altitude applies only to heights above zero and is
                // scaled by the planet radius.
                Temperature = mCore.TemperaturePow * (1 - 2 * Math.Abs(Latitude.Y)) + mCore.TemperatureSolarHeat
                    + mCore.TemperatureSeason * Latitude.Y * season
                    - mCore.TemperatureHighCold * Math.Max(0, GroundHeight) / mCore.PlanetRadius;
                // Only cloud above 0.5 produces precipitation, mapped to 0 to 1; skyCloud 0.8
                // gives 0.6.
                float fall = Math.Max(0, skyCloud - 0.5f) * 2;
                // All of it falls as rain above zero degrees and all of it as snow otherwise.
                Rain = Temperature > 0 ? fall : 0;
                Snow = fall - Rain;
            }

            /// <summary>
            /// Reads the fields in exactly the order FileSave writes them. Uplift, latitude,
            /// temperature and the water edge are not stored and are rebuilt elsewhere.
            /// </summary>
            public void FileOpen(BinaryReader r)
            {
                grdDig = r.ReadSingle();
                grdRock = r.ReadSingle();
                grdBase = r.ReadSingle();
                watDepth = r.ReadSingle();
                watStream = new Vector2(r.ReadSingle(), r.ReadSingle());
                colSurface = new ColorValue(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                vecStuff = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                vecTopping = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                vecStoneColor = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                intFlower = r.ReadInt32();
                skyCloud = r.ReadSingle();
                cellFlag = (CELLFLAG)r.ReadInt32();
            }

            /// <summary>
            /// Writes 20 floats and 2 ints, 88 bytes per cell; any change here must be mirrored in
            /// FileOpen.
            /// </summary>
            public void FileSave(BinaryWriter w)
            {
                w.Write(grdDig);
                w.Write(grdRock);
                w.Write(grdBase);
                w.Write(watDepth);
                w.Write(watStream.X);
                w.Write(watStream.Y);
                w.Write(colSurface.Red);
                w.Write(colSurface.Green);
                w.Write(colSurface.Blue);
                w.Write(colSurface.Alpha);
                w.Write(vecStuff.X);
                w.Write(vecStuff.Y);
                w.Write(vecStuff.Z);
                w.Write(vecTopping.X);
                w.Write(vecTopping.Y);
                w.Write(vecTopping.Z);
                w.Write(vecStoneColor.X);
                w.Write(vecStoneColor.Y);
                w.Write(vecStoneColor.Z);
                w.Write(intFlower);
                w.Write(skyCloud);
                w.Write((int)cellFlag);
            }
        }

        /// <summary>
        /// Used to place the face in the flat layout (MapNo % PlaneSizeX, MapNo / PlaneSizeX) and
        /// to pick the column entry of the up/down loop shift tables.
        /// </summary>
        public int MapNo;
        public cellData[,] Cell;
        /// <summary>
        /// TileCount by TileCount tile data for the ground and water surfaces.
        /// </summary>
        public TILE_INFO[,] GTile;
        public TILE_INFO[,] WTile;
        /// <summary>
        /// Neighbour faces; the matching ...Way field says which edge of the neighbour touches this
        /// one, and Step uses it to decide whether coordinates translate or rotate.
        /// </summary>
        public clsMap LeftMap;
        public clsMap RightMap;
        public clsMap UpMap;
        public clsMap DownMap;
        public WAY LeftWay;
        public WAY RightWay;
        public WAY UpWay;
        public WAY DownWay;
        public Vector3 topLeftDown;
        public Vector3 topRightUp;

        private clsCore mCore;
        /// <summary>
        /// Transforms for the two triangle halves of the face. Cells with w &gt; h belong to the
        /// right-up half and are addressed in mirrored coordinates (F - w, F - h).
        /// </summary>
        private Matrix mLD;
        private Matrix mRU;
        /// <summary>
        /// When true for an edge, crossing it remaps the loop shift number through mCore.loopData.
        /// </summary>
        private bool[] mLoop = new bool[5];  // WAY毎のループ接続

        // 隣接６方向(左,左上,上,右,右下,下)と面座標での向き
        private static readonly int[] NX = { -1, -1, 0, 1, 1, 0 };
        private static readonly int[] NY = { 0, -1, -1, 0, 1, 1 };
        /// <summary>
        /// Face-plane directions matching NX/NY entry by entry. The grid is sheared, so the step
        /// (x, y+1) points to (-0.5, sin60).
        /// </summary>
        private static readonly Vector2[] NDir = { new Vector2(-1, 0), new Vector2(-0.5f, -clsCore.conSin60), new Vector2(0.5f, -clsCore.conSin60),
                                                   new Vector2(1, 0), new Vector2(0.5f, clsCore.conSin60), new Vector2(-0.5f, clsCore.conSin60) };

        /// <summary>
        /// mCore must be assigned before SetTileMatrix, because TileResize reads TileCount and
        /// loopNum from it. Each cell takes its planet from cellData.ValueSet, not from the core
        /// argument.
        /// </summary>
        public clsMap(clsCore core, int no, Matrix mtxLeftDown, Matrix mtxRightUp)
        {
            mCore = core;
            MapNo = no;
            SetTileMatrix(mtxLeftDown, mtxRightUp);
            int F = core.FaceWidth;
            Cell = new cellData[F, F];
            for (int h = 0; h < F; h++)
            {
                for (int w = 0; w < F; w++)
                {
                    cellData c = new cellData();
                    // A flat planet gives every cell the same up direction, taken from the
                    // left-down matrix.
                    if (!core.boolSphere) c.Latitude = Vector3.TransformNormal(new Vector3(0, 1, 0), mLD);
                    else if (w > h) c.Latitude = Vector3.TransformNormal(core.getSwelling(F - w, F - h), mRU);
                    else c.Latitude = Vector3.TransformNormal(core.getSwelling(w, h), mLD);
                    c.Latitude.Normalize();
                    // Every new cell starts with its dry water level at the groundwater depth
                    // below the ground.
                    c.watEdge = -core.GroundWater * core.GroundHeight;
                    Cell[w, h] = c;
                }
            }
        }

        public Matrix mtxTile(bool leftDown) { return leftDown ? mLD : mRU; }

        /// <summary>
        /// Can be called again when the transforms or the loop count change; the existing tile
        /// arrays are reused where possible.
        /// </summary>
        public void SetTileMatrix(Matrix mtxLeftDown, Matrix mtxRightUp)
        {
            mLD = mtxLeftDown;
            mRU = mtxRightUp;
            TileResize(ref GTile);
            TileResize(ref WTile);
        }

        // ループ数に合わせてタイル情報を確保
        private void TileResize(ref TILE_INFO[,] tile)
        {
            int T = mCore.TileCount;
            int n = mCore.loopNum;
            // The tile grid is allocated only on the first call. Later calls only resize the
            // per-loop arrays of each tile.
            if (tile == null) tile = new TILE_INFO[T, T];
            for (int i = 0; i < T; i++)
            {
                for (int j = 0; j < T; j++)
                {
                    // Tiles whose arrays already match the loop count keep their contents; the
                    // others get fresh, cleared arrays.
                    if (tile[j, i].DetailLevel != null && tile[j, i].DetailLevel.Length == n) continue;
                    tile[j, i].VisibleLD = new bool[n];
                    tile[j, i].VisibleRU = new bool[n];
                    tile[j, i].DetailLevel = new LEVEL[n];
                }
            }
        }

        /// <summary>隣の面と接続(逆向きも設定、NONEは開放端)</summary>
        public void ConnectSet(WAY myWay, clsMap other, WAY otherWay, bool loop)
        {
            if (otherWay == WAY.NONE)
            {
                SideSet(myWay, null, WAY.NONE, false);
                return;
            }
            SideSet(myWay, other, otherWay, loop);
            other.SideSet(otherWay, this, myWay, loop);
        }

        private void SideSet(WAY side, clsMap map, WAY way, bool loop)
        {
            mLoop[(int)side] = loop;
            switch (side)
            {
                case WAY.LEFT: LeftMap = map; LeftWay = way; break;
                case WAY.RIGHT: RightMap = map; RightWay = way; break;
                case WAY.UP: UpMap = map; UpWay = way; break;
                case WAY.DOWN: DownMap = map; DownWay = way; break;
            }
        }

        // 面の外の座標を隣の面へ移す（開放端は端に寄せてnull、極点はpole）
        private clsMap Step(ref int x, ref int y, ref int shift, out cellData pole)
        {
            int F = mCore.FaceWidth;
            int t;
            pole = null;
            if (x >= F)
            {
                t = x;
                if (RightWay == WAY.NONE) { x = F - 1; return null; }
                if (RightWay == WAY.LEFT) x -= F;
                else
                {
                    // The neighbour meets this edge with a turned edge, so the axes swap. With F =
                    // 8, (8, 3) becomes (5, 0). The corner (8, 0) lands on (F, 0), which is the
                    // north pole.
                    x = t - y; y = t - F;  // 片面座標を回転
                    if (x == F && y == 0) pole = mCore.NorthPole;
                }
                if (mLoop[(int)WAY.RIGHT]) shift = mCore.loopData[shift].RightShiftNo;
                return RightMap;
            }
            if (x < 0)
            {
                t = x;
                if (LeftWay == WAY.NONE) { x = 0; return null; }
                if (LeftWay == WAY.RIGHT) x += F;
                else { x = t + F - y; y = t + F; }
                if (mLoop[(int)WAY.LEFT]) shift = mCore.loopData[shift].LeftShiftNo;
                return LeftMap;
            }
            t = y;
            if (y >= F)
            {
                if (DownWay == WAY.NONE) { y = F - 1; return null; }
                if (DownWay == WAY.UP) y -= F;
                else
                {
                    // Rotation across the bottom edge; the corner (0, F) maps onto the south pole.
                    y = t - x; x = t - F;
                    if (x == 0 && y == F) pole = mCore.SouthPole;
                }
                // Up/down shift tables hold one entry per column of the layout, selected by MapNo
                // % PlaneSizeX.
                if (mLoop[(int)WAY.DOWN]) shift = mCore.loopData[shift].DownShiftNo[MapNo % mCore.PlaneSizeX];
                return DownMap;
            }
            if (UpWay == WAY.NONE) { y = 0; return null; }
            if (UpWay == WAY.DOWN) y += F;
            else { y = t + F - x; x = t + F; }
            if (mLoop[(int)WAY.UP]) shift = mCore.loopData[shift].UpShiftNo[MapNo % mCore.PlaneSizeX];
            return UpMap;
        }

        /// <summary>面の外(-1～FaceWidth)も隣の面・極点から取るセル</summary>
        public cellData ConnectCell(int x, int y)
        {
            int F = mCore.FaceWidth;
            int shift = 0;
            clsMap map = this;
            while (x < 0 || y < 0 || x >= F || y >= F)
            {
                cellData pole;
                clsMap next = map.Step(ref x, ref y, ref shift, out pole);
                if (pole != null) return pole;
                if (next != null) map = next;
            }
            return map.Cell[x, y];
        }

        public LEVEL GroundTileLevel(int w, int h, int shiftNo) { return TileLevel(false, w, h, shiftNo); }
        public LEVEL WaterTileLevel(int w, int h, int shiftNo) { return TileLevel(true, w, h, shiftNo); }

        // 隣のタイルの詳細レベル(開放端は最高)
        private LEVEL TileLevel(bool water, int w, int h, int shiftNo)
        {
            int F = mCore.FaceWidth;
            int x = w * clsCore.conTileVerts + 4;
            int y = h * clsCore.conTileVerts + 4;
            clsMap map = this;
            while (x < 0 || y < 0 || x >= F || y >= F)
            {
                cellData pole;
                map = map.Step(ref x, ref y, ref shiftNo, out pole);
                if (map == null) return LEVEL.LEVEL_3;
            }
            return (water ? map.WTile : map.GTile)[x / clsCore.conTileVerts, y / clsCore.conTileVerts].DetailLevel[shiftNo];
        }

        /// <summary>タイル半分の中心・内向き法線・半径</summary>
        public void CellTileCenterSet(ref TILE_INFO tile, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, bool leftDown)
        {
            // The left-down half uses corners v2, v3, v0 and the right-up half uses v1, v0, v3.
            Vector3 a = leftDown ? v2 : v1;
            Vector3 b = leftDown ? v3 : v0;
            Vector3 c = leftDown ? v0 : v3;
            Vector3 center = Vector3.Scale(a + b + c, 1 / 3f);
            Vector3 normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
            // Flips the normal to point inward: toward the planet centre on a sphere, or downward
            // on a flat map.
            if (Vector3.Dot(normal, mCore.boolSphere ? center : new Vector3(0, 1, 0)) > 0) normal = -normal;
            Vector3[] corner = new Vector3[] { v0, v1, v2, v3 };
            float radius = 0;
            // The radius reaches all four corners of the quad, not only the three of the half.
            for (int i = 0; i < corner.Length; i++) radius = Math.Max(radius, (corner[i] - center).Length());
            if (leftDown)
            {
                tile.CenterLD = center;
                tile.NormalLD = normal;
                tile.RadiusLD = radius;
            }
            else
            {
                tile.CenterRU = center;
                tile.NormalRU = normal;
                tile.RadiusRU = radius;
            }
        }

        /// <summary>地面と水面の高さ[m]（x,yは0～1、三角形で補間）</summary>
        public void CalHeight(ref float groundHeight, ref float waterHeight, float x, float y)
        {
            float fx = x * mCore.FaceWidth;
            float fy = y * mCore.FaceWidth;
            int i = (int)Math.Floor(fx);
            int j = (int)Math.Floor(fy);
            float u = fx - i;
            float v = fy - j;
            cellData c0 = ConnectCell(i, j);
            cellData c1 = u >= v ? ConnectCell(i + 1, j) : ConnectCell(i, j + 1);
            cellData c2 = ConnectCell(i + 1, j + 1);
            float a = Math.Max(u, v);
            float b = Math.Min(u, v);
            groundHeight = c0.GroundHeight + a * (c1.GroundHeight - c0.GroundHeight) + b * (c2.GroundHeight - c1.GroundHeight);
            waterHeight = c0.WaterHeight + a * (c1.WaterHeight - c0.WaterHeight) + b * (c2.WaterHeight - c1.WaterHeight);
        }

        public void CalHeightNormal(ref clsPosition pos)
        {
            CalHeight(ref pos.GroundHeight, ref pos.WaterHeight, pos.mapPosition.X, pos.mapPosition.Y);
            pos.GroundNormal = GetNormal(pos.mapPosition, pos.PosMatrixInv);
        }

        /// <summary>ローカル空間での法線</summary>
        public Vector3 GetNormal(Location loc, Matrix posMatrixInv)
        {
            int F = mCore.FaceWidth;
            // Snaps to the nearest cell; no interpolation.
            int w = (int)Math.Round(loc.X * F);
            int h = (int)Math.Round(loc.Y * F);
            Vector3 n = ConnectCell(w, h).GroundNormal;
            if (w > h)
            {
                // Right-up cells are stored in mirrored coordinates, so their face-plane normal is
                // mirrored in X and Z before the right-up transforms apply.
                n = new Vector3(-n.X, n.Y, -n.Z);
                if (mCore.boolSphere) n = Vector3.TransformNormal(n, mCore.matSwelling[F - w, F - h]);
                n = Vector3.TransformNormal(n, mRU);
            }
            else
            {
                if (mCore.boolSphere) n = Vector3.TransformNormal(n, mCore.matSwelling[w, h]);
                n = Vector3.TransformNormal(n, mLD);
            }
            // Ends in the caller's local space through the inverse position matrix.
            return Vector3.Normalize(Vector3.TransformNormal(n, posMatrixInv));
        }

        /// <summary>
        /// Reads row by row (y outer) as F*F records of 88 bytes. FaceWidth must match the value
        /// used when saving.
        /// </summary>
        public void FileOpen(BinaryReader r)
        {
            int F = mCore.FaceWidth;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++) Cell[x, y].FileOpen(r);
            }
        }

        public void FileSave(BinaryWriter w)
        {
            int F = mCore.FaceWidth;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++) Cell[x, y].FileSave(w);
            }
        }

        #region セル処理の共通部

        /// <summary>
        /// Allocates six neighbours per call, in NX/NY order, possibly from other faces or a pole.
        /// At an open edge ConnectCell can return the cell itself, which is why the per-cell rules
        /// skip n == c.
        /// </summary>
        private cellData[] Next(int x, int y)
        {
            cellData[] next = new cellData[6];
            for (int k = 0; k < 6; k++) next[k] = ConnectCell(x + NX[k], y + NY[k]);
            return next;
        }

        // 極点の周囲５セル
        private static cellData[] PoleNext(clsCore core, bool north)
        {
            int F = core.FaceWidth;
            cellData[] next = new cellData[5];
            for (int i = 0; i < 5; i++)
            {
                if (north) next[i] = core.Map[i * 2 + 1].Cell[F - 1, 0];
                else next[i] = core.Map[i * 2].Cell[0, F - 1];
            }
            return next;
        }

        // すべてのセル(球は極点を含む)
        private static cellData[] AllCells(clsCore core)
        {
            int F = core.FaceWidth;
            // All face cells plus the two poles on a sphere.
            cellData[] all = new cellData[core.Map.Length * F * F + (core.boolSphere ? 2 : 0)];
            int count = 0;
            for (int i = 0; i < core.Map.Length; i++)
            {
                for (int y = 0; y < F; y++)
                {
                    for (int x = 0; x < F; x++) all[count++] = core.Map[i].Cell[x, y];
                }
            }
            if (core.boolSphere)
            {
                all[count++] = core.NorthPole;
                all[count++] = core.SouthPole;
            }
            return all;
        }

        // 位置 (球:単位方向、平面:全体を0～1とした座標)
        private Vector3 NoisePosition(float w, float h)
        {
            int F = mCore.FaceWidth;
            if (mCore.boolSphere)
            {
                // w and h are floats here, so w / F is a real fraction and can take sub-cell
                // positions from CloudTexture.
                if (w > h) return Vector3.TransformNormal(Lib.sphereMath.Swelling(1 - w / F, 1 - h / F), mRU);
                return Vector3.TransformNormal(Lib.sphereMath.Swelling(w / F, h / F), mLD);
            }
            // The flat layout places faces in rows of PlaneSizeX. Each row is sheared back by half
            // its height, and the result is scaled to 0 to 1 over the whole plane. With PlaneSizeX
            // 2, F 8, MapNo 3 and cell (0, 0): gx = 8 and gz = 8, so X = (8 - 4) / 16 = 0.25.
            float gx = MapNo % mCore.PlaneSizeX * F + w;
            float gz = MapNo / mCore.PlaneSizeX * F + h;
            return new Vector3((gx - 0.5f * gz) / (mCore.PlaneSizeX * F), gz / (mCore.PlaneSizeZ * F), 0);
        }

        // オクターブの合成 -1～1 (平面は周期bmX,bmYでループ)
        private static float NoiseSum(clsCore.NOISE_SET[] noise, Vector3 p, float time, bool sphere)
        {
            float sum = 0;
            float pow = 0;
            for (int i = 0; i < noise.Length; i++)
            {
                clsCore.NOISE_SET n = noise[i];
                if (n.Noise == null || n.Pow == 0) continue;
                float bx = n.Noise.bmX;
                float by = n.Noise.bmY;
                if (sphere)
                {
                    Vector3 r = Vector3.TransformNormal(p, n.mtxRot);
                    sum += n.Pow * n.Noise.noise3(r.X * bx / 2, r.Y * by / 2, r.Z * bx / 2 + time);
                }
                else sum += n.Pow * n.Noise.noise3(p.X * bx, p.Y * by, time);
                pow += n.Pow;
            }
            return pow == 0 ? 0 : Math.Max(-1, Math.Min(1, sum * 2 / pow));
        }


        #endregion

        #region 地面

        /// <summary>
        /// Must be called before the HeightNoise passes, which add their uplift into TotalBaseSum.
        /// </summary>
        public static void totalBaseStart(clsCore core)
        {
            core.TotalBaseSum = 0;
        }

        /// <summary>平均の隆起を最初の基準に保つ</summary>
        public static void totalBaseEnd(clsCore core)
        {
            cellData[] all = AllCells(core);
            float average = core.TotalBaseSum / all.Length;
            if (core.TotalBase == 0 && core.TotalBaseShift == 0) core.TotalBase = average;
            core.TotalBaseShift = core.TotalBase - average;
            for (int i = 0; i < all.Length; i++) all[i].grdNoise = Math.Max(-1, Math.Min(1, all[i].grdNoise + core.TotalBaseShift));
        }

        /// <summary>
        /// Sphere version, with the cell direction as the noise position. SurfaceStart runs on the
        /// unshifted uplift, before totalBaseEnd.
        /// </summary>
        public void HeightNoise(clsCore.NOISE_SET[] noise, float time)
        {
            int F = mCore.FaceWidth;
            for (int h = 0; h < F; h++)
            {
                for (int w = 0; w < F; w++)
                {
                    Cell[w, h].grdNoise = NoiseSum(noise, Cell[w, h].Latitude, time, true);
                    mCore.TotalBaseSum += Cell[w, h].grdNoise;
                    SurfaceStart(Cell[w, h]);
                }
            }
        }

        public void HeightNoisePlane(clsCore.NOISE_SET[] noise, float time)
        {
            int F = mCore.FaceWidth;
            for (int h = 0; h < F; h++)
            {
                for (int w = 0; w < F; w++)
                {
                    Cell[w, h].grdNoise = NoiseSum(noise, NoisePosition(w, h), time, false);
                    mCore.TotalBaseSum += Cell[w, h].grdNoise;
                    SurfaceStart(Cell[w, h]);
                }
            }
        }

        public static void HeightNoisePole(clsCore core, clsCore.NOISE_SET[] noise, float time)
        {
            core.NorthPole.grdNoise = NoiseSum(noise, core.NorthPole.Latitude, time, true);
            core.SouthPole.grdNoise = NoiseSum(noise, core.SouthPole.Latitude, time, true);
            core.TotalBaseSum += core.NorthPole.grdNoise + core.SouthPole.grdNoise;
            SurfaceStart(core.NorthPole);
            SurfaceStart(core.SouthPole);
        }

        /// <summary>面座標での法線と岩の高さ</summary>
        public void GroundNormal()
        {
            int F = mCore.FaceWidth;
            float U = mCore.OneUnit;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++)
                {
                    cellData c = Cell[x, y];
                    Vector3 t1 = new Vector3(2 * U, ConnectCell(x + 1, y).GroundHeight - ConnectCell(x - 1, y).GroundHeight, 0);
                    Vector3 t2 = new Vector3(-U, ConnectCell(x, y + 1).GroundHeight - ConnectCell(x, y - 1).GroundHeight, -1.7320508f * U);
                    c.GroundNormal = Vector3.Normalize(Vector3.Cross(t1, t2));
                    c.grdRockHeight = c.grdHeight + c.grdRock;
                }
            }
        }

        public static void GroundNormalPole(clsCore core)
        {
            core.NorthPole.GroundNormal = new Vector3(0, 1, 0);
            core.NorthPole.grdRockHeight = core.NorthPole.grdHeight + core.NorthPole.grdRock;
            core.SouthPole.GroundNormal = new Vector3(0, 1, 0);
            core.SouthPole.grdRockHeight = core.SouthPole.grdHeight + core.SouthPole.grdRock;
        }

        /// <summary>岩石崩れ：slopeより急な差を隣へ崩す</summary>
        public void Landslide(float slope)
        {
            int F = mCore.FaceWidth;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++) Slide(Cell[x, y], Next(x, y), slope);
            }
        }

        public static void LandslidePole(clsCore core, float slope)
        {
            Slide(core.NorthPole, PoleNext(core, true), slope);
            Slide(core.SouthPole, PoleNext(core, false), slope);
        }

        // 崩れは発生確率の分だけ(毎回その割合を崩す)、堆積平滑化はしない
        private static void Slide(cellData c, cellData[] next, float slope)
        {
            clsCore core = c.mCore;
            // At most half the excess per neighbour moves on one pass. With slope 0.1, heights 0.5
            // and 0.2, and both factors at 1: d = 0.2 and 0.1 moves, leaving 0.4 and 0.3, exactly
            // the slope apart. The total of grdDig is unchanged.
            float rate = 0.5f * Math.Min(1, core.SlideRockContent) * Math.Min(1, core.SlideFrequency);
            for (int k = 0; k < next.Length; k++)
            {
                cellData n = next[k];
                float d = c.grdHeight - n.grdHeight - slope;
                if (n == c || d <= 0) continue;
                c.grdDig -= d * rate;
                n.grdDig += d * rate;
            }
        }

        #endregion

        #region 地表

        // 新規・リセット(基準がクリアされている)なら、気候を求めて地表を目標そのものにする
        private static void SurfaceStart(cellData c)
        {
            clsCore core = c.mCore;
            // The surface is reset only while no uplift base has been recorded yet, which means
            // before the first totalBaseEnd.
            if (core.TotalBase != 0 || core.TotalBaseShift != 0) return;
            c.TemperatureCalc();
            // Uses the deeper of the current water and the sea depth, because SeaFlat may not have
            // run yet.
            SurfaceSet(c, Math.Max(c.watDepth, SeaDepth(c)), true);
        }

        /// <summary>
        /// 地表の色・材質・トッピングを目標へ寄せる(firstは目標そのもの)
        /// 色：水中は深さで浅瀬～深水、陸は湿り気で草原～沼沢、乾いて暑いほど砂漠～高地(高さ)へ
        /// 材質(岩・草・浜)：岩、雨、侵食から　トッピング(玉石・花・雪)：侵食、草地の面積、雪から
        /// </summary>
        private static void SurfaceSet(cellData c, float depth, bool first)
        {
            clsCore core = c.mCore;
            float river = core.RiverLevel * core.GroundHeight;
            // first uses 1 for every blend, which replaces the surface instead of easing toward
            // it.
            float weather = first ? 1 : core.WeatherBlend;
            if (depth > river)
            {
                // Depth is scaled by UnderwaterDepth in metres and capped, so anything deeper uses
                // the full Deep colour.
                float deep = Math.Min(1, depth / (core.UnderwaterDepth * core.GroundHeight));
                float under = first ? 1 : core.UnderwaterBlend;
                c.colSurface = ColorOperator.Lerp(c.colSurface, ColorOperator.Lerp(core.Shallow, core.Deep, deep), under);
            }
            else
            {
                // In this branch depth never exceeds river, so a positive depth means river is
                // positive and the division is defined. Rain 0.3 at half the river level gives wet
                // = 0.8. Temperature 0.5 then gives dry = 0.1.
                float wet = Math.Min(1, c.Rain + (depth > 0 ? depth / river : 0));
                float dry = Math.Max(0, Math.Min(1, c.Temperature)) * (1 - wet);
                float high = Math.Max(0, Math.Min(1, c.grdHeight));
                float desert = first ? 1 : core.DesertBlend;
                c.colSurface = ColorOperator.Lerp(c.colSurface, ColorOperator.Lerp(core.Grass, core.Swamp, wet), weather);
                c.colSurface = ColorOperator.Lerp(c.colSurface, ColorOperator.Lerp(core.Desert, core.Highland, high), desert * dry);
            }
            float eroded = Math.Max(0, -c.grdDig);
            // Weights for rock, grass and beach: rock grows with grdRock, grass with rain, and
            // beach with how far the cell has been eroded below its uplift.
            Vector3 stuff = Vector3.Normalize(new Vector3(c.grdRock * core.StuffRockPow, core.StuffGrassPow + c.Rain, eroded * core.StuffBeachPow));
            c.vecStuff = Vector3.Normalize(Vector3.Lerp(c.vecStuff, stuff, weather));
            float stone = Math.Min(1, eroded * core.ToppingStonePow);
            // Scaled by OneUnit squared, the cell area, and by the grass share of the target mix.
            float flower = Math.Min(1, core.ToppingFlowerPow * core.OneUnit * core.OneUnit * stuff.Y);
            c.vecTopping = Vector3.Lerp(c.vecTopping, new Vector3(stone, flower, Math.Min(1, c.Snow)), weather);
        }

        #endregion

        #region 水

        /// <summary>海面以下を海で満たす</summary>
        public void SeaFlat()
        {
            int F = mCore.FaceWidth;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++) Sea(Cell[x, y]);
            }
        }

        public static void SeaFlatPole(clsCore core)
        {
            Sea(core.NorthPole);
            Sea(core.SouthPole);
        }

        private static void Sea(cellData c)
        {
            c.watDepth = SeaDepth(c);
            c.watStream = new Vector2();
            c.mCore.TotalWater += c.watDepth;
        }

        // 液体基準の海面までの深さ[m]
        private static float SeaDepth(cellData c)
        {
            clsCore core = c.mCore;
            return Math.Max(0, core.SeaLevel + c.grdBase * core.GroundHeight - c.GroundHeight);
        }

        /// <summary>水と地盤の総量を記録</summary>
        public static void totalCheckStart(clsCore core)
        {
            cellData[] all = AllCells(core);
            core.TotalWaterAgo = 0;
            core.TotalDigAgo = 0;
            for (int i = 0; i < all.Length; i++)
            {
                core.TotalWaterAgo += all[i].watDepth;
                core.TotalDigAgo += all[i].grdDig;
            }
        }

        /// <summary>誤差を戻して総量を保つ(雨と乾燥の分はFlowで記録に加える)</summary>
        public static void totalCheckEnd(clsCore core)
        {
            cellData[] all = AllCells(core);
            core.TotalWaterSum = 0;
            core.TotalDigSum = 0;
            for (int i = 0; i < all.Length; i++)
            {
                core.TotalWaterSum += all[i].watDepth;
                core.TotalDigSum += all[i].grdDig;
            }
            float rate = core.TotalWaterSum > 0 ? core.TotalWaterAgo / core.TotalWaterSum : 1;
            float dig = (core.TotalDigAgo - core.TotalDigSum) / all.Length;
            for (int i = 0; i < all.Length; i++)
            {
                all[i].watDepth *= rate;
                all[i].grdDig += dig;
            }
        }

        /// <summary>雨と乾燥、水面の高い方から低い方へ流す</summary>
        public void UpdateStream()
        {
            int F = mCore.FaceWidth;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++) Flow(Cell[x, y], Next(x, y));
            }
        }

        public static void UpdateStreamPole(clsCore core)
        {
            Flow(core.NorthPole, PoleNext(core, true));
            Flow(core.SouthPole, PoleNext(core, false));
        }

        // 雨が降り、河川の水位以下(陸)は乾く　水位以下は地下水としてGroundWaterSpeedで、以上はStreamSpeedで流れる
        private static void Flow(cellData c, cellData[] next)
        {
            clsCore core = c.mCore;
            float river = core.RiverLevel * core.GroundHeight;
            // Rain comes from TemperatureCalc, last run through Wind, shifted by RainShift and
            // never negative.
            float rain = Math.Max(0, c.Rain + core.RainShift) * core.RainVolume * core.GroundHeight;
            c.watDepth += rain;
            // Only cells at or below river level dry out, losing at most their own depth.
            float dry = c.watDepth > river ? 0 : Math.Min(c.watDepth, core.DryVolume * core.GroundHeight);
            c.watDepth -= dry;
            core.TotalWaterAgo += rain - dry;
            Vector2 stream = new Vector2();
            // The current surface level drops as water leaves, so later neighbours see the lowered
            // level.
            float level = c.GroundHeight + c.watDepth;
            float rate = c.watDepth > river ? core.StreamSpeed : core.GroundWaterSpeed;
            c.watFlow = 0;
            for (int k = 0; k < next.Length; k++)
            {
                cellData n = next[k];
                float d = level - n.GroundHeight - n.watDepth;
                if (n == c || d <= 0 || c.watDepth <= 0) continue;
                // Half the difference would level both surfaces; rate scales it down. Level 10
                // against 6, with depth 3 and rate 0.5: min(3, 2) * 0.5 = 1 moves.
                float t = Math.Min(c.watDepth, d * 0.5f) * rate;
                c.watDepth -= t;
                n.watDepth += t;
                level -= t;
                c.watFlow += t;
                // Only six-neighbour cells have directions, so the poles build no stream vector.
                if (next.Length == 6) stream = Vector2.Add(stream, Vector2.Scale(NDir[k], t / core.OneUnit));
            }
            // Exponential smoothing: StreamKeep is the share of the old stream that is kept.
            c.watStream = Vector2.Add(Vector2.Scale(c.watStream, core.StreamKeep), Vector2.Scale(stream, 1 - core.StreamKeep));
        }

        /// <summary>侵食：流れと標高差で削り、低い方へ堆積　地表を目標へ寄せる</summary>
        public void UpdateDig()
        {
            int F = mCore.FaceWidth;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++)
                {
                    DigCell(Cell[x, y], Next(x, y));
                    SurfaceSet(Cell[x, y], Cell[x, y].watDepth, false);
                }
            }
        }

        public static void UpdateDigPole(clsCore core)
        {
            DigCell(core.NorthPole, PoleNext(core, true));
            DigCell(core.SouthPole, PoleNext(core, false));
            SurfaceSet(core.NorthPole, core.NorthPole.watDepth, false);
            SurfaceSet(core.SouthPole, core.SouthPole.watDepth, false);
        }

        // 堆積(掘削の正の分)はDepositionShiftで低い方へ移り、DepositionAdjustなら隣と均す
        private static void DigCell(cellData c, cellData[] next)
        {
            clsCore core = c.mCore;
            // Disabled globally through boolDig, or per cell through NO_DIG.
            if (!core.boolDig || (c.cellFlag & CELLFLAG.NO_DIG) != 0) return;
            float flow = c.watFlow / core.GroundHeight;
            // Erosion grows with outflow, normalized to height units, and EdgeErosion adds a
            // constant part even without flow. It is capped at 1.
            float e = Math.Min(1, core.Erosion * core.ErosionShift * flow + core.EdgeErosion);
            for (int k = 0; k < next.Length; k++)
            {
                cellData n = next[k];
                if (n == c || (n.cellFlag & CELLFLAG.NO_DIG) != 0) continue;
                float d = c.grdHeight - n.grdHeight;
                float m = 0;
                if (d > 0)
                {
                    // Each amount is divided by the neighbour count, so one pass moves at most
                    // half of each difference. d = 0.06 with e = 0.5 and six neighbours moves
                    // 0.0025.
                    m = d * 0.5f * e / next.Length;
                    if (c.grdDig > 0) m += Math.Min(c.grdDig, d * 0.5f) * core.DepositionShift / next.Length;
                }
                // This levelling uses dig amounts only, not heights, so it can also push deposit
                // toward a higher neighbour.
                if (core.DepositionAdjust && c.grdDig > 0 && c.grdDig > n.grdDig) m += (c.grdDig - n.grdDig) * 0.5f * core.DepositionShift / next.Length;
                c.grdDig -= m;
                n.grdDig += m;
            }
            // Rock wears down with flow and never goes below zero.
            c.grdRock = Math.Max(0, c.grdRock - core.RockErosion * flow);
            if (flow > 0) c.SetCellFlag(CELLFLAG.DIG);  // 水に削られた
        }

        /// <summary>海辺：河川の水位を超えて水のあるセルと接する所まで水面を張る</summary>
        public void WaterEdge()
        {
            int F = mCore.FaceWidth;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++) Edge(Cell[x, y], Next(x, y));
            }
        }

        public static void WaterEdgePole(clsCore core)
        {
            Edge(core.NorthPole, PoleNext(core, true));
            Edge(core.SouthPole, PoleNext(core, false));
        }

        /// <summary>
        /// A cell counts as water if it, or any neighbour, holds more than the river level. Ground
        /// 20 with neighbour surfaces 18 and 25 gives edge -2, so its dry level sits 2 m below the
        /// ground. A lone surface of 25 is capped to 0, never above the ground.
        /// </summary>
        private static void Edge(cellData c, cellData[] next)
        {
            float river = c.mCore.RiverLevel * c.mCore.GroundHeight;
            float ground = c.GroundHeight;
            float edge = float.MaxValue;
            c.boolWater = c.watDepth > river;
            for (int k = 0; k < next.Length; k++)
            {
                cellData n = next[k];
                if (n.watDepth > river) edge = Math.Min(edge, n.GroundHeight + n.watDepth - ground);
            }
            if (edge != float.MaxValue) c.boolWater = true;
            c.watEdge = edge != float.MaxValue ? Math.Min(edge, 0) : -c.mCore.GroundWater * c.mCore.GroundHeight;  // 地下水面
        }

        #endregion

        #region 大気

        public void CloudNoise(clsCore.NOISE_SET[] noise, float time)
        {
            int F = mCore.FaceWidth;
            for (int h = 0; h < F; h++)
            {
                // Negative noise is clamped to zero, so only the positive half gives cloud.
                for (int w = 0; w < F; w++) Cell[w, h].skyCloud = Math.Max(0, NoiseSum(noise, Cell[w, h].Latitude, time, true));
            }
        }

        public void CloudNoisePlane(clsCore.NOISE_SET[] noise, float time)
        {
            int F = mCore.FaceWidth;
            for (int h = 0; h < F; h++)
            {
                for (int w = 0; w < F; w++) Cell[w, h].skyCloud = Math.Max(0, NoiseSum(noise, NoisePosition(w, h), time, false));
            }
        }

        public static void CloudNoisePole(clsCore core, clsCore.NOISE_SET[] noise, float time)
        {
            core.NorthPole.skyCloud = Math.Max(0, NoiseSum(noise, core.NorthPole.Latitude, time, true));
            core.SouthPole.skyCloud = Math.Max(0, NoiseSum(noise, core.SouthPole.Latitude, time, true));
        }

        /// <summary>雲の濃さ(テクスチャ列=h、行=w)、頂点数と同じ大きさ</summary>
        public void CloudTexture(int pitch, int size, byte[] list)
        {
            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < size; j++) list[j + i * pitch] = (byte)(Math.Min(1, ConnectCell(i, j).skyCloud) * 255);
            }
        }

        /// <summary>テクスチャの解像度でノイズから雲を作る</summary>
        public void CloudTexture(clsCore.NOISE_SET[] noise, float time, int pitch, int size, byte[] list)
        {
            // Spreads size samples across 0 to F inclusive; F = 64 with size 129 gives a step of
            // 0.5 cell.
            float scale = (float)mCore.FaceWidth / (size - 1);
            for (int i = 0; i < size; i++)
            {
                for (int j = 0; j < size; j++)
                {
                    float cloud = NoiseSum(noise, NoisePosition(i * scale, j * scale), time, mCore.boolSphere);
                    list[j + i * pitch] = (byte)(Math.Max(0, cloud) * 255);
                }
            }
        }
        /// <summary>雲の濃い方から薄い方への気流と温度</summary>
        public void WindStream()
        {
            int F = mCore.FaceWidth;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++) Wind(Cell[x, y], Next(x, y));
            }
        }

        public static void WindStreamPole(clsCore core)
        {
            Wind(core.NorthPole, PoleNext(core, true));
            Wind(core.SouthPole, PoleNext(core, false));
        }

        /// <summary>
        /// Sums the neighbour directions weighted by the cloud difference, so the wind points
        /// toward thinner cloud; the poles get none. TemperatureCalc then refreshes temperature,
        /// rain and snow, which Flow and SurfaceSet read later.
        /// </summary>
        private static void Wind(cellData c, cellData[] next)
        {
            Vector2 wind = new Vector2();
            if (next.Length == 6)
            {
                for (int k = 0; k < 6; k++) wind = Vector2.Add(wind, Vector2.Scale(NDir[k], (c.skyCloud - next[k].skyCloud) / 6));
            }
            c.windStream = wind;
            c.TemperatureCalc();
        }

        #endregion
    }
}
