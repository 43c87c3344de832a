/*
 * Keeps the current transform, its inverse, the accumulated scale and a mirror sign. Every push
 * saves all four, and Pop restores them, so nested frames unwind in order.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;

namespace Planet.ALife
{
    /// <summary>レディ描画の行列スタック</summary>
    public class StackMatrix
    {
        public Matrix Top = Matrix.Identity;
        public Matrix TopInvert = Matrix.Identity;
        public Vector3 TopScale = new Vector3(1, 1, 1);
        /// <summary>
        /// Starts at 1 and becomes the product of every rev pushed through PushDraw; Clear resets
        /// it.
        /// </summary>
        private int mTopRev = 1;        // 鏡像の符号

        private struct Frame
        {
            public Matrix Top, TopInvert;
            public Vector3 TopScale;
            public int Rev;
        }
        private Stack<Frame> mStack = new Stack<Frame>();

        private void Push(Matrix m, Vector3 scale, int rev)
        {
            Frame f;
            f.Top = Top;
            f.TopInvert = TopInvert;
            f.TopScale = TopScale;
            f.Rev = mTopRev;
            mStack.Push(f);
            Top = m;
            TopInvert = Matrix.Invert(m);
            TopScale = scale;
            mTopRev = rev;
        }

        public void Clear(Matrix m)
        {
            mStack.Clear();
            Top = m;
            TopInvert = Matrix.Invert(m);
            TopScale = new Vector3(1, 1, 1);
            mTopRev = 1;
        }

        public void Pop()
        {
            // Popping an empty stack leaves the top unchanged.
            if (mStack.Count == 0) return;
            Frame f = mStack.Pop();
            Top = f.Top;
            TopInvert = f.TopInvert;
            TopScale = f.TopScale;
            mTopRev = f.Rev;
        }

        // 切り離し、枝刈りの独立した座標系
        public void PushSeparator(Matrix m)
        {
            // Replaces the top instead of multiplying into it, while keeping the scale and sign.
            Push(m, TopScale, mTopRev);
        }

        // 描画時（revは鏡像の符号）
        public void PushDraw(Matrix m, int rev)
        {
            // m applies before the parent top under row vectors. rev multiplies in, so two mirrors
            // cancel: 1 × -1 × -1 = 1.
            Push(Matrix.Multiply(m, Top), TopScale, mTopRev * rev);
        }

        // コマンド作成時（scaleは累積する大きさ）
        public void PushCmd(Matrix m, Vector3 scale)
        {
            // Scale accumulates per axis: a top of (2, 1, 1) with scale (0.5, 3, 1) gives (1, 3,
            // 1).
            Push(Matrix.Multiply(m, Top), MultiplyTopScale(scale), mTopRev);
        }

        public int MultiplyTopRev(int rev)
        {
            return rev * mTopRev;
        }

        public Vector3 MultiplyTopScale(Vector3 scale)
        {
            return new Vector3(scale.X * TopScale.X, scale.Y * TopScale.Y, scale.Z * TopScale.Z);
        }
    }
}
