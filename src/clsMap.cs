using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Planet.ALife;

namespace Planet
{
    /// <summary>惑星の菱形１枚分の地形・水・雲のマップ</summary>
    public class clsMap
    {
        public enum WAY { NONE, LEFT, RIGHT, UP, DOWN }
        public enum LEVEL { LEVEL_0, LEVEL_1, LEVEL_2, LEVEL_3 }
        [Flags] public enum CELLFLAG { NONE = 0, DIG = 1, NO_DIG = 2 }

        public struct TILE_INFO
        {
            public bool[] VisibleLD, VisibleRU; public LEVEL[] DetailLevel;
            public Vector3 Center, CenterLD, CenterRU, NormalLD, NormalRU;
            public float RadiusLD, RadiusRU, SideCheckLD, SideCheckRU, MaxLD, MaxRU, MinLD, MinRU;
        }

        /// <summary>
        /// セル１つ分のデータ
        /// grd～は標高で正規化した値、大文字の高さは[m]
        /// </summary>
        public class cellData
        {
            private static clsCore sCore;
            internal clsCore mCore = sCore;  // 作成時の惑星

            internal float grdNoise;  // 隆起(ノイズ)
            public float grdDig;  // 掘削・堆積
            public float grdRock;  // 岩の大きさ
            public float grdRockHeight;  // 地面＋岩
            public float grdBase;  // 液体基準
            public float watDepth;  // 水深[m]
            internal float watEdge;  // 水の無いセルの水面(地面から)[m]
            internal float watFlow;  // 今回流れ出た水[m]
            public bool boolWater;
            public float skyCloud;
            public float Temperature, Rain, Snow;
            public int intFlower;
            public CELLFLAG cellFlag;
            public Vector3 GroundNormal = new Vector3(0, 1, 0);
            public Vector3 Latitude;
            public Vector3 vecStuff = new Vector3(0, 1, 0);  // 岩・草・浜
            public Vector3 vecTopping;  // 玉石・花・雪
            public Vector3 vecStoneColor = new Vector3(0.5f, 0.5f, 0.5f);
            public Vector2 watStream, windStream;
            public ColorValue colSurface = new ColorValue(1f, 1f, 1f);

            /// <summary>以後作るセルの惑星</summary>
            public static void ValueSet(clsCore core) { sCore = core; }

            internal float grdHeight { get { return grdNoise + grdDig; } }
            public float GroundHeight
            {
                get { return grdHeight * mCore.GroundHeight; }
                set { grdDig = value / mCore.GroundHeight - grdNoise; }
            }
            public float WaterHeight { get { return GroundHeight + (watDepth > 0 ? watDepth : watEdge); } }
            public float WaterVolume
            {
                get { return watDepth; }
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
                set { grdDig = value / mCore.GroundHeight; SetCellFlag(CELLFLAG.DIG); }
            }
            public Vector3 vecFlower { get { return mCore.FlowerColor[intFlower]; } }
            public ColorValue StoneColor { get { return new ColorValue(vecStoneColor.X, vecStoneColor.Y, vecStoneColor.Z); } }

            public void SetCellFlag(CELLFLAG f) { cellFlag |= f; }
            public void ClearCellFlag(CELLFLAG f) { cellFlag &= ~f; }

            /// <summary>岩を乗せた高さ[m]</summary>
            public float GroundRockSet(float h)
            {
                grdRockHeight = grdHeight + h;
                return GroundRockHeight;
            }

            /// <summary>緯度・季節・標高から温度、雲から雨と雪</summary>
            public void TemperatureCalc()
            {
                float season = (float)Math.Sin(mCore.SumMonth * Math.PI / 6);
                Temperature = mCore.TemperaturePow * (1 - 2 * Math.Abs(Latitude.Y)) + mCore.TemperatureSolarHeat
                    + mCore.TemperatureSeason * Latitude.Y * season
                    - mCore.TemperatureHighCold * Math.Max(0, GroundHeight) / mCore.PlanetRadius;
                float fall = Math.Max(0, skyCloud - 0.5f) * 2;
                Rain = Temperature > 0 ? fall : 0;
                Snow = fall - Rain;
            }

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

