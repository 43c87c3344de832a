/*
 * Reads a tube primitive from a binary stream and turns it into swept geometry: a polyline of
 * frame points, a mirrored half cross-section, four side profile pairs and per-animation-frame
 * rotation, width and length records. FileOpen fills the shared fields, calls MorphExpandSet to
 * rebuild the vertices of frames before an expanded morph frame through TransTubeCal and
 * CreateTube, and then lets BuildTube derive vertex and face selections for each detail level
 * through SelectVertex and SelectFace. TubeSubtract runs the same sweep backwards, turning stored
 * vertices into per-vertex offsets that CreateTube adds back. The shared vertex layout is rings of
 * TubeV vertices, several per segment, then a final ring, with the front cap at mVertexNum-2 and
 * the back cap at mVertexNum-1.
 */
using System;
using System.Windows.Forms;
using Microsoft.DirectX;
using System.IO;

namespace Planet.ALife
{
	/// <summary>
	/// これはpc3 EYEのTubeプリミティブ定義クラスです。
	/// </summary>
	internal class lifTube : lifPrimitive
	{
		//-------------------------------------------------------------------
		// Member variables.
		//-------------------------------------------------------------------
		private enum Way {X, Y, Z};
		private const int conTubeFrameCnt = 40;

		/// <summary>
		/// Per animation frame data, one element per frame point h: Rotation[h] is folded into a
		/// running quaternion that turns segment h and every later segment, Length[h] scales
		/// segment h (1 keeps it unchanged), and Width[h] is the ring width at point h.
		/// </summary>
		private struct tubeVertex {  // 形状シフト用情報 
			public Quaternion[]  Rotation;	// tube目の回転 
			public float[]		Width;		// tubeの幅 
			public float[]		Length;		// tubeの伸び 
		};

		private int           mintTubeH;				// Tubeの横の本数
		private int           mintTubeV;				// Tubeの縦の本数
		/// <summary>
		/// GetSection resamples this resolution to any ring size; mTubeSection holds only VL0/2+1
		/// points of it.
		/// </summary>
		private int           mintTubeVL0;			// Tubeの断面に用いる、設定されてる頂点の円周分割数（調整の元）
		private Vector3[]     mTubeFrame;				// Tubeフレーム
		private Vector2[]     mTubeSection;			// Tubeの断面形状
		/// <summary>
		/// Four (X, Y) pairs used for the intermediate rings of a segment: X is the fraction along
		/// the segment where the ring sits, and Y multiplies the interpolated width.
		/// </summary>
		private Vector2[]     mTubeSide = new Vector2[4];		// Tubeのサイド形状ワーク変数
		private bool          mboolTubeF;				// Tubeの蓋
		private bool          mboolTubeB;				// Tubeの底
		private bool          mboolSmooth;				// Tubeのスムース補間
		private bool          mboolFixed;				// Tubeの向き固定
		/// <summary>
		/// Selects the fix vector: X gives (-1,0,0), Y gives (0,-1,0), and any other value gives
		/// (0,0,-1).
		/// </summary>
		private Way    mwayFixed;				// Tubeの固定基準

		/// <summary>
		/// Parallel to aryVertex; entries for morph frames are allocated but keep zeroed arrays,
		/// because no record is read for them.
		/// </summary>
		private tubeVertex[]  aryFrame;					// 形状シフト用情報配列

		//-------------------------------------------------------------------
		// Constructor
		//-------------------------------------------------------------------
		/// <summary>
		///    コンストラクタ
		/// </summary>
		/// <remarks>
		///    lifPrimitiveを生成し、引数で受け取ったパラメータを設定します。
		/// </remarks>
		/// <param name="myEffect">ALifeのエフェクト</param>
		/// <param name="myPrimitives">lifPrimitivesのリストクラスのインスタンス</param>
		public lifTube(ALifeEffect myEffect, lifPrimitives myPrimitives) : base(myEffect, myPrimitives)
		{
		}

