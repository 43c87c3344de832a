/*
 * Builds and draws the small rock meshes spread over the terrain tiles. RockEffect is created once
 * for a device. It loads the Rock.fx effect and the default rock texture, then precomputes one
 * 42-vertex rock model in three shapes (Size) times four noise variants (Variety), plus four index
 * buffers that draw that model at increasing detail. GenerateRock scans one map's cell grid,
 * groups rock cells into single, thin and wide rocks, and stores each rock's world matrix, colour
 * and normal in mDiaTile[no]. Render walks every loop shift, map and visible tile half, and draws
 * each stored rock through RockEffect with per-rock shader parameters.
 */
using System;
using Direct3D = Microsoft.DirectX.Direct3D;
using DXGeneric = Microsoft.DirectX;
using System.IO;

namespace Planet
{
	/// <summary>
	/// Holds rock placement data for each map and an optional user texture. Drawing and texture
	/// loading go through mCore.RockShader, so that object must exist before InitDeviceObjects,
	/// RockObjectTextureSet or Render is called.
	/// </summary>
	class clsRock
	{
		#region 変数

		clsCore mCore;
		/// <summary>
		/// One entry per map in mCore.Map, at the same index. Each entry holds a TileCount by
		/// TileCount grid of rock lists that GenerateRock fills.
		/// </summary>
		DIAMOND_TILE[] mDiaTile;
		/// <summary>
		/// Texture loaded from mCore.strRockObjectTexture. It stays null while no file name is set.
		/// </summary>
		Direct3D.Texture musrRockTexture;
		#endregion

		#region プロパティー

		/// <summary>
		/// Stores the name after mCore.RemoveDirectory, then reloads the file relative to
		/// mCore.GetDirectoryName. Returns false when opening or creating the texture throws.
		/// </summary>
		public bool RockObjectTextureSet(string value)
		{
			mCore.strRockObjectTexture = mCore.RemoveDirectory(value);

			return RockObjectTextureLoad();
		}
		#endregion
		#region 構造体
		/// <summary>
		/// All rock lists for one map, indexed [column tile, row tile] as GenerateRock writes them.
		/// </summary>
		public struct DIAMOND_TILE {//菱形多角形

            public ROCK_TILE[,] RockTile;
		}
		/// <summary>
		/// Rocks of one tile, split by the triangle of the tile's cell block they sit in. RockLD
		/// takes cells whose local row i is at least the local column j, and RockRU takes the rest.
		/// Both arrays stay null until GenerateRock runs for the map.
		/// </summary>
		public struct ROCK_TILE
		{
			public ROCK_BUFFER[] RockLD;
			public ROCK_BUFFER[] RockRU;
		}
		/// <summary>
		/// One drawable rock. World already holds rotation, placement and tile transform; Render
		/// prefixes the OneUnit scale and appends the loop shift. DepthLose tints Color, and its
		/// Red channel also sets netted-ray strength. Size selects the shape row (0..2) and Variety
		/// the noise column (0..3) of VBuffer.
		/// </summary>
		public struct ROCK_BUFFER
		{
			public DXGeneric.Matrix World;
			public Direct3D.ColorValue Color;
			public DXGeneric.Vector3 Normal;
			public Direct3D.ColorValue DepthLose;
			public int Size;
			public int Variety;
		}
		#endregion
		#region クラス
		/// <summary>
		/// Shader, vertex layout and precomputed rock geometry shared by every map. Render is its
		/// only public drawing entry point.
		/// </summary>
		public class RockEffect
		{
			public Direct3D.Device Device;
            /// <summary>
            /// Pool used for every buffer and the default texture; it is chosen once in the
            /// constructor.
            /// </summary>
            Direct3D.Pool mPoolMode;
			Direct3D.Effect Effect;
			Direct3D.EffectHandle Fogend,Fogrange,RockLightDirection,RockLightDiffuse,LightAmbient,
				RockDiffuse,	RockSurface,NettedRayPow,NettedRayScale,NettedRaySurface,
				worldMatrix,worldViewProjection;
			Direct3D.EffectHandle RockLight;
			Direct3D.VertexDeclaration RockDeclaration;
			/// <summary>
			/// One index buffer per detail level. numVertices counts the leading vertex slots its
			/// indices can reach, because IndexSet numbers vertices cumulatively across levels.
			/// </summary>
			struct DETAIL_LEVEL
			{
				public Direct3D.IndexBuffer IBuffer;
				public int TriangleCount;
				public int numVertices;
			}
			DETAIL_LEVEL[] DetailLevel;
			/// <summary>
			/// Grid indexed [Size, Variety] of 42-vertex buffers. Every detail level's index buffer
			/// works with each of them.
			/// </summary>
			Direct3D.VertexBuffer[,] VBuffer;
            Direct3D.Texture RockTexture;
			/// <summary>
			/// OneUnit uniform scale, recomputed at each Render before any rock is drawn.
			/// </summary>
			DXGeneric.Matrix mtxScale;

			/// <summary>
			/// Number of shapes, which is the first dimension of VBuffer. DetailLevel has totalSize
			/// + 1 entries because it counts detail levels 0..3, not shapes.
			/// </summary>
			const int totalSize = 3;//0：極小菱形体　1：標準菱形体　2：多面体(小)
			public const int totalVariety = 4;//種類

			/// <summary>
			/// Layout written straight into the vertex buffers. The field order Position, Normal,
			/// U, V gives the offsets 0, 12 and 24 used by RockDeclaration, and a 32-byte stride.
			/// </summary>
			struct ROCK_FORMAT
			{
				//FVF_CustomVertexに変更した時は以下のようにデータ領域の計算に注意
				public const int StrideSize = 12 + 12 + 8;
				//((X, 座標, FLOAT-32bit (4-byte) 数
				//((Y, 座標, FLOAT-32bit (4-byte) 数
				//((Z, 座標, FLOAT-32bit (4-byte) 数
				public DXGeneric.Vector3 Position;
				//((U, テクスチャ座標, FLOAT-32bit (4-byte) 数
				//((V, テクスチャ座標, FLOAT-32bit (4-byte) 数
				public DXGeneric.Vector3 Normal;
				public float U;
				public float V;
			}

			//ひな型
			ushort[] SmallL0 = new ushort[]{
				41, 1, 17, 41, 17, 33, 41, 33, 1,
				17, 1, 40, 33, 17, 40, 1, 33, 40
			};
			/// <summary>
			/// Template triangle lists over template ids 0..41, from coarse (SmallL0 has 18
			/// indices, so 6 triangles) to fine (SmallL3). Ids pass through indexTable before
			/// upload, and only SmallL3 is used to build normals.
			/// </summary>
			ushort[] SmallL1 = new ushort[]{
				41, 1, 9, 41, 9, 17, 41, 17, 25, 41, 25, 33, 41, 33, 1,
				9, 1, 40, 17, 9, 40, 25, 17, 40, 33, 25, 40, 1, 33, 40
			};
			ushort[] SmallL2 = new ushort[]{
				41, 4, 12, 41, 12, 20, 41, 20, 28, 41, 28, 36, 41, 36, 4,
				4, 0, 8, 12, 4, 8, 12, 8, 16, 20, 12, 16, 20, 16, 24, 28, 20, 24, 28, 24, 32, 36, 28, 32, 36, 32, 0, 4, 36, 0,
				8, 0, 40, 16, 8, 40, 24, 16, 40, 32, 24, 40, 0, 32, 40
			};
			ushort[] SmallL3 = new ushort[]{
				5, 4, 7, 41, 5, 13, 13, 5, 7, 13, 7, 12, 13, 12, 15, 41, 13, 21, 21, 13, 15, 21, 15, 20, 21, 20, 23, 41, 21, 29, 29, 21, 23, 29, 23, 28, 29, 28, 31, 41, 29, 37, 37, 29, 31, 37, 31, 36, 37, 36, 39, 41, 37, 5, 5, 37, 39, 5, 39, 4,
				1, 0, 3, 4, 1, 6, 6, 1, 3, 6, 3, 8, 7, 4, 6, 9, 6, 8, 7, 6, 9, 12, 7, 9, 9, 8, 11, 12, 9, 14, 14, 9, 11, 14, 11, 16, 15, 12, 14, 17, 14, 16, 15, 14, 17, 20, 15, 17, 17, 16, 19, 20, 17, 22, 22, 17, 19, 22, 19, 24, 23, 20, 22, 25, 22, 24, 23, 22, 25, 28, 23, 25, 25, 24, 27, 28, 25, 30, 30, 25, 27, 30, 27, 32, 31, 28, 30, 33, 30, 32, 31, 30, 33, 36, 31, 33, 33, 32, 35, 36, 33, 38, 38, 33, 35, 38, 35, 0, 39, 36, 38, 1, 38, 0, 39, 38, 1, 4, 39, 1, 3,
				0, 2, 3, 2, 10, 10, 2, 40, 8, 3, 10, 11, 8, 10, 11, 10, 18, 18, 10, 40, 16, 11, 18, 19, 16, 18, 19, 18, 26, 26, 18, 40, 24, 19, 26, 27, 24, 26, 27, 26, 34, 34, 26, 40, 32, 27, 34, 35, 32, 34, 35, 34, 2, 2, 34, 40, 0, 35, 2
			};