            public void FileSave(BinaryWriter w)
            {
                w.Write(grdDig);
                w.Write(grdRock);
                w.Write(grdBase);
                w.Write(watDepth);
                w.Write(watStream.X); w.Write(watStream.Y);
                w.Write(colSurface.Red); w.Write(colSurface.Green); w.Write(colSurface.Blue); w.Write(colSurface.Alpha);
                w.Write(vecStuff.X); w.Write(vecStuff.Y); w.Write(vecStuff.Z);
                w.Write(vecTopping.X); w.Write(vecTopping.Y); w.Write(vecTopping.Z);
                w.Write(vecStoneColor.X); w.Write(vecStoneColor.Y); w.Write(vecStoneColor.Z);
                w.Write(intFlower);
                w.Write(skyCloud);
                w.Write((int)cellFlag);
            }
        }

        public int MapNo; public cellData[,] Cell; public TILE_INFO[,] GTile, WTile;
        public clsMap LeftMap, RightMap, UpMap, DownMap; public WAY LeftWay, RightWay, UpWay, DownWay;
        public Vector3 topLeftDown, topRightUp;

        private clsCore mCore;
        private Matrix mLD, mRU;
        private bool[] mLoop = new bool[5];  // WAY毎のループ接続

        // 隣接６方向(左,左上,上,右,右下,下)と面座標での向き
        private static readonly int[] NX = { -1, -1, 0, 1, 1, 0 };
        private static readonly int[] NY = { 0, -1, -1, 0, 1, 1 };
        private static readonly Vector2[] NDir = { new Vector2(-1, 0), new Vector2(-0.5f, -0.8660254f), new Vector2(0.5f, -0.8660254f),
                                                   new Vector2(1, 0), new Vector2(0.5f, 0.8660254f), new Vector2(-0.5f, 0.8660254f) };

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
                    if (!core.boolSphere) c.Latitude = Vector3.TransformNormal(new Vector3(0, 1, 0), mLD);
                    else if (w > h) c.Latitude = Vector3.TransformNormal(core.getSwelling(F - w, F - h), mRU);
                    else c.Latitude = Vector3.TransformNormal(core.getSwelling(w, h), mLD);
                    c.Latitude.Normalize();
                    c.watEdge = -core.GroundWater * core.GroundHeight;
                    Cell[w, h] = c;
                }
            }
        }

        public Matrix mtxTile(bool leftDown) { return leftDown ? mLD : mRU; }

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
            int T = mCore.TileCount, n = mCore.loopNum;
            if (tile == null) tile = new TILE_INFO[T, T];
            for (int i = 0; i < T; i++)
            {
                for (int j = 0; j < T; j++)
                {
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
            int F = mCore.FaceWidth, t;
            pole = null;
            if (x >= F)
            {
                t = x;
                if (RightWay == WAY.NONE) { x = F - 1; return null; }
                if (RightWay == WAY.LEFT) x -= F;
                else
                {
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
                    y = t - x; x = t - F;
                    if (x == 0 && y == F) pole = mCore.SouthPole;
                }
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
            int F = mCore.FaceWidth, shift = 0;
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
            int F = mCore.FaceWidth, x = w * 8 + 4, y = h * 8 + 4;
            clsMap map = this;
            while (x < 0 || y < 0 || x >= F || y >= F)
            {
                cellData pole;
                map = map.Step(ref x, ref y, ref shiftNo, out pole);
                if (map == null) return LEVEL.LEVEL_3;
            }
            return (water ? map.WTile : map.GTile)[x / 8, y / 8].DetailLevel[shiftNo];
        }

        /// <summary>タイル半分の中心・内向き法線・半径</summary>
        public void CellTileCenterSet(ref TILE_INFO tile, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, bool leftDown)
        {
            Vector3 a = leftDown ? v2 : v1, b = leftDown ? v3 : v0, c = leftDown ? v0 : v3;
            Vector3 center = Vector3.Scale(a + b + c, 1 / 3f);
            Vector3 normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
            if (Vector3.Dot(normal, mCore.boolSphere ? center : new Vector3(0, 1, 0)) > 0) normal = -normal;
            float radius = 0;
            foreach (Vector3 v in new Vector3[] { v0, v1, v2, v3 }) radius = Math.Max(radius, (v - center).Length());
            if (leftDown)
            {
                tile.CenterLD = center; tile.NormalLD = normal; tile.RadiusLD = radius;
            }
            else
            {
                tile.CenterRU = center; tile.NormalRU = normal; tile.RadiusRU = radius;
            }
        }

        /// <summary>地面と水面の高さ[m]（x,yは0～1、三角形で補間）</summary>
        public void CalHeight(ref float groundHeight, ref float waterHeight, float x, float y)
        {
            float fx = x * mCore.FaceWidth, fy = y * mCore.FaceWidth;
            int i = (int)Math.Floor(fx), j = (int)Math.Floor(fy);
            float u = fx - i, v = fy - j;
            cellData c0 = ConnectCell(i, j), c1 = u >= v ? ConnectCell(i + 1, j) : ConnectCell(i, j + 1), c2 = ConnectCell(i + 1, j + 1);
            float a = Math.Max(u, v), b = Math.Min(u, v);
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
            int F = mCore.FaceWidth, w = (int)Math.Round(loc.X * F), h = (int)Math.Round(loc.Y * F);
            Vector3 n = ConnectCell(w, h).GroundNormal;
            if (w > h)
            {
                n = new Vector3(-n.X, n.Y, -n.Z);
                if (mCore.boolSphere) n = Vector3.TransformNormal(n, mCore.matSwelling[F - w, F - h]);
                n = Vector3.TransformNormal(n, mRU);
            }
            else
            {
                if (mCore.boolSphere) n = Vector3.TransformNormal(n, mCore.matSwelling[w, h]);
                n = Vector3.TransformNormal(n, mLD);
            }
            return Vector3.Normalize(Vector3.TransformNormal(n, posMatrixInv));
        }

        public void FileOpen(BinaryReader r)
        {
            foreach (cellData c in Cell) c.FileOpen(r);
        }

        public void FileSave(BinaryWriter w)
        {
            foreach (cellData c in Cell) c.FileSave(w);
        }

        #region セル処理の共通部

        private cellData[] Next(int x, int y)
        {
            cellData[] next = new cellData[6];
            for (int k = 0; k < 6; k++) next[k] = ConnectCell(x + NX[k], y + NY[k]);
            return next;
        }

        // すべてのセルを隣接セルとともに処理
        private void Each(Action<cellData, cellData[]> f)
        {
            int F = mCore.FaceWidth;
            for (int y = 0; y < F; y++)
            {
                for (int x = 0; x < F; x++) f(Cell[x, y], Next(x, y));
            }
        }

        // 両極を周囲５セルとともに処理
        private static void Poles(clsCore core, Action<cellData, cellData[]> f)
        {
            int F = core.FaceWidth;
            cellData[] north = new cellData[5], south = new cellData[5];
            for (int i = 0; i < 5; i++)
            {
                north[i] = core.Map[i * 2 + 1].Cell[F - 1, 0];
                south[i] = core.Map[i * 2].Cell[0, F - 1];
            }
            f(core.NorthPole, north);
            f(core.SouthPole, south);
        }

        private static IEnumerable<cellData> AllCells(clsCore core)
        {
            foreach (clsMap map in core.Map)
            {
                foreach (cellData c in map.Cell) yield return c;
            }
            if (core.boolSphere)
            {
                yield return core.NorthPole;
                yield return core.SouthPole;
            }
        }

        // 位置 (球:単位方向、平面:全体を0～1とした座標)
        private Vector3 NoisePosition(float w, float h)
        {
            int F = mCore.FaceWidth;
            if (mCore.boolSphere)
            {
                if (w > h) return Vector3.TransformNormal(Lib.sphereMath.Swelling(1 - w / F, 1 - h / F), mRU);
                return Vector3.TransformNormal(Lib.sphereMath.Swelling(w / F, h / F), mLD);
            }
            float gx = MapNo % mCore.PlaneSizeX * F + w, gz = MapNo / mCore.PlaneSizeX * F + h;
            return new Vector3((gx - 0.5f * gz) / (mCore.PlaneSizeX * F), gz / (mCore.PlaneSizeZ * F), 0);
        }

        // オクターブの合成 -1～1 (平面は周期bmX,bmYでループ)
        private static float NoiseSum(clsCore.NOISE_SET[] noise, Vector3 p, float time, bool sphere)
        {
            float sum = 0, pow = 0;
            foreach (clsCore.NOISE_SET n in noise)
            {
                if (n.Noise == null || n.Pow == 0) continue;
                float bx = n.Noise.bmX, by = n.Noise.bmY;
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

        public static void totalBaseStart(clsCore core)
        {
            core.TotalBaseSum = 0;
        }

        /// <summary>平均の隆起を最初の基準に保つ</summary>
        public static void totalBaseEnd(clsCore core)
        {
            int count = 0;
            foreach (cellData c in AllCells(core)) count++;
            float average = core.TotalBaseSum / count;
            if (core.TotalBase == 0 && core.TotalBaseShift == 0) core.TotalBase = average;
            core.TotalBaseShift = core.TotalBase - average;
            foreach (cellData c in AllCells(core)) c.grdNoise = Math.Max(-1, Math.Min(1, c.grdNoise + core.TotalBaseShift));
        }

        public void HeightNoise(clsCore.NOISE_SET[] noise, float time)
        {
            foreach (cellData c in Cell)
            {
                c.grdNoise = NoiseSum(noise, c.Latitude, time, true);
                mCore.TotalBaseSum += c.grdNoise;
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
                }
            }
        }

        public static void HeightNoisePole(clsCore core, clsCore.NOISE_SET[] noise, float time)
        {
            foreach (cellData c in new cellData[] { core.NorthPole, core.SouthPole })
            {
                c.grdNoise = NoiseSum(noise, c.Latitude, time, true);
                core.TotalBaseSum += c.grdNoise;
            }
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
            Poles(core, (c, next) =>
            {
                c.GroundNormal = new Vector3(0, 1, 0);
                c.grdRockHeight = c.grdHeight + c.grdRock;
            });
        }

        /// <summary>岩石崩れ：slopeより急な差を隣へ崩す</summary>
        public void Landslide(float slope)
        {
            Each((c, next) => Slide(c, next, slope));
        }

        public static void LandslidePole(clsCore core, float slope)
        {
            Poles(core, (c, next) => Slide(c, next, slope));
        }

        private static void Slide(cellData c, cellData[] next, float slope)
        {
            foreach (cellData n in next)
            {
                float d = c.grdHeight - n.grdHeight - slope;
                if (n == c || d <= 0) continue;
                float m = d * 0.5f * Math.Min(1, c.mCore.SlideRockContent);
                c.grdDig -= m;
                n.grdDig += m;
            }
        }

        #endregion

        #region 水

        /// <summary>海面以下を海で満たす</summary>
        public void SeaFlat()
        {
            foreach (cellData c in Cell) Sea(c);
        }

        public static void SeaFlatPole(clsCore core)
        {
            Sea(core.NorthPole);
            Sea(core.SouthPole);
        }

        private static void Sea(cellData c)
        {
            clsCore core = c.mCore;
            c.watDepth = Math.Max(0, core.SeaLevel + c.grdBase * core.GroundHeight - c.GroundHeight);
            c.watStream = new Vector2();
            core.TotalWater += c.watDepth;
        }

        /// <summary>水と地盤の総量を記録</summary>
        public static void totalCheckStart(clsCore core)
        {
            core.TotalWaterAgo = 0;
            core.TotalDigAgo = 0;
            foreach (cellData c in AllCells(core))
            {
                core.TotalWaterAgo += c.watDepth;
                core.TotalDigAgo += c.grdDig;
            }
        }

        /// <summary>誤差を戻して総量を保つ</summary>
        public static void totalCheckEnd(clsCore core)
        {
            int count = 0;
            core.TotalWaterSum = 0;
            core.TotalDigSum = 0;
            foreach (cellData c in AllCells(core))
            {
                core.TotalWaterSum += c.watDepth;
                core.TotalDigSum += c.grdDig;
                count++;
            }
            float rate = core.TotalWaterSum > 0 ? core.TotalWaterAgo / core.TotalWaterSum : 1;
            float dig = (core.TotalDigAgo - core.TotalDigSum) / count;
            foreach (cellData c in AllCells(core))
            {
                c.watDepth *= rate;
                c.grdDig += dig;
            }
        }

        /// <summary>水面の高い方から低い方へ流す</summary>
        public void UpdateStream()
        {
            Each(Flow);
        }

        public static void UpdateStreamPole(clsCore core)
        {
            Poles(core, Flow);
        }

        private static void Flow(cellData c, cellData[] next)
        {
            clsCore core = c.mCore;
            Vector2 stream = new Vector2();
            float level = c.GroundHeight + c.watDepth, rate = core.StreamSpeed;
            c.watFlow = 0;
            for (int k = 0; k < next.Length; k++)
            {
                cellData n = next[k];
                float d = level - n.GroundHeight - n.watDepth;
                if (n == c || d <= 0 || c.watDepth <= 0) continue;
                float t = Math.Min(c.watDepth, d * 0.5f) * rate;
                c.watDepth -= t;
                n.watDepth += t;
                level -= t;
                c.watFlow += t;
                if (next.Length == 6) stream = Vector2.Add(stream, Vector2.Scale(NDir[k], t / core.OneUnit));
            }
            c.watStream = Vector2.Add(Vector2.Scale(c.watStream, core.StreamKeep), Vector2.Scale(stream, 1 - core.StreamKeep));
        }

        /// <summary>侵食：流れと標高差で削り、低い方へ堆積</summary>
        public void UpdateDig()
        {
            Each(DigCell);
        }

        public static void UpdateDigPole(clsCore core)
        {
            Poles(core, DigCell);
        }

        private static void DigCell(cellData c, cellData[] next)
        {
            clsCore core = c.mCore;
            if (!core.boolDig || (c.cellFlag & CELLFLAG.NO_DIG) != 0) return;
            float flow = c.watFlow / core.GroundHeight;
            float e = Math.Min(1, core.Erosion * core.ErosionShift * flow + core.EdgeErosion);
            foreach (cellData n in next)
            {
                float d = c.grdHeight - n.grdHeight;
                if (n == c || d <= 0 || (n.cellFlag & CELLFLAG.NO_DIG) != 0) continue;
                float m = d * 0.5f * e / next.Length;
                c.grdDig -= m;
                n.grdDig += m;
            }
            c.grdRock = Math.Max(0, c.grdRock - core.RockErosion * flow);
            if (flow > 0) c.SetCellFlag(CELLFLAG.DIG);  // 水に削られた
        }

        /// <summary>海辺：水のあるセルと接する所まで水面を張る</summary>
        public void WaterEdge()
        {
            Each(Edge);
        }

        public static void WaterEdgePole(clsCore core)
        {
            Poles(core, Edge);
        }

        private static void Edge(cellData c, cellData[] next)
        {
            float ground = c.GroundHeight, edge = float.MaxValue;
            c.boolWater = c.watDepth > 0;
            foreach (cellData n in next)
            {
                if (n.watDepth > 0) edge = Math.Min(edge, n.GroundHeight + n.watDepth - ground);
            }
            if (edge != float.MaxValue) c.boolWater = true;
            c.watEdge = edge != float.MaxValue ? Math.Min(edge, 0) : -c.mCore.GroundWater * c.mCore.GroundHeight;  // 地下水面
        }

        #endregion

        #region 大気

        public void CloudNoise(clsCore.NOISE_SET[] noise, float time)
        {
            foreach (cellData c in Cell) c.skyCloud = Math.Max(0, NoiseSum(noise, c.Latitude, time, true));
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
            Each(Wind);
        }

        public static void WindStreamPole(clsCore core)
        {
            Poles(core, Wind);
        }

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