		//-------------------------------------------------------------------
		// Public Method
		//-------------------------------------------------------------------
		/// <summary>
		/// PFIにセーブされているTube情報を元にTubeリストクラスを生成します。
		/// </summary>
		/// <param name="fr">入力に使用するストリームへリンクしているバイナリーリーダー。</param>
		public override void FileOpen(BinaryReader fr)
		{
			int              i;
			int              intFrame;


			// The base primitive's part of the stream comes first; the tube fields below must be
			// read in exactly this order, with each count as Int16 and each coordinate as Single.
			base.FileOpen(fr);
			// 1. Tube情報データ展開
			mintTubeH = (int)fr.ReadInt16();
			mintTubeV = (int)fr.ReadInt16();
			mTubeFrame = new Vector3[mintTubeH];
			for (i = 0; i<mintTubeH; i++) {
				// Tube目の座標
				mTubeFrame[i].X = fr.ReadSingle();
				mTubeFrame[i].Y = fr.ReadSingle();
				mTubeFrame[i].Z = fr.ReadSingle();
			}
			mintTubeVL0 = (int)fr.ReadInt16();
			// Only the left half of the section is stored, as VL0/2+1 points; for example, VL0 = 8
			// gives 5 points, and GetSection mirrors the rest.
			mTubeSection = new Vector2[mintTubeVL0/2 + 1];
			for(i = 0; i <= mintTubeVL0 /2; i++) {
				mTubeSection[i].X = fr.ReadSingle();
				mTubeSection[i].Y = fr.ReadSingle();
			}

			for (i = 0; i <= 3; i++) {
				mTubeSide[i].X = fr.ReadSingle();
				mTubeSide[i].Y = fr.ReadSingle();
			}

			// Flags are stored as Int16, and any nonzero value reads as true.
			mboolTubeF   = Convert.ToBoolean(fr.ReadInt16());  // Tube蓋フラグ
			mboolTubeB   = Convert.ToBoolean(fr.ReadInt16());  // Tube底フラグ
			mboolSmooth  = Convert.ToBoolean(fr.ReadInt16());  // Tubeのスムース補間
			mboolFixed   = Convert.ToBoolean(fr.ReadInt16());  // 固定フラグ
			// Values other than 0 (X) and 1 (Y) take the Z/default branch of the switches that use
			// this field.
			mwayFixed    = (Way)fr.ReadInt16();      // 向き固定の標準
			//
			// ここに、フレーム情報読み込み
			//
			aryFrame = new tubeVertex[aryVertex.Length];
			for(intFrame = 0; intFrame < aryVertex.Length; intFrame++) {
				aryFrame[intFrame].Rotation = new Quaternion[mintTubeH]; 
				aryFrame[intFrame].Width    = new float[mintTubeH]; 
				aryFrame[intFrame].Length   = new float[mintTubeH]; 
				// Morph frames carry no record in the stream, so their Rotation, Width and Length
				// stay zero, and TransTubeCal skips them when it looks for key frames.
				if (!aryVertex[intFrame].MorphData) {
					for (i = 0; i < mintTubeH; i++) {
						aryFrame[intFrame].Rotation[i].X = fr.ReadSingle(); 
						aryFrame[intFrame].Rotation[i].Y = fr.ReadSingle(); 
						aryFrame[intFrame].Rotation[i].Z = fr.ReadSingle(); 
						aryFrame[intFrame].Rotation[i].W = fr.ReadSingle(); 
					}
					for (i = 0; i < mintTubeH; i++) {
						aryFrame[intFrame].Width[i]  = fr.ReadSingle();
						aryFrame[intFrame].Length[i] = fr.ReadSingle();
					}
				}
				//　クリエイト用フレームデータへの拡張
				if (aryVertex[intFrame].MorphExpand) {
					// This is called while reading, so only the records up to this frame have been
					// loaded when it rebuilds the four frames before it.
					MorphExpandSet(intFrame);
				}
			}	

			// 3. Tube形成
			for (i = PrimLevel; i<= 4; i++) 
			{
				// Levels below PrimLevel are never built; level 0 is built only when PrimLevel is
				// 0.
				BuildTube(i);
			}
		}