			/// <summary>
			/// Builds every GPU resource and all rock geometry, so it runs only once a device
			/// exists.
			/// </summary>
			public RockEffect(Direct3D.Device DXDevice, clsWPFDx WPFDx)
			{
				Device = DXDevice;

                //メモリエリア決定
                if (WPFDx.boolExMode != false) {
                    // When WPFDx.boolExMode is set, buffers use Pool.Default and the default
                    // texture goes through WPFDx.TextureCreateEx; otherwise both use the managed
                    // path.
                    mPoolMode = Direct3D.Pool.Default;
                } else {
                    mPoolMode = Direct3D.Pool.Managed;
                }

				//Shader Effect resource
				System.Reflection.Assembly myExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
				// The effect comes from an embedded resource. The parameter handles below are
				// looked up by name once and reused every frame.
				Effect = Direct3D.Effect.FromStream(Device, myExecutingAssembly.GetManifestResourceStream("Planet.Universe.Rock.fx"), (Direct3D.Include)null, (string)null, Direct3D.ShaderFlags.None, (Direct3D.EffectPool)null);

				//namespace.foldername.filename=file.extension  (folder = directory)

				Fogend = Effect.GetParameter(null, "Fogend");
				Fogrange = Effect.GetParameter(null, "Fogrange");
				RockLightDirection = Effect.GetParameter(null, "RockLightDirection");
				RockLightDiffuse = Effect.GetParameter(null, "RockLightDiffuse");
				LightAmbient = Effect.GetParameter(null, "LightAmbient");
				RockDiffuse = Effect.GetParameter(null, "RockDiffuse");
				RockSurface = Effect.GetParameter(null, "RockSurface");
				NettedRayPow = Effect.GetParameter(null, "NettedRayPow");
				NettedRayScale = Effect.GetParameter(null, "NettedRayScale");
				NettedRaySurface = Effect.GetParameter(null, "NettedRaySurface");
				worldMatrix = Effect.GetParameter(null, "worldMatrix");
				worldViewProjection = Effect.GetParameter(null, "worldViewProjection");
				RockLight = Effect.GetTechnique("RockLight");

				RockDeclaration = new Direct3D.VertexDeclaration(Device, new Direct3D.VertexElement[] {
					new Direct3D.VertexElement(0, 0, Direct3D.DeclarationType.Float3, Direct3D.DeclarationMethod.Default, Direct3D.DeclarationUsage.Position, 0),
					new Direct3D.VertexElement(0, 12, Direct3D.DeclarationType.Float3, Direct3D.DeclarationMethod.Default, Direct3D.DeclarationUsage.Normal, 0),
					new Direct3D.VertexElement(0, 24, Direct3D.DeclarationType.Float2, Direct3D.DeclarationMethod.Default, Direct3D.DeclarationUsage.TextureCoordinate, 0),
					Direct3D.VertexElement.VertexDeclarationEnd
				});

                if (WPFDx.boolExMode != false) {
                    RockTexture = WPFDx.TextureCreateEx(myExecutingAssembly.GetManifestResourceStream("Planet.Texture.Rock.png"));
                } else {
                    RockTexture = new Direct3D.Texture(Device, myExecutingAssembly.GetManifestResourceStream("Planet.Texture.Rock.png"), Direct3D.Usage.AutoGenerateMipMap, mPoolMode);
                }

				// indexTable maps a template id to a compact vertex slot. The value -1 means the
				// id has not been seen yet.
				int index = 0;
				int[] indexTable = new int[42];
				for (int i = 0; i < 42; i++) indexTable[i] = -1;

				DetailLevel = new DETAIL_LEVEL[totalSize + 1];
				for (int i = 0; i <= totalSize; i++) DetailLevel[i] = new DETAIL_LEVEL();

				// Slots are handed out in order of first use. SmallL0 uses ids 41, 1, 17, 33 and
				// 40, which become slots 0..4, so level 0 has 5 vertices. SmallL1 adds ids 9 and
				// 25 as slots 5 and 6, giving 7. Each finer level extends the previous prefix, and
				// SmallL3 reaches all 42 ids.
				IndexSet(ref index, SmallL0, indexTable);
				DetailLevel[0].numVertices = index;

				IndexSet(ref index, SmallL1, indexTable);
				DetailLevel[1].numVertices = index;

				IndexSet(ref index, SmallL2, indexTable);
				DetailLevel[2].numVertices = index;

				IndexSet(ref index, SmallL3, indexTable);
				DetailLevel[3].numVertices = index;

				//円近似の小菱形体用のインデックス
				DetailLevel[0].IBuffer = new Direct3D.IndexBuffer(Device, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * SmallL0.Length, Direct3D.Usage.WriteOnly, mPoolMode, true);
				// Writes each template id translated through indexTable as a 16-bit index.
				// TriangleCount is the template length divided by three, and the same steps repeat
				// for levels 1 to 3.
				DXGeneric.GraphicsStream gsIndices = DetailLevel[0].IBuffer.Lock(0, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * SmallL0.Length, Direct3D.LockFlags.NoSystemLock);
				for (int i = 0; i < SmallL0.Length; i++) gsIndices.Write((ushort)indexTable[SmallL0[i]]);//z
				DetailLevel[0].IBuffer.Unlock();
				DetailLevel[0].TriangleCount = SmallL0.Length / 3;

				DetailLevel[1].IBuffer = new Direct3D.IndexBuffer(Device, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * SmallL1.Length, Direct3D.Usage.WriteOnly, mPoolMode, true);
				gsIndices = DetailLevel[1].IBuffer.Lock(0, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * SmallL1.Length, Direct3D.LockFlags.NoSystemLock);
				for (int i = 0; i < SmallL1.Length; i++) gsIndices.Write((ushort)indexTable[SmallL1[i]]);//z
				DetailLevel[1].IBuffer.Unlock();
				DetailLevel[1].TriangleCount = SmallL1.Length / 3;

				DetailLevel[2].IBuffer = new Direct3D.IndexBuffer(Device, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * SmallL2.Length, Direct3D.Usage.WriteOnly, mPoolMode, true);
				gsIndices = DetailLevel[2].IBuffer.Lock(0, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * SmallL2.Length, Direct3D.LockFlags.NoSystemLock);
				for (int i = 0; i < SmallL2.Length; i++) gsIndices.Write((ushort)indexTable[SmallL2[i]]);//z
				DetailLevel[2].IBuffer.Unlock();
				DetailLevel[2].TriangleCount = SmallL2.Length / 3;

				DetailLevel[3].IBuffer = new Direct3D.IndexBuffer(Device, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * SmallL3.Length, Direct3D.Usage.WriteOnly, mPoolMode, true);
				gsIndices = DetailLevel[3].IBuffer.Lock(0, Microsoft.DirectX.DXHelp.GetTypeSize(typeof(short)) * SmallL3.Length, Direct3D.LockFlags.NoSystemLock);
				for (int i = 0; i < SmallL3.Length; i++) gsIndices.Write((ushort)indexTable[SmallL3[i]]);//z
				DetailLevel[3].IBuffer.Unlock();
				DetailLevel[3].TriangleCount = SmallL3.Length / 3;

				// Twelve buffers of 42 vertices each. Each buffer is filled once, at the end of
				// the variety loop below.
				VBuffer = new Direct3D.VertexBuffer[totalSize, totalVariety];
				for (int i = 0; i < totalSize; i++)
					for (int j = 0; j < totalVariety; j++)
						VBuffer[i, j] = new Direct3D.VertexBuffer(typeof(ROCK_FORMAT), 42, Device,Direct3D.Usage.None, Direct3D.VertexFormats.None, mPoolMode);

				// sv holds the base model with UVs, sv1 its copy reshaped for the current Size,
				// and tsv the final noise-scaled vertices for one Variety.
				ROCK_FORMAT[] sv = new ROCK_FORMAT[42];
				ROCK_FORMAT[] sv1 = new ROCK_FORMAT[42];
				ROCK_FORMAT[] tsv = new ROCK_FORMAT[42];

				// Twenty face matrices. Faces 2, 6 and 4 rotate by -alp about the edges v1-v2,
				// v2-v3 and v3-v1 after a half turn about Y, face 5 is identity, and the other
				// faces up to 9 are products of these. Faces 10..19 apply a half turn about X
				// after faces 0..9.
				DXGeneric.Matrix[] mtxFace = new DXGeneric.Matrix[20];
				DXGeneric.Vector3 v1 = new DXGeneric.Vector3((float)(5), (float)(7.5576132535579284990299983517616), (float)(2.886751345948129));
				DXGeneric.Vector3 v2 = new DXGeneric.Vector3((float)(0), (float)(7.5576132535579284990299983517616), (float)(-5.7735026918962584));
				DXGeneric.Vector3 v3 = new DXGeneric.Vector3((float)(-5), (float)(7.5576132535579284990299983517616), (float)(2.886751345948129));
				double be = 2 / (Math.Sqrt(3) + Math.Sqrt(15));
				// atan(be / sqrt(1 - be²)) equals asin(be), so alp is twice asin(be).
				float alp = (float)(Math.Atan(be / Math.Sqrt(-be * be + 1)) * 2);
				mtxFace[5] = DXGeneric.Matrix.Identity;
				DXGeneric.Matrix m1 = DXGeneric.Matrix.RotationAxis(v1 - v2, -alp);
				DXGeneric.Matrix m2 = DXGeneric.Matrix.RotationY((float)Math.PI);
				mtxFace[2] = m2 * m1;
				m1 = DXGeneric.Matrix.RotationAxis(v2 - v3, -alp);
				m2 = DXGeneric.Matrix.RotationY((float)Math.PI);
				mtxFace[6] = m2 * m1;
				m1 = DXGeneric.Matrix.RotationAxis(v3 - v1, -alp);
				m2 = DXGeneric.Matrix.RotationY((float)Math.PI);
				mtxFace[4] = m2 * m1;
				mtxFace[1] = mtxFace[6] * mtxFace[2];
				mtxFace[3] = mtxFace[4] * mtxFace[2];
				mtxFace[9] = mtxFace[2] * mtxFace[6];
				mtxFace[7] = mtxFace[4] * mtxFace[6];
				mtxFace[0] = mtxFace[4] * mtxFace[1];
				mtxFace[8] = mtxFace[4] * mtxFace[9];
				m2 = DXGeneric.Matrix.RotationX((float)Math.PI);
				mtxFace[14] = mtxFace[5] * m2;
				mtxFace[17] = mtxFace[2] * m2;
				mtxFace[13] = mtxFace[6] * m2;
				mtxFace[15] = mtxFace[4] * m2;
				mtxFace[18] = mtxFace[1] * m2;
				mtxFace[16] = mtxFace[3] * m2;
				mtxFace[10] = mtxFace[9] * m2;
				mtxFace[12] = mtxFace[7] * m2;
				mtxFace[19] = mtxFace[0] * m2;
				mtxFace[11] = mtxFace[8] * m2;
				// cou walks template ids 0..41 in order: ten passes of four vertices, with face i
				// used for three of them and face i+1 for one, then ids 40 and 41 from faces 0 and
				// 3. Each point from Lib.sphereMath.Swelling is transformed and stored at its
				// compacted slot.
				int cou = 0;
				for (int i = 0; i < 20; i += 2)
				{
					sv[indexTable[cou++]].Position = DXGeneric.Vector3.TransformCoordinate(Lib.sphereMath.Swelling(0, 0), mtxFace[i]);
					sv[indexTable[cou++]].Position = DXGeneric.Vector3.TransformCoordinate(Lib.sphereMath.Swelling(0.5f, 1), mtxFace[i + 1]);
					sv[indexTable[cou++]].Position = DXGeneric.Vector3.TransformCoordinate(Lib.sphereMath.Swelling(0, 0.5f), mtxFace[i]);
					sv[indexTable[cou++]].Position = DXGeneric.Vector3.TransformCoordinate(Lib.sphereMath.Swelling(0.5f, 0.5f), mtxFace[i]);
				}
				sv[indexTable[cou++]].Position = DXGeneric.Vector3.TransformCoordinate(Lib.sphereMath.Swelling(0, 1), mtxFace[0]);
				sv[indexTable[cou++]].Position = DXGeneric.Vector3.TransformCoordinate(Lib.sphereMath.Swelling(0, 1), mtxFace[3]);
				for (int i = 0; i < 42; i++)
				{
					// The angle from +Y is folded so both halves share one range, then divided by
					// π, giving u1 in 0..0.5. With Y = 0 and the vertex on +X, u1 is 0.5, so U = 1
					// and V = 0.5. With Y = 1, U = V = 0.5.
					float u1 = (float)Math.Acos(sv[i].Position.Y);
					if (u1 > Math.PI / 2) u1 = (float)(Math.PI - u1);
					u1 = (float)(u1 / Math.PI);
					DXGeneric.Vector3 p1 = DXGeneric.Vector3.Normalize(new DXGeneric.Vector3(sv[i].Position.X, 0, sv[i].Position.Z));
					sv[i].U = p1.X * u1 + 0.5f;
					sv[i].V = p1.Z * u1 + 0.5f;
				}
				// Builds one shape per Size. Case 0 keeps the base model, case 1 stretches it
				// along X, and case 2 flattens and reshapes it.
				for (int j = 0; j < totalSize; j++)
				{
					switch (j)
					{
						case 0:
							for (int i = 0; i < 42; i++) sv1[i] = sv[i];//極小菱形体に変形なし
							break;
						case 1://原点通り端横で分割
							for (int i = 0; i < 42; i++)
							{
								sv1[i] = sv[i];
								// Y and Z grow by 1.25 and are pulled back to length 1 in the Y-Z
								// plane when longer, while X becomes 2X + 1. For example, X = -0.5
								// maps to 0 and X = 0.5 maps to 2.
								DXGeneric.Vector3 tp = new DXGeneric.Vector3(0, sv[i].Position.Y * 1.25f, sv[i].Position.Z * 1.25f);
								if (tp.Length() > 1) tp = DXGeneric.Vector3.Normalize(tp);
								tp.X = sv[i].Position.X * 2 + 1;
								sv1[i].Position = tp;
							}
							break;
						case 2://原点通り先全方向端で分割
							{
								DXGeneric.Matrix rot1 = DXGeneric.Matrix.RotationY((float)(Math.PI / 3));
								DXGeneric.Matrix rot2 = DXGeneric.Matrix.RotationY(-(float)(Math.PI / 3));
								for (int i = 0; i < 42; i++)
								{
									sv1[i] = sv[i];
									// Scales X and Z by 2.1547005 and Y by 2 before the three Z
									// compressions below.
									DXGeneric.Vector3 tp = new DXGeneric.Vector3(sv[i].Position.X * 2.1547005f, sv[i].Position.Y * 2, sv[i].Position.Z * 2.1547005f);
									if (tp.Z > 1)
									{
										// Beyond Z = 1 the excess d is blended toward d / 2 by (d
										// / 1.1547005)². When d = 1.1547005 the blend is full, so
										// Z ends near 1.577.
										float alpha = (tp.Z - 1) / 1.1547005f;
										alpha = (float)Math.Pow(alpha, 2);
										tp.Z = (tp.Z - 1) * (1 - alpha) + (tp.Z - 1) * 0.49999994f * alpha + 1;
									}
									// The same compression runs in frames turned by +60° and -60°
									// about Y, tested on t1.Z > 0. Only an affected vertex is
									// rotated back into tp.
									DXGeneric.Vector3 t1 = DXGeneric.Vector3.TransformNormal(tp, rot1);
									if (t1.Z > 0)
									{
										float alpha = (t1.Z - 1) / 1.1547005f;
										alpha = (float)Math.Pow(alpha, 2);
										t1.Z = (t1.Z - 1) * (1 - alpha) + (t1.Z - 1) * 0.49999994f * alpha + 1;
										tp = DXGeneric.Vector3.TransformNormal(t1, rot2);
									}
									t1 = DXGeneric.Vector3.TransformNormal(tp, rot2);
									if (t1.Z > 0)
									{
										float alpha = (t1.Z - 1) / 1.1547005f;
										alpha = (float)Math.Pow(alpha, 2);
										t1.Z = (t1.Z - 1) * (1 - alpha) + (t1.Z - 1) * 0.49999994f * alpha + 1;
										tp = DXGeneric.Vector3.TransformNormal(t1, rot1);
									}
									if (tp.Y > 0)
									{
										// Positive Y is blended toward Y / 2 by (Y / 2)^4, so Y =
										// 2 becomes 1 while Y = 1 becomes about 0.97.
										float alpha = tp.Y / 2;
										alpha = (float)Math.Pow(alpha, 4);
										tp.Y = tp.Y * (1 - alpha) + tp.Y / 2 * alpha;
									}
									// Moves the shape back by 1.1547005 along Z, then turns it
									// half a turn about Y.
									tp.Z = tp.Z - 1.1547005f;
									tp = DXGeneric.Vector3.TransformNormal(tp, DXGeneric.Matrix.RotationY((float)(Math.PI)));
									sv1[i].Position = tp;
								}
							}
							break;
					}
					// ampst scales the noise coordinates. totalAran is the overall radius factor
					// for each shape.
					float ampst = (float)(4 / Math.PI);
					float totalAran;
					switch (j)
					{
						case 0: totalAran = 0.55f; break;
						case 1: totalAran = 0.525f; break;
						default: totalAran = 0.52f; break;
					}
					for (int k = 0; k < totalVariety; k++)
					{
						// A noise object with the same fixed seed and settings is built for each
						// variety.
						clsNoise noise = new clsNoise(12345678, 2);
						noise.bmX = 3;
						noise.bmY = 3;
						for (int i = 0; i < 42; i++)
						{
							// Noise is sampled at the undeformed position in sv, so the
							// displacement pattern does not depend on the shape.
							DXGeneric.Vector3 Vect = sv[i].Position;
							float longitude = (float)Math.Atan2(Vect.Z, Vect.X);
							float latitude = (float)(Math.Asin(Vect.Y) * 2 / Math.PI);

							// f = 1 - Y² removes the noise where Y = ±1 and gives it full weight
							// where Y = 0.
							float f = 1 - Vect.Y * Vect.Y;
							float h = noise.noise2(longitude * ampst, latitude * ampst) * f;
							tsv[i] = sv1[i];
							// The scale factor is (1 + h / 2) × totalAran. With h = 0.2 and Size 0
							// this gives 1.1 × 0.55 = 0.605.
							tsv[i].Position = DXGeneric.Vector3.Scale(tsv[i].Position, (1 + h * 0.5f) * totalAran);

						}
						// Normals are rebuilt from zero for each variety. Every face normal of
						// SmallL3 is summed into its three vertices and then normalized, so all
						// detail levels share these smooth normals.
						for (int i = 0; i < 42; i++) tsv[i].Normal = new DXGeneric.Vector3(0, 0, 0);
						for (int i = 0; i < SmallL3.Length; i += 3)
						{
							DXGeneric.Vector3 p1 = tsv[indexTable[SmallL3[i]]].Position;
							DXGeneric.Vector3 p2 = tsv[indexTable[SmallL3[i + 1]]].Position;
							DXGeneric.Vector3 p3 = tsv[indexTable[SmallL3[i + 2]]].Position;
							// Cross(p3 - p1, p2 - p1) sets the facing of each normal. Swapping the
							// operands flips the lighting.
							DXGeneric.Vector3 tn = DXGeneric.Vector3.Normalize(DXGeneric.Vector3.Cross(p3 - p1,p2 - p1));
							tsv[indexTable[SmallL3[i]]].Normal += tn;
							tsv[indexTable[SmallL3[i + 1]]].Normal += tn;
							tsv[indexTable[SmallL3[i + 2]]].Normal += tn;
						}
						for (int i = 0; i < 42; i++) tsv[i].Normal.Normalize();
						//Normalは法線ベクトルの正規化
						//法線ベクトルの長さを1に正規化する			
						DXGeneric.GraphicsStream gStream = VBuffer[j, k].Lock(0, 0, Direct3D.LockFlags.NoSystemLock);
						// A lock size of 0 locks the whole buffer, and all 42 vertices are written
						// in slot order.
						gStream.Write(tsv);
						VBuffer[j, k].Unlock();
					}
				}
			}

