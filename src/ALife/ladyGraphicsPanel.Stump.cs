/*
 * Builds the vertex rings for a rod-shaped mesh, such as a stem or tail, and queues it for
 * drawing. cmdStump first calls PassDistance, which fills the PassCommand and sets up a Hermite
 * curve from the origin to the rotated, scaled length. For each detail level from 4 down to
 * Base.Level, it sweeps a scaled, rotated unit circle along that curve and writes rings into a
 * block of DrawCmd.verts. It then accumulates and normalizes normals and sets texture coordinates.
 * ThetaCal keeps each ring's start angle tied to a parallel-transported frame. Fold deformation
 * and the frame and angle state are shared through fields and Base, and ResetFold clears the fold
 * orders at the end.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    public partial class ladyGraphicsPanel
    {
        #region Command

        /// <summary>
        /// 茎、しっぽ等の棒状形状を描画する。
        /// </summary>
        // <param name="cmd">引き渡し用の引数クラスのインスタンス。</param>
        // <param name="DistanceY">素の基本長さ</param>
        // <param name="Tension">成形後の孫座標の伸長</param>
        // <param name="TwoSides">成形後の描画面出力指示,０：表面のみ,１：裏面のみ,２：両側</param>
        // <param name="Texflag">テクスチャセット指示</param>
        // <param name="Spiral">螺旋状態を親に伝達するか。</param>
        // <param name="Point">通った経路。</param>
        protected bool cmdStump(
            PassCommand cmd, float DistanceY, float Tension
            , int TwoSides, int Texflag, int Spiral, Vector3[] Point
        ) {
            //パラメータ修正
            if (Tension < 0f) Tension = 0f;
            else if (2f < Tension) Tension = 2f;

            //位置姿勢作業座標の特定と退避指示
            Vector3 VecStart, VecEnd, Distance, BScale, LScale;
            // Filled by PassDistance, together with the start and end tangents and both scales, so
            // the curve and the scales are fixed before any level is built.
            clsHermite Hermite;
            PassDistance(
                cmd, out Distance, out VecStart, out VecEnd, out BScale, out LScale, out Hermite
                , DistanceY, Tension, TwoSides, Texflag, -1f
            );

            //座標変形作業変数(構造体宣言簡略化のため事前宣言)
            int i, VertSum;
            // These are assigned inside the level loop. Setting them here only satisfies definite
            // assignment for the later uses.
            float tStep = 0f;
            int VertU = 0;
            int VertV = 0;
            Vector3 v = new Vector3(0f, 0f, 0f);
            Vector3 vHermite = new Vector3(0f, 0f, 0f);
            Vector3 vNormal0;
            Vector3 vLast;
            Vector3 vNormal1;
            Vector3 vStemPos = new Vector3(0f, 0f, 0f);
            float t, tEase, u, h;
            Matrix mtx;
            float aDivision;
            int MarkAlter, MarkParD;
            Quaternion qLast;
            Quaternion qDestin = Quaternion.Identity;
            Quaternion qParallel;
            int nIndex0, nIndex1, nIndex2, nIndex3;
            Matrix ParallelFrame = Matrix.Identity;
            float Theta = 0f;

            //面構成指示情報初期化
            cmd.VertexIndex = new int[4 + 1];
            // Both arrays are indexed by Level, so they hold slots 0 to 4.
            cmd.Notch = new int[4 + 1];

            //ループ合理化、中心点先行
            for (int Level = 4; Level >= Base.Level; Level--)
            {
                // Each level restarts from the frame and angle stored in Base, so every level
                // sweeps the same twist. Only the values left by the last level are written back
                // after the loop.
                ParallelFrame = Base.ParallelFrame;
                Theta = Base.Theta;
                //螺旋回転方向シンボル更新
                MarkAlter = Math.Sign(BScale.X * BScale.Y * BScale.Z);

                //添え字集合テーブル
                ALifeEffect.LevelSet(
                    DrawType.Stump, DistanceY, Level,
                    out tStep, out VertU, out VertV, out cmd.Notch[Level]);
                // VertSum includes the seam duplicate of every ring. For levels other than 4, it
                // also includes two cap-center vertices at VertSum-2 (start) and VertSum-1 (tip).
                VertSum = mDX.PassIndex[Level, cmd.Notch[Level]].VertexNum;
                // The returned value is used as the base index of this level's block in
                // DrawCmd.verts. Every write below is offset by it.
                int VertNext = DrawCmd.ResizeVerts(VertSum);
                cmd.VertexIndex[Level] = VertNext;
                i = 0;

                //副線先頭頂点格納
                v = new Vector3(0, 0, 0);
                // Starting from the start tangent, the first parallel transport in the t loop
                // turns VecStart onto the first chord of the curve.
                vLast = VecStart;
                if (Level != 4)
                {
                    // Places the start cap center at the local origin, which is the root of the
                    // curve.
                    DrawCmd.verts[VertNext + VertSum - 2].v = v;
                    DrawCmd.verts[VertNext + VertSum - 2].weight0 = 0f;
                }
                // qLast begins at the previous segment's end pose, and qDestin is the target pose
                // the rings slerp toward as t reaches 1.
                qLast = Base.lastFrame;
                qDestin = Quaternion.Multiply(
                    Quaternion.Multiply(Base.LocalRotation, BaseQuaternionCmd), Base.ForceQuaternion);
                // Tension is clamped to 0..2 above, so this branch runs only for values in (1, 2].
                if (1 < Tension)
                {
                    //終点姿勢がStraightになるための、姿勢改造。
                    mtx = Matrix.RotationQuaternion(qDestin);
                    // MarkParD flips the pose's Y axis when BScale.Y is negative, so the extra
                    // rotation turns the axis that actually points along the body onto VecEnd.
                    MarkParD = Math.Sign(BScale.Y);
                    qDestin = Quaternion.Multiply(
                        qDestin, Lib.ParallelQuaternion(Vector3.Scale(
                        new Vector3(mtx.M21, mtx.M22, mtx.M23), MarkParD), VecEnd));
                }
                //先端姿勢修正。
                mtx = Matrix.Multiply(Matrix.Scaling(LScale), Matrix.RotationQuaternion(qLast));
                // Carries the frame's Y axis onto the ring matrix's Y axis. Rings then keep a
                // stable reference direction instead of picking up arbitrary roll.
                ParallelFrame = Matrix.Multiply(
                    ParallelFrame,
                    Lib.ParallelMatrix(
                        new Vector3(ParallelFrame.M21, ParallelFrame.M22, ParallelFrame.M23),
                        new Vector3(mtx.M21, mtx.M22, mtx.M23)));
                // Rotates the frame about Y by the difference between the stored Theta and the
                // angle it now makes with the ring, so the twist carried in from Base is kept.
                ParallelFrame = Matrix.Multiply(
                    Matrix.RotationY(Theta - ThetaCal(mtx, ParallelFrame)), ParallelFrame);
                // With Spiral set to 0, Theta is recomputed from the frame, so rings follow the
                // frame and do not keep the inherited twist.
                if (Spiral == 0)
                {
                    //螺旋状ではない時、視線平行線方向を基点にする
                    Theta = ThetaCal(mtx, ParallelFrame);
                }

                //円周レベル点群
                for (int jCircle = 0; jCircle < VertU; jCircle++)
                {
                    // This is the ring angle. For example, VertU = 8 and jCircle = 2 give u = π/2.
                    // MarkAlter reverses the Theta offset when the scale is mirrored.
                    u = (float)(2 * Math.PI * jCircle / VertU);
                    vNormal0 = new Vector3(
                        (float)-Math.Cos(u + Theta * MarkAlter), 0,
                        (float)-Math.Sin(u + Theta * MarkAlter));

                    // With fold orders active, the ring radius is multiplied by 1 plus the summed
                    // fold deformation. At this start ring, the second fold parameter is 1.
                    if (mboolFoldOrder)
                    {
                        //折駆動発生の極小から極大にかけての遷移順で、処理既定値を変え引数を渡す
                        aDivision = GetFoldDefome(1 - (float)jCircle / VertU, 1f) + 1f;
                        DrawCmd.verts[VertNext + i].v = Vector3.TransformCoordinate(
                            vNormal0, Matrix.Multiply(mtx, Matrix.Scaling(
                            aDivision, aDivision, aDivision)));
                    }
                    else
                    {
                        DrawCmd.verts[VertNext + i].v = Vector3.TransformCoordinate(vNormal0, mtx);
                    }
                    DrawCmd.verts[VertNext + i].weight0 = 0f;
                    // The first ring vertex is saved so it can be copied into the seam slot after
                    // the ring.
                    if (jCircle == 0) vStemPos = DrawCmd.verts[VertNext + i].v;
                    ++i;
                } //円周レベル点群終　高さレベル先頭
                // Writes the seam vertex. Each ring has VertU + 1 vertices, so the texture u can
                // run from one end of its range to the other without wrapping.
                DrawCmd.verts[VertNext + i].v = vStemPos;
                DrawCmd.verts[VertNext + i].weight0 = 0f;
                ++i;

                if (Level == 4 && null != Point)
                {
                    nIndex0 = 0;
                    nIndex1 = 1;
                    nIndex2 = 2;
                    nIndex3 = 3;
                    for (int jBalance = nIndex0; jBalance <= nIndex3; jBalance++)
                    {
                        u = (float)(2 * Math.PI * jBalance / (float)(nIndex3 + 1));
                        vNormal0 = new Vector3(
                            (float)-Math.Cos(u + Base.Theta * MarkAlter), 0f,
                            (float)-Math.Sin(u + Base.Theta * MarkAlter));
                        Point[jBalance] = Vector3.TransformCoordinate(vNormal0, mtx);
                    }
                }

                //中段点群
                for (t = 0f + tStep; t <= 1d + tStep * 0.5d; t += tStep)
                {
                    // Snaps an accumulated t that is within half a step of 1 to exactly 1. For
                    // example, with tStep = 0.1, float sums near 0.9999 end on the curve's tip.
                    if (Math.Abs(t - 1f) < tStep * 0.5d) t = 1f;
                    // The vertex weight grows as the square root of t. For example, t = 0.25 gives
                    // 0.5. The start ring keeps weight 0.
                    h = (float)Math.Sqrt((double)t);
                    vHermite = new Vector3(Hermite.x(t), Hermite.y(t), Hermite.z(t));
                    // tEase blends smoothstep with linear t by Tension/2. For example, at t = 0.25
                    // with Tension = 1: smoothstep gives 0.15625 and the blend gives 0.5*0.15625 +
                    // 0.5*0.25 = 0.203125. With Tension = 0, the blend is t itself.
                    tEase = (float)(-2 * Math.Pow(t, 3) + 3 * Math.Pow(t, 2));
                    tEase = tEase * Tension * 0.5f + t * (1f - Tension * 0.5f);
                    // The cubic term delays the turn toward qDestin until near the tip. For
                    // example, t = 0.5 slerps only 12.5% of the way.
                    u = (float)Math.Pow(t, 3);

                    // vNormal1 is the chord from the previous curve point v to this one. qParallel
                    // turns the previous chord onto it, and qLast accumulates those turns as a
                    // parallel-transported pose.
                    vNormal1 = Vector3.Subtract(vHermite, v);

                    qParallel = Lib.ParallelQuaternion(vLast, vNormal1);
                    qLast = Quaternion.Multiply(qLast, qParallel);
                    // The ring scale is interpolated from LScale toward BScale. PassDistance has
                    // already matched their per-axis signs, so no axis passes through zero.
                    mtx = Matrix.Multiply(
                        Matrix.Scaling(Vector3.Lerp(LScale, BScale, tEase)),
                        Matrix.RotationQuaternion(Quaternion.Slerp(qLast, qDestin, u)));

                    //先端姿勢修正
                    ParallelFrame = Matrix.Multiply(
                        ParallelFrame,
                        Lib.ParallelMatrix(new Vector3(
                        ParallelFrame.M21, ParallelFrame.M22, ParallelFrame.M23),
                        new Vector3(mtx.M21, mtx.M22, mtx.M23)));
                    if (Spiral == 0)
                    {
                        Theta = ThetaCal(mtx, ParallelFrame);
                        // Applies the same chord rotation to the frame so that it follows the
                        // curve.
                        ParallelFrame = Matrix.Multiply(ParallelFrame, Matrix.RotationQuaternion(qParallel));
                    }

                    //円周レベル点群処理
                    for (int jCircle = 0; jCircle < VertU; jCircle++)
                    {
                        u = (float)(2 * Math.PI * jCircle / VertU);
                        vNormal0 = new Vector3(
                            (float)-Math.Cos(u + Theta * MarkAlter), 0f,
                            (float)-Math.Sin(u + Theta * MarkAlter));
                        if (mboolFoldOrder)
                        {
                            // The second fold parameter runs from 1 at the root to 0 at the tip.
                            aDivision = GetFoldDefome(1f - (float)jCircle / VertU, 1f - t) + 1f;
                            // Ring points are offset by the Hermite point, so the rings are
                            // centered on the curve.
                            DrawCmd.verts[VertNext + i].v = Vector3.Add(Vector3.TransformCoordinate(
                                vNormal0, Matrix.Multiply(mtx, Matrix.Scaling(
                                aDivision, aDivision, aDivision))), vHermite);
                        }
                        else
                        {
                            DrawCmd.verts[VertNext + i].v = Vector3.Add(
                                Vector3.TransformCoordinate(vNormal0, mtx), vHermite);
                        }
                        DrawCmd.verts[VertNext + i].weight0 = h;
                        if (jCircle == 0) vStemPos = DrawCmd.verts[VertNext + i].v;
                        ++i;
                    } //円周レベル点群終　高さレベル先頭
                    DrawCmd.verts[VertNext + i].v = vStemPos;
                    DrawCmd.verts[VertNext + i].weight0 = h;
                    // v and vLast become the previous point and chord for the next step.
                    v = vHermite;
                    vLast = vNormal1;
                    ++i;
                } //中段点群終
                if (Level != 4)
                {
                    // For levels other than 4, the tip cap center is the last Hermite point with
                    // full weight.
                    DrawCmd.verts[VertNext + VertSum - 1].v = vHermite;
                    DrawCmd.verts[VertNext + VertSum - 1].weight0 = 1f;
                } //先端描画制御

                if (Level == 4 && null != Point)
                {
                    for (i = 0; i <= 3; i++)
                    {
                        u = (float)(2 * Math.PI * i / 4.0);
                        vNormal0 = new Vector3(
                            (float)-Math.Cos(u + Base.Theta * MarkAlter), 0,
                            -(float)Math.Sin(u + Base.Theta * MarkAlter));
                        Point[4 + i] = Vector3.Add(Vector3.TransformCoordinate(vNormal0, mtx), vHermite);
                    }
                }

                //参照三角平面で頂点法線を累積
                if (Level != 4)
                {
                    // Builds a triangle fan from the start cap center to the first ring. Each face
                    // normal is added to the center vertex only. cmd.Rev swaps the winding when
                    // the scale is mirrored.
                    for (i = 0; i < VertU; i++)
                    {
                        if (0 <= cmd.Rev)
                        {
                            nIndex0 = VertSum - 2;
                            nIndex1 = i + 1;
                            nIndex2 = i;
                        }
                        else
                        {
                            nIndex0 = VertSum - 2;
                            nIndex2 = i + 1;
                            nIndex1 = i;
                        }
                        vNormal0 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex1].v);
                        vNormal1 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex2].v);
                        vLast = Vector3.Cross(vNormal0, vNormal1);
                        vLast.Normalize();
                        DrawCmd.verts[VertNext + nIndex0].n.Add(vLast);
                    }
                    DrawCmd.verts[VertNext + VertSum - 2].n.Normalize();
                    // Bit 2 of TwoSides overwrites the start ring normals with twice the cap
                    // normal, so that edge shades like the cap.
                    if ((2 & TwoSides) != 0)
                    {
                        for (i = 0; i < VertU; i++)
                        {
                            DrawCmd.verts[VertNext + i].n = Vector3.Scale(DrawCmd.verts[VertNext + VertSum - 2].n, 2);
                        }
                    }
                }
                i = 0;
                // Walks each ring row (stride VertU + 1) against the next row. It adds the
                // combined normal of the quad's two triangles to all four corners.
                while (i < (VertU + 1) * VertV)
                {
                    for (int j = 0; j < VertU; j++)
                    {
                        nIndex0 = i + j;
                        nIndex1 = i + j + 1;
                        nIndex2 = i + j + (VertU + 1);
                        nIndex3 = i + j + 1 + (VertU + 1);
                        if (0 <= cmd.Rev)
                        {
                            vNormal0 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex1].v);
                            vNormal1 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex3].v);
                            vLast = Vector3.Cross(vNormal1, vNormal0);

                            vNormal0 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex3].v);
                            vNormal1 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex2].v);
                            vLast = Vector3.Add(vLast, Vector3.Cross(vNormal1, vNormal0));
                        }
                        else
                        {
                            vNormal0 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex3].v);
                            vNormal1 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex1].v);
                            vLast = Vector3.Cross(vNormal1, vNormal0);

                            vNormal0 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex2].v);
                            vNormal1 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex3].v);
                            vLast = Vector3.Add(vLast, Vector3.Cross(vNormal1, vNormal0));
                        }
                        vLast.Normalize();
                        DrawCmd.verts[VertNext + nIndex0].n.Add(vLast);
                        DrawCmd.verts[VertNext + nIndex1].n.Add(vLast);
                        DrawCmd.verts[VertNext + nIndex2].n.Add(vLast);
                        DrawCmd.verts[VertNext + nIndex3].n.Add(vLast);
                        // At level 4, only the first quad of each row contributes before the row
                        // advances.
                        if (Level == 4)
                        {
                            break;
                        }
                    }
                    i += VertU + 1;
                }
                if (Level != 4)
                {
                    // Builds a triangle fan from the tip cap center over the last ring, which
                    // starts at VertV*(VertU + 1).
                    for (i = 0; i < VertU; i++)
                    {
                        if (0 <= cmd.Rev)
                        {
                            nIndex0 = VertSum - 1;
                            nIndex1 = i + VertV * (VertU + 1);
                            nIndex2 = i + 1 + VertV * (VertU + 1);
                        }
                        else
                        {
                            nIndex0 = VertSum - 1;
                            nIndex2 = i + VertV * (VertU + 1);
                            nIndex1 = i + 1 + VertV * (VertU + 1);
                        }
                        vNormal0 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex1].v);
                        vNormal1 = Vector3.Subtract(DrawCmd.verts[VertNext + nIndex0].v, DrawCmd.verts[VertNext + nIndex2].v);
                        vLast = Vector3.Cross(vNormal1, vNormal0);
                        vLast.Normalize();
                        DrawCmd.verts[VertNext + nIndex0].n.Add(vLast);
                    }
                    DrawCmd.verts[VertNext + VertSum - 1].n.Normalize();
                    // Bit 1 of TwoSides adds twice the tip cap normal to the last ring, weighting
                    // it toward the cap.
                    if ((1 & TwoSides) != 0)
                    {
                        for (i = 0; i < VertU; i++)
                        {
                            DrawCmd.verts[VertNext + VertV * (VertU + 1) + i].n.Add(
                                Vector3.Scale(DrawCmd.verts[VertNext + VertSum - 1].n, 2));
                        }
                    }
                }
                //法線射影作業　円周レベル頂点
                i = 0;
                // For each ring, it sums the normals of the first vertex and its seam duplicate,
                // then gives both the sum, so the seam shades without a crease. The <= bound
                // covers VertV + 1 rings.
                while (i <= (VertU + 1) * VertV)
                {
                    DrawCmd.verts[VertNext + i].n =
                        Vector3.Add(DrawCmd.verts[VertNext + i].n, DrawCmd.verts[VertNext + i + VertU].n);
                    DrawCmd.verts[VertNext + i + VertU].n = DrawCmd.verts[VertNext + i].n;
                    i += VertU + 1;
                }
                i = 0;
                while (i < VertSum)
                {
                    DrawCmd.verts[VertNext + i].n.Normalize();
                    i++;
                }
                //テクスチャ座標作成
                if (null != cmd.Mat)
                {
                    i = 0;
                    float xx, yy;
                    Lib.TextureParameter tex = cmd.Mat.Tex;
                    if (Level != 4)
                    {
                        DrawCmd.verts[VertNext + VertSum - 2].Tu =
                            tex.UVPart.X + tex.UVPart.Width * TextUV(0.5f, Base.u0, Base.u1);
                        DrawCmd.verts[VertNext + VertSum - 2].Tv =
                            tex.UVPart.Y + tex.UVPart.Height * 1f;
                    }
                    // The t loop starts at 0 without snapping. Row order matches the vertex rings,
                    // and Tv runs from the v1 end at the root to the v0 end at the tip.
                    t = 0;
                    while (t <= 1f + tStep * 0.5f)
                    {
                        yy = tex.UVPart.Y + tex.UVPart.Height * TextUV(1f - t, Base.v0, Base.v1);
                        for (int jCircle = 0; jCircle <= VertU; jCircle++)
                        {
                            xx = tex.UVPart.X + tex.UVPart.Width * TextUV(1f - (float)jCircle / VertU, Base.u0, Base.u1);
                            DrawCmd.verts[VertNext + i].Tu = xx;
                            DrawCmd.verts[VertNext + i].Tv = yy;
                            ++i;
                        }
                        t += tStep;
                    }
                    if (Level != 4)
                    {
                        DrawCmd.verts[VertNext + VertSum - 1].Tu =
                            tex.UVPart.X + tex.UVPart.Width * TextUV(0.5f, Base.u0, Base.u1);
                        DrawCmd.verts[VertNext + VertSum - 1].Tv = tex.UVPart.Y;
                    }
                }
            } //大ループ。階層ごとの処理
            // The frame and angle from the last level processed are stored for the next command to
            // continue from.
            Base.ParallelFrame = ParallelFrame;
            Base.Theta = Theta;
            DrawCmd.Add(DrawType.Stump, cmd, Base.ParentIndex);
            mboolMoveCancel = false;
            // qDestin is the end pose from the last level. It becomes the starting state of the
            // next segment.
            VectorNew(VecEnd, Distance, Tension, -1f, qDestin);
            DrawCmd.SizeSet(Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top));
            repaint();
            // Fold orders are consumed by this one stump, so the next one is built without them
            // unless new orders are set.
            ResetFold();
            return false;
        }

        /// <summary>
        /// Sums the deformation of each fold whose order flag is set. It returns 0 when none is
        /// set, which leaves ring scale 1 after the +1.
        /// </summary>
        private float GetFoldDefome(float u, float v)
        {
            float result = 0;
            foreach(ladyFold lf in msortFold.Values)
            {
                if(lf.boolOrder) result += lf.Deform(u, v);
            }
            return result;
        }

        private void ResetFold()
        {
            // Returns early when no fold was ordered, so the per-fold flags are cleared only after
            // a fold-ordered draw.
            if (!mboolFoldOrder) return;
            mboolFoldOrder = false;
            foreach(ladyFold lf in msortFold.Values)
            {
                lf.boolOrder = false;
            }
        }

        /// <summary>
        /// Linear interpolation from Td to Tu. For example, t = 0.25, Td = 0.2 and Tu = 0.6 give
        /// 0.3.
        /// </summary>
        private float TextUV(float t, float Td, float Tu)
        {
            return Td + t * (Tu - Td);
        }

        private void PassDistance(
            PassCommand cmd, out Vector3 Distance, out Vector3 VecStart, out Vector3 VecEnd,
            out Vector3 BScale, out Vector3 LScale, out clsHermite Hermite,
            float DistanceY, float Tension, int TwoSides, int Texflag, float Angle
        ) {
            Hermite = new clsHermite();
            // BScale combines the current object scale with Base.Scale. The length vector is (0,
            // DistanceY, 0) scaled by it and then rotated by the local rotation.
            BScale = ObjectMatrixCmd.MultiplyTopScale(Base.Scale);
            Distance = Vector3.TransformCoordinate(
                new Vector3(0, DistanceY, 0), Matrix.Multiply(
                Matrix.Scaling(BScale),
                Matrix.RotationQuaternion(Base.LocalRotation)));
            Matrix mtx = BaseMatrixCmd;
            // ForceSet receives the length and a copy of BaseMatrixCmd by reference. The stored
            // cmd.Distance is the value after that call.
            ForceSet(ref Distance, ref mtx);
            cmd.Distance = Distance;
            Vector3 VecStart1 = VectorCheck(cmd.Distance, Tension, Angle);
            LScale = ObjectMatrixCmd.MultiplyTopScale(Base.lastScale);
            // Each LScale axis is flipped to match BScale's sign. A lerp between opposite signs
            // would cross zero and flatten the rings midway.
            if (0 > BScale.X * LScale.X) LScale.X = -LScale.X;
            if (0 > BScale.Y * LScale.Y) LScale.Y = -LScale.Y;
            if (0 > BScale.Z * LScale.Z) LScale.Z = -LScale.Z;

            cmd.Pencolor = Base.Pencolor;
            if (Texflag != 0)
            {
                cmd.Mat = Base.Mat;
            }
            cmd.Bendy = Base.Bendy;
            cmd.Level = Base.Level;
            // The sign of the scale product is +1 or -1 when a nonzero number of scale axes are
            // mirrored, and cmdStump uses it to choose triangle winding. It is 0 when any axis is
            // zero.
            cmd.Rev = Math.Sign(BScale.X * BScale.Y * BScale.Z);
            cmd.TwoSides = TwoSides;

            // The start and end tangents come from the previous tension and the current one. The
            // Hermite curve then runs from the origin to cmd.Distance with those tangents.
            SmoothVectSet(Base.lastTension, Tension, VecStart1, cmd.Distance, out VecStart, out VecEnd);
            Hermite.SetHermiteValues(new Vector3(0f, 0f, 0f), cmd.Distance, VecStart, VecEnd);
        }

        //ベクトルの二つ平行射影を使った角度に比例する値を計算
        private float ThetaCal(Matrix Mtx, Matrix ParallelFrame)
        {
            // Compares the X axes of the ring matrix and the frame. Acos gives an angle from 0 to
            // π.
            Vector3 v1 = new Vector3(Mtx.M11, Mtx.M12, Mtx.M13);
            Vector3 v2 = new Vector3(ParallelFrame.M11, ParallelFrame.M12, ParallelFrame.M13);
            var crossProduct = Vector3.Cross(v1, v2);
            var angleRad = (float)Math.Acos(Vector3.Dot(v1, v2)
                / (Vector3.Length(v1) * Vector3.Length(v2)));

            //計算結果によって、NaNと言う値を返す。それを計算に含んでしまうと描写が行えなくなる。
            if (Single.IsNaN(crossProduct.X) || Single.IsNaN(angleRad)
                || crossProduct == new Vector3(0f, 0f, 0f))
            {
                // Returns 0 for NaN results (for example, a dot ratio rounded just past ±1) and
                // also when the two axes are parallel or opposite, since their cross product is
                // then zero.
                return 0f;
            }
            // Extends the angle to a full turn by using the side of the frame's Y axis. For
            // example, v1 = (1,0,0), v2 = (0,0,1) and frame Y = (0,1,0) give cross (0,-1,0), a
            // negative sign and a result of π/2. Swapping v1 and v2 gives 3π/2.
            var sign = Math.Sign(
                Vector3.Dot(
                crossProduct,
                new Vector3(ParallelFrame.M21, ParallelFrame.M22, ParallelFrame.M23)));
            if (0 >= sign)
                return angleRad;
            else
                return (float)((Math.PI * 2) - angleRad);
        }
        #endregion Command

        #region ToolKit

        /// <summary>
        /// しっぽ頭部描画用の要素簡略化
        /// </summary>
        internal bool cmdTape(float DistanceY, float Angle, float Tension, int twoSides, int texflag)
        {
           // Forwards to the fuller overload with a fresh PassCommand and null as the last
           // argument.
           return cmdTape(new PassCommand(), DistanceY, Angle, Tension, twoSides, texflag, null);
        }
        #endregion ToolKit
    }
}