		/// <summary>
		/// リストにデータを追加します。
		/// </summary>
		/// <param name="intLevel">Tubeの詳細度(0～4)</param>
		private void BuildTube(int intLevel)
		{
			int i, j;

			int tf = 0;				//トップの蓋
			int tb = 0;				//ボトムの蓋
			int face;
			int n;
			float fltFrameWork;
			float fltVertexWork;
			int localFrame;
			int sv1, sv2, sv3, sv4;
			short[] aryFace = new short[0];

			Vector3[] v;
			Vector3[] tubeFrame;
			float[]   tubeWidth;
			Vector3[] addFrame;

			// Level 0 maps every vertex to itself and takes its triangles from CreateTube's
			// standard layout of five rings per segment.
			if (intLevel == 0)						//LevelがLOD0の場合
			{
				v = new Vector3[0];
				PFace[intLevel].Vpt = new short[mVertexNum];
				for (i = 0; i < mVertexNum; i++)
				{
					SelectVertex(intLevel, i, i);
				}

				tubeFrame = new Vector3[mintTubeH];
				tubeWidth = new float[mintTubeH];
				addFrame = new Vector3[0];
				// Index 0 yields the rest frame points and the frame 0 widths; only the face half
				// of CreateTube runs here, so v stays empty.
				TransTubeCal(0, ref tubeFrame, ref tubeWidth, ref addFrame, mboolSmooth, mboolFixed, mwayFixed);
				CreateTube(false, ref v, ref aryFace, mintTubeH, mintTubeV, tubeFrame, tubeWidth, addFrame, mTubeSide, mTubeSection, mboolSmooth, mboolFixed, mwayFixed);

				PFace[intLevel].F = new short[aryFace.Length];
				// Each triangle is three consecutive entries of aryFace.
				for (j = 0; j < aryFace.Length / 3; j++)
				{
					SelectFace(intLevel, j, aryFace[j * 3], aryFace[j * 3 + 1], aryFace[j * 3 + 2]);
				}
			}
			else									//LevelがLOD1-4の場合
			{
				int localTrainglute;				//三角形分割数
				int localCircle;					//円周分割数
				// localTrainglute is how many rings per segment are kept, and localCircle is how
				// many vertices per ring are kept; level 1 caps the ring at mintTubeV.
				switch (intLevel) {
					case 1:							//LOD１の時
						localTrainglute = 5;
						localCircle = 12;
						if (localCircle > mintTubeV) localCircle = mintTubeV;
						break;
					case 2:							//LOD2の時
						localTrainglute = 5;
						localCircle = 6;
						break;
					case 3:							//LOD3の時
						localTrainglute = 2;
						localCircle = 3;
						break;
					default:						//LOD4の時
						localTrainglute = 1;
						localCircle = 2;
						break;
				}
				// This is the number of rings per segment actually present in the full-detail
				// vertex list, matching the localFram chosen in CreateTube and TubeSubtract.
				switch(PrimLevel) {
					case 0:
						localFrame = 5;
						break;
					case 1:
						localFrame = 5;
						break;
					case 2:
						localFrame = 5;
						break;
					case 3:
						localFrame = 2;
						break;
					default:
						localFrame = 1;
						break;
				}

				// Each kept ring pairs with the next one as a band of 2*localCircle triangles, and
				// one final ring is added; for example, mintTubeH = 3 at level 3 gives n = 2*2*2*3
				// = 24 triangles and j = 2*2*3+3 = 15 vertices.
				n = (mintTubeH - 1) * 2 * localTrainglute * localCircle;
				j = (mintTubeH - 1) * localTrainglute * localCircle + localCircle;
				// Caps are added only when five rings per segment are kept, which means only at
				// levels 1 and 2.
				if (localTrainglute == 5)
				{
					if (mboolTubeF)
					{
						j ++;
						n += localCircle;
					}
					if (mboolTubeB)
					{
						j ++;
						n += localCircle;
					}
				}
				PFace[intLevel].Vpt = new short[j];
				PFace[intLevel].F = new short[n * 3];

				// These are the steps between kept rings in source rings and between kept vertices
				// in source vertices; for example, localFrame 5, localTrainglute 2, mintTubeV 12
				// and localCircle 3 give 2.5 and 4, so source rings 0 and 2 and ring vertices 0, 4
				// and 8 are picked.
				fltFrameWork = (float)localFrame / (float)localTrainglute;		//行の判定にするフレーム数を決定
				fltVertexWork = (float)mintTubeV / (float)localCircle;
				int localNextFrameStart;		//次行の始め
				int vt;

				j = 0;
				for (int b = 0; b < mintTubeH - 1; b++)	//行のループ開始
				{
					for (int t = 0; t < localTrainglute; t++)		//行内を分割線でループ開始
					{
						// The source ring index is b*localFrame + (int)(t*fltFrameWork),
						// multiplied by mintTubeV to reach the ring's first vertex.
						localNextFrameStart = b * mintTubeV * localFrame + (int) (t * fltFrameWork) * mintTubeV;			//localNextFrameStart が、次の行の始め
						for (int c = 0 ; c < localCircle; c++)		//円周方向ループ
						{
							vt = localNextFrameStart + (int) (c * fltVertexWork);
							SelectVertex(intLevel, j, vt);
							j += 1;
						}
					}
				}

				// In the source layout, the final ring follows all the segment rings.
				localNextFrameStart = (mintTubeH - 1) * mintTubeV * localFrame;	//localNextFrameStart が、終端の始め
				for (int c = 0 ; c < localCircle; c++)		//円周方向ループ
				{
					vt = localNextFrameStart + (int) (c * fltVertexWork);
					SelectVertex(intLevel, j, vt);
					j += 1;
				}

				// Cap vertices sit at the last two source indices; tf and tb remember their local
				// positions for the fans below.
				if (localTrainglute == 5)
				{
					if (mboolTubeF)
					{
						tf = j;
						SelectVertex(intLevel, j, mVertexNum - 2);
						j++;
					}
					if (mboolTubeB)
					{
						tb = j;
						SelectVertex(intLevel, j, mVertexNum - 1);
						j++;
					}
				}


				face = 0;
				int sf1, sf4;
				for (int b = 0; b < mintTubeH - 1; b++)	//行のループ開始
				{
					for (int i2 = 0; i2 < localTrainglute; i2++)		//行内を分割線でループ開始
					{
						// Local indices are dense: kept row r starts at r*localCircle, and the
						// next row starts localCircle later (after the last row, that is the final
						// ring).
						localNextFrameStart = b * localCircle * localTrainglute + i2 * localCircle;		//次の行の始め
						for (int c = 0 ; c < localCircle; c++)		//円周方向ループ
						{
							sv3 = localNextFrameStart + c;
							sv4 = localNextFrameStart + c + localCircle;
							// The last quad of a ring wraps back to the ring's first vertex.
							if (c == localCircle - 1) {
								sv1 = localNextFrameStart;
								sv2 = localNextFrameStart + localCircle;
							} 
							else {
								sv1 = localNextFrameStart + c + 1;
								sv2 = localNextFrameStart + c + localCircle + 1;
							}
							// Each quad becomes two triangles, and the order of indices sets the
							// winding.
							SelectFace(intLevel, face, (short)sv1, (short)sv4, (short)sv3);
							face += 1;
							SelectFace(intLevel, face, (short)sv4, (short)sv1, (short)sv2);
							face += 1;
						}
					}
				}

				if (localTrainglute == 5)
				{
					if (mboolTubeF)
					{
						// The front cap fans from tf to the first kept ring.
						localNextFrameStart = 0;		//localNextFrameStart が、次の行の始め
						for (int b = 0 ; b < localCircle; b++)		//円周方向ループ
						{
							sf4 = localNextFrameStart + b;
							if (b == localCircle - 1) 
								sf1 = localNextFrameStart;
							else 
								sf1 = localNextFrameStart + b + 1;
							SelectFace(intLevel, face, (short)tf, (short)sf1, (short)sf4);
							face += 1;
						}
					}
					if (mboolTubeB)
					{
						// The back cap fans from tb to the final ring with the index order
						// swapped, so it faces the other way from the front cap.
						localNextFrameStart = (mintTubeH - 1) * localTrainglute * localCircle;		//localNextFrameStart が、次の行の始め
						for (int b = 0 ; b < localCircle; b++)		//円周方向ループ
						{
							sf4 = localNextFrameStart + b;

							if (b == localCircle - 1) 
								sf1 = localNextFrameStart;
							else 
								sf1 = localNextFrameStart + b + 1;
							SelectFace(intLevel, face, (short)tb, (short)sf4, (short)sf1);
							face += 1;
						}
					}
				}
			}
		}