			/// <summary>
			/// Gives each unseen template id the next slot and advances index. Ids already mapped
			/// keep their slot, so calls must run in level order for the prefix counts to hold.
			/// </summary>
			void IndexSet(ref int index, ushort[] Tile, int[] indexTable)
			{
				for (int i = 0; i < Tile.Length; i++)
				{
					if (indexTable[Tile[i]] == -1)
					{
						indexTable[Tile[i]] = index;
						index++;
					}
				}
			}

			/// <summary>
			/// Uploads light direction with w = 1, fog end, fog range (end minus start) and device
			/// fog colour. The ambient term is sun ambient × ground ambient × light diffuse 0,
			/// component by component.
			/// </summary>
			void LightUpdate(clsCore mCore)
			{
				Effect.SetValue(RockLightDirection, new DXGeneric.Vector4(mCore.LightDir[0].X, mCore.LightDir[0].Y, mCore.LightDir[0].Z, 1));

				Effect.SetValue(Fogend, mCore.Fogend);
				Effect.SetValue(Fogrange, mCore.Fogend - mCore.Fogstart);
				Device.RenderState.FogColor = mCore.FogColor;

				Effect.SetValue(LightAmbient, Direct3D.ColorOperator.Modulate(Direct3D.ColorOperator.Modulate(mCore.SunAmbient, mCore.GroundAmbient), mCore.LightDiffuse[0]));
			}

