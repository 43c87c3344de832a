using System;
using System.Drawing;
using Microsoft.DirectX;

namespace Planet.ALife
{
    /// <summary>SpherePack のフラグ</summary>
    [Flags]
    public enum SpherePackFlag
    {
        SPF_SUPERSPHERE = 1,
        SPF_ROOT_TREE = 2,
        SPF_LEAF_TREE = 4,
        SPF_ROOTNODE = 8,
        SPF_RECOMPUTE = 16,
        SPF_INTEGRATE = 32,
    }

    /// <summary>視界判定の結果</summary>
    public enum ViewState { VS_INSIDE, VS_PARTIAL, VS_OUTSIDE }

    /// <summary>スフィアツリーの管理</summary>
    public class SpherePackFactory
    {
        public delegate void RayCallbackHandler(SpherePack pack);
        public delegate void RangeCallbackHandler(SpherePack pack, Vector3 direction, float distance);
        public delegate void DrawCallbackHandler(SpherePack pack);
        public delegate void DrawCircleHandler(float x, float y, float r, Color color);
        public event RayCallbackHandler RayCallbackEvent;
        public event RangeCallbackHandler RangeCallbackEvent;
        public event DrawCallbackHandler DrawCallbackEvent;
        public event DrawCircleHandler DrawCircleEvent;
        public bool boolSphereDemo;
        public float MaxRootSize, MaxLeafSize, SuperSphereGravy;

        public SpherePackFactory(float rootSize, float leafSize, float gravy) { throw new NotImplementedException(); }
        public void Process() { throw new NotImplementedException(); }
        public void AddSphere(SpherePack pack) { throw new NotImplementedException(); }
        public void AddIntegrate(SpherePack pack) { throw new NotImplementedException(); }
        public void AddRecompute(SpherePack pack) { throw new NotImplementedException(); }
        public void Remove(SpherePack pack) { throw new NotImplementedException(); }
        public void AllRender() { throw new NotImplementedException(); }
        public void FrustumTest(Frustum f) { throw new NotImplementedException(); }
        public void RayTrace(Vector3 p1, Vector3 p2) { throw new NotImplementedException(); }
        public void RangeTest(Vector3 center, float radius) { throw new NotImplementedException(); }
        public void ViewTest(clsClip clip) { throw new NotImplementedException(); }
        public void DrawCallback(SpherePack pack) { DrawCallbackEvent?.Invoke(pack); }
        public void DrawCircle(float x, float y, float r, Color c) { DrawCircleEvent?.Invoke(x, y, r, c); }
        public void RayCallback(SpherePack pack) { RayCallbackEvent?.Invoke(pack); }
        public void RangeCallback(SpherePack pack, Vector3 dir, float dist) { RangeCallbackEvent?.Invoke(pack, dir, dist); }
    }
}