		/// <summary>
		/// Level5用の頂点とフェイスを生成します。
		/// </summary>
		/// <param name="boolVertex">変形後の頂点データを作る場合はtrueを設定</param>
		/// <param name="Vertex">頂点データ格納用配列</param>
		/// <param name="Face">フェイスデータ格納用配列</param>
		/// <param name="TubeH">Tubeの横の本数</param>
		/// <param name="TubeV">Tubeの縦の本数</param>
		/// <param name="tubeFrame">フレーム配置点</param>
		/// <param name="tubeWidth">フレーム幅一覧</param>
		/// <param name="addVtx">加算用頂点座標一覧</param>
		/// <param name="TubeSide">Tubeの加工用情報</param>
		/// <param name="TubeSection">Tube断面頂点データ配列（左半分だけ）</param>
		/// <param name="boolSmooth">スムース補間</param>
		/// <param name="boolFixed">向き固定</param>
		/// <param name="wayFixed">固定の基準</param>
		private void CreateTube(bool boolVertex, ref Vector3[] Vertex, ref short[] Face,
								int      TubeH,        // Tubeの横の本数 
								int      TubeV,        // Tubeの縦の本数 
								Vector3[] tubeFrame,    // フレーム配置点 
								float[]  tubeWidth,    // フレーム幅一覧 
								Vector3[] addVtx,		// シフト用加算量 
								Vector2[] TubeSide,	// Tubeの加工用情報 
								Vector2[] TubeSection, // Tube断面頂点データ配列（左半分だけ）
								bool     boolSmooth,	// スムース補間 
								bool     boolFixed,	// 向き固定 
								Way wayFixed	) // 固定の基準 
		{
			int      i, j, k;
			int      f1, f2, f3, f4;
			Vector3   cp, start, now, bef, pos;
			Vector3   ba = new Vector3(0, 0, 0);

			Vector3  vsection;                           // 現在のフレームベクター 
			Vector3  prevSection = new Vector3(0, 0, 0);   // 前回のフレームベクター 
			Vector2   vsec;
			float    lrate, irate;                  // フレーム値による補間パラメータ 
			float    width;                      // 現在幅 
			Matrix   matTub  = Matrix.Identity;                  // Tube作成用マトリクス 
			Vector3   fix;						// 固定基準ベクター 
			bool     boolFirst;                     //誤差防止用フラグ 

			clsHermite hermi = new clsHermite();
			int n;
			int facePos;


			// When true, vertex positions for the given frame points and widths are written into
			// Vertex, which must already hold mVertexNum entries; when false, only the face index
			// list is built.
			if (boolVertex) {	// 変形後の頂点グループを作る場合 
				switch (wayFixed) {
					case Way.X:
						fix = new Vector3(-1, 0, 0);
						break;
					case Way.Y:
						fix = new Vector3(0, -1, 0);
						break;
					default:
						fix = new Vector3(0, 0, -1);
						break;
				}
				boolFirst = true;

				i = 0;
				// i runs over output vertices ring by ring across all segments, so the final ring
				// and its addVtx indices continue from where the segment loop stops.
				for(j = 0; j < TubeH - 1; j++) {
					now = Vector3.Subtract(tubeFrame[j + 1], tubeFrame[j]);
					start = now;
					// The tangent at an inner point averages the directions of the segments on
					// either side and takes their mean length; the first point uses the segment
					// itself.
					if (j != 0) {
						bef = Vector3.Subtract(tubeFrame[j], tubeFrame[j - 1]);
						start = Vector3.Scale(Vector3.Normalize(Vector3.Add(start, bef)), (bef.Length() + start.Length()) / 2.0f);
					}
					ba = now;
					// The tangent at the segment's end point is built the same way, except on the
					// last segment, where the segment itself is used.
					if (j != TubeH - 2) {
						bef = Vector3.Subtract(tubeFrame[j + 2], tubeFrame[j + 1]);
						ba = Vector3.Scale(Vector3.Normalize(Vector3.Add(ba, bef)), (bef.Length() + ba.Length()) / 2.0f);
					}

					// With smoothing, the open ends' tangents are adjusted with Lib.ParallelMatrix
					// at 0.5 against the other end, and the ring centres follow a Hermite curve
					// between the two points.
					if	(boolSmooth) {
						if (j == 0) { start.TransformCoordinate(Lib.ParallelMatrix(ba,start,0.5f));
						} else if (j == TubeH - 2) { ba.TransformCoordinate(Lib.ParallelMatrix(start,ba,0.5f));} 
						hermi.SetHermiteValues(tubeFrame[j], tubeFrame[j + 1], start, ba);
					}

					start.Normalize();
					ba.Normalize();
					// Caps sit half a width beyond the ends, along the end tangents.
					if (j == 0) { Vertex[mVertexNum-2] = Vector3.Subtract(tubeFrame[0], Vector3.Scale(start, tubeWidth[0]*0.5f)); }
					if (j == TubeH-2) { Vertex[mVertexNum-1] = Vector3.Add(tubeFrame[j+1], Vector3.Scale(ba, tubeWidth[j+1]*0.5f)); }

					int localFram;
					switch(PrimLevel) {
						case 0:
							localFram = 5;
							break;
						case 1:
							localFram = 5;
							break;
						case 2:
							localFram = 5;
							break;
						case 3:
							localFram = 2;
							break;
						default:
							localFram = 1;
							break;
					}
					// Each segment gets localFram rings; ring 0 sits at the segment start. Through
					// the index (int)(n/(localFram-1)*4)-1, rings 1 to 4 of five take TubeSide[0]
					// to TubeSide[3], and the second of two rings takes TubeSide[3].
					for (n = 0; n < localFram; n++) {
						lrate = 0.0f;
						if (n != 0) {
							lrate = TubeSide[(int)((float)n/(float)(localFram-1)*4)-1].X;
						}


						irate = 1.0f - lrate;
						if (boolSmooth) {
							pos = hermi.Vector(lrate);
						} else {
							// Without smoothing, the ring centre moves linearly along the segment.
							pos = Vector3.Add(tubeFrame[j], Vector3.Scale(now, lrate));
						}
						// The ring's direction is blended from the start and end tangents by the
						// same fraction lrate.
						vsection = Vector3.Add(Vector3.Scale(start, irate), Vector3.Scale(ba, lrate));
						// In fixed mode, the matrix is rebuilt from the direction and the fix
						// vector for every ring; otherwise only the first ring does this, and
						// later rings compose the previous matrix with a ParallelMatrix from the
						// last direction to the new one, carrying the orientation along the tube.
						if (boolFixed || boolFirst) {
							matTub = Lib.FixedWayMatrix(vsection, fix);
							if (boolFirst) {
								boolFirst = false;
								if (addVtx != null) {
									// The front cap's offset is scaled by the first width and
									// turned by the first ring's matrix.
									Vertex[mVertexNum-2] = Vector3.Add(Vertex[mVertexNum-2], Vector3.TransformCoordinate(Vector3.Scale(addVtx[mVertexNum-2], tubeWidth[0]), matTub));
								}
							}
						} else {
							matTub = Matrix.Multiply(matTub, Lib.ParallelMatrix(prevSection, vsection));
						}

						// Width is interpolated between the two frame widths, then multiplied by
						// the side profile Y for intermediate rings.
						width = tubeWidth[j] * irate + tubeWidth[j+1] * lrate;
						if (n != 0) { width *= TubeSide[(int)((float)n/(float)(localFram-1)*4)-1].Y; }

						for (k = 0; k < TubeV;k++) {
							vsec = GetSection(TubeSection, k, TubeV);
							if (addVtx == null) {
								// Section points lie in the local YZ plane, with Y taken from
								// section Y and Z from section X, scaled by width before the ring
								// matrix is applied; addVtx[i] is also scaled by width and added
								// first.
								cp = Vector3.TransformCoordinate(new Vector3(0, vsec.Y * width, vsec.X * width), matTub);
							} else {
								cp = Vector3.TransformCoordinate(Vector3.Add(new Vector3(0, vsec.Y * width, vsec.X * width), Vector3.Scale(addVtx[i], width)), matTub);
							}
							Vertex[i] = new Vector3(pos.X + cp.X, pos.Y + cp.Y, pos.Z+cp.Z);
							i++;
						}
						prevSection = vsection;
					}
				}

				// The back cap uses matTub of the last segment ring, before it is updated for the
				// final ring below.
				if (addVtx != null) {
					Vertex[mVertexNum-1] = Vector3.Add(Vertex[mVertexNum-1], Vector3.TransformCoordinate(Vector3.Scale(addVtx[mVertexNum-1], tubeWidth[TubeH-1]), matTub));
				}
				// The final ring sits at the last frame point, with the last width and the end
				// tangent ba.
				now = tubeFrame[TubeH-1];				// Tube終端のフレーム値とフレーム幅を設定
				width = tubeWidth[TubeH-1];
				if (boolFixed) {
					matTub = Lib.FixedWayMatrix(ba, fix);
				} else {
					matTub = Matrix.Multiply(matTub, Lib.ParallelMatrix(prevSection, ba));
				}
				for (k = 0; k < TubeV; k++) {				// 終端の円形部分の頂点を作る
					vsec = GetSection(TubeSection, k, TubeV);
					if (addVtx == null) {
						cp = Vector3.TransformCoordinate(new Vector3(0, vsec.Y * width, vsec.X * width), matTub);
					} else {
						cp = Vector3.TransformCoordinate(Vector3.Add(new Vector3(0, vsec.Y * width, vsec.X * width), Vector3.Scale(addVtx[i], width)), matTub);
					}
					Vertex[i] = new Vector3(now.X + cp.X, now.Y + cp.Y, now.Z+cp.Z);
					i ++;
				}
			}
			else	// 標準の時																	...boolVertex=false 
					// 標準設定は、Level5のSet-trainglute ５本　円周頂点数VL0の時の配置 
			{
				// The standard layout has five rings per segment with TubeV vertices each; for
				// example, TubeH = 3 and TubeV = 8 give 2*5*8*2 = 160 triangles plus 8 per cap.
				// Face is replaced here, which is why it is passed by ref.
				n = (TubeH - 1) * 5 * TubeV * 2;			// 面の数を算出
				if (mboolTubeF) { n += TubeV; }				// 蓋の数加算 
				if (mboolTubeB) { n += TubeV; }				// 底の数加算 
				Face = new Int16[n*3];

				facePos = 0;
				for (j = 0; j < TubeH - 1; j++) {
					for(k = 0; k <= 4; k++) {
						// The k = 4 ring of segment j connects to ring 0 of segment j+1, and the k
						// = 4 ring of the last segment connects to the final ring.
						i = j * TubeV * 5 + k * TubeV;
						for(int m = 0; m < TubeV; m++) {
							f1 = i + m;
							f2 = i + m + TubeV;
							// The quad wraps from the ring's last vertex back to its first.
							if (m == TubeV - 1) { f3 = i; f4 = i + TubeV; 
							} else { f3 = i + m + 1 ; f4 = i + m + TubeV + 1; }
							Lib.SetFace(Face, facePos, f3, f2, f1);  /* n*2        */
							facePos++;
							Lib.SetFace(Face, facePos, f2, f3, f4);  /* n*2 + 1    */
							facePos++;
						}
					}
				}
				// The front cap fans from vertex mVertexNum-2 to ring 0.
				if (mboolTubeF) {	// トップに蓋
					i = 0;
					for    (j = 0; j < TubeV; j++) {
						f1 = i + j;
						if (j == TubeV - 1) { f3 = i; } else { f3 = i + j + 1; }
						Lib.SetFace(Face, facePos, mVertexNum-2, f3, f1);
						facePos++;
					}
				}
				if (mboolTubeB) {	// ボトムに蓋
					// The back cap fans from mVertexNum-1 to the final ring, with the index order
					// reversed.
					i = (TubeH-1)*5*TubeV;
					for    (j = 0; j < TubeV; j++) {
						f1 = i + j;
						if (j == TubeV - 1) { f3 = i; } else { f3 = i + j + 1; }
						Lib.SetFace(Face, facePos, mVertexNum-1, f1, f3);
						facePos++;
					}
				}
			}
		}

