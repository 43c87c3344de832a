/*
 * Builds a fin mesh for a fish primitive and gives it thickness and per-vertex weights. FileOpen
 * reads four values: a grid of mintFinH columns by mintFinV vertices, extra rows of vertices
 * attached beyond column 0 (mintFinF) and beyond the last column (mintFinB), an upper-edge flag,
 * and thickness settings. It then builds face lists for every level from PrimLevel to 4 and
 * computes FinWeight. Vertices are stored column by column (index ih*mintFinV+iv), then the extra
 * rows, then four upper vertices per top strip. A thick fin keeps each vertex's back-side copy
 * mVertexNum slots later. MakeThick pushes the front and back copies apart along vertex normals,
 * scaled by two Hermite profiles. ChinkThick passes the fin's outline edges to ThickFace so the
 * two sides can be joined.
 */
using System;
using System.IO;
using DXM = Microsoft.DirectX.Matrix;
using DXVec3 = Microsoft.DirectX.Vector3;
using DXVec2 = Microsoft.DirectX.Vector2;
using System.Windows.Forms;

namespace Planet.ALife
{
    /// <summary>
    /// Fin primitive driven by the counts and curve values read in FileOpen. VtF and VtB are filled
    /// by CreateFace, which runs only while level 0 is built.
    /// </summary>
    internal class lifFishFin : lifPrimitive
	{
		/// <summary>
		/// Number of vertex columns in the main grid.
		/// </summary>
		private int mintFinH;
		/// <summary>
		/// Vertices per column; column ih holds indices ih*mintFinV up to ih*mintFinV+mintFinV-1,
		/// from bottom to top.
		/// </summary>
		private int mintFinV;
		/// <summary>
		/// Count of extra, progressively shorter rows beyond column 0; FinWeightCal clamps it to
		/// mintFinV-2.
		/// </summary>
		private int mintFinF;
		/// <summary>
		/// Count of extra, progressively shorter rows beyond the last column; FinWeightCal clamps
		/// it to mintFinV-2.
		/// </summary>
		private int mintFinB;
		/// <summary>
		/// When set, each top strip gains four vertices and four triangles, and the top cell of
		/// each strip is rewritten to pass through them.
		/// </summary>
		private bool mboolUpper;
		/// <summary>
		/// When false, MakeThick falls back to the base class and ChinkThick adds no outline faces.
		/// </summary>
		private bool mboolThick;
		/// <summary>
		/// Constant offset added to every thickness; ChinkThick also compares it with 0.1, 0.2 and
		/// 0.3 to skip outline faces at levels 2, 3 and 4 or higher.
		/// </summary>
		private float mThickSize;
		/// <summary>
		/// Highest y value found on mHermiteH by FinThickCal(); it is the thickness factor at V = 0
		/// and the first value given to mHermiteV.
		/// </summary>
		private float msngThickWidth;
		/// <summary>
		/// Four control vectors; the first two set mHermiteH and the last two set mHermiteV, with
		/// the second vector of each pair negated.
		/// </summary>
		private DXVec2[] mFinThick = new DXVec2[4];
		private clsHermite mHermiteH = new clsHermite();
		private clsHermite mHermiteV = new clsHermite();
		/// <summary>
		/// One pair per extra row beyond column 0: the Vt0 and Vt1 passed to CreateUpper. MakeThick
		/// and ChinkThick use each value plus one as the two ends of that row's top edge.
		/// </summary>
		private int[,] VtF = new int[3,2];
		/// <summary>
		/// Same pairs for the extra rows beyond the last column.
		/// </summary>
		private int[,] VtB = new int[3,2];
        public lifFishFin(ALifeEffect myEffect, lifPrimitives myPrimitives) : base(myEffect, myPrimitives)
		{
		}
		/// <summary>
		/// Base data is read first, then the fin fields. Counts and flags are stored as 16-bit
		/// values, and a nonzero flag reads as true.
		/// </summary>
		override public void FileOpen(BinaryReader fr)
		{
			base.FileOpen(fr);
			mintFinH = fr.ReadInt16();
			mintFinV = fr.ReadInt16();
			mintFinF = fr.ReadInt16();
			mintFinB = fr.ReadInt16();
			mboolUpper = Convert.ToBoolean(fr.ReadInt16());
			mboolThick = Convert.ToBoolean(fr.ReadInt16());
			mThickSize = fr.ReadSingle();
			// Four X,Y pairs, in the order FinThickCal() consumes them.
			for (int i = 0; i <= 3; i++)
			{
				mFinThick[i].X = fr.ReadSingle();
				mFinThick[i].Y = fr.ReadSingle();
			}
			// Levels below PrimLevel are not built. Only a PrimLevel of 0 builds level 0, and with
			// it CreateFace and the VtF and VtB pairs.
			for (int l = PrimLevel; l <= 4; l++)
			{
				BuildFishFin(l);
			}
			// Runs after the meshes and clamps mintFinF and mintFinB. BuildFishFin above therefore
			// sees the counts as read, while the later thickness code sees the clamped ones.
			FinWeightCal();
		}
		/// <summary>
		/// Fills PFace[intLevel] with a vertex selection (Vpt) and a triangle list (F). Level 0
		/// keeps every vertex and takes its triangles from CreateFace. Levels 1 to 4 sample a Vh by
		/// Vv grid (9x5, 5x3, 3x3, 2x2, each capped at the fin's size). Its first and last columns
		/// come from the outermost extra rows, and it has no upper-edge detail.
		/// </summary>
		private void BuildFishFin(int intLevel)
        {
			int i;
			int Vh;
			int Vv;
			float HStep;
			float VStep;
			int intVertex;
			int intFace;
			short[] FAry;
			if (intLevel == 0)
			{
				// Slot i maps straight to vertex i, so level 0 covers the main grid, the extra
				// rows and the upper vertices.
				PFace[intLevel].Vpt = new short[mVertexNum];
				for (i = 0; i < mVertexNum; i++)
				{
					SelectVertex(intLevel,i, i);
				}
				CreateFace(out FAry,mintFinH,mintFinV,mintFinF,mintFinB);
				PFace[intLevel].F = new short[FAry.Length];
				// FAry holds three indices per triangle, so triangle i reads FAry[3i] to
				// FAry[3i+2].
				for (i = 0; i < FAry.Length/3; i++)
				{
					SelectFace(intLevel, i, FAry[i*3], FAry[i*3 + 1], FAry[i*3+2]);
				}
				return;
			}
            switch (intLevel)
            {
                case 1:
                    Vh = 9;
                    Vv = 5;
                    break;
                case 2:
                    Vh = 5;
                    Vv = 3;
                    break;
                case 3:
                    Vh = 3;
                    Vv = 3;
                    break;
                default:
                    Vh = 2;
                    Vv = 2;
                    break;
            }
			// A fin smaller than the level's target keeps its own size; for example, a 4-column
			// fin at level 1 uses Vh = 4.
			if (Vh > mintFinH)
			{
				Vh = mintFinH;
			}
			if (Vv > mintFinV)
			{
				Vv = mintFinV;
			}
			// TailV and HeadV start as the vertices of column 0 and of the last column. Below,
			// extra-row vertices overwrite them up to each row's height.
			int[] TailV = new int[mintFinV];
			int[] HeadV = new int[mintFinV];
			for (int i2 = 0; i2 < mintFinV; i2++)
			{
				TailV[i2] = i2;
				HeadV[i2] = (mintFinH - 1) * mintFinV + i2;
			}
			intVertex = mintFinH * mintFinV;
			// Extra rows follow the main grid in index order. Row i3 has floor((V-1) -
			// (V-1)(i3+1)/(F+1)) + 1 vertices, so each row is shorter than the previous one;
			// mintFinV = 5 with mintFinF = 2 gives rows of 3 and 2. Later rows overwrite earlier
			// ones, so TailV ends at the outermost row wherever one reaches.
			for (int i3 = 0; i3 < mintFinF; i3++)
			{
				i = (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(i3 + 1) / (mintFinF + 1)))+1;
				for (int j = 0; j < i; j++)
				{
					TailV[j] = intVertex + j;
				}
				intVertex = intVertex + i;
			}
			// Rows beyond the last column continue the numbering after the column-0 rows, and they
			// overwrite HeadV the same way.
			for (int i4 = 0; i4 < mintFinB; i4++)
			{
				i = (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(i4 + 1) / (mintFinB + 1))) + 1;
				for (int j = 0; j < i; j++)
				{
					HeadV[j] = intVertex + j;
				}
				intVertex = intVertex + i;
			}
			// Reduced mesh sizes; a 9x5 level has 45 vertices and 8*4*2 = 64 triangles.
			intVertex = Vh * Vv;
			intFace = (Vh - 1) * (Vv - 1) * 2;
			// The steps map reduced positions back to full positions, truncated. With mintFinV = 7
			// and Vv = 5, VStep = 1.5, so rows 0 to 4 sample full rows 0, 1, 3, 4 and 6.
			HStep = (mintFinH - 1) / ((float)(Vh - 1));
			VStep = (mintFinV - 1) / ((float)(Vv - 1));
			i = 0;
			PFace[intLevel].Vpt = new short[intVertex];
			PFace[intLevel].F = new short[intFace * 3];
            // Reduced vertices are laid out column by column like the full grid, so reduced vertex
            // (ih, iv) is slot ih*Vv+iv.
            for (int ih = 0; ih < Vh; ih++)
            {
				for (int iv = 0; iv < Vv; iv++)
				{
					// The edge columns sample TailV or HeadV, so the coarse outline follows the
					// outermost extra rows where they exist.
					if (ih == 0)
					{
						SelectVertex(intLevel,i, TailV[(int)(iv * VStep)]);
					}
					else if (ih == Vh - 1)
					{
						SelectVertex(intLevel,i, HeadV[(int)(iv * VStep)]);
					}
					else
					{
						SelectVertex(intLevel,i,((int)(ih * HStep) * mintFinV) + (int)(iv * VStep));
					}
					i++;
				}
			}
			intVertex = 0;
			i = 0;
			// Two triangles per cell, with the first column split along the other diagonal,
			// matching CreateFace's main grid. i skips a slot after each column, because Vv
			// vertices give only Vv-1 cells. intVertex is reused here as the triangle counter.
			for (int ih = 0; ih < Vh - 1; ih++)
			{
				for (int iv = 0; iv < Vv - 1; iv++)
				{
					if (ih == 0)
					{
						SelectFace(intLevel,intVertex, (short)i, (short)(i + 1), (short)(i + Vv));
						intVertex++;
						SelectFace(intLevel,intVertex, (short)(i + Vv + 1), (short)(i + Vv), (short)(i + 1));
						intVertex++;
					}
					else
					{
						SelectFace(intLevel,intVertex, (short)i, (short)(i + Vv + 1), (short)(i + Vv));
						intVertex++;
						SelectFace(intLevel,intVertex, (short)(i + Vv + 1), (short)i, (short)(i + 1));
						intVertex++;
					}
					i++;
				}
				i++;
			}
		}
		/// <summary>
		/// Builds the full-resolution triangle list, three indices per triangle, and records where
		/// each extra row ends. Triangles come in this order: main grid, rows beyond column 0, rows
		/// beyond the last column, then four appended triangles per top strip when mboolUpper is
		/// set. FinF and FinB are clamped to FinV-2 only as local copies.
		/// </summary>
		private void CreateFace(out short[] Face,int FinH,int FinV,int FinF,int FinB)
        {
			int intTF;
			int intVert;
			int intVert2;
			int intEdgeVert;
			int intFaceNum;
			int[] TailFace = new int[3];
			int[] HeadFace = new int[3];
			if (FinF > FinV - 2)
			{
				FinF = FinV - 2;
			}
			if(FinB > FinV - 2)
			{
				FinB = FinV - 2;
			}
            // intTF totals the extra-row triangles and intEdgeVert their vertices. A row of n+1
            // vertices needs 2n+1 triangles: n quads plus one closing triangle. With FinV = 5 and
            // one row, n = 2, giving 5 triangles and 3 vertices.
            intTF = 0;
			intEdgeVert = 0;
			for (int iF = 0; iF < FinF; iF++)
			{
				intTF = intTF + ((int)(FinV - 1 - ((float)(FinV - 1) * (float)(iF + 1) / (FinF + 1))))*2 + 1;
				intEdgeVert = intEdgeVert + (int)(FinV - 1 - ((float)(FinV - 1) * (float)(iF + 1) / (FinF + 1))) + 1;
			}
			for (int iF = 0; iF < FinB; iF++)
			{
				intTF = intTF + ((int)(FinV - 1 - ((float)(FinV - 1) * (float)(iF + 1) / (FinB + 1)))) * 2 + 1;
				intEdgeVert = intEdgeVert + (int)(FinV - 1 - ((float)(FinV - 1) * (float)(iF + 1) / (FinB + 1))) + 1;
			}
			// Each top strip (FinH-1 main columns plus one per extra row) adds four triangles. For
			// example, FinH = 5, FinV = 5, one front row and upper on gives 32 + 5 + 5*4 = 57
			// triangles.
			if (mboolUpper)
			{
				intFaceNum = (FinH - 1) * (FinV - 1) * 2 + intTF + (FinH + FinF + FinB - 1) * 4;
			}
			else
			{
				intFaceNum = (FinH - 1) * (FinV - 1) * 2 + intTF;
			}
			Face = new short[intFaceNum*3];
			intTF = 0;
			intVert = 0;
			// In this column-major grid, intVert is the lower-left vertex of a cell, +1 is above
			// it and +FinV is in the next column. The extra increment after each column skips that
			// column's top vertex.
			for (int ih = 0; ih < FinH - 1; ih++)
			{
				for (int iv = 0; iv < FinV - 1; iv++)
				{
					if (ih == 0)
					{
						Lib.SetFace(Face,intTF, intVert, intVert + 1, intVert + FinV);
						intTF++;
						Lib.SetFace(Face,intTF, intVert + FinV + 1, intVert + FinV, intVert + 1);
						intTF++;
					}
					else
					{
						Lib.SetFace(Face,intTF, intVert, intVert + FinV + 1, intVert + FinV);
						intTF++;
						Lib.SetFace(Face,intTF, intVert + FinV + 1, intVert, intVert + 1);
						intTF++;
					}
					intVert++;
				}
				intVert++;
			}
			// Each new row, starting at intVert, is stitched to the row it attaches to, starting
			// at intVert1 (column 0 for the first row). It gets n quads, then one triangle
			// reaching the older row's vertex n+1, because the new row is shorter.
			int intVert1 = 0;
			intVert = FinH * FinV;
			for (int iF = 0; iF < FinF; iF++)
			{
				intVert2 = intVert;
				for (int iv = 0; iv < (int)(FinV - 1 - ((float)(FinV - 1) * (float)(iF + 1) / (FinF + 1))); iv++)
				{
					Lib.SetFace(Face,intTF, intVert, intVert1 + 1, intVert1);
					intTF++;
					Lib.SetFace(Face,intTF, intVert1 + 1, intVert, intVert + 1);
					intTF++;
					intVert++;
					intVert1++;
				}
				// TailFace keeps the last strip triangle, so it and the closing triangle become
				// Pc0 and Pc0+1 for CreateUpper. VtF keeps the new row's vertex n-1 and the older
				// row's vertex n.
				TailFace[iF] = intTF-1;
				VtF[iF,0] = intVert - 1;
				VtF[iF, 1] = intVert1;
				Lib.SetFace(Face, intTF, intVert, intVert1 + 1, intVert1);
				intTF++;
				intVert++;
				// The finished row becomes the base for the next, shorter row.
				intVert1 = intVert2;
			}
			// Rows beyond the last column start from column FinH-1 and use mirrored winding.
			intVert1 = (FinH - 1) * FinV;
			for (int iF = 0; iF < FinB; iF++)
			{
				intVert2 = intVert;
				for (int iv = 0; iv < (int)(FinV - 1 - ((float)(FinV - 1) * (float)(iF + 1) / (FinB + 1))); iv++)
				{
					Lib.SetFace(Face,intTF, intVert1, intVert1 + 1, intVert);
					intTF++;
					Lib.SetFace(Face,intTF, intVert + 1, intVert, intVert1 + 1);
					intTF++;
					intVert++;
					intVert1++;
				}
				HeadFace[iF] = intTF-1;
				VtB[iF, 0] = intVert1;
				VtB[iF, 1] = intVert - 1;
				Lib.SetFace(Face, intTF, intVert1, intVert1 + 1, intVert);
				intTF++;
				intVert++;
				intVert1 = intVert2;
			}
			// Upper vertices follow all extra-row vertices, four per strip, in this order: main
			// columns, then rows beyond column 0, then rows beyond the last column. MakeThick and
			// FinWeightCal walk them in the same order.
			intVert = FinH * FinV + intEdgeVert;
			// For main column ih-1, the top cell's triangles are 2(FinV-1)ih-2 and the next one.
			// Vt0 and Vt1 are the second-highest vertices of columns ih-1 and ih. For example,
			// FinV = 5 and ih = 1 give faces 6 and 7 and vertices 3 and 8.
			for (int ih = 1; ih < FinH; ih++)
			{
				CreateUpper(ref Face, ref intVert, ref intTF, (FinV - 1) * ih * 2 - 2, FinV * ih - 2, FinV * (ih + 1) - 2);
			}
			for (int iF = 0; iF < FinF; iF++)
			{
				CreateUpper(ref Face, ref intVert, ref intTF, TailFace[iF], VtF[iF, 0], VtF[iF, 1]);
			}
			for (int iB = 0; iB < FinB; iB++)
			{
				CreateUpper(ref Face, ref intVert, ref intTF, HeadFace[iB], VtB[iB, 0], VtB[iB, 1]);
			}
		}
		/// <summary>
		/// VC always advances past four vertices, so numbering does not depend on mboolUpper. When
		/// mboolUpper is set, faces Pc0 and Pc0+1 are rewritten so the top vertices Vt0+1 and Vt1+1
		/// meet the first and last new vertex. Four triangles are then appended at PC, fanning from
		/// Vt0 and Vt1 across VC-4 to VC-1.
		/// </summary>
		private void CreateUpper(ref short[] Face,ref int VC,ref int PC,int Pc0,int  Vt0,int  Vt1)
        {
			VC = VC + 4;
			if (mboolUpper)
			{
				Lib.SetFace(Face,Pc0, Vt0, Vt0 + 1, VC - 4);
				Lib.SetFace(Face,Pc0 + 1, Vt1, VC - 1, Vt1 + 1);
				Lib.SetFace(Face,PC, Vt0, VC - 4, VC - 3);
				PC = PC + 1;
				Lib.SetFace(Face,PC, Vt1, VC - 2, VC - 1);
				PC = PC + 1;
				Lib.SetFace(Face,PC, Vt0, VC - 3, VC - 2);
				PC = PC + 1;
				Lib.SetFace(Face,PC, Vt1, Vt0, VC - 2);
				PC = PC + 1;
			}
		}
        /// <summary>
        /// Writes a front and a back copy of each vertex into LVertex.V, the back copy at index
        /// +mVertexNum, moved in opposite directions along the vertex normal. Nothing happens
        /// without PrimBoth; without mboolThick the base class handles it.
        /// </summary>
        protected override void MakeThick(lifVertex LVertex)
        {
            if (PrimBoth)
            {
                if (mboolThick)
                {
                    int Vc = 0;
                    int FC0 = 0, FC1 = 0, FC2 = 0;
                    DXVec3 P0 = new DXVec3(), P1 = new DXVec3(), PN = new DXVec3(), PT = new DXVec3();
                    int VertexWidth;
                    int[] HeadV = new int[mintFinV];
                    int[] TailV = new int[mintFinV];
                    // Must precede the ThickCal calls below, because it sets both curves and
                    // msngThickWidth.
                    FinThickCal();
                    int i;
                    float U;
                    float V;
                    float VS;
                    // VS is the largest side of the PVertexMin/PVertexMax box, so the profile
                    // thickness scales with the fin's size.
                    VS = PVertexMax.X - PVertexMin.X;
                    if (VS < PVertexMax.Y - PVertexMin.Y)
                    {
                        VS = PVertexMax.Y - PVertexMin.Y;
                    }
                    if (VS < PVertexMax.Z - PVertexMin.Z)
                    {
                        VS = PVertexMax.Z - PVertexMin.Z;
                    }
                    VertexWidth = mVertexNum;
                    DXVec3[] VNorm = new DXVec3[VertexWidth];
                    // Each triangle's unit normal is added to its three corners, and the sums are
                    // normalized afterward. Swapping two corners under PrimReverse flips the
                    // normal to match the reversed winding. The faces come from the PrimLevel
                    // list, but they index the full vertex array.
                    for (int i3 = 0; i3 < PFace[PrimLevel].F.Length / 3; i3++)
                    {
                        FC0 = PFace[PrimLevel].F[i3 * 3];
                        if (PrimReverse)
                        {
                            FC2 = PFace[PrimLevel].F[i3 * 3 + 1];
                            FC1 = PFace[PrimLevel].F[i3 * 3 + 2];
                        }
                        else
                        {
                            FC1 = PFace[PrimLevel].F[i3 * 3 + 1];
                            FC2 = PFace[PrimLevel].F[i3 * 3 + 2];
                        }
                        P0 = DXVec3.Subtract(LVertex.V[FC0], LVertex.V[FC1]);
                        P1 = DXVec3.Subtract(LVertex.V[FC0], LVertex.V[FC2]);
                        PN = DXVec3.Cross(P1, P0);
                        PN.Normalize();
                        VNorm[FC0].Add(PN);
                        VNorm[FC1].Add(PN);
                        VNorm[FC2].Add(PN);
                    }
                    for (int i3 = 0; i3 < VertexWidth; i3++)
                    {
                        VNorm[i3].Normalize();
                    }
                    // Afterward, TailV[iv] counts the rows beyond column 0 that reach height iv,
                    // and HeadV[iv] counts the rows beyond the last column. For example, mintFinV
                    // = 5 with one front row of 3 vertices gives TailV = 1,1,1,0,0.
                    for (int iv = 0; iv < mintFinF; iv++)
                    {
                        for (int ih = 0; ih <= (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(iv + 1) / (mintFinF + 1))); ih++)
                        {
                            TailV[ih] = TailV[ih] + 1;
                        }
                    }
                    for (int iv = 0; iv < mintFinB; iv++)
                    {
                        for (int ih = 0; ih <= (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(iv + 1) / (mintFinB + 1))); ih++)
                        {
                            HeadV[ih] = HeadV[ih] + 1;
                        }
                    }
                    // U runs from 0 to 1 across the whole width at height iv, including extra
                    // rows; FC2 is the number of vertices at that height. With mintFinH = 5 and
                    // TailV[0] = 1, column 0 at iv = 0 gets U = 1/5 = 0.2, and the outer row gets
                    // 0.
                    for (int iv = 0; iv < mintFinV; iv++)
                    {
                        FC2 = mintFinH + TailV[iv] + HeadV[iv];
                        V = ((float)iv / (mintFinV - 1));
                        for (int ih = 0; ih < mintFinH; ih++)
                        {
                            Vc = mintFinV * ih + iv;
                            U = ((float)(ih + TailV[iv]) / (FC2 - 1));
                            ThickCal(ref LVertex.V[Vc], ref LVertex.V[Vc + VertexWidth], VNorm[Vc], U, V, VS);
                        }
                    }
                    // Later extra rows lie farther out. Row i3 beyond column 0 takes position
                    // TailV[iv]-1-i3, and row i4 beyond the last column takes
                    // TailV[iv]+mintFinH+i4.
                    Vc = mintFinH * mintFinV;
                    for (int i3 = 0; i3 < mintFinF; i3++)
                    {
                        for (int iv = 0; iv <= (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(i3 + 1) / (mintFinF + 1))); iv++)
                        {
                            FC2 = mintFinH + TailV[iv] + HeadV[iv];
                            V = ((float)iv / (mintFinV - 1));
                            U = ((float)(TailV[iv] - 1 - i3) / (FC2 - 1));
                            ThickCal(ref LVertex.V[Vc], ref LVertex.V[Vc + VertexWidth], VNorm[Vc], U, V, VS);
                            Vc++;
                        }
                    }
                    for (int i4 = 0; i4 < mintFinB; i4++)
                    {
                        for (int iv = 0; iv <= (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(i4 + 1) / (mintFinB + 1))); iv++)
                        {
                            FC2 = mintFinH + TailV[iv] + HeadV[iv];
                            V = ((float)iv / (mintFinV - 1));
                            U = (float)(TailV[iv] + mintFinH + i4) / (FC2 - 1);
                            ThickCal(ref LVertex.V[Vc], ref LVertex.V[Vc + VertexWidth], VNorm[Vc], U, V, VS);
                            Vc++;
                        }
                    }
                    // Upper vertices get only the constant mThickSize, along a normal blended
                    // between their strip's two end vertices at 0.2, 0.4, 0.6 and 0.8. VS is
                    // reused as the position within each group of four.
                    if (mboolUpper)
                    {
                        for (int i5 = 0; i5 < (mintFinH + mintFinF + mintFinB - 1) * 4; i5++)
                        {
                            VS = i5 % 4;
                            if (VS == 0)
                            {
                                if (i5 < (mintFinH - 1) * 4)
                                {
                                    FC1 = mintFinV * (i5 / 4) + mintFinV - 1;
                                    FC2 = mintFinV * (i5 / 4 + 1) + mintFinV - 1;
                                }
                                else if (i5 < (mintFinH - 1 + mintFinF) * 4)
                                {
                                    i = i5 / 4 - (mintFinH - 1);
                                    FC1 = VtF[i, 0] + 1;
                                    FC2 = VtF[i, 1] + 1;
                                }
                                else
                                {
                                    i = i5 / 4 - (mintFinH - 1 + mintFinF);
                                    FC1 = VtB[i, 0] + 1;
                                    FC2 = VtB[i, 1] + 1;
                                }
                                VertexWidth = mVertexNum;
                                FC0 = FC1 + VertexWidth;
                            }
                            VS = (VS + 1) / 5;
                            PT = Microsoft.DirectX.Vector3.Scale(Microsoft.DirectX.Vector3.Lerp(VNorm[FC1], VNorm[FC2], VS), mThickSize);
                            // The back copy is set from the unmoved vertex before the front copy
                            // moves.
                            LVertex.V[Vc + VertexWidth] = LVertex.V[Vc] - PT;
                            LVertex.V[Vc] = LVertex.V[Vc] + PT;
                            Vc++;
                        }
                        return;
                    }
                }
                else
                {
                    base.MakeThick(LVertex);
                }
            }
        }
        /// <summary>
        /// Records the PrimLevel face count before anything is added. For a thick fin with nonzero
        /// mThickSize, it then grows PFace[PLevel].F and passes each outline edge to ThickFace,
        /// along with the offset of the back-side vertices. Room is reserved for two faces per
        /// edge.
        /// </summary>
        protected override void ChinkThick(int PLevel)
        {
            if (PLevel == PrimLevel)
            {
                mintChinkFaceCount = PFace[PLevel].F.Length / 3;
            }
            if (PrimBoth)
            {
                if (mThickSize != 0 && mboolThick == true)
                {
                    int FC0, FC1, FC2, FC3, FC4, VN, FN, HweightC, TweightC, intFaceCount;
                    int[] HSide = new int[mintFinV];
                    int[] TSide = new int[mintFinV];
                    // Coarser levels skip outline faces for thin fins: level 2 needs at least 0.1,
                    // level 3 at least 0.2, and higher levels at least 0.3.
                    switch (PLevel)
                    {
                        case 0:
                            break;
                        case 1:
                            break;
                        case 2:
                            if (mThickSize < 0.1f)
                            {
                                return;
                            }
                            break;
                        case 3:
                            if (mThickSize < 0.2f)
                            {
                                return;
                            }
                            break;
                        default:
                            if (mThickSize < 0.3f)
                            {
                                return;
                            }
                            break;
                    }
                    if (PLevel == 0)
                    {
                        // FC0 ends at the first upper vertex, after the main grid and all extra
                        // rows. VN = mVertexNum is the back-side offset.
                        FC0 = mintFinH * mintFinV;
                        VN = mVertexNum;
                        intFaceCount = PFace[PLevel].F.Length / 3;
                        // Counts mintFinH-1 edges along the top and mintFinV-1 on each side, at
                        // two faces per edge. Upper vertices turn each top segment into five,
                        // adding four edges per strip.
                        FN = ((mintFinH - 1) + (mintFinV - 1) * 2) * 2;
                        if (mboolUpper)
                        {
                            FN = FN + (mintFinH - 1) * 4 * 2;
                        }
                        if (mintFinF != 0 && mboolUpper)
                        {
                            FN = FN + mintFinF * 4 * 2;
                        }
                        if (mintFinB != 0 && mboolUpper)
                        {
                            FN = FN + mintFinB * 4 * 2;
                        }
                        HweightC = 0;
                        for (int i = 0; i < mintFinF; i++)
                        {
                            HweightC = HweightC + ((int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(i + 1) / (mintFinF + 1))))+1;
                        }
                        TweightC = 0;
                        for (int i = 0; i < mintFinB; i++)
                        {
                            TweightC = TweightC + ((int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(i + 1) / (mintFinB + 1))))+1;
                        }
                        FC0 = FC0 + HweightC + TweightC;
                        Array.Resize(ref PFace[PLevel].F, ((intFaceCount + FN) * 3));
                        // Each top edge runs from column i's top vertex to column i+1's, through
                        // the strip's four upper vertices when mboolUpper is set.
                        for (int i = 0; i < mintFinH - 1; i++)
                        {
                            FC1 = mintFinV * i + (mintFinV - 1);
                            FC2 = mintFinV * (i + 1) + (mintFinV - 1);
                            if (mboolUpper)
                            {
                                ThickFace(FC1, FC0, VN, PLevel, ref intFaceCount);
                                ThickFace(FC0, FC0 + 1, VN, PLevel, ref intFaceCount);
                                ThickFace(FC0 + 1, FC0 + 2, VN, PLevel, ref intFaceCount);
                                ThickFace(FC0 + 2, FC0 + 3, VN, PLevel, ref intFaceCount);
                                ThickFace(FC0 + 3, FC2, VN, PLevel, ref intFaceCount);
                                FC0 = FC0 + 4;
                            }
                            else
                            {
                                ThickFace(FC1, FC2, VN, PLevel, ref intFaceCount);
                            }
                        }
                        if (mintFinF == 0)
                        {
                            for (int iv = 0; iv < mintFinV - 1; iv++)
                            {
                                FC1 = iv;
                                FC2 = iv + 1;
                                ThickFace(FC1, FC2, VN, PLevel, ref intFaceCount);
                            }
                        }
                        else
                        {
                            // Walks outward through the rows beyond column 0; FC1 is the current
                            // row's first vertex and FC3 its length. For a new row of FN+1
                            // vertices, the current row's vertices from FN+1 to FC3-1 lie above it
                            // and form outline edges. The new row's top edge then links VtF[f,0]+1
                            // to VtF[f,1]+1. The outermost row's full length is emitted after the
                            // loop.
                            FC1 = 0;
                            FC3 = mintFinV;
                            for (int f = 0; f < mintFinF; f++)
                            {
                                FN = ((int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(f + 1) / (mintFinF + 1))));
                                for (int iv = FN + 1; iv < FC3 - 1; iv++)
                                {
                                    ThickFace(FC1 + iv, FC1 + iv + 1, VN, PLevel, ref intFaceCount);
                                }
                                FC2 = VtF[f, 0] + 1;
                                FC4 = VtF[f, 1] + 1;
                                if (mboolUpper)
                                {
                                    ThickFace(FC2, FC0, VN, PLevel, ref intFaceCount);
                                    ThickFace(FC0, FC0 + 1, VN, PLevel, ref intFaceCount);
                                    ThickFace(FC0 + 1, FC0 + 2, VN, PLevel, ref intFaceCount);
                                    ThickFace(FC0 + 2, FC0 + 3, VN, PLevel, ref intFaceCount);
                                    ThickFace(FC0 + 3, FC4, VN, PLevel, ref intFaceCount);
                                    FC0 = FC0 + 4;
                                }
                                else
                                {
                                    ThickFace(FC2, FC4, VN, PLevel, ref intFaceCount);
                                }
                                // The first extra row starts right after the main grid, and each
                                // later row starts right after the previous one.
                                if (f == 0)
                                {
                                    FC1 = mintFinH * mintFinV;
                                }
                                else
                                {
                                    FC1 = FC1 + FC3;
                                }
                                FC3 = FN + 1;
                            }
                            for (int iv = 0; iv < FC3 - 1; iv++)
                            {
                                ThickFace(FC1 + iv, FC1 + iv + 1, VN, PLevel, ref intFaceCount);
                            }
                        }
                        if (mintFinB == 0)
                        {
                            for (int iv = 0; iv < mintFinV - 1; iv++)
                            {
                                FC1 = mintFinH * mintFinV - 1 - iv;
                                FC2 = mintFinH * mintFinV - 1 - (iv + 1);
                                ThickFace(FC1, FC2, VN, PLevel, ref intFaceCount);
                            }
                        }
                        else
                        {
                            // Same walk for the rows beyond the last column, with each edge's ends
                            // reversed. These rows start after the HweightC vertices of the
                            // column-0 rows.
                            FC1 = (mintFinH - 1) * mintFinV;
                            FC3 = mintFinV;
                            for (int f = 0; f < mintFinB; f++)
                            {
                                FN = ((int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(f + 1) / (mintFinB + 1))));
                                for (int iv = FN + 1; iv < FC3 - 1; iv++)
                                {
                                    ThickFace(FC1 + iv + 1, FC1 + iv, VN, PLevel, ref intFaceCount);
                                }
                                FC2 = VtB[f, 0] + 1;
                                FC4 = VtB[f, 1] + 1;
                                if (mboolUpper)
                                {
                                    ThickFace(FC2, FC0, VN, PLevel, ref intFaceCount);
                                    ThickFace(FC0, FC0 + 1, VN, PLevel, ref intFaceCount);
                                    ThickFace(FC0 + 1, FC0 + 2, VN, PLevel, ref intFaceCount);
                                    ThickFace(FC0 + 2, FC0 + 3, VN, PLevel, ref intFaceCount);
                                    ThickFace(FC0 + 3, FC4, VN, PLevel, ref intFaceCount);
                                    FC0 = FC0 + 4;
                                }
                                else
                                {
                                    ThickFace(FC2, FC4, VN, PLevel, ref intFaceCount);
                                }
                                if (f == 0)
                                {
                                    FC1 = mintFinH * mintFinV + HweightC;
                                }
                                else
                                {
                                    FC1 = FC1 + FC3;
                                }
                                FC3 = FN + 1;
                            }
                            for (int iv = 0; iv < FC3 - 1; iv++)
                            {
                                ThickFace(FC1 + iv + 1, FC1 + iv, VN, PLevel, ref intFaceCount);
                            }
                        }
                        return;
                    }
                    // Coarse levels use BuildFishFin's grid sizes. Only the top edge and the first
                    // and last columns are passed, with the coarse vertex count FC0 as the
                    // back-side offset.
                    switch (PLevel)
                    {
                        case 1:
                            HweightC = 9;
                            TweightC = 5;
                            break;
                        case 2:
                            HweightC = 5;
                            TweightC = 3;
                            break;
                        case 3:
                            HweightC = 3;
                            TweightC = 3;
                            break;
                        default:
                            HweightC = 2;
                            TweightC = 2;
                            break;
                    }
                    if (HweightC > mintFinH)
                    {
                        HweightC = mintFinH;
                    }
                    if (TweightC > mintFinV)
                    {
                        TweightC = mintFinV;
                    }
                    FC0 = HweightC * TweightC;
                    intFaceCount = PFace[PLevel].F.Length / 3;
                    FN = ((HweightC - 1) + (TweightC - 1) * 2) * 2;
                    Array.Resize(ref PFace[PLevel].F, ((intFaceCount + FN) * 3));
                    for (int i = 0; i < HweightC - 1; i++)
                    {
                        FC1 = TweightC * i + (TweightC - 1);
                        FC2 = TweightC * (i + 1) + (TweightC - 1);
                        ThickFace(FC1, FC2, FC0, PLevel, ref intFaceCount);
                    }
                    for (int i = 0; i < TweightC - 1; i++)
                    {
                        FC1 = i;
                        FC2 = i + 1;
                        ThickFace(FC1, FC2, FC0, PLevel, ref intFaceCount);
                    }
                    // The last column is walked top to bottom; a 3x3 grid passes edges 8-7 and
                    // 7-6.
                    for (int i = 0; i < TweightC - 1; i++)
                    {
                        FC1 = HweightC * TweightC-1 - i;
                        FC2 = HweightC * TweightC-1 - (i +1);
                        ThickFace(FC1, FC2, FC0, PLevel, ref intFaceCount);
                    }
                }
            }
        }
        /// <summary>
        /// The offset is N scaled by XV*YV*S*2 + mThickSize. The profile product scales with fin
        /// size S, while mThickSize still applies where a profile is zero. VB is set before VF
        /// moves, so both copies sit symmetrically around the old position.
        /// </summary>
        private void ThickCal(ref DXVec3 VF, ref DXVec3 VB, DXVec3 N, float U, float V,float S)
        {
            float XV;
            float YV;
            FinThickCal(U, V, out XV,out YV);
            N = DXVec3.Scale(N, (XV * YV * S * 2) + mThickSize);
            VB = VF - N;
            VF = VF + N;
        }
        /// <summary>
        /// Sets mHermiteH from the values 0,0,1,0 and the first two control vectors. It then
        /// samples y for U from 0 to 1 in steps of 1/(10*mintFinH), which is 0.02 for 5 columns.
        /// The peak goes into msngThickWidth; since the search starts at 0, a curve that stays
        /// below zero yields 0. That width is then the first value for mHermiteV.
        /// </summary>
        private void FinThickCal()
        {
            mHermiteH.SetHermiteValuesXY(0, 0, 1, 0, mFinThick[0].X, mFinThick[0].Y, -mFinThick[1].X, -mFinThick[1].Y);
            msngThickWidth = 0;
            for (float U = 0; U <= 1; U += 1 / (float)(mintFinH * 10))
            {
                if (msngThickWidth < mHermiteH.y(U))
                {
                    msngThickWidth = mHermiteH.y(U);
                }
            }
            mHermiteV.SetHermiteValuesXY(msngThickWidth, 0, 0, 1, mFinThick[2].X, mFinThick[2].Y, -mFinThick[3].X, -mFinThick[3].Y);
        }
        /// <summary>
        /// Reads both profiles at a surface position. ThickH finds alfa with mHermiteH.x(alfa)
        /// close to U through the steps alfa += U - x(alfa), then takes y; U = 0 or 1 gives 0.
        /// ThickV does the same on mHermiteV with x and y swapped, giving msngThickWidth at V = 0
        /// and 0 at V = 1. Negative results clamp to 0.
        /// </summary>
        private void FinThickCal(float U,float V,out float ThickH,out float ThickV)
        {
            float alfa;
            float beta;
            if (U != 0 && U != 1)
            {
                alfa = U;
                // Exactly eleven correction steps, with no convergence test.
                for (int i = 0; i <= 10; i++)
                {
                    alfa = alfa + (U - mHermiteH.x(alfa));
                }
                ThickH = mHermiteH.y(alfa);
                if (ThickH < 0)
                {
                    ThickH = 0;
                }
            }
            else
            {
                ThickH = 0;
            }
            if (V == 0)
            {
                ThickV = msngThickWidth;
            }
            else if (V == 1)
            {
                ThickV = 0;
            }
            else
            {
                beta = V;
                for (int i = 0; i <= 10; i++)
                {
                    beta = beta + (V - mHermiteV.y(beta));
                }
                ThickV = mHermiteV.x(beta);
                if (ThickV < 0)
                {
                    ThickV = 0;
                }
            }
        }
        /// <summary>
        /// Fills FinWeight, sized one past the vertex count, from the level-0 vertices in
        /// aryVertex[0]. In each column and extra row, the lowest vertex weighs 0, and every vertex
        /// above it is weighed by its XY distance from that lowest vertex. Upper vertices are
        /// weighed against points between the bases of their strip.
        /// </summary>
        private void FinWeightCal()
        {
            int intVC = 0;
            DXVec3 V0 = new DXVec3(0, 0, 0);
            DXVec3 V1;
            int i;
            int intFG;
            int intVH;
            // These local pairs hide the VtF and VtB fields. Here each pair holds the first vertex
            // of a row and of the row it attaches to.
            int[,] VtF = new int[3, 2];
            int[,] VtB = new int[3, 2];
            FinWeight = new float[mVertexNum+1];
            // Clamps the fields themselves, so MakeThick and ChinkThick later use at most
            // mintFinV-2 rows per side.
            if (mintFinF > mintFinV - 2)
            {
                mintFinF = mintFinV - 2;
            }
            if (mintFinB > mintFinV - 2)
            {
                mintFinB = mintFinV - 2;
            }
            // The float counters only count loop passes; intVC walks the vertices in storage
            // order.
            for (float ih=0; ih<mintFinH; ih++)
            {
                for (float iv=0; iv<mintFinV; iv++)
                {
                    if (iv == 0)
                    {
                        V0 = aryVertex[0].V[intVC];
                        FinWeight[intVC] = 0;
                    }
                    else
                    {
                        V1 = aryVertex[0].V[intVC];
                        FinWeight[intVC] = WeightCal(V0, V1);
                    }
                    intVC++;
                }
            }
            for (int iF=0; iF< mintFinF; iF++)
            {
                for (float iv = 0; iv <= (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(iF + 1) / (mintFinF + 1))); iv++)
                {
                    if (iv == 0)
                    {
                        V0 = aryVertex[0].V[intVC];
                        FinWeight[intVC] = 0;
                    }
                    else
                    {
                        V1 = aryVertex[0].V[intVC];
                        FinWeight[intVC] = WeightCal(V0, V1);
                    }
                    intVC++;
                }
            }
            for (int iF = 0; iF < mintFinB; iF++)
            {
                for (float iv = 0; iv <= (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(iF + 1) / (mintFinB + 1))); iv++)
                {
                    if (iv == 0)
                    {
                        V0 = aryVertex[0].V[intVC];
                        FinWeight[intVC] = 0;
                    }
                    else
                    {
                        V1 = aryVertex[0].V[intVC];
                        FinWeight[intVC] = WeightCal(V0, V1);
                    }
                    intVC++;
                }
            }
            if (mboolUpper)
            {
                // intVH totals the extra-row vertices, so the intVC set below lands on the first
                // upper vertex.
                intVH = 0;
                for (int iF = 0; iF < mintFinF; iF++)
                {
                    intVH = intVH + (int)(mintFinV - 1- ((float)(mintFinV - 1) * (float)(iF + 1) / (mintFinF + 1))) + 1;
                }
                for (int iF = 0; iF < mintFinB; iF++)
                {
                    intVH = intVH + (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(iF + 1) / (mintFinB + 1))) + 1;
                }
                i = 0;
                intVC = mintFinH * mintFinV;
                // Row iF beyond column 0 is paired with the first vertex of the row it attaches
                // to, starting from vertex 0. Each pass leaves i at this row's first vertex for
                // the next row.
                for (int iF = 0; iF < mintFinF; iF++)
                {
                    intFG = intVC;
                    VtF[iF, 0] = intVC;
                    VtF[iF, 1] = i;
                    intVC = intVC + (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(iF + 1) / (mintFinF + 1))) + 1;
                    i = i + (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(iF + 1) / (mintFinF + 1))) + 1;
                    i = intFG;
                }
                // Rows beyond the last column first pair with column mintFinH-1, then with each
                // other. Their numbering continues after the column-0 rows.
                i = (mintFinH - 1) * mintFinV;
                for (int iF = 0; iF < mintFinB; iF++)
                {
                    intFG = intVC;
                    VtB[iF, 0] = i;
                    VtB[iF, 1] = intVC;
                    intVC = intVC + (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(iF + 1) / (mintFinB + 1))) + 1;
                    i = i + (int)(mintFinV - 1 - ((float)(mintFinV - 1) * (float)(iF + 1) / (mintFinB + 1))) + 1;
                    i = intFG;
                }
                intVC = mintFinH* mintFinV+ intVH;
                // Same strip order as CreateFace: main column pairs, then column-0 rows, then
                // last-column rows.
                for (int ih = 1; ih < mintFinH; ih++)
                {
                    FinWeightUpper(ref intVC, mintFinV*(ih-1),  mintFinV * ih);
                }
                for (int iF = 0; iF < mintFinF; iF++)
                {
                    FinWeightUpper(ref intVC, VtF[iF, 0], VtF[iF, 1]);
                }
                for (int iF = 0; iF < mintFinB; iF++)
                {
                    FinWeightUpper(ref intVC, VtB[iF, 0], VtB[iF, 1]);
                }
            }
        }
        /// <summary>
        /// Weighs the four upper vertices at VC against points 0, 0.2, 0.4 and 0.6 of the way from
        /// base vertex Rt0 to Rt1, and advances VC by four.
        /// </summary>
        private void FinWeightUpper(ref int VC,int Rt0,int Rt1)
        {
            DXVec3 V0=aryVertex[0].V[Rt0];
            DXVec3 V1 = aryVertex[0].V[Rt1];
            DXVec3 V2;
            DXVec3 V3;
            for (int iv = 0; iv <= 3; iv++)
            {
                V2 = DXVec3.Lerp(V0, V1, 0.2f * iv);
                V3 = aryVertex[0].V[VC];
                FinWeight[VC] = WeightCal(V2, V3);
                VC++;
            }
        }
        /// <summary>
        /// Maps XY distance d to a weight from 0 to 2, ignoring Z. t = d/0.3 - 0.05 is clamped to
        /// 0..1, smoothed with 3t^2 - 2t^3, then doubled. So d up to 0.015 gives 0 and d of 0.315
        /// or more gives 2; d = 0.15 gives t = 0.45, about 0.425 after smoothing, and 0.85
        /// returned.
        /// </summary>
        private float WeightCal(DXVec3 V0,DXVec3 V1)
        {
            float item;
            item = (float)(((float)Math.Sqrt(Math.Pow((V0.X - V1.X), 2) + Math.Pow((V0.Y - V1.Y), 2)) / 0.3 - 0.05));
            if (item < 0)
            {
                item = 0;
            }
            if (item > 1)
            {
                item = 1;
            }
            item = (float)((-2.0 * Math.Pow(item, 3)) + 3.0 * Math.Pow(item, 2));
            return item*2;
        }
    }
}
