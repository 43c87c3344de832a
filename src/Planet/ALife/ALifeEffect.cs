using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    /// <summary>命の描画シェーダー</summary>
    public class ALifeEffect
    {
        public enum Technique { None, Mark, Blend, Weight, WeightWPF, SwimBlend2, SwimBlend2WPF, SwimBlend4, SwimBlend4WPF }
        public struct weightIndex { public byte Index0, Index1, Index2, Index3; }
        public struct VertexWeight2 { public Vector3 v, n; public float Tu, Tv, weight0; }
        public struct SwimWeight2 { public float Tu, Tv, Fw, weight0; public weightIndex weight; }
        public struct SwimWeight4 { public float Tu, Tv, Fw, weight0, weight1, weight2; public weightIndex weight; }
        public struct LifeBlend { public float Tu, Tv; }
        public struct IndexSet { public IndexBuffer Index, IndexRev; public int VertexNum; public int[] IndexStart, IndexNum; }
        public struct TapeIndexSet { public IndexBuffer Index, IndexRev; public int VertexNum, IndexNum; }

        public Device Device; public Effect Effect; public Pool PoolMode;
        public Format DXTextureFormat, DXTextureAlphaFormat; public bool boolTrueSoftwareVertex; public bool AlphaBlendEnable;
        public EffectHandle LightDirection, LightDiffuse, LightAmbient, Fogend, Fogrange, MorphPow, NettedRayScale, NettedRaySurface, FlutP, FlutXR, FlutXP, FlutXN, FlutYR, FlutYP, FlutYN;
        public Vector3 vctLightDirection; public ColorValue colLightDiffuse; public Matrix World; public Matrix[] mtxSwim;
        public VertexBuffer BoxBuffer; public IndexBuffer BoxIndex;
        public IndexSet[,] PassIndex; public TapeIndexSet[,] TapeIndex;

        public ALifeEffect(Device device, clsWPFDx wpf) { throw new NotImplementedException(); }
        public static void LevelSet(ladyGraphicsPanel.DrawType type, float distanceY, int level, out float step, out int zi, out int xi, out int notch) { throw new NotImplementedException(); }
        public void SetTechnique(Technique t) { throw new NotImplementedException(); }
        public void SetTransform(Matrix w, Matrix v, Matrix p) { throw new NotImplementedException(); }
        public void SetViewProjection(Matrix v, Matrix p) { throw new NotImplementedException(); }
        public void SetWorld(Matrix w) { throw new NotImplementedException(); }
        public void SetWorldMatrixArray(Matrix[] m, Matrix world) { throw new NotImplementedException(); }
        public void SetWeightdMatrix(Matrix w1, Matrix w2) { throw new NotImplementedException(); }
        public void SetWeightEnable(bool b) { throw new NotImplementedException(); }
        public void SetAlphaBlend(bool b) { throw new NotImplementedException(); }
        public void SetWaterColorBlend(bool b) { throw new NotImplementedException(); }
        public void SetWaterColor(ColorValue c) { throw new NotImplementedException(); }
        public void SetNettedRayPow(float p) { throw new NotImplementedException(); }
        public void SetMaterialAmbient(ColorValue c) { throw new NotImplementedException(); }
        public void SetMaterialDiffuse(ColorValue c) { throw new NotImplementedException(); }
        public void SetMaterialEmissive(ColorValue c) { throw new NotImplementedException(); }
        public void SetMaterialSpecular(ColorValue c) { throw new NotImplementedException(); }
        public void SetMaterialShininess(int s) { throw new NotImplementedException(); }
        public void SetSpecularEnable(bool b) { throw new NotImplementedException(); }
        public void SetTextureUse(bool b) { throw new NotImplementedException(); }
        public void SetSurfaceTexture(Texture t) { throw new NotImplementedException(); }
    }
}
