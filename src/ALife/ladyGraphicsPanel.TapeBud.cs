/*
 * Builds vertex data for two swept shapes along the Hermite curve that PassDistance returns for a
 * PassCommand: an arc-shaped strip (cmdTape) and a ring-sectioned tube (cmdBud). Both walk the
 * curve in steps set by LevelSet and carry an orientation frame forward from Base.lastFrame by
 * parallel transport, blending it toward the end orientation. They write positions, weights,
 * normals and texture coordinates into DrawCmd.verts at an index reserved with ResizeVerts, once
 * per detail level between Base.Level and 4. TapeVertex supplies the strip's cross-section. At
 * level 4 an optional Point array also receives reference points for the shape. Each command then
 * calls DrawCmd.Add, VectorNew, SizeSet, repaint and ResetFold in that order.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    public partial class ladyGraphicsPanel
    {
        /// <summary>
        /// Sweeps a strip whose cross-section is an arc of Angle degrees along the curve, with the
        /// arc angle blended from Base.lastAngle at the start to Angle at the end. Each level
        /// stores a front half and a back half of vertices: identical positions, opposite normals.
        /// The return value is false.
        /// </summary>
        protected bool cmdTape(PassCommand cmd, float DistanceY, float Angle, float Tension, int twoSides, int texflag, Vector3[] Point)
        {
            // Tension is kept in [0, 2]. Values above 1 also trigger the end-orientation alignment
            // inside the level loop.
            if (Tension < 0)
            {
                Tension = 0;
            }
            else if (Tension > 2)
            {
                Tension = 2;
            }
            Vector3 Distance, VecStart, VecEnd, BScale, LScale;
            clsHermite Hermite;
            // PassDistance fills the curve (Hermite), its start and end directions, the start
            // scale (LScale) and end scale (BScale) from cmd and these arguments; everything below
            // reads these outputs.
            PassDistance(cmd, out Distance, out VecStart, out VecEnd, out BScale, out LScale, out Hermite, DistanceY, Tension, twoSides, texflag, Angle);
            int k, n;
            float step = 0, zi;
            int Xi = 0;
            int Zi = 0;
            Vector3 pBa = new Vector3(0, 0, 0), Ba, pBb = new Vector3(0, 0, 0), Bb;
            Vector3 Tapevert;
            float s, s1, s2;
            Matrix Tmatrix;
            float q, q1;
            Quaternion lastQuaternion, qParallel;
            Quaternion BaseQuaternion = Quaternion.Identity;
            int kk, k2, k3, k4;
            bool Ub = false;
            // Indexed directly by Level, so levels 0 to 4 each keep their own vertex start index
            // and notch value.
            cmd.VertexIndex = new int[5];
            cmd.Notch = new int[5];
            // Levels run upward to 4, so BaseQuaternion ends with its level-4 value, which
            // VectorNew uses after the loop. If Base.Level is above 4, the loop does not run and
            // BaseQuaternion stays Identity.
            for (int Level = Base.Level; Level <= 4; Level++)
            {
                ALifeEffect.LevelSet(DrawType.Tape, DistanceY, Level, out step, out Zi, out Xi, out cmd.Notch[Level]);
                // Sized for Xi + 1 rows of Zi + 1 vertices, doubled for the back face. For
                // example, Xi = 10 and Zi = 4 give 11 * 5 * 2 = 110 vertices, with the back half
                // starting at n = 55.
                int TempVertexNum = (Xi + 1) * (Zi + 1) * 2;
                int vi = DrawCmd.ResizeVerts(TempVertexNum);
                cmd.VertexIndex[Level] = vi;
                k = 0;
                lastQuaternion = Base.lastFrame;
                // End orientation of the segment: local rotation, then the command's rotation,
                // then the force rotation. Each level recomputes it from Base, so levels do not
                // compound.
                BaseQuaternion = Quaternion.Multiply(Quaternion.Multiply(Base.LocalRotation, BaseQuaternionCmd), Base.ForceQuaternion);
                // For Tension above 1, the end frame is turned so that its Y axis (row two of the
                // rotation matrix, with its sign matched to BScale.Y) lines up with VecEnd.
                if (Tension > 1)
                {
                    Matrix M = Matrix.RotationQuaternion(BaseQuaternion);
                    int ySign = Math.Sign(BScale.Y);
                    BaseQuaternion = Quaternion.Multiply(BaseQuaternion, Lib.ParallelQuaternion(Vector3.Scale(new Vector3(M.M21, M.M22, M.M23), ySign), VecEnd));
                }
                //------------- Check Point -----------------------
                if (Level == 4 && Point != null)
                {
                    // Nine reference points in three groups of three (left edge, centre, right
                    // edge): 0 to 2 at the start, 3 to 5 at the curve's midpoint, 6 to 8 at the
                    // end. With FLONT_BACK the start group collapses to the origin.
                    if ((twoSides & (int)ConstData.CYLINDER2SIZE.FLONT_BACK) != 0)
                    {
                        Point[0] = new Vector3(0, 0, 0);
                        Point[1] = Point[0];
                        Point[2] = Point[0];
                    }
                    else
                    {
                        s = Base.lastAngle;
                        Tmatrix = Matrix.Multiply(Matrix.Scaling(LScale), Matrix.RotationQuaternion(lastQuaternion));
                        Tapevert = TapeVertex(s, 0 - 0.5f, twoSides, 1, 1);
                        Point[0] = Vector3.TransformCoordinate(Tapevert, Tmatrix);
                        Point[1] = new Vector3(0, 0, 0);
                        Tapevert = TapeVertex(s, 0 + 0.5f, twoSides, 1, 1);
                        Point[2] = Vector3.TransformCoordinate(Tapevert, Tmatrix);
                    }
                    // The midpoint group uses half-way values of every blended quantity (angle,
                    // scale, slerped frame), offset by the curve position at t = 0.5.
                    Vector3 CurvePoint = new Vector3(Hermite.x(0.5f), Hermite.y(0.5f), Hermite.z(0.5f));
                    s = Angle * 0.5f + Base.lastAngle * 0.5f;
                    Tmatrix = Matrix.Multiply(Matrix.Scaling(Vector3.Lerp(LScale, BScale, 0.5f)), Matrix.RotationQuaternion(Quaternion.Slerp(lastQuaternion, BaseQuaternion, 0.5f)));
                    Tapevert = TapeVertex(s, 0 - 0.5f, twoSides, 1, 1);
                    Point[3] = Vector3.Add(Vector3.TransformCoordinate(Tapevert, Tmatrix), CurvePoint);
                    Point[4] = Vector3.Add(Vector3.TransformCoordinate(new Vector3(0, 0, 0), Tmatrix), CurvePoint);
                    Tapevert = TapeVertex(s, 0 + 0.5f, twoSides, 1, 1);
                    Point[5] = Vector3.Add(Vector3.TransformCoordinate(Tapevert, Tmatrix), CurvePoint);
                    // The end group is placed relative to cmd.Distance. With CENTER_OPEN all three
                    // end points collapse onto it.
                    CurvePoint = cmd.Distance;
                    if ((twoSides & (int)ConstData.CYLINDER2SIZE.CENTER_OPEN) != 0)
                    {
                        Point[6] = CurvePoint;
                        Point[7] = CurvePoint;
                        Point[8] = CurvePoint;
                    }
                    else
                    {
                        s = Angle;
                        Tmatrix = Matrix.Multiply(Matrix.Scaling(BScale), Matrix.RotationQuaternion(BaseQuaternion));
                        Tapevert = TapeVertex(s, 0 - 0.5f, twoSides, 1, 1);
                        Point[6] = Vector3.Add(Vector3.TransformCoordinate(Tapevert, Tmatrix), CurvePoint);
                        Point[7] = Vector3.Add(Vector3.TransformCoordinate(new Vector3(0, 0, 0), Tmatrix), CurvePoint);
                        Tapevert = TapeVertex(s, 0 + 0.5f, twoSides, 1, 1);
                        Point[8] = Vector3.Add(Vector3.TransformCoordinate(Tapevert, Tmatrix), CurvePoint);
                    }
                }
                //------------- Vertex No1 X start -----------------------
                s1 = 1;
                s2 = 1;
                // The loop bound and the snap below make the last row land exactly on t = 1
                // despite float drift. With step = 0.1, the eleventh pass reaches about 0.9999999
                // and is snapped to 1, and the next value, 1.1, exceeds 1.05 and ends the loop.
                for (float t = 0f; t <= 1d + step * 0.5; t += step)
                {
                    if (Math.Abs(t - 1f) < step * 0.5) { t = 1f; }
                    // weight0 grows as the square root of t: 0 at the start, 0.5 at t = 0.25, 1 at
                    // the end.
                    zi = (float)Math.Sqrt(t);
                    Ba = new Vector3(Hermite.x(t), Hermite.y(t), Hermite.z(t));
                    // The end orientation takes over late in the sweep: the slerp weight t cubed
                    // is only 0.125 at t = 0.5.
                    q1 = (float)Math.Pow((double)t, 3);
                    // The first row takes its direction from VecStart. Later rows rotate the
                    // carried frame by the turn from the previous chord to the current one
                    // (parallel transport), so the strip follows the curve without twisting.
                    if (t == 0f)
                    {
                        Bb = VecStart;
                    }
                    else
                    {
                        Bb = Vector3.Subtract(Ba, pBa);
                        qParallel = Lib.ParallelQuaternion(pBb, Bb);
                        lastQuaternion = Quaternion.Multiply(lastQuaternion, qParallel);
                    }
                    // Scale moves linearly from LScale to BScale, while rotation slerps from the
                    // transported frame toward BaseQuaternion by t cubed.
                    Tmatrix = Matrix.Multiply(Matrix.Scaling(Vector3.Lerp(LScale, BScale, t)), Matrix.RotationQuaternion(Quaternion.Slerp(lastQuaternion, BaseQuaternion, q1)));
                    s = Angle * t + Base.lastAngle * (1f - t);
                    // Keeps the arc angle positive, because TapeVertex divides by it when it is
                    // under 180.
                    if (s < 0.0001f) { s = 0.0001f; }
                    if ((twoSides & (int)ConstData.CYLINDER2SIZE.FLONT_BACK) != 0)
                    {
                        // FLONT_BACK narrows the second half toward the end: at t = 0.75, s1 = 1 -
                        // 0.5^4 = 0.9375, and at t = 1 it reaches 0, which is raised to 0.01.
                        if (t > 0.5) { s1 = (float)(1 - Math.Pow((t - 0.5) * 2, 4)); } else { s1 = 1f; }
                        if (s1 < 0.01f) { s1 = 0.01f; }
                    }
                    if ((twoSides & (int)ConstData.CYLINDER2SIZE.CENTER_OPEN) != 0)
                    {
                        // CENTER_OPEN mirrors this on the first half: s2 shrinks toward t = 0,
                        // e.g. t = 0.25 gives 1 - 0.5^4 = 0.9375, with the same 0.01 floor.
                        if (t < 0.5f) { s2 = (float)(1 - Math.Pow((1 - t * 2), 4)); } else { s2 = 1f; }
                        if (s2 < 0.01f) { s2 = 0.01f; }
                    }
                    //------------- Vertex No2 Z start -----------------------
                    for (int xi = 0; xi <= Zi; xi++)
                    {
                        // Wx runs from -0.5 to 0.5 across the width, one vertex per column, Zi + 1
                        // per row.
                        Tapevert = TapeVertex(s, (float)xi / (float)Zi - 0.5f, twoSides, s1, s2);
                        // In fold mode the cross-section is mirrored in X and pushed along Z by
                        // the fold offset for this column and row. The offset is damped by s1 * s2
                        // so it fades where the strip narrows.
                        if (mboolFoldOrder)
                        {
                            q = GetFoldDefome(1 - (float)xi / (float)Zi, 1 - t) * s1 * s2;
                            DrawCmd.verts[vi + k].v = Vector3.Add(Vector3.TransformCoordinate(new Vector3(-Tapevert.X, Tapevert.Y, Tapevert.Z + q), Tmatrix), Ba);
                        }
                        else
                        {
                            DrawCmd.verts[vi + k].v = Vector3.Add(Vector3.TransformCoordinate(Tapevert, Tmatrix), Ba);
                        }
                        DrawCmd.verts[vi + k].weight0 = zi;
                        k++;
                    }
                    pBa = Ba;
                    pBb = Bb;
                    //------------- Vertex No2 Z end -----------------------
                }
                // Front texture coordinates come from the UVPart rectangle. Both t and the column
                // fraction are flipped (1 - value) before TextUV maps them.
                if (cmd.Mat != null)
                {
                    k = 0;
                    float Tu, Tv;
                    Lib.TextureParameter TEX = cmd.Mat.Tex;
                    for (float t = 0f; t <= 1d + step * 0.5; t += step)
                    {
                        Tv = TEX.UVPart.Y + TEX.UVPart.Height * TextUV(1 - t, Base.v0, Base.v1);
                        for (int xi = 0; xi <= Zi; xi++)
                        {
                            Tu = TEX.UVPart.X + TEX.UVPart.Width * TextUV(1 - (float)xi / (float)Zi, Base.u0, Base.u1);
                            DrawCmd.verts[vi + k].Tu = Tu;
                            DrawCmd.verts[vi + k].Tv = Tv;
                            k++;
                        }
                    }
                    // When a back texture is set, k runs on past n into the back half with the
                    // UVBack rectangle. Ub then stops the copy loop below from overwriting those
                    // coordinates.
                    if (cmd.Mat.Tex.Back)
                    {
                        Ub = cmd.Mat.Tex.Back;
                        for (float t = 0f; t <= 1d + step * 0.5; t += step)
                        {
                            Tv = TEX.UVBack.Y + TEX.UVBack.Height * TextUV(1 - t, Base.v0, Base.v1);
                            for (int xi = 0; xi <= Zi; xi++)
                            {
                                Tu = TEX.UVBack.X + TEX.UVBack.Width * TextUV(1 - (float)xi / (float)Zi, Base.u0, Base.u1);
                                DrawCmd.verts[vi + k].Tu = Tu;
                                DrawCmd.verts[vi + k].Tv = Tv;
                                k++;
                            }
                        }
                    }
                }
                // The back half copies positions and weights from the front. Front UVs are copied
                // only when no separate back UVs were written.
                n = TempVertexNum / 2;
                for (k = 0; k < n; k++)
                {
                    DrawCmd.verts[vi + k + n].v = DrawCmd.verts[vi + k].v;
                    DrawCmd.verts[vi + k + n].weight0 = DrawCmd.verts[vi + k].weight0;
                    if (!Ub)
                    {
                        DrawCmd.verts[vi + k + n].Tu = DrawCmd.verts[vi + k].Tu;
                        DrawCmd.verts[vi + k + n].Tv = DrawCmd.verts[vi + k].Tv;
                    }
                }
                //------------- Vertex Normal -----------------------
                for (k = 0; k < (Zi + 1) * Xi; k += (Zi + 1))
                {
                    for (int xi = 0; xi < Zi; xi++)
                    {
                        // Corners of one quad: k2 is the current vertex, k3 the next column, kk
                        // the same column one row on, k4 the diagonal.
                        k2 = k + xi;
                        k3 = k + xi + 1;
                        kk = k + xi + (Zi + 1);
                        k4 = k + xi + 1 + (Zi + 1);
                        // The quad normal is the sum of the cross products of its two triangles
                        // (k2, k3, k4) and (k2, k4, kk). A negative Rev swaps the operands, which
                        // reverses the normal.
                        if (cmd.Rev >= 0)
                        {
                            pBa = Vector3.Subtract(DrawCmd.verts[vi + k2].v, DrawCmd.verts[vi + k3].v);
                            Ba = Vector3.Subtract(DrawCmd.verts[vi + k2].v, DrawCmd.verts[vi + k4].v);
                            Tapevert = Vector3.Cross(Ba, pBa);
                            pBa = Vector3.Subtract(DrawCmd.verts[vi + k2].v, DrawCmd.verts[vi + k4].v);
                            Ba = Vector3.Subtract(DrawCmd.verts[vi + k2].v, DrawCmd.verts[vi + kk].v);
                            Tapevert = Vector3.Add(Tapevert, Vector3.Cross(Ba, pBa));
                        }
                        else
                        {
                            pBa = Vector3.Subtract(DrawCmd.verts[vi + k2].v, DrawCmd.verts[vi + k4].v);
                            Ba = Vector3.Subtract(DrawCmd.verts[vi + k2].v, DrawCmd.verts[vi + k3].v);
                            Tapevert = Vector3.Cross(Ba, pBa);
                            pBa = Vector3.Subtract(DrawCmd.verts[vi + k2].v, DrawCmd.verts[vi + kk].v);
                            Ba = Vector3.Subtract(DrawCmd.verts[vi + k2].v, DrawCmd.verts[vi + k4].v);
                            Tapevert = Vector3.Add(Tapevert, Vector3.Cross(Ba, pBa));
                        }
                        // Each unit quad normal is added to all four corners, so shared vertices
                        // get an average of their neighbouring faces after the final
                        // normalisation.
                        Tapevert.Normalize();
                        DrawCmd.verts[vi + k2].n.Add(Tapevert);
                        DrawCmd.verts[vi + k3].n.Add(Tapevert);
                        DrawCmd.verts[vi + kk].n.Add(Tapevert);
                        DrawCmd.verts[vi + k4].n.Add(Tapevert);
                        // The back face receives the same normals negated, so it shades from the
                        // other side.
                        Tapevert = new Vector3(-Tapevert.X, -Tapevert.Y, -Tapevert.Z);
                        DrawCmd.verts[vi + k2 + n].n.Add(Tapevert);
                        DrawCmd.verts[vi + k3 + n].n.Add(Tapevert);
                        DrawCmd.verts[vi + kk + n].n.Add(Tapevert);
                        DrawCmd.verts[vi + k4 + n].n.Add(Tapevert);
                    }
                }
                // Turns the accumulated sums into unit normals for both halves of this level.
                for (k = 0; k < TempVertexNum; k++)
                {
                    DrawCmd.verts[vi + k].n.Normalize();
                }
            }
            // After all levels are built the command is registered, and the drawing state is
            // advanced to the end of this segment.
            DrawCmd.Add(DrawType.Tape, cmd, Base.ParentIndex);
            mboolMoveCancel = false;
            // Uses the level-4 BaseQuaternion as the orientation carried to the next segment.
            VectorNew(VecEnd, Distance, Tension, Angle, BaseQuaternion);
            DrawCmd.SizeSet(Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top));
            repaint();
            ResetFold();
            return false;
        }

        /// <summary>
        /// Returns one cross-section point of an arc spanning Ang degrees at width position Wx
        /// (-0.5 to 0.5). The centre sits at (0, 0, -1) before the flattening below. TS1 and TS2
        /// shrink the point when the matching flag bit is set.
        /// </summary>
        private Vector3 TapeVertex(float Ang, float Wx, int twoSides, float TS1, float TS2)
        {
            // Example: Ang = 180 puts Wx = -0.5 and 0.5 at radians 0 and pi, giving (-1, 0, 0) and
            // (1, 0, 0), a half circle. Ang = 360 turns the span into a full circle.
            float radian = (float)((Ang * Math.PI / 180 * (Wx) + Math.PI / 2));
            Vector3 Vc = new Vector3(-(float)Math.Cos((double)radian), 0, (float)(-Math.Sin((double)radian)));
            // Under 180 degrees X is stretched by 180 / Ang, so the width stays about pi as the
            // arc flattens. Z is raised by 1 - Ang / 180. With a tiny angle, X ends up near pi *
            // Wx and the centre Z near 0, which gives a flat strip.
            if (Ang < 180)
            {
                Vc.X = Vc.X * (180 / Ang);
                Vc.Z = Vc.Z + 1 - Ang / 180;
            }
            // Shrinks X by TS1 and scales Z with an offset chosen so that the centre point (Wx =
            // 0) keeps its Z while the edges draw in. For Ang = 180 the centre stays at -1 for any
            // TS1.
            if ((twoSides & (int)ConstData.CYLINDER2SIZE.FLONT_BACK) != 0)
            {
                Vc.X = Vc.X * TS1;
                if (Ang > 180)
                {
                    Vc.Z = Vc.Z * TS1 + (TS1 - 1);
                }
                else
                {
                    Vc.Z = Vc.Z * TS1 + (TS1 - 1) * (Ang / 180);
                }
            }
            // The same narrowing applied with TS2 for the CENTER_OPEN bit. When both bits are set,
            // the two factors combine.
            if ((twoSides & (int)ConstData.CYLINDER2SIZE.CENTER_OPEN) != 0)
            {
                Vc.X = Vc.X * TS2;
                if (Ang > 180)
                {
                    Vc.Z = Vc.Z * TS2 + (TS2 - 1);
                }
                else
                {
                    Vc.Z = Vc.Z * TS2 + (TS2 - 1) * (Ang / 180);
                }
            }
            return Vc;
        }
        /// <summary>
        /// Convenience overload: runs the full cmdBud with a fresh PassCommand and no reference
        /// points.
        /// </summary>
        internal bool cmdBud(float DistanceY, float Tension, float Ox, float Oy, float Tx, float Ty, int texflag, int intJoin)
        {
            return cmdBud(new PassCommand(), DistanceY, Tension, Ox, Oy, Tx, Ty, texflag, intJoin, null);
        }
        /// <summary>
        /// Sweeps a tube of rings along the curve. The ring radius follows a second Hermite profile
        /// H, and the ring phase is tracked by a parallel frame kept in Base between calls. Each
        /// ring has Xi points plus a duplicate of its first point to close the seam. The return
        /// value is false.
        /// </summary>
        protected bool cmdBud(PassCommand cmd, float DistanceY, float Tension, float Ox, float Oy, float Tx, float Ty, int texflag, int intJoin, Vector3[] Point)
        {
            if (Tension < 0)
            {
                Tension = 0;
            }
            else if (Tension > 2)
            {
                Tension = 2;
            }
            //--------------P2 level ---------------
            Vector3 Distance, VecStart, VecEnd, BScale, LScale;
            clsHermite Hermite;
            // The side-flag argument of 0 and angle -1 distinguish this call from the tape call to
            // PassDistance.
            PassDistance(cmd, out Distance, out VecStart, out VecEnd, out BScale, out LScale, out Hermite, DistanceY, Tension, 0, texflag, -1);
            int k;
            float step;
            int Xi, Zi;
            Vector3 pBa, Ba = new Vector3(0, 0, 0), Bb, pBb = new Vector3(0, 0, 0), Top = new Vector3(0, 0, 0), Ring;
            float q, s;
            Matrix Tmatrix;
            float si;
            int MarkAlter, ySign;
            float ringAngle;
            //--------------P2 rotation control -----
            Quaternion lastQuaternion, qParallel;
            Quaternion BaseQuaternion = Quaternion.Identity;
            //--------------P1 level ---------------
            int ss, tt, ss2, tt2;
            clsHermite H = new clsHermite();
            float PlaX, PlaZ, PlaY;
            Matrix lMatrix = Matrix.Identity;
            float Theta2 = 0;
            //--------------Vertex Num --------------
            cmd.VertexIndex = new int[5];
            cmd.Notch = new int[5];
            // Levels run from 4 downward. Each level restarts from Base.ParallelFrame and
            // Base.Theta, so the values saved after the loop come from the Base.Level pass.
            for (int Level = 4; Level >= Base.Level; Level--)
            {
                lMatrix = Base.ParallelFrame;
                Theta2 = Base.Theta;
                // Negative when an odd number of scale axes are mirrored. The ring's phase
                // direction is flipped to match.
                MarkAlter = Math.Sign(BScale.X * BScale.Y * BScale.Z);
                // H gives the radius profile (H.x) and an axial offset (H.y - t) for each t. Its
                // tangents come from Ox, Oy, Tx and Ty.
                H.SetHermiteValuesXY(0f, 0f, 0f, 1f, Ox, Oy, -Tx, Ty);
                PlaY = DistanceY * BScale.Y;
                // For Bud, LevelSet's outputs are taken in swapped order: Xi is the number of ring
                // segments and Zi the number of rows.
                ALifeEffect.LevelSet(DrawType.Bud, DistanceY, Level, out step, out Xi, out Zi, out cmd.Notch[Level]);
                // The vertex count comes from the precomputed index table for this level and
                // notch, not from Xi and Zi.
                int TempVertexNum = mDX.PassIndex[Level, cmd.Notch[Level]].VertexNum;
                int vi = DrawCmd.ResizeVerts(TempVertexNum);
                cmd.VertexIndex[Level] = vi;
                k = 0;
                pBa = new Vector3(0, 0, 0);
                // The first chord is compared with the normalised start direction, so the frame's
                // first parallel-transport turn measures from VecStart.
                pBb = Vector3.Normalize(VecStart);
                lastQuaternion = Base.lastFrame;
                BaseQuaternion = Quaternion.Multiply(Quaternion.Multiply(Base.LocalRotation, BaseQuaternionCmd), Base.ForceQuaternion);
                if (Tension > 1)
                {
                    Matrix M = Matrix.RotationQuaternion(BaseQuaternion);
                    ySign = Math.Sign(BScale.Y);
                    BaseQuaternion = Quaternion.Multiply(BaseQuaternion, Lib.ParallelQuaternion(Vector3.Scale(new Vector3(M.M21, M.M22, M.M23), ySign), VecEnd));
                }
                // Start frame of the tube: start scale and the incoming frame. lMatrix is then
                // turned so its Y axis matches the frame's Y axis.
                Tmatrix = Matrix.Multiply(Matrix.Scaling(LScale), Matrix.RotationQuaternion(lastQuaternion));
                lMatrix = Matrix.Multiply(lMatrix, Lib.ParallelMatrix(new Vector3(lMatrix.M21, lMatrix.M22, lMatrix.M23), new Vector3(Tmatrix.M21, Tmatrix.M22, Tmatrix.M23)));
                // A Y rotation makes up the difference between the stored Theta2 and the angle
                // ThetaCal gives for the new pair. Theta2 is then re-read and used as the ring's
                // phase offset.
                lMatrix = Matrix.Multiply(Matrix.RotationY(Theta2 - ThetaCal(Tmatrix, lMatrix)), lMatrix);
                Theta2 = ThetaCal(Tmatrix, lMatrix);
                for (int xi = 0; xi < Xi; xi++)
                {
                    // With the CENTER_OPEN bit, the first ring is a full unit ring in the start
                    // frame. It is scaled uniformly in fold mode.
                    if ((intJoin & (int)ConstData.BUD_JOIN.CENTER_OPEN) != 0)
                    {
                        ringAngle = (float)(Math.PI * 2.0f * xi / Xi);
                        Ring = new Vector3((float)(-Math.Cos((double)(ringAngle + Theta2 * MarkAlter))), 0, (float)(-Math.Sin((double)(ringAngle + Theta2 * MarkAlter))));
                        if (mboolFoldOrder)
                        {
                            q = GetFoldDefome(1 - (float)xi / (float)Xi, 1) + 1;
                            DrawCmd.verts[vi + k].v = Vector3.TransformCoordinate(Ring, Matrix.Multiply(Tmatrix, Matrix.Scaling(q, q, q)));
                        }
                        else
                        {
                            DrawCmd.verts[vi + k].v = Vector3.TransformCoordinate(Ring, Tmatrix);
                        }
                    }
                    else
                    {
                        ringAngle = (float)(Math.PI * 2.0f * xi / Xi);
                        // Otherwise the base ring has radius 0.01 at the origin, which closes the
                        // tube to a point. Its phase uses Base.Theta.
                        DrawCmd.verts[vi + k].v = new Vector3((float)(-Math.Cos((double)(ringAngle + Base.Theta * MarkAlter))) * 0.01f, 0, -(float)Math.Sin((double)(ringAngle + Base.Theta * MarkAlter)) * 0.01f);
                    }
                    DrawCmd.verts[vi + k].weight0 = 0;
                    if (xi == 0) { Top = DrawCmd.verts[vi + k].v; }
                    k++;
                }
                // The seam vertex repeats the ring's first point, so texture U can run from 0 to 1
                // without wrapping.
                DrawCmd.verts[vi + k].v = Top;
                DrawCmd.verts[vi + k].weight0 = 0;
                k++;
                // pBa is still the origin here, so the first reference point is the tube's start.
                if (Level == 4 && Point != null)
                {
                    Point[0] = pBa;
                }
                // Starts one step in because the t = 0 ring is already written. The same snap-to-1
                // rule as in cmdTape keeps the last row at exactly t = 1.
                for (float t = 0f + step; t <= 1d + step * 0.5; t += step)
                {
                    if (Math.Abs(t - 1f) < step * 0.5) { t = 1f; }
                    si = (float)Math.Sqrt(t);
                    Ba = new Vector3(Hermite.x(t), Hermite.y(t), Hermite.z(t));
                    // Scale easing mixes smoothstep (3t² - 2t³) with linear t by Tension / 2. At t
                    // = 0.25 smoothstep is 0.15625, so Tension 1 gives 0.5 * 0.15625 + 0.5 * 0.25
                    // ≈ 0.203, and Tension 0 keeps 0.25.
                    s = (float)(-2.0f * Math.Pow((double)t, 3) + 3.0f * Math.Pow((double)t, 2));
                    s = s * Tension * 0.5f + t * (1 - Tension * 0.5f);
                    q = (float)Math.Pow((double)t, 3);
                    // The chord is normalised here because it also serves as the unit direction
                    // for the PlaZ offset below.
                    Bb = Vector3.Subtract(Ba, pBa);
                    Bb.Normalize();
                    qParallel = Lib.ParallelQuaternion(pBb, Bb);
                    lastQuaternion = Quaternion.Multiply(lastQuaternion, qParallel);
                    Tmatrix = Matrix.Multiply(Matrix.Scaling(Vector3.Lerp(LScale, BScale, s)), Matrix.RotationQuaternion(Quaternion.Slerp(lastQuaternion, BaseQuaternion, q)));
                    // The parallel frame is aligned to the new Y axis and Theta2 is read before
                    // the chord rotation is applied. The order matters because Theta2 sets this
                    // ring's phase.
                    lMatrix = Matrix.Multiply(lMatrix, Lib.ParallelMatrix(new Vector3(lMatrix.M21, lMatrix.M22, lMatrix.M23), new Vector3(Tmatrix.M21, Tmatrix.M22, Tmatrix.M23)));
                    Theta2 = ThetaCal(Tmatrix, lMatrix);
                    lMatrix = Matrix.Multiply(lMatrix, Matrix.RotationQuaternion(qParallel));
                    PlaX = H.x(t) * DistanceY;
                    // A zero radius would collapse the ring and leave zero-length normals, so it
                    // is replaced by 0.01.
                    if (PlaX == 0) { PlaX = 0.01f; }
                    // H.y minus t is how far the profile departs from a straight run. Scaled by
                    // PlaY, that distance shifts the ring along the chord.
                    PlaZ = (H.y(t) - t) * PlaY;
                    for (int xi = 0; xi < Xi; xi++)
                    {
                        ringAngle = (float)(Math.PI * 2.0f * xi / Xi);
                        Ring = new Vector3((float)(-Math.Cos((double)(ringAngle + Theta2 * MarkAlter))), 0, (float)(-Math.Sin((double)(ringAngle + Theta2 * MarkAlter))));
                        // intJoin picks the radius rule: 0 uses PlaX alone, 1 adds t (grows from
                        // the base), 2 adds 1 - t (wide at the base), 3 adds 1. Any other value
                        // leaves a unit ring.
                        switch (intJoin)
                        {
                            case 0:
                                Ring.X = Ring.X * PlaX;
                                Ring.Z = Ring.Z * PlaX;
                                break;
                            case 1:
                                Ring.X = Ring.X * t + Ring.X * PlaX;
                                Ring.Z = Ring.Z * t + Ring.Z * PlaX;
                                break;
                            case 2:
                                Ring.X = Ring.X * (1 - t) + Ring.X * PlaX;
                                Ring.Z = Ring.Z * (1 - t) + Ring.Z * PlaX;
                                break;
                            case 3:
                                Ring.X = Ring.X + Ring.X * PlaX;
                                Ring.Z = Ring.Z + Ring.Z * PlaX;
                                break;
                        }
                        if (mboolFoldOrder)
                        {
                            // In fold mode the ring is scaled uniformly by one plus the fold
                            // offset for this segment and row.
                            q = GetFoldDefome(1 - (float)xi / (float)Xi, 1 - t) + 1;
                            DrawCmd.verts[vi + k].v = Vector3.Add(Vector3.Add(Vector3.TransformCoordinate(Ring, Matrix.Multiply(Tmatrix, Matrix.Scaling(q, q, q))), Ba), Vector3.Scale(Bb, PlaZ));
                        }
                        else
                        {
                            DrawCmd.verts[vi + k].v = Vector3.Add(Vector3.Add(Vector3.TransformCoordinate(Ring, Tmatrix), Ba), Vector3.Scale(Bb, PlaZ));
                        }
                        DrawCmd.verts[vi + k].weight0 = si;
                        if (xi == 0) { Top = DrawCmd.verts[vi + k].v; }
                        k++;
                    }
                    DrawCmd.verts[vi + k].v = Top;
                    DrawCmd.verts[vi + k].weight0 = si;
                    pBa = Ba;
                    pBb = Bb;
                    k++;
                }
                // Point[5] is the last curve point. Points 1 to 4 are four ring points 90 degrees
                // apart at t = 0.5, with radius 0.5 + PlaX when intJoin is non-zero. They are
                // offset along VecEnd.
                if (Level == 4 && Point != null)
                {
                    Point[5] = Ba;
                    Tmatrix = Matrix.Multiply(Matrix.Scaling(Vector3.Lerp(LScale, BScale, 0.5f)), Matrix.RotationQuaternion(Quaternion.Slerp(lastQuaternion, BaseQuaternion, 0.5f)));
                    Ba = new Vector3(Hermite.x(0.5f), Hermite.y(0.5f), Hermite.z(0.5f));
                    Bb = Vector3.Normalize(VecEnd);
                    PlaX = H.x(0.5f) * DistanceY;
                    PlaZ = (H.y(0.5f) - 0.5f) * PlaY;
                    for (int xi = 0; xi <= 3; xi++)
                    {
                        ringAngle = (float)(Math.PI * 2.0f * xi / 4);
                        pBa = new Vector3((float)(-Math.Cos((double)(ringAngle + Base.Theta * MarkAlter))), 0, -(float)Math.Sin((double)(ringAngle + Base.Theta * MarkAlter)));
                        if (intJoin != 0)
                        {
                            pBa.X = pBa.X * 0.5f + pBa.X * PlaX;
                            pBa.Z = pBa.Z * 0.5f + pBa.Z * PlaX;
                        }
                        else
                        {
                            pBa.X = pBa.X * PlaX;
                            pBa.Z = pBa.Z * PlaX;
                        }
                        Point[1 + xi] = Vector3.Add(Vector3.Add(Vector3.TransformCoordinate(pBa, Tmatrix), Ba), Vector3.Scale(Bb, PlaZ));
                    }
                }
                for (k = 0; k < (Xi + 1) * Zi; k += (Xi + 1))
                {
                    for (int xi = 0; xi < Xi; xi++)
                    {
                        // Corners of one quad: ss is the current ring point, tt the next segment,
                        // ss2 and tt2 the same pair on the next ring. The triangle and Rev rules
                        // are the same as in cmdTape.
                        ss = k + xi;
                        tt = k + xi + 1;
                        ss2 = k + xi + (Xi + 1);
                        tt2 = k + xi + 1 + (Xi + 1);
                        if (cmd.Rev >= 0)
                        {
                            pBa = Vector3.Subtract(DrawCmd.verts[vi + ss].v, DrawCmd.verts[vi + tt].v);
                            Ba = Vector3.Subtract(DrawCmd.verts[vi + ss].v, DrawCmd.verts[vi + tt2].v);
                            Top = Vector3.Cross(Ba, pBa);
                            pBa = Vector3.Subtract(DrawCmd.verts[vi + ss].v, DrawCmd.verts[vi + tt2].v);
                            Ba = Vector3.Subtract(DrawCmd.verts[vi + ss].v, DrawCmd.verts[vi + ss2].v);
                            Top = Vector3.Add(Top, Vector3.Cross(Ba, pBa));
                        }
                        else
                        {
                            pBa = Vector3.Subtract(DrawCmd.verts[vi + ss].v, DrawCmd.verts[vi + tt2].v);
                            Ba = Vector3.Subtract(DrawCmd.verts[vi + ss].v, DrawCmd.verts[vi + tt].v);
                            Top = Vector3.Cross(Ba, pBa);
                            pBa = Vector3.Subtract(DrawCmd.verts[vi + ss].v, DrawCmd.verts[vi + ss2].v);
                            Ba = Vector3.Subtract(DrawCmd.verts[vi + ss].v, DrawCmd.verts[vi + tt2].v);
                            Top = Vector3.Add(Top, Vector3.Cross(Ba, pBa));
                        }
                        Top.Normalize();
                        DrawCmd.verts[vi + ss].n.Add(Top);
                        DrawCmd.verts[vi + tt].n.Add(Top);
                        DrawCmd.verts[vi + ss2].n.Add(Top);
                        DrawCmd.verts[vi + tt2].n.Add(Top);
                        // At level 4, only the first quad of each row gets a face normal.
                        if (Level == 4) { break; }
                    }
                }
                // The seam vertex and the first vertex of each ring share one summed normal, so
                // shading is continuous across the seam. All Zi + 1 rings are covered.
                for (k = 0; k <= (Xi + 1) * Zi; k += (Xi + 1))
                {
                    DrawCmd.verts[vi + k].n = Vector3.Add(DrawCmd.verts[vi + k].n, DrawCmd.verts[vi + k + Xi].n);
                    DrawCmd.verts[vi + k + Xi].n = DrawCmd.verts[vi + k].n;
                }
                // When Ox exceeds three times Oy (e.g. Ox = 4, Oy = 1), the whole base ring, seam
                // included, gets a single normal. It is the sum of its Xi normals, normalised
                // below.
                if (Math.Abs(Ox) > Math.Abs(Oy) * 3)
                {
                    Ba = new Vector3(0, 0, 0);
                    for (int xi = 0; xi < Xi; xi++)
                    {
                        Ba = Vector3.Add(Ba, DrawCmd.verts[vi + xi].n);
                    }
                    for (int xi = 0; xi <= Xi; xi++)
                    {
                        DrawCmd.verts[vi + xi].n = Ba;
                    }
                }
                // The same single-normal treatment for the last ring, chosen by Tx against Ty. k
                // is set to that ring's first vertex.
                if (Math.Abs(Tx) > Math.Abs(Ty) * 3)
                {
                    pBa = new Vector3(0, 0, 0);
                    k = (Xi + 1) * Zi;
                    for (int xi = 0; xi < Xi; xi++)
                    {
                        pBa = Vector3.Add(pBa, DrawCmd.verts[vi + k + xi].n);
                    }
                    for (int xi = 0; xi <= Xi; xi++)
                    {
                        DrawCmd.verts[vi + k + xi].n = pBa;
                    }
                }
                // Turns every accumulated normal sum into a unit normal for this level.
                for (k = 0; k < TempVertexNum; k++)
                {
                    DrawCmd.verts[vi + k].n.Normalize();
                }
                //-------------------------- Texture UV
                if (cmd.Mat != null)
                {
                    // Rows follow t with V flipped, and columns follow the ring index. The seam
                    // vertex gets the column fraction 1 while the first vertex gets 0.
                    k = 0;
                    Lib.TextureParameter TEX = cmd.Mat.Tex;
                    for (float t = 0f; t <= 1d + step * 0.5; t += step)
                    {
                        float Tv = TEX.UVPart.Y + TEX.UVPart.Height * TextUV(1 - t, Base.v0, Base.v1);
                        for (int xi = 0; xi <= Xi; xi++)
                        {
                            float Tu = TEX.UVPart.X + TEX.UVPart.Width * TextUV(1 - (float)xi / (float)Xi, Base.u0, Base.u1);
                            DrawCmd.verts[vi + k].Tu = Tu;
                            DrawCmd.verts[vi + k].Tv = Tv;
                            k++;
                        }
                    }
                }
            }
            // Stores the final parallel frame and phase so the next bud can continue without a
            // twist jump.
            Base.ParallelFrame = lMatrix;
            Base.Theta = Theta2;
            DrawCmd.Add(DrawType.Bud, cmd, Base.ParentIndex);
            mboolMoveCancel = false;
            // Passes -1 as the angle, matching the PassDistance call above, together with the end
            // orientation of the last level built.
            VectorNew(VecEnd, Distance, Tension, -1, BaseQuaternion);
            DrawCmd.SizeSet(Vector3.TransformCoordinate(Base.Position, ObjectMatrixCmd.Top));
            repaint();
            ResetFold();
            return false;
        }
    }
}
