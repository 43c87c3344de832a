/*
 * Builds a sphere primitive's vertex and triangle index tables for several detail levels from one
 * ring-shaped vertex grid. FileOpen lets the base class read its data, reads a flag, then runs
 * BuildSphere for each level from PrimLevel up to 4; each level takes a coarser stride over the
 * same grid. BuildSphere fills PFace[level].Vpt and F through SelectVertex and SelectFace.
 * ChinkCrack records the triangle count at PrimLevel and, when the flag is set, passes the outer
 * ring's vertices to CrackFace in two passes, growing F between them.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Imaging;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    /// <summary>
    /// The grid is a centre vertex followed by rings, ring m holding 4*m vertices, so SpVc[m] is
    /// the first index of ring m: ring 2 starts at 1 + 4 = 5, and SpVc[17] = 545 covers 16 rings.
    /// </summary>
    class lifSphere : lifPrimitive
    {
       // 獨自に追加したパラメータ
        //  Sphere
        int[] SpVc = { 0, 1, 5, 13, 25, 41, 61, 85, 113, 145, 181, 221, 265, 313, 365, 421, 481, 545 };
        /// <summary>
        /// Any nonzero Int16 read after the base data turns on the CrackFace passes in ChinkCrack.
        /// </summary>
        bool mboolChinkCrack;

        public lifSphere(ALifeEffect myEffect, lifPrimitives myPrimitives)
            : base(myEffect, myPrimitives)
        {

        }

        public override void FileOpen(BinaryReader fr)
        {
            base.FileOpen(fr);
            mboolChinkCrack = Convert.ToBoolean(fr.ReadInt16());   // 0008
            // Each level above PrimLevel doubles the stride, down to level 4, which is one ring of
            // four triangles.
            for (int p = PrimLevel; p <= 4; p++)            // small プリミティブから大きいプリミティブが生成される
            {
                BuildSphere(p);
            }
        }

        private void BuildSphere(int intLevel)
        {
            //   x    ------   i=4
            //      x   ----   i=5
            //         x   --   i=6
            // Vertex Count
            int vc = 0;
            int fc = 0;
            int DivCount = 0;
            int FaceDivCount = 0;


            // DivCount is the stride 2^(intLevel - PrimLevel) and FaceDivCount the ring count 16
            // >> PrimLevel, so the level keeps r = FaceDivCount / DivCount rings, SpVc[r + 1]
            // vertices and 4*r*r faces. Example: PrimLevel 0, level 2 gives stride 4, r = 4, 41
            // vertices, 64 faces.
            switch (intLevel)
            {
                case 0:     /* 1024 */
                    DivCount = 1;
                    FaceDivCount = 16;
                    vc = SpVc[17];
                    fc = 1024;
                    break;
                case 1:     /* 256 */
                    if (PrimLevel == 0)
                    {
                        DivCount = 2;
                        FaceDivCount = 16;
                    }
                    else
                    {
                        DivCount = 1;
                        FaceDivCount = 8;
                    }
                    vc = SpVc[9];
                    fc = 256;
                    break;
                case 2:     /* 64 */
                    if (PrimLevel == 0)
                    {
                        DivCount = 4;
                        FaceDivCount = 16;
                    }
                    else if (PrimLevel == 1)
                    {
                        DivCount = 2;
                        FaceDivCount = 8;
                    }
                    else if (PrimLevel == 2)
                    {
                        DivCount = 1;
                        FaceDivCount = 4;
                    }
                    vc = SpVc[5];
                    fc = 64;
                    break;
                case 3:     /* 16 */
                    if (PrimLevel == 0)
                    {
                        DivCount = 8;
                        FaceDivCount = 16;
                    }
                    else if (PrimLevel == 1)
                    {
                        DivCount = 4;
                        FaceDivCount = 8;
                    }
                    else if (PrimLevel == 2)
                    {
                        DivCount = 2;
                        FaceDivCount = 4;
                    }
                    else if (PrimLevel == 3)
                    {
                        DivCount = 1;
                        FaceDivCount = 2;
                    }
                    vc = SpVc[3];
                    fc = 16;
                    break;
                case 4:     /* 4-1 2-4 */
                    if (PrimLevel == 0)
                    {
                        DivCount = 16;
                        FaceDivCount = 16;
                    }
                    else if (PrimLevel == 1)
                    {
                        DivCount = 8;
                        FaceDivCount = 8;
                    }
                    else if (PrimLevel == 2)
                    {
                        DivCount = 4;
                        FaceDivCount = 4;
                    }
                    else if (PrimLevel == 3)
                    {
                        DivCount = 2;
                        FaceDivCount = 2;
                    }
                    else if (PrimLevel == 4)
                    {
                        DivCount = 1;
                        FaceDivCount = 1;
                    }
                    vc = SpVc[2];
                    fc = 4;
                    break;
            }

            // itot
            short[] it= new Int16[mVertexNum ];
            // it maps a grid index to its compact slot at this level; the centre keeps slot 0,
            // which matches the array's default.
            PFace[intLevel].Vpt = new Int16[vc];
            PFace[intLevel].F = new Int16[fc * 3];

            //  Initialize
            int j = 0;
            SelectVertex(intLevel, j, 0);
            j++;
            // Every DivCount-th vertex on every DivCount-th ring is kept, so the compact numbering
            // has the same ring layout as the grid. Example: stride 2, ring 2 spans 5 to 12 and
            // keeps 5, 7, 9, 11.
            for (int i = DivCount; i <= FaceDivCount; i += DivCount)
            {
                int np = SpVc[i];
                while (np <= SpVc[i + 1] - DivCount)
                {
                    SelectVertex(intLevel, j, np);
                    // itot
                    it[np] = (Int16)j;
                    j++;
                    np += DivCount;
                }
            }

            //  Make Polygon
            int k = 0;
            // n walks the ring inside ws, nw ring ws and ns the ring outside (0 when ws is
            // outermost); each step emits one triangle towards the inner ring and, if there is
            // one, one towards the outer ring.
            for (int ws = DivCount; ws <= FaceDivCount; ws += DivCount)
            {
                int im = ws * 4;
                int n = SpVc[ws - DivCount];
                int nw = SpVc[ws];
                int ns;
                if (ws + DivCount > FaceDivCount)
                {
                    ns = 0;
                }
                else
                {
                    ns = SpVc[ws + DivCount];
                }

                for (int i = 0; i <= im - DivCount; i += DivCount)
                {
                    // The inner ring has one vertex fewer per side, so n holds still where i is a
                    // multiple of ws and wraps to its start on the last step. On the first ring
                    // every i is such a multiple, so n stays on the centre and the ring becomes a
                    // fan.
                    if (i == im - DivCount)
                    {
                        n = SpVc[ws - DivCount];
                    }
                    else
                    {
                        if (i % ws != 0)
                        {
                            n += DivCount;
                        }
                    }
                    int p = n;
                    int np = nw;
                    int nn;
                    if (i == im - DivCount)
                    {
                        nn = SpVc[ws];
                    }
                    else
                    {
                        nn = nw + DivCount;
                    }
                    // IndexBuffer(キャストしないように型変換あり it->PLevel->F)
                    SelectFace(intLevel, k, it[p], it[np], it[nn]);
                    k++;
                    if (ns != 0)
                    {
                        p = nn;
                        // The outer ring has one vertex more per side, so at each corner ns skips
                        // an extra vertex before use.
                        if (i % ws == 0)
                        {
                            ns += DivCount;
                        }
                        nn = ns;
                        SelectFace(intLevel, k, it[p], it[np], it[nn]);
                        k++;
                        ns += DivCount;
                    }
                    nw += DivCount;
                }
            }
        }

        protected override void ChinkCrack(int PLevel, Int16[] MirVertex)
        {

            if (PLevel == PrimLevel)
            {
                // 三角形の総数
                this.mintChinkFaceCount = PFace[PLevel].F.Length / 3; // 仕様：ELTN~F * 3
            }

            if (mboolChinkCrack)
            {
                int section;
                // section is the level's ring count, so index runs over the outermost ring,
                // SpVc[section] to SpVc[section + 1] - 1; at level 2 that is 25 to 40.
                switch (PLevel)
                {
                    case 0:
                        section = 16;
                        break;
                    case 1:
                        section = 8;
                        break;
                    case 2:
                        section = 4;
                        break;
                    case 3:
                        section = 2;
                        break;
                    default:
                        section = 1;
                        break;
                }

                // クラックの個所を修正するのみ
                int ringVertexNum = section * 4;
                int segNum = PFace[PLevel].F.Length / 3;
                int index = SpVc[section];
                int lastIndex = index + ringVertexNum - 1;


                for (int j = 0; j < ringVertexNum; j++)
                {
                    // CrackFace may change segNum and lastIndex through their references, so both
                    // are reset before the second pass.
                    CrackFace(index, ref lastIndex, PLevel, MirVertex, ref segNum, false);

                    // 次のセグメント基点セット
                    index += 1;
                }

                // 三角形追加後なので、別ループで修正処理
                // 頂点が追加されていない -> indexの不整合はなし
                // (最終的には同じ座標を持つ頂点を共有)
                if (segNum != PFace[PLevel].F.Length / 3)
                {
                    // Array.Resize keeps the existing triangles and adds room up to segNum; segNum
                    // returns to the old count, so the second pass, run with true, counts again
                    // from the first added triangle.
                    int sv_n = PFace[PLevel].F.Length / 3;
                    Array.Resize(ref PFace[PLevel].F, segNum * 3);

                    segNum = sv_n;
                    index = SpVc[section];
                    lastIndex = index + ringVertexNum - 1;

                    for (int j = 0; j < ringVertexNum; j++)
                    {
                        CrackFace(index, ref lastIndex, PLevel, MirVertex, ref segNum, true);

                        // 次のセグメント基点セット
                        index += 1;
                    }
                }
            }
        }
    }
}
