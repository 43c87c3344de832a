/*
 * Builds, updates and draws the sky layer (atmosphere, sun and clouds) over the map tiles of the
 * shared clsCore, on either a sphere or a flat plane. The constructor seeds the sky noise layers
 * once, InitDeviceObjects builds the shared tile vertex buffers and one A8 cloud texture per map
 * entry, and Update, Reset or TextureRemake regenerate noise, wind and cloud pixels. FrameMove
 * then culls and records the visible tiles plus a camera-relative sun matrix each frame, and
 * Render hands that per-frame list to the nested SkyEffect, which sorts tiles far to near and
 * draws atmosphere, sun and clouds with alpha blending. LockObject serialises texture replacement
 * against rendering.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
namespace Planet
{
	/// <summary>
	/// clsSky の概要の説明です。
	/// </summary>
	internal class clsSky
	{
		/// <summary>
		/// Segments along each edge of one sky sub-triangle; vertex rows and index formulas below
		/// all assume this value.
		/// </summary>
		private const int conSkyFaceWidth = 8;
		/// <summary>
		/// Index count of one sub-triangle: 8 × 8 = 64 small triangles × 3 indices = 192.
		/// </summary>
		private const int conFaceCnt = 192;
		/// <summary>
		/// Vertices in one 8-segment sub-triangle: the triangular number (8 + 1)(8 + 2) / 2 = 45.
		/// </summary>
		private const int conVertexCnt = 45;//最小Face・・・１辺８分割
		private clsCore mCore;
		private TILE[] mSkyTile;		//タイルの配列
		/// <summary>
		/// Number of map entries; each owns one cloud texture and two triangular halves (FrameMove
		/// walks twice this count).
		/// </summary>
		private int mDiaTileCount;
		/// <summary>
		/// Visible tiles recorded by the last FrameMove; only the first mTileSortNum entries are
		/// valid.
		/// </summary>
		private TILE_SORT[] mTileSort;
		private int mTileSortNum;
		/// <summary>
		/// Sun quad transform rebuilt in FrameMove and passed to SkyEffect.Render.
		/// </summary>
		private Matrix mSunMatrix;
		//テクスチャ
		private Texture[] md3dTexSky;
		/// <summary>
		/// Row pitch in bytes of the cloud surfaces, read in GenerateTexture and used by
		/// CloudTexture to size its byte buffer outside Ex mode.
		/// </summary>
		private int SkyTexturePitch = 0;
		//属性
		public int TextureSize
		{
			get
			{
				return mCore.SkyTextureSize;
			}
			// Changing the size rebuilds the textures and the tile vertices (their UV inset
			// depends on the size), then refills the cloud pixels.
			set
			{
				mCore.SkyTextureSize = value;
				GenerateTexture();
				CloudTexture();
			}
		}
		/// <summary>
		/// Taken by Render and by every method here that creates, disposes or writes md3dTexSky, so
		/// drawing and texture replacement do not overlap.
		/// </summary>
		private readonly object LockObject = new object();
		/// <summary>
		/// One shared sub-triangle mesh; VFrame holds unit directions from Center to the three
		/// corners, and Radius is a bounding radius in unit tile space.
		/// </summary>
		public struct TILE
		{
			public VertexBuffer VBuffer;
			public Vector3[] VFrame;
			public Vector3 Center;
			public float Radius;
		}
		/// <summary>
		/// Per-frame record of one visible tile: which mesh and map texture (Index), which loop
		/// shift, the world matrix, the index buffer to use, and a sort key.
		/// </summary>
		public class TILE_SORT : IComparable
		{
			public int Index;
			public int ShiftNo;
			public bool Visible;
			public float CenterZ;
			public int IBufferNo;
			public Matrix World;
			/// <summary>
			/// Ascending by squared view distance, so after sorting the nearest tile is first and
			/// renderers walk the array backwards to draw far to near.
			/// </summary>
			public int CompareTo(object obj)
			{
				return CenterZ.CompareTo(((TILE_SORT)obj).CenterZ);
			}
		}
		//コンストラクタ
		public clsSky(clsCore Core)
		{
			// Noise seeding runs only when layer 0 has no noise yet, so existing sky seeds held in
			// clsCore survive creating a new clsSky.
			mCore = Core;
			mDiaTileCount = mCore.Map.Length;
			md3dTexSky = new Texture[mDiaTileCount];
			if (mCore.NoiseSky[0].Noise == null)
			{
				// Layers 0 and 1: coarse noise (bmX 4) with random seed and a random yaw, pitch
				// and roll each in [0, π), weight 0.5.
				mCore.NoiseSky[0].Noise = new clsNoise(mCore.Rnd.Next(), 3); ;
				mCore.NoiseSky[0].Noise.bmX = 4;
				mCore.NoiseSky[0].Noise.bmY = Lib.bmY(4, mCore.NoiseAspect);
				mCore.NoiseSky[0].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[0].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[0].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[0].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseSky[0].Yaw, mCore.NoiseSky[0].Pitch, mCore.NoiseSky[0].Roll);
				mCore.NoiseSky[0].Pow = 0.5f;
				mCore.NoiseSky[1].Noise = new clsNoise(mCore.Rnd.Next(), 3); ;
				mCore.NoiseSky[1].Noise.bmX = 4;
				mCore.NoiseSky[1].Noise.bmY = Lib.bmY(4, mCore.NoiseAspect);
				mCore.NoiseSky[1].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[1].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[1].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[1].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseSky[1].Yaw, mCore.NoiseSky[1].Pitch, mCore.NoiseSky[1].Roll);
				mCore.NoiseSky[1].Pow = 0.5f;
				// Layers 2 and 3: finer noise (bmX 16) with weight 1, otherwise seeded like layers
				// 0 and 1.
				mCore.NoiseSky[2].Noise = new clsNoise(mCore.Rnd.Next(), 3); ;
				mCore.NoiseSky[2].Noise.bmX = 16;
				mCore.NoiseSky[2].Noise.bmY = Lib.bmY(16, mCore.NoiseAspect);
				mCore.NoiseSky[2].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[2].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[2].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[2].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseSky[2].Yaw, mCore.NoiseSky[2].Pitch, mCore.NoiseSky[2].Roll);
				mCore.NoiseSky[2].Pow = 1;
				mCore.NoiseSky[3].Noise = new clsNoise(mCore.Rnd.Next(), 3); ;
				mCore.NoiseSky[3].Noise.bmX = 16;
				mCore.NoiseSky[3].Noise.bmY = Lib.bmY(16, mCore.NoiseAspect);
				mCore.NoiseSky[3].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[3].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[3].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[3].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseSky[3].Yaw, mCore.NoiseSky[3].Pitch, mCore.NoiseSky[3].Roll);
				mCore.NoiseSky[3].Pow = 1;
				//降雲ノイズシード
				mCore.NoiseSky[4].Noise = new clsNoise(mCore.Rnd.Next(), 3); ;
				// Layers 4 and 5 get only a seed and a random rotation; no bmX, bmY or Pow is set
				// for them.
				mCore.NoiseSky[4].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[4].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[4].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[4].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseSky[4].Yaw, mCore.NoiseSky[4].Pitch, mCore.NoiseSky[4].Roll);
				//突風ノイズシード
				mCore.NoiseSky[5].Noise = new clsNoise(mCore.Rnd.Next(), 3); ;
				mCore.NoiseSky[5].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[5].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[5].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseSky[5].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseSky[5].Yaw, mCore.NoiseSky[5].Pitch, mCore.NoiseSky[5].Roll);
				// A size of FaceWidth + 1 is the value CloudTexture tests to take cloud data
				// straight from each map entry instead of resampling the noise.
				mCore.SkyTextureSize = mCore.FaceWidth + 1;
			}
			// Noise and wind are built here, but no device objects; InitDeviceObjects must run
			// before FrameMove, Render or Dispose, since mSkyTile and the textures are created
			// there.
			CloudNoise();
			WindStream();
		}
		//デストラクタ
		public void Dispose()
		{
			// Releases every tile vertex buffer, then every cloud texture under the lock; expects
			// InitDeviceObjects to have created both.
			int cntTile, i;
			for (cntTile = 0; cntTile < mSkyTile.Length; cntTile++)
			{
				mSkyTile[cntTile].VBuffer.Dispose();
			}
			lock (LockObject)
			{
				for (i = 0; i < mDiaTileCount; i++)
				{
					md3dTexSky[i].Dispose();
				}
			}
		}
		//アップデート
		public void Update(float passDay)
		{
			// Advances sky time by passDay scaled by SkyTimeScale, then rebuilds noise, wind and
			// cloud pixels in that order, because the texture samples the fresh noise.
			mCore.SkyTime += passDay * mCore.SkyTimeScale;
			CloudNoise();
			WindStream();
			CloudTexture();
			// Clears the core's edit flag once the sky has been rebuilt.
			mCore.boolEditGroudRemake = false;
		}
		//地形再作成
		public void Reset()
		{
			// Same rebuild as Update but without advancing sky time or clearing any flag.
			CloudNoise();
			WindStream();
			CloudTexture();
		}
		//地形再作成
		public void Remake()
		{
		}
		//テクスチャー再作成
		public void TextureRemake()
		{
			// Rebuilds wind and cloud pixels from the existing noise, without regenerating it,
			// then clears the texture-remake flag.
			WindStream();
			CloudTexture();
			mCore.boolEditSkyTextureRemake = false;
		}
		public void FrameMove()
		{
			// Counts visible tiles across all loop shifts and both halves of every map entry into
			// mTileSort, restarting from zero each frame.
			int SortNum = 0;
			int c, i;
			for (c = 0; c < mCore.loopNum; c++)
			{
				for (i = 0; i < mDiaTileCount * 2; i++)
				{
					FrameSky(i, c, ref SortNum);
				}
			}
			mTileSortNum = SortNum;
			//
			Vector3 Z = new Vector3(0.0f, 0.0f, 1.0f);//軸ベクトル
			// The sun quad faces +Z, so the rotation turns Z onto LightDir[0]: axis from the cross
			// product, angle from the arccos of the dot product.
			Vector3 SunAxis = Vector3.Cross(Z, mCore.LightDir[0]);//法線外積
			float SunAngle = (float)Math.Acos(Vector3.Dot(Z, mCore.LightDir[0]));//回転量
			// The quad sits at z = conSunZ, so scaling Z by BackPlane / 50 × 0.99 puts it just
			// inside the far plane; with BackPlane 1000 the factor is 19.8 and the quad lands at
			// 990. Translating to CameraEye keeps it at that distance.
			float SunFar = mCore.BackPlane / SkyEffect.conSunZ * 0.99f;
			mSunMatrix = Matrix.Scaling(SunFar * mCore.SunSize, SunFar * mCore.SunSize, SunFar)
				*Matrix.RotationAxis(SunAxis, SunAngle)
				*Matrix.Translation(mCore.CameraEye);
		}
		//タイルのフレーム計算
		private void FrameSky(int IcosaIndex, int ShiftNo, ref int SortNum)
		{
			Matrix World;
			float Size;
			// mSkyTile holds TilePerFace meshes for each of the two orientations, so half its
			// length is the number of sub-triangles per face.
			int TilePerFace = mSkyTile.Length / 2;
			int Index, TileNo, cntTile;
			// Even indices are one orientation of a map entry, odd the other; IcosaIndex / 2 is
			// the map entry.
			bool way = (IcosaIndex % 2) == 0;
			Vector3 vec0, vec1, vec2;
			// Sphere: unit tile scaled out to the sky shell at PlanetRadius + SkyHeight; the loop
			// shift does not enter this matrix.
			if (mCore.boolSphere)
			{
				Size = mCore.PlanetRadius + mCore.SkyHeight;
				World = mCore.Map[IcosaIndex / 2].mtxTile(way) * Matrix.Scaling(Size, Size, Size);
			}
			else
			{
				// Plane: the unit triangle is stretched by OneSide in X and Z, lifted to
				// SkyHeight, placed by the map tile matrix, then offset by this loop shift.
				Size = mCore.OneSide;
				World = Matrix.Scaling(Size, 1, Size)
					* Matrix.Translation(0, mCore.SkyHeight, 0)
					* mCore.Map[IcosaIndex / 2].mtxTile(way)
					* Matrix.Translation(mCore.loopData[ShiftNo].ShiftLatitude);
			}
			// View-space transform used for culling and for ranking the tile corners.
			Matrix WorldView = World * mCore.Clip.ViewMatrix;
			for (cntTile = 0; cntTile < TilePerFace; cntTile++)
			{
				// Index encodes both mesh and map entry, which DrawSky decodes; with TilePerFace
				// 4, IcosaIndex 5 and cntTile 2, Index = 22 and TileNo = 6, and DrawSky gets 22 %
				// 8 = 6 and 22 / 8 = 2 = 5 / 2.
				Index = IcosaIndex * TilePerFace + cntTile;
				TileNo = (IcosaIndex % 2) * TilePerFace + cntTile;
				//タイルのクリッピング
				Vector3 tmpVect = Vector3.TransformCoordinate(mSkyTile[TileNo].Center, WorldView);
				// Tile radius is in unit space, so it is scaled by the same Size as the world
				// matrix before the view-sphere test.
				bool TileVisible = mCore.Clip.SphereVisibleView(tmpVect, mSkyTile[TileNo].Radius * Size);
				if (TileVisible)
				{
					//スカイ・ソート
					mTileSort[SortNum] = new TILE_SORT();
					mTileSort[SortNum].Index = Index;
					mTileSort[SortNum].ShiftNo = ShiftNo;
					mTileSort[SortNum].Visible = TileVisible;
					// Squared distance from the camera, not the view Z; only its order matters for
					// sorting.
					mTileSort[SortNum].CenterZ = tmpVect.LengthSq();
					mTileSort[SortNum].World = World;
					//隠面消去
					vec0 = Vector3.TransformNormal(mSkyTile[TileNo].VFrame[0], WorldView);
					vec1 = Vector3.TransformNormal(mSkyTile[TileNo].VFrame[1], WorldView);
					vec2 = Vector3.TransformNormal(mSkyTile[TileNo].VFrame[2], WorldView);
					if (vec0.Z < vec1.Z)
					{
						if (vec2.Z < vec0.Z) mTileSort[SortNum].IBufferNo = 2;
						else mTileSort[SortNum].IBufferNo = 0;
					}
					else
					{
						if (vec2.Z < vec1.Z) mTileSort[SortNum].IBufferNo = 2;
						else mTileSort[SortNum].IBufferNo = 1;
					}
					SortNum++;
				}
			}
		}
		//スカイ（大気）を表示する
		public void Render()
		{
			// Holds the texture lock for the whole draw so no cloud texture is disposed or
			// rewritten while bound.
			lock (LockObject)
			{
				mCore.SkyShader.Render(mCore, mTileSort, mTileSortNum, md3dTexSky, mSkyTile, mSunMatrix);
			}
		}
		//デバイスに依存するオブジェクトを作成して返す。
		//アプリは呼びたいときに何度でも呼んでよい。
		public void InitDeviceObjects()
		{
			// Safe to call repeatedly: textures and vertex buffers are disposed and recreated each
			// time.
			GenerateTiles();
		}
		//タイルとコーンを作成する
		private void GenerateTiles()
		{
			GenerateTexture();
			CloudTexture();
		}
		//テクスチャの作成
		private void GenerateTexture()
		{
			// Textures are created before the tile vertices because the device may adjust the
			// requested size, and getVertexSky reads the final SkyTextureSize for its UV inset.
			lock (LockObject)
			{
				// In Ex mode only slot 0 is created here, to read back the real width;
				// CloudTexture later replaces every slot with a texture built from a bitmap.
				if (mCore.WPFDx.boolExMode)
				{
					if (md3dTexSky[0] != null) md3dTexSky[0].Dispose();
					md3dTexSky[0] = new Texture(mCore.SkyShader.Device, mCore.SkyTextureSize, mCore.SkyTextureSize, 1, Usage.None, Format.A8, mCore.PoolMode);
					mCore.SkyTextureSize = md3dTexSky[0].GetLevelDescription(0).Width;
				}
				else
				{
					//テクスチャのディレクトリを一個にするとシェーダーでエラーが出る
					int cnt;
					// Outside Ex mode every map entry gets its own A8 texture, all of the same
					// size.
					for (cnt = 0; cnt < mDiaTileCount; cnt++)
					{
						if (md3dTexSky[cnt] != null) md3dTexSky[cnt].Dispose();
						md3dTexSky[cnt] = new Texture(mCore.SkyShader.Device, mCore.SkyTextureSize, mCore.SkyTextureSize, 1, Usage.None, Format.A8, mCore.PoolMode);
						if (cnt == 0)
						{
							mCore.SkyTextureSize = md3dTexSky[cnt].GetLevelDescription(0).Width;
							Surface surface = md3dTexSky[cnt].GetSurfaceLevel(0);
							// Locking the first surface once is only to learn the row pitch that
							// CloudTexture needs.
							GraphicsStream Buffer = surface.LockRectangle(LockFlags.None, out SkyTexturePitch);
							surface.UnlockRectangle();
						}
					}
				}
			}
			int TilePerFace, FaceWidth;
			int cntFace, i, j;
			// Tile detail follows the map: half of FaceWidth ≥ 24 gives a face of 24 segments
			// split into (24 / 8)² = 9 sub-triangles, ≥ 16 gives (16 / 8)² = 4, otherwise a single
			// 8-segment sub-triangle.
			if (mCore.FaceWidth / 2 >= 24)
			{
				TilePerFace = 9;
				FaceWidth = 24;
			}
			else if (mCore.FaceWidth / 2 >= 16)
			{
				TilePerFace = 4;
				FaceWidth = 16;
			}
			else
			{
				TilePerFace = 1;
				FaceWidth = 8;
			}
			int Way;
			int w, h;
			// Scratch vertex list for one orientation: 45 vertices per sub-triangle, reused for
			// both orientations because acnt restarts at 0.
			SkyEffect.TRIGANGLE_FORMAT[] tmpList = new SkyEffect.TRIGANGLE_FORMAT[conVertexCnt * TilePerFace];
			mSkyTile = new TILE[TilePerFace * 2];
			// Sized for the worst case of every tile of every map half being visible in every loop
			// shift.
			mTileSort = new TILE_SORT[mDiaTileCount * 2 * TilePerFace * mCore.loopNum];
			for (Way = 0; Way < 2; Way++)
			{
				// The second orientation uses the same positions with U and V mirrored in
				// getVertexSky.
				bool Way2 = (Way % 2) == 1;
				int acnt = 0;
				// Upright sub-triangles first: row h / 8 holds h / 8 + 1 of them, which for a
				// 24-segment face gives 1 + 2 + 3 = 6.
				for (h = 0; h < FaceWidth; h += conSkyFaceWidth)
				{
					for (w = 0; w <= h; w += conSkyFaceWidth)
					{
						//外
						for (i = 0; i <= conSkyFaceWidth; i++)
						{
							for (j = 0; j <= conSkyFaceWidth; j++)
							{
								if (j <= i)
								{
									// Vertices are stored row by row (row i has i + 1 vertices),
									// so vertex (i, j) sits at i(i + 1) / 2 + j, which is the
									// numbering the SkyEffect index buffers use.
									tmpList[acnt] = getVertexSky((float)(h + i) / FaceWidth, (float)(w + j) / FaceWidth, Way2);
									acnt++;
								}
							}
						}
					}
				}
				// Then the inverted sub-triangles between the upright ones (those with w ≠ 0), 0 +
				// 1 + 2 = 3 for a 24-segment face, bringing the total to 9.
				for (h = 0; h < FaceWidth; h += conSkyFaceWidth)
				{
					for (w = 0; w <= h; w += conSkyFaceWidth)
					{
						//内側の逆転
						if (w != 0)
						{
							for (i = 0; i <= conSkyFaceWidth; i++)
							{
								for (j = 0; j <= conSkyFaceWidth; j++)
								{
									if (j <= i)
									{
										// Mirrored rows and columns make each inverted piece use
										// the same 45-vertex layout and index buffers as an
										// upright one.
										tmpList[acnt] = getVertexSky((float)(h + conSkyFaceWidth - i) / FaceWidth, (float)(w - j) / FaceWidth, Way2);
										acnt++;
									}
								}
							}
						}
					}
				}
				for (cntFace = 0; cntFace < TilePerFace; cntFace++)
				{
					//バッファーを作成する
					int cntTile = Way * TilePerFace + cntFace;
					// Meshes are stored per orientation: slot Way × TilePerFace + cntFace,
					// matching TileNo in FrameSky.
					if (mSkyTile[cntTile].VBuffer != null) mSkyTile[cntTile].VBuffer.Dispose();
					mSkyTile[cntTile].VBuffer = new VertexBuffer(typeof(SkyEffect.TRIGANGLE_FORMAT), conVertexCnt, mCore.SkyShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
					GraphicsStream Buffer = mSkyTile[cntTile].VBuffer.Lock(0, 0, LockFlags.Discard);
					// Start of this sub-triangle's 45 vertices in the scratch list.
					i = cntFace * conVertexCnt;
					mSkyTile[cntTile].VFrame = new Vector3[3];
					mSkyTile[cntTile].VFrame[0] = tmpList[i].Position;
					// The three corners: vertex 0 (row 0), vertex 36 (first of row 8, since 8 × 9
					// / 2 = 36) and vertex 44 (last of row 8).
					mSkyTile[cntTile].VFrame[1] = tmpList[i + conVertexCnt - 1 - conSkyFaceWidth].Position;
					mSkyTile[cntTile].VFrame[2] = tmpList[i + conVertexCnt - 1].Position;
					// Centroid of the corners; the radius is the centroid-to-corner distance
					// widened by 10% as a culling margin.
					mSkyTile[cntTile].Center = Vector3.Scale(mSkyTile[cntTile].VFrame[0] + mSkyTile[cntTile].VFrame[1] + mSkyTile[cntTile].VFrame[2], 1 / 3f);
					mSkyTile[cntTile].Radius = Vector3.Subtract(mSkyTile[cntTile].Center, mSkyTile[cntTile].VFrame[0]).Length() * 1.1f;
					// Corners are turned into unit directions from the centroid, which FrameSky
					// only compares by view Z.
					mSkyTile[cntTile].VFrame[0] = Vector3.Normalize(mSkyTile[cntTile].VFrame[0] - mSkyTile[cntTile].Center);
					mSkyTile[cntTile].VFrame[1] = Vector3.Normalize(mSkyTile[cntTile].VFrame[1] - mSkyTile[cntTile].Center);
					mSkyTile[cntTile].VFrame[2] = Vector3.Normalize(mSkyTile[cntTile].VFrame[2] - mSkyTile[cntTile].Center);
					// i is advanced by the write loop, so it must be set to the sub-triangle start
					// just before.
					for (int cntVertex = 0; cntVertex < conVertexCnt; cntVertex++)	Buffer.Write(tmpList[i++]);
					mSkyTile[cntTile].VBuffer.Unlock();
				}
			}
		}
		//スカイの頂点の計算
		private SkyEffect.TRIGANGLE_FORMAT getVertexSky(float sngU, float sngV, bool way)
		{
			// Maps face coordinates (sngU down the face, sngV across it, both 0..1) to a position
			// and cloud-texture UV.
			SkyEffect.TRIGANGLE_FORMAT Temp = new SkyEffect.TRIGANGLE_FORMAT();
			//ポジション
			if (mCore.boolSphere) Temp.Position = Lib.sphereMath.Swelling(sngV, sngU);
			else
			{
				// Flat unit equilateral triangle in XZ with its apex at the origin: (u, v) = (1,
				// 0) gives (−0.5, 0, −0.866) and (1, 1) gives (0.5, 0, −0.866).
				Temp.Position.X = -1f / 2 * sngU + sngV;
				Temp.Position.Y = 0;
				Temp.Position.Z = (float)Math.Sqrt(3) / 2 * -sngU;
			}
			float kgnDw, kgnDh;
			// UVs are inset so the face edges fall inside the texture; Ex mode allows for the
			// one-pixel border CloudTexture adds. With size 33, Ex mode maps 0..1 to 1.5 / 36 ≈
			// 0.042..34.5 / 36 ≈ 0.958, otherwise to 0.5 / 34 ≈ 0.015..33.5 / 34 ≈ 0.985.
			if (mCore.WPFDx.boolExMode)
			{
				kgnDw = (float)mCore.SkyTextureSize / (mCore.SkyTextureSize + 3);
				kgnDh = 1.5f / (mCore.SkyTextureSize + 3);
			}
			else
			{
				kgnDw = (float)mCore.SkyTextureSize / (mCore.SkyTextureSize + 1);
				kgnDh = 0.5f / (mCore.SkyTextureSize + 1);
			}
			if (!way)
			{
				Temp.U = sngU * kgnDw + kgnDh;
				Temp.V = sngV * kgnDw + kgnDh;
			}
			else
			{
				// The second orientation samples the same texture mirrored in both directions.
				Temp.U = (1 - sngU) * kgnDw + kgnDh;
				Temp.V = (1 - sngV) * kgnDw + kgnDh;
			}
			return Temp;
		}
		//雲ノイズの作成
		private void CloudTexture()
		{
			// Ex mode: each map entry's cloud bytes become the alpha of black pixels in a bitmap
			// one pixel larger on every side, uploaded as a new texture.
			if (mCore.WPFDx.boolExMode)
			{
				byte[] List = new byte[mCore.SkyTextureSize * mCore.SkyTextureSize];
				System.Drawing.Bitmap TempBitmap = new System.Drawing.Bitmap(mCore.SkyTextureSize + 2, mCore.SkyTextureSize + 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				int cntTIle;
				for (cntTIle = 0; cntTIle < mDiaTileCount; cntTIle++)
				{
					// When the texture size is still FaceWidth + 1, the map entry's own cloud data
					// is copied; any other size resamples the sky noise at the current sky time.
					if (mCore.SkyTextureSize == mCore.FaceWidth + 1) mCore.Map[cntTIle].CloudTexture(mCore.SkyTextureSize, mCore.SkyTextureSize, List);
					else mCore.Map[cntTIle].CloudTexture(mCore.NoiseSky, mCore.SkyTime, mCore.SkyTextureSize, mCore.SkyTextureSize, List);
					int i, j;
					Color TempColor;
					for (i = 0; i < mCore.SkyTextureSize; i++)
					{
						for (j = 0; j < mCore.SkyTextureSize; j++)
						{
							// Pixels are written with a one-pixel offset, and edge pixels are
							// repeated into the border so filtering at the face edges reads the
							// edge value.
							TempColor = System.Drawing.Color.FromArgb(List[j + (i * mCore.SkyTextureSize)], 0, 0, 0);
							TempBitmap.SetPixel(j + 1, i + 1, TempColor);
							if (j == 0) TempBitmap.SetPixel(0, i + 1, TempColor);
							else if (j == mCore.SkyTextureSize - 1) TempBitmap.SetPixel(mCore.SkyTextureSize + 1, i + 1, TempColor);
							if (i == 0) TempBitmap.SetPixel(j + 1, 0, TempColor);
							else if (i == mCore.SkyTextureSize - 1) TempBitmap.SetPixel(j + 1, mCore.SkyTextureSize + 1, TempColor);
						}
					}
					// Border corners copy the nearest interior corner pixel.
					TempBitmap.SetPixel(0, 0, TempBitmap.GetPixel(1, 1));
					TempBitmap.SetPixel(mCore.SkyTextureSize + 1, 0, TempBitmap.GetPixel(mCore.SkyTextureSize, 1));
					TempBitmap.SetPixel(0, mCore.SkyTextureSize + 1, TempBitmap.GetPixel(1, mCore.SkyTextureSize));
					TempBitmap.SetPixel(mCore.SkyTextureSize + 1, mCore.SkyTextureSize + 1, TempBitmap.GetPixel(mCore.SkyTextureSize, mCore.SkyTextureSize));
					// The old texture is disposed and replaced under the lock; the bitmap is
					// reused for every map entry and disposed once afterwards.
					lock (LockObject)
					{
						if (md3dTexSky[cntTIle] != null) md3dTexSky[cntTIle].Dispose();
						md3dTexSky[cntTIle] = mCore.WPFDx.TextureCreateEx(TempBitmap);
					}
				}
				TempBitmap.Dispose();
			}
			else
			{
				// Non-Ex mode: the map writes rows at the surface pitch, so the buffer is pitch ×
				// size bytes and is copied into the locked surface byte by byte.
				byte[] List = new byte[SkyTexturePitch * mCore.SkyTextureSize];
				int cntTIle, cntByte;
				int Pitch;
				for (cntTIle = 0; cntTIle < mDiaTileCount; cntTIle++)
				{
					if (mCore.SkyTextureSize == mCore.FaceWidth + 1) mCore.Map[cntTIle].CloudTexture(SkyTexturePitch, mCore.SkyTextureSize, List);
					else mCore.Map[cntTIle].CloudTexture(mCore.NoiseSky, mCore.SkyTime, SkyTexturePitch, mCore.SkyTextureSize, List);
					lock (LockObject)
					{
						Surface surface = md3dTexSky[cntTIle].GetSurfaceLevel(0);
						GraphicsStream Buffer = surface.LockRectangle(LockFlags.None, out Pitch);
						for (cntByte = 0; cntByte < List.Length; cntByte++)
						{
							Buffer.Write(List[cntByte]);
						}
						surface.UnlockRectangle();
					}
				}
			}
		}
		//雲ノイズを作る
		private void CloudNoise()
		{
			// Sphere mode regenerates each map entry's cloud noise and then the pole data through
			// clsMap; plane mode uses the plane variant and has no pole step.
			if (mCore.boolSphere)
			{
				int i;
				for (i = 0; i < mDiaTileCount; i++)
				{
					mCore.Map[i].CloudNoise(mCore.NoiseSky, mCore.SkyTime);
				}
				clsMap.CloudNoisePole(mCore, mCore.NoiseSky, mCore.SkyTime);
			}
			else
			{
				int i;
				for (i = 0; i < mDiaTileCount; i++)
				{
					mCore.Map[i].CloudNoisePlane(mCore.NoiseSky, mCore.SkyTime);
				}
			}
		}
		//気流を作る
		public void WindStream()
		{
			int i;
			// Rebuilds wind for every map entry, and for the poles in sphere mode.
			for (i = 0; i < mDiaTileCount; i++)
			{
				mCore.Map[i].WindStream();
			}
			if (mCore.boolSphere) clsMap.WindStreamPole(mCore);
		}
		//大気のエフェクトクラス
		public class SkyEffect
		{
			/// <summary>
			/// Z of the sun quad in its model space; clsSky.FrameMove divides BackPlane by it to
			/// place the sun.
			/// </summary>
			public const float conSunZ = 50;
			public Device Device;
			private clsWPFDx mWPFDx;
			private Pool mPoolMode;
			private Effect Effect;
			private EffectHandle Fogend;
			private EffectHandle Fogrange;
			private EffectHandle LightDirection;
			private EffectHandle LightDiffuse;
			private EffectHandle LightAmbient;
			private EffectHandle MaterialCloudColor;
			private EffectHandle MaterialAtmosphereColor;
			private EffectHandle ZenithColor;
			private EffectHandle CloudBlendValue;
			private EffectHandle AtmosphereBlendValue;
			private EffectHandle SunDiffuse;
			private EffectHandle SkyRange;
			private EffectHandle CloudSurface;
			private EffectHandle SunSurface;
			private EffectHandle CameraPosition;
			private EffectHandle NormalWorldSpace;
			private EffectHandle SwellingPosition;
			private EffectHandle SwellingRadius;
			private EffectHandle worldMatrix;
			private EffectHandle worldViewProjection;
			private EffectHandle Sky1Light;
			private EffectHandle Sky2Light;
			private EffectHandle Sky3Light;
			private EffectHandle Cloud1Light;
			private EffectHandle Cloud2Light;
			private EffectHandle Cloud3Light;
			private EffectHandle PlaneSky1Light;
			private EffectHandle PlaneSky2Light;
			private EffectHandle PlaneSky3Light;
			private EffectHandle PlaneCloud1Light;
			private EffectHandle PlaneCloud2Light;
			private EffectHandle PlaneCloud3Light;
			private EffectHandle RenderSun;
			private EffectHandle RenderWire;
			private VertexDeclaration SkyDeclaration;
			/// <summary>
			/// Three index orderings of the same 45-vertex sub-triangle, one starting at each
			/// corner; FrameSky picks one per tile.
			/// </summary>
			private IndexBuffer[] mSkyIBuffer;
			private VertexBuffer mSunMesh;
			private Texture mSunTexture;

			//コンストラク
			public SkyEffect(Device DXDevice, clsWPFDx WPFDx)
			{
				//グローバル変数の初期化
				Device = DXDevice;
				mWPFDx = WPFDx;
				// Pool used for every vertex, index and texture resource made here; Ex mode uses
				// Default, otherwise Managed.
				if (WPFDx.boolExMode) mPoolMode = Pool.Default;
				else mPoolMode = Pool.Managed;
				//シェーダーを読み込む
				System.Reflection.Assembly OwnAssembly = System.Reflection.Assembly.GetExecutingAssembly();
				// The sky effect is read from an embedded resource, and all parameter and
				// technique handles are fetched once by name.
				Effect = Microsoft.DirectX.Direct3D.Effect.FromStream(Device, OwnAssembly.GetManifestResourceStream("Planet.Universe.Sky.fx"), null, null, ShaderFlags.None, null);
				//共通のシェーダー・ハンドル
				Fogend = Effect.GetParameter(null, "Fogend");
				Fogrange = Effect.GetParameter(null, "Fogrange");
				LightDirection = Effect.GetParameter(null, "LightDirection");
				LightDiffuse = Effect.GetParameter(null, "LightDiffuse");
				LightAmbient = Effect.GetParameter(null, "LightAmbient");
				MaterialCloudColor = Effect.GetParameter(null, "MaterialCloudColor");
				MaterialAtmosphereColor = Effect.GetParameter(null, "MaterialAtmosphereColor");
				ZenithColor = Effect.GetParameter(null, "ZenithColor");
				CloudBlendValue = Effect.GetParameter(null, "CloudBlend");
				AtmosphereBlendValue = Effect.GetParameter(null, "AtmosphereBlend");
				SunDiffuse = Effect.GetParameter(null, "SunDiffuse");
				SkyRange = Effect.GetParameter(null, "SkyRange");
				CloudSurface = Effect.GetParameter(null, "CloudSurface");
				SunSurface = Effect.GetParameter(null, "SunSurface");
				CameraPosition = Effect.GetParameter(null, "CameraPosition");
				NormalWorldSpace = Effect.GetParameter(null, "NormalWorldSpace");
				SwellingPosition = Effect.GetParameter(null, "SwellingPosition");
				SwellingRadius = Effect.GetParameter(null, "SwellingRadius");
				worldMatrix = Effect.GetParameter(null, "worldMatrix");
				worldViewProjection = Effect.GetParameter(null, "worldViewProjection");
				//シェーダー技術の取得
				Sky1Light = Effect.GetTechnique("Sky1Light");
				Sky2Light = Effect.GetTechnique("Sky2Light");
				Sky3Light = Effect.GetTechnique("Sky3Light");
				Cloud1Light = Effect.GetTechnique("Cloud1Light");
				Cloud2Light = Effect.GetTechnique("Cloud2Light");
				Cloud3Light = Effect.GetTechnique("Cloud3Light");
				PlaneSky1Light = Effect.GetTechnique("PlaneSky1Light");
				PlaneSky2Light = Effect.GetTechnique("PlaneSky2Light");
				PlaneSky3Light = Effect.GetTechnique("PlaneSky3Light");
				PlaneCloud1Light = Effect.GetTechnique("PlaneCloud1Light");
				PlaneCloud2Light = Effect.GetTechnique("PlaneCloud2Light");
				PlaneCloud3Light = Effect.GetTechnique("PlaneCloud3Light");
				RenderSun = Effect.GetTechnique("RenderSun");
				RenderWire = Effect.GetTechnique("RenderWire");
				//頂点情報
				VertexElement[] decl = new VertexElement[] 
				{
				new VertexElement(0, 0,  DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
				new VertexElement(0, 12, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
				VertexElement.VertexDeclarationEnd
				};
				// Position at offset 0 and one texture coordinate at offset 12, matching the
				// 20-byte TRIGANGLE_FORMAT layout.
				SkyDeclaration = new VertexDeclaration(Device, decl);
				//太陽バッファーの作成
				SkyEffect.TRIGANGLE_FORMAT[] SunMesh = new SkyEffect.TRIGANGLE_FORMAT[4];
				// Quad corners in triangle-strip order with UVs covering the whole sun texture.
				SunMesh[0].U = 1;
				SunMesh[0].V = 0;
				SunMesh[1].U = 1;
				SunMesh[1].V = 1;
				SunMesh[2].U = 0;
				SunMesh[2].V = 0;
				SunMesh[3].U = 0;
				SunMesh[3].V = 1;
				mSunMesh = new VertexBuffer(typeof(SkyEffect.TRIGANGLE_FORMAT), 4, Device, Usage.None, VertexFormats.None, mPoolMode);
				GraphicsStream Buffer;
				Buffer = mSunMesh.Lock(0, 0, LockFlags.Discard);
				// A 20 × 20 square at z = conSunZ facing +Z, the axis FrameMove rotates onto the
				// light direction.
				SunMesh[0].Position = new Microsoft.DirectX.Vector3(10, 10, conSunZ);
				SunMesh[1].Position = new Microsoft.DirectX.Vector3(10, -10, conSunZ);
				SunMesh[2].Position = new Microsoft.DirectX.Vector3(-10, 10, conSunZ);
				SunMesh[3].Position = new Microsoft.DirectX.Vector3(-10, -10, conSunZ);
				Buffer.Write(SunMesh);
				mSunMesh.Unlock();
				//太陽テクスチャーの作成
				System.IO.Stream SunStream;
				// Ex mode loads the PNG through the WPF helper, otherwise the DDS through
				// TextureLoader.
				if (WPFDx.boolExMode) SunStream = OwnAssembly.GetManifestResourceStream("Planet.Texture.Sky.Sun.png");
				else SunStream = OwnAssembly.GetManifestResourceStream("Planet.Texture.Sky.Sun.dds");
				if (WPFDx.boolExMode) mSunTexture = WPFDx.TextureCreateEx(SunStream);
				else mSunTexture = TextureLoader.FromStream(Device, SunStream);
				//テクスチャーの三角
				int tmpIndex = 0;
				int cntw, cnth;
				// One 192-entry array refilled for each of the three index buffers.
				ushort[] SkyIndex = new ushort[conFaceCnt];
				mSkyIBuffer = new IndexBuffer[3];
				//外
				tmpIndex = 0;
				//インデックスバッファーの作成
				for (cnth = 0; cnth < conSkyFaceWidth; cnth++)
				{
					for (cntw = 0; cntw <= cnth; cntw++)
					{
						// Row cnth contributes cnth + 1 upright and cnth inverted triangles,
						// 2·cnth + 1 in all, so rows 0..7 give 64 triangles; row r starts at
						// vertex r(r + 1) / 2.
						SkyIndex[tmpIndex++] = (ushort)((cnth + 1) * cnth / 2 + cntw);
						SkyIndex[tmpIndex++] = (ushort)((cnth + 2) * (cnth + 1) / 2 + cntw + 1);
						SkyIndex[tmpIndex++] = (ushort)((cnth + 2) * (cnth + 1) / 2 + cntw);
						if (cntw < cnth)
						{
							SkyIndex[tmpIndex++] = (ushort)((cnth + 1) * cnth / 2 + cntw);
							SkyIndex[tmpIndex++] = (ushort)((cnth + 1) * cnth / 2 + cntw + 1);
							SkyIndex[tmpIndex++] = (ushort)((cnth + 2) * (cnth + 1) / 2 + cntw + 1);
						}
					}
				}
				// Buffer 0 draws row by row from vertex 0, the corner stored in VFrame[0].
				mSkyIBuffer[0] = new IndexBuffer(Device, DXHelp.GetTypeSize(typeof(short)) * conFaceCnt, Usage.WriteOnly, mPoolMode, true);
				GraphicsStream Buffer2 = mSkyIBuffer[0].Lock(0, DXHelp.GetTypeSize(typeof(short)) * conFaceCnt, LockFlags.Discard);
				Buffer2.Write(SkyIndex);
				mSkyIBuffer[0].Unlock();
				//内側
				tmpIndex = 0;
				for (cnth = 0; cnth < conSkyFaceWidth; cnth++)
				{
					for (cntw = 0; cntw <= cnth; cntw++)
					{
						// Buffer 1 walks diagonals starting at row 7, column 0 (vertex 36,
						// VFrame[1]); the row index 7 − cnth + cntw moves one row down per column
						// step.
						int CntIndex1 = conSkyFaceWidth - 1 - cnth + cntw;
						SkyIndex[tmpIndex++] = (ushort)((CntIndex1 + 1) * CntIndex1 / 2 + cntw);
						SkyIndex[tmpIndex++] = (ushort)((CntIndex1 + 2) * (CntIndex1 + 1) / 2 + cntw + 1);
						SkyIndex[tmpIndex++] = (ushort)((CntIndex1 + 2) * (CntIndex1 + 1) / 2 + cntw);
						if (cntw != 0)
						{
							SkyIndex[tmpIndex++] = (ushort)((CntIndex1 + 1) * CntIndex1 / 2 + (cntw - 1));
							SkyIndex[tmpIndex++] = (ushort)((CntIndex1 + 1) * CntIndex1 / 2 + (cntw - 1) + 1);
							SkyIndex[tmpIndex++] = (ushort)((CntIndex1 + 2) * (CntIndex1 + 1) / 2 + (cntw - 1) + 1);
						}
					}
				}
				mSkyIBuffer[1] = new IndexBuffer(Device, DXHelp.GetTypeSize(typeof(short)) * conFaceCnt, Usage.WriteOnly, mPoolMode, true);
				Buffer2 = mSkyIBuffer[1].Lock(0, DXHelp.GetTypeSize(typeof(short)) * conFaceCnt, LockFlags.Discard);
				Buffer2.Write(SkyIndex);
				mSkyIBuffer[1].Unlock();
				//正面と裏面
				tmpIndex = 0;
				// Buffer 2 starts at row 7, column 7 (vertex 44, VFrame[2]) and moves back column
				// by column; each step adds an upright triangle and, off the diagonal, an inverted
				// one.
				for (cnth = conSkyFaceWidth - 1; cnth >= 0; cnth--)
				{
					for (cntw = cnth; cntw < conSkyFaceWidth; cntw++)
					{
						if (cnth < cntw)
						{
							SkyIndex[tmpIndex++] = (ushort)((cntw + 1) * cntw / 2 + cnth);
							SkyIndex[tmpIndex++] = (ushort)((cntw + 1) * cntw / 2 + cnth + 1);
							SkyIndex[tmpIndex++] = (ushort)((cntw + 2) * (cntw + 1) / 2 + cnth + 1);
						}
						SkyIndex[tmpIndex++] = (ushort)((cntw + 1) * cntw / 2 + cnth);
						SkyIndex[tmpIndex++] = (ushort)((cntw + 2) * (cntw + 1) / 2 + cnth + 1);
						SkyIndex[tmpIndex++] = (ushort)((cntw + 2) * (cntw + 1) / 2 + cnth);
					}
				}
				mSkyIBuffer[2] = new IndexBuffer(Device, DXHelp.GetTypeSize(typeof(short)) * conFaceCnt, Usage.WriteOnly, mPoolMode, true);
				Buffer2 = mSkyIBuffer[2].Lock(0, DXHelp.GetTypeSize(typeof(short)) * conFaceCnt, LockFlags.Discard);
				Buffer2.Write(SkyIndex);
				mSkyIBuffer[2].Unlock();
			}
			//スカイシェーダー用パラメータ
			private void SetValue(clsCore mCore)
			{
				// Per-frame material, blend and camera values shared by all sky techniques; also
				// sets the vertex declaration before any draw.
				Effect.SetValue(MaterialCloudColor, mCore.CloudColor);
				Effect.SetValue(MaterialAtmosphereColor, mCore.AtmosphereColor);
				Effect.SetValue(CloudBlendValue, mCore.CloudBlend);
				Effect.SetValue(AtmosphereBlendValue, mCore.AtmosphereBlend);
				Effect.SetValue(CameraPosition, new Vector4(mCore.CameraEye.X, mCore.CameraEye.Y, mCore.CameraEye.Z, 1));
				//共通情報
				Device.VertexDeclaration = SkyDeclaration;
			}
			//スカイシェーダー用パラメータ
			private unsafe void LightUpdate(clsCore mCore)
			{
				// Light directions and colours are uploaded as raw arrays of three entries, so
				// both core arrays must hold at least three elements.
				fixed (Vector3* pLightDir = mCore.LightDir)
				{
					fixed (ColorValue* pLightDiffuse = mCore.LightDiffuse)
					{
						Effect.SetValue(LightDirection, (void*)pLightDir, sizeof(Vector3) * 3);
						Effect.SetValue(LightDiffuse, (void*)pLightDiffuse, sizeof(ColorValue) * 3);
					}
				}
				Effect.SetValue(Fogend, mCore.FogendSky);
				// The shader receives fog end and the span from fog start to end.
				Effect.SetValue(Fogrange, mCore.FogendSky - mCore.FogstartSky);
				//霧有り
				Device.RenderState.FogColor = mCore.FogColorSky;
				// Ambient is the product of sun ambient, sky ambient and the first light's diffuse
				// colour.
				Effect.SetValue(LightAmbient, ColorOperator.Modulate(ColorOperator.Modulate(mCore.SunAmbient, mCore.SkyAmbient), mCore.LightDiffuse[0]));
				Effect.SetValue(ZenithColor, mCore.ZenithColor);
				// Only for a walk-through camera under water on a plane does the sun fade; every
				// other case uses the full sun colour.
				if (!mCore.boolSphere && mCore.CameraMode == clsCore.CAMERA_MODE.WalkThrough && mCore.CameraEcolayer == Ecolayer.UnderWater)
				{
					float FlashLight = Vector3.Dot(mCore.CameraPlaceUp, mCore.LightDir[0]);
					// Camera depth scaled by PlanetRadius / BackPlane, made larger when the camera
					// pitches upward.
					float Depth = mCore.Camera.WalkThroughCameraDepth * mCore.PlanetRadius / mCore.BackPlane;
					if (mCore.WalkThroughPitch > 0)
					{
						Depth *= 1 + mCore.WalkThroughPitch;
					}
					FlashLight -= Depth * (mCore.SunSize + 3) * 1 / 250;
					// Light from above, reduced by depth, is compared to the sun size: above 0.1 ×
					// SunSize full colour, below 0.05 × SunSize black, in between a linear ramp.
					if (FlashLight > mCore.SunSize * 0.1f)
					{
						Effect.SetValue(SunDiffuse, mCore.SunColor);
					}
					else if (FlashLight < mCore.SunSize * 0.05f)
					{
						Effect.SetValue(SunDiffuse, new ColorValue(0, 0, 0));
					}
					else
					{
						// Ramp from 0 to 1 across the middle band: with SunSize 1 and FlashLight
						// 0.075, the scale is 0.075 / 0.05 − 1 = 0.5.
						FlashLight = FlashLight / (mCore.SunSize * 0.05f) - 1;
						Effect.SetValue(SunDiffuse, ColorOperator.Scale(mCore.SunColor, FlashLight));
					}
				}
				else
				{
					Effect.SetValue(SunDiffuse, mCore.SunColor);
				}
				// Distance between camera height and sky height over 5, capped at 1, so SkyRange
				// stays between 14 and 15; a distance of 2.5 gives 14.5.
				float kgnAlt = Math.Abs(mCore.CameraMapPosition.Z - mCore.SkyHeight) / 5.0f;
				if (kgnAlt > 1.0f) kgnAlt = 1.0f;
				Effect.SetValue(SkyRange, 1f * (15 - kgnAlt));
			}
			//スカイを表示する
			public void Render(clsCore mCore, TILE_SORT[] TileSort, int TileSortNum, Texture[] d3dTexSky, TILE[] SkyTile, Matrix SunMatrix)
			{
				// Sky layers draw without depth writes or culling, then these states are restored
				// to depth writes on, counter-clockwise culling and solid fill.
				Device.RenderState.ZBufferWriteEnable = false; // Turn off DepthBuffer writing
				Device.RenderState.CullMode = Cull.None;
				if (mCore.boolWireframe) Device.RenderState.FillMode = FillMode.WireFrame;
				SetValue(mCore);
				// The wireframe path draws tiles in FrameMove order, since sorting happens only in
				// the shaded path.
				if (mCore.boolWireframe)
				{
					WireRender(mCore, TileSort, TileSortNum, d3dTexSky, SkyTile);
				}
				else
				{
					LightUpdate(mCore);
					Device.RenderState.AlphaBlendEnable = true;
					//大気を表示
					if (TileSortNum != 0)
					{
						// Sorts only the valid prefix; the sky, clouds and wireframe loops all
						// read it from the end to draw far to near.
						Array.Sort(TileSort, 0, TileSortNum);
						if (mCore.CameraEcolayer != Ecolayer.UnderWater)
						{
							SkyRender(mCore, TileSort, TileSortNum, d3dTexSky, SkyTile);
						}
					}
					//太陽を表示
					if (mCore.SunSize != 0)
					{
						// The sun is drawn between atmosphere and clouds, so clouds blend over it;
						// a sun size of 0 skips it.
						SunRender(mCore, SunMatrix);
					}
					//雲を表示
					if (mCore.CameraEcolayer != Ecolayer.UnderWater)
					{
						// Under water, atmosphere and clouds are skipped and only the sun can be
						// drawn.
						CloudRender(mCore, TileSort, TileSortNum, d3dTexSky, SkyTile);
					}
					Device.RenderState.AlphaBlendEnable = false;
				}
				Device.RenderState.CullMode = Cull.CounterClockwise;
				Device.RenderState.ZBufferWriteEnable = true;
				if (mCore.boolWireframe) Device.RenderState.FillMode = FillMode.Solid;
			}
			//ワイヤーフレームを表示する
			private void WireRender(clsCore mCore, TILE_SORT[] TileSort, int TileSortNum, Texture[] d3dTexSky, TILE[] SkyTile)
			{
				// The wireframe technique draws every recorded tile with its stored world matrix.
				Effect.Technique = RenderWire;
				int Count = Effect.Begin(FX.None);
				int cnt;
				for (cnt = 0; cnt < Count; cnt++)
				{
					Effect.BeginPass(cnt);
					//スカイ地図の描画（後ろの物から表示していく）
					for (int cnt1 = TileSortNum - 1; cnt1 >= 0; cnt1--)
					{
						DrawSky(mCore, TileSort[cnt1], d3dTexSky, SkyTile);
					}
					Effect.EndPass();
				}
				Effect.End();
			}
			//大気を表示する
			private void SkyRender(clsCore mCore, TILE_SORT[] TileSort, int TileSortNum, Texture[] d3dTexSky, TILE[] SkyTile)
			{
				// Technique follows the active light count 1–3; any other count leaves the
				// previously assigned technique in place.
				if (mCore.boolSphere)
				{
					switch (mCore.ActiveLights)
					{
						case 1:
							Effect.Technique = Sky1Light;
							break;
						case 2:
							Effect.Technique = Sky2Light;
							break;
						case 3:
							Effect.Technique = Sky3Light;
							break;
					}
				}
				else
				{
					//表面
					Vector3 vecNormal = Vector3.TransformNormal(new Vector3(0, 1, 0), TileSort[0].World);
					Effect.SetValue(NormalWorldSpace, new Vector4(vecNormal.X, vecNormal.Y, vecNormal.Z, 1));
					//膨らみの表現
					Location tmpLocation = mCore.CameraMapPosition;
					tmpLocation.Z = mCore.SkyHeight;
					// Camera map position lifted to sky height and converted to world space gives
					// the centre of the swelling effect.
					Vector3 tmpVector = mCore.mapLocationToPlanet(tmpLocation);
					Effect.SetValue(SwellingPosition, new Vector4(tmpVector.X, tmpVector.Y, tmpVector.Z, 1));
					float RadiusTemp;
					// Swelling radius is the smaller plane dimension times SkyPlaneSwelling.
					if (mCore.PlaneSizeX < mCore.PlaneSizeZ) RadiusTemp = mCore.PlaneSizeX * mCore.SkyPlaneSwelling;
					else RadiusTemp = mCore.PlaneSizeZ * mCore.SkyPlaneSwelling;
					Effect.SetValue(SwellingRadius, RadiusTemp);
					switch (mCore.ActiveLights)
					{
						case 1:
							Effect.Technique = PlaneSky1Light;
							break;
						case 2:
							Effect.Technique = PlaneSky2Light;
							break;
						case 3:
							Effect.Technique = PlaneSky3Light;
							break;
					}
				}
				// Every pass redraws all visible tiles far to near.
				int Count = Effect.Begin(FX.None);
				int cnt;
				for (cnt = 0; cnt < Count; cnt++)
				{
					Effect.BeginPass(cnt);
					//スカイ地図の描画（後ろの物から表示していく）
					for (int cnt1 = TileSortNum - 1; cnt1 >= 0; cnt1--)
					{
						DrawSky(mCore, TileSort[cnt1], d3dTexSky, SkyTile);
					}
					Effect.EndPass();
				}
				Effect.End();
			}
			//太陽を表示する
			private void SunRender(clsCore mCore, Matrix SunMatrix)
			{
				// The sun is drawn without fog; the fog state is restored from the core
				// afterwards.
				Device.RenderState.FogEnable = false;
				if (!mWPFDx.Enabled)
				{
					// When the WPF helper is disabled the sun is blended additively, and standard
					// alpha blending is set back after the draw.
					Device.RenderState.SourceBlend = Blend.SourceColor;
					Device.RenderState.DestinationBlend = Blend.One;
				}
				Effect.Technique = RenderSun;
				// The sun uses its own matrix rather than a tile world matrix.
				Effect.SetValue(worldViewProjection, SunMatrix * mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
				Effect.SetValue(SunSurface, mSunTexture);
				int Passes = Effect.Begin(FX.None);
				int cnt;
				for (cnt = 0; cnt < Passes; cnt++)
				{
					Effect.BeginPass(cnt);
					//太陽の描画
					Device.SetStreamSource(0, mSunMesh, 0);
					// Four vertices as a strip give the two triangles of the quad.
					Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
					Effect.EndPass();
				}
				Effect.End();
				if (!mWPFDx.Enabled)
				{
					Device.RenderState.SourceBlend = Blend.SourceAlpha;
					Device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
				}
				Device.RenderState.FogEnable = mCore.boolFogEnable;
			}
			//雲を表示する
			private void CloudRender(clsCore mCore, TILE_SORT[] TileSort, int TileSortNum, Texture[] d3dTexSky, TILE[] SkyTile)
			{
				// Same light-count selection as SkyRender, using the cloud techniques for sphere
				// or plane.
				if (mCore.boolSphere)
				{
					switch (mCore.ActiveLights)
					{
						case 1:
							Effect.Technique = Cloud1Light;
							break;
						case 2:
							Effect.Technique = Cloud2Light;
							break;
						case 3:
							Effect.Technique = Cloud3Light;
							break;
					}
				}
				else
				{
					switch (mCore.ActiveLights)
					{
						case 1:
							Effect.Technique = PlaneCloud1Light;
							break;
						case 2:
							Effect.Technique = PlaneCloud2Light;
							break;
						case 3:
							Effect.Technique = PlaneCloud3Light;
							break;
					}
				}
				// Clouds redraw the same sorted tiles far to near after the sun.
				int Passes = Effect.Begin(FX.None);
				int cnt;
				for (cnt = 0; cnt < Passes; cnt++)
				{
					Effect.BeginPass(cnt);
					//スカイ地図の描画（後ろの物から表示していく）
					for (int cnt1 = TileSortNum - 1; cnt1 >= 0; cnt1--)
					{
						DrawSky(mCore, TileSort[cnt1], d3dTexSky, SkyTile);
					}
					Effect.EndPass();
				}
				Effect.End();
			}
			//１枚のタイルを表示する
			private void DrawSky(clsCore mCore, TILE_SORT Tile, Texture[] d3dTexSky, TILE[] SkyTile)
			{
				// Decodes the Index built in FrameSky: remainder picks the shared mesh, quotient
				// picks the map entry's cloud texture.
				int TileNo = Tile.Index % SkyTile.Length;
				int IndexSurface = Tile.Index / SkyTile.Length;
				Effect.SetValue(worldMatrix, Tile.World);
				Effect.SetValue(worldViewProjection, Tile.World * mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
				Effect.SetValue(CloudSurface, d3dTexSky[IndexSurface]);
				// Parameters change inside an active pass, so they must be committed before the
				// draw.
				Effect.CommitChanges();
				Device.SetStreamSource(0, SkyTile[TileNo].VBuffer, 0);
				Device.Indices = mSkyIBuffer[Tile.IBufferNo];
				// Each tile draws its 45 vertices as 192 / 3 = 64 triangles in the order of its
				// chosen index buffer.
				Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, conVertexCnt, 0, conFaceCnt / 3);
			}
			//スカイの 頂点フォーマット構造体
			public struct TRIGANGLE_FORMAT
			{
				/// <summary>
				/// 12-byte position plus two 4-byte floats; must match the declaration offsets and
				/// the vertex buffer stride.
				/// </summary>
				public const int StrideSize = 20;
				public Microsoft.DirectX.Vector3 Position;
				public float U, V;
			}
		}
	}
}