			/// <summary>
			/// Draws the rocks of every map. DiaTile[k] is paired with mCore.Map[k], and the
			/// clsRock constructor sizes DiaTile from mCore.Map.Length.
			/// </summary>
			public void Render(clsCore mCore, DIAMOND_TILE[] DiaTile, Direct3D.Texture usrRockTexture)
			{
				// An empty file name selects the embedded default texture. Any other name selects
				// the texture passed in by the caller.
				if (mCore.strRockObjectTexture == "") Effect.SetValue(RockSurface, RockTexture);
				else Effect.SetValue(RockSurface, usrRockTexture);
				Effect.SetValue(NettedRaySurface, mCore.NettedRayTexture());
				// The netted-ray texture is scaled inversely to WaveTextureScale; a value of 1
				// gives 0.25.
				Effect.SetValue(NettedRayScale, 0.25f / mCore.WaveTextureScale);

				// Wireframe mode is switched on for the rocks only and set back to Solid after
				// Effect.End.
				if (mCore.boolWireframe) Device.RenderState.FillMode = Direct3D.FillMode.WireFrame;
				LightUpdate(mCore);

				Effect.Technique = RockLight;
				Device.VertexDeclaration = RockDeclaration;
				// The view-projection is set once. Only per-rock values change inside the passes.
				Effect.SetValue(worldViewProjection, mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
				mtxScale = DXGeneric.Matrix.Scaling(mCore.OneUnit, mCore.OneUnit, mCore.OneUnit);
				int passes = Effect.Begin(Direct3D.FX.None);
				for (int j = 0; j < passes; j++)
				{
					Effect.BeginPass(j);

					// Every shift draws the full rock set of every map again, offset by that
					// shift.
					for (int i = 0; i < mCore.loopNum; i++) {
					    for (int k = 0; k < DiaTile.Length; k++) {
				            DrawRock(mCore, ref DiaTile[k], mCore.Map[k], i);
                        }
                    }
				    
					Effect.EndPass();

				}
				Effect.End();

				if (mCore.boolWireframe) Device.RenderState.FillMode = Direct3D.FillMode.Solid;
			}

			/// <summary>
			/// Draws every rock of one map for one loop shift. LD and RU lists are drawn only when
			/// the map flags that tile half as visible.
			/// </summary>
			void DrawRock(clsCore Core, ref DIAMOND_TILE DTile, clsMap Map, int ShiftNo)//岩石
			{
				// The loop shift becomes a translation applied after each rock's own world matrix.
				DXGeneric.Matrix mtxShift = DXGeneric.Matrix.Translation(Core.loopData[ShiftNo].ShiftLatitude);

				for (int j = 0; j < Core.TileCount; j++)
				{
					for (int i = 0; i < Core.TileCount; i++)
					{
						if (Map.GTile[i, j].VisibleLD[ShiftNo] == true)
						{
							for (int k = 0; k < DTile.RockTile[i, j].RockLD.Length; k++)
							{
								// The order is OneUnit scale, then the stored placement, then the
								// shift. Changing this order would scale positions as well as rock
								// size.
								Effect.SetValue(worldMatrix, mtxScale * DTile.RockTile[i, j].RockLD[k].World * mtxShift);
								Effect.SetValue(RockDiffuse, Direct3D.ColorOperator.Modulate(DTile.RockTile[i, j].RockLD[k].Color, DTile.RockTile[i, j].RockLD[k].DepthLose));
								// Per-rock diffuse depends on how the stored ground normal faces
								// the light.
								Effect.SetValue(RockLightDiffuse, PlaceDiffuse(Core, DTile.RockTile[i, j].RockLD[k].Normal));
								NettedRaySet(Core, DTile.RockTile[i, j].RockLD[k].DepthLose.Red);
								// Values set inside an active pass reach the shader only after
								// CommitChanges, so this call must precede every draw.
								Effect.CommitChanges();
								// The detail level comes from the map tile for this shift. Size
								// and Variety come from the rock itself.
								RockRender((int)Map.GTile[i, j].DetailLevel[ShiftNo], DTile.RockTile[i, j].RockLD[k].Size, DTile.RockTile[i, j].RockLD[k].Variety);
							}
						}
						if (Map.GTile[i, j].VisibleRU[ShiftNo] == true)
						{
							for (int k = 0; k < DTile.RockTile[i, j].RockRU.Length; k++)
							{
								Effect.SetValue(worldMatrix, mtxScale * DTile.RockTile[i, j].RockRU[k].World * mtxShift);
								Effect.SetValue(RockDiffuse, Direct3D.ColorOperator.Modulate(DTile.RockTile[i, j].RockRU[k].Color, DTile.RockTile[i, j].RockRU[k].DepthLose));
								Effect.SetValue(RockLightDiffuse, PlaceDiffuse(Core, DTile.RockTile[i, j].RockRU[k].Normal));
								NettedRaySet(Core, DTile.RockTile[i, j].RockRU[k].DepthLose.Red);
								Effect.CommitChanges();
								RockRender((int)Map.GTile[i, j].DetailLevel[ShiftNo], DTile.RockTile[i, j].RockRU[k].Size, DTile.RockTile[i, j].RockRU[k].Variety);
							}
						}
					}
				}
			}

			/// <summary>
			/// Sets NettedRayPow from the global strength and the rock's RayLose. For example,
			/// strength 1, RayLose 0.8 and WaterDepthLose 2 give rayTop 0.5 and pow 0.8. The excess
			/// 0.3 over 0.5 becomes 0.6, so pow ends at 0.8 × 0.4 = 0.32, and it reaches 0 as
			/// RayLose nears 1.
			/// </summary>
			void NettedRaySet(clsCore Core, float RayLose)
			{
				if (Core.NettedRayPow == 0 || RayLose == 1) Effect.SetValue(NettedRayPow, 0f);
				else
				{
					float pow = Core.NettedRayPow * RayLose;
					float rayTop = 1 - 1 / Core.WaterDepthLose;
					// rayTop is kept at 0.01 or more so the later division by 1 - rayTop stays
					// bounded.
					if (rayTop < 0.01) rayTop = 0.01F;
					RayLose -= rayTop;
					if (RayLose > 0)
					{
						RayLose /= 1 - rayTop;
						pow *= 1 - RayLose;
					}
					Effect.SetValue(NettedRayPow, pow);
				}
			}

			/// <summary>
			/// Returns light diffuse 0 scaled by dot(normal, light direction 0).
			/// </summary>
			Direct3D.ColorValue PlaceDiffuse(clsCore mCore, DXGeneric.Vector3 Normal)
			{
				return Direct3D.ColorOperator.Scale(mCore.LightDiffuse[0], DXGeneric.Vector3.Dot(Normal, mCore.LightDir[0]));
			}
			/// <summary>
			/// Binds the shape and variety buffer and the level's indices. Level must be 0..3, Size
			/// 0..2 and Variety 0..3.
			/// </summary>
			void RockRender(int Level, int Size, int Variety)
			{
				Device.SetStreamSource(0, VBuffer[Size, Variety], 0);
				Device.Indices = DetailLevel[Level].IBuffer;
				// Only the first numVertices slots are referenced, as IndexSet guarantees for this
				// level.
				Device.DrawIndexedPrimitives(Direct3D.PrimitiveType.TriangleList, 0, 0, DetailLevel[Level].numVertices, 0, DetailLevel[Level].TriangleCount);
			}
		}
		#endregion