		/// <summary>
		/// Maps vertex k of a ring of TubeV vertices onto the stored half section by scaling k by
		/// mintTubeVL0/TubeV; indices past the half are mirrored by negating X. For example, with
		/// VL0 = 8 and TubeV = 4, k = 0, 1, 2 use points 0, 2, 4, and k = 3 scales to 6, which
		/// mirrors to point 4+0-2 = 2.
		/// </summary>
		private Vector2 GetSection(Vector2[] TubeSection, int i, int TubeV) {	// 断面座標取得 
			int index;
			float rate = (float)mintTubeVL0 / (float)TubeV;

			i = (int)(i*rate);
			if (i <= mintTubeVL0 / 2) {
				return TubeSection[i];
			} else {
				// For odd VL0 the added remainder shifts the mirror; for example, VL0 = 7 maps 4
				// to point 3 and 6 to point 1.
				index = mintTubeVL0/2 + mintTubeVL0 % 2 - ( i - mintTubeVL0/2 );
				return new Vector2(-TubeSection[index].X, TubeSection[index].Y);
			}
		}

		/// <summary>
		/// フレーム情報を計算します
		/// </summary>
		/// <param name="Index">Indexが0の時が通常判定、それ以外の場合は、変形判定</param>
		/// <param name="tubeFrame">TubeのフレームのVector3型配列</param>
		/// <param name="tubeWidth">Tubeのフレーム別幅を格納するfloat型配列</param>
		/// <param name="addVtx">加算する頂点のVector3型配列</param>
		/// <param name="boolSmooth">スムース補間</param>
		/// <param name="boolFixed">向き固定</param>
		/// <param name="wayFixed">固定の基準</param>
		private void TransTubeCal(int Index, ref Vector3[] tubeFrame, ref float[] tubeWidth, ref Vector3[] addVtx, bool boolSmooth, bool boolFixed, Way wayFixed) 
		{
			Vector3   a, bef;
			Quaternion q;
			tubeVertex current;
			tubeVertex next = new tubeVertex();
			int       i, j, h;
			int       nextIndex = 0;
			float    w  = 0.0f, tw;

			// The outputs always start as the rest frame points with the frame 0 widths.
			current = aryFrame[0];
			i = 0;
			// Index 0 is the rest pose: there are no offsets, and the caller's addVtx is set to
			// null.
			if (Index == 0) {
				for (h = 0; h < mintTubeH; h++) {
					tubeFrame[h] = mTubeFrame[h];
					tubeWidth[h] = current.Width[h];
				}
				addVtx = null;
				return;
			}
			for (h = 0; h < mintTubeH; h++) {
				tubeFrame[h] = mTubeFrame[h];
				tubeWidth[h] = current.Width[h];
			}
			// Finds the last key (non-morph) frame before Index, defaulting to frame 0.
			for (j = 1; j < Index; j++) {
				if (!(aryVertex[j].MorphData)) { current = aryFrame[j]; i = j; }
			}
			// Finds the first key frame at or after Index; next stays default if there is none.
			for (j = Index; j < aryFrame.Length; j++) {
				if (!(aryVertex[j].MorphData)) { next = aryFrame[j]; nextIndex = j; break; }
			}
			float rate;

			// The blend weight treats key frames as five apart; for example, i = 5 and Index = 7
			// give rate 0.4.
			rate = (float)(Index - i) / 5;
			// If the next key frame directly follows the previous one, or Index lies five past it,
			// the next key frame is applied in full.
			if (i + 1 == nextIndex | rate == 1) {
				// Each segment is scaled by its Length, and the difference is carried to every
				// later point so the chain stays connected.
				for (h = 1; h < mintTubeH; h++) {
					bef = Vector3.Subtract(tubeFrame[h], tubeFrame[h - 1]);
					a = Vector3.Scale(bef, next.Length[h]);
					a = Vector3.Subtract(a, bef);
					for(j = h; j < mintTubeH; j++) {
						tubeFrame[j] = Vector3.Add(tubeFrame[j], a);
					}
				}
				// Rotations accumulate from point 0 outward, so a rotation at h also turns every
				// later segment.
				q = Quaternion.Identity;
				for (h = 0; h < mintTubeH; h++) {
					q = Quaternion.Multiply(q, next.Rotation[h]);
					tubeWidth[h] = next.Width[h];
					if (h != 0) {
						Matrix   m2;
						m2 = Matrix.RotationQuaternion(q);
						bef = Vector3.Subtract(tubeFrame[h], tubeFrame[h-1]);
						a = Vector3.TransformCoordinate(bef, m2);
						a = Vector3.Subtract(a, bef);
						for (j = h; j < mintTubeH; j++) {
							tubeFrame[j] = Vector3.Add(tubeFrame[j], a);
						}
					}
				}
				rate = 1.0f;
			}
			else {
				w = 1.0f - rate;
				for (h = 1; h < mintTubeH; h++) {
					// Otherwise, lengths and widths are interpolated linearly and rotations with
					// Slerp, propagated the same way.
					tw = current.Length[h] + (next.Length[h] - current.Length[h]) * rate;
					bef = Vector3.Subtract(tubeFrame[h], tubeFrame[h - 1]);
					a = Vector3.Scale(bef, tw);
					a = Vector3.Subtract(a, bef);
					for (j = h; j < mintTubeH; j++) {
						tubeFrame[j] = Vector3.Add(tubeFrame[j], a);
					}
				}
				q = Quaternion.Identity;
				for (h = 0; h < mintTubeH; h++) {
					q = Quaternion.Multiply(q, Quaternion.Slerp( current.Rotation[h],  next.Rotation[h], rate));
					tubeWidth[h] = current.Width[h] + (next.Width[h] - current.Width[h]) * rate;
					if (h != 0) {
						Matrix m2 = Matrix.RotationQuaternion(q);
						bef = Vector3.Subtract(tubeFrame[h], tubeFrame[h-1]);
						a = Vector3.TransformCoordinate(bef, m2);
						a = Vector3.Subtract(a, bef);
						for (j = h; j < mintTubeH; j++) {
							tubeFrame[j] = Vector3.Add(tubeFrame[j], a);
						}
					}
				}
			}
			// Offsets come from TubeSubtract of frame i in the full case; otherwise they are
			// blended from frames i and nextIndex with weights 1-rate and rate.
			if (rate == 1) {
				TubeSubtract(i, out addVtx, boolSmooth, boolFixed, wayFixed);
			} else {
				Vector3[] m_mov1;
				Vector3[] m_mov2;

				TubeSubtract(i, out m_mov1, boolSmooth, boolFixed, wayFixed);
				TubeSubtract(nextIndex, out m_mov2, boolSmooth, boolFixed, wayFixed);
				addVtx = new Vector3[m_mov1.Length];
				for (h = 0; h < m_mov1.Length; h++) {
					addVtx[h] = Vector3.Add(Vector3.Scale(m_mov1[h], w), Vector3.Scale(m_mov2[h], rate));
				}
			}
		}

