using System;
using Microsoft.DirectX;

namespace Planet.ALife
{
    /// <summary>レディ描画の行列スタック</summary>
    public class StackMatrix
    {
        public Matrix Top;
        public Matrix TopInvert;
        public Vector3 TopScale;

        public void Clear(Matrix m) { throw new NotImplementedException(); }
        public void Pop() { throw new NotImplementedException(); }
        public void PushSeparator(Matrix m) { throw new NotImplementedException(); }
        public void PushDraw(Matrix m, int rev) { throw new NotImplementedException(); }
        public void PushCmd(Matrix m, Vector3 scale) { throw new NotImplementedException(); }
        public int MultiplyTopRev(int rev) { throw new NotImplementedException(); }
        public Vector3 MultiplyTopScale(Vector3 scale) { throw new NotImplementedException(); }
    }
}