		//*******************************************************************************
		//							岩石
		//*******************************************************************************

		public clsRock(clsCore Core)
		{
			mCore = Core;

			// Creates one rock grid per map. RockLD and RockRU inside stay null until GenerateRock
			// runs for that map.
			mDiaTile = new DIAMOND_TILE[mCore.Map.Length];
			for (int i = 0; i < mDiaTile.Length; i++)
			{
				mDiaTile[i] = new DIAMOND_TILE();
				mDiaTile[i].RockTile = new ROCK_TILE[mCore.TileCount, mCore.TileCount];
			}
		}
		/// <summary>
		/// Returns an empty string on success, or the texture file name followed by a space when
		/// loading fails.
		/// </summary>
		public string InitDeviceObjects()
		{
			string strError = "";
			
			if (RockObjectTextureLoad() == false) strError = mCore.strRockObjectTexture + " ";

			return strError;
		}

		bool RockObjectTextureLoad()
		{
			// Frees any earlier user texture first, so each reload replaces it.
			if (musrRockTexture != null) { musrRockTexture.Dispose(); musrRockTexture = null; }

			if (mCore.strRockObjectTexture != "")
			{
				try
				{
					// Opens the file relative to mCore.GetDirectoryName and creates a managed-pool
					// texture with mipmaps on the RockShader device.
					System.IO.Stream mgTexture = File.Open(Path.Combine(mCore.GetDirectoryName, mCore.strRockObjectTexture), FileMode.Open);

					//岩石用のテクスチャファイルロード
					musrRockTexture = new Direct3D.Texture(mCore.RockShader.Device, mgTexture, Direct3D.Usage.AutoGenerateMipMap, Direct3D.Pool.Managed);
					mgTexture.Close();

					return true;
				}
				catch
				{
					// Any failure returns false and leaves musrRockTexture null.
					return false;
				}
			}
			// An empty name counts as success with no user texture.
			return true;
		}