		/// <summary>
		/// 元の形への復帰を行います
		/// </summary>
		/// <param name="Index">Index</param>
		/// <param name="subVtx">subVtx</param>
		/// <param name="boolSmooth">スムース補間</param>
		/// <param name="boolFixed">向き固定</param>
		/// <param name="wayFixed">固定の基準</param>
		private void TubeSubtract(int Index, out Vector3[] subVtx, bool boolSmooth, bool boolFixed, Way wayFixed) 
		{
			Vector3   a, b, c, d;
			tubeVertex next;
			lifVertex current;
			int       j, h;
			Matrix   m1, m2;
			Quaternion   q;
			bool   boolFirst;

			Vector3[] tubeFrame = new Vector3[mintTubeH];
			float[]   tubeWidth = new float[mintTubeH];

			// The result holds one offset per vertex: the stored vertex of frame Index minus where
			// the sweep would place it, in ring-local coordinates divided by the ring width.
			subVtx  = new Vector3[mVertexNum];
			next  = aryFrame[Index];
			current = aryVertex[Index];
			// Builds this frame's polyline as TransTubeCal does for a full key frame, except that
			// rotations are folded in from h = 1, so Rotation[0] is not included.
			if (Index == 0) {
				for (h = 0; h < mintTubeH; h++) {
					tubeFrame[h] = mTubeFrame[h];
					tubeWidth[h]  = next.Width[h];
				}
			} else {
				for (h = 0; h < mintTubeH; h++) {
					tubeFrame[h] = mTubeFrame[h];
					tubeWidth[h] = next.Width[h];
				}
				for (h = 1; h < mintTubeH; h++) {
					a = Vector3.Subtract(tubeFrame[h], tubeFrame[h-1]);
					b = Vector3.Scale(a, next.Length[h]);
					b = Vector3.Subtract(b, a);
					for (j = h; j < mintTubeH; j++) {
						tubeFrame[j] = Vector3.Add(tubeFrame[j], b);
					}	
				}
				q = Quaternion.Identity;
				for (h = 1; h < mintTubeH; h++) {
					q = Quaternion.Multiply(q,next.Rotation[h]);
					m2 = Matrix.RotationQuaternion(q);
					a = Vector3.Subtract(tubeFrame[h], tubeFrame[h-1]);
					b = Vector3.TransformCoordinate(a, m2);
					b = Vector3.Subtract(b, a);
					for (j = h; j < mintTubeH; j++) {
						tubeFrame[j] = Vector3.Add(tubeFrame[j], b);
					}
				}
			}
			Vector3   vsection = new Vector3(0f, 0f, 0f);		// 終端側のフレームベクター
			Vector3   prevSection = new Vector3(0f, 0f, 0f);	// 前回のフレームベクター
			Vector3   balance;
			Vector3   section;
			Vector3   cp;
			Vector2   vsec;
			float    lrate, irate;				// フレーム値による補間パラメータ
			float    width;				// 現在幅
			m1 = Matrix.Identity;					// Tube作成用マトリクス
			m2 = Matrix.Identity;					// Tube作成用マトリクス（逆）
			Vector3   fix = new Vector3(0f, 0f, 0f);					// 固定基準ベクター 
			clsHermite hermi = new clsHermite();
			int n, ii;
			int j2;
			//
			switch(wayFixed) {
				case Way.X:
					fix = new Vector3(-1, 0, 0);
					break;
				case Way.Y:
					fix = new Vector3(0, -1, 0);
					break;
				default:
					fix = new Vector3(0, 0, -1);
					break;
			}

			// The sweep below follows CreateTube step by step, but here irate is the fraction
			// along the segment and lrate is its complement.
			boolFirst = true;
			ii = 0;
			for(j = 0; j < mintTubeH - 1; j++) {
				a = Vector3.Subtract(tubeFrame[j + 1], tubeFrame[j]);
				balance = a;
				if (j != 0) {
					c = Vector3.Subtract(tubeFrame[j], tubeFrame[j - 1]);
					balance = Vector3.Scale(Vector3.Normalize(Vector3.Add(balance, c)), (c.Length() + balance.Length()) / 2.0f);
				}
				vsection = a;
				if (j != mintTubeH - 2) {
					c = Vector3.Subtract(tubeFrame[j + 2], tubeFrame[j + 1]);
					vsection = Vector3.Scale(Vector3.Normalize(Vector3.Add(vsection, c)), (c.Length() + vsection.Length()) / 2.0f);
				}
				if	(boolSmooth) {
					if (j == 0) { balance.TransformCoordinate(Lib.ParallelMatrix(vsection, balance, 0.5f));
					} else if (j == mintTubeH - 2) { vsection.TransformCoordinate(Lib.ParallelMatrix(balance, vsection, 0.5f));} 
					hermi.SetHermiteValues(tubeFrame[j], tubeFrame[j + 1], balance, vsection);
				}
				balance.Normalize();
				vsection.Normalize();
				if (j == 0) {
					cp = Vector3.Subtract(tubeFrame[0], Vector3.Scale(balance, tubeWidth[0]*0.5f));
					// Cap offsets are divided by the end widths, because CreateTube scales them
					// back by the same widths.
					subVtx[mVertexNum-2] = Vector3.Scale(Vector3.Subtract(current.V[mVertexNum-2], cp), 1.0f/tubeWidth[0]);
				}
				if (j == mintTubeH-2) {
					cp = Vector3.Add(tubeFrame[j+1], Vector3.Scale(vsection, tubeWidth[j+1]*0.5f));
					subVtx[mVertexNum-1] = Vector3.Scale(Vector3.Subtract(current.V[mVertexNum-1], cp), 1.0f/tubeWidth[mintTubeH-1]);
				}

				int localFram;

				switch(PrimLevel) {
					case 0:
						localFram = 5;
						break;
					case 1:
						localFram = 5;
						break;
					case 2:
						localFram = 5;
						break;
					case 3:
						localFram = 2;
						break;
					default:
						localFram = 1;
						break;
				}
				for (n = 0; n < localFram; n++) {
					irate = 0.0f;
					if (n != 0) {
						irate = mTubeSide[(int)((float)n/(float)(localFram-1)*4)-1].X;
					}

					lrate = 1.0f - irate;
					if (boolSmooth) {
						d = hermi.Vector(irate);
					} else {
						d = Vector3.Add(tubeFrame[j], Vector3.Scale(a, irate));
					}
					section = Vector3.Add(Vector3.Scale(balance, lrate), Vector3.Scale(vsection, irate));
					// m2 is kept as the inverse of the ring matrix, to bring world offsets into
					// ring-local space.
					if (boolFixed || boolFirst) {
						m1 = Lib.FixedWayMatrix(section, fix);
						m2 = Matrix.Invert(m1);
						if (boolFirst) {
							boolFirst = false;
							// The front cap offset is turned into the first ring's local frame.
							subVtx[mVertexNum-2] = Vector3.TransformCoordinate(subVtx[mVertexNum-2], m2);
						}
					} else {
						m1 = Matrix.Multiply(m1, Lib.ParallelMatrix(prevSection, section));
						m2 = Matrix.Invert(m1);
					}

					width = tubeWidth[j] * lrate + tubeWidth[j+1] * irate;
					if (n != 0) { width *= mTubeSide[(int)((float)n/(float)(localFram-1)*4)-1].Y; }

					for (j2 = 0; j2 < mintTubeV; j2++) {
						vsec = GetSection(mTubeSection, j2, mintTubeV);
						b = Vector3.TransformCoordinate(new Vector3(0, vsec.Y * width, vsec.X * width), m1);
						cp = new Vector3(d.X + b.X, d.Y + b.Y, d.Z+b.Z);
						// The offset for ring vertex ii is index-aligned with the vertex that
						// CreateTube writes at the same position.
						subVtx[ii] = Vector3.Scale(Vector3.TransformCoordinate(Vector3.Subtract(current.V[ii], cp), m2), 1.0f/width);
						ii++;
					}
					prevSection = section;
				}
			}
			// The back cap offset uses the inverse of the last segment ring's matrix, matching
			// CreateTube.
			subVtx[mVertexNum-1] = Vector3.TransformCoordinate(subVtx[mVertexNum-1], m2);

			d = tubeFrame[mintTubeH-1];		// 最終フレーム取得
			width = tubeWidth[mintTubeH-1];
			// For the final ring, fixed mode builds the matrix from the end tangent; otherwise the
			// matrix is carried on from the previous ring.
			if (boolFixed) {
				m1 = Lib.FixedWayMatrix(vsection, fix);
			} else {
				m1 = Matrix.Multiply(m1, Lib.ParallelMatrix(prevSection, vsection));
			}
			m2 = Matrix.Invert(m1);
			for (j2 = 0; j2 < mintTubeV; j2++) {
				vsec = GetSection(mTubeSection, j2, mintTubeV);
				b = Vector3.TransformCoordinate(new Vector3(0, vsec.Y * width, vsec.X * width), m1);
				cp = new Vector3(d.X + b.X, d.Y + b.Y, d.Z+b.Z);
				subVtx[ii] = Vector3.Scale(Vector3.TransformCoordinate(Vector3.Subtract(current.V[ii], cp), m2), 1.0f/width);
				ii++;
			}
		}

		/// <summary>
		/// モーフ拡張された頂点の変形座標を予測セット
		/// </summary>
		/// <param name="Index">Index</param>
		private void MorphExpandSet(int Index) 
		{
			Vector3[] tubeFrame = new Vector3[mintTubeH];
			float[] tubeWidth = new float[mintTubeH];
			Vector3[] addFrame = new Vector3[0];
			short[] face = new short[0];

			// Subtracting 5 makes the loop cover the four frames before Index; for example, Index
			// 10 gives frames 6 to 9.
			Index -=5;
			for(int i = 1; i <= 4; i++) {
				// Each frame's points, widths and offsets are interpolated, and then its vertex
				// array is overwritten in place.
				TransTubeCal(Index + i, ref tubeFrame, ref tubeWidth, ref addFrame, mboolSmooth, mboolFixed, mwayFixed);
				CreateTube(true, ref aryVertex[Index+i].V, ref face, mintTubeH, mintTubeV, tubeFrame, tubeWidth, addFrame, mTubeSide, mTubeSection, mboolSmooth, mboolFixed, mwayFixed);
			}
		}
	}
}
