/*
 * Builds, thickens and morphs a leaf mesh laid out on a grid of HexagonNum by HexagonNum
 * positions, either whole (Square) or with two opposite corners cut away (Hexagon). FileOpen reads
 * the leaf settings after the base data, fills the in-between morph frames through MorphExpandCal,
 * then runs BuildLeaf for each detail level from PrimLevel to 4. Level 0 takes every vertex and
 * CreateFace's triangles, while levels 1 to 4 resample the grid to 9, 5, 3 or 2 per side through
 * the nested VCLeaf index helper. All vertex lists share one layout: the grid first, then the
 * optional stalk block of VCStalk vertices, then four side vertices per border segment, and
 * CreateFace, MakeThick, ChinkThick and MorphExpandCal walk those border segments in the same edge
 * order. When PrimBoth is set, MakeThick places a back copy of each vertex mVertexNum slots later
 * and ChinkThick adds border walls joining front and back.
 */
using System;

using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    /// <summary>
    /// Leaf primitive on a grid HexagonNum vertices wide, where HexagonNum = (mintGridNum - 1) * 3
    /// - 2 is recomputed wherever it is needed; a grid number of 4 gives 7 and a grid number of 5
    /// gives 10. Grid vertices come first, numbered row by row through VCLeaf.VC, and the optional
    /// stalk and side vertices follow from VCBase onward.
    /// </summary>
    class lifLeaf : lifPrimitive
    {
        /// <summary>
        /// Square keeps every grid position. Hexagon drops positions far off the main diagonal
        /// (column minus row beyond HexagonNum - 1 - (HexagonNum - 1) / 2 either way), so the (0,
        /// last) and (last, 0) corners are cut and the (0, 0) to (last, last) diagonal stays whole.
        /// </summary>
        private enum LKind
        {
            Hexagon,
            Square,
        }
        /// <summary>
        /// Read from the file. Every method derives the grid side HexagonNum from it, and the stalk
        /// code uses mintGridNum - 1 as the number of six-vertex tube loops.
        /// </summary>
        private int mintGridNum;
        /// <summary>
        /// Read from the file as a 16-bit value and cast straight to the enum, so 0 is Hexagon and
        /// 1 is Square.
        /// </summary>
        private lifLeaf.LKind mleafKind;
        /// <summary>
        /// Flips which diagonal splits each grid cell. CreateFace, BuildLeaf and MakeThickNormal
        /// test it the same way, so the normals used for thickness come from the same triangles
        /// that are drawn.
        /// </summary>
        private bool mboolSideways;
        /// <summary>
        /// Adds a block of VCStalk vertices after the grid: seven per diagonal segment (a copy of
        /// the diagonal vertex, then a run of six), one tip vertex, then loops of six for the tube
        /// and one end vertex.
        /// </summary>
        private bool mboolStalk;
        /// <summary>
        /// Adds four extra vertices per border segment after the stalk block, plus the triangles
        /// that reach them; with thickness, the walls also pass through them.
        /// </summary>
        private bool mboolSide;
        /// <summary>
        /// Leaves the borders where the first or the second grid index is 0 without side vertices;
        /// the two borders at the last index and the Hexagon cut edges keep them.
        /// </summary>
        private bool mboolHalf;

        /// <summary>
        /// Chooses the shaped thickness in MakeThick (Hermite profile plus back copies) over the
        /// base class version; ChinkThick also needs it before it adds any walls.
        /// </summary>
        private bool mboolThick;
        /// <summary>
        /// Scales the base thickness mThickSize * 0.02 * r used in MakeThick, and also decides
        /// which detail levels get walls in ChinkThick.
        /// </summary>
        private float mThickSize;
        /// <summary>
        /// Four tangents for the two Hermite curves set up in LeafThickCal(). Entries 0 and 1 shape
        /// the curve sampled across each anti-diagonal, and entries 2 and 3 shape the curve sampled
        /// along the diagonal.
        /// </summary>
        private Vector2[] mLeafThick = new Vector2[4];
        /// <summary>
        /// Rebuilt from mLeafThick at the start of each thick MakeThick call and sampled in
        /// LeafThickCal(U, V).
        /// </summary>
        private clsHermite mHermiteH = new clsHermite();
        private clsHermite mHermiteV = new clsHermite();

        public lifLeaf(ALifeEffect myEffect, lifPrimitives myPrimitives)
            : base(myEffect, myPrimitives)
        {
        }
        /// <summary>
        /// Reads the leaf fields in a fixed order after the base data. Every value, the booleans
        /// included, is a 16-bit integer except mThickSize and the tangents, which are singles, so
        /// this order has to match the file layout exactly.
        /// </summary>
        public override void FileOpen(System.IO.BinaryReader fr)
        {
            base.FileOpen(fr);
            mintGridNum = fr.ReadInt16();

            mleafKind = (lifLeaf.LKind)fr.ReadInt16();

            // Convert.ToBoolean turns any nonzero 16-bit value into true.
            mboolSideways = Convert.ToBoolean(fr.ReadInt16());
            mboolStalk = Convert.ToBoolean(fr.ReadInt16());
            mboolSide = Convert.ToBoolean(fr.ReadInt16());
            mboolHalf = Convert.ToBoolean(fr.ReadInt16());

            mboolThick = Convert.ToBoolean(fr.ReadInt16());
            mThickSize = fr.ReadSingle();
            // Four tangent pairs, each read X first and then Y.
            for (int i = 0; i <= 3; ++i)
            {
                mLeafThick[i].X = fr.ReadSingle();
                mLeafThick[i].Y = fr.ReadSingle();
            }

            // Morph frames are filled only after base.FileOpen has loaded the key shapes. A
            // flagged index i is the far end of a span whose near end is i - 5, and the four
            // frames between them are overwritten, so flagged indices are expected to be at least
            // 5.
            for (int i = 0; i < aryVertex.Length; ++i)
            {
                if (aryVertex[i].MorphExpand)
                {
                    MorphExpandSet(i);
                }
            }

            // Index lists are built for the detail levels from PrimLevel through 4. BuildLeaf only
            // picks vertex indices, so it does not depend on the positions filled above.
            for (int i = PrimLevel; i <= 4; ++i)
            {
                BuildLeaf(i);
            }
        }

        /// <summary>
        /// Fills PFace[intLevel] with the vertex slots and triangles for one detail level. Level 0
        /// uses the whole mesh. Levels 1 to 4 resample the grid to 9, 5, 3 or 2 vertices per side,
        /// fewer if HexagonNum is smaller. With a stalk, it then appends a reduced stalk whose
        /// vertices go after the grid slots, so slots from LevelVCBase upward belong to the stalk.
        /// </summary>
        private void BuildLeaf(int intLevel)
        {
            int LevelVCBase, HexagonNum;
            int t, C, C1, C2, C3;
            int i, j, PC, Step;
            float X, Y;
            VCLeaf VC;
            short[] Face;
            // Level 0 maps slot i to vertex i for the whole mesh and copies CreateFace's triangles
            // one by one, reading three indices per triangle.
            if (intLevel == 0)
            {
                PFace[intLevel].Vpt = new short[mVertexNum];
                for (i = 0; i < mVertexNum; ++i)
                {
                    SelectVertex(intLevel, i, i);
                }
                CreateFace(out Face, mintGridNum, mboolStalk, mboolSide,
                        mboolHalf, mboolSideways, mleafKind);
                PFace[intLevel].F = new short[Face.Length];
                for(i=0;i<Face.Length/3;++i)
                {
                    SelectFace(intLevel, i, Face[i*3], Face[i*3+1], Face[i*3+2]);
                }
            }
            else
            {
                int c, NumGrid0;
                // c and NumGrid0 are the coarse grid's row and column counts, and they are equal
                // for every level here.
                switch (intLevel)
                {
                    case 1:
                        c = 9;
                        NumGrid0 = 9;
                        break;
                    case 2:
                        c = 5;
                        NumGrid0 = 5;
                        break;
                    case 3:
                        c = 3;
                        NumGrid0 = 3;
                        break;
                    default:
                        c = 2;
                        NumGrid0 = 2;
                        break;
                }

                // Same derived side as elsewhere; for a grid number of 4 it is 7.
                HexagonNum = (mintGridNum - 1) * 3 - 2;

                if (mleafKind == lifLeaf.LKind.Square)
                {
                    // A grid smaller than the level's size is used at full resolution, so with
                    // HexagonNum 4, level 1 gets c = 4.
                    if (HexagonNum < c)
                    {
                        c = HexagonNum;
                    }
                    if (HexagonNum < NumGrid0)
                    {
                        NumGrid0 = HexagonNum;
                    }
                    // X and Y are the steps from a coarse index to a full-grid index, truncated
                    // later. With HexagonNum 7 at level 2, c = 5, so X = 6 / 4 = 1.5, and coarse
                    // rows 0 to 4 land on rows 0, 1, 3, 4 and 6.
                    X = (float)(HexagonNum - 1) / (float)(c - 1);
                    Y = (float)(HexagonNum - 1) / (float)(NumGrid0 - 1);

                    LevelVCBase = c * NumGrid0;
                    // Stalk slots added at this level. Level 1 keeps five of each segment's seven
                    // stalk vertices plus the tip and four vertices of the last tube loop. Other
                    // levels keep two per segment, two of that loop and the tip, which is 2c + 1
                    // in all.
                    if (mboolStalk)
                    {
                        if (intLevel == 1)
                        {
                            C2 = LevelVCBase + ((c - 1) * 5 + 4 + 1);
                            // Grid triangles plus 8c - 4 stalk triangles for level 1: a seam strip
                            // of 2c - 3, three quads between each pair of neighbouring segment
                            // runs, a fan of three, three quads to the tube loop, and a closing
                            // pair.
                            C3 = (c - 1) * (NumGrid0 - 1) * 2 + (c - 1) * 2 * 3 + 3 + (c - 1) * 2 - 1
                                + 2;
                        }
                        else
                        {
                            C2 = LevelVCBase + (c * 2 + 1);
                            // Grid triangles plus a ribbon of two per coarse segment and one
                            // triangle to the tip.
                            C3 = (c - 1) * (NumGrid0 - 1) * 2 + (c - 1) * 2 + 1;
                        }

                    }
                    else
                    {
                        // Without a stalk the level holds only the coarse grid: c * NumGrid0 slots
                        // and two triangles per cell.
                        C2 = LevelVCBase;
                        C3 = (c - 1) * (NumGrid0 - 1) * 2;
                    }

                    PFace[intLevel].Vpt = new short[C2];
                    PFace[intLevel].F = new short[C3 * 3];

                    // Slots fill row by row, NumGrid0 per coarse row, and each points at full-grid
                    // vertex row * HexagonNum + column.
                    t = 0;
                    for (i = 0; i < c; ++i)
                    {
                        for (j = 0; j < NumGrid0; ++j)
                        {
                            // With HexagonNum 7 at level 2, i = 3 and j = 1 give (int)4.5 * 7 +
                            // (int)1.5 = 4 * 7 + 1 = 29.
                            C = (int)(i * X) * HexagonNum + (int)(j * Y);
                            SelectVertex(intLevel, t, C);
                            t = t + 1;
                        }
                    }

                    // j counts the faces written, and t is the slot of the cell's first corner. C
                    // and C3 are the cell's corners in coarse row i, C2 and C1 those in row i + 1,
                    // so C to C1 is one diagonal and C3 to C2 the other.
                    j = 0;
                    t = 0;
                    for (i = 0; i < c - 1; ++i)
                    {
                        for (int k = 0; k < NumGrid0 - 1; ++k)
                        {
                            C = t;
                            C2 = t + NumGrid0;
                            C3 = t + 1;
                            C1 = t + NumGrid0 + 1;
                            if (mboolSideways)
                            {
                                // Sideways cells split along C3 to C2, except the two cells at (0,
                                // 0) and at the far corner, which split along C to C1. Level 4 has
                                // a single cell that is both corners, so the exception is turned
                                // off there.
                                if ((i == 0 & k == 0 | i == c - 2 & k == NumGrid0 - 2)
                                    & !(intLevel == 4))
                                {

                                    SelectFace(intLevel, j, (short)C, (short)C1, (short)C2);
                                    j = j + 1;
                                    SelectFace(intLevel, j, (short)C1, (short)C, (short)C3);
                                    j = j + 1;
                                }
                                else
                                {
                                    SelectFace(intLevel, j, (short)C, (short)C3, (short)C2);
                                    j = j + 1;
                                    SelectFace(intLevel, j, (short)C1, (short)C2, (short)C3);
                                    j = j + 1;
                                }
                            }
                            else
                            {
                                // Otherwise cells split along C to C1, except the cells at the (0,
                                // last) and (last, 0) corners, which split along C3 to C2; level 4
                                // again has no exception.
                                if ((i == 0 & k == NumGrid0 - 2 |
                                    i == c - 2 & k == 0)
                                    & !(intLevel == 4))
                                {
                                    SelectFace(intLevel, j, (short)C, (short)C3, (short)C2);
                                    j = j + 1;
                                    SelectFace(intLevel, j, (short)C1, (short)C2, (short)C3);
                                    j = j + 1;
                                }
                                else
                                {
                                    SelectFace(intLevel, j, (short)C, (short)C1, (short)C2);
                                    j = j + 1;
                                    SelectFace(intLevel, j, (short)C1, (short)C, (short)C3);
                                    j = j + 1;
                                }
                            }
                            t = t + 1;
                        }
                        // This extra step skips the last slot of each row, which starts no cell.
                        t = t + 1;
                    }

                }
                else
                {
                    // For Hexagon, a clamped grid takes its vertex count straight from VCBase;
                    // otherwise the constants below equal VCBase(9), VCBase(5), VCBase(3) and
                    // VCBase(2), which are 61, 19, 7 and 4.
                    if (HexagonNum < c)
                    {
                        c = HexagonNum;
                        NumGrid0 = HexagonNum;
                        LevelVCBase = VCBase(HexagonNum, mleafKind);
                    }
                    else
                    {
                        switch (intLevel)
                        {
                            case 1:
                                LevelVCBase = 61;
                                break;
                            case 2:
                                LevelVCBase = 19;
                                break;
                            case 3:
                                LevelVCBase = 7;
                                break;
                            default:
                                LevelVCBase = 4;
                                break;
                        }
                    }
                    // Step from a coarse diagonal index to a full one, used by the stalk code on
                    // the levels that do not use the split mapping.
                    X = (float)(HexagonNum - 1) / (float)(c - 1);

                    // Triangle count of the corner-cut grid: (c - 1)^2 * 2 minus ((c - 1) / 2)^2 *
                    // 2 for the cut cells, which gives 96 for c = 9, 24 for c = 5 and 6 for c = 3.
                    // With a stalk the stalk triangles are added with the same formulas as the
                    // Square branch.
                    C2 = Convert.ToInt32(Math.Pow((double)(c - 1), 2) * 2
                        - Math.Pow((double)((c - 1) / 2), 2) * 2);

                    if (mboolStalk)
                    {
                        if (intLevel == 1)
                        {
                            C = LevelVCBase + ((c - 1) * 5 + 4 + 1);
                            C2 = C2 + (c - 1) * 2 * 3 + 3 + (c - 1) * 2 - 1
                                + 2;
                        }
                        else
                        {
                            C = LevelVCBase + (c * 2 + 1);
                            C2 = C2 + (c - 1) * 2 + 1;
                        }
                    }
                    else
                    {
                        C = LevelVCBase;
                    }

                    // Array.Resize creates the arrays when they are still null and otherwise keeps
                    // the existing entries up to the new length.
                    Array.Resize(ref PFace[intLevel].Vpt, C);
                    Array.Resize(ref PFace[intLevel].F, C2 * 3);

                    // The sizes are equal only when the grid was clamped, because HexagonNum is 1
                    // more than a multiple of 3 and none of 9, 5, 3 or 2 is; in that case slot j
                    // is simply vertex j.
                    if (HexagonNum == c)
                    {
                        for (j = 0; j < LevelVCBase; ++j)
                        {
                            SelectVertex(intLevel, j, j);
                        }
                    }
                    else
                    {
                        // Otherwise LevelVC maps each coarse slot to a full-grid vertex, so the
                        // coarse grid's cut edges land on the full grid's cut edges.
                        VC = new VCLeaf(HexagonNum, mleafKind);
                        for (t = 0; t < LevelVCBase; ++t)
                        {
                            SelectVertex(intLevel, t, VC.LevelVC(intLevel, t));
                        }
                    }

                    j = 0;
                    // Levels 1 and 2 triangulate the coarse grid with its own VCLeaf, so C to C3
                    // are coarse slot numbers, and -1 marks cut corners that BuildSetFace skips
                    // without using a face slot.
                    if (intLevel == 1 || intLevel == 2)
                    {
                        VC = new VCLeaf(c, mleafKind);
                        for (i = 0; i < c - 1; ++i)
                        {
                            for (t = 0; t < NumGrid0 - 1; ++t)
                            {
                                C = VC.VC(i, t);
                                C1 = VC.VC(i + 1, t);
                                C2 = VC.VC(i, t + 1);
                                C3 = VC.VC(i + 1, t + 1);
                                // Sideways cells try the C2 to C1 diagonal first. If that triangle
                                // touches a cut corner, the cut took C1 or C2, so the cell is
                                // split along C to C3 instead, and only the half that is still
                                // whole gets written.
                                if (mboolSideways)
                                {
                                    if (i == 0 & t == 0 | i == c - 2 & t == NumGrid0 - 2)
                                    {
                                        BuildSetFace(intLevel, ref j, C, C3, C1);
                                        BuildSetFace(intLevel, ref j, C3, C, C2);
                                    }
                                    else if (BuildSetFace(intLevel, ref j, C, C2, C1))
                                    {
                                        BuildSetFace(intLevel, ref j, C3, C1, C2);
                                    }
                                    else
                                    {
                                        BuildSetFace(intLevel, ref j, C, C3, C1);
                                        BuildSetFace(intLevel, ref j, C3, C, C2);
                                    }
                                }
                                else
                                {
                                    // Non-sideways cells split along C to C3, except the (0, last)
                                    // and (last, 0) corner cells, which try C2 to C1 first with
                                    // the same fallback.
                                    if (i == 0 & t == NumGrid0 - 2 | i == c - 2 & t == 0)
                                    {
                                        if (BuildSetFace(intLevel, ref j, C, C2, C1))
                                        {
                                            BuildSetFace(intLevel, ref j, C3, C1, C2);
                                        }
                                        else
                                        {
                                            BuildSetFace(intLevel, ref j, C, C3, C1);
                                            BuildSetFace(intLevel, ref j, C3, C, C2);
                                        }
                                    }
                                    else
                                    {
                                        BuildSetFace(intLevel, ref j, C, C3, C1);
                                        BuildSetFace(intLevel, ref j, C3, C, C2);
                                    }
                                }
                            }
                        }
                    }
                    else if (intLevel == 3)
                    {
                        // Level 3's seven slots sit in rows of 2, 3 and 2 as in LevelVC's L3
                        // table, with slot 3 at the center, and these six triangles fan around it.
                        BuildSetFace(intLevel, ref j, 0, 3, 2);
                        BuildSetFace(intLevel, ref j, 0, 1, 3);
                        BuildSetFace(intLevel, ref j, 1, 4, 3);
                        BuildSetFace(intLevel, ref j, 2, 3, 5);
                        BuildSetFace(intLevel, ref j, 3, 6, 5);
                        BuildSetFace(intLevel, ref j, 3, 4, 6);
                    }
                    else if (intLevel == 4)
                    {
                        // Level 4's four slots are vertex 0, two points on the cut edges, and the
                        // far corner; the two triangles share the 0 to 3 diagonal.
                        BuildSetFace(intLevel, ref j, 0, 3, 2);
                        BuildSetFace(intLevel, ref j, 0, 1, 3);
                    }
                }

                // Stalk slots start at LevelVCBase, right after the grid slots, and the face loops
                // below depend on their exact order.
                if (mboolStalk)
                {
                    if (intLevel == 1)
                    {
                        t = LevelVCBase;
                        for (i = 0; i < c - 1; ++i)
                        {
                            // Hexagon level 1 picks diagonal segments with LevelVC's split
                            // mapping: coarse steps 0 to 4 cover full steps 0 to (HexagonNum - 1)
                            // / 2, and coarse steps 5 to 7 start from HexagonNum - 1 minus that.
                            // With HexagonNum 10 the chosen full segments are 0, 1, 2, 3, 4, 6, 7
                            // and 8.
                            if (mleafKind == LKind.Hexagon)
                            {
                                if (c == HexagonNum)
                                {
                                    C = VCBase(HexagonNum, mleafKind) + (i * 7);
                                }
                                else
                                {
                                    if (i <= 4)
                                    {
                                        Step = (int)(i / 4f * ((HexagonNum - 1) / 2));
                                    }
                                    else
                                    {
                                        Step = (int)((i - 4) / 4f * ((HexagonNum - 1) / 2))
                                            + (HexagonNum - 1) - (HexagonNum - 1) / 2;
                                    }
                                    C = VCBase(HexagonNum, mleafKind) + (Step * 7);
                                }
                            }
                            else
                            {
                                // Square levels scale the segment index with X and truncate, as
                                // for the grid slots.
                                C = VCBase(HexagonNum, mleafKind) + ((int)(i * X) * 7);
                            }

                            // Each coarse segment keeps five of its seven stalk vertices, offsets
                            // 0, 1, 3, 4 and 6: the diagonal copy and four of the six run
                            // vertices.
                            SelectVertex(intLevel, t, C);
                            t = t + 1;
                            SelectVertex(intLevel, t, C + 1);
                            t = t + 1;
                            SelectVertex(intLevel, t, C + 3);
                            t = t + 1;
                            SelectVertex(intLevel, t, C + 4);
                            t = t + 1;
                            SelectVertex(intLevel, t, C + 6);
                            t = t + 1;
                        }
                        // The tip vertex, at VCBase + (HexagonNum - 1) * 7, follows the segments.
                        C = VCBase(HexagonNum, mleafKind) + ((HexagonNum - 1) * 7);

                        SelectVertex(intLevel, t, C);
                        t = t + 1;
                        // Then come offsets 0, 2, 3 and 5 of the last tube loop, which starts at
                        // tip + 1 + (mintGridNum - 2) * 6.
                        C = VCBase(HexagonNum, mleafKind) + ((HexagonNum - 1) * 7)
                            + 1 + (mintGridNum - 2) * 6;
                        SelectVertex(intLevel, t, C);
                        t = t + 1;
                        SelectVertex(intLevel, t, C + 2);
                        t = t + 1;
                        SelectVertex(intLevel, t, C + 3);
                        t = t + 1;
                        SelectVertex(intLevel, t, C + 5);
                        t = t + 1;
                    }
                    else
                    {
                        // Coarser levels store two vertices of the last tube loop (offsets 5 and
                        // 2), then two run vertices per segment (offsets 6 and 3), then the tip,
                        // so consecutive pairs form a ribbon.
                        t = LevelVCBase;

                        C = VCBase(HexagonNum, mleafKind)
                            + ((HexagonNum - 1) * 7)
                            + 1 + (mintGridNum - 2) * 6;
                        SelectVertex(intLevel, t, C + 5);
                        t = t + 1;
                        SelectVertex(intLevel, t, C + 2);
                        t = t + 1;

                        for (i = 0; i < c - 1; ++i)
                        {
                            // Hexagon level 2 uses the same split mapping as level 1, with 2 in
                            // place of 4.
                            if (mleafKind == lifLeaf.LKind.Hexagon & intLevel == 2)
                            {
                                if (i <= 2)
                                {
                                    Step = (int)(i / 2f * ((HexagonNum - 1) / 2));
                                }
                                else
                                {
                                    Step = (int)((i - 2) / 2f * ((HexagonNum - 1) / 2))
                                        + (HexagonNum - 1) - (HexagonNum - 1) / 2;
                                }
                                C = VCBase(HexagonNum, mleafKind) + (Step * 7);
                            }
                            else
                            {
                                C = VCBase(HexagonNum, mleafKind) + ((int)(i * X) * 7);
                            }

                            SelectVertex(intLevel, t, C + 6);
                            t = t + 1;
                            SelectVertex(intLevel, t, C + 3);
                            t = t + 1;
                            C = C + 7;
                        }
                        C = VCBase(HexagonNum, mleafKind) + ((HexagonNum - 1) * 7);

                        SelectVertex(intLevel, t, C);

                    }
                    // t restarts at the first stalk slot for the face loops below.
                    t = LevelVCBase;
                    if (intLevel == 1)
                    {
                        // Level 1 first rewires the grid triangles on the diagonal, as CreateFace
                        // does at level 0, so the triangles on the x > z side use the stalk copies
                        // at LevelVCBase + i * 5 instead of the diagonal vertices. PC can find
                        // those triangles by slot only because BuildSetFace packed the faces in
                        // cell order.
                        VC = new VCLeaf(c, mleafKind);
                        for (i = 0; i < c - 1; ++i)
                        {
                            if (i != 0)
                            {
                                // Second triangle of cell (i, i - 1), whose diagonal corner
                                // becomes copy i. With PrimReverse set, SelectFace stores that
                                // corner in a different slot, so the index written differs.
                                PC = VC.PC(i, i - 1) + 1;
                                if(PrimReverse)
                                {
                                    PFace[intLevel].F[PC * 3 + 1] = (short)(LevelVCBase + (i * 5));
                                }
                                else
                                {
                                    PFace[intLevel].F[PC * 3 + 2] = (short)(LevelVCBase + (i * 5));
                                }
                            }
                            // First triangle of the diagonal cell: its first corner becomes copy
                            // i, and, except on the last cell, the corner at (i + 1, i + 1)
                            // becomes copy i + 1.
                            PC = VC.PC(i, i);
                            PFace[intLevel].F[PC * 3] = (short)(LevelVCBase + (i * 5));
                            if (i != c - 2)
                            {
                                if(PrimReverse)
                                {
                                    PFace[intLevel].F[PC * 3 + 2] = (short)(LevelVCBase + ((i + 1) * 5));
                                }
                                else
                                {
                                    PFace[intLevel].F[PC * 3 + 1] = (short)(LevelVCBase + ((i + 1) * 5));
                                }
                            }
                        }
                        // Seam strip between the diagonal vertices and their copies, two triangles
                        // per segment; the last segment gets one triangle, because it ends on the
                        // far corner, which has no copy.
                        for (i = 0; i < c - 2; i++)
                        {
                            C = VC.VC(i, i);
                            C1 = LevelVCBase + (i * 5);
                            C2 = VC.VC(i + 1, i + 1);
                            C3 = LevelVCBase + ((i + 1) * 5);

                            SelectFace(intLevel, j, (short)C, (short)C2, (short)C1);
                            j = j + 1;
                            SelectFace(intLevel, j, (short)C3, (short)C1, (short)C2);
                            j = j + 1;
                        }

                        C = VC.VC(i, i);
                        C1 = LevelVCBase + (i * 5);
                        C2 = VC.VC(i + 1, i + 1);

                        SelectFace(intLevel, j, (short)C, (short)C2, (short)C1);
                        j = j + 1;

                        // Joins each segment's four run vertices (offsets 1 to 4 of its five-slot
                        // group) to the next segment's with three quads; t moves five slots per
                        // segment.
                        for (i = 1; i < c - 1; ++i)
                        {
                            for (int k = 1; k <= 3; ++k)
                            {
                                C = t + k;
                                C1 = t + 5 + k;
                                C2 = t + 1 + k;
                                C3 = t + 5 + 1 + k;
                                SelectFace(intLevel, j, (short)C, (short)C1, (short)C2);
                                j = j + 1;
                                SelectFace(intLevel, j, (short)C3, (short)C2, (short)C1);
                                j = j + 1;
                            }
                            t = t + 5;
                        }

                        // Fan of three triangles from the last segment's run to the tip, which
                        // sits at slot t + 5.
                        C = t + 5;
                        for (int k = 0; k <= 2; ++k)
                        {
                            C1 = t + 2 + k;
                            C2 = t + 1 + k;
                            SelectFace(intLevel, j, (short)C, (short)C1, (short)C2);
                            j = j + 1;
                        }
                        // t + 6 is the first of the four tube-loop slots, and these three quads
                        // join that loop to the first segment's run.
                        t = t + 6;
                        for (int k = 0; k <= 2; ++k)
                        {
                            C = t + k;
                            C1 = LevelVCBase + 1 + k;
                            C2 = t + 1 + k;
                            C3 = LevelVCBase + 2 + k;
                            SelectFace(intLevel, j, (short)C, (short)C1, (short)C2);
                            j = j + 1;
                            SelectFace(intLevel, j, (short)C3, (short)C2, (short)C1);
                            j = j + 1;
                        }

                        // Closing pair between copy 0, the ends of the tube loop, and grid slot 0.
                        C = LevelVCBase;
                        C1 = t;
                        C2 = 0;
                        C3 = t + 2 + 1;
                        SelectFace(intLevel, j, (short)C, (short)C1, (short)C2);
                        j = j + 1;
                        SelectFace(intLevel, j, (short)C3, (short)C2, (short)C1);
                        j = j + 1;

                    }
                    else
                    {
                        // Coarser levels make a ribbon: each step joins pair (t, t + 1) to pair (t
                        // + 2, t + 3), and one last triangle reaches the tip.
                        for (i = 0; i < c - 1; ++i)
                        {
                            C = t;
                            C1 = t + 2;
                            C2 = t + 1;
                            C3 = t + 2 + 1;
                            SelectFace(intLevel, j, (short)C, (short)C1, (short)C2);
                            j = j + 1;
                            SelectFace(intLevel, j, (short)C3, (short)C2, (short)C1);
                            j = j + 1;

                            t = t + 2;
                        }
                        C = t + 2;
                        C1 = t + 1;
                        C2 = t;

                        SelectFace(intLevel, j, (short)C, (short)C1, (short)C2);
                    }

                }
            }
        }

        /// <summary>
        /// Number of grid vertices, which is also the index of the first stalk vertex. Square gives
        /// HV * HV. Hexagon removes two cut corners of s(s + 1) / 2 each, with s = (HV - 1) / 2.
        /// </summary>
        private int VCBase(int HV, lifLeaf.LKind leafKind)
        {
            if (leafKind == lifLeaf.LKind.Square)
            {
                return (HV * HV);
            }
            // HV 7 gives 49 - 9 - 3 = 37, and HV 10 gives 100 - 16 - 4 = 80.
            return Convert.ToInt32(HV * HV - Math.Pow((double)((HV - 1) / 2), 2)
                    - (HV - 1) / 2);
        }

        /// <summary>
        /// Writes a triangle at face PC and advances PC only if no corner is -1 (a cut position);
        /// the result lets callers fall back to the other diagonal.
        /// </summary>
        private bool BuildSetFace(int intLevel, ref int PC, int P0, int P1, int P2)
        {
            if (!(P0 == -1 | P1 == -1 | P2 == -1))
            {
                SelectFace(intLevel, PC, (short)P0, (short)P1, (short)P2);
                PC = PC + 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the level 0 triangle list into Face. It first counts the triangles to size the
        /// array, then writes the grid, the stalk triangles and the side triangles. The side pass
        /// overwrites some grid triangles at their VCLeaf.PC slots, so the grid must be written
        /// cell by cell with one or two triangles each.
        /// </summary>
        private void CreateFace(out short[] Face, int GridNum, bool boolStalk,
                    bool boolSide, bool boolHalf, bool boolSideways,
                    lifLeaf.LKind leafKind)
        {
            int j;
            int C, PC;
            int C0, C1, C2, C3;
            int HexagonNum = (GridNum - 1) * 3 - 2;

            lifLeaf.VCLeaf VC = new VCLeaf(HexagonNum, leafKind);

            // Grid triangles: two per cell, minus those the Hexagon cut removes.
            if (leafKind == lifLeaf.LKind.Square)
            {
                j = (int)Math.Pow((double)(HexagonNum - 1), 2) * 2;
            }
            else
            {
                j = (int)Math.Pow((double)(HexagonNum - 1), 2) * 2 -
                    (int)Math.Pow((double)((HexagonNum - 1) / 2), 2) * 2;
            }

            // Stalk triangles: 12 per diagonal segment except 6 for the last, then 12 per tube
            // loop plus a 6-triangle end cap.
            if (boolStalk)
            {
                j = j + ((HexagonNum - 1) * 2 - 1) * 6
                    + ((GridNum - 1) * 2 + 1) * 6;
            }


            // Side triangles are added on top of the grid ones; each border segment adds three or
            // four, and the cut edges add four each.
            if (boolSide)
            {
                if (leafKind == lifLeaf.LKind.Square)
                {
                    if (boolHalf)
                    {
                        j = j + (HexagonNum - 1) * 4 * 2;
                    }
                    else
                    {
                        j = j + (HexagonNum - 1) * 4 * 4 + 2;
                    }
                }
                else
                {
                    if (boolHalf)
                    {
                        j = j + (HexagonNum - 1 - VC.SideCut)
                            * 4 * 2
                            + ((HexagonNum - 1) / 2) * 4 * 2;
                    }
                    else
                    {
                        j = j + (HexagonNum - 1 - VC.SideCut)
                            * 4 * 4
                            + ((HexagonNum - 1) / 2) * 4 * 2;
                    }
                }
            }

            Face = new short[j * 3];

            j = 0;
            // C0 walks the stalk copies of the diagonal vertices, seven slots apart, and is
            // advanced on each diagonal cell.
            C0 = VCBase(HexagonNum, leafKind);
            for (int x = 0; x < HexagonNum - 1; ++x)
            {
                for (int z = 0; z < HexagonNum - 1; ++z)
                {
                    // C and C2 are the cell's corners in row x, C1 and C3 those in row x + 1, so C
                    // to C3 follows the main diagonal.
                    C = VC.VC(x, z);
                    C1 = VC.VC(x + 1, z);
                    C2 = VC.VC(x, z + 1);
                    C3 = VC.VC(x + 1, z + 1);
                    // Same diagonal choice and cut-corner fallback as BuildLeaf levels 1 and 2.
                    if (boolSideways)
                    {
                        if (x == 0 & z == 0 | x == HexagonNum - 2 & z == HexagonNum - 2)
                        {
                            CreateSetFace(Face, ref j, C, C3, C1);
                            CreateSetFace(Face, ref j, C3, C, C2);
                        }
                        else if (CreateSetFace(Face, ref j, C, C2, C1))
                        {
                            CreateSetFace(Face, ref j, C3, C1, C2);
                        }
                        else
                        {
                            CreateSetFace(Face, ref j, C, C3, C1);
                            CreateSetFace(Face, ref j, C3, C, C2);
                        }
                    }
                    else
                    {
                        if (x == 0 & z == HexagonNum - 2 | x == HexagonNum - 2 & z == 0)
                        {
                            if (CreateSetFace(Face, ref j, C, C2, C1))
                            {
                                CreateSetFace(Face, ref j, C3, C1, C2);
                            }
                            else
                            {
                                CreateSetFace(Face, ref j, C, C3, C1);
                                CreateSetFace(Face, ref j, C3, C, C2);
                            }
                        }
                        else if (boolStalk)
                        {
                            // With a stalk, triangles on the x > z side of the diagonal use stalk
                            // copies in place of diagonal vertices. In cell (k, k), C0 stands for
                            // (k, k) and C0 + 7 for (k + 1, k + 1). In cell (k + 1, k), C0 has
                            // already moved on and stands for (k + 1, k + 1). The last diagonal
                            // cell keeps the real far corner.
                            if (x == z)
                            {
                                if (x == HexagonNum - 2)
                                {
                                    CreateSetFace(Face, ref j, C0, C3, C1);
                                }
                                else
                                {
                                    CreateSetFace(Face, ref j, C0, C0 + 7, C1);
                                }
                                C0 = C0 + 7;
                            }
                            else
                            {
                                CreateSetFace(Face, ref j, C, C3, C1);
                            }
                            if (x - 1 == z)
                            {
                                CreateSetFace(Face, ref j, C3, C, C0);
                            }
                            else
                            {
                                CreateSetFace(Face, ref j, C3, C, C2);
                            }
                        }
                        else
                        {
                            CreateSetFace(Face, ref j, C, C3, C1);
                            CreateSetFace(Face, ref j, C3, C, C2);
                        }
                    }
                }
            }
            // Stalk triangles are written after all grid triangles, so the grid's PC slots stay
            // valid.
            if (boolStalk)
            {
                for (int x = 0; x < HexagonNum - 1; ++x)
                {
                    C = VC.VC(x, x);
                    C1 = VC.VC(x + 1, x + 1);
                    C2 = VCBase(HexagonNum, leafKind) + (x * 7);
                    C3 = VCBase(HexagonNum, leafKind) + ((x + 1) * 7);
                    // Last segment: one seam triangle, then a fan of five from the run to the tip
                    // at VCBase + (HexagonNum - 1) * 7.
                    if (x == HexagonNum - 2)
                    {
                        Lib.SetFace(Face, j, C, C1, C2);
                        ++j;
                        C1 = VCBase(HexagonNum, leafKind) + (HexagonNum - 1) * 7;
                        C2 = VCBase(HexagonNum, leafKind) + x * 7 + 1;
                        for (int xx = 0; xx <= 4; xx++)
                        {
                            C = C2;
                            C2 = C + 1;
                            Lib.SetFace(Face, j, C, C2, C1);
                            ++j;
                        }
                    }
                    else
                    {
                        // Seam quad between the two diagonal vertices and their copies, then five
                        // quads between this segment's six-vertex run and the next one's, with no
                        // wrap from the sixth vertex back to the first.
                        Lib.SetFace(Face, j, C, C1, C3);
                        ++j;
                        Lib.SetFace(Face, j, C3, C2, C);
                        ++j;
                        C2 = VCBase(HexagonNum, leafKind) + x * 7 + 1;
                        C3 = VCBase(HexagonNum, leafKind) + (x + 1) * 7 + 1;
                        for (int xx = 0; xx <= 4; xx++)
                        {
                            C = C2;
                            C1 = C3;
                            C2 = C + 1;
                            C3 = C1 + 1;
                            Lib.SetFace(Face, j, C, C3, C1);
                            ++j;
                            Lib.SetFace(Face, j, C3, C, C2);
                            ++j;
                        }
                    }
                }
                // C0 starts at the first tube loop, right after the tip.
                C0 = VCBase(HexagonNum, leafKind)
                    + ((HexagonNum - 1) * 7 + 1);
                for (int x = 0; x < GridNum - 1; ++x)
                {
                    for (int z = 0; z <= 5; ++z)
                    {
                        // The first tube loop joins the run of segment 0 (VCBase + 1); later loops
                        // join the loop six slots back. The index wraps at z = 5, which closes
                        // each loop into a tube.
                        if (x == 0)
                        {
                            C = VCBase(HexagonNum, leafKind) + 1;
                            C = C + z;
                            if (z == 5)
                            {
                                C1 = VCBase(HexagonNum, leafKind) + 1;
                            }
                            else
                            {
                                C1 = VCBase(HexagonNum, leafKind) + 1;
                                C1 = C1 + 1;
                                C1 = C1 + z;
                            }
                        }
                        else
                        {
                            C = C0 - 6;
                            C = C + z;
                            if (z == 5)
                            {
                                C1 = C0 - 6;
                            }
                            else
                            {
                                C1 = C0 - 6;
                                C1 = C1 + z;
                                C1 = C1 + 1;
                            }

                        }

                        C2 = C0;
                        C2 = C2 + z;
                        if (z == 5)
                        {
                            C3 = C0;
                        }
                        else
                        {
                            C3 = C0;
                            C3 = C3 + z;
                            C3 = C3 + 1;
                        }

                        Lib.SetFace(Face, j, C, C3, C1);
                        ++j;
                        Lib.SetFace(Face, j, C3, C, C2);
                        ++j;
                    }
                    C0 = C0 + 6;
                }
                // End cap: a fan from the last loop to the single end vertex at C0.
                C3 = C0;
                for (int z = 0; z <= 5; ++z)
                {
                    C = C0 - 6;
                    C = C + z;
                    if (z == 5)
                    {
                        C1 = C0 - 6;
                    }
                    else
                    {
                        C1 = C0 - 6;
                        C1 = C1 + z;
                        C1 = C1 + 1;
                    }
                    Lib.SetFace(Face, j, C, C3, C1);
                    ++j;
                }
            }

            // Side vertices start after the stalk block and take four slots per border segment, in
            // this edge order: z = last, x = last, then (unless half) x = 0 and z = 0, then the
            // Hexagon cut edges. MakeThick, ChinkThick and MorphExpandCal step through the same
            // order.
            if (boolSide)
            {
                C0 = VCBase(HexagonNum, leafKind)
                    + VCStalk(HexagonNum, boolStalk);
                int z = 0;
                // Along the z = last border, the cell's two grid triangles at PC and PC + 1 are
                // rewritten to reach side vertices C0 and C0 + 3, and three fill triangles go at
                // the end. At the border's two ends, C1 or C2 collapses onto the other inner
                // vertex, and the fourth triangle is then added or dropped.
                for (int x = 1 + VC.SideCut; x < HexagonNum; ++x)
                {
                    PC = VC.PC(x - 1, HexagonNum - 2);
                    C1 = VC.VC(x - 1, HexagonNum - 2);
                    C2 = VC.VC(x, HexagonNum - 2);
                    C3 = VC.VC(x - 1, HexagonNum - 1);
                    C = VC.VC(x, HexagonNum - 1);
                    if (x == 1)
                    {
                        C1 = C2;
                    }
                    if (x == HexagonNum - 1)
                    {
                        C2 = C1;
                    }
                    Lib.SetFace(Face, PC, C1, C3, C0);
                    Lib.SetFace(Face, PC + 1, C2, C0 + 3, C);
                    Lib.SetFace(Face, j, C1, C0, C0 + 1);
                    ++j;
                    Lib.SetFace(Face, j, C2, C0 + 2, C0 + 3);
                    ++j;
                    Lib.SetFace(Face, j, C2, C0 + 1, C0 + 2);
                    ++j;
                    if (x == 1)
                    {
                        C1 = VC.VC(x - 1, HexagonNum - 2);
                        Lib.SetFace(Face, j, C2, C1, C3);
                        ++j;
                    }
                    else if (x != HexagonNum - 1)
                    {
                        Lib.SetFace(Face, j, C2, C1, C0 + 1);
                        ++j;
                    }
                    C0 = C0 + 4;
                }
                // The x = last border is walked from the far corner back toward the z = 0 side,
                // with the same four side vertices per segment.
                for (int x = 1; x < HexagonNum - VC.SideCut; ++x)
                {
                    PC = VC.PC(HexagonNum - 2, HexagonNum - (x + 1));
                    C1 = VC.VC(HexagonNum - 2, HexagonNum - (x + 1));
                    C2 = VC.VC(HexagonNum - 2, HexagonNum - x);
                    C3 = VC.VC(HexagonNum - 1, HexagonNum - (x + 1));
                    C = VC.VC(HexagonNum - 1, HexagonNum - x);
                    // With a stalk, the diagonal vertex (last - 1, last - 1) met here is replaced
                    // by its stalk copy, as in the grid triangles on that side.
                    if (boolStalk & x == 2)
                    {
                        C2 = VCBase(HexagonNum, leafKind) + ((HexagonNum - 2) * 7);
                    }
                    if (x == HexagonNum - 1)
                    {
                        C1 = C2;
                    }
                    if (x == 1)
                    {
                        if (boolStalk)
                        {
                            C1 = VCBase(HexagonNum, leafKind) + ((HexagonNum - 2) * 7);
                            C2 = C1;
                        }
                        else
                        {
                            C2 = C1;
                        }
                        Lib.SetFace(Face, j, C2, C, C0 + 3);
                        ++j;
                        Lib.SetFace(Face, j, C1, C0, C3);
                        ++j;
                    }
                    else
                    {
                        Lib.SetFace(Face, PC, C2, C, C0 + 3);
                        Lib.SetFace(Face, PC + 1, C1, C0, C3);
                    }
                    Lib.SetFace(Face, j, C2, C0 + 3, C0 + 2);
                    ++j;
                    Lib.SetFace(Face, j, C1, C0 + 1, C0);
                    ++j;
                    Lib.SetFace(Face, j, C2, C0 + 2, C0 + 1);
                    ++j;
                    if (x == HexagonNum - 1)
                    {
                        C1 = VC.VC(HexagonNum - 2, HexagonNum - (x + 1));
                        Lib.SetFace(Face, j, C1, C2, C3);
                        ++j;
                    }
                    else if (x != 1)
                    {
                        Lib.SetFace(Face, j, C1, C2, C0 + 1);
                        ++j;
                    }
                    C0 = C0 + 4;
                }
                // The x = 0 and z = 0 borders get side vertices only when mboolHalf is false.
                if (!boolHalf)
                {
                    for (int x = 1 + VC.SideCut; x < HexagonNum; ++x)
                    {
                        PC = VC.PC(0, HexagonNum - (x + 1));
                        C1 = VC.VC(1, HexagonNum - (x + 1));
                        C2 = VC.VC(1, HexagonNum - x);
                        C3 = VC.VC(0, HexagonNum - (x + 1));
                        C = VC.VC(0, HexagonNum - x);
                        if (x == HexagonNum - 1)
                        {
                            C1 = C2;
                        }
                        if (x == 1)
                        {
                            C2 = C1;
                            Lib.SetFace(Face, j, C1, C3, C0);
                            ++j;
                            Lib.SetFace(Face, j, C2, C0 + 3, C);
                            ++j;
                        }
                        else
                        {
                            Lib.SetFace(Face, PC, C1, C3, C0);
                            Lib.SetFace(Face, PC + 1, C2, C0 + 3, C);
                        }
                        Lib.SetFace(Face, j, C1, C0, C0 + 1);
                        ++j;
                        Lib.SetFace(Face, j, C2, C0 + 2, C0 + 3);
                        ++j;
                        Lib.SetFace(Face, j, C2, C0 + 1, C0 + 2);
                        ++j;
                        if (!(x == 1 | x == HexagonNum - 1))
                        {
                            Lib.SetFace(Face, j, C2, C1, C0 + 1);
                            ++j;
                        }
                        C0 = C0 + 4;
                    }
                    for (int x = 1; x < HexagonNum - VC.SideCut; ++x)
                    {
                        PC = VC.PC(x - 1, 0);
                        C1 = VC.VC(x - 1, 1);
                        C2 = VC.VC(x, 1);
                        C3 = VC.VC(x - 1, 0);
                        C = VC.VC(x, 0);
                        // With a stalk, the diagonal vertices (0, 0) and (1, 1) met on this border
                        // are swapped for their stalk copies, matching the grid triangles on the x
                        // > z side.
                        if (boolStalk)
                        {
                            if (x == 1)
                            {
                                C2 = VCBase(HexagonNum, leafKind) + (1 * 7);
                                C3 = VCBase(HexagonNum, leafKind) + (0 * 7);
                            }
                            else if (x == 2)
                            {
                                C1 = VCBase(HexagonNum, leafKind) + (1 * 7);
                            }
                        }
                        if (x == 1)
                        {
                            C1 = C2;
                        }
                        if (x == HexagonNum - 1)
                        {
                            C2 = C1;
                        }

                        if (!(x == 1 | x == HexagonNum - 1))
                        {
                            Lib.SetFace(Face, PC, C2, C, C0 + 3);
                            Lib.SetFace(Face, PC + 1, C1, C0, C3);
                        }
                        else
                        {
                            Lib.SetFace(Face, j, C2, C, C0 + 3);
                            ++j;
                            Lib.SetFace(Face, j, C1, C0, C3);
                            ++j;
                        }

                        Lib.SetFace(Face, j, C2, C0 + 3, C0 + 2);
                        ++j;
                        Lib.SetFace(Face, j, C1, C0 + 1, C0);
                        ++j;
                        Lib.SetFace(Face, j, C2, C0 + 2, C0 + 1);
                        ++j;
                        if (!(x == 1 | x == HexagonNum - 1))
                        {
                            Lib.SetFace(Face, j, C1, C2, C0 + 1);
                            ++j;
                        }
                        C0 = C0 + 4;
                    }
                }

                // Hexagon cut edges run diagonally. Each segment rewrites one grid triangle and
                // adds four, fanning from the inner vertex C1 across the four side vertices.
                if (leafKind == lifLeaf.LKind.Hexagon)
                {
                    z = 0;
                    for (int x = HexagonNum - 1 - (HexagonNum - 1) / 2;
                             x < HexagonNum - 1; ++x)
                    {
                        PC = VC.PC(z, x);
                        C1 = VC.VC(z + 1, x);
                        C2 = VC.VC(z, x);
                        C3 = VC.VC(z + 1, x + 1);
                        Lib.SetFace(Face, PC, C1, C0 + 3, C3);
                        Lib.SetFace(Face, j, C1, C2, C0);
                        ++j;
                        Lib.SetFace(Face, j, C1, C0 + 2, C0 + 3);
                        ++j;
                        Lib.SetFace(Face, j, C1, C0, C0 + 1);
                        ++j;
                        Lib.SetFace(Face, j, C1, C0 + 1, C0 + 2);
                        ++j;

                        C0 = C0 + 4;
                        ++z;
                    }
                    z = 0;
                    for (int x = HexagonNum - 1 - (HexagonNum - 1) / 2;
                           x < HexagonNum - 1; ++x)
                    {
                        // For HexagonNum 7, cut cell (3, 0) keeps one triangle, at slot 27, while
                        // PC(3, 0) is 26 and PC(3, 1) is 28, so subtracting 1 from the next cell's
                        // slot reaches the lone triangle.
                        PC = VC.PC(x, z + 1) - 1;
                        C1 = VC.VC(x, z + 1);
                        C2 = VC.VC(x, z);
                        C3 = VC.VC(x + 1, z + 1);
                        Lib.SetFace(Face, PC, C1, C3, C0 + 3);
                        Lib.SetFace(Face, j, C1, C0, C2);
                        ++j;
                        Lib.SetFace(Face, j, C1, C0 + 3, C0 + 2);
                        ++j;
                        Lib.SetFace(Face, j, C1, C0 + 1, C0);
                        ++j;
                        Lib.SetFace(Face, j, C1, C0 + 2, C0 + 1);
                        ++j;

                        C0 = C0 + 4;
                        ++z;
                    }
                }
            }
        }


        /// <summary>
        /// Same rule as BuildSetFace, but writes into the local Face array, three indices starting
        /// at PC * 3.
        /// </summary>
        private bool CreateSetFace(short[] Face, ref int PC, int P0, int P1, int P2)
        {
            int C;
            if (!(P0 == -1 | P1 == -1 | P2 == -1))
            {
                C = PC * 3;
                Face[C] = (short)P0;
                Face[C + 1] = (short)P1;
                Face[C + 2] = (short)P2;
                PC = PC + 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Size of the stalk block: seven per diagonal segment, the tip, a - 1 loops of six and an
        /// end vertex. HV is 1 more than a multiple of 3, so (HV + 2) / 3 is exact and a equals
        /// mintGridNum; HV 7 gives 42 + 1 + 18 + 1 = 62.
        /// </summary>
        private int VCStalk(int HV, bool boolStalk)
        {
            if (boolStalk == true)
            {
                int a = Convert.ToInt32((HV + 2) / 3f) + 1;
                return ((HV - 1) * 7 + 1 + ((a - 1) * 6 + 1));
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Places the back copies of the vertices, mVertexNum slots after each front vertex, and
        /// does nothing unless PrimBoth is set. With mboolThick it offsets both copies along
        /// smoothed normals by a Hermite profile plus a base thickness, then treats the stalk and
        /// side vertices separately. Otherwise it runs the base version and shifts the diagonal
        /// vertices and their stalk copies together by a small normal offset.
        /// </summary>
        protected override void MakeThick(lifPrimitive.lifVertex LVertex)
        {
            if (PrimBoth)
            {
                // The Hermite curves are rebuilt from mLeafThick before any sampling.
                LeafThickCal();

                int HexagonNum = (mintGridNum - 1) * 3 - 2;
                int V0, V1, V2;
                Vector3 AN;
                Vector3 A, E, B, T, V;
                VCLeaf VC = new VCLeaf(HexagonNum, mleafKind);

                // r is twice the distance between the (0, 0) corner and the far grid corner, so
                // thickness scales with leaf size: corners 10 apart and mThickSize 1 give a base
                // thickness of 0.02 * 20 = 0.4.
                A = LVertex.V[VC.VC(0, 0)] - LVertex.V[VC.VC(HexagonNum - 1, HexagonNum - 1)];
                float r = A.Length() * 2;
                if (mboolThick)
                {
                    int intV = mVertexNum;
                    Vector3[] N = new Vector3[intV];

                    // Starts from a fresh zeroed array, sums the unit normals of the grid
                    // triangles per vertex, then normalizes each sum.
                    MakeThickNormal(LVertex, N);

                    int Back;
                    for (int i = 0; i < intV; ++i)
                    {
                        N[i].Normalize();
                    }

                    float u, ThickRelative, thickH, thickV;
                    // x walks the anti-diagonals Back + z = x from the (0, 0) corner. Each vertex
                    // gets u = Back / x across its anti-diagonal and ThickRelative = x * 0.5 /
                    // (HexagonNum - 1) along the diagonal. Its mirror (last - Back, last - z) gets
                    // 1 - u and 1 - ThickRelative, so both halves meet at 0.5 on the middle
                    // anti-diagonal.
                    for (int x = 0; x < HexagonNum; ++x)
                    {
                        // The two end corners get only a back copy at the base thickness, with no
                        // Hermite bulge.
                        if (x == 0)
                        {
                            V0 = 0;
                            V1 = (VCBase(HexagonNum, mleafKind) - 1);

                            V = Vector3.Scale(N[V0], mThickSize * 0.02f * r);
                            LVertex.V[V0 + intV] = LVertex.V[V0] - V;

                            V = Vector3.Scale(N[V1], mThickSize * 0.02f * r);
                            LVertex.V[V1 + intV] = LVertex.V[V1] - V;
                        }
                        else
                        {
                            ThickRelative = x * 0.5f / (HexagonNum - 1);

                            Back = 0;
                            for (int z = x; z >= 0; z--)
                            {
                                // With a stalk, diagonal vertices (Back == z) are skipped here and
                                // done in the stalk pass below.
                                if (!(mboolStalk & Back == z))
                                {
                                    u = (float)Back / (float)x;

                                    // On Hexagon anti-diagonals from HexagonNum - SideCut on, u is
                                    // stretched around 0.5 by x / (HexagonNum - 1 - SideCut). With
                                    // HexagonNum 7 and x = 4, the valid Back values 1 to 3 give u
                                    // from 0.25 to 0.75, stretched to 1/6 to 5/6.
                                    if (mleafKind == LKind.Hexagon)
                                    {
                                        if (x >= HexagonNum - VC.SideCut)
                                        {
                                            u = 0.5f + (u - 0.5f) * x / (HexagonNum - 1 - VC.SideCut);
                                        }
                                    }

                                    V0 = VC.VC(Back, z);
                                    // Cut positions return -1 and are skipped.
                                    if (V0 != -1)
                                    {
                                        ThickCal(ref LVertex.V[V0], ref LVertex.V[V0 + intV],
                                            N[V0], u, ThickRelative, r);
                                    }

                                    if (x != HexagonNum - 1)
                                    {
                                        int Back0 = HexagonNum - 1 - Back;
                                        int z0 = HexagonNum - 1 - z;
                                        V1 = VC.VC(Back0, z0);
                                        if (V1 != -1)
                                        {
                                            ThickCal(ref LVertex.V[V1], ref LVertex.V[V1 + intV],
                                                N[V1], 1 - u, 1 - ThickRelative, r);
                                        }
                                    }
                                }
                                ++Back;
                            }
                        }
                    }
                    // Stalk pass. The tip takes the back-copy position of the far grid corner, for
                    // front and back. Each diagonal vertex and its stalk copy are offset along
                    // their averaged normal: A up for the front and T down for the back. The six
                    // run vertices move down by B and share one position for both copies. Segment
                    // 0 gets only tiny offsets.
                    if (mboolStalk)
                    {
                        V0 = VCBase(HexagonNum, mleafKind) + (HexagonNum - 1) * 7;
                        V1 = VCBase(HexagonNum, mleafKind) - 1 + intV;
                        LVertex.V[V0] = LVertex.V[V1];
                        LVertex.V[V0 + intV] = LVertex.V[V1];
                        for (int y = 0; y < HexagonNum - 1; ++y)
                        {
                            ThickRelative = y / (float)(HexagonNum - 1);

                            V0 = VC.VC(y, y);
                            V1 = VCBase(HexagonNum, mleafKind) + (y * 7);
                            if (y == 0)
                            {
                                AN = Vector3.Normalize(Vector3.Add(N[V0], N[V1]));

                                A = Vector3.Scale(AN, 0.00001f);
                                B = Vector3.Scale(AN, 0.00001f + mThickSize * 0.02f
                                    * ThickRelative * r);
                                T = Vector3.Scale(AN, 0.00001f + mThickSize * 0.02f
                                    * r);

                            }
                            else
                            {
                                AN = Vector3.Normalize(Vector3.Add(N[V0], N[V1]));
                                // The bulge uses the middle of the across profile, U = 0.5, and
                                // grows along the diagonal with ThickRelative = y / (HexagonNum -
                                // 1).
                                LeafThickCal(0.5f, ThickRelative, out thickH, out thickV);
                                A = Vector3.Scale(AN, thickH * thickV * r);
                                B = Vector3.Scale(AN, (thickH * thickV + mThickSize * 0.02f
                                    * ThickRelative) * r);
                                T = Vector3.Scale(AN, (thickH * thickV + mThickSize
                                    * 0.02f) * r);
                            }

                            LVertex.V[V0 + intV] = LVertex.V[V0] - T;
                            LVertex.V[V0] = LVertex.V[V0] + A;
                            LVertex.V[V1 + intV] = LVertex.V[V1] - T;
                            LVertex.V[V1] = LVertex.V[V1] + A;

                            for (int x = 0; x < 6; ++x)
                            {
                                V1 = VCBase(HexagonNum, mleafKind) + (y * 7) + 1 + x;
                                LVertex.V[V1] = LVertex.V[V1] - B;
                                LVertex.V[V1 + intV] = LVertex.V[V1];
                            }
                        }

                        // Tube vertices get back copies equal to the front, so the tube has no
                        // thickness.
                        V1 = VCBase(HexagonNum, mleafKind) + ((HexagonNum - 1) * 7 + 1);
                        for (; V1 < VCBase(HexagonNum, mleafKind) + VCStalk(HexagonNum, mboolStalk); V1++)
                        {
                            LVertex.V[V1 + intV] = LVertex.V[V1];
                        }
                    }

                    // SideThickness sets the back copies of four side vertices per segment,
                    // stepping VC1 through the same edge order as CreateFace.
                    if (mboolSide)
                    {
                        int VC1 = VCBase(HexagonNum, mleafKind) + VCStalk(HexagonNum, mboolStalk);
                        for (int x = 1 + VC.SideCut; x < HexagonNum; ++x)
                        {
                            V0 = VC.VC(x - 1, HexagonNum - 1);
                            V1 = VC.VC(x, HexagonNum - 1);
                            SideThickness(LVertex, V0, V1, ref VC1, intV, N, r);
                        }
                        for (int x = 1; x < HexagonNum - VC.SideCut; ++x)
                        {
                            V0 = VC.VC(HexagonNum - 1, HexagonNum - (x + 1));
                            V1 = VC.VC(HexagonNum - 1, HexagonNum - x);
                            SideThickness(LVertex, V0, V1, ref VC1, intV, N, r);
                        }
                        if (!mboolHalf)
                        {
                            for (int x = 1 + VC.SideCut; x < HexagonNum; ++x)
                            {
                                V0 = VC.VC(0, HexagonNum - (x + 1));
                                V1 = VC.VC(0, HexagonNum - x);
                                SideThickness(LVertex, V0, V1, ref VC1, intV, N, r);
                            }
                            for (int x = 1; x < HexagonNum - VC.SideCut; ++x)
                            {
                                V0 = VC.VC(x - 1, 0);
                                // On the z = 0 border with a stalk, the first segment starts from
                                // the copy of vertex (0, 0), matching CreateFace.
                                if (x == 1 & mboolStalk)
                                {
                                    V0 = VCBase(HexagonNum, mleafKind);
                                }
                                V1 = VC.VC(x, 0);
                                SideThickness(LVertex, V0, V1, ref VC1, intV, N, r);
                            }
                        }

                        if (mleafKind == lifLeaf.LKind.Hexagon)
                        {
                            int t = 0;
                            for (int x = HexagonNum - 1 - (HexagonNum - 1) / 2;
                                     x < HexagonNum - 1; ++x)
                            {
                                V0 = VC.VC(t, x);
                                V1 = VC.VC(t + 1, x + 1);
                                SideThickness(LVertex, V0, V1, ref VC1, intV, N, r);
                                ++t;
                            }
                            t = 0;
                            for (int x = HexagonNum - 1 - (HexagonNum - 1) / 2;
                                     x < HexagonNum - 1; ++x)
                            {
                                V0 = VC.VC(x, t);
                                V1 = VC.VC(x + 1, t + 1);
                                SideThickness(LVertex, V0, V1, ref VC1, intV, N, r);
                                ++t;
                            }
                        }
                    }
                }
                else
                {
                    // Without mboolThick the base class places the back copies. Then each diagonal
                    // vertex and its stalk copy move together along the normal of the triangle
                    // they form with the next diagonal vertex, by 0.0001 * r, or 0.00001 for the
                    // first segment.
                    base.MakeThick(LVertex);
                    if (mboolStalk)
                    {
                        for (int x = 0; x < HexagonNum - 1; ++x)
                        {
                            V2 = VC.VC(x + 1, x + 1);
                            V0 = VC.VC(x, x);
                            V1 = VCBase(HexagonNum, mleafKind) + (x * 7);
                            A = Vector3.Subtract(LVertex.V[V2], LVertex.V[V1]);
                            E = Vector3.Subtract(LVertex.V[V2], LVertex.V[V0]);
                            AN = Vector3.Cross(E, A);
                            AN.Normalize();
                            if (x == 0)
                            {
                                AN = Vector3.Scale(AN, 0.00001f);
                            }
                            else
                            {
                                AN = Vector3.Scale(AN, 0.0001f * r);
                            }

                            LVertex.V[V0] = Vector3.Add(LVertex.V[V0], AN);
                            LVertex.V[V1] = Vector3.Add(LVertex.V[V1], AN);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Accumulates into N an unweighted sum of unit triangle normals, visiting the grid
        /// triangles, stalk copies included, exactly as CreateFace builds them. N must start
        /// zeroed, and MakeThick passes a new array.
        /// </summary>
        private void MakeThickNormal(lifPrimitive.lifVertex PVertex, Vector3[] N)
        {
            int V0, V1, V2, V3;
            int HexagonNum = (mintGridNum - 1) * 3 - 2;
            VCLeaf VC = new VCLeaf(HexagonNum, mleafKind);

            int Back = VCBase(HexagonNum, mleafKind);
            for (int x = 0; x < HexagonNum - 1; ++x)
            {
                for (int z = 0; z < HexagonNum - 1; ++z)
                {
                    V0 = VC.VC(x, z);
                    V1 = VC.VC(x + 1, z);
                    V2 = VC.VC(x, z + 1);
                    V3 = VC.VC(x + 1, z + 1);
                    if (mboolSideways)
                    {
                        if (x == 0 & z == 0 | x == HexagonNum - 2 & z == HexagonNum - 2)
                        {
                            ThickNormal(PVertex, N, V0, V3, V1);
                            ThickNormal(PVertex, N, V3, V0, V2);
                        }
                        else if (ThickNormal(PVertex, N, V0, V2, V1))
                        {
                            ThickNormal(PVertex, N, V3, V1, V2);
                        }
                        else
                        {
                            ThickNormal(PVertex, N, V0, V3, V1);
                            ThickNormal(PVertex, N, V3, V0, V2);
                        }
                    }
                    else
                    {
                        if (x == 0 & z == HexagonNum - 2 | x == HexagonNum - 2 & z == 0)
                        {
                            if (ThickNormal(PVertex, N, V0, V2, V1))
                            {
                                ThickNormal(PVertex, N, V3, V1, V2);
                            }
                            else
                            {
                                ThickNormal(PVertex, N, V0, V3, V1);
                                ThickNormal(PVertex, N, V3, V0, V2);
                            }
                        }
                        else if (mboolStalk)
                        {
                            if (x == z)
                            {
                                if (x == HexagonNum - 2)
                                {
                                    ThickNormal(PVertex, N, Back, V3, V1);
                                }
                                else
                                {
                                    ThickNormal(PVertex, N, Back, Back + 7, V1);
                                }
                                Back = Back + 7;
                            }
                            else
                            {
                                ThickNormal(PVertex, N, V0, V3, V1);
                            }
                            if (x - 1 == z)
                            {
                                ThickNormal(PVertex, N, V3, V0, Back);
                            }
                            else
                            {
                                ThickNormal(PVertex, N, V3, V0, V2);
                            }
                        }
                        else
                        {
                            ThickNormal(PVertex, N, V0, V3, V1);
                            ThickNormal(PVertex, N, V3, V0, V2);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Adds the unit normal of triangle P0, P1, P2, the cross of (P0 - P2) and (P0 - P1), to
        /// all three corners. If any corner is -1, it changes nothing and returns false, which
        /// gives the same diagonal fallback as CreateSetFace.
        /// </summary>
        private bool ThickNormal(lifPrimitive.lifVertex PVertex, Vector3[] N, int P0, int P1, int P2)
        {
            if (!(P0 == -1 | P1 == -1 | P2 == -1))
            {
                Vector3 E, A, N2;
                A = Vector3.Subtract(PVertex.V[P0], PVertex.V[P1]);
                E = Vector3.Subtract(PVertex.V[P0], PVertex.V[P2]);
                N2 = Vector3.Cross(E, A);
                N2.Normalize();
                N[P0] = Vector3.Add(N[P0], N2);
                N[P1] = Vector3.Add(N[P1], N2);
                N[P2] = Vector3.Add(N[P2], N2);
                return true;
            }
            return false;
        }

        /// <summary>
        /// For the four side vertices of one border segment, sets each back copy below its front by
        /// the base thickness, along a normal lerped between the segment's end normals at 0.2, 0.4,
        /// 0.6 and 0.8, then advances VCA by four.
        /// </summary>
        private void SideThickness(lifPrimitive.lifVertex LVertex, int VC0, int VC1,
                ref int VCA, int VCBack, Vector3[] N, float LeafSize)
        {
            float t;
            Vector3 V;
            for (int i = 0; i < 4; ++i)
            {
                t = (i + 1) / 5f;
                V = Vector3.Scale(Vector3.Lerp(
                    N[VC0], N[VC1], t), mThickSize * 0.02f * LeafSize);
                LVertex.V[VCA + VCBack] = LVertex.V[VCA] - V;
                VCA = VCA + 1;
            }
        }
        /// <summary>
        /// Adds wall faces joining front and back around the border for level PLevel, after
        /// resizing the face array. ThickFace is given two front vertices, the offset to their back
        /// copies, the level and the running face count. At level 0 the offset is mVertexNum; at
        /// other levels it is the level's slot count.
        /// </summary>
        protected override void ChinkThick(int PLevel)
        {
            // The level 0 face count before walls is kept in mintChinkFaceCount, and it is
            // recorded even when no walls are added.
            if(PLevel==0)
            {
                mintChinkFaceCount = PFace[PLevel].F.Length / 3;
            }
            if (PrimBoth & mThickSize != 0f & mboolThick)
            {
                // Coarser levels need a larger thickness to get walls: level 2 from 0.05, level 3
                // from 0.1 and level 4 from 0.15, while levels 0 and 1 need only a nonzero size.
                switch (PLevel)
                {
                    case 0:
                    case 1:
                        break;
                    case 2:
                        if (mThickSize < 0.05f)
                        {
                            return;
                        }
                        break;
                    case 3:
                        if (mThickSize < 0.1f)
                        {
                            return;
                        }
                        break;
                    default:
                        if (mThickSize < 0.15f)
                        {
                            return;
                        }
                        break;
                }

                int HexagonNum = (mintGridNum - 1) * 3 - 2;
                int Back, intF, AddFaceNum;
                int C0, C1;

                VCLeaf VC = new VCLeaf(HexagonNum, mleafKind);

                // Level 0 walls follow the full border. Back starts at the first side vertex. With
                // side vertices, each segment's wall is five pieces through them; otherwise it is
                // one piece from C0 to C1.
                if (PLevel == 0)
                {
                    Back = VCBase(HexagonNum, mleafKind) + VCStalk(HexagonNum, mboolStalk);
                    int intV = mVertexNum;
                    intF = PFace[PLevel].F.Length / 3;

                    // Sized for two faces per ThickFace call: two edges of HexagonNum - SideCut -
                    // 1 segments each, with five calls per segment when side vertices exist.
                    if (mboolSide)
                    {
                        AddFaceNum = (HexagonNum - VC.SideCut - 1) * 2 * 5 * 2;
                    }
                    else
                    {
                        AddFaceNum = (HexagonNum - VC.SideCut - 1) * 2 * 2;
                    }

                    // When not half, the x = 0 and z = 0 borders double that; when half, they get
                    // one plain piece per segment.
                    if (!mboolHalf)
                    {
                        AddFaceNum = AddFaceNum * 2;
                    }
                    else
                    {
                        AddFaceNum = AddFaceNum + (HexagonNum - VC.SideCut - 1) * 2 * 2;
                    }

                    // Each Hexagon cut edge adds SideCut segments, since HexagonNum - 1 -
                    // (HexagonNum - 1 - SideCut) is SideCut.
                    if (mleafKind == LKind.Hexagon)
                    {
                        if (mboolSide)
                        {
                            AddFaceNum = AddFaceNum + (HexagonNum - 1
                                - (HexagonNum - 1 - ((HexagonNum - 1) / 2))) * 2 * 5 * 2;
                        }
                        else
                        {
                            AddFaceNum = AddFaceNum + (HexagonNum - 1
                                - (HexagonNum - 1 - ((HexagonNum - 1) / 2))) * 2 * 2;
                        }
                    }

                    Array.Resize(ref PFace[PLevel].F, (intF + AddFaceNum) * 3);

                    for (int x = 1 + VC.SideCut; x < HexagonNum; ++x)
                    {
                        C0 = VC.VC(x - 1, HexagonNum - 1);
                        C1 = VC.VC(x, HexagonNum - 1);
                        if (mboolSide)
                        {
                            ThickFace(C0, Back, intV, PLevel, ref intF);
                            ThickFace(Back, Back + 1, intV, PLevel, ref intF);
                            ThickFace(Back + 1, Back + 2, intV, PLevel, ref intF);
                            ThickFace(Back + 2, Back + 3, intV, PLevel, ref intF);
                            ThickFace(Back + 3, C1, intV, PLevel, ref intF);
                            Back = Back + 4;
                        }
                        else
                        {
                            ThickFace(C0, C1, intV, PLevel, ref intF);
                        }
                    }
                    for (int x = 1; x < HexagonNum - VC.SideCut; ++x)
                    {
                        C0 = VC.VC(HexagonNum - 1, HexagonNum - (x + 1));
                        C1 = VC.VC(HexagonNum - 1, HexagonNum - x);
                        if (mboolSide)
                        {
                            // On the x = last border the pairs are passed in the reverse order, as
                            // on the z = 0 border and the second cut edge.
                            ThickFace(Back, C0, intV, PLevel, ref intF);
                            ThickFace(Back + 1, Back, intV, PLevel, ref intF);
                            ThickFace(Back + 2, Back + 1, intV, PLevel, ref intF);
                            ThickFace(Back + 3, Back + 2, intV, PLevel, ref intF);
                            ThickFace(C1, Back + 3, intV, PLevel, ref intF);
                            Back = Back + 4;
                        }
                        else
                        {
                            ThickFace(C1, C0, intV, PLevel, ref intF);
                        }

                    }
                    for (int x = 1 + VC.SideCut; x < HexagonNum; ++x)
                    {
                        C0 = VC.VC(0, HexagonNum - (x + 1));
                        C1 = VC.VC(0, HexagonNum - x);
                        if (mboolSide & !mboolHalf)
                        {
                            ThickFace(C0, Back, intV, PLevel, ref intF);
                            ThickFace(Back, Back + 1, intV, PLevel, ref intF);
                            ThickFace(Back + 1, Back + 2, intV, PLevel, ref intF);
                            ThickFace(Back + 2, Back + 3, intV, PLevel, ref intF);
                            ThickFace(Back + 3, C1, intV, PLevel, ref intF);
                            Back = Back + 4;
                        }
                        else
                        {
                            ThickFace(C0, C1, intV, PLevel, ref intF);
                        }
                    }
                    for (int x = 1; x < HexagonNum - VC.SideCut; ++x)
                    {
                        C0 = VC.VC(x - 1, 0);
                        if (x == 1 & mboolStalk)
                        {
                            C0 = VCBase(HexagonNum, mleafKind);
                        }
                        C1 = VC.VC(x, 0);
                        if (mboolSide & !mboolHalf)
                        {
                            ThickFace(Back, C0, intV, PLevel, ref intF);
                            ThickFace(Back + 1, Back, intV, PLevel, ref intF);
                            ThickFace(Back + 2, Back + 1, intV, PLevel, ref intF);
                            ThickFace(Back + 3, Back + 2, intV, PLevel, ref intF);
                            ThickFace(C1, Back + 3, intV, PLevel, ref intF);
                            Back = Back + 4;
                        }
                        else
                        {
                            ThickFace(C1, C0, intV, PLevel, ref intF);
                        }

                    }

                    if (mleafKind == lifLeaf.LKind.Hexagon)
                    {
                        int z = 0;
                        for (int x = HexagonNum - 1 - (HexagonNum - 1) / 2;
                                 x < HexagonNum - 1; ++x)
                        {
                            C0 = VC.VC(z, x);
                            C1 = VC.VC(z + 1, x + 1);
                            if (mboolSide)
                            {
                                ThickFace(C0, Back, intV, PLevel, ref intF);
                                ThickFace(Back, Back + 1, intV, PLevel, ref intF);
                                ThickFace(Back + 1, Back + 2, intV, PLevel, ref intF);
                                ThickFace(Back + 2, Back + 3, intV, PLevel, ref intF);
                                ThickFace(Back + 3, C1, intV, PLevel, ref intF);
                                Back = Back + 4;
                            }
                            else
                            {
                                ThickFace(C0, C1, intV, PLevel, ref intF);
                            }

                            ++z;
                        }
                        z = 0;
                        for (int x = HexagonNum - 1 - (HexagonNum - 1) / 2;
                                 x < HexagonNum - 1; ++x)
                        {
                            C0 = VC.VC(x, z);
                            C1 = VC.VC(x + 1, z + 1);
                            if (mboolSide)
                            {
                                ThickFace(Back, C0, intV, PLevel, ref intF);
                                ThickFace(Back + 1, Back, intV, PLevel, ref intF);
                                ThickFace(Back + 2, Back + 1, intV, PLevel, ref intF);
                                ThickFace(Back + 3, Back + 2, intV, PLevel, ref intF);
                                ThickFace(C1, Back + 3, intV, PLevel, ref intF);
                                Back = Back + 4;
                            }
                            else
                            {
                                ThickFace(C1, C0, intV, PLevel, ref intF);
                            }
                            ++z;
                        }
                    }

                }
                else
                {
                    // Coarser levels use the same sizes as BuildLeaf, clamped the same way, and
                    // walk the coarse grid's border through VCLeaf(c).
                    int c;
                    int NumGrid0;

                    switch (PLevel)
                    {
                        case 1:
                            c = 9;
                            NumGrid0 = 9;
                            break;
                        case 2:
                            c = 5;
                            NumGrid0 = 5;
                            break;
                        case 3:
                            c = 3;
                            NumGrid0 = 3;
                            break;
                        default:
                            c = 2;
                            NumGrid0 = 2;
                            break;
                    }

                    if (HexagonNum < c)
                    {
                        c = HexagonNum;
                        NumGrid0 = HexagonNum;
                    }

                    // Back equals the level's slot count, grid plus stalk, exactly as BuildLeaf
                    // sized it.
                    Back = VCBase(c, mleafKind);
                    if (mboolStalk)
                    {
                        if (PLevel == 1)
                        {
                            Back = Back + ((c - 1) * 5 + 4 + 1);
                        }
                        else
                        {
                            Back = Back + (c * 2 + 1);
                        }
                    }

                    VC = new VCLeaf(c, mleafKind);
                    // Square: two faces for each of the border segments on the four edges. Hexagon
                    // level 4 has four edges, so 8. Otherwise, with c odd, each of the four
                    // straight edges and the two cut edges has SideCut segments, giving SideCut *
                    // 2 * 3 * 2 faces.
                    if (mleafKind == LKind.Square)
                    {
                        AddFaceNum = ((c - 1) * 2 + (NumGrid0 - 1) * 2) * 2;
                    }
                    else
                    {
                        if (PLevel == 4)
                        {
                            AddFaceNum = 8;
                        }
                        else
                        {
                            AddFaceNum = VC.SideCut * 2 * 3 * 2;
                            // c is 4 only on levels 1 and 2 of a clamped grid. There SideCut is 1,
                            // the straight edges have two segments each, and the count is 4 + 16 =
                            // 20.
                            if (c == 4)
                            {
                                if (PLevel == 1 | PLevel == 2)
                                {
                                    AddFaceNum = (VC.SideCut) * 2 * 2
                                        + (VC.SideCut + 1) * 2 * 2 * 2;
                                }
                            }
                        }
                    }

                    intF = PFace[PLevel].F.Length / 3;
                    Array.Resize(ref PFace[PLevel].F, (intF + AddFaceNum) * 3);

                    // Hexagon level 4 has BuildLeaf's four fixed slots, so its border is listed
                    // directly.
                    if (PLevel == 4 & mleafKind == LKind.Hexagon)
                    {
                        ThickFace(1, 3, Back, PLevel, ref intF);
                        ThickFace(3, 2, Back, PLevel, ref intF);
                        ThickFace(0, 1, Back, PLevel, ref intF);
                        ThickFace(2, 0, Back, PLevel, ref intF);
                    }
                    else if (PLevel == 6 & mleafKind == LKind.Hexagon)
                    {
                        ThickFace(4, 6, Back, PLevel, ref intF);
                        ThickFace(6, 5, Back, PLevel, ref intF);
                        ThickFace(0, 1, Back, PLevel, ref intF);
                        ThickFace(2, 0, Back, PLevel, ref intF);
                        ThickFace(1, 4, Back, PLevel, ref intF);
                        ThickFace(5, 2, Back, PLevel, ref intF);
                    }
                    else
                    {
                        // Border walk over coarse slots, in CreateFace's edge order, one piece per
                        // segment.
                        for (int x = 1 + VC.SideCut; x < c; ++x)
                        {
                            C0 = VC.VC(x - 1, c - 1);
                            C1 = VC.VC(x, c - 1);

                            ThickFace(C0, C1, Back, PLevel, ref intF);

                        }
                        for (int x = 1; x < c - VC.SideCut; ++x)
                        {
                            C0 = VC.VC(c - 1, c - (x + 1));
                            C1 = VC.VC(c - 1, c - x);
                            ThickFace(C1, C0, Back, PLevel, ref intF);
                        }
                        for (int x = 1 + VC.SideCut; x < c; ++x)
                        {
                            C0 = VC.VC(0, c - (x + 1));
                            C1 = VC.VC(0, c - x);
                            ThickFace(C0, C1, Back, PLevel, ref intF);
                        }
                        for (int x = 1; x < c - VC.SideCut; ++x)
                        {
                            C0 = VC.VC(x - 1, 0);
                            // Only level 1 rewires the diagonal to stalk copies, so only there
                            // does the z = 0 border start at the first copy, slot VCBase(c).
                            if (x == 1 & mboolStalk & PLevel == 1)
                            {
                                C0 = VCBase(c, mleafKind);
                            }
                            C1 = VC.VC(x, 0);
                            ThickFace(C1, C0, Back, PLevel, ref intF);
                        }

                        if (mleafKind == lifLeaf.LKind.Hexagon)
                        {
                            int z = 0;
                            for (int x = c - 1 - (c - 1) / 2;
                                     x < c - 1; ++x)
                            {
                                C0 = VC.VC(z, x);
                                C1 = VC.VC(z + 1, x + 1);
                                ThickFace(C0, C1, Back, PLevel, ref intF);
                                ++z;
                            }
                            z = 0;
                            for (int x = c - 1 - (c - 1) / 2;
                                     x < c - 1; ++x)
                            {
                                C0 = VC.VC(x, z);
                                C1 = VC.VC(x + 1, z + 1);
                                ThickFace(C1, C0, Back, PLevel, ref intF);
                                ++z;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Moves the front vertex out along N by the Hermite bulge thickH * thickV * LeafSize. The
        /// back copy goes below the original position by that bulge plus the base thickness
        /// mThickSize * 0.02 * LeafSize. VB is computed before VF changes, so both are measured
        /// from the original position.
        /// </summary>
        private void ThickCal(ref Microsoft.DirectX.Vector3 VF, ref Microsoft.DirectX.Vector3 VB,
                    Vector3 N, float U, float V, float LeafSize)
        {
            float thickH;
            float thickV;
            Vector3 ThickFront;
            Vector3 ThickBack;

            LeafThickCal(U, V, out thickH, out thickV);

            ThickFront = Vector3.Scale(N, thickH * thickV
                * LeafSize);
            ThickBack = Vector3.Scale(N,
                (thickH * thickV + mThickSize * 0.02f) * LeafSize);
            VB = VF - ThickBack;
            VF = VF + ThickFront;
        }

        /// <summary>
        /// Passes end values 0, 0, 1, 0 and tangents mLeafThick[0] and negated mLeafThick[1] to the
        /// horizontal curve, and 0, 0, 0, 1 with tangents 2 and negated 3 to the vertical one.
        /// LeafThickCal(U, V) then reads the bulge from y on the first curve and from x on the
        /// second.
        /// </summary>
        private void LeafThickCal()
        {
            mHermiteH.SetHermiteValuesXY(0, 0, 1, 0,
                    mLeafThick[0].X, mLeafThick[0].Y,
                    -mLeafThick[1].X, -mLeafThick[1].Y);
            mHermiteV.SetHermiteValuesXY(0, 0, 0, 1,
                    mLeafThick[2].X, mLeafThick[2].Y,
                    -mLeafThick[3].X, -mLeafThick[3].Y);
        }

        /// <summary>
        /// Returns the two profile factors for one vertex: ThickH from the horizontal curve where
        /// its x equals U, and ThickV from the vertical curve where its y equals V. Each is clamped
        /// at 0, and each is exactly 0 when its input is 0 or 1, so those positions get no bulge.
        /// </summary>
        private void LeafThickCal(float U, float V,
                out float ThickH, out float ThickV)
        {
            float u, v;
            float x, y;

            if (U == 0f | U == 1f)
            {
                ThickH = 0f;
            }
            else
            {
                u = U;
                // Finds the curve parameter for a given x by 11 fixed-point steps u += U - x(u),
                // starting at u = U; this settles when x changes about as fast as u.
                for (int i = 0; i <= 10; i++)
                {
                    x = mHermiteH.x(u);
                    u += U - x;
                }

                ThickH = mHermiteH.y(u);
                if (ThickH < 0f)
                {
                    ThickH = 0f;
                }
            }

            if (V == 0f | V == 1f)
            {
                ThickV = 0f;
            }
            else
            {
                v = V;
                // The vertical curve is inverted the same way, but on y.
                for (int j = 0; j <= 10; j++)
                {
                    y = mHermiteV.y(v);
                    v += V - y;
                }

                ThickV = mHermiteV.x(v);
                if (ThickV < 0f)
                {
                    ThickV = 0f;
                }
            }
        }

        /// <summary>
        /// Fills the four frames just before flagged frame Index, taking frame Index - 5 as the
        /// start shape.
        /// </summary>
        private void MorphExpandSet(int Index)
        {
            MorphExpandCal(Index - 5);
        }

        /// <summary>
        /// Fills aryVertex[Index + 1] to [Index + 4] as shapes between L0 = aryVertex[Index] and L
        /// = aryVertex[Index + 5] at fractions 1/5 to 4/5. Instead of lerping positions, it chains
        /// segment vectors whose unit directions and lengths are blended separately, so bent shapes
        /// keep their segment lengths. It handles the stalk chain first, then the grid from the
        /// diagonal outward along anti-diagonals, then the side vertices.
        /// </summary>
        private void MorphExpandCal(int Index)
        {
            int V, Back, C0, C1, VC1;
            int x, y, z, n;
            lifPrimitive.lifVertex L0;
            lifPrimitive.lifVertex L;

            L0 = aryVertex[Index];
            L = aryVertex[Index + 5];
            int HexagonNum = (mintGridNum - 1) * 3 - 2;
            Vector3 C, CP0, CP1;
            float f0, f1;
            Vector3[] V0, V1, VPos;
            // Per grid position: GL holds the unit step from the previous position in its walk
            // (for (0, 0), the start point itself), and GF holds the matching length, for each key
            // shape.
            Vector3[,] GL0 = new Vector3[HexagonNum, HexagonNum];
            Vector3[,] GL1 = new Vector3[HexagonNum, HexagonNum];
            float[,] GF0 = new float[HexagonNum, HexagonNum];
            float[,] GF1 = new float[HexagonNum, HexagonNum];

            VCLeaf VC = new VCLeaf(HexagonNum, mleafKind);

            // With a stalk, the chain runs from the last tube loop back to the first, then along
            // the diagonal segments' runs, each taken as the midpoint of its first and sixth
            // vertex, and ends at the far grid corner: HexagonNum + mintGridNum - 1 points in all.
            if (mboolStalk)
            {
                V0 = new Vector3[HexagonNum + mintGridNum - 1];
                V1 = new Vector3[HexagonNum + mintGridNum - 1];
                VPos = new Vector3[HexagonNum + mintGridNum - 1];
                V = 0;
                // Tube loop i starts at VCBase + (HexagonNum - 1) * 7 + 1 + i * 6.
                for (int i = mintGridNum - 2; i >= 0; --i)
                {
                    C0 = VCBase(HexagonNum, mleafKind) + ((HexagonNum - 1) * 7 + 1 + (i * 6));
                    C1 = VCBase(HexagonNum, mleafKind) + ((HexagonNum - 1) * 7 + 1 + (i * 6) + 5);
                    V0[V] = Vector3.Scale(Vector3.Add(L0.V[C0], L0.V[C1]), 0.5f);
                    V1[V] = Vector3.Scale(Vector3.Add(L.V[C0], L.V[C1]), 0.5f);
                    ++V;
                }
                // Each diagonal segment's run starts one slot after its stalk copy.
                for (int i = 0; i < HexagonNum - 1; ++i)
                {
                    C0 = VCBase(HexagonNum, mleafKind) + (i * 7 + 1);
                    C1 = VCBase(HexagonNum, mleafKind) + (i * 7 + 1 + 5);
                    V0[V] = Vector3.Scale(Vector3.Add(L0.V[C0], L0.V[C1]), 0.5f);
                    V1[V] = Vector3.Scale(Vector3.Add(L.V[C0], L.V[C1]), 0.5f);
                    ++V;
                }
                C0 = VC.VC(HexagonNum - 1, HexagonNum - 1);
                V0[V] = L0.V[C0];
                V1[V] = L.V[C0];
                // The tube's end vertex is lerped directly.
                C0 = VCBase(HexagonNum, mleafKind) + ((HexagonNum - 1) * 7 + 1 + (mintGridNum - 1) * 6);
                for (int i = 1; i <= 4; ++i)
                {
                    aryVertex[Index + i].V[C0] = Vector3.Add(
                        Vector3.Scale(L0.V[C0], 1f - i / 5f),
                        Vector3.Scale(L.V[C0], i / 5f));
                }

                // For each frame p, the chain is rebuilt: the first point is lerped, and each next
                // point adds the blended segment. Each run or loop vertex is then placed at its
                // chain point plus its blended offset from that point.
                for (int p = 1; p <= 4; ++p)
                {
                    for (V = 0; V < HexagonNum + mintGridNum - 1; V++)
                    {
                        // The first chain point has no predecessor, so it is lerped straight.
                        if (V == 0)
                        {
                            VPos[V] = Vector3.Add(
                                Vector3.Scale(V0[V], 1f - p / 5f),
                                Vector3.Scale(V1[V], p / 5f));
                        }
                        else
                        {
                            CP0 = Vector3.Subtract(V0[V], V0[V - 1]);
                            CP1 = Vector3.Subtract(V1[V], V1[V - 1]);

                            f0 = CP0.Length();
                            f1 = CP1.Length();
                            CP0.Normalize();
                            CP1.Normalize();
                            C = Vector3.Add(
                                Vector3.Scale(CP0, 1f - p / 5f),
                                Vector3.Scale(CP1, p / 5f));
                            C = Vector3.Scale(Vector3.Normalize(C), f0 * (1f - p / 5f)
                                + f1 * (p / 5f));

                            VPos[V] = Vector3.Add(VPos[V - 1], C);
                        }

                        // Tube loops come first in the chain, stored in reverse, so chain point V
                        // belongs to loop mintGridNum - 2 - V.
                        if (V < mintGridNum - 1)
                        {
                            C0 = VCBase(HexagonNum, mleafKind) + ((HexagonNum - 1) * 7 + 1
                                + ((mintGridNum - 2 - V) * 6));
                            for (x = 0; x <= 5; x++)
                            {
                                CP0 = Vector3.Subtract(L0.V[C0 + x], V0[V]);
                                CP1 = Vector3.Subtract(L.V[C0 + x], V1[V]);

                                f0 = CP0.Length();
                                f1 = CP1.Length();
                                CP0.Normalize();
                                CP1.Normalize();
                                C = Vector3.Add(
                                    Vector3.Scale(CP0, 1f - p / 5f),
                                    Vector3.Scale(CP1, p / 5f));
                                C = Vector3.Scale(Vector3.Normalize(C), f0 * (1f - p / 5f)
                                    + f1 * (p / 5f));

                                aryVertex[Index + p].V[C0 + x] = Vector3.Add(VPos[V], C);
                            }
                        }
                        else if (V == HexagonNum + mintGridNum - 1 - 1)
                        {
                            // The last chain point is the far corner, which the tip vertex shares.
                            C0 = VCBase(HexagonNum, mleafKind) + ((HexagonNum - 1) * 7);
                            aryVertex[Index + p].V[C0] = VPos[V];
                            aryVertex[Index + p].V[VC.VC(HexagonNum - 1, HexagonNum - 1)]
                                = VPos[V];
                        }
                        else
                        {
                            // Diagonal segment runs. The stalk copy at C0 - 1 takes the run's
                            // first vertex, and the diagonal vertex takes its sixth, so the open
                            // run meets the grid at both ends.
                            C0 = VCBase(HexagonNum, mleafKind) + ((V - (mintGridNum - 1)) * 7 + 1);
                            for (x = 0; x <= 5; x++)
                            {
                                CP0 = Vector3.Subtract(L0.V[C0 + x], V0[V]);
                                CP1 = Vector3.Subtract(L.V[C0 + x], V1[V]);

                                f0 = CP0.Length();
                                f1 = CP1.Length();
                                CP0.Normalize();
                                CP1.Normalize();
                                C = Vector3.Add(
                                    Vector3.Scale(CP0, 1f - p / 5f),
                                    Vector3.Scale(CP1, p / 5f));
                                C = Vector3.Scale(Vector3.Normalize(C), f0 * (1f - p / 5f)
                                    + f1 * (p / 5f));

                                aryVertex[Index + p].V[C0 + x] = Vector3.Add(VPos[V], C);

                                if (x == 0)
                                {
                                    aryVertex[Index + p].V[C0 - 1] =
                                        aryVertex[Index + p].V[C0];
                                }
                                else if (x == 5)
                                {
                                    aryVertex[Index + p].V[VC.VC(V - (mintGridNum - 1),
                                        V - (mintGridNum - 1))]
                                        = aryVertex[Index + p].V[C0 + x];
                                }
                            }
                        }
                    }
                }
                // Keeps only the diagonal part of the chain, so the grid pass below sees
                // HexagonNum points with or without a stalk.
                for (int i = 0; i < HexagonNum; ++i)
                {
                    V0[i] = V0[i + mintGridNum - 1];
                    V1[i] = V1[i + mintGridNum - 1];
                }
            }
            else
            {
                // Without a stalk, the chain is just the diagonal vertices.
                V0 = new Vector3[HexagonNum];
                V1 = new Vector3[HexagonNum];
                VPos = new Vector3[HexagonNum];
                for (int i = 0; i < HexagonNum; ++i)
                {
                    C0 = VC.VC(i, i);
                    V0[i] = L0.V[C0];
                    V1[i] = L.V[C0];
                }
            }

            // Diagonal entries: (0, 0) holds the start point itself, and later entries hold the
            // unit step and length from the previous diagonal point.
            for (int i = 0; i < HexagonNum; ++i)
            {
                C0 = VC.VC(i, i);
                if (i == 0)
                {
                    GL0[i, i] = V0[i];
                    GL1[i, i] = V1[i];
                }
                else
                {
                    GL0[i, i] = Vector3.Subtract(V0[i], V0[i - 1]);
                    GL1[i, i] = Vector3.Subtract(V1[i], V1[i - 1]);
                    GF0[i, i] = GL0[i, i].Length();
                    GF1[i, i] = GL1[i, i].Length();

                    GL0[i, i].Normalize();
                    GL1[i, i].Normalize();
                }
            }


            // Walks the anti-diagonals x + y = i for i from 1 to 2 * HexagonNum - 3, which covers
            // every off-diagonal position. Even i pass through diagonal point i / 2. Odd i pass
            // between points i / 2 and i / 2 + 1 and anchor at their midpoint. From the anchor the
            // walk goes both ways, each position storing its step from the previous one, and cut
            // positions are skipped.
            for (int i = 1; i < (HexagonNum - 1) * 2; ++i)
            {
                if (i % 2 == 0)
                {
                    C0 = VC.VC(i / 2, i / 2);
                    Back = C0;

                    x = i / 2 - 1;
                    y = i / 2 + 1;
                    do
                    {
                        // +
                        C1 = VC.VC(x, y);
                        if (C1 != -1)
                        {
                            // The first position of a walk measures from the chain point, not from
                            // a grid vertex, so with a stalk the anchor is the run midpoint.
                            if (Back == C0)
                            {
                                GL0[x, y] = Vector3.Subtract(
                                    L0.V[C1], V0[i / 2]);
                                GL1[x, y] = Vector3.Subtract(
                                    L.V[C1], V1[i / 2]);
                            }
                            else
                            {
                                GL0[x, y] = Vector3.Subtract(
                                    L0.V[C1], L0.V[Back]);
                                GL1[x, y] = Vector3.Subtract(
                                    L.V[C1], L.V[Back]);
                            }
                            GF0[x, y] = GL0[x, y].Length();
                            GF1[x, y] = GL1[x, y].Length();

                            GL0[x, y].Normalize();
                            GL1[x, y].Normalize();
                        }

                        Back = C1;
                        --x;
                        ++y;

                    } while (!(x < 0 | y > HexagonNum - 1));

                    // -
                    Back = C0;

                    x = i / 2 + 1;
                    y = i / 2 - 1;
                    do
                    {
                        C1 = VC.VC(x, y);
                        if (C1 != -1)
                        {
                            if (Back == C0)
                            {
                                GL0[x, y] = Vector3.Subtract(
                                    L0.V[C1], V0[i / 2]);
                                GL1[x, y] = Vector3.Subtract(
                                    L.V[C1], V1[i / 2]);
                            }
                            else
                            {
                                GL0[x, y] = Vector3.Subtract(
                                    L0.V[C1], L0.V[Back]);
                                GL1[x, y] = Vector3.Subtract(
                                    L.V[C1], L.V[Back]);
                            }
                            GF0[x, y] = GL0[x, y].Length();
                            GF1[x, y] = GL1[x, y].Length();

                            GL0[x, y].Normalize();
                            GL1[x, y].Normalize();
                        }
                        Back = C1;
                        ++x;
                        --y;

                    } while (!(x > HexagonNum - 1 | y < 0));
                }
                else
                {
                    C0 = VC.VC(i / 2, i / 2);
                    Back = C0;

                    x = i / 2;
                    y = i / 2 + 1;
                    do
                    {
                        // +
                        C1 = VC.VC(x, y);
                        if (C1 != -1)
                        {
                            if (Back == C0)
                            {
                                GL0[x, y] = Vector3.Subtract(
                                   L0.V[C1],
                                   Vector3.Scale(Vector3.Add(V0[i / 2], V0[i / 2 + 1]), 0.5f));
                                GL1[x, y] = Vector3.Subtract(
                                   L.V[C1],
                                   Vector3.Scale(Vector3.Add(V1[i / 2], V1[i / 2 + 1]), 0.5f));
                            }
                            else
                            {
                                GL0[x, y] = Vector3.Subtract(
                                    L0.V[C1], L0.V[Back]);
                                GL1[x, y] = Vector3.Subtract(
                                    L.V[C1], L.V[Back]);
                            }
                            GF0[x, y] = GL0[x, y].Length();
                            GF1[x, y] = GL1[x, y].Length();

                            GL0[x, y].Normalize();
                            GL1[x, y].Normalize();
                        }
                        Back = C1;
                        --x;
                        ++y;

                    } while (!(x < 0 | y > HexagonNum - 1));

                    // -
                    Back = C0;

                    x = i / 2 + 1;
                    y = i / 2;
                    do
                    {
                        C1 = VC.VC(x, y);
                        if (C1 != -1)
                        {
                            if (Back == C0)
                            {
                                GL0[x, y] = Vector3.Subtract(
                                   L0.V[C1],
                                   Vector3.Scale(Vector3.Add(V0[i / 2], V0[i / 2 + 1]), 0.5f));
                                GL1[x, y] = Vector3.Subtract(
                                   L.V[C1],
                                   Vector3.Scale(Vector3.Add(V1[i / 2], V1[i / 2 + 1]), 0.5f));
                            }
                            else
                            {
                                GL0[x, y] = Vector3.Subtract(
                                    L0.V[C1], L0.V[Back]);
                                GL1[x, y] = Vector3.Subtract(
                                    L.V[C1], L.V[Back]);
                            }

                            GF0[x, y] = GL0[x, y].Length();
                            GF1[x, y] = GL1[x, y].Length();

                            GL0[x, y].Normalize();
                            GL1[x, y].Normalize();
                        }

                        Back = C1;
                        ++x;
                        --y;

                    } while (!(x > HexagonNum - 1 | y < 0));
                }
            }

            // Frames x = 1 to 4 at fraction x / 5: the diagonal chain is rebuilt, then each walk
            // is replayed, adding blended steps to the anchor or to the previous position already
            // written in this frame.
            for (x = 1; x <= 4; ++x)
            {
                for (y = 0; y < HexagonNum; ++y)
                {
                    C0 = VC.VC(y, y);
                    if (y == 0)
                    {
                        VPos[y] = Vector3.Add(
                            Vector3.Scale(GL0[y, y], 1f - x / 5f),
                            Vector3.Scale(GL1[y, y], x / 5f));
                    }
                    else
                    {
                        VPos[y] = Vector3.Add(
                            Vector3.Scale(GL0[y, y], 1f - x / 5f),
                            Vector3.Scale(GL1[y, y], x / 5f));
                        // The blended direction is renormalized and scaled by the blended length,
                        // so lengths 2 and 4 at x = 1 give 2 * 0.8 + 4 * 0.2 = 2.4.
                        VPos[y] = Vector3.Scale(Vector3.Normalize(VPos[y]),
                            GF0[y, y] * (1f - x / 5f) + GF1[y, y] * (x / 5f));

                        VPos[y] = Vector3.Add(VPos[y - 1], VPos[y]);
                    }

                    // With a stalk, the diagonal vertices were already placed from the runs, so
                    // this chain only anchors the walks.
                    if (!mboolStalk)
                    {
                        aryVertex[Index + x].V[C0] = VPos[y];
                    }
                }

                for (z = 1; z < (HexagonNum - 1) * 2; z++)
                {
                    if (z % 2 == 0)
                    {
                        C0 = VC.VC(z / 2, z / 2);
                        Back = C0;

                        y = z / 2 - 1;
                        n = z / 2 + 1;
                        do
                        {
                            // +
                            C1 = VC.VC(y, n);
                            if (C1 != -1)
                            {
                                C = Vector3.Add(
                                    Vector3.Scale(GL0[y, n], 1f - x / 5f),
                                    Vector3.Scale(GL1[y, n], x / 5f));
                                C = Vector3.Scale(Vector3.Normalize(C),
                                    GF0[y, n] * (1f - x / 5f) + GF1[y, n] * (x / 5f));

                                if (Back == C0)
                                {
                                    aryVertex[Index + x].V[C1]
                                        = Vector3.Add(VPos[z / 2], C);
                                }
                                else
                                {
                                    // Depends on the previous position in the walk having been
                                    // written earlier in this same frame.
                                    aryVertex[Index + x].V[C1]
                                        = Vector3.Add(aryVertex[Index + x].V[Back], C);
                                }
                            }

                            Back = C1;
                            --y;
                            ++n;
                        } while (!(y < 0 | n > HexagonNum - 1));

                        // -
                        Back = C0;

                        y = z / 2 + 1;
                        n = z / 2 - 1;
                        do
                        {
                            C1 = VC.VC(y, n);
                            if (C1 != -1)
                            {
                                C1 = VC.VC(y, n);
                                if (C1 != -1)
                                {
                                    C = Vector3.Add(
                                        Vector3.Scale(GL0[y, n], 1f - x / 5f),
                                        Vector3.Scale(GL1[y, n], x / 5f));
                                    C = Vector3.Scale(Vector3.Normalize(C),
                                        GF0[y, n] * (1f - x / 5f) + GF1[y, n] * (x / 5f));

                                    if (Back == C0)
                                    {
                                        aryVertex[Index + x].V[C1]
                                            = Vector3.Add(VPos[z / 2], C);
                                    }
                                    else
                                    {
                                        aryVertex[Index + x].V[C1] = Vector3.Add(
                                            aryVertex[Index + x].V[Back], C);
                                    }
                                }
                            }
                            Back = C1;
                            ++y;
                            --n;
                        } while (!(y > HexagonNum - 1 | n < 0));
                    }
                    else
                    {
                        C0 = VC.VC(z / 2, z / 2);
                        Back = C0;

                        y = z / 2;
                        n = z / 2 + 1;
                        do
                        {
                            // +
                            C1 = VC.VC(y, n);
                            if (C1 != -1)
                            {
                                C = Vector3.Add(
                                    Vector3.Scale(GL0[y, n], 1f - x / 5f),
                                    Vector3.Scale(GL1[y, n], x / 5f));
                                C = Vector3.Scale(Vector3.Normalize(C),
                                    GF0[y, n] * (1f - x / 5f) + GF1[y, n] * (x / 5f));

                                if (Back == C0)
                                {
                                    aryVertex[Index + x].V[C1]
                                        = Vector3.Add(
                                        Vector3.Scale(Vector3.Add(
                                        VPos[z / 2], VPos[z / 2 + 1]),
                                        0.5f), C);
                                }
                                else
                                {
                                    aryVertex[Index + x].V[C1]
                                        = Vector3.Add(aryVertex[Index + x].V[Back], C);
                                }
                            }

                            Back = C1;
                            --y;
                            ++n;
                        } while (!(y < 0 | n > HexagonNum - 1));

                        // -
                        Back = C0;

                        y = z / 2 + 1;
                        n = z / 2;
                        do
                        {
                            C1 = VC.VC(y, n);
                            if (C1 != -1)
                            {
                                C = Vector3.Add(
                                    Vector3.Scale(GL0[y, n], 1f - x / 5f),
                                    Vector3.Scale(GL1[y, n], x / 5f));
                                C = Vector3.Scale(Vector3.Normalize(C),
                                    GF0[y, n] * (1f - x / 5f) + GF1[y, n] * (x / 5f));

                                if (Back == C0)
                                {
                                    aryVertex[Index + x].V[C1]
                                        = Vector3.Add(
                                        Vector3.Scale(Vector3.Add(
                                        VPos[z / 2], VPos[z / 2 + 1]),
                                        0.5f), C);
                                }
                                else
                                {
                                    aryVertex[Index + x].V[C1] =
                                        Vector3.Add(aryVertex[Index + x].V[Back], C);
                                }
                            }
                            Back = C1;
                            ++y;
                            --n;
                        } while (!(y > HexagonNum - 1 | n < 0));
                    }
                }
            }


            // Side vertices of each border segment follow their edge through MorphExpandGiza, in
            // CreateFace's edge order, with VC1 advanced by four per segment.
            if (mboolSide)
            {
                VC1 = VCBase(HexagonNum, mleafKind) + VCStalk(HexagonNum, mboolStalk);
                for (int i = 1 + VC.SideCut; i < HexagonNum; ++i)
                {
                    C0 = VC.VC(i - 1, HexagonNum - 2);
                    C1 = VC.VC(i, HexagonNum - 2);
                    x = VC.VC(i - 1, HexagonNum - 1);
                    y = VC.VC(i, HexagonNum - 1);

                    MorphExpandGiza(L0, L, C0, C1, x, y, Index, ref VC1);
                }

                for (int i = 1; i < HexagonNum - VC.SideCut; ++i)
                {
                    C0 = VC.VC(HexagonNum - 2, HexagonNum - (i + 1));
                    C1 = VC.VC(HexagonNum - 2, HexagonNum - i);
                    x = VC.VC(HexagonNum - 1, HexagonNum - (i + 1));
                    y = VC.VC(HexagonNum - 1, HexagonNum - i);

                    MorphExpandGiza(L0, L, C0, C1, x, y, Index, ref VC1);
                }

                if (!mboolHalf)
                {
                    for (int i = 1 + VC.SideCut; i < HexagonNum; ++i)
                    {
                        C0 = VC.VC(1, HexagonNum - (i + 1));
                        C1 = VC.VC(1, HexagonNum - i);
                        x = VC.VC(0, HexagonNum - (i + 1));
                        y = VC.VC(0, HexagonNum - i);
                        MorphExpandGiza(L0, L, C0, C1, x, y, Index, ref VC1);
                    }

                    for (int i = 1; i < HexagonNum - VC.SideCut; ++i)
                    {
                        C0 = VC.VC(i - 1, 1);
                        C1 = VC.VC(i, 1);
                        x = VC.VC(i - 1, 0);
                        // With a stalk, the z = 0 border's first segment starts from the copy of
                        // vertex (0, 0), as in CreateFace.
                        if (i == 1 & mboolStalk)
                        {
                            x = VCBase(HexagonNum, mleafKind);
                        }
                        y = VC.VC(i, 0);
                        MorphExpandGiza(L0, L, C0, C1, x, y, Index, ref VC1);
                    }
                }

                if (mleafKind == lifLeaf.LKind.Hexagon)
                {
                    n = 0;
                    // Cut-edge segments have only one inner neighbour, so the three-index overload
                    // is used.
                    for (int i = HexagonNum - 1 - (HexagonNum - 1) / 2;
                             i < HexagonNum - 1; ++i)
                    {
                        C0 = VC.VC(n + 1, i);
                        x = VC.VC(n, i);
                        y = VC.VC(n + 1, i + 1);
                        MorphExpandGiza(L0, L, C0, x, y, Index, ref VC1);
                        ++n;
                    }

                    n = 0;
                    for (int i = HexagonNum - 1 - (HexagonNum - 1) / 2;
                             i < HexagonNum - 1; ++i)
                    {
                        C0 = VC.VC(i, n + 1);
                        x = VC.VC(i, n);
                        y = VC.VC(i + 1, n + 1);
                        MorphExpandGiza(L0, L, C0, x, y, Index, ref VC1);
                        ++n;
                    }
                }
            }
        }
        /// <summary>
        /// Carries the four side vertices of one border segment through the frames. Each key
        /// shape's side vertices are moved into a local frame at edge end Vt2, built by
        /// Lib.FixedWayMatrix from the edge direction Vt3 - Vt2 and the normal from
        /// MorphExpandNormalize. The local positions are lerped at i / 5 and mapped back with the
        /// frame of the in-between grid, which must already be filled. VC advances by four.
        /// </summary>
        private void MorphExpandGiza(lifPrimitive.lifVertex Vertex0, lifPrimitive.lifVertex Vertex1,
            int Vt0, int Vt1,
            int Vt2, int Vt3, int Index, ref int VC)
        {
            Matrix mL0, mL1;
            Vector3[] V, R;
            Vector3 C0;
            V = new Vector3[4];
            R = new Vector3[4];

            // Translation then inverse frame maps world to local; DirectX multiplies row vectors,
            // so the left matrix applies first.
            mL0 = Matrix.Translation(-Vertex0.V[Vt2])
                * Matrix.Invert(Lib.FixedWayMatrix(
                    Vertex0.V[Vt3] - Vertex0.V[Vt2],
                    MorphExpandNormalize(Vertex0, Vt0, Vt1, Vt2, Vt3)));

            mL1 = Matrix.Translation(-Vertex1.V[Vt2])
                * Matrix.Invert(Lib.FixedWayMatrix(
                    Vertex1.V[Vt3] - Vertex1.V[Vt2],
                    MorphExpandNormalize(Vertex1, Vt0, Vt1, Vt2, Vt3)));

            // The four side vertices, slots VC to VC + 3, in each key shape's local frame.
            for (int x = 0; x <= 3; ++x)
            {
                V[x] = Vector3.TransformCoordinate(
                    Vertex0.V[VC + x], mL0);
                R[x] = Vector3.TransformCoordinate(
                    Vertex1.V[VC + x], mL1);
            }
            lifPrimitive.lifVertex LVertex;
            Matrix M;
            float f;
            for (int i = 1; i <= 4; ++i)
            {
                LVertex = aryVertex[Index + i];
                // Frame times translation maps local coordinates back into this in-between frame's
                // world space.
                M = Lib.FixedWayMatrix(
                    LVertex.V[Vt3] - LVertex.V[Vt2],
                    MorphExpandNormalize(LVertex, Vt0, Vt1, Vt2, Vt3)) 
                    * Matrix.Translation(LVertex.V[Vt2]);
                f = i / 5f;
                for (int x = 0; x <= 3; ++x)
                {
                    // The lerp happens in local space, so each side vertex keeps its place
                    // relative to the edge while the edge itself moves.
                    C0 = Vector3.Lerp(V[x], R[x], f);
                    LVertex.V[VC + x] = Vector3.TransformCoordinate(C0, M);
                }
            }
            VC = VC + 4;
        }
        /// <summary>
        /// Sum of two cross products: one from the triangle with inner vertex Vt0, the other from
        /// the triangle with inner vertex Vt1. It is not normalized, so the larger triangle weighs
        /// more.
        /// </summary>
        private Vector3 MorphExpandNormalize(
            lifPrimitive.lifVertex PVertex, int Vt0, int Vt1, int Vt2, int Vt3)
        {
            Vector3 Temp0 = Vector3.Subtract(PVertex.V[Vt2], PVertex.V[Vt3]);
            Vector3 Temp1 = Vector3.Subtract(PVertex.V[Vt2], PVertex.V[Vt0]);
            Vector3 Result = Vector3.Cross(Temp1, Temp0);

            Temp0 = Vector3.Subtract(PVertex.V[Vt3], PVertex.V[Vt1]);
            Temp1 = Vector3.Subtract(PVertex.V[Vt3], PVertex.V[Vt2]);

            return Result + Vector3.Cross(Temp1, Temp0);
        }
        /// <summary>
        /// Same as the four-index overload, but for cut-edge segments with a single inner vertex
        /// Vt0.
        /// </summary>
        private void MorphExpandGiza(lifPrimitive.lifVertex Vertex0, lifPrimitive.lifVertex Vertex1,
            int Vt0, int Vt2, int Vt3, int Index, ref int VC)
        {
            Matrix matrix0, matrix1;
            Vector3[] V, R;
            Vector3 C0;
            V = new Vector3[4];
            R = new Vector3[4];

            matrix0 = Matrix.Translation(-Vertex0.V[Vt2])
                * Matrix.Invert(Lib.FixedWayMatrix(
                    Vertex0.V[Vt3] - Vertex0.V[Vt2],
                    MorphExpandNormalize(Vertex0, Vt0, Vt2, Vt3)));

            matrix1 = Matrix.Translation(-Vertex1.V[Vt2])
                * Matrix.Invert(Lib.FixedWayMatrix(
                    Vertex1.V[Vt3] - Vertex1.V[Vt2],
                    MorphExpandNormalize(Vertex1, Vt0, Vt2, Vt3)));

            for (int x = 0; x <= 3; ++x)
            {
                V[x] = Vector3.TransformCoordinate(
                    Vertex0.V[VC + x], matrix0);
                R[x] = Vector3.TransformCoordinate(
                    Vertex1.V[VC + x], matrix1);
            }
            lifPrimitive.lifVertex LVertex;
            Matrix matrix;
            float t;

            for (int i = 1; i <= 4; ++i)
            {
                LVertex = aryVertex[Index + i];
                matrix = Lib.FixedWayMatrix(
                    LVertex.V[Vt3] - LVertex.V[Vt2],
                    MorphExpandNormalize(LVertex, Vt0, Vt2, Vt3))
                    * Matrix.Translation(LVertex.V[Vt2]);

                t = i / 5f;

                for (int x = 0; x <= 3; ++x)
                {
                    C0 = Vector3.Lerp(V[x], R[x], t);
                    LVertex.V[VC + x] = Vector3.TransformCoordinate(C0, matrix);
                }
            }

            VC = VC + 4;
        }
        /// <summary>
        /// Single-triangle normal for cut edges, built from inner vertex Vt0 only and not
        /// normalized.
        /// </summary>
        private Vector3 MorphExpandNormalize(lifPrimitive.lifVertex PVertex,
            int Vt0, int Vt2, int Vt3)
        {
            Vector3 Temp0 = Vector3.Subtract(PVertex.V[Vt2], PVertex.V[Vt3]);
            Vector3 Temp1 = Vector3.Subtract(PVertex.V[Vt2], PVertex.V[Vt0]);
            return Vector3.Cross(Temp1, Temp0);
        }

        /// <summary>
        /// Index arithmetic for a grid of side HV. VC turns (row, column) into a packed vertex
        /// index, or -1 for a cut position. PC gives a cell's face slot, XY inverts VC, and LevelVC
        /// maps a coarse level's slot to a full-grid vertex. For Square the arithmetic is plain
        /// row-major and SideCut is 0.
        /// </summary>
        private class VCLeaf
        {
            private int mHV;
            private lifLeaf.LKind mleafKind;

            /// <summary>
            /// (HV - 1) / 2; HV 7 gives 3 and HV 10 gives 4.
            /// </summary>
            private int mSideCut;
            /// <summary>
            /// mM[i] is how many cut positions come before row i's first kept vertex in row-major
            /// order; HV 7 gives 0, 3, 5, 6, 7, 9, 12.
            /// </summary>
            private int[] mM;
            /// <summary>
            /// mP[i] is the per-row correction subtracted in PC for triangles the cut removes; HV 7
            /// gives 0, 5, 8, 10, 13, 18, where 5 counts the triangles missing from the first row
            /// of cells.
            /// </summary>
            private int[] mP;
            /// <summary>
            /// Row lengths used by XY; HV 7 gives 4, 5, 6, 7, 6, 5, 4.
            /// </summary>
            private int[] L0;
            /// <summary>
            /// Row lengths of the level 1, 2 and 3 Hexagon grids (sides 9, 5 and 3), which sum to
            /// 61, 19 and 7.
            /// </summary>
            private int[] L1 = new int[] { 5, 6, 7, 8, 9, 8, 7, 6, 5 };
            private int[] L2 = new int[] { 3, 4, 5, 4, 3 };
            private int[] L3 = new int[] { 2, 3, 2 };

            /// <summary>
            /// Only the Hexagon kind builds the tables; Square needs none.
            /// </summary>
            public VCLeaf(int HV, lifLeaf.LKind leafKind)
            {
                int i;

                mHV = HV;
                mleafKind = leafKind;

                if (leafKind == lifLeaf.LKind.Hexagon)
                {
                    mSideCut = (HV - 1) / 2;

                    mM = new int[HV];
                    i = 1;
                    // The cut counts grow by SideCut down to 1 over the first rows, then by 1 up
                    // to SideCut from row HV - SideCut on.
                    for (int x = mSideCut; x >= 1; --x)
                    {
                        mM[i] = x + mM[i - 1];
                        ++i;
                    }
                    mM[i] = mM[i - 1];
                    i = HV - mSideCut;
                    for (int x = 1; x <= mSideCut; ++x)
                    {
                        mM[i] = x + mM[i - 1];
                        ++i;
                    }

                    // The first rows lose 2x - 1 triangles each, with x going from SideCut down
                    // (5, 3, 1 for HV 7). The second loop adds 1, 3, 5 from row HV - SideCut - 1
                    // on and carries each sum to the next row.
                    mP = new int[HV - 1];
                    i = 1;
                    for (int x = mSideCut; x >= 1; --x)
                    {
                        mP[i] = x * 2 - 1 + mP[i - 1];
                        ++i;
                    }
                    if (i < mP.Length)
                    {
                        mP[i] = mP[i - 1];
                    }
                    i = HV - mSideCut - 1;
                    for (int x = 1; x <= mSideCut; ++x)
                    {
                        mP[i] = x * 2 - 1 + mP[i];
                        if (x != mSideCut)
                        {
                            mP[i + 1] = mP[i];
                        }
                        ++i;
                    }


                    // Row lengths from HV - SideCut up to HV and back down; the middle entry
                    // written here is replaced by the second loop.
                    L0 = new int[HV];
                    i = 0;
                    for (int x = mSideCut; x >= 0; --x)
                    {
                        L0[i] = HV - x;
                        ++i;
                    }
                    L0[i] = HV;
                    i = HV - mSideCut;
                    for (int x = 1; x <= mSideCut; ++x)
                    {
                        L0[i] = HV - x;
                        ++i;
                    }
                }
            }

            public int SideCut
            {
                get
                {
                    if (mleafKind == lifLeaf.LKind.Square)
                    {
                        return 0;
                    }
                    else
                    {
                        return mSideCut;
                    }
                }
            }
            /// <summary>
            /// Square: i * HV + j. Hexagon: returns -1 for cut positions, else subtracts mM[i].
            /// With HV 7, (4, 1) gives 28 + 1 - 7 = 22, right after the 4 + 5 + 6 + 7 vertices of
            /// rows 0 to 3.
            /// </summary>
            public int VC(int i, int j)
            {
                if (mleafKind == lifLeaf.LKind.Square)
                {
                    return i * mHV + j;
                }
                else
                {
                    // m is HV - 1 + (j - i), so the range test keeps j - i within plus or minus HV
                    // - 1 - SideCut.
                    int m = mHV - 1 - i + j;
                    if (m >= mSideCut & m <= (mHV - 1) * 2 - mSideCut)
                    {
                        return i * mHV + j - mM[i];
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            /// <summary>
            /// Face slot of cell (i, j) with two triangles per cell, row by row: Square is (HV - 1)
            /// * 2 * i + 2 * j, and Hexagon subtracts mP[i]. For HV 7, PC(1, 0) is 12 - 5 = 7, the
            /// seven triangles of the first row.
            /// </summary>
            public int PC(int i, int j)
            {
                if (mleafKind == lifLeaf.LKind.Square)
                {
                    return (mHV - 1) * 2 * i + j * 2;
                }
                else
                {
                    return (mHV - 1) * 2 * i + j * 2 - mP[i];
                }

            }
            /// <summary>
            /// Inverse of VC. It subtracts row lengths to find row X and offset Y, then, for rows
            /// past the middle, adds back the columns cut at the row start. Square uses division
            /// and remainder.
            /// </summary>
            public void XY(int VC, ref int X, ref int Y)
            {
                if (mleafKind == lifLeaf.LKind.Square)
                {
                    X = VC / mHV;
                    Y = VC % mHV;
                }
                else
                {
                    int C = VC;
                    X = 0;
                    while (X < mHV)
                    {
                        if (C < L0[X])
                        {
                            Y = C;
                            break;
                        }
                        C = C - L0[X];
                        ++X;
                    }

                    if (X > mHV - 1 - mSideCut)
                    {
                        Y = Y + X - (mHV - 1 - mSideCut);
                    }
                }
            }
            /// <summary>
            /// Maps slot VC0 of a coarse Hexagon level to a full-grid vertex. Other than level 4,
            /// it splits VC0 into row x and column y with the level's row lengths. It then scales
            /// each coordinate piecewise: up to LevelSideCut onto 0 to SideCut, above that from HV
            /// - 1 - SideCut upward, and the far end onto HV - 1. This keeps coarse cut edges on
            /// the full grid's cut edges.
            /// </summary>
            public int LevelVC(int Level, int VC0)
            {
                int x = 0, y = 0;
                int px, py;
                int LevelSideCut = 0;

                // Level 4 returns vertex 0, the far corner, and two points on the cut edges,
                // (SideCut / 2, HV - 1 - SideCut + SideCut / 2) and its mirror; with HV 7 these
                // are (1, 4) and (5, 2).
                if (Level == 4)
                {
                    if (VC0 == 0)
                    {
                        return 0;
                    }
                    else if (VC0 == 1)
                    {
                        px = mSideCut / 2;
                        return VC(px, mHV - 1 - mSideCut + px);
                    }
                    else if (VC0 == 2)
                    {
                        px = mSideCut / 2;
                        return VC(mHV - 1 - px, mSideCut - px);
                    }
                    else
                    {
                        return VC(mHV - 1, mHV - 1);
                    }
                }
                else if (Level == 1)
                {
                    py = VC0;
                    x = 0;
                    for (int i = 0; i < L1.Length; ++i)
                    {
                        if (py < L1[i])
                        {
                            y = py;
                            break;
                        }
                        py = py - L1[i];
                        ++x;
                    }
                    LevelSideCut = 4;
                }
                else if (Level == 2)
                {
                    py = VC0;
                    x = 0;
                    for (int i = 0; i < L2.Length; ++i)
                    {
                        if (py < L2[i])
                        {
                            y = py;
                            break;
                        }
                        py = py - L2[i];
                        ++x;
                    }
                    LevelSideCut = 2;
                }
                else if (Level == 3)
                {
                    py = VC0;
                    x = 0;
                    for (int i = 0; i < L3.Length; ++i)
                    {
                        if (py < L3[i])
                        {
                            y = py;
                            break;
                        }
                        py = py - L3[i];
                        ++x;
                    }
                    LevelSideCut = 1;
                }

                // Rows past the middle start later in the square layout, so y is shifted to a
                // square column.
                if (x > LevelSideCut)
                {
                    y = y + (x - LevelSideCut);
                }

                // For example, level 3 slot 3 is row 1, column 1, the center: both coordinates
                // scale to SideCut, so with HV 7 the result is VC(3, 3) = 18, the full grid's
                // center.
                if ((x < LevelSideCut & y < LevelSideCut) | (x <= LevelSideCut & y >= LevelSideCut))
                {
                    px = (int)((float)x / (float)LevelSideCut * mSideCut);
                }
                else if (x < LevelSideCut * 2)
                {
                    px = (int)((float)(x - LevelSideCut) / (float)LevelSideCut * mSideCut) + mHV - 1 - mSideCut;
                }
                else
                {
                    px = mHV - 1;
                }

                if ((y < LevelSideCut & x < LevelSideCut) | (y <= LevelSideCut & x >= LevelSideCut))
                {
                    py = (int)((float)y / (float)LevelSideCut * mSideCut);
                }
                else if (y < LevelSideCut * 2)
                {
                    py = (int)((float)(y - LevelSideCut) / (float)LevelSideCut * mSideCut) + mHV - 1 - mSideCut;
                }
                else
                {
                    py = mHV - 1;
                }


                return VC(px, py);
            }


        }

    }
}
