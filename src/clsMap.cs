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
        public enum WAY { NONE, LEFT, RIGHT, UP, DOWN }
        public enum LEVEL { LEVEL_0, LEVEL_1, LEVEL_2, LEVEL_3 }
        [Flags] public enum CELLFLAG { NONE = 0, DIG = 1, NO_DIG = 2 }

        public struct TILE_INFO
        {
            public bool[] VisibleLD, VisibleRU; public LEVEL[] DetailLevel;
            public Vector3 Center, CenterLD, CenterRU, NormalLD, NormalRU;
            public float RadiusLD, RadiusRU, SideCheckLD, SideCheckRU, MaxLD, MaxRU, MinLD, MinRU;
        }

        public class cellData
        {
            public float GroundHeight, WaterHeight, WaterVolume, GroundRockHeight, grdRockHeight, grdRock, grdBase, grdDig, skyCloud, watDepth, Dig, Rock, Temperature, Rain, Snow;
            public int intFlower; public bool boolWater; public CELLFLAG cellFlag;
            public Vector3 GroundNormal, Latitude, vecStuff, vecTopping, vecStoneColor, vecFlower;
            public Vector2 watStream, windStream;
            public ColorValue colSurface, StoneColor;
            public void SetCellFlag(CELLFLAG f) { throw new NotImplementedException(); }
            public void ClearCellFlag(CELLFLAG f) { throw new NotImplementedException(); }
            public void TemperatureCalc() { throw new NotImplementedException(); }
            public float GroundRockSet(float h) { throw new NotImplementedException(); }
            public void FileOpen(BinaryReader r) { throw new NotImplementedException(); }
            public void FileSave(BinaryWriter w) { throw new NotImplementedException(); }
            public static void ValueSet(clsCore core) { throw new NotImplementedException(); }
        }

        public int MapNo; public cellData[,] Cell; public TILE_INFO[,] GTile, WTile;
        public clsMap LeftMap, RightMap, UpMap, DownMap; public WAY LeftWay, RightWay, UpWay, DownWay;
        public Vector3 topLeftDown, topRightUp;

        public clsMap(clsCore core, int no, Matrix mtxLeftDown, Matrix mtxRightUp) { throw new NotImplementedException(); }
        public Matrix mtxTile(bool leftDown) { throw new NotImplementedException(); }
        public void SetTileMatrix(Matrix mtxLeftDown, Matrix mtxRightUp) { throw new NotImplementedException(); }
        public void ConnectSet(WAY myWay, clsMap other, WAY otherWay, bool loop) { throw new NotImplementedException(); }
        public cellData ConnectCell(int x, int y) { throw new NotImplementedException(); }
        public LEVEL GroundTileLevel(int w, int h, int shiftNo) { throw new NotImplementedException(); }
        public LEVEL WaterTileLevel(int w, int h, int shiftNo) { throw new NotImplementedException(); }
        public void CellTileCenterSet(ref TILE_INFO tile, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, bool leftDown) { throw new NotImplementedException(); }
        public void CalHeight(ref float groundHeight, ref float waterHeight, float x, float y) { throw new NotImplementedException(); }
        public void CalHeightNormal(ref clsPosition pos) { throw new NotImplementedException(); }
        public Vector3 GetNormal(Location loc, Matrix posMatrixInv) { throw new NotImplementedException(); }
        public void FileOpen(BinaryReader r) { throw new NotImplementedException(); }
        public void FileSave(BinaryWriter w) { throw new NotImplementedException(); }
        public void HeightNoise(clsCore.NOISE_SET[] noise, float time) { throw new NotImplementedException(); }
        public void HeightNoisePlane(clsCore.NOISE_SET[] noise, float time) { throw new NotImplementedException(); }
        public static void HeightNoisePole(clsCore core, clsCore.NOISE_SET[] noise, float time) { throw new NotImplementedException(); }
        public void CloudNoise(clsCore.NOISE_SET[] noise, float time) { throw new NotImplementedException(); }
        public void CloudNoisePlane(clsCore.NOISE_SET[] noise, float time) { throw new NotImplementedException(); }
        public static void CloudNoisePole(clsCore core, clsCore.NOISE_SET[] noise, float time) { throw new NotImplementedException(); }
        public void CloudTexture(int pitch, int size, byte[] list) { throw new NotImplementedException(); }
        public void CloudTexture(clsCore.NOISE_SET[] noise, float time, int pitch, int size, byte[] list) { throw new NotImplementedException(); }
        public void GroundNormal() { throw new NotImplementedException(); }
        public static void GroundNormalPole(clsCore core) { throw new NotImplementedException(); }
        public void Landslide(float slope) { throw new NotImplementedException(); }
        public static void LandslidePole(clsCore core, float slope) { throw new NotImplementedException(); }
        public void SeaFlat() { throw new NotImplementedException(); }
        public static void SeaFlatPole(clsCore core) { throw new NotImplementedException(); }
        public void UpdateStream() { throw new NotImplementedException(); }
        public static void UpdateStreamPole(clsCore core) { throw new NotImplementedException(); }
        public void UpdateDig() { throw new NotImplementedException(); }
        public static void UpdateDigPole(clsCore core) { throw new NotImplementedException(); }
        public void WaterEdge() { throw new NotImplementedException(); }
        public static void WaterEdgePole(clsCore core) { throw new NotImplementedException(); }
        public void WindStream() { throw new NotImplementedException(); }
        public static void WindStreamPole(clsCore core) { throw new NotImplementedException(); }
        public static void totalBaseStart(clsCore core) { throw new NotImplementedException(); }
        public static void totalBaseEnd(clsCore core) { throw new NotImplementedException(); }
        public static void totalCheckStart(clsCore core) { throw new NotImplementedException(); }
        public static void totalCheckEnd(clsCore core) { throw new NotImplementedException(); }
    }
}