		public void Dispose()
		{
			if (musrRockTexture != null)musrRockTexture.Dispose();
		}

		public void Render()
		{
			// Forwards this object's rock data and user texture to the shared RockEffect.
			mCore.RockShader.Render(mCore, mDiaTile, musrRockTexture);
		}

		#region 岩石発生器
		/// <summary>
		/// Rebuilds the rocks of map no in five passes over its FaceWidth × FaceWidth cell grid,
		/// which is organized as TileCount² tiles of conTileVerts² cells. The passes mark rock
		/// cells, merge them into wide rocks, merge them into thin rocks, keep the leftovers as
		/// single rocks, and finally build the buffers. Position and Normal are indexed [x, y] like
		/// the grid.
		/// </summary>
		public void GenerateRock(int no, DXGeneric.Vector3[,] Position, DXGeneric.Vector3[,] Normal)
		{
			clsMap.cellData mcell;
			// RockKind codes: 0 means no rock or a cell merged into a neighbour, 1 a single rock,
			// 2..7 a thin rock with direction kind - 2, and 8..13 a wide rock with direction kind
			// - 8.
			int[,] RockKind = new int[mCore.FaceWidth, mCore.FaceWidth];
			float[,] GroundRock = new float[mCore.FaceWidth, mCore.FaceWidth];
			float[,] AngleA = new float[mCore.FaceWidth, mCore.FaceWidth];
			float[,] AngleB = new float[mCore.FaceWidth, mCore.FaceWidth];
			// Count the rocks per tile half so that pass five can size each array exactly.
			int[,] CountLD = new int[mCore.TileCount, mCore.TileCount];
			int[,] CountRU = new int[mCore.TileCount, mCore.TileCount];

			float S0 = 0;
			float G1 = 0;
			float G2 = 0;
			float grdRockH1;//岩石の形状に影響する高さ(地面)

			//大きい岩石の元を選択
			for (int ti = 0; ti < mCore.TileCount; ti++)
			{
				int dy = ti * clsCore.conTileVerts;
				for (int tj = 0; tj < mCore.TileCount; tj++)
				{
					int dx = tj * clsCore.conTileVerts;
					for (int i = 0; i < clsCore.conTileVerts; i++)
					{
						for (int j = 0; j < clsCore.conTileVerts; j++)
						{
							mcell = mCore.Map[no].ConnectCell(j + dx, i + dy);
							if (mcell.grdRock > 0)
							{
								// GroundRock keeps the rock height minus half a unit. The wide
								// pass uses it as its threshold, and the thin pass only tests it
								// for a positive value.
								GroundRock[j + dx, i + dy] = mcell.grdRock * mCore.GroundHeight - mCore.OneUnit * 0.5F;
								RockKind[j + dx, i + dy] = 1;
							}
						}
					}
				}
			}
			//幅広い岩石
			grdRockH1 = mCore.OneUnit * 3 / 2 / mCore.GroundHeight;
			// Wide rocks: a candidate must satisfy grdRock × GroundHeight > OneUnit, and both
			// neighbours in the chosen direction must still be single rocks.
			for (int ti = 0; ti < mCore.TileCount; ti++)
			{
				int dy = ti * clsCore.conTileVerts;
				for (int tj = 0; tj < mCore.TileCount; tj++)
				{
					int dx = tj * clsCore.conTileVerts;
					for (int i = 0; i < clsCore.conTileVerts; i++)
					{
						for (int j = 0; j < clsCore.conTileVerts; j++)
						{
							if (RockKind[j + dx, i + dy] == 1 && GroundRock[j + dx, i + dy] > mCore.OneUnit * 0.5F)
							{
								// The direction comes from rnd256, indexed only by the cell's
								// local position i * 8 + j within its tile.
								int Direction = mCore.rnd256(i * 8 + j) % 6;
								bool RockRouteCheck = false;
								switch (Direction)
								{
									case 0://上２マス
										// checkRockKind returns 0 outside the grid, so a cell on
										// the edge never merges past it. Merged neighbours are set
										// to 0 and are never counted.
										if (checkRockKind(j + dx, i + dy - 1, RockKind) == 1 && checkRockKind(j + dx - 1, i + dy - 1, RockKind) == 1)
										{
											RockKind[j + dx, i + dy - 1] = 0;
											RockKind[j + dx - 1, i + dy - 1] = 0;

											G1 = mCore.Map[no].ConnectCell(j + dx, i + dy - 1).GroundRockSet(grdRockH1);
											G2 = mCore.Map[no].ConnectCell(j + dx - 1, i + dy - 1).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 1://右上２マス
										if (checkRockKind(j + dx + 1, i + dy, RockKind) == 1 && checkRockKind(j + dx, i + dy - 1, RockKind) == 1)
										{
											RockKind[j + dx + 1, i + dy] = 0;
											RockKind[j + dx, i + dy - 1] = 0;

											G1 = mCore.Map[no].ConnectCell(j + dx + 1, i + dy).GroundRockSet(grdRockH1);
											G2 = mCore.Map[no].ConnectCell(j + dx, i + dy - 1).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 2://右下２マス
										if (checkRockKind(j + dx + 1, i + dy + 1, RockKind) == 1 && checkRockKind(j + dx + 1, i + dy, RockKind) == 1)
										{
											RockKind[j + dx + 1, i + dy + 1] = 0;
											RockKind[j + dx + 1, i + dy] = 0;

											G1 = mCore.Map[no].ConnectCell(j + dx + 1, i + dy + 1).GroundRockSet(grdRockH1);
											G2 = mCore.Map[no].ConnectCell(j + dx + 1, i + dy).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 3://下２マス
										if (checkRockKind(j + dx, i + dy + 1, RockKind) == 1 && checkRockKind(j + dx + 1, i + dy + 1, RockKind) == 1)
										{
											RockKind[j + dx, i + dy + 1] = 0;
											RockKind[j + dx + 1, i + dy + 1] = 0;

											G1 = mCore.Map[no].ConnectCell(j + dx, i + dy + 1).GroundRockSet(grdRockH1);
											G2 = mCore.Map[no].ConnectCell(j + dx + 1, i + dy + 1).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 4://左下２マス
										if (checkRockKind(j + dx - 1, i + dy, RockKind) == 1 && checkRockKind(j + dx, i + dy + 1, RockKind) == 1)
										{
											RockKind[j + dx - 1, i + dy] = 0;
											RockKind[j + dx, i + dy + 1] = 0;

											G1 = mCore.Map[no].ConnectCell(j + dx - 1, i + dy).GroundRockSet(grdRockH1);
											G2 = mCore.Map[no].ConnectCell(j + dx, i + dy + 1).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 5://左上２マス
										if (checkRockKind(j + dx - 1, i + dy - 1, RockKind) == 1 && checkRockKind(j + dx - 1, i + dy, RockKind) == 1)
										{
											RockKind[j + dx - 1, i + dy - 1] = 0;
											RockKind[j + dx - 1, i + dy] = 0;

											G1 = mCore.Map[no].ConnectCell(j + dx - 1, i + dy - 1).GroundRockSet(grdRockH1);
											G2 = mCore.Map[no].ConnectCell(j + dx - 1, i + dy).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
								}
								if (RockRouteCheck == true)
								{
									S0 = mCore.Map[no].ConnectCell(j + dx, i + dy).GroundRockSet(grdRockH1);
									// The tilt toward each neighbour is atan(height difference /
									// OneUnit). A neighbour one unit higher gives atan(1) = π/4.
									AngleA[j + dx, i + dy] = (float)Math.Atan((G1 - S0) / mCore.OneUnit);
									AngleB[j + dx, i + dy] = (float)Math.Atan((G2 - S0) / mCore.OneUnit);
									// Cells above the grid diagonal (global x > y) turn their
									// direction three steps, or 180°. Pass five places these cells
									// with mtxTile(false) and mirrored indices.
									if (j + dx > i + dy) Direction = (Direction + 3) % 6;
									// The LD/RU split tests the local i >= j, the same test pass
									// five uses when filling, so counts and fills match. Both
									// branches store the same kind.
									if (i >= j)
									{
										RockKind[j + dx, i + dy] = Direction + 8;
										CountLD[tj, ti]++;
									}
									else
									{
										RockKind[j + dx, i + dy] = Direction + 8;
										CountRU[tj, ti]++;
									}
								}
							}
						}
					}
				}
			}
			//細い岩石
			grdRockH1 = mCore.OneUnit / mCore.GroundHeight;
			// Thin rocks: any remaining single rock with positive GroundRock merges with one free
			// neighbour and keeps a single tilt in AngleA.
			for (int ti = 0; ti < mCore.TileCount; ti++)
			{
				int dy = ti * clsCore.conTileVerts;
				for (int tj = 0; tj < mCore.TileCount; tj++)
				{
					int dx = tj * clsCore.conTileVerts;
					for (int i = 0; i < clsCore.conTileVerts; i++)
					{
						for (int j = 0; j < clsCore.conTileVerts; j++)
						{
							if (RockKind[j + dx, i + dy] == 1 && GroundRock[j + dx, i + dy] > 0)
							{
								int Direction = mCore.rnd256(i * 8 + j) % 6;
								bool RockRouteCheck = false;
								switch (Direction)
								{
									case 0://上
										if (checkRockKind(j + dx + 1, i + dy, RockKind) == 1)
										{
											RockKind[j + dx + 1, i + dy] = 0;
											G1 = mCore.Map[no].ConnectCell(j + dx + 1, i + dy).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 1://右上
										if (checkRockKind(j + dx + 1, i + dy + 1, RockKind) == 1)
										{
											RockKind[j + dx + 1, i + dy + 1] = 0;
											G1 = mCore.Map[no].ConnectCell(j + dx + 1, i + dy + 1).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 2://右下
										if (checkRockKind(j + dx, i + dy + 1, RockKind) == 1)
										{
											RockKind[j + dx, i + dy + 1] = 0;
											G1 = mCore.Map[no].ConnectCell(j + dx, i + dy + 1).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 3://下
										if (checkRockKind(j + dx - 1, i + dy, RockKind) == 1)
										{
											RockKind[j + dx - 1, i + dy] = 0;
											G1 = mCore.Map[no].ConnectCell(j + dx - 1, i + dy).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 4://左下
										if (checkRockKind(j + dx - 1, i + dy - 1, RockKind) == 1)
										{
											RockKind[j + dx - 1, i + dy - 1] = 0;
											G1 = mCore.Map[no].ConnectCell(j + dx - 1, i + dy - 1).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
									case 5://左上
										if (checkRockKind(j + dx, i + dy - 1, RockKind) == 1)
										{
											RockKind[j + dx, i + dy - 1] = 0;
											G1 = mCore.Map[no].ConnectCell(j + dx, i + dy - 1).GroundRockSet(grdRockH1);
											RockRouteCheck = true;
										}
										break;
								}
								if (RockRouteCheck == true)
								{
									S0 = mCore.Map[no].ConnectCell(j + dx, i + dy).GroundRockSet(grdRockH1);
									AngleA[j + dx, i + dy] = (float)Math.Atan((G1 - S0) / mCore.OneUnit);
									if (j + dx > i + dy) Direction = (Direction + 3) % 6;
									if (i >= j)
									{
										RockKind[j + dx, i + dy] = Direction + 2;
										CountLD[tj, ti]++;
									}
									else
									{
										RockKind[j + dx, i + dy] = Direction + 2;
										CountRU[tj, ti]++;
									}
								}
							}
						}
					}
				}
			}
			//極小菱形体擬　―　たまに大きな細岩石を作る
			for (int ti = 0; ti < mCore.TileCount; ti++)
			{
				int dy = ti * clsCore.conTileVerts;
				for (int tj = 0; tj < mCore.TileCount; tj++)
				{
					int dx = tj * clsCore.conTileVerts;
					for (int i = 0; i < clsCore.conTileVerts; i++)
					{
						for (int j = 0; j < clsCore.conTileVerts; j++)
						{
							if (RockKind[j + dx, i + dy] == 1)
							{
								// Every cell still marked 1 stays a single rock. It is registered
								// with GroundRockSet and counted once.
								mCore.Map[no].ConnectCell(j + dx, i + dy).GroundRockSet(grdRockH1);
								if (i >= j) CountLD[tj, ti]++;
								else CountRU[tj, ti]++;
							}
						}
					}
				}
			}

			// mw is reassigned for every rock before use, so the identity value here is never
			// drawn.
			DXGeneric.Matrix mw = DXGeneric.Matrix.Identity;

			for (int ti = 0; ti < mCore.TileCount; ti++)
			{
				int dy = ti * clsCore.conTileVerts;
				for (int tj = 0; tj < mCore.TileCount; tj++)
				{
					// Arrays are always allocated, even when empty, so Render can loop over them
					// after this call.
					mDiaTile[no].RockTile[tj, ti].RockLD = new ROCK_BUFFER[CountLD[tj, ti]];
					mDiaTile[no].RockTile[tj, ti].RockRU = new ROCK_BUFFER[CountRU[tj, ti]];
					if (CountLD[tj, ti] != 0 || CountRU[tj, ti] != 0)
					{
						int dx = tj * clsCore.conTileVerts;
						// couLD and couRU fill the arrays in the same cell order as the counting
						// passes, reaching exactly CountLD and CountRU.
						int couLD = 0;
						int couRU = 0;
						for (int i = 0; i < clsCore.conTileVerts; i++)
						{
							for (int j = 0; j < clsCore.conTileVerts; j++)
							{
								mcell = mCore.Map[no].ConnectCell(j + dx, i + dy);
								if (RockKind[j + dx, i + dy] != 0)
								{
									DXGeneric.Matrix mtxTile = DXGeneric.Matrix.Identity;
									DXGeneric.Matrix mtxSwelling = DXGeneric.Matrix.Identity;
									DXGeneric.Vector3 RockPosition = new DXGeneric.Vector3(0, 0, 0);
									float ScaleRock;
									if (RockKind[j + dx, i + dy] == 1)
									{
										// Single rocks scale from S0 toward 1 by a random alpha.
										// For example, S0 = 0.4 and alpha = 0.5 give 0.4 + 0.5 ×
										// 0.6 = 0.7.
										S0 = mcell.grdRock * mCore.GroundHeight / mCore.OneUnit;
										float alpha = (mCore.rnd256(i * 8 + j) / 320f) + 0.2f;
										ScaleRock = (S0 + alpha * (1 - S0));
									}
									else ScaleRock = 1;
									// The rock centre sits half a scaled unit below the rock
									// height, so larger rocks sink deeper.
									grdRockH1 = mcell.grdRock * mCore.GroundHeight - mCore.OneUnit * 0.5F * ScaleRock;
									if (mCore.boolSphere)//球体
									{
										// On a sphere, cells above the diagonal read the swelling
										// matrix and offset at the mirrored index (FaceWidth - x,
										// FaceWidth - y).
										if (j + dx > i + dy)
										{
											mtxTile = mCore.Map[no].mtxTile(false);
											mtxSwelling = mCore.matSwelling[mCore.FaceWidth - (j + dx), mCore.FaceWidth - (i + dy)];
											RockPosition = (Position[j + dx, i + dy] + mCore.getSwelling(mCore.FaceWidth - (j + dx), mCore.FaceWidth - (i + dy)) * grdRockH1);
										}
										else
										{
											mtxTile = mCore.Map[no].mtxTile(true);
											mtxSwelling = mCore.matSwelling[j + dx, i + dy];
											RockPosition = (Position[j + dx, i + dy] + mCore.getSwelling(j + dx, i + dy) * grdRockH1);
										}
									}
									else//平面体
									{
										if (j + dx > i + dy) mtxTile = mCore.Map[no].mtxTile(false);
										else mtxTile = mCore.Map[no].mtxTile(true);
										// On a flat map the height is added straight to Y, and no
										// swelling matrix is used.
										RockPosition = Position[j + dx, i + dy];
										RockPosition.Y += grdRockH1;
									}
									switch (RockKind[j + dx, i + dy])
									{
										case 1:
											{
												// The horizontal jitter is (rnd / 128 - 1) ×
												// OneUnit, shrunk by the ground normal's Y and by
												// the rock's scale.
												float OffsetScale = mcell.GroundNormal.Y * ScaleRock;
												mw = DXGeneric.Matrix.RotationYawPitchRoll(mCore.rnd256(i * 8 + j) / 40F, mCore.rnd256(i + j * 8) / 40F, 0) * DXGeneric.Matrix.Scaling(ScaleRock, ScaleRock, ScaleRock) * DXGeneric.Matrix.Translation((mCore.rnd256(i * 8 + j) / 128F - 1) * mCore.OneUnit * OffsetScale,0, (mCore.rnd256(i + j * 8) / 128F - 1) * mCore.OneUnit * OffsetScale);

												if (i >= j) mDiaTile[no].RockTile[tj, ti].RockLD[couLD].Size = 0;
												else mDiaTile[no].RockTile[tj, ti].RockRU[couRU].Size = 0;
											}
											break;
										case 2:
										case 3:
										case 4:
										case 5:
										case 6:
										case 7:
											// Thin rock: a random roll about X, a tilt by AngleA
											// about Z that lifts the +X-stretched Size 1 shape
											// toward its neighbour, then a yaw of 60° per
											// direction step.
											mw = DXGeneric.Matrix.RotationX(mCore.rnd256(i * 8 + j) / 40F) * DXGeneric.Matrix.RotationZ(AngleA[j + dx, i + dy]) * DXGeneric.Matrix.RotationY((RockKind[j + dx, i + dy] - 2) * (float)Math.PI / 3);
											if (i >= j) mDiaTile[no].RockTile[tj, ti].RockLD[couLD].Size = 1;
											else mDiaTile[no].RockTile[tj, ti].RockRU[couRU].Size = 1;
											break;
										case 8:
										case 9:
										case 10:
										case 11:
										case 12:
										case 13:
											// Wide rock: tilts by AngleA and -AngleB about two
											// horizontal axes 60° apart, then a yaw of 60° per
											// direction step, using the Size 2 shape.
											mw = DXGeneric.Matrix.RotationAxis(new DXGeneric.Vector3(-0.5F, 0, (float)Math.Sqrt(3) / 2), AngleA[j + dx, i + dy]) * DXGeneric.Matrix.RotationAxis(new DXGeneric.Vector3(0.5F, 0, (float)Math.Sqrt(3) / 2), -AngleB[j + dx, i + dy]) * DXGeneric.Matrix.RotationY((RockKind[j + dx, i + dy] - 8) * (float)Math.PI / 3);
											if (i >= j) mDiaTile[no].RockTile[tj, ti].RockLD[couLD].Size = 2;
											else mDiaTile[no].RockTile[tj, ti].RockRU[couRU].Size = 2;
											break;
									}
									if (i >= j)
									{
										// The rock's own rotation is applied first, then swelling,
										// then the move to its position, and last the tile
										// transform.
										mDiaTile[no].RockTile[tj, ti].RockLD[couLD].World = mw * (mtxSwelling) * DXGeneric.Matrix.Translation(RockPosition) * (mtxTile);
										mDiaTile[no].RockTile[tj, ti].RockLD[couLD].Color = mcell.StoneColor;
										// DepthLose is derived from the water height minus the
										// rock height at the cell.
										mDiaTile[no].RockTile[tj, ti].RockLD[couLD].DepthLose = mCore.DepthLoseColor(mcell.WaterHeight - mcell.GroundRockHeight);
										mDiaTile[no].RockTile[tj, ti].RockLD[couLD].Normal = DXGeneric.Vector3.TransformNormal(Normal[j + dx, i + dy], mtxTile);
										// Variety is the same rnd256 value modulo the four
										// variants.
										mDiaTile[no].RockTile[tj, ti].RockLD[couLD].Variety = mCore.rnd256(i * 8 + j) % RockEffect.totalVariety;
										couLD++;
									}
									else
									{
										mDiaTile[no].RockTile[tj, ti].RockRU[couRU].World = mw * (mtxSwelling) * DXGeneric.Matrix.Translation(RockPosition) * (mtxTile);
										mDiaTile[no].RockTile[tj, ti].RockRU[couRU].Color = mcell.StoneColor;
										mDiaTile[no].RockTile[tj, ti].RockRU[couRU].DepthLose = mCore.DepthLoseColor(mcell.WaterHeight - mcell.GroundRockHeight);
										mDiaTile[no].RockTile[tj, ti].RockRU[couRU].Normal = DXGeneric.Vector3.TransformNormal(Normal[j + dx, i + dy], mtxTile);
										mDiaTile[no].RockTile[tj, ti].RockRU[couRU].Variety = mCore.rnd256(i * 8 + j) % RockEffect.totalVariety;
										couRU++;
									}
								}
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Reads RockKind and returns 0 for any coordinate outside the grid, which blocks merges
		/// across the edge.
		/// </summary>
		int checkRockKind(int x, int y, int[,] RockKind)
		{
			if (x < 0 || x >= mCore.FaceWidth || y < 0 || y >= mCore.FaceWidth) return 0;
			else return RockKind[x, y];
		}
		#endregion
	}
}
