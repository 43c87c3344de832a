/*
 * Builds and draws the water surface of a planet that is either a sphere or a flat plane, split
 * into map faces made of triangular tile halves. The nested WaterEffect owns the shader, the
 * vertex declaration and 60 animated surface textures. It picks a technique from the core flags
 * and draws each visible tile either as an indexed patch at its detail level or, at level 0, as
 * corner triangles gathered into one scratch buffer. The outer class keeps one DIAMOND_TILE per
 * map face, and InitDeviceObjects must create its vertex buffers before GenerateTiles, Render or
 * Dispose use them. GenerateTiles turns map cell data into positions, normals, tangent frames and
 * stream values, while FrameMove advances animation and stores per-tile visibility and detail
 * level in Map.WTile for Render to read. Buffer writes and rendering share LockObject.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet
{
	/// <summary>
	/// Owns the per-face tile buffers built from mCore.Map cell data and hands them to
	/// mCore.WaterShader for drawing.
	/// </summary>
	internal class clsWater
	{
		/// <summary>
		/// Shader side of the water; clsWater reaches it through mCore.WaterShader, and its Device
		/// field is also the device clsWater.InitDeviceObjects creates buffers on.
		/// </summary>
		public class WaterEffect
		{
			public Device Device = null; // レンダリングに使用 Direct3Dデバイスオブジェクト

			/// <summary>
			/// Scratch list of level-0 corner vertices, three per triangle, filled by each
			/// DrawTerrain call and then copied into that face's L0Buffer; it only grows, to the
			/// size Render computes.
			/// </summary>
			private TRIANGLE_FORMAT[] mL0Frame = new TRIANGLE_FORMAT[0];
			/// <summary>
			/// Number of valid entries in mL0Frame; reset to zero at the start of each DrawTerrain
			/// call.
			/// </summary>
			private int mL0Count = 0;

			/// <summary>
			/// Vertex layout written into every water vertex buffer; the field order must match the
			/// declaration built in the constructor.
			/// </summary>
			public struct TRIANGLE_FORMAT
			{
				/// <summary>
				/// Five Vector3 fields of 12 bytes plus one Vector2 of 8 bytes: 5*12+8 = 68,
				/// matching the declaration offsets 0, 12, 24, 36, 48 and 60.
				/// </summary>
				public const int StrideSize = 68;
				public Vector3 Position;
				public Vector3 Normal;
				/// <summary>
				/// Tangent frame written by TangentSpace or TangentSpaceFlat; the Normal field
				/// above holds the cell's ground normal instead.
				/// </summary>
				public Vector3 TBNNormal;
				public Vector3 TBNTangent;
				public Vector3 TBNBiNormal;
				/// <summary>
				/// X is stream speed (length of watStream times StreamScale) and Y is 1 -
				/// watDepth/WaterClarity clamped at 0; both are set in GenerateTiles.
				/// </summary>
				public Vector2 Stream;
			}

			private Effect Effect = null; // レンダリングに使用 Effectオブジェクト

			//パイプラインパラメータ
			private EffectHandle
				Fogend, Fogrange,                                // フォグの終了点 / 換算値
				LightDirection, LightDiffuse, LightAmbient,      // ライトの方向 / 拡散光 / 環境光
				WaterDiffuse, WaterFrothColor,                   // 水の拡散光カラー / 水際の波しぶき色
				WaterTransparency, WaterShininess,               // 水の透明度 / 鏡面反射の鋭さ
				WaveTextureScale,      // テクスチャスケール
				StripeWaveSizeValue,   // 水の流れの大きさ設定値
				StripeWaveSpeed,       // 水の流れの速度
				WaterSurface,     // 水面のテクスチャ
				WaveMinimum,           // 波最小値
				WaterSpecularReflect,  //水面鏡面反射
				CameraPosition,   // 視点の位置
				worldMatrix, worldViewProjection;  // ワールドマトリックス / ワールド＊ビュー＊プロジェクションマトリックス

			//テクニック
			private EffectHandle WaterStripe,           // 水の流れる技巧
			Water,                 // 水の技巧
			WaterMapMode,     // 地図モードの水の技巧
			UnderWaterStripe,         // 水中の水の流れる技巧
			UnderWater,         // 水中の水の技巧
			WaterWire;			   // 水面のワイヤーフレームの技巧

			//頂点宣言パイプライン
			private VertexDeclaration WaterDeclaration;
			/// <summary>
			/// Animation frames Wave000 to Wave059, chosen by SetWaterSurface.
			/// </summary>
			private Texture[] mWaterTexture = new Texture[60];

			// --- 初期化 --- //
			public WaterEffect(Device DXDevice, clsWPFDx WPFDx)
			{
				//Direct3Dデバイスオブジェクトの作成
				this.Device = DXDevice; //デバイスを渡す

				Assembly assemb = System.Reflection.Assembly.GetExecutingAssembly();

				//Effectオブジェクト作成
				this.Effect = Effect.FromStream(Device, assemb.GetManifestResourceStream("Planet.Universe.Water.fx"), null, null, ShaderFlags.None, null);

				//各種ハンドル取得
				this.Fogend = this.Effect.GetParameter(null, "Fogend");
				this.Fogrange = this.Effect.GetParameter(null, "Fogrange");

				this.LightDirection = this.Effect.GetParameter(null, "LightDirection");
				this.LightDiffuse = this.Effect.GetParameter(null, "LightDiffuse");
				this.LightAmbient = this.Effect.GetParameter(null, "LightAmbient");

				this.WaterDiffuse = this.Effect.GetParameter(null, "WaterDiffuse");
				this.WaterFrothColor = this.Effect.GetParameter(null, "WaterFrothColor");
				this.WaterTransparency = this.Effect.GetParameter(null, "WaterTransparency");
				this.WaterShininess = this.Effect.GetParameter(null, "WaterShininess");
				this.WaterSpecularReflect = this.Effect.GetParameter(null, "WaterSpecularReflect");

				this.WaveTextureScale = this.Effect.GetParameter(null, "WaveTextureScale");
				this.StripeWaveSizeValue = this.Effect.GetParameter(null, "StripeWaveSize");
				this.StripeWaveSpeed = this.Effect.GetParameter(null, "StripeWaveSpeed");

				this.WaterSurface = this.Effect.GetParameter(null, "WaterSurface");
				this.WaveMinimum = this.Effect.GetParameter(null, "WaveMinimum");

				this.CameraPosition = this.Effect.GetParameter(null, "CameraPosition");
				this.worldMatrix= this.Effect.GetParameter(null, "worldMatrix");
				this.worldViewProjection = this.Effect.GetParameter(null, "worldViewProjection");

				this.WaterStripe = this.Effect.GetTechnique("WaterStripe");
				this.Water = this.Effect.GetTechnique("Water");
				this.WaterMapMode = this.Effect.GetTechnique("WaterMapMode");
				this.UnderWaterStripe = this.Effect.GetTechnique("UnderWaterStripe");
				this.UnderWater = this.Effect.GetTechnique("UnderWater");
				this.WaterWire = this.Effect.GetTechnique("WaterWire");

				//頂点宣言作成
				VertexElement[] elems = new VertexElement[]
				{
					new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
					new VertexElement(0, (1*3*sizeof(float)), DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
					new VertexElement(0, (2*3*sizeof(float)), DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 1),
					new VertexElement(0, (3*3*sizeof(float)), DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Tangent, 1),
					new VertexElement(0, (4*3*sizeof(float)), DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.BiNormal, 1),
					new VertexElement(0, (5*3*sizeof(float)), DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
					VertexElement.VertexDeclarationEnd
				};
				// Offsets step by three floats (12 bytes). The second normal uses usage index 1,
				// distinct from the index-0 Normal, and tangent and binormal also use index 1.
				WaterDeclaration = new VertexDeclaration(Device, elems);

				//水テクスチャー作成
				if (WPFDx.boolExMode)
				{
					// With boolExMode the frames go through WPFDx.TextureCreateEx instead of
					// TextureLoader; both read the same resource names, formatted with three
					// digits, so i = 7 gives Wave007.dds.
					for (int i = 0; i < 60; i++)
					{
						mWaterTexture[i] = WPFDx.TextureCreateEx(assemb.GetManifestResourceStream(String.Format("Planet.Texture.Water.Wave{0:000}.dds", i)));
					}
				}
				else
				{
					for (int i = 0; i < 60; i++)
					{
						mWaterTexture[i] = TextureLoader.FromStream(Device, assemb.GetManifestResourceStream(String.Format("Planet.Texture.Water.Wave{0:000}.dds", i)));
					}
				}
			}

			/// <summary>
			/// The frame index is (int)(WaveTime*60), so 0.5 gives frame 30; WaveTime must stay in
			/// [0, 1), because 1.0 would give index 60, past the 60-entry array.
			/// </summary>
			public void SetWaterSurface(float WaveTime)
			{
				//水面のアニメーション
				Effect.SetValue(WaterSurface, mWaterTexture[(int)(WaveTime * 60)]);
			}

			/// <summary>
			/// Receives the phase kept by clsWater.FrameMove, which wraps it into [0, 2π).
			/// </summary>
			public void SetStripeWaveSpeed(float StripeWaveTime)
			{
				//流れのアニメーション
				Effect.SetValue(StripeWaveSpeed, StripeWaveTime);
			}

			/// <summary>
			/// Copies material settings from the core into shader parameters before each draw,
			/// converting several of them on the way.
			/// </summary>
			private void SetValue(clsCore mCore)
			{
				//設定値の転送
				Effect.SetValue(WaterDiffuse, mCore.WaterColor);
				Effect.SetValue(WaterTransparency, mCore.WaterTransparency);
				// Shininess is scaled by 128, rounded by Convert.ToInt32 (to even at .5), then
				// doubled: 0.5 becomes 64 and is sent as 128.
				Effect.SetValue(WaterShininess, Convert.ToInt32(mCore.WaterShininess * 128) * 2);
				Effect.SetValue(WaterSpecularReflect, mCore.WaterSpecularReflect);
				// Inverse scale: a core value of 0.5 gives 0.05/0.5 = 0.1, and a zero core value
				// gives float infinity.
				Effect.SetValue(WaveTextureScale, 0.05f / mCore.WaveTextureScale);
				// Also inverted: a StripeWaveSize of 50 gives 250/50 = 5.
				Effect.SetValue(StripeWaveSizeValue, 250.0f / mCore.StripeWaveSize);
				Effect.SetValue(WaterFrothColor, mCore.WaterFrothColor);
				Effect.SetValue(WaveMinimum, mCore.WaveMinimum);
			}

			//太陽の設定をシェーダプログラムに渡す
			private unsafe void LightUpdate(clsCore mCore)
			{
				// Sets light direction, light colours and fog for the shader. fixed pins the
				// LightDir and LightDiffuse arrays, and each upload covers three elements (sizeof
				// times 3 bytes), so both arrays must hold at least three entries.
				fixed (Vector3* pLightDir = mCore.LightDir)
				{
					fixed (ColorValue* pLightDiffuse = mCore.LightDiffuse)
					{
						Effect.SetValue(LightDirection, pLightDir, sizeof(Vector3) * 3);
						Effect.SetValue(LightDiffuse, pLightDiffuse, sizeof(ColorValue) * 3);
					}
				}
				Effect.SetValue(Fogend, mCore.Fogend);
				// The shader gets fog end and fog span: start 100 and end 400 give a Fogrange of
				// 300.
				Effect.SetValue(Fogrange, mCore.Fogend - mCore.Fogstart);
				// Fog colour goes to the device render state, not to the effect.
				Device.RenderState.FogColor = mCore.FogColor;
				// Ambient is sun ambient times water ambient times the first light's diffuse
				// colour, component by component.
				Effect.SetValue(LightAmbient, ColorOperator.Modulate(ColorOperator.Modulate(mCore.SunAmbient, mCore.WaterAmbient), mCore.LightDiffuse[0]));
			}

			//地表を描く
			public void Render(clsCore mCore, DIAMOND_TILE[] mDiaTile)
			{
				// Draws all faces with the technique the core flags select. Each DrawTerrain half
				// can gather up to one level-0 triangle per tile, TileCount² triangles of 3
				// vertices: TileCount 4 gives 4*4*3*2/2 = 48. The scratch array only grows, so a
				// later, smaller TileCount keeps the larger array.
				int L0Max = mCore.TileCount * mCore.TileCount * 3 * 2 / 2;
				if (mL0Frame.Length < L0Max)
				{
					mL0Frame = new TRIANGLE_FORMAT[L0Max];
				}

				//レンダーステートの設定
				Device.RenderState.AlphaBlendEnable = true;

				//カリング
				if (mCore.CameraEcolayer == Ecolayer.UnderWater)
				{
					// Flips the culled winding while the camera is under water, so the other side
					// of the surface is drawn; it is set back to CounterClockwise after the
					// passes.
					Device.RenderState.CullMode = Cull.Clockwise;
				}

				//ワイヤーフレーム表示なら
				if (mCore.boolWireframe)
				{
					// Set back to Solid after the passes.
					Device.RenderState.FillMode = FillMode.WireFrame;
				}

				//設定値をシェーダプログラムに渡す
				SetValue(mCore);

				//ワイヤーフレーム表示なら
				if (mCore.boolWireframe)
				{
					// Wireframe skips the camera and light uploads, so only the material values
					// from SetValue reach the shader.
					Effect.Technique = WaterWire;
				}
				else
				{
					//視点位置を設定
					Effect.SetValue(CameraPosition, new Vector4(mCore.CameraEye.X, mCore.CameraEye.Y, mCore.CameraEye.Z, 1.0f));
					//太陽設定
					LightUpdate(mCore);
					// Map mode takes precedence; otherwise the camera layer and boolStripeEnable
					// together pick one of four techniques.
					if (mCore.boolMapMode)
					{
						Effect.Technique = WaterMapMode;
					}
					else
					{
						if (mCore.CameraEcolayer == Ecolayer.UnderWater)
						{
							//水中にいる時
							if (mCore.boolStripeEnable)
							{
								//流れる時の水
								Effect.Technique = UnderWaterStripe;
							}
							else
							{
								//流れない時の水
								Effect.Technique = UnderWater;
							}
						}
						else
						{
							//水上にいる時
							if (mCore.boolStripeEnable)
							{
								//流れる時の水
								Effect.Technique = WaterStripe;
							}
							else
							{
								//流れない時の水
								Effect.Technique = Water;
							}
						}
					}
				}

				//頂点宣言をセット
				Device.VertexDeclaration = WaterDeclaration;

				//指定値でレンダリング開始
				int passes = Effect.Begin(FX.None);

				// Every pass draws the same geometry: for each loop shift j and each face k, first
				// the LD half, then the RU half.
				for (int i = 0; i < passes; i++)
				{
					//指定番号のパスを開始
					Effect.BeginPass(i);
					// Shifted copies come from mCore.loopData, and visibility and detail level are
					// stored per shift index.
					for (int j = 0; j < mCore.loopNum; j++)
					{
						for (int k = 0; k < mDiaTile.Length; k++)
						{
							//１枚の地形を分解して描く
							DrawTerrain(mCore, true, ref mDiaTile[k], mCore.Map[k], j);
							DrawTerrain(mCore, false, ref mDiaTile[k], mCore.Map[k], j);
						}
					}
					//パスの終了
					Effect.EndPass();
				}
				//Effectの終了宣言
				Effect.End();

				//レンダーステートの再生
				Device.RenderState.AlphaBlendEnable = false;
				//カリング
				if (mCore.CameraEcolayer == Ecolayer.UnderWater)
				{
					Device.RenderState.CullMode = Cull.CounterClockwise;
				}

				//ワイヤーフレーム表示なら
				if (mCore.boolWireframe)
				{
					Device.RenderState.FillMode = FillMode.Solid;
				}
			}

			//地形を分解して描く
			private void DrawTerrain(clsCore mCore, bool boolLeftDown, ref DIAMOND_TILE DTile, clsMap Map, int ShiftNo)
			{
				//ワールド行列計算
				Matrix mtxTile = Map.mtxTile(boolLeftDown) * Matrix.Translation(mCore.loopData[ShiftNo].ShiftLatitude);

				//ワールド行列をシェーダプログラムに渡す
				Effect.SetValue(worldMatrix, mtxTile);
				// The tile matrix times view and projection. Both matrices change inside an active
				// pass, so CommitChanges below is needed before the draw calls see them.
				Effect.SetValue(worldViewProjection, mtxTile * mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
				//シェーダプログラムに変数の変更を知らせる
				Effect.CommitChanges();

				mL0Count = 0;


				for (int j = 0; j < mCore.TileCount; j++)
				{
					for (int i = 0; i < mCore.TileCount; i++)
					{
						// The LD half covers tiles on or below the diagonal (j >= i) and the RU
						// half those on or above it (j <= i), so both halves visit diagonal tiles.
						if ((j >= i && boolLeftDown == true) || (j <= i && boolLeftDown == false))
						{
							int indexLD = 0;
							int indexRU = 0;

							// Detail level for this tile and shift, set by clsWater.FrameTerrain;
							// 0 means only corner triangles are drawn.
							int tileLevel = (int)Map.WTile[i, j].DetailLevel[ShiftNo];

							//低解像度
							if (tileLevel == 0)
							{
								//左下タイル
								if (Map.WTile[i, j].VisibleLD[ShiftNo] == true)
								{
									// A diagonal tile gives its LD triangle only in the LD pass.
									if (i != j || boolLeftDown == true)
									{
										// Corners 2, 3, 0 form the LD triangle; the VFrame corner
										// order is set in GenerateTiles.
										mL0Frame[mL0Count++] = DTile.TerrainTile[i, j].VFrame[2];
										mL0Frame[mL0Count++] = DTile.TerrainTile[i, j].VFrame[3];
										mL0Frame[mL0Count++] = DTile.TerrainTile[i, j].VFrame[0];
									}
								}
								//右上タイル
								if (Map.WTile[i, j].VisibleRU[ShiftNo] == true)
								{
									if (!(i == j && boolLeftDown == true))
									{
										// In the RU pass a diagonal tile takes its RU corners from
										// TerrainTileMid, whose diagonal vertices come from the
										// mirrored half.
										if (i == j && boolLeftDown == false)
										{
											mL0Frame[mL0Count++] = DTile.TerrainTileMid[i].VFrame[1];
											mL0Frame[mL0Count++] = DTile.TerrainTileMid[i].VFrame[0];
											mL0Frame[mL0Count++] = DTile.TerrainTileMid[i].VFrame[3];
										}
										else
										{
											mL0Frame[mL0Count++] = DTile.TerrainTile[i, j].VFrame[1];
											mL0Frame[mL0Count++] = DTile.TerrainTile[i, j].VFrame[0];
											mL0Frame[mL0Count++] = DTile.TerrainTile[i, j].VFrame[3];
										}
									}
								}
							}
							//高解像度
							else
							{
								//地形頂点データ設定
								if (i == j && boolLeftDown == false)
								{
									// Diagonal tiles in the RU pass use the Mid buffer; both
									// buffers hold the full 81 vertices in the same index layout.
									Device.SetStreamSource(0, DTile.TerrainTileMid[i].VBuffer, 0);
								}
								else
								{
									Device.SetStreamSource(0, DTile.TerrainTile[i, j].VBuffer, 0);
								}

								//左下タイル
								if (i != j || boolLeftDown == true)
								{
									//左下タイルが見えるなら
									if (Map.WTile[i, j].VisibleLD[ShiftNo] == true)
									{
										// Picks one of four index buffers by which neighbours have
										// a lower level, so edges can meet coarser tiles: left
										// (i-1) and lower (j+1) both coarser gives 0, only left
										// gives 1, only lower gives 2, neither gives 3.
										if ((int)Map.WaterTileLevel(i - 1, j, ShiftNo) < tileLevel)
										{
											if ((int)Map.WaterTileLevel(i, j + 1, ShiftNo) < tileLevel)
												indexLD = 0;
											else indexLD = 1;
										}
										else if ((int)Map.WaterTileLevel(i, j + 1, ShiftNo) < tileLevel)
											indexLD = 2;
										else indexLD = 3;

										//タイル番号でレンダリング
										Device.Indices = mCore.GroundShader.DetailLevel[tileLevel].Tile[indexLD].IBuffer;
										// numVertices and TriangleCount come from the same
										// GroundShader tile entry as the index buffer, so water
										// uses the ground's patch index layout.
										Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mCore.GroundShader.DetailLevel[tileLevel].Tile[indexLD].numVertices, 0, mCore.GroundShader.DetailLevel[tileLevel].Tile[indexLD].TriangleCount);

									}
								}

								//右上タイル
								if (i != j || boolLeftDown == false)
								{
									//右上タイルが見えるなら
									if (Map.WTile[i, j].VisibleRU[ShiftNo] == true)
									{
										// Same scheme for the RU triangle, using neighbours i+1
										// and j-1 and giving indices 4 to 7.
										if ((int)Map.WaterTileLevel(i + 1, j, ShiftNo) < tileLevel)
										{
											if ((int)Map.WaterTileLevel(i, j - 1, ShiftNo) < tileLevel)
												indexRU = 4;
											else indexRU = 5;
										}
										else if ((int)Map.WaterTileLevel(i, j - 1, ShiftNo) < tileLevel)
											indexRU = 6;
										else indexRU = 7;
										//タイル番号でレンダリング
										Device.Indices = mCore.GroundShader.DetailLevel[tileLevel].Tile[indexRU].IBuffer;
										Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mCore.GroundShader.DetailLevel[tileLevel].Tile[indexRU].numVertices, 0, mCore.GroundShader.DetailLevel[tileLevel].Tile[indexRU].TriangleCount);
									}
								}
							}
						}
					}
				}

				//低解像度の頂点があれば
				if (mL0Count != 0)
				{

					//低解像度の頂点を構築
					TRIANGLE_FORMAT[] verts = (TRIANGLE_FORMAT[])DTile.L0Buffer.Lock(0, LockFlags.NoSystemLock);

					// Copies only the mL0Count entries gathered in this call; L0Buffer holds
					// TileCount²*3 entries, the same bound as L0Max.
					for (int i = 0; i < mL0Count; i++)
					{
						verts[i] = mL0Frame[i];
					}
					DTile.L0Buffer.Unlock();

					Device.SetStreamSource(0, DTile.L0Buffer, 0);

					// Three vertices per triangle, so 12 gathered vertices draw 4 triangles in one
					// call.
					Device.DrawPrimitives(PrimitiveType.TriangleList, 0, mL0Count / 3);
				}

			}
		}

		//２タイル１グループ
		public struct DIAMOND_TILE
		{
			/// <summary>
			/// Per face: TerrainTile[i, j] for each tile, TerrainTileMid[i] as an alternate copy of
			/// diagonal tile i used by the RU half, and L0Buffer as the scratch buffer for level-0
			/// triangles.
			/// </summary>
			public TILE[,] TerrainTile;
			public TILE[] TerrainTileMid;
			public VertexBuffer L0Buffer;
		}

		//タイルデータ
		public struct TILE
		{
			/// <summary>
			/// Vertex buffer of 81 patch vertices plus corner and water-count data.
			/// </summary>
			public VertexBuffer VBuffer; // 立体の頂点バッファ
			/// <summary>
			/// Four patch corners taken through indexTable at 0, 8, 72 and 80: first vertex, end of
			/// the first row, start of the last row, last vertex.
			/// </summary>
			public WaterEffect.TRIANGLE_FORMAT[] VFrame;
			/// <summary>
			/// Count of water vertices on or below the patch diagonal (lineX &lt;= lineZ); 0 makes
			/// FrameTerrain mark the LD triangle hidden.
			/// </summary>
			public int leftDown;
			/// <summary>
			/// Same count for lineX &gt;= lineZ; diagonal vertices count in both.
			/// </summary>
			public int rightUp;
			/// <summary>
			/// Flow-line points, two per cell, created and filled only when boolExMode is false.
			/// </summary>
			public VertexBuffer VBStream;
		}

		// 流れモード
		private enum modeTS
		{
			/// <summary>
			/// Tells TangentSpace how to find neighbours: from the local grid, all through
			/// ConnectCell, or the averaged pole case.
			/// </summary>
			None, Recalculation, NorthPole, SouthPole
		};

		clsCore mCore;

		/// <summary>
		/// One entry per map face, in the same order as mCore.Map.
		/// </summary>
		private DIAMOND_TILE[] mDiaTile;
		/// <summary>
		/// Flow animation phase in radians, kept in [0, 2π).
		/// </summary>
		private float StripeWaveTime;
		/// <summary>
		/// Held around every vertex buffer write in GenerateTiles and around Render, so a draw
		/// never overlaps a rewrite of a buffer.
		/// </summary>
		private readonly object LockObject = new object();

		/// <summary>
		/// Allocates only the tile arrays and the four-entry VFrame arrays; the device buffers are
		/// made in InitDeviceObjects.
		/// </summary>
		public clsWater(clsCore Core)
		{
			mCore = Core;

			mDiaTile = new DIAMOND_TILE[mCore.Map.Length];
			for (int k = 0; k < mDiaTile.Length; k++)
			{
				mDiaTile[k] = new DIAMOND_TILE();

				mDiaTile[k].TerrainTile = new TILE[mCore.TileCount, mCore.TileCount];
				mDiaTile[k].TerrainTileMid = new TILE[mCore.TileCount];

				for (int j = 0; j < mCore.TileCount; j++)
				{
					for (int i = 0; i < mCore.TileCount; i++)
					{
						mDiaTile[k].TerrainTile[i, j].VFrame = new WaterEffect.TRIANGLE_FORMAT[4];
					}
					mDiaTile[k].TerrainTileMid[j].VFrame = new WaterEffect.TRIANGLE_FORMAT[4];
				}
			}

			// A planet with no water starts from a flat sea.
			if (mCore.TotalWater == 0)
			{
				SeaFlat();
			}
		}

		//消去
		public void Dispose()
		{
			// Mirrors InitDeviceObjects: VBStream exists only when boolExMode is false, so it is
			// disposed under the same test.
			for (int k = 0; k < mDiaTile.Length; k++)
			{
				for (int j = 0; j < mCore.TileCount; j++)
				{
					for (int i = 0; i < mCore.TileCount; i++)
					{
						mDiaTile[k].TerrainTile[i, j].VBuffer.Dispose();
						if (mCore.WPFDx.boolExMode == false)
						mDiaTile[k].TerrainTile[i, j].VBStream.Dispose();
					}
					mDiaTile[k].TerrainTileMid[j].VBuffer.Dispose();
				}
				mDiaTile[k].L0Buffer.Dispose();
			}
		}

		//流れの更新
		public void Update(float passDay)
		{
			//水の重さを地表に反映
			UpdateStream();
			// Runs one stream and dig step through UpdateStream, then rebuilds every tile; the
			// rebuild also covers any pending edit, so the edit flag is cleared.
			GenerateTiles();
			mCore.boolEditWaterRemake = false;
		}

		// 水面リセット
		public void Reset()
		{
			// Flattens the sea and rebuilds the tiles; boolEditWaterRemake is left unchanged.
			SeaFlat();
			GenerateTiles();
		}

		//水流のみ再作成
		public void Remake()
		{
			//水面が変更されていれば
			if (mCore.boolEditWaterRemake == true)
			{
				// Rebuilds only after an edit has set boolEditWaterRemake; clearing the flag keeps
				// the next call from rebuilding again.
				GenerateTiles();
				mCore.boolEditWaterRemake = false;
			}
		}

		//毎フレーム更新部
		public void FrameMove(float StepTime)
		{
			//水面テクスチャーの置き換え
			mCore.WaterShader.SetWaterSurface(mCore.WaterWaveTime);
			//流れのアニメーション
			mCore.WaterShader.SetStripeWaveSpeed(StripeWaveTime);
			// The shader was given the phase before this advance, so it trails by one step. Wrap
			// example: 6.2 + 0.1 = 6.3, minus 2π gives about 0.017.
			StripeWaveTime = (StripeWaveTime + StepTime * mCore.StripeWaveSpeed) % (3.1415927f * 2);

			//視錐台カリング
			for (int j = 0; j < mCore.loopNum; j++)
			{
				// Runs for every loop shift and face, filling the VisibleLD, VisibleRU and
				// DetailLevel values that WaterEffect.Render reads.
				for (int i = 0; i < mDiaTile.GetLength(0); i++)
				{
					//LDの視錐台カリング
					FrameTerrain(true, ref mDiaTile[i], mCore.Map[i], j);
					//RUの視錐台カリング
					FrameTerrain(false, ref mDiaTile[i], mCore.Map[i], j);
				}
			}
		}

		//視錐台カリングをして、DetailLevelを算出
		private void FrameTerrain(bool boolLeftDown, ref DIAMOND_TILE DTile, clsMap Map, int ShiftNo)
		{

			//ワールド行列計算
			Matrix mtxTile = Map.mtxTile(boolLeftDown) * Matrix.Translation(mCore.loopData[ShiftNo].ShiftLatitude) * mCore.Clip.ViewMatrix;

			// The matrix includes the view, so tile centres come out in view space and their Z is
			// compared with the thresholds. Thresholds are negative and double at each step:
			// PlanetRadius 1000 and PlanetLOD 1 give -500, -1000 and -2000, so Z = -700 gets
			// LEVEL_2 and Z = -2500 gets LEVEL_0.
			float BasicR = -mCore.PlanetRadius / 2.0f * mCore.PlanetLOD;
			float LevelArea1 = BasicR;
			float LevelArea2 = BasicR * 2.0f;
			float LevelArea3 = BasicR * 4.0f;

			for (int j = 0; j < mCore.TileCount; j++)
			{
				for (int i = 0; i < mCore.TileCount; i++)
				{
					// LD visibility is tested in the LD pass for j >= i and in the RU pass for j <
					// i, so each tile's LD triangle is tested once per shift.
					if ((j >= i && boolLeftDown == true) || (j < i && boolLeftDown == false))
					{
						//左下タイル
						if (DTile.TerrainTile[i, j].leftDown == 0)
						{
							// A triangle with no water vertex is hidden without a sphere test.
							Map.WTile[i, j].VisibleLD[ShiftNo] = false;
						}
						else{
							Vector3 vecCenter = Vector3.TransformCoordinate(Map.WTile[i, j].CenterLD, mtxTile);
							Map.WTile[i, j].VisibleLD[ShiftNo] = mCore.Clip.SphereVisibleView(vecCenter, Map.WTile[i, j].RadiusLD);
						}
					}
					// RU visibility is tested in the LD pass for j > i and in the RU pass for j <=
					// i, so diagonal tiles use the RU matrix.
					if ((j > i && boolLeftDown == true) || (j <= i && boolLeftDown == false))
					{
						//右上タイル
						if (DTile.TerrainTile[i, j].rightUp == 0)
						{
							Map.WTile[i, j].VisibleRU[ShiftNo] = false;
						}
						else
						{
							Vector3 vecCenter = Vector3.TransformCoordinate(Map.WTile[i, j].CenterRU, mtxTile);
							Map.WTile[i, j].VisibleRU[ShiftNo] = mCore.Clip.SphereVisibleView(vecCenter, Map.WTile[i, j].RadiusRU);
						}
					}
					//LDかRUなら divisionLevelを算出
					if ((j >= i && boolLeftDown == true) || (j < i && boolLeftDown == false))
					{
						//タイルの視点距離を算出
						Vector3 vecCenter = Vector3.TransformCoordinate(Map.WTile[i, j].Center, mtxTile);
						// The level uses the same split as LD visibility, so each tile gets
						// exactly one level per shift; boolAllLevel forces the highest level.
						if (mCore.boolAllLevel == true)
						{
							Map.WTile[i, j].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_3;
						}
						else if (vecCenter.Z > LevelArea1)
						{
							Map.WTile[i, j].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_3;
						}
						else if (vecCenter.Z > LevelArea2)
						{
							Map.WTile[i, j].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_2;
						}
						else if (vecCenter.Z > LevelArea3)
						{
							Map.WTile[i, j].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_1;
						}
						else
						{
							Map.WTile[i, j].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_0;
						}
					}
				}
			}
		}

		public void Render()
		{
			// Keeps drawing from overlapping the buffer writes in GenerateTiles.
			lock (LockObject)
			{
				mCore.WaterShader.Render(mCore, mDiaTile);
			}
		}
		public void RenderEditStream()
		{
			mCore.EditShader.RenderStream(mCore, mDiaTile);
		}

		//海辺処理
		public void WaterEdge()
		{
			// Runs the edge pass on every face and, for a sphere, on the poles; GenerateTiles runs
			// the same pass itself.
			for (int i = 0; i < mCore.Map.Length; i++)
			{
				mCore.Map[i].WaterEdge();
			}
			if (mCore.boolSphere == true)
			{
				clsMap.WaterEdgePole(mCore);
			}
		}

		//地表の頂点バッファを初期化
		public void InitDeviceObjects()
		{
			// Creates the device buffers in mCore.PoolMode, then fills them through GenerateTiles,
			// so it must run after WaterShader exists and before Render.
			for (int k = 0; k < mDiaTile.Length; k++)
			{
				for (int j = 0; j < mCore.TileCount; j++)
				{
					for (int i = 0; i < mCore.TileCount; i++)
					{
						// 81 = 9*9 vertices, one per point of the patch grid.
						mDiaTile[k].TerrainTile[i, j].VBuffer = new VertexBuffer(typeof(WaterEffect.TRIANGLE_FORMAT), 9 * 9, mCore.WaterShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
						// 128 points hold 64 two-point lines; StreamLine runs conTileVerts² times
						// per tile, which fills exactly 128 points when conTileVerts is 8.
						if (mCore.WPFDx.boolExMode == false)
						mDiaTile[k].TerrainTile[i, j].VBStream = new VertexBuffer(typeof(clsPlanet.EditEffect.POINT_FORMAT), 128, mCore.WaterShader.Device, Usage.None, VertexFormats.Position, mCore.PoolMode);
					}
					mDiaTile[k].TerrainTileMid[j].VBuffer = new VertexBuffer(typeof(WaterEffect.TRIANGLE_FORMAT), 9 * 9, mCore.WaterShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
					// Sized TileCount²*3, the same bound as L0Max in WaterEffect.Render.
					mDiaTile[k].L0Buffer = new VertexBuffer(typeof(WaterEffect.TRIANGLE_FORMAT), mCore.TileCount * mCore.TileCount * 3, mCore.WaterShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
				}
			}
			GenerateTiles();
		}

		//メモリフレームを使って、地表面を作成
		private void GenerateTiles()
		{
			// Rebuilds all water vertex buffers from map cell data. On a sphere, faces run in this
			// order so that odd faces 9, 7, 5, 3, 1 come before even faces 8, 6, 4, 2, 0. Each odd
			// face passes its edge frames to the next odd face, each even face to the next even
			// face, and even faces read pole frames stored by odd faces.
			int[] MapData = new int[] { 9, 7, 5, 3, 1, 8, 6, 4, 2, 0 }; // 球面時の面の処理順

			// Face grid of (FaceWidth+1)² vertices, reused for each face.
			WaterEffect.TRIANGLE_FORMAT[,] TerrainVerts = new WaterEffect.TRIANGLE_FORMAT[mCore.FaceWidth + 1, mCore.FaceWidth + 1];
			// Diagonal vertices in their mirrored form, used to build the TerrainTileMid patches.
			WaterEffect.TRIANGLE_FORMAT[] vSurface = new WaterEffect.TRIANGLE_FORMAT[mCore.FaceWidth + 1];

			// Latitude at each grid point, used as the u coordinate in TangentSpace.
			float[,] U = new float[mCore.FaceWidth + 1, mCore.FaceWidth + 1];
			bool[,] isWater = new bool[mCore.FaceWidth + 1, mCore.FaceWidth + 1];

			clsMap.cellData Cell;
			float streamAmount;

			//面の継ぎ目用の配列
			Vector3[] vbNormal = new Vector3[mCore.FaceWidth + 1];
			// Edge tangent frames carried from one odd face to the next; the W arrays do the same
			// for even faces.
			Vector3[] vNormal = new Vector3[mCore.FaceWidth + 1];
			Vector3[] vTangent = new Vector3[mCore.FaceWidth + 1];
			// Frame at grid point [0, FaceWidth] of each odd face, indexed by face number.
			Vector3[] PoleVecB = new Vector3[10];
			Vector3[] PoleVecN = new Vector3[10];
			Vector3[] PoleVecT = new Vector3[10];
			Vector3[] vbNormalW = new Vector3[mCore.FaceWidth + 1];
			Vector3[] vNormalW = new Vector3[mCore.FaceWidth + 1];
			Vector3[] vTangentW = new Vector3[mCore.FaceWidth + 1];

			//水エッジを描ける
			for (int i = 0; i < mCore.Map.Length; i++)
			{
				// The edge pass runs before any cell is read, so the vertices see its results.
				mCore.Map[i].WaterEdge();
			}
			// 極の水エッジ
			if (mCore.boolSphere == true)
			{
				clsMap.WaterEdgePole(mCore);
			}

			for (int mapidx = 0; mapidx < mCore.Map.Length; mapidx++)
			{
				int i = 0;
				if (mCore.boolSphere == true)
				{
					i = MapData[mapidx];
				}
				else
				{
					i = mapidx;
				}

				//水面頂点作成
				for (int x = 0; x < mCore.FaceWidth + 1; x++)
				{
					for (int y = 0; y < mCore.FaceWidth + 1; y++)
					{
						Cell = mCore.Map[i].ConnectCell(y, x);
						U[y, x] = Cell.Latitude.Y;//緯度を取得
						Vector3 CellNormal = Cell.GroundNormal;
						float CellWH = Cell.WaterHeight;
						if (mCore.boolSphere == true)
						{
							// Points with y > x belong to the other half of the face. The position
							// comes from the mirrored grid point (FaceWidth-y, FaceWidth-x), and
							// the normal's X and Z are negated, a half turn about Y, before
							// matSwelling rotates it.
							if (y > x)
							{
								// The swelling direction is scaled by planet radius plus water
								// height.
								TerrainVerts[y, x].Position = mCore.getSwelling(mCore.FaceWidth - y, mCore.FaceWidth - x) * (mCore.PlanetRadius + CellWH);
								TerrainVerts[y, x].Normal = Vector3.TransformNormal(new Vector3(-CellNormal.X, CellNormal.Y, -CellNormal.Z), mCore.matSwelling[mCore.FaceWidth - y, mCore.FaceWidth - x]);
								isWater[y, x] = Cell.boolWater;
							}
							else
							{
								TerrainVerts[y, x].Position = mCore.getSwelling(y, x) * (mCore.PlanetRadius + CellWH);
								TerrainVerts[y, x].Normal = Vector3.TransformNormal(new Vector3(CellNormal.X, CellNormal.Y, CellNormal.Z), mCore.matSwelling[y, x]);
								isWater[y, x] = Cell.boolWater;
							}
						}
						else
						{
							if (y > x)
							{
								// Flat mode takes the plane point and replaces only Y with the
								// water height.
								TerrainVerts[y, x].Position = mCore.getPlane(mCore.FaceWidth - y, mCore.FaceWidth - x);
								TerrainVerts[y, x].Position.Y = CellWH;
								TerrainVerts[y, x].Normal = new Vector3(-CellNormal.X, CellNormal.Y, -CellNormal.Z);
								isWater[y, x] = Cell.boolWater;
							}
							else
							{
								TerrainVerts[y, x].Position = mCore.getPlane(y, x);
								TerrainVerts[y, x].Position.Y = CellWH;
								TerrainVerts[y, x].Normal = CellNormal;
								isWater[y, x] = Cell.boolWater;
							}
						}

						//水流の強さと水深による透明度
						streamAmount = 1.0f - Cell.watDepth / mCore.WaterClarity;
						// watDepth 3 with WaterClarity 10 gives 0.7; a depth of 12 gives -0.2,
						// which is clamped to 0.
						if (streamAmount < 0.0f)
						{
							streamAmount = 0.0f;
						}

						// Stream speed is the 2D length of watStream, so (3, 4) gives 5, then
						// scaled by StreamScale.
						TerrainVerts[y, x].Stream.X = (float)Math.Sqrt(Math.Pow(Cell.watStream.X, 2f) + Math.Pow(Cell.watStream.Y, 2f)) * mCore.StreamScale;
						TerrainVerts[y, x].Stream.Y = streamAmount;

						// Diagonal points are stored a second time in mirrored form, the value the
						// other half of the face would compute.
						if (y == x)
						{
							vSurface[y] = TerrainVerts[y, x];
							if (mCore.boolSphere == true)
							{
								vSurface[y].Position = (mCore.getSwelling(mCore.FaceWidth - y, mCore.FaceWidth - x) * (mCore.PlanetRadius + CellWH));
								vSurface[y].Normal = Vector3.TransformNormal(new Vector3(-CellNormal.X, CellNormal.Y, -CellNormal.Z), mCore.matSwelling[mCore.FaceWidth - y, mCore.FaceWidth - x]);
							}
							else
							{
								vSurface[y].Position = mCore.getPlane(mCore.FaceWidth - y, mCore.FaceWidth - x);
								vSurface[y].Position.Y = CellWH;
								vSurface[y].Normal = new Vector3(-CellNormal.X, CellNormal.Y, -CellNormal.Z);
							}
						}
					}
				}

				//接空間の算出
				for (int x = 0; x < mCore.FaceWidth + 1; x++)
				{
					for (int y = 0; y < mCore.FaceWidth + 1; y++)
					{
						if (mCore.boolSphere == true)
						{
							// On a sphere, face 9's last row and face 8's last column meet the
							// poles. The pole corner uses the averaged pole case, and the other
							// points are recomputed through Map[1] or Map[0] with mirrored
							// indices, fetching every neighbour through ConnectCell.
							if (i == 9 && y == mCore.FaceWidth)
							{
								if (x == 0)
								{
									TangentSpace(ref TerrainVerts[y, x], y, x, TerrainVerts, U, mCore.Map[i], modeTS.NorthPole);
								}
								else
								{
									TangentSpace(ref TerrainVerts[y, x], mCore.FaceWidth - x, 0, TerrainVerts, U, mCore.Map[1], modeTS.Recalculation);
								}
							}
							else if (i == 8 && x == mCore.FaceWidth)
							{
								if (y == 0)
								{
									TangentSpace(ref TerrainVerts[y, x], y, x, TerrainVerts, U, mCore.Map[i], modeTS.SouthPole);
								}
								else
								{
									TangentSpace(ref TerrainVerts[y, x], 0, mCore.FaceWidth - y, TerrainVerts, U, mCore.Map[0], modeTS.Recalculation);
								}
							}
							else
							{
								TangentSpace(ref TerrainVerts[y, x], y, x, TerrainVerts, U, mCore.Map[i], modeTS.None);
							}
						}
						else
						{
							// Flat planets use fixed grid steps instead of latitude and longitude.
							TangentSpaceFlat(ref TerrainVerts[y, x], y, x, TerrainVerts, mCore.Map[i]);
						}
					}
				}

				if (mCore.boolSphere == true)
				{
					//隣の面との継ぎ目を合わせる
					if (i == 5 || i == 7 || i == 1 || i == 3)
					{
						// Odd faces 7, 5, 3, 1 overwrite row FaceWidth with the frames saved from
						// the previous odd face, so both faces carry identical frames along the
						// seam.
						int ix = mCore.FaceWidth;
						for (int j = 0; j < mCore.FaceWidth + 1; j++)
						{
							TerrainVerts[ix, j].TBNBiNormal = vbNormal[j];
							TerrainVerts[ix, j].TBNNormal = vNormal[j];
							TerrainVerts[ix, j].TBNTangent = vTangent[j];
						}
					}
					if (i == 1 || i == 3 || i == 5 || i == 9 || i == 7)
					{
						// Face 9 runs first; its north pole corner [FaceWidth, 0] becomes the
						// normalized sum of its own frame and the frames of its two neighbours.
						if (i == 9)
						{
							//北極
							Vector3 vtmp1 = TerrainVerts[mCore.FaceWidth, 0].TBNBiNormal + TerrainVerts[mCore.FaceWidth - 1, 0].TBNBiNormal + TerrainVerts[mCore.FaceWidth, 1].TBNBiNormal;
							Vector3 vtmp2 = TerrainVerts[mCore.FaceWidth, 0].TBNNormal + TerrainVerts[mCore.FaceWidth - 1, 0].TBNNormal + TerrainVerts[mCore.FaceWidth, 1].TBNNormal;
							Vector3 vtmp3 = TerrainVerts[mCore.FaceWidth, 0].TBNTangent + TerrainVerts[mCore.FaceWidth - 1, 0].TBNTangent + TerrainVerts[mCore.FaceWidth, 1].TBNTangent;
							TerrainVerts[mCore.FaceWidth, 0].TBNBiNormal = Vector3.Normalize(vtmp1);
							TerrainVerts[mCore.FaceWidth, 0].TBNNormal = Vector3.Normalize(vtmp2);
							TerrainVerts[mCore.FaceWidth, 0].TBNTangent = Vector3.Normalize(vtmp3);
						}
						int iy = 0;
						// Saves column 0 in reverse: vbNormal[FaceWidth - j] is the frame at [j,
						// 0], so entry 0 holds [FaceWidth, 0].
						for (int j = 0; j < mCore.FaceWidth + 1; j++)
						{
							vbNormal[mCore.FaceWidth - j] = TerrainVerts[j, iy].TBNBiNormal;
							vNormal[mCore.FaceWidth - j] = TerrainVerts[j, iy].TBNNormal;
							vTangent[mCore.FaceWidth - j] = TerrainVerts[j, iy].TBNTangent;
						}
						// Stored for even faces i-1 and i+1, which are processed later in this
						// call.
						PoleVecB[i] = TerrainVerts[0, mCore.FaceWidth].TBNBiNormal;
						PoleVecN[i] = TerrainVerts[0, mCore.FaceWidth].TBNNormal;
						PoleVecT[i] = TerrainVerts[0, mCore.FaceWidth].TBNTangent;
					}
					//隣の面との継ぎ目を合わせる
					if (i == 4 || i == 0 || i == 2 || i == 6)
					{
						int ix = mCore.FaceWidth;
						for (int j = 0; j < mCore.FaceWidth + 1; j++)
						{
							// Even faces 6, 4, 2, 0 overwrite column FaceWidth with the previous
							// even face's saved row.
							TerrainVerts[j, ix].TBNBiNormal = vbNormalW[j];
							TerrainVerts[j, ix].TBNNormal = vNormalW[j];
							TerrainVerts[j, ix].TBNTangent = vTangentW[j];
						}
					}
					if (i == 0 || i == 2 || i == 4 || i == 8 || i == 6)
					{
						// Face 8 runs first among even faces; its south pole corner [0, FaceWidth]
						// is averaged the same way as face 9's north corner.
						if (i == 8)
						{
							//南極
							Vector3 vtmp1 = TerrainVerts[0, mCore.FaceWidth].TBNBiNormal + TerrainVerts[0, mCore.FaceWidth - 1].TBNBiNormal + TerrainVerts[1, mCore.FaceWidth].TBNBiNormal;
							Vector3 vtmp2 = TerrainVerts[0, mCore.FaceWidth].TBNNormal + TerrainVerts[0, mCore.FaceWidth - 1].TBNNormal + TerrainVerts[1, mCore.FaceWidth].TBNNormal;
							Vector3 vtmp3 = TerrainVerts[0, mCore.FaceWidth].TBNTangent + TerrainVerts[0, mCore.FaceWidth - 1].TBNTangent + TerrainVerts[1, mCore.FaceWidth].TBNTangent;
							TerrainVerts[0, mCore.FaceWidth].TBNBiNormal = Vector3.Normalize(vtmp1);
							TerrainVerts[0, mCore.FaceWidth].TBNNormal = Vector3.Normalize(vtmp2);
							TerrainVerts[0, mCore.FaceWidth].TBNTangent = Vector3.Normalize(vtmp3);
						}
						int iy = 0;
						for (int j = 0; j < mCore.FaceWidth + 1; j++)
						{
							vbNormalW[mCore.FaceWidth - j] = TerrainVerts[iy, j].TBNBiNormal;
							vNormalW[mCore.FaceWidth - j] = TerrainVerts[iy, j].TBNNormal;
							vTangentW[mCore.FaceWidth - j] = TerrainVerts[iy, j].TBNTangent;
						}
						// Corner [FaceWidth, FaceWidth] takes the stored frame of odd face i+1,
						// and corner [0, 0] takes that of face i-1, wrapping to 9 for face 0. This
						// works because odd faces ran earlier in the same call.
						TerrainVerts[mCore.FaceWidth, mCore.FaceWidth].TBNBiNormal = PoleVecB[i + 1];
						TerrainVerts[mCore.FaceWidth, mCore.FaceWidth].TBNNormal = PoleVecN[i + 1];
						TerrainVerts[mCore.FaceWidth, mCore.FaceWidth].TBNTangent = PoleVecT[i + 1];
						if (i == 0)
						{
							TerrainVerts[0, 0].TBNBiNormal = PoleVecB[9];
							TerrainVerts[0, 0].TBNNormal = PoleVecN[9];
							TerrainVerts[0, 0].TBNTangent = PoleVecT[9];
						}
						else
						{
							TerrainVerts[0, 0].TBNBiNormal = PoleVecB[i - 1];
							TerrainVerts[0, 0].TBNNormal = PoleVecN[i - 1];
							TerrainVerts[0, 0].TBNTangent = PoleVecT[i - 1];
						}
					}
				}

				//対角線上の頂点に接空間を設定
				for (int x = 0; x < mCore.FaceWidth + 1; x++)
				{
					// Mirrored diagonal vertices take the tangent frame already computed at [x,
					// x].
					vSurface[x].TBNBiNormal = TerrainVerts[x, x].TBNBiNormal;
					vSurface[x].TBNNormal = TerrainVerts[x, x].TBNNormal;
					vSurface[x].TBNTangent = TerrainVerts[x, x].TBNTangent;
				}

				//タイル中心の位置
				int TileCenter = 4;

				//タイルの頂点
				WaterEffect.TRIANGLE_FORMAT[] vertices = new WaterEffect.TRIANGLE_FORMAT[(8 + 1)*(8 + 1)];

				// Tiles start every conTileVerts grid points, and each 9x9 patch spans lineZ and
				// lineX 0 to 8 from that start.
				for (int j = 0; j < mCore.TileCount; j++)
				{
					int tPosZ = j * clsCore.conTileVerts;
					for (int k = 0; k < mCore.TileCount; k++)
					{
						int tPosX = k * clsCore.conTileVerts;
						int idxIndex = 0;
						int leftDown = 0;
						int rightUp = 0;
						for (int lineZ = 0; lineZ <= 8; lineZ++)
						{
							for (int lineX = 0; lineX <= 8; lineX++)
							{
								// indexTable maps the row-major position lineZ*9+lineX to the
								// buffer slot the GroundShader index buffers expect.
								vertices[mCore.GroundShader.indexTable[idxIndex]] = TerrainVerts[tPosX + lineX, tPosZ + lineZ];
								idxIndex++;
								if (lineX <= lineZ && isWater[tPosX + lineX, tPosZ + lineZ] == true)
								{
									leftDown++;
								}
								if (lineX >= lineZ && isWater[tPosX + lineX, tPosZ + lineZ] == true)
								{
									rightUp++;
								}
							}
						}
						mDiaTile[i].TerrainTile[k, j].leftDown = leftDown;
						mDiaTile[i].TerrainTile[k, j].rightUp = rightUp;

						// The tile centre is grid offset (4, 4) from the tile origin.
						mCore.Map[i].WTile[k, j].Center = TerrainVerts[tPosX + TileCenter, tPosZ + TileCenter].Position;

						// When k = j + 1, slot 72 (lineZ 8, lineX 0) takes its vertex from
						// vSurface.
						if (j + 1 == k)
						{
							vertices[mCore.GroundShader.indexTable[72]] = vSurface[tPosZ + 8];
						}
						//頂点データ設定
						lock (LockObject)
						{
							// Lock(0, 0) covers the whole buffer, and the full 81-entry array is
							// written.
							GraphicsStream pVB = mDiaTile[i].TerrainTile[k, j].VBuffer.Lock(0, 0, LockFlags.NoSystemLock);
							pVB.Write(vertices);
							mDiaTile[i].TerrainTile[k, j].VBuffer.Unlock();
						}

						//タイルの四隅
						mDiaTile[i].TerrainTile[k, j].VFrame[0] = vertices[mCore.GroundShader.indexTable[0]];
						mDiaTile[i].TerrainTile[k, j].VFrame[1] = vertices[mCore.GroundShader.indexTable[8]];
						mDiaTile[i].TerrainTile[k, j].VFrame[2] = vertices[mCore.GroundShader.indexTable[72]];
						mDiaTile[i].TerrainTile[k, j].VFrame[3] = vertices[mCore.GroundShader.indexTable[80]];
						// Corner positions go to the map tile record with true; the Mid patch
						// below passes false.
						mCore.Map[i].CellTileCenterSet(ref mCore.Map[i].WTile[k, j], mDiaTile[i].TerrainTile[k, j].VFrame[0].Position, mDiaTile[i].TerrainTile[k, j].VFrame[1].Position, mDiaTile[i].TerrainTile[k, j].VFrame[2].Position, mDiaTile[i].TerrainTile[k, j].VFrame[3].Position, true);

						//j=k
						if (j == k)
						{
							//左下三角形の形成
							for (int lineZ = 0; lineZ <= 8; lineZ++)
							{
								// lineZ+9*lineZ = 10*lineZ walks the patch diagonal (0, 10, ...,
								// 80) and replaces it with mirrored vertices; every other entry
								// stays as just written to TerrainTile.
								vertices[mCore.GroundShader.indexTable[lineZ + 9 * lineZ]] = vSurface[tPosX + lineZ];
							}
							lock (LockObject)
							{
								GraphicsStream pVB = mDiaTile[i].TerrainTileMid[k].VBuffer.Lock(0, 0, LockFlags.NoSystemLock);
								pVB.Write(vertices);
								mDiaTile[i].TerrainTileMid[k].VBuffer.Unlock();
							}
							//タイルの四隅
							mDiaTile[i].TerrainTileMid[k].VFrame[0] = vertices[mCore.GroundShader.indexTable[0]];
							mDiaTile[i].TerrainTileMid[k].VFrame[1] = vertices[mCore.GroundShader.indexTable[8]];
							mDiaTile[i].TerrainTileMid[k].VFrame[2] = vertices[mCore.GroundShader.indexTable[72]];
							mDiaTile[i].TerrainTileMid[k].VFrame[3] = vertices[mCore.GroundShader.indexTable[80]];
							mCore.Map[i].CellTileCenterSet(ref mCore.Map[i].WTile[k, j], mDiaTile[i].TerrainTileMid[k].VFrame[0].Position, mDiaTile[i].TerrainTileMid[k].VFrame[1].Position, mDiaTile[i].TerrainTileMid[k].VFrame[2].Position, mDiaTile[i].TerrainTileMid[k].VFrame[3].Position, false);
						}
					}
				}
			}
			// Flow lines are rebuilt only outside ExMode, which is the only case where VBStream
			// exists.
			if (mCore.WPFDx.boolExMode == false)
			{
				//水流ラインバッファの生成
				for (int no = 0; no < mDiaTile.Length; no++)
				{
					for (int bufZ = 0; bufZ < mCore.TileCount; bufZ++)
					{
						int tPosZ = bufZ * clsCore.conTileVerts;
						for (int bufX = 0; bufX < mCore.TileCount; bufX++)
						{
							int tPosX = bufX * clsCore.conTileVerts;
							lock (LockObject)
							{
								GraphicsStream pLine = mDiaTile[no].TerrainTile[bufX, bufZ].VBStream.Lock(0, 0, LockFlags.NoSystemLock);
								// Cells with k <= j are written first, then cells with k > j;
								// together they cover every (k, j) of the conTileVerts square
								// exactly once.
								for (int j = 0; j < clsCore.conTileVerts; j++)
								{
									for (int k = 0; k <= j; k++)
									{
										StreamLine(no, tPosX + k, tPosZ + j, pLine);
									}
								}
								for (int j = 0; j < clsCore.conTileVerts; j++)
								{
									for (int k = j + 1; k < clsCore.conTileVerts; k++)
									{
										StreamLine(no, tPosX + k, tPosZ + j, pLine);
									}
								}
								mDiaTile[no].TerrainTile[bufX, bufZ].VBStream.Unlock();
							}

						}
					}
				}
			}
		}

		/// <summary>
		/// Writes two points for one cell. The start sits on the water surface raised by 0.2
		/// OneUnit, and the end is offset along watStream scaled by 50 OneUnit.
		/// </summary>
		private void StreamLine(int no, int x, int y, GraphicsStream pLine)
		{
			clsPlanet.EditEffect.POINT_FORMAT lineStart, lineEnd;

			clsMap.cellData Cell = mCore.Map[no].ConnectCell(x, y);


			float mlen = mCore.OneUnit * 50;
			Vector3 Stream;
			float height = (Cell.WaterHeight + mCore.OneUnit * 0.2f);
			if (mCore.boolSphere == true)
			{
				Stream = new Vector3(Cell.watStream.X, 0, -Cell.watStream.Y);
				// x > y uses the mirrored grid point and reverses the offset, matching the half
				// turn applied to normals in GenerateTiles.
				if (x > y)
				{
					lineStart.Position = mCore.getSwelling(mCore.FaceWidth - x, mCore.FaceWidth - y)  * (mCore.PlanetRadius + height);
					lineEnd.Position = lineStart.Position + Vector3.TransformNormal(new Vector3(-Stream.X * mlen, 0, -Stream.Z * mlen), mCore.matSwelling[mCore.FaceWidth - x, mCore.FaceWidth - y]);
				}
				else
				{
					lineStart.Position = mCore.getSwelling(x, y) * (mCore.PlanetRadius + height);
					lineEnd.Position = lineStart.Position + Vector3.TransformNormal(new Vector3(Stream.X * mlen, 0, Stream.Z * mlen), mCore.matSwelling[x, y]);
				}
			}
			else
			{
				Stream = new Vector3(Cell.watStream.X, 0, -Cell.watStream.Y);
				if (x > y)
				{
					lineStart.Position = mCore.getPlane(mCore.FaceWidth - x, mCore.FaceWidth - y);
					lineStart.Position.Y = height;
					lineEnd.Position = lineStart.Position + new Vector3(-Stream.X * mlen, 0, -Stream.Z * mlen);
				}
				else
				{
					lineStart.Position = mCore.getPlane(x, y);
					lineStart.Position.Y = height;
					lineEnd.Position = lineStart.Position + new Vector3(Stream.X * mlen, 0, Stream.Z * mlen);
				}
			}
			pLine.Write(lineStart);
			pLine.Write(lineEnd);
		}


		//水面用の位置ベクトルを算出
		private void GetWaterVector(out Vector3 retVec, out float U, out float V, clsMap.cellData Cell, int x, int y, clsMap Map, bool LeftDown)
		{

			// Gives a neighbour's position in the tile frame chosen by LeftDown, with latitude as
			// U and longitude atan2(X, Z), in (-π, π], as V. TransformNormal applies only the
			// rotation part of mtxTile.
			Matrix mtxTile = Map.mtxTile(LeftDown);


			if (LeftDown == true)
			{
				retVec = mCore.getSwelling(x, y) * (mCore.PlanetRadius + Cell.WaterHeight);
			}
			else
			{
				retVec = mCore.getSwelling(mCore.FaceWidth - x, mCore.FaceWidth - y) * (mCore.PlanetRadius + Cell.WaterHeight);
			}
			retVec = Vector3.TransformNormal(retVec, mtxTile);

			//球上の位置をU,Vで出す
			U = Cell.Latitude.Y; //緯度を取得

			//Vは、データが球から外れるのでATanで出す
			V = (float)Math.Atan2(retVec.X, retVec.Z);

		}
		/// <summary>
		/// Flat counterpart of GetWaterVector without U and V; only Y is replaced by the water
		/// height.
		/// </summary>
		private void GetWaterVectorFlat(out Vector3 retVec, clsMap.cellData Cell, int x, int y, clsMap Map, bool LeftDown)
		{
			Matrix mtxTile = Map.mtxTile(LeftDown);

			if (LeftDown == true)
			{
				retVec = mCore.getPlane(x, y);
				retVec.Y = Cell.WaterHeight;
			}
			else
			{
				retVec = mCore.getPlane(mCore.FaceWidth - x, mCore.FaceWidth - y);
				retVec.Y = Cell.WaterHeight;
			}
			retVec = Vector3.TransformNormal(retVec, mtxTile);
		}

		//水面用の接空間を算出
		private void TangentSpace(ref WaterEffect.TRIANGLE_FORMAT TVert, int j, int i, WaterEffect.TRIANGLE_FORMAT[,] TerrainVerts, float[,] U, clsMap Map, modeTS Mode)
		{
			// Fits the tangent frame at a vertex from three neighbours: L at (j-1, i-1), U at
			// (j+1, i) and H at (j, i+1), each with a position and (u, v) = (latitude, longitude).
			Vector3 vH, vL, vU;//形状の頂点ベクトル
			float u1, u2, u3;//緯度
			float v1, v2, v3;//経度

			//北極
			if (Mode == modeTS.NorthPole)
			{
				vU = Vector3.TransformNormal(TerrainVerts[mCore.FaceWidth - 1, 0].Position, Map.mtxTile(false));
				u2 = U[mCore.FaceWidth - 1, 0];
				v2 = (float)Math.Atan2(vU.X, vU.Z);
				vH = Vector3.TransformNormal(TerrainVerts[mCore.FaceWidth, 1].Position, Map.mtxTile(false));
				u3 = U[mCore.FaceWidth, 1];
				v3 = (float)Math.Atan2(vH.X, vH.Z);
				// The pole has no longitude of its own, so its v is the mean of the two
				// neighbours, and its height and u are means of three values.
				vL = mCore.NorthPole.Latitude * (mCore.PlanetRadius + mCore.NorthPole.WaterHeight);
				vL.Y = (vL.Y + vU.Y + vH.Y) / 3.0f; //平均値で北極の高さ
				u1 = (mCore.NorthPole.Latitude.Y + u2 + u3) / 3.0f;
				v1 = (v2 + v3) / 2.0f;
			}
			//南極
			else if (Mode == modeTS.SouthPole)
			{
				vU = Vector3.TransformNormal(TerrainVerts[0, mCore.FaceWidth - 1].Position, Map.mtxTile(true));
				u2 = U[0, mCore.FaceWidth - 1];
				v2 = (float)Math.Atan2(vU.X, vU.Z);
				vH = Vector3.TransformNormal(TerrainVerts[1, mCore.FaceWidth].Position, Map.mtxTile(true));
				u3 = U[1, mCore.FaceWidth];
				v3 = (float)Math.Atan2(vH.X, vH.Z);
				vL = mCore.SouthPole.Latitude * (mCore.PlanetRadius + mCore.SouthPole.WaterHeight);
				vL.Y = (vL.Y + vU.Y + vH.Y) / 3.0f; //平均値で南極の高さ
				u1 = (mCore.SouthPole.Latitude.Y + u2 + u3) / 3.0f;
				v1 = (v2 + v3) / 2.0f;
			}
			else
			{
				int x0 = j - 1;
				int y0 = i - 1;
				int x1 = j + 1;
				int y1 = i;
				int x2 = j;
				int y2 = i + 1;
				// Neighbours outside the face, or all three in Recalculation mode, come through
				// ConnectCell and GetWaterVector instead of the local grid.
				if (Mode == modeTS.Recalculation || y0 < 0 || y0 > mCore.FaceWidth || x0 < 0 || x0 > mCore.FaceWidth)
				{
					GetWaterVector(out vL, out u1, out v1, Map.ConnectCell(x0, y0), x0, y0, Map, (j <= i));
				}
				else
				{
					vL = Vector3.TransformNormal(TerrainVerts[x0, y0].Position, Map.mtxTile(x0 <= y0));
					u1 = U[x0, y0];
					v1 = (float)Math.Atan2(vL.X, vL.Z);
				}
				if (Mode == modeTS.Recalculation || y1 < 0 || y1 > mCore.FaceWidth || x1 < 0 || x1 > mCore.FaceWidth)
				{
					GetWaterVector(out vU, out u2, out v2, Map.ConnectCell(x1, y1), x1, y1, Map, (j <= i));
				}
				else
				{
					vU = Vector3.TransformNormal(TerrainVerts[x1, y1].Position, Map.mtxTile(x1 <= y1));
					u2 = U[x1, y1];
					v2 = (float)Math.Atan2(vU.X, vU.Z);
				}
				if (Mode == modeTS.Recalculation || y2 < 0 || y2 > mCore.FaceWidth || x2 < 0 || x2 > mCore.FaceWidth)
				{
					GetWaterVector(out vH, out u3, out v3, Map.ConnectCell(x2, y2), x2, y2, Map, (j <= i));
				}
				else
				{
					vH = Vector3.TransformNormal(TerrainVerts[x2, y2].Position, Map.mtxTile(x2 <= y2));
					u3 = U[x2, y2];
					v3 = (float)Math.Atan2(vH.X, vH.Z);
				}
			}

			//接ベクトルと従法線ベクトルを算出
			Vector3 vU1 = new Vector3(0, 0, 0);//従法線ベクトル
			Vector3 vT1 = new Vector3(0, 0, 0);//接ベクトル
			float t_dx, t_dz, e_dx, e_dz;

			t_dx = u2 - u1;
			t_dz = v2 - v1;
			e_dx = u3 - u1;
			e_dz = v3 - v1;
			// Longitude differences are wrapped into [-π, π]: v1 = 3.1 and v2 = -3.1 give -6.2,
			// which is shifted to about 0.083.
			if (t_dz > Math.PI)
			{
				t_dz -= (float)Math.PI * 2.0f;
			}
			if ((t_dz < -Math.PI))
			{
				t_dz += (float)Math.PI * 2.0f;
			}
			if ((e_dz > Math.PI))
			{
				e_dz -= (float)Math.PI * 2.0f;
			}
			if ((e_dz < -Math.PI))
			{
				e_dz += (float)Math.PI * 2.0f;
			}
			// For each position component c, the plane through the points (c, u, v) has normal
			// cross. dc/du = -cross.Y/cross.X goes into the tangent and dc/dv = -cross.Z/cross.X
			// into the binormal.
			Vector3 dt = new Vector3(vU.X - vL.X, t_dx, t_dz);
			Vector3 de = new Vector3(vH.X - vL.X, e_dx, e_dz);
			Vector3 cross = Vector3.Cross(dt, de);
			vT1.X = -cross.Y / cross.X;
			vU1.X = -cross.Z / cross.X;
			dt = new Vector3(vU.Y - vL.Y, t_dx, t_dz);
			de = new Vector3(vH.Y - vL.Y, e_dx, e_dz);
			cross = Vector3.Cross(dt, de);
			vT1.Y = -cross.Y / cross.X;
			vU1.Y = -cross.Z / cross.X;
			dt = new Vector3(vU.Z - vL.Z, t_dx, t_dz);
			de = new Vector3(vH.Z - vL.Z, e_dx, e_dz);
			cross = Vector3.Cross(dt, de);
			vT1.Z = -cross.Y / cross.X;
			vU1.Z = -cross.Z / cross.X;

			TVert.TBNTangent = Vector3.Normalize(vT1); //接ベクトル
			TVert.TBNBiNormal = Vector3.Normalize(vU1); //従法線ベクトル
			//法線ベクトルは従法線と接の外積
			TVert.TBNNormal = Vector3.Normalize(Vector3.Cross(TVert.TBNBiNormal, TVert.TBNTangent));
		}

		private void TangentSpaceFlat(ref WaterEffect.TRIANGLE_FORMAT TVert, int j, int i, WaterEffect.TRIANGLE_FORMAT[,] TerrainVerts, clsMap Map)
		{
			Vector3 vL, vU, vH;//,vertex each direction
			int x0 = j - 1;
			int y0 = i - 1;
			int x1 = j + 1;
			int y1 = i;
			int x2 = j;
			int y2 = i + 1;

			// Points on the diagonal or one step off it always take all three neighbours through
			// GetWaterVectorFlat, in the frame chosen by j <= i.
			bool boolOutPole = (j == i || j == i + 1);
			if (y0 < 0 || y0 > mCore.FaceWidth || x0 < 0 || x0 > mCore.FaceWidth || boolOutPole == true)
			{
				GetWaterVectorFlat(out vL, Map.ConnectCell(x0, y0), x0, y0, Map, (j <= i));
			}
			else
			{
				vL = Vector3.TransformNormal(TerrainVerts[x0, y0].Position, Map.mtxTile(x0 <= y0));
			}

			if (y1 < 0 || y1 > mCore.FaceWidth || x1 < 0 || x1 > mCore.FaceWidth || boolOutPole == true)
			{
				GetWaterVectorFlat(out vU, Map.ConnectCell(x1, y1), x1, y1, Map, (j <= i));
			}
			else
			{
				vU = Vector3.TransformNormal(TerrainVerts[x1, y1].Position, Map.mtxTile(x1 <= y1));
			}

			if (y2 < 0 || y2 > mCore.FaceWidth || x2 < 0 || x2 > mCore.FaceWidth || boolOutPole == true)
			{
				GetWaterVectorFlat(out vH, Map.ConnectCell(x2, y2), x2, y2, Map, (j <= i));
			}
			else
			{
				vH = Vector3.TransformNormal(TerrainVerts[x2, y2].Position, Map.mtxTile(x2 <= y2));
			}
			Vector3 vU1 = new Vector3(0, 0, 0);//従法線ベクトル
			Vector3 vT1 = new Vector3(0, 0, 0);//接ベクトル
			//x
			Vector3 dt = new Vector3(vU.X - vL.X, 0.125f, 0.216506f);
			// Fixed parameter steps: (0.125, 0.216506) and (0.25, 0) both have length 0.25 and lie
			// 60 degrees apart, an equilateral grid.
			Vector3 de = new Vector3(vH.X - vL.X, 0.25f, 0);
			Vector3 cross = Vector3.Cross(dt, de);
			vT1.X = -cross.Y / cross.X;
			vU1.X = -cross.Z / cross.X;
			//y
			dt = new Vector3(vU.Y - vL.Y, 0.125f, 0.216506f);
			de = new Vector3(vH.Y - vL.Y, 0.25f, 0);
			cross = Vector3.Cross(dt, de);
			vT1.Y = -cross.Y / cross.X;
			vU1.Y = -cross.Z / cross.X;
			//z
			dt = new Vector3(vU.Z - vL.Z, 0.125f, 0.216506f);
			de = new Vector3(vH.Z - vL.Z, 0.25f, 0);
			cross = Vector3.Cross(dt, de);
			vT1.Z = -cross.Y / cross.X;
			vU1.Z = -cross.Z / cross.X;


			TVert.TBNTangent = Vector3.Normalize(vT1); //接ベクトル
			TVert.TBNBiNormal = Vector3.Normalize(vU1); //従法線ベクトル
			TVert.TBNNormal = Vector3.Normalize(Vector3.Cross(TVert.TBNBiNormal, TVert.TBNTangent));
		}
		/// <summary>
		/// Resets the global water total and flattens every face and, on a sphere, the poles.
		/// </summary>
		private void SeaFlat()
		{
			mCore.TotalWater = 0.0f;
			for (int i = 0; i < mCore.Map.Length; i++)
			{
				mCore.Map[i].SeaFlat();
			}
			// 極
			if (mCore.boolSphere == true)
			{
				clsMap.SeaFlatPole(mCore);
			}
		}
		/// <summary>
		/// totalCheckStart and totalCheckEnd bracket the whole step. Every face updates its stream
		/// before the poles do, and digging runs only after all stream updates.
		/// </summary>
		private void UpdateStream()
		{
			clsMap.totalCheckStart(mCore);

			//水の重さを地表に反映
			for (int i = 0; i < mCore.Map.Length; i++)
			{
				mCore.Map[i].UpdateStream();
			}
			// 極の水流
			if (mCore.boolSphere == true)
			{
				clsMap.UpdateStreamPole(mCore);
			}
			//掘削効果の反映
			for (int i = 0; i < mCore.Map.Length; i++)
			{
				mCore.Map[i].UpdateDig();
			}
			// 極の掘削
			if (mCore.boolSphere == true)
			{
				clsMap.UpdateDigPole(mCore);
			}

			clsMap.totalCheckEnd(mCore);
		}
	}
}
