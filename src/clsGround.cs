/*
 * Builds, updates and draws the ground mesh of a sphere or plane whose faces come from mCore.Map,
 * and applies brush edits to the cells of those faces. Heights are rebuilt from the layered noise
 * in mCore.NoiseGround (HeightNoise), then per-cell normals (GroundNormal), then GenerateTiles
 * turns each face into 9×9-vertex tiles written to vertex buffers, with an extra mirrored row of
 * tiles on the face diagonal. Each frame, FrameMove sets per-tile visibility and detail level, and
 * GroundEffect.Render draws each tile with the index buffer that suits its level and its
 * neighbours' levels, batching level-0 tiles into one buffer per face. Vertex buffers exist only
 * after InitDeviceObjects, so GenerateTiles, Update, Reset and Remake need it to have run first.
 * Pick, EditFrame, SelectNext and ConnectEditCell turn a picking ray into a ring-shaped cell
 * selection that edits height, paint, water, rocks, life, overflow and drain points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Reflection;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet
{
	//球体の地表
	class clsGround{
		//*******
		//地表描画
		//*******

		//地形テクスチャ
		public bool GrassTextureSet(string value)
		{
			// Only the file name is kept in mCore, so the loader always joins it with
			// mCore.GetDirectoryName. The result is that of the reload: false only when opening or
			// decoding the file threw. The other five setters below follow the same two steps for
			// their own texture.
			mCore.strGrassTexture = mCore.RemoveDirectory( value);
			return GrassTextureLoad();
		}
		public bool RockTextureSet(string value)
		{
			mCore.strRockTexture = mCore.RemoveDirectory( value);
			return RockTextureLoad();
		}
		public bool BeachTextureSet(string value)
		{
			mCore.strBeachTexture = mCore.RemoveDirectory( value);
			return BeachTextureLoad();
		}
		public bool FlowerTextureSet(string value)
		{
			mCore.strFlowerTexture = mCore.RemoveDirectory( value);
			return FlowerTextureLoad();
		}
		public bool StoneTextureSet(string value)
		{
			mCore.strStoneTexture = mCore.RemoveDirectory( value);
			return StoneTextureLoad();
		}
		public bool MaskTextureSet(string value)
		{
			mCore.strMaskTexture = mCore.RemoveDirectory( value);
			return MaskTextureLoad();
		}
		/// <summary>
		/// User-chosen textures, one per surface kind. Each is null until its loader succeeds, and
		/// the shader falls back to its built-in texture whenever the matching name in mCore is
		/// empty.
		/// </summary>
		Texture musrGrass;		// GrassSurfaceテクスチャ
		Texture musrRock; 	// RockSurfaceテクスチャ
		Texture musrBeach;		//砂浜テクスチャ
		Texture musrFlower;		//花単色テクスチャ
		Texture musrStone;		//石ブロックテクスチャ
		Texture musrMask;		//マスクパターンテクスチャ
		//パーティクル情報
		public clsRock Rock;

        //コア情報
        private clsCore mCore;
        //描画排他
        private readonly object LockObject = new object();

		/******************/
		//構造と初期化の処理

		//コンストラクタ
		public clsGround(clsCore Core){
			// The core object is shared with the maps, shaders and rock system, and all terrain
			// data lives there; this class keeps only GPU buffers, user textures and edit state.
			mCore = Core;

			//ノイズ初期化
			if(mCore.NoiseGround[0].Noise == null){
				// The noise layers are created only the first time, when layer 0 has no noise yet,
				// so state already held in mCore keeps its seeds and rotations. Layers 0 to 3 get
				// base sizes 1, 4, 16 and 64 and a weight in Pow (0.5 for the first, 1 for the
				// rest); each layer gets a random yaw, pitch and roll in [0, π) baked into mtxRot.
				mCore.NoiseGround[0].Noise = new clsNoise(mCore.Rnd.Next(), 3);
				mCore.NoiseGround[0].Noise.bmX = 1;
				mCore.NoiseGround[0].Noise.bmY = Lib.bmY(1, mCore.NoiseAspect);
				mCore.NoiseGround[0].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseGround[0].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseGround[0].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
				mCore.NoiseGround[0].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseGround[0].Yaw, mCore.NoiseGround[0].Pitch, mCore.NoiseGround[0].Roll);
				mCore.NoiseGround[0].Pow = 0.5f;
                mCore.NoiseGround[1].Noise = new clsNoise(mCore.Rnd.Next(), 3);
                mCore.NoiseGround[1].Noise.bmX = 4;
                mCore.NoiseGround[1].Noise.bmY = Lib.bmY(4, mCore.NoiseAspect);
                mCore.NoiseGround[1].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[1].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[1].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[1].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseGround[1].Yaw, mCore.NoiseGround[1].Pitch, mCore.NoiseGround[1].Roll);
                mCore.NoiseGround[1].Pow = 1f;
                mCore.NoiseGround[2].Noise = new clsNoise(mCore.Rnd.Next(), 3);
                mCore.NoiseGround[2].Noise.bmX = 16;
                mCore.NoiseGround[2].Noise.bmY = Lib.bmY(16, mCore.NoiseAspect);
                mCore.NoiseGround[2].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[2].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[2].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[2].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseGround[2].Yaw, mCore.NoiseGround[2].Pitch, mCore.NoiseGround[2].Roll);
                mCore.NoiseGround[2].Pow = 1f;
                mCore.NoiseGround[3].Noise = new clsNoise(mCore.Rnd.Next(), 3);
                mCore.NoiseGround[3].Noise.bmX = 64;
                mCore.NoiseGround[3].Noise.bmY = Lib.bmY(64, mCore.NoiseAspect);
                mCore.NoiseGround[3].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[3].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[3].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[3].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseGround[3].Yaw, mCore.NoiseGround[3].Pitch, mCore.NoiseGround[3].Roll);
                mCore.NoiseGround[3].Pow = 1f;
                mCore.NoiseGround[4].Noise = new clsNoise(mCore.Rnd.Next(), 3);
                // Layers 4 and 5 get only a seed and a random rotation; their base size and Pow
                // are left as they are.
                mCore.NoiseGround[4].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[4].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[4].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[4].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseGround[4].Yaw, mCore.NoiseGround[4].Pitch, mCore.NoiseGround[4].Roll);
                mCore.NoiseGround[5].Noise = new clsNoise(mCore.Rnd.Next(), 3);
                mCore.NoiseGround[5].Yaw = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[5].Pitch = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[5].Roll = (float)(mCore.Rnd.NextDouble() * Math.PI);
                mCore.NoiseGround[5].mtxRot = Matrix.RotationYawPitchRoll(mCore.NoiseGround[5].Yaw, mCore.NoiseGround[5].Pitch, mCore.NoiseGround[5].Roll);
			}

			//地形情報
			mDiaTile = new DIAMOND_TILE[mCore.Map.Length];
			// One DIAMOND_TILE per map face, holding TileCount×TileCount regular tiles plus
			// TileCount tiles for the mirrored half of the diagonal. Vertex buffers are not
			// created here; InitVBuffer does that once a device exists.
			for(int i=0; i<mDiaTile.Length; i++){
				mDiaTile[i] = new DIAMOND_TILE();
				mDiaTile[i].TerrainTile = new TILE[mCore.TileCount, mCore.TileCount];
				mDiaTile[i].TerrainTileMid = new TILE[mCore.TileCount];
				for(int h=0;h<mCore.TileCount;h++){
					for(int w=0;w<mCore.TileCount;w++){
						// Four corner vertices per tile, filled by GenerateTiles and used by Pick
						// and by level-0 drawing. Both vertex formats are allocated so either
						// topping mode can be used later.
						mDiaTile[i].TerrainTile[w, h].VFrameTopping = new GroundEffect.TRIANGLE_TOPPING_FORMAT[4];
						mDiaTile[i].TerrainTile[w, h].VFrame = new GroundEffect.TRIANGLE_FORMAT[4];
					}
					mDiaTile[i].TerrainTileMid[h].VFrameTopping = new GroundEffect.TRIANGLE_TOPPING_FORMAT[4];
					mDiaTile[i].TerrainTileMid[h].VFrame = new GroundEffect.TRIANGLE_FORMAT[4];
				}
			}

			//編集点表示情報
			mEditPoint = new clsPlanet.EditEffect.POINT_FORMAT[mconEditPointMax];

			//高さと法線生成
			HeightNoise();
			// Normals are computed from the heights just produced, so this has to follow
			// HeightNoise. GenerateTiles is not called here because the vertex buffers do not
			// exist yet.
			GroundNormal();

			//岩石情報
			Rock = new clsRock(mCore);
		}

		//開放
		public void Dispose(){

			// Each user texture is disposed only if it was loaded.
			if(musrGrass != null) musrGrass.Dispose();
			if(musrRock != null) musrRock.Dispose();
			if(musrBeach != null) musrBeach.Dispose();
			if(musrFlower != null) musrFlower.Dispose();
			if(musrStone != null) musrStone.Dispose();
			if(musrMask != null) musrMask.Dispose();

			//地表VBuffer
			for(int i=0; i<mDiaTile.Length; i++){
				for(int h=0;h<mCore.TileCount;h++){
					for(int w=0;w<mCore.TileCount;w++){
						// The tile buffers are disposed without null checks, so Dispose expects
						// InitDeviceObjects (through InitVBuffer) to have created them.
						mDiaTile[i].TerrainTile[w, h].VBuffer.Dispose();
					}
					mDiaTile[i].TerrainTileMid[h].VBuffer.Dispose();
				}
				mDiaTile[i].L0Buffer.Dispose();
			}
			//編集表示VBuffer
			if(mEditBuffer != null) mEditBuffer.Dispose();
			// The edit, overflow and drain buffers are optional: the overflow and drain buffers
			// exist only while their lists are non-empty, so each is checked for null.
			if(mOverflowBuffer != null) mOverflowBuffer.Dispose();
			if(mDrainBuffer != null) mDrainBuffer.Dispose();

			//岩石情報
			Rock.Dispose();
		}

		//時間経過による処理
		public void Update(float passDay){

			// タイムを進める
			mCore.GroundTime += passDay * mCore.GroundTimeScale;
			//再度処理
			HeightNoise();
			// GroundTime first advances by passDay × GroundTimeScale; for example 2 days at scale
			// 0.5 moves the noise time by 1. Heights are then regenerated from noise at the new
			// time, normals follow the new heights, and GenerateTiles uploads both.
			GroundNormal();
			GenerateTiles();

			// Landslide runs after the tiles are built, so any cell change it makes reaches the
			// vertex buffers at the next GenerateTiles, not this one.
			Landslide();

			//地形編集に伴う流れ表示
			UpdateFlow();

			// Clearing this flag tells other code that the ground edits made since the last
			// rebuild are now in the mesh.
			mCore.boolEditGroudRemake = false;
		}

		//地表リセット
		public void Reset(){

			// The accumulated base offsets are zeroed before HeightNoise, which calls
			// totalBaseStart and totalBaseEnd around the noise pass.
			mCore.TotalBase = 0;
			mCore.TotalBaseShift = 0;

			//生成処理
			HeightNoise();
			GroundNormal();
			GenerateTiles();
		}
		//地形再構築
		public void Remake(){
			// Unlike Update and Reset, heights are not regenerated from noise, so hand-edited
			// heights survive; only normals and vertex data are rebuilt.
			GroundNormal();
			GenerateTiles();
			mCore.boolEditGroudRemake = false;
		}

		//フレームと可視性更新
		public void FrameMove(){
			//視線方向に対しての面の回転
			for(int i=0; i<mCore.loopNum; i++){
				// Every face is processed twice per shift copy, once for the left-bottom half and
				// once for the right-up half, because each half has its own tile matrix.
				for(int No=0; No<mDiaTile.Length; No++){
					FrameTerrain(true, ref mDiaTile[No], mCore.Map[No], i);
					FrameTerrain(false, ref mDiaTile[No], mCore.Map[No], i);
				}
			}
		}
		//地形 フレーム処理
		private void FrameTerrain(bool boolLeftBottom, ref DIAMOND_TILE DTile, clsMap Map, int ShiftNo){
			// Tile-local positions go through the face half's matrix, the shift for this copy,
			// then the view matrix, so all tests below happen in view space.
			Matrix mtxTerrain = Map.mtxTile(boolLeftBottom) * Matrix.Translation(mCore.loopData[ShiftNo].ShiftLatitude) * mCore.Clip.ViewMatrix;
			// The detail thresholds scale with radius and the LOD factor. For PlanetRadius 100 and
			// PlanetLOD 1: LevelScale = −50, so Level1 = −50, Level2 = −100, Level3 = −200.
			float LevelScale = - mCore.PlanetRadius / 2 * mCore.PlanetLOD;
			float Level1 = LevelScale;
			float Level2 = LevelScale * 2;
			float Level3 = LevelScale * 4;
			//視線ベクトルとタイルの面との角度
			for(int h=0; h < mCore.TileCount; h++){
				for(int w=0; w < mCore.TileCount; w++){
					//可視範囲と可視性
					if(h >= w && boolLeftBottom == true || h < w && boolLeftBottom == false){
						// The left-down triangle of tile (w, h) belongs to the left-bottom half
						// when h ≥ w and to the right-up half when h < w, so each triangle is
						// tested in exactly one of the two calls.
						Vector3 vecNormal = Vector3.TransformNormal(Map.GTile[w, h].NormalLD, mtxTerrain);
						Vector3 vecCenter = Vector3.TransformCoordinate(Map.GTile[w, h].CenterLD, mtxTerrain);
						// The triangle is marked hidden when the dot product of its view-space
						// normal and its direction from the eye falls below its SideCheck
						// threshold. That threshold is lowered for tiles with a larger height
						// range, so rough tiles are culled less eagerly than flat ones; triangles
						// that pass this test go on to the sphere-in-view test.
						if(Vector3.Dot(vecNormal, Vector3.Normalize(vecCenter)) < Map.GTile[w, h].SideCheckLD){
							Map.GTile[w, h].VisibleLD[ShiftNo] = false;
						}else Map.GTile[w, h].VisibleLD[ShiftNo] = mCore.Clip.SphereVisibleView(vecCenter, Map.GTile[w, h].RadiusLD);
					}
					//可視範囲と可視性
					if(h > w && boolLeftBottom == true || h <= w && boolLeftBottom == false){
						// The right-up triangle uses the opposite split, h > w for the left-bottom
						// half and h ≤ w for the right-up half, so diagonal tiles get their
						// right-up triangle in the right-up call.
						Vector3 vecNormal = Vector3.TransformNormal(Map.GTile[w, h].NormalRU, mtxTerrain);
						Vector3 vecCenter = Vector3.TransformCoordinate(Map.GTile[w, h].CenterRU, mtxTerrain);
						if(Vector3.Dot(vecNormal, Vector3.Normalize(vecCenter)) < Map.GTile[w, h].SideCheckRU){
							Map.GTile[w, h].VisibleRU[ShiftNo] = false;
						}else Map.GTile[w, h].VisibleRU[ShiftNo] = mCore.Clip.SphereVisibleView(vecCenter, Map.GTile[w, h].RadiusRU);
					}
					//距離とDetailレベル
					if(h >= w && boolLeftBottom == true || h < w && boolLeftBottom == false){
						// The level is chosen from the view-space Z of the tile centre. With the
						// −50/−100/−200 example, Z = −80 fails Level1 but passes Level2, giving
						// LEVEL_2; Z = −250 gives LEVEL_0. boolAllLevel forces LEVEL_3 everywhere.
						Vector3 vecCenter = Vector3.TransformCoordinate(Map.GTile[w, h].Center, mtxTerrain);
						if(mCore.boolAllLevel == true) Map.GTile[w, h].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_3;
						else if(vecCenter.Z > Level1) Map.GTile[w, h].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_3;
						else if(vecCenter.Z > Level2) Map.GTile[w, h].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_2;
						else if(vecCenter.Z > Level3) Map.GTile[w, h].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_1;
						else Map.GTile[w, h].DetailLevel[ShiftNo] = clsMap.LEVEL.LEVEL_0;
					}
				}
			}
		}

		//地表ＤＲＡＷ処理
		public void Render(){
			//シェーダーRender
			mCore.GroundShader.SetTexture(mCore, musrGrass, musrRock, musrBeach, musrFlower, musrStone, musrMask);
		    // GenerateTiles writes the vertex buffers under the same lock, so drawing never reads
		    // a buffer that is half rewritten.
		    lock (LockObject)
		    {
		        mCore.GroundShader.Render(mCore, mDiaTile);
		    }

			// Rocks are skipped only when the map view is showing the ground mask.
			if(mCore.boolMapMode == false || mCore.MapRenderMode != clsCore.MapRender.GroundMask){
				//岩描画
                Rock.Render();
			}
		}
		//編集点表示処理
		public void RenderEditPoint(){
			// Draws the overflow points, drain points and the outer ring of the current edit
			// selection built by EditFrame and GenerateFlow.
			mCore.EditShader.RenderPoint(mCore, mOverflowBuffer, mDrainBuffer, mEditBuffer, mEditPointCount);
		}

		/// <summary>
		/// A cell picked for editing, together with its face number, grid position and ring
		/// distance. editPow counts down from EditSize − 1 at the centre to 0 on the outer ring and
		/// is also the index into EditFrame's Fade table. A default value has a null Cell, which
		/// marks "no cell" throughout the selection code.
		/// </summary>
		private struct SELECT_CELL{	//編集選択用特殊セル構造体
			public int No;
			public clsMap.cellData Cell;
			public int X, Y;
			public int editPow;
			/// <summary>
			/// X and Y must already be inside the face, because the cell is read straight from
			/// Map[No].Cell; ConnectEditCell does the edge wrapping before calling this.
			/// </summary>
			public SELECT_CELL(clsCore Core, int intNo, int intX, int intY, int intPow){
				No = intNo;
				X = intX;
				Y = intY;
				editPow = intPow;
				Cell = Core.Map[No].Cell[X, Y];
			}
		}

		//テスト：法線描画
		private void NormalTest(){
			// Draws short green normal lines at the corner vertices shared between faces, using
			// the same position and normal transforms as GenerateTiles, so seams between faces can
			// be inspected.
			Vector3 vecLoop, vecNormal;
			clsMap.cellData Cell;
			Matrix mtxLoop;
			float HeightLoop;

			//LEFT 0
			int h = 0, w = mCore.FaceWidth;
			// Odd faces 1, 3, 5, 7, 9 at (FaceWidth, 0) are taken through the mirrored (right-up)
			// transform, so X and Z of the normal are negated as in GenerateTiles.
			for(int i=1; i<=9; i+=2){
				Cell = mCore.Map[i].ConnectCell(w, h);
				HeightLoop = Cell.GroundHeight;
				vecNormal = Cell.GroundNormal;
				//面座標計算
				vecLoop = mCore.getSwelling(mCore.FaceWidth - w, mCore.FaceWidth - h) * (mCore.PlanetRadius + HeightLoop);
				// The normal is turned from the flat cell frame into the swollen sphere frame at
				// the mirrored grid position, then into world space, and scaled by 5 so it is
				// visible.
				vecNormal = Vector3.TransformNormal(new Vector3(-vecNormal.X, vecNormal.Y, -vecNormal.Z), mCore.matSwelling[mCore.FaceWidth - w, mCore.FaceWidth - h]);
				mtxLoop = mCore.Map[i].mtxTile(false);
				vecLoop = Vector3.TransformCoordinate(vecLoop, mtxLoop);
				vecNormal = Vector3.Scale(Vector3.TransformNormal(vecNormal, mtxLoop), 5);
				mCore.EditShader.RenderLine(mCore, vecLoop, vecLoop + vecNormal, new ColorValue(0, 1, 0));
			}

			//RIGHT 0
			w = 0;
			h = mCore.FaceWidth;
			// Even faces 0, 2, 4, 6, 8 at (0, FaceWidth) use the unmirrored left-bottom transform.
			for(int i=0; i<=8; i+=2){
				Cell = mCore.Map[i].ConnectCell(w, h);
				HeightLoop = Cell.GroundHeight;
				vecNormal = Cell.GroundNormal;
				//面座標計算
				vecLoop = mCore.getSwelling(w, h) * (mCore.PlanetRadius + HeightLoop);
				vecNormal = Vector3.TransformNormal(vecNormal, mCore.matSwelling[w, h]);
				mtxLoop = mCore.Map[i].mtxTile(true);
				vecLoop = Vector3.TransformCoordinate(vecLoop, mtxLoop);
				vecNormal = Vector3.Scale(Vector3.TransformNormal(vecNormal, mtxLoop), 5);
				mCore.EditShader.RenderLine(mCore, vecLoop, vecLoop + vecNormal, new ColorValue(0, 1, 0));
			}

			//RIGHT 2
			h = mCore.FaceWidth;
			w = mCore.FaceWidth;
			{
				int i = 0;
				Cell = mCore.Map[i].ConnectCell(w, h);
				HeightLoop = Cell.GroundHeight;
				vecNormal = Cell.GroundNormal;
				//面座標計算
				vecLoop = mCore.getSwelling(w, h) * (mCore.PlanetRadius + HeightLoop);
				vecNormal = Vector3.TransformNormal(vecNormal, mCore.matSwelling[w, h]);
				mtxLoop = mCore.Map[i].mtxTile(true);
				vecLoop = Vector3.TransformCoordinate(vecLoop, mtxLoop);
				vecNormal = Vector3.Scale(Vector3.TransformNormal(vecNormal, mtxLoop), 5);
				mCore.EditShader.RenderLine(mCore, vecLoop, vecLoop + vecNormal, new ColorValue(0, 1, 0));
			}

			//LEFT 2
			h = 0;
			w = 0;
			{
				int i = 2;
				Cell = mCore.Map[i].ConnectCell(w, h);
				HeightLoop = Cell.GroundHeight;
				vecNormal = Cell.GroundNormal;
				//面座標計算
				vecLoop = mCore.getSwelling(w, h) * (mCore.PlanetRadius + HeightLoop);
				vecNormal = Vector3.TransformNormal(vecNormal, mCore.matSwelling[w, h]);
				mtxLoop = mCore.Map[i].mtxTile(true);
				vecLoop = Vector3.TransformCoordinate(vecLoop, mtxLoop);
				vecNormal = Vector3.Scale(Vector3.TransformNormal(vecNormal, mtxLoop), 5);
				mCore.EditShader.RenderLine(mCore, vecLoop, vecLoop + vecNormal, new ColorValue(0, 1, 0));
			}

			//RIGHT 1
			h = mCore.FaceWidth;
			w = 0;
			{
				int i = 1;
				Cell = mCore.Map[i].ConnectCell(w, h);
				HeightLoop = Cell.GroundHeight;
				vecNormal = Cell.GroundNormal;
				//面座標計算
				vecLoop = mCore.getSwelling(w, h) * (mCore.PlanetRadius + HeightLoop);
				vecNormal = Vector3.TransformNormal(vecNormal, mCore.matSwelling[w, h]);
				mtxLoop = mCore.Map[i].mtxTile(true);
				vecLoop = Vector3.TransformCoordinate(vecLoop, mtxLoop);
				vecNormal = Vector3.Scale(Vector3.TransformNormal(vecNormal, mtxLoop), 5);
				mCore.EditShader.RenderLine(mCore, vecLoop, vecLoop + vecNormal, new ColorValue(0, 1, 0));
			}

			//LEFT 1
			h = mCore.FaceWidth;
			w = mCore.FaceWidth;
			{
				int i = 1;
				Cell = mCore.Map[i].ConnectCell(w, h);
				HeightLoop = Cell.GroundHeight;
				vecNormal = Cell.GroundNormal;
				//面座標計算
				vecLoop = mCore.getSwelling(w, h) * (mCore.PlanetRadius + HeightLoop);
				vecNormal = Vector3.TransformNormal(vecNormal, mCore.matSwelling[w, h]);
				mtxLoop = mCore.Map[i].mtxTile(true);
				vecLoop = Vector3.TransformCoordinate(vecLoop, mtxLoop);
				vecNormal = Vector3.Scale(Vector3.TransformNormal(vecNormal, mtxLoop), 5);
				mCore.EditShader.RenderLine(mCore, vecLoop, vecLoop + vecNormal, new ColorValue(0, 1, 0));
			}

			//RIGHT 3
			h = 0;
			w = 0;
			{
				int i = 3;
				Cell = mCore.Map[i].ConnectCell(w, h);
				HeightLoop = Cell.GroundHeight;
				vecNormal = Cell.GroundNormal;
				//面座標計算
				vecLoop = mCore.getSwelling(w, h) * (mCore.PlanetRadius + HeightLoop);
				vecNormal = Vector3.TransformNormal(vecNormal, mCore.matSwelling[w, h]);
				mtxLoop = mCore.Map[i].mtxTile(true);
				vecLoop = Vector3.TransformCoordinate(vecLoop, mtxLoop);
				vecNormal = Vector3.Scale(Vector3.TransformNormal(vecNormal, mtxLoop), 5);
				mCore.EditShader.RenderLine(mCore, vecLoop, vecLoop + vecNormal, new ColorValue(0, 1, 0));
			}

			//LEFT 3
			h = 0;
			w = mCore.FaceWidth;
			{
				int i = 2;
				Cell = mCore.Map[i].ConnectCell(w, h);
				HeightLoop = Cell.GroundHeight;
				vecNormal = Cell.GroundNormal;
				//面座標計算
				vecLoop = mCore.getSwelling(mCore.FaceWidth - w, mCore.FaceWidth - h) * (mCore.PlanetRadius + HeightLoop);
				vecNormal = Vector3.TransformNormal(new Vector3(-vecNormal.X, vecNormal.Y, -vecNormal.Z), mCore.matSwelling[mCore.FaceWidth - w, mCore.FaceWidth - h]);
				mtxLoop = mCore.Map[i].mtxTile(false);
				vecLoop = Vector3.TransformCoordinate(vecLoop, mtxLoop);
				vecNormal = Vector3.Scale(Vector3.TransformNormal(vecNormal, mtxLoop), 5);
				mCore.EditShader.RenderLine(mCore, vecLoop, vecLoop + vecNormal, new ColorValue(0, 1, 0));
			}

		}


		//地形テクスチャ読み込み
		private bool GrassTextureLoad(){
			// The old texture is released first, so on a failed load the field stays null and the
			// shader has no user texture for this slot.
			if(musrGrass != null){ musrGrass.Dispose(); musrGrass = null; }
			if(mCore.strGrassTexture != ""){
				try{
					// An exception from opening or decoding the file is caught and turned into
					// false; the caller collects those names.
					Stream st = System.IO.File.Open(System.IO.Path.Combine(mCore.GetDirectoryName,mCore.strGrassTexture), FileMode.Open);
					// The user texture is created only when the pool mode is Managed; in any other
					// pool mode the field stays null but the method still reports success.
					if(mCore.PoolMode == Pool.Managed) musrGrass = new Texture(mCore.GroundShader.Device, st, Usage.AutoGenerateMipMap, mCore.PoolMode);
					st.Close();
					return true;
				}catch{
					return false;
				}
			}
			// An empty name means the built-in texture is used, which counts as success.
			return true;
		}

		private bool RockTextureLoad(){
			if(musrRock != null){ musrRock.Dispose(); musrRock = null; }
			if(mCore.strRockTexture != ""){
				try{
					Stream rk = System.IO.File.Open(System.IO.Path.Combine(mCore.GetDirectoryName,mCore.strRockTexture), FileMode.Open);
					if(mCore.PoolMode == Pool.Managed) musrRock = new Texture(mCore.GroundShader.Device, rk, Usage.AutoGenerateMipMap, mCore.PoolMode);
					rk.Close();
					return true;
				}catch{
					return false;
				}
			}
			return true;
		}

		private bool BeachTextureLoad(){
			if(musrBeach != null){ musrBeach.Dispose(); musrBeach = null; }
			if(mCore.strBeachTexture != ""){
				try{
					Stream bc = System.IO.File.Open(System.IO.Path.Combine(mCore.GetDirectoryName,mCore.strBeachTexture), FileMode.Open);
					if(mCore.PoolMode == Pool.Managed) musrBeach = new Texture(mCore.GroundShader.Device, bc, Usage.AutoGenerateMipMap, mCore.PoolMode);
					bc.Close();
					return true;
				}catch{
					return false;
				}
			}
			return true;
		}

		private bool FlowerTextureLoad(){
			if(musrFlower != null){ musrFlower.Dispose(); musrFlower = null; }
			if(mCore.strFlowerTexture != ""){
				try{
					Stream fw = System.IO.File.Open(System.IO.Path.Combine(mCore.GetDirectoryName,mCore.strFlowerTexture), FileMode.Open);
					if(mCore.PoolMode == Pool.Managed) musrFlower = new Texture(mCore.GroundShader.Device, fw, Usage.AutoGenerateMipMap, mCore.PoolMode);
					fw.Close();
					return true;
				}catch{
					return false;
				}
			}
			return true;
		}

		private bool StoneTextureLoad(){
			if(musrStone != null){ musrStone.Dispose(); musrStone = null; }
			if(mCore.strStoneTexture != ""){
				try{
					Stream st = System.IO.File.Open(System.IO.Path.Combine(mCore.GetDirectoryName,mCore.strStoneTexture), FileMode.Open);
					if(mCore.PoolMode == Pool.Managed) musrStone = new Texture(mCore.GroundShader.Device, st, Usage.AutoGenerateMipMap, mCore.PoolMode);
					st.Close();
					return true;
				}catch{
					return false;
				}
			}
			return true;
		}

		private bool MaskTextureLoad(){
			if(musrMask != null){ musrMask.Dispose(); musrMask = null; }
			if(mCore.strMaskTexture != ""){
				try{
					Stream st = System.IO.File.Open(System.IO.Path.Combine(mCore.GetDirectoryName,mCore.strMaskTexture), FileMode.Open);
					if(mCore.PoolMode == Pool.Managed) musrMask = new Texture(mCore.GroundShader.Device, st, Usage.AutoGenerateMipMap, mCore.PoolMode);
					st.Close();
					return true;
				}catch{
					return false;
				}
			}
			return true;
		}

		//地表D3Dデバイス
		public string InitDeviceObjects()
		{
			// Each failing texture name is appended with a trailing space so InitDeviceObjects can
			// return one message listing all of them.
			string ShortTexture = "";
			if(GrassTextureLoad() == false) ShortTexture += mCore.strGrassTexture + " ";
			if(RockTextureLoad() == false) ShortTexture += mCore.strRockTexture + " ";
			if(BeachTextureLoad() == false) ShortTexture += mCore.strBeachTexture + " ";
			if(FlowerTextureLoad() == false) ShortTexture += mCore.strFlowerTexture + " ";
			if(StoneTextureLoad() == false) ShortTexture += mCore.strStoneTexture + " ";
			if(MaskTextureLoad() == false) ShortTexture += mCore.strMaskTexture + " ";

			// Buffers must exist before GenerateTiles writes to them and before Rock or
			// GenerateFlow build their own data.
			InitVBuffer();

			//編集表示VBuffer
			mEditBuffer = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(clsPlanet.EditEffect.POINT_FORMAT), mconEditPointMax,
						mCore.GroundShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);

			//再生成適用処理
			GenerateTiles();
			//岩石D3Dデバイス
			ShortTexture += Rock.InitDeviceObjects();
			//流れ表示
			GenerateFlow();

			// A non-empty result ends with a fixed Japanese "not found" suffix and a line break;
			// an empty string means all textures loaded.
			if(ShortTexture != "") ShortTexture += "が見つかりません。\r\n";
			return ShortTexture;
		}
		public void InitVBuffer(){
			//地表VBuffer
			if(mDiaTile[0].TerrainTile[0, 0].VBuffer != null){
				// When buffers already exist, as after a device reset or a change of topping mode,
				// all of them are disposed before new ones are created. The check looks only at
				// the first tile and assumes the rest were created with it.
				for(int i=0; i<mDiaTile.Length; i++){
					for(int h=0;h<mCore.TileCount;h++){
						for(int w=0;w<mCore.TileCount;w++){
							mDiaTile[i].TerrainTile[w, h].VBuffer.Dispose();
						}
						mDiaTile[i].TerrainTileMid[h].VBuffer.Dispose();
					}
					mDiaTile[i].L0Buffer.Dispose();
				}
			}
			//表示数値
			int faceVtxNum = 81;
			// The buffer element type must match boolToppingEnable, because GenerateTiles writes
			// the matching vertex array and GroundEffect picks the matching vertex declaration.
			if(mCore.boolToppingEnable == true){
				for(int i=0; i<mDiaTile.Length; i++){
					for(int h=0;h<mCore.TileCount;h++){
						for(int w=0;w<mCore.TileCount;w++){
							//通常タイル
							mDiaTile[i].TerrainTile[w, h].VBuffer = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(GroundEffect.TRIANGLE_TOPPING_FORMAT),
							faceVtxNum, mCore.GroundShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
						}
						//斜め方向のタイル
						mDiaTile[i].TerrainTileMid[h].VBuffer = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(GroundEffect.TRIANGLE_TOPPING_FORMAT),
						faceVtxNum, mCore.GroundShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
					}
					// The level-0 buffer holds up to three vertices per tile for each of the
					// TileCount² tiles; for TileCount 8 that is 192 vertices. GroundEffect.Render
					// sizes its staging arrays to the same count.
					mDiaTile[i].L0Buffer = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(GroundEffect.TRIANGLE_TOPPING_FORMAT),
							mCore.TileCount * mCore.TileCount * 3, mCore.GroundShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
				}
			}else{
				for(int i=0; i<mDiaTile.Length; i++){
					for(int h=0;h<mCore.TileCount;h++){
						for(int w=0;w<mCore.TileCount;w++){
							//通常タイル
							mDiaTile[i].TerrainTile[w, h].VBuffer = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(GroundEffect.TRIANGLE_FORMAT),
							faceVtxNum, mCore.GroundShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
						}
						//斜め方向のタイル
						mDiaTile[i].TerrainTileMid[h].VBuffer = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(GroundEffect.TRIANGLE_FORMAT),
						faceVtxNum, mCore.GroundShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
					}
					mDiaTile[i].L0Buffer = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(GroundEffect.TRIANGLE_FORMAT),
							mCore.TileCount * mCore.TileCount * 3, mCore.GroundShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
				}
			}

		}

		//ポリゴンタイル生成
		private void GenerateTiles(){
			//Triangle作製
			GroundEffect.TRIANGLE_TOPPING_FORMAT[,] vecFaceTopping = null;
			// Only the arrays for the active vertex format are allocated; the other pair stays
			// null.
			GroundEffect.TRIANGLE_TOPPING_FORMAT[] vecMidTopping = null;
			GroundEffect.TRIANGLE_FORMAT[,] vecFace = null;
			GroundEffect.TRIANGLE_FORMAT[] vecMid = null;
			// These arrays span the whole face grid of (FaceWidth + 1)² vertices and are reused
			// for each face.
			if(mCore.boolToppingEnable == true){
				vecFaceTopping = new GroundEffect.TRIANGLE_TOPPING_FORMAT[mCore.FaceWidth + 1, mCore.FaceWidth + 1];
				vecMidTopping = new GroundEffect.TRIANGLE_TOPPING_FORMAT[mCore.FaceWidth + 1];
			}else{
				vecFace = new GroundEffect.TRIANGLE_FORMAT[mCore.FaceWidth + 1, mCore.FaceWidth + 1];
				vecMid = new GroundEffect.TRIANGLE_FORMAT[mCore.FaceWidth + 1];
			}
			// Plain copies of every vertex position and normal, handed to Rock.GenerateRock after
			// each face is processed.
			Vector3[,] vecEditFace = new Vector3[mCore.FaceWidth + 1, mCore.FaceWidth + 1];
			Vector3[,] vecEditNormal = new Vector3[mCore.FaceWidth + 1, mCore.FaceWidth + 1];

			//頂点データ計算
			for(int no=0; no<mCore.Map.Length; no++){
				// The loop runs to FaceWidth inclusive, so ConnectCell is asked for coordinates
				// one past the face's own cell range, giving the shared edge vertices.
				for(int h=0; h < mCore.FaceWidth + 1; h++){
					for(int w=0; w < mCore.FaceWidth + 1; w++){
						// Cells are read through ConnectCell for every vertex, including those
						// with w or h equal to FaceWidth.
						clsMap.cellData Cell = mCore.Map[no].ConnectCell(w, h);
                        Vector3 Normal = Cell.GroundNormal;
                        float Height = Cell.GroundHeight;

						if(mCore.boolToppingEnable == true){
							//面座標計算
							if(w > h){
								// A face is a diamond split along w = h. Vertices with w > h
								// belong to the mirrored half and are placed at (FaceWidth − w,
								// FaceWidth − h); that half is later drawn through mtxTile(false).
								// On a sphere the position is the swelling direction scaled by
								// radius plus height; on a plane it is the flat grid point with Y
								// set to the height.
								if(mCore.boolSphere == true) vecFaceTopping[w, h].Position = mCore.getSwelling(mCore.FaceWidth - w, mCore.FaceWidth - h) * (mCore.PlanetRadius + Height);
								else{
									vecFaceTopping[w, h].Position = mCore.getPlane(mCore.FaceWidth - w, mCore.FaceWidth - h);
									vecFaceTopping[w, h].Position.Y = Height;
								}
								// In the mirrored half the cell normal is turned half a revolution
								// about Y, negating X and Z, before the swelling rotation at the
								// mirrored grid position, matching the mirrored position.
								if(mCore.boolSphere == true) vecFaceTopping[w, h].Normal = Vector3.TransformNormal(new Vector3(-Normal.X, Normal.Y, -Normal.Z), mCore.matSwelling[mCore.FaceWidth - w, mCore.FaceWidth - h]);
								else vecFaceTopping[w, h].Normal = new Vector3(-Normal.X, Normal.Y, -Normal.Z);
							}else{
								if(mCore.boolSphere == true) vecFaceTopping[w, h].Position = mCore.getSwelling(w, h) * (mCore.PlanetRadius + Height);
								else{
									vecFaceTopping[w, h].Position = mCore.getPlane(w, h);
									vecFaceTopping[w, h].Position.Y = Height;
								}
								if(mCore.boolSphere == true) vecFaceTopping[w, h].Normal = Vector3.TransformNormal(Normal, mCore.matSwelling[w, h]);
								else vecFaceTopping[w, h].Normal = Normal;
							}
							// The edit copies are taken after the half-dependent position and
							// normal are chosen, so rocks use the same surface as the mesh.
							vecEditFace[w, h] = vecFaceTopping[w, h].Position;
							vecEditNormal[w, h] = vecFaceTopping[w, h].Normal;
							// The texture coordinates are sheared by half a step per row to follow
							// the triangular grid. For GroundTextureScale 1 at w = 4, h = 2: U =
							// 2/8 = 0.25 and V = (4 − 1)/8 = 0.375.
							vecFaceTopping[w, h].U = mCore.GroundTextureScale * h / 8;
							vecFaceTopping[w, h].V = mCore.GroundTextureScale * (w - h * 0.5f) / 8;
							vecFaceTopping[w, h].Diffuse = colSurface(Cell);
							vecFaceTopping[w, h].Stuff = Cell.vecStuff;
							// The depth attenuation is derived from water height above the ground
							// at this cell.
							vecFaceTopping[w, h].DepthLose = mCore.DepthLoseVector3(Cell.WaterHeight - Cell.GroundHeight);
							vecFaceTopping[w, h].Topping = Cell.vecTopping;
							vecFaceTopping[w, h].Flower = Cell.vecFlower;
							vecFaceTopping[w, h].Stone = Cell.vecStoneColor;
							// A diagonal vertex is needed twice: the main array keeps its
							// unmirrored placement for the left-bottom half, and vecMid keeps a
							// mirrored copy with flipped normal for the right-up half of the
							// diagonal tiles.
							if(w == h){//中央頂点
								vecMidTopping[w] = vecFaceTopping[w, h];
								if(mCore.boolSphere == true) vecMidTopping[w].Position = mCore.getSwelling(mCore.FaceWidth - w, mCore.FaceWidth - h) * (mCore.PlanetRadius + Height);
								else{
									vecMidTopping[w].Position = mCore.getPlane(mCore.FaceWidth - w, mCore.FaceWidth - h);
									vecMidTopping[w].Position.Y = Height;
								}
								if(mCore.boolSphere == true) vecMidTopping[w].Normal = Vector3.TransformNormal(new Vector3(-Normal.X, Normal.Y, -Normal.Z), mCore.matSwelling[mCore.FaceWidth - w, mCore.FaceWidth - h]);
								else vecMidTopping[w].Normal = new Vector3(-Normal.X, Normal.Y, -Normal.Z);
							}
						}else{
							//面座標計算
							if(w > h){
								if(mCore.boolSphere == true) vecFace[w, h].Position = mCore.getSwelling(mCore.FaceWidth - w, mCore.FaceWidth - h) * (mCore.PlanetRadius + Height);
								else{
									vecFace[w, h].Position = mCore.getPlane(mCore.FaceWidth - w, mCore.FaceWidth - h);
									vecFace[w, h].Position.Y = Height;
								}
								if(mCore.boolSphere == true) vecFace[w, h].Normal = Vector3.TransformNormal(new Vector3(-Normal.X, Normal.Y, -Normal.Z), mCore.matSwelling[mCore.FaceWidth - w, mCore.FaceWidth - h]);
								else vecFace[w, h].Normal = new Vector3(-Normal.X, Normal.Y, -Normal.Z);
							}else{
								if(mCore.boolSphere == true) vecFace[w, h].Position = mCore.getSwelling(w, h) * (mCore.PlanetRadius + Height);
								else{
									vecFace[w, h].Position = mCore.getPlane(w, h);
									vecFace[w, h].Position.Y = Height;
								}
								if(mCore.boolSphere == true) vecFace[w, h].Normal = Vector3.TransformNormal(Normal, mCore.matSwelling[w, h]);
								else vecFace[w, h].Normal = Normal;
							}
							vecEditFace[w, h] = vecFace[w, h].Position;
							vecEditNormal[w, h] = vecFace[w, h].Normal;
							vecFace[w, h].U = mCore.GroundTextureScale * h / 8;
							vecFace[w, h].V = mCore.GroundTextureScale * (w - h * 0.5f) / 8;
							vecFace[w, h].Diffuse = colSurface(Cell);
							vecFace[w, h].Stuff = Cell.vecStuff;
							vecFace[w, h].DepthLose = mCore.DepthLoseVector3(Cell.WaterHeight - Cell.GroundHeight);
							if(w == h){//中央頂点
								vecMid[w] = vecFace[w, h];
								if(mCore.boolSphere == true) vecMid[w].Position = mCore.getSwelling(mCore.FaceWidth - w, mCore.FaceWidth - h) * (mCore.PlanetRadius + Height);
								else{
									vecMid[w].Position = mCore.getPlane(mCore.FaceWidth - w, mCore.FaceWidth - h);
									vecMid[w].Position.Y = Height;
								}
								if(mCore.boolSphere == true) vecMid[w].Normal = Vector3.TransformNormal(new Vector3(-Normal.X, Normal.Y, -Normal.Z), mCore.matSwelling[mCore.FaceWidth - w, mCore.FaceWidth - h]);
								else vecMid[w].Normal = new Vector3(-Normal.X, Normal.Y, -Normal.Z);
							}
						}
					}
				}

				//タイル頂点バッファ生成
				if(mCore.boolToppingEnable == true){
					// Local vertex (4, 4), the middle of the 9×9 tile, is taken as the tile
					// centre.
					int vecNo = 4;
					GroundEffect.TRIANGLE_TOPPING_FORMAT[] vecAreaTopping = new GroundEffect.TRIANGLE_TOPPING_FORMAT[81];
					for(int i=0; i<mCore.TileCount; i++){
						for(int j=0; j<mCore.TileCount; j++){
							//リセット
							mCore.Map[no].GTile[j, i].MaxLD = float.MinValue;
							// Height bounds are reset before each tile so the min/max loops below
							// start from an empty range.
							mCore.Map[no].GTile[j, i].MaxRU = float.MinValue;
							mCore.Map[no].GTile[j, i].MinLD = float.MaxValue;
							mCore.Map[no].GTile[j, i].MinRU = float.MaxValue;
							// k runs 0 to 80 in row order, k = h × 9 + w, and indexTable maps it
							// to the slot the index buffers expect.
							int k = 0;
							for(int h=0; h<=8; h++){
								for(int w=0; w<=8; w++){
									// Adjacent tiles start conTileVerts apart in the face grid,
									// and each tile copies 9 vertices per side from it.
									vecAreaTopping[mCore.GroundShader.indexTable[k]] = vecFaceTopping[j*clsCore.conTileVerts + w, i*clsCore.conTileVerts + h];
									k++;
									clsMap.cellData Cell = mCore.Map[no].ConnectCell(j*clsCore.conTileVerts + w, i*clsCore.conTileVerts + h);
									//岩高さの最大最小
									if(w >= h){//LEFT
										// The left-down triangle covers w ≥ h and the right-up
										// triangle w ≤ h, so the local diagonal counts for both.
										// These bounds feed SideCheck and the global HeightMax and
										// HeightMin.
										if(mCore.Map[no].GTile[j, i].MaxLD < Cell.grdRockHeight) mCore.Map[no].GTile[j, i].MaxLD = Cell.grdRockHeight;
										if(mCore.Map[no].GTile[j, i].MinLD > Cell.grdRockHeight) mCore.Map[no].GTile[j, i].MinLD = Cell.grdRockHeight;
									}
									if(w <= h){//RIGHT
										// Same bounds for the right-up triangle of the tile.
										if(mCore.Map[no].GTile[j, i].MaxRU < Cell.grdRockHeight) mCore.Map[no].GTile[j, i].MaxRU = Cell.grdRockHeight;
										if(mCore.Map[no].GTile[j, i].MinRU > Cell.grdRockHeight) mCore.Map[no].GTile[j, i].MinRU = Cell.grdRockHeight;
									}
								}
							}
							// The stored centre comes from the face grid, not from vecAreaTopping,
							// so it keeps the unmirrored position.
							mCore.Map[no].GTile[j, i].Center = vecFaceTopping[j*clsCore.conTileVerts + vecNo, i*clsCore.conTileVerts + vecNo].Position;
							// For the tile just right of the diagonal, local vertex (0, 8), slot
							// 72 in row order, lies on the face diagonal and is replaced by the
							// mirrored copy from vecMid so it matches the diagonal tiles' right-up
							// half.
							if(i + 1 == j){
								vecAreaTopping[mCore.GroundShader.indexTable[72]] = vecMidTopping[i * clsCore.conTileVerts + clsCore.conTileVerts];
							}
							// The same lock as Render, so the draw never reads a buffer while it
							// is being rewritten here.
							lock(LockObject){
								GraphicsStream gs = mDiaTile[no].TerrainTile[j, i].VBuffer.Lock(0, 0, Microsoft.DirectX.Direct3D.LockFlags.NoSystemLock);
								gs.Write(vecAreaTopping);
								mDiaTile[no].TerrainTile[j, i].VBuffer.Unlock();
							}
							// Corners 0, 8, 72 and 80 are local (0,0), (8,0), (0,8) and (8,8);
							// they are used by Pick, CellTileCenterSet and level-0 drawing.
							mDiaTile[no].TerrainTile[j, i].VFrameTopping[0] = vecAreaTopping[mCore.GroundShader.indexTable[0]];
							mDiaTile[no].TerrainTile[j, i].VFrameTopping[1] = vecAreaTopping[mCore.GroundShader.indexTable[8]];
							mDiaTile[no].TerrainTile[j, i].VFrameTopping[2] = vecAreaTopping[mCore.GroundShader.indexTable[72]];
							mDiaTile[no].TerrainTile[j, i].VFrameTopping[3] = vecAreaTopping[mCore.GroundShader.indexTable[80]];

							// The last argument is true for the regular tile and false for the
							// mirrored diagonal tile below, passing the corners of each so the map
							// can store tile centre data for both halves.
							mCore.Map[no].CellTileCenterSet(ref mCore.Map[no].GTile[j, i],
								mDiaTile[no].TerrainTile[j, i].VFrameTopping[0].Position, mDiaTile[no].TerrainTile[j, i].VFrameTopping[1].Position,
								mDiaTile[no].TerrainTile[j, i].VFrameTopping[2].Position, mDiaTile[no].TerrainTile[j, i].VFrameTopping[3].Position, true);

							//TileのMid配列作成
							if(i == j){
								// For diagonal tiles the 9 local diagonal slots (k = w × 10) are
								// replaced with the mirrored vertices, and the result is written
								// to the separate diagonal buffer drawn for the right-up half;
								// off-diagonal slots keep the regular tile's data.
								for(int w=0; w<=8; w++){
									vecAreaTopping[mCore.GroundShader.indexTable[w+w*9]] = vecMidTopping[i*clsCore.conTileVerts + w];
								}
								lock(LockObject){
									GraphicsStream gsMid = mDiaTile[no].TerrainTileMid[i].VBuffer.Lock(0, 0, Microsoft.DirectX.Direct3D.LockFlags.NoSystemLock);
									gsMid.Write(vecAreaTopping);
									mDiaTile[no].TerrainTileMid[i].VBuffer.Unlock();
								}
								mDiaTile[no].TerrainTileMid[i].VFrameTopping[0] = vecAreaTopping[mCore.GroundShader.indexTable[0]];
								mDiaTile[no].TerrainTileMid[i].VFrameTopping[1] = vecAreaTopping[mCore.GroundShader.indexTable[8]];
								mDiaTile[no].TerrainTileMid[i].VFrameTopping[2] = vecAreaTopping[mCore.GroundShader.indexTable[72]];
								mDiaTile[no].TerrainTileMid[i].VFrameTopping[3] = vecAreaTopping[mCore.GroundShader.indexTable[80]];
								mCore.Map[no].CellTileCenterSet(ref mCore.Map[no].GTile[j, i], mDiaTile[no].TerrainTileMid[i].VFrameTopping[0].Position, mDiaTile[no].TerrainTileMid[i].VFrameTopping[1].Position,
									mDiaTile[no].TerrainTileMid[i].VFrameTopping[2].Position, mDiaTile[no].TerrainTileMid[i].VFrameTopping[3].Position, false);

							}
						}
					}
					// Rocks are regenerated per face from the full-grid positions and normals just
					// computed.
					Rock.GenerateRock(no, vecEditFace, vecEditNormal);
				}else{
					// Same steps as the topping branch above, with the smaller vertex format.
					int vecNo = 4;
					GroundEffect.TRIANGLE_FORMAT[] vecArea = new GroundEffect.TRIANGLE_FORMAT[81];
					for(int i=0; i<mCore.TileCount; i++){
						for(int j=0; j<mCore.TileCount; j++){
							//リセット
							mCore.Map[no].GTile[j, i].MaxLD = float.MinValue;
							mCore.Map[no].GTile[j, i].MaxRU = float.MinValue;
							mCore.Map[no].GTile[j, i].MinLD = float.MaxValue;
							mCore.Map[no].GTile[j, i].MinRU = float.MaxValue;
							int k = 0;
							for(int h=0; h<=8; h++){
								for(int w=0; w<=8; w++){
									vecArea[mCore.GroundShader.indexTable[k]] = vecFace[j*clsCore.conTileVerts + w, i*clsCore.conTileVerts + h];
									k++;
									clsMap.cellData Cell = mCore.Map[no].ConnectCell(j*clsCore.conTileVerts + w, i*clsCore.conTileVerts + h);
									//岩高さの最大最小
									if(w >= h){//LEFT
										if(mCore.Map[no].GTile[j, i].MaxLD < Cell.grdRockHeight) mCore.Map[no].GTile[j, i].MaxLD = Cell.grdRockHeight;
										if(mCore.Map[no].GTile[j, i].MinLD > Cell.grdRockHeight) mCore.Map[no].GTile[j, i].MinLD = Cell.grdRockHeight;
									}
									if(w <= h){//RIGHT
										if(mCore.Map[no].GTile[j, i].MaxRU < Cell.grdRockHeight) mCore.Map[no].GTile[j, i].MaxRU = Cell.grdRockHeight;
										if(mCore.Map[no].GTile[j, i].MinRU > Cell.grdRockHeight) mCore.Map[no].GTile[j, i].MinRU = Cell.grdRockHeight;
									}
								}
							}
							mCore.Map[no].GTile[j, i].Center = vecFace[j*clsCore.conTileVerts + vecNo, i*clsCore.conTileVerts + vecNo].Position;
							if(i + 1 == j){
								vecArea[mCore.GroundShader.indexTable[72]] = vecMid[i * clsCore.conTileVerts + clsCore.conTileVerts];
							}
							lock(LockObject){
								GraphicsStream gs = mDiaTile[no].TerrainTile[j, i].VBuffer.Lock(0, 0, Microsoft.DirectX.Direct3D.LockFlags.NoSystemLock);
								gs.Write(vecArea);
								mDiaTile[no].TerrainTile[j, i].VBuffer.Unlock();
							}
							mDiaTile[no].TerrainTile[j, i].VFrame[0] = vecArea[mCore.GroundShader.indexTable[0]];
							mDiaTile[no].TerrainTile[j, i].VFrame[1] = vecArea[mCore.GroundShader.indexTable[8]];
							mDiaTile[no].TerrainTile[j, i].VFrame[2] = vecArea[mCore.GroundShader.indexTable[72]];
							mDiaTile[no].TerrainTile[j, i].VFrame[3] = vecArea[mCore.GroundShader.indexTable[80]];

							mCore.Map[no].CellTileCenterSet(ref mCore.Map[no].GTile[j, i],
								mDiaTile[no].TerrainTile[j, i].VFrame[0].Position, mDiaTile[no].TerrainTile[j, i].VFrame[1].Position,
								mDiaTile[no].TerrainTile[j, i].VFrame[2].Position, mDiaTile[no].TerrainTile[j, i].VFrame[3].Position, true);

							//TileのMid配列作成
							if(i == j){
								for(int w=0; w<=8; w++){
									vecArea[mCore.GroundShader.indexTable[w+w*9]] = vecMid[i*clsCore.conTileVerts + w];
								}
								lock(LockObject){
									GraphicsStream gsMid = mDiaTile[no].TerrainTileMid[i].VBuffer.Lock(0, 0, Microsoft.DirectX.Direct3D.LockFlags.NoSystemLock);
									gsMid.Write(vecArea);
									mDiaTile[no].TerrainTileMid[i].VBuffer.Unlock();
								}
								mDiaTile[no].TerrainTileMid[i].VFrame[0] = vecArea[mCore.GroundShader.indexTable[0]];
								mDiaTile[no].TerrainTileMid[i].VFrame[1] = vecArea[mCore.GroundShader.indexTable[8]];
								mDiaTile[no].TerrainTileMid[i].VFrame[2] = vecArea[mCore.GroundShader.indexTable[72]];
								mDiaTile[no].TerrainTileMid[i].VFrame[3] = vecArea[mCore.GroundShader.indexTable[80]];
								mCore.Map[no].CellTileCenterSet(ref mCore.Map[no].GTile[j, i], mDiaTile[no].TerrainTileMid[i].VFrame[0].Position, mDiaTile[no].TerrainTileMid[i].VFrame[1].Position,
									mDiaTile[no].TerrainTileMid[i].VFrame[2].Position, mDiaTile[no].TerrainTileMid[i].VFrame[3].Position, false);

							}
						}
					}
					Rock.GenerateRock(no, vecEditFace, vecEditNormal);
				}
			}

			//地面の高さ設定
			mCore.HeightMax = float.MinValue;
			// Global height bounds are rebuilt from every tile's rock-height range after all faces
			// are done.
			mCore.HeightMin = float.MaxValue;
			for(int No=0; No<mCore.Map.Length; No++){
				for(int h=0; h<mCore.TileCount; h++){
					for(int w=0; w<mCore.TileCount; w++){
						if(mCore.HeightMax < mCore.Map[No].GTile[w, h].MaxLD) mCore.HeightMax = mCore.Map[No].GTile[w, h].MaxLD;
						if(mCore.HeightMax < mCore.Map[No].GTile[w, h].MaxRU) mCore.HeightMax = mCore.Map[No].GTile[w, h].MaxRU;
						if(mCore.HeightMin > mCore.Map[No].GTile[w, h].MinLD) mCore.HeightMin = mCore.Map[No].GTile[w, h].MinLD;
						if(mCore.HeightMin > mCore.Map[No].GTile[w, h].MinRU) mCore.HeightMin = mCore.Map[No].GTile[w, h].MinRU;
						// SideCheck = −sqrt(range × GroundHeight / OneUnit) / 2 − 0.05. A flat
						// tile gets −0.05; a range of 4 with GroundHeight and OneUnit of 1 gives
						// −sqrt(4)/2 − 0.05 = −1.05, below any dot product of unit vectors, so
						// such a tile is never culled by facing in FrameTerrain.
						mCore.Map[No].GTile[w, h].SideCheckLD = -(float)Math.Sqrt(((mCore.Map[No].GTile[w, h].MaxLD - mCore.Map[No].GTile[w, h].MinLD) * mCore.GroundHeight) / mCore.OneUnit) / 2 - 0.05f;
						mCore.Map[No].GTile[w, h].SideCheckRU = -(float)Math.Sqrt(((mCore.Map[No].GTile[w, h].MaxRU - mCore.Map[No].GTile[w, h].MinRU) * mCore.GroundHeight) / mCore.OneUnit) / 2 - 0.05f;
					}
				}
			}
		}

		//面色数値セット
		private ColorValue colSurface(clsMap.cellData Cell){
			// In temperature view the stored colour is replaced by a heat map after
			// TemperatureCalc updates the cell's temperature.
			if(mCore.boolTemperatureShow == true){
				Cell.TemperatureCalc();//温度補正
				float Temperature = Cell.Temperature;
				// Positive temperature fades white to red: 0.3 gives (1, 0.7, 0.7) and anything
				// above 1 is pure red. Negative fades white to green: −0.5 gives (0.5, 1, 0.5) and
				// below −1 is pure green.
				if(Temperature > 0){
					if(Temperature > 1) return new ColorValue(1, 0, 0);
					else return new ColorValue(1, 1 - Temperature, 1 - Temperature);
				}else{
					if(Temperature < -1) return new ColorValue(0, 1, 0);
					else return new ColorValue(1 + Temperature, 1, 1 + Temperature);
				}
			}else return Cell.colSurface;
		}


		//隆起設定
		private void HeightNoise(){
			//基準を決める
			clsMap.totalBaseStart(mCore);
			//球体処理(基準をクリアしたらまず平均)
			if(mCore.boolSphere){
				// On a sphere each face takes heights from noise, then the poles are handled
				// separately by HeightNoisePole.
				for(int i=0; i<mCore.Map.Length; i++){
					mCore.Map[i].HeightNoise(mCore.NoiseGround, mCore.GroundTime);
				}
				// Called after all faces, so the pole step sees every face's new heights.
				clsMap.HeightNoisePole(mCore, mCore.NoiseGround, mCore.GroundTime);
			}else{
				// On a plane each face uses the flat noise variant and there are no poles.
				for(int i=0; i<mCore.Map.Length; i++){
					mCore.Map[i].HeightNoisePlane(mCore.NoiseGround, mCore.GroundTime);
				}
			}
			//基準をクリア
			clsMap.totalBaseEnd(mCore);
		}

		//法線計算
		private void GroundNormal(){
			// Every face gets normals first, then the sphere's pole cells, which join several
			// faces, get theirs.
			for(int i=0; i<mCore.Map.Length; i++){
				mCore.Map[i].GroundNormal();
			}
			//極点法線追検索
			if(mCore.boolSphere) clsMap.GroundNormalPole(mCore);
		}

		//レイピック（編集点選択：着弾点までの距離は省略）
		public void Pick(Vector3 rayPosition, Vector3 rayDirection){
			//内部パラメータ
			IntersectInformation result;

			//頂点情報を作成して判定
			Vector3[] vecFrame = new Vector3[6];

			//手前に位置する点を回収
			float minDist = 1000000;

			//鉛直方向判定
			for(int No = 0; No<mDiaTile.Length; No++){
				//縦軸から判定開始
				for(int i=0; i<mCore.TileCount; i++){
					//横軸から判定開始
					for(int j=0;j<mCore.TileCount;j++){
						// Off-diagonal tiles lie in one half only, so both triangles come from the
						// same regular tile.
						if(j != i){
							//対角線以外
							if(mCore.boolToppingEnable == true){
								// The tile's quad is split into (0, 72, 80) and (80, 8, 0), the
								// same two triangles that level-0 drawing uses.
								vecFrame[0] = mDiaTile[No].TerrainTile[j, i].VFrameTopping[0].Position;
								vecFrame[1] = mDiaTile[No].TerrainTile[j, i].VFrameTopping[2].Position;
								vecFrame[2] = mDiaTile[No].TerrainTile[j, i].VFrameTopping[3].Position;

								vecFrame[3] = mDiaTile[No].TerrainTile[j, i].VFrameTopping[3].Position;
								vecFrame[4] = mDiaTile[No].TerrainTile[j, i].VFrameTopping[1].Position;
								vecFrame[5] = mDiaTile[No].TerrainTile[j, i].VFrameTopping[0].Position;
							}else{
								vecFrame[0] = mDiaTile[No].TerrainTile[j, i].VFrame[0].Position;
								vecFrame[1] = mDiaTile[No].TerrainTile[j, i].VFrame[2].Position;
								vecFrame[2] = mDiaTile[No].TerrainTile[j, i].VFrame[3].Position;

								vecFrame[3] = mDiaTile[No].TerrainTile[j, i].VFrame[3].Position;
								vecFrame[4] = mDiaTile[No].TerrainTile[j, i].VFrame[1].Position;
								vecFrame[5] = mDiaTile[No].TerrainTile[j, i].VFrame[0].Position;
							}

							//タイル座標の変換
							if(j < i){
								// Tiles below the diagonal (j < i) use the left-bottom matrix and
								// the rest the mirrored one, matching FrameTerrain.
								for(int k=0; k<6; k++){
									vecFrame[k] = Vector3.TransformCoordinate(vecFrame[k], mCore.Map[No].mtxTile(true));
								}
							}else{
								for(int k=0; k<6; k++){
									vecFrame[k] = Vector3.TransformCoordinate(vecFrame[k], mCore.Map[No].mtxTile(false));
								}
							}

						}else{
							//対角線の頂点
							if(mCore.boolToppingEnable == true){
								//左下判定
								vecFrame[0] = mDiaTile[No].TerrainTile[j, i].VFrameTopping[0].Position;
								// A diagonal tile takes its left-down triangle from the regular
								// tile through the left-bottom matrix and its right-up triangle
								// from the mirrored diagonal tile through the other matrix.
								vecFrame[1] = mDiaTile[No].TerrainTile[j, i].VFrameTopping[2].Position;
								vecFrame[2] = mDiaTile[No].TerrainTile[j, i].VFrameTopping[3].Position;
								for(int k=0; k<3; k++) vecFrame[k] = Vector3.TransformCoordinate(vecFrame[k], mCore.Map[No].mtxTile(true));
								//右上判定
								vecFrame[3] = mDiaTile[No].TerrainTileMid[j].VFrameTopping[3].Position;
								vecFrame[4] = mDiaTile[No].TerrainTileMid[j].VFrameTopping[1].Position;
								vecFrame[5] = mDiaTile[No].TerrainTileMid[j].VFrameTopping[0].Position;
								for(int k=3; k<6; k++) vecFrame[k] = Vector3.TransformCoordinate(vecFrame[k], mCore.Map[No].mtxTile(false));
							}else{
								//左下判定
								vecFrame[0] = mDiaTile[No].TerrainTile[j, i].VFrame[0].Position;
								vecFrame[1] = mDiaTile[No].TerrainTile[j, i].VFrame[2].Position;
								vecFrame[2] = mDiaTile[No].TerrainTile[j, i].VFrame[3].Position;
								for(int k=0; k<3; k++) vecFrame[k] = Vector3.TransformCoordinate(vecFrame[k], mCore.Map[No].mtxTile(true));
								//右上判定
								vecFrame[3] = mDiaTile[No].TerrainTileMid[j].VFrame[3].Position;
								vecFrame[4] = mDiaTile[No].TerrainTileMid[j].VFrame[1].Position;
								vecFrame[5] = mDiaTile[No].TerrainTileMid[j].VFrame[0].Position;
								for(int k=3; k<6; k++) vecFrame[k] = Vector3.TransformCoordinate(vecFrame[k], mCore.Map[No].mtxTile(false));
							}
						}


						//レイピック
						bool IntersectOK;
						// Only the nearest hit across all triangles is kept. U and V are the hit's
						// barycentric weights. For j = 2, i = 1, TileCount 8, U = 0.2 and V = 0.3:
						// X = 2.3/8 = 0.2875 and Y = 1.5/8 = 0.1875, both as fractions of the
						// face.
						IntersectOK = Geometry.IntersectTri(vecFrame[0], vecFrame[1], vecFrame[2], rayPosition, rayDirection, out result);
						if(IntersectOK == true && minDist > result.Dist){
							minDist = result.Dist;
							EditLocation.No = No;
							EditLocation.X = (j + result.V) / mCore.TileCount;
							EditLocation.Y = (i + (result.U + result.V)) / mCore.TileCount;
							EditLocation.Z = 0.5F;
						}

						//右上
						IntersectOK = Geometry.IntersectTri(vecFrame[3], vecFrame[4], vecFrame[5], rayPosition, rayDirection, out result);
						if(IntersectOK == true && minDist > result.Dist){
							minDist = result.Dist;
							//1 - ( V + U )を計算してテクスチャ座標の中央からの距離
							float CenterUV = 1 - (result.U + result.V);
							EditLocation.No = No;
							EditLocation.X = (j + CenterUV + result.U) / mCore.TileCount;
							EditLocation.Y = (i + CenterUV) / mCore.TileCount;
							EditLocation.Z = 0.5F;
						}
					}
				}
			}

		}

		//地形編集リアルタイム頂点選択
		public void EditFrame(){
			//編集表示
			if(EditLocationNow.No != EditLocation.No || EditLocationNow.X != EditLocation.X ||
				EditLocationNow.Y != EditLocation.Y || EditSizeNow != EditSize){//選択範囲に変更があったら

				// The selection is rebuilt only when the picked face, position or brush size
				// changed; the face-independent Z is not compared.
				EditLocationNow = EditLocation;
				EditSizeNow = EditSize;
				int No = EditLocation.No;
				// The face fraction is turned into a vertex index. For FaceWidth 64 and X =
				// 0.2875: 0.2875 × 65 − 0.5 = 18.19, truncated to 18.
				int X = (int)(EditLocation.X * (mCore.FaceWidth + 1) - 0.5f);
				int Y = (int)(EditLocation.Y * (mCore.FaceWidth + 1) - 0.5f);
				// The centre cell carries editPow EditSize − 1, the highest ring value.
				SELECT_CELL SELStart = ConnectEditCell(No, X, Y, EditSize - 1);
				// A null cell, from a face edge with no neighbour, leaves the old selection in
				// place.
				if(SELStart.Cell != null){

					//選択情報
					mEditSelect.Clear();
					mEditSelect.Add(SELStart);
					// Rings grow outward: each pass takes the cells of the current ring and adds
					// their unvisited neighbours with editPow one lower, until ring 0. Inside a
					// face this gives 1 + 6 + 12 = 19 cells for EditSize 3, and the outer ring of
					// 6 × (EditSize − 1) cells must fit in mEditPoint's mconEditPointMax slots.
					for(int pow=EditSize - 1; pow!= 0; pow--){
						int Count = mEditSelect.Count;
						for(int k=0; k<Count; k++){
							SELECT_CELL SELNow = mEditSelect[k];
							if(SELNow.editPow == pow){
								SelectNext(SELNow, pow - 1, mEditSelect);
							}
						}
					}

					//描画用の描画数を計算
					mEditPointCount = 0;
					foreach(SELECT_CELL item in mEditSelect){
						if(item.editPow == 0) mEditPointCount++;
					}
					//描画用の編集点座標をセット
					mEditPointCount = 0;
					// Only the outer ring (editPow 0) is shown, at each cell's grid fraction and
					// ground height mapped onto the planet.
					foreach(SELECT_CELL item in mEditSelect){
						if(item.editPow == 0){
							Location loc;
							loc.No = item.No;
							// Cell indices are divided by FaceWidth, not FaceWidth + 1, to give
							// the location fraction that mapLocationToPlanet takes.
							loc.X = (float)item.X / (float)mCore.FaceWidth;
							loc.Y = (float)item.Y / (float)mCore.FaceWidth;
							loc.Z = item.Cell.GroundHeight;
							mEditPoint[mEditPointCount].Position = mCore.mapLocationToPlanet(loc);
							mEditPointCount++;
						}
					}
					//選択描画バッファ転送
					clsPlanet.EditEffect.POINT_FORMAT[] sqEditPoint = (clsPlanet.EditEffect.POINT_FORMAT[])mEditBuffer.Lock(0, Microsoft.DirectX.Direct3D.LockFlags.NoSystemLock);
					for(int i=0; i<mEditPointCount; i++)	sqEditPoint[i] = mEditPoint[i];
					mEditBuffer.Unlock();
				}
			}

			//編集　実体編集所
			//高さ編集
			if(EditDrow == true){//カーソル表示出力状態の時は編集しない

				// The value change below runs only while EditDrow is true and applies again on
				// every call, so holding the brush keeps adding. Fade has one weight per ring and
				// the Target arrays one slot per selected cell, in mEditSelect order.
				float[] Fade = new float[EditSize];
				float[] CellTarget = new float[mEditSelect.Count];
				int TargetNum = 0;
				ColorValue[] TargetColor = new ColorValue[mEditSelect.Count];
				ColorValue ColorTarget = new ColorValue();
				Vector2[] TargetVec = new Vector2[mEditSelect.Count];

				//設定値を取得
				float Scale = 0;
				// Scale is the target value for Flat mode, and LimitScale damps the step in Paint
				// mode.
				float LimitScale = 1;
				switch(EditKind){
					case clsCore.EDIT_KIND.GroundHeight:
						mCore.boolEditGroudRemake = true;
						// Each case sets the remake flag its consumer checks and copies the
						// current values of the edited property into CellTarget or TargetColor.
						Scale = mCore.GroundHeight;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.GroundHeight;
						break;
					case clsCore.EDIT_KIND.WaterDepth:
						mCore.boolEditWaterRemake = true;
						Scale = mCore.GroundHeight;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.WaterVolume;
						break;
					case clsCore.EDIT_KIND.Surface:
						mCore.boolEditGroudRemake = true;
						ColorTarget = EditSurfaceColor;
						for(int i=0; i<mEditSelect.Count; i++) TargetColor[i] = mEditSelect[i].Cell.colSurface;
						break;
					case clsCore.EDIT_KIND.Rock:
						mCore.boolEditGroudRemake = true;
						Scale = 5;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.vecStuff.X;
						break;
					case clsCore.EDIT_KIND.Grass:
						mCore.boolEditGroudRemake = true;
						Scale = 5;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.vecStuff.Y;
						break;
					case clsCore.EDIT_KIND.Beach:
						mCore.boolEditGroudRemake = true;
						Scale = 5;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.vecStuff.Z;
						break;
					case clsCore.EDIT_KIND.Stone:
						mCore.boolEditGroudRemake = true;
						Scale = 1;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.vecTopping.X;
						break;
					case clsCore.EDIT_KIND.Flower:
						mCore.boolEditGroudRemake = true;
						Scale = 1;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.vecTopping.Y;
						break;
					case clsCore.EDIT_KIND.Snow:
						mCore.boolEditGroudRemake = true;
						Scale = 1;
						LimitScale = 0.1f;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.vecTopping.Z;
						break;
					case clsCore.EDIT_KIND.FlowerColor:
						mCore.boolEditGroudRemake = true;
						break;
					case clsCore.EDIT_KIND.StoneColor:
						mCore.boolEditGroudRemake = true;
						ColorTarget = EditStoneColor;
						for(int i=0; i<mEditSelect.Count; i++) TargetColor[i] = new ColorValue(mEditSelect[i].Cell.vecStoneColor.X, mEditSelect[i].Cell.vecStoneColor.Y, mEditSelect[i].Cell.vecStoneColor.Z);
						break;
					case clsCore.EDIT_KIND.Stream:
						mCore.boolEditWaterRemake = true;
						Scale = 0.1f;
						LimitScale = 0.01f;
						for(int i=0; i<mEditSelect.Count; i++) TargetVec[i] = mEditSelect[i].Cell.watStream;
						break;
					case clsCore.EDIT_KIND.SetRock:
						mCore.boolEditGroudRemake = true;
						// For placed rocks the Flat target is one and a half units expressed in
						// ground-height units; the same value later caps rock on DIG cells.
						Scale = mCore.OneUnit * 1.5f / mCore.GroundHeight;
						LimitScale = 0.1f;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.grdRock;
						break;
					case clsCore.EDIT_KIND.Base://液体基準
						mCore.boolEditGroudRemake = true;
						Scale = 0.5f;
						LimitScale = 0.1f;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.grdBase;
						break;
					case clsCore.EDIT_KIND.Cloud://雲
						mCore.boolEditSkyTextureRemake = true;
						Scale = 1;
						LimitScale = 0.1f;
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = mEditSelect[i].Cell.skyCloud;
						break;
				}
				// A smoothstep over ring position: s = (i + 1)/EditSize, fade = 3s² − 2s³. For
				// EditSize 3: ring 0 gets 0.259, ring 1 gets 0.741 and the centre ring 2 gets 1,
				// so the brush is strongest in the middle.
				for(int i=0; i<EditSize; i++){//域内の値比率を計算
					float SingleFade = (float)(i + 1) / (float)EditSize;
					SingleFade = -2 * (float)Math.Pow(SingleFade, 3) + 3 * (float)Math.Pow(SingleFade, 2);
					Fade[i] = SingleFade;
				}


				//値データセット
				switch(EditKind){
					case clsCore.EDIT_KIND.GroundHeight:
					case clsCore.EDIT_KIND.WaterDepth:
					case clsCore.EDIT_KIND.Rock:
					case clsCore.EDIT_KIND.Grass:
					case clsCore.EDIT_KIND.Beach:
					case clsCore.EDIT_KIND.Stone:
					case clsCore.EDIT_KIND.Flower:
					case clsCore.EDIT_KIND.Snow:
					case clsCore.EDIT_KIND.SetRock:
					case clsCore.EDIT_KIND.Base:
					case clsCore.EDIT_KIND.Cloud:
						switch(EditPaintMode){
							case clsCore.EDIT_PAINT.Paint:
									// Paint adds Fade × LimitScale × EditDepth; for the centre
									// with the default depth 0.1 and LimitScale 1, a height rises
									// by 0.1 per call, and by 0.0259 on the outer ring of size 3.
									for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] += (Fade[mEditSelect[i].editPow] * LimitScale * EditDepth);
								break;
							case clsCore.EDIT_PAINT.Flat:
								// Flat blends toward Scale × EditDepth by the ring's fade. With
								// Scale 5 and depth 0.1 the target is 0.5, so a centre cell jumps
								// straight to 0.5 and an outer cell moves 25.9% of the way.
								Scale *= EditDepth;
								for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = CellTarget[i] * (1 - Fade[mEditSelect[i].editPow]) + Scale * Fade[mEditSelect[i].editPow];
								break;
							case clsCore.EDIT_PAINT.Average:
								// Average pulls every cell toward the selection mean by EditDepth,
								// without the ring fade.
								float fullData = 0;
								for(int i=0; i<mEditSelect.Count; i++) fullData += CellTarget[i];//総計算
								fullData = fullData / mEditSelect.Count;//平均値計算
								for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = CellTarget[i] * (1 - EditDepth) + fullData * EditDepth;
								break;
						}
						break;
					// For life, CellTarget is not a cell value but a per-cell probability, Fade ×
					// EditDepth, whose sign picks adding or removing.
					case clsCore.EDIT_KIND.SetLife:
						//生命
						for(int i=0; i<mEditSelect.Count; i++) CellTarget[i] = Fade[mEditSelect[i].editPow] * EditDepth;
						break;
					case clsCore.EDIT_KIND.Surface:
					case clsCore.EDIT_KIND.StoneColor:
						switch(EditPaintMode){
							case clsCore.EDIT_PAINT.Paint:
								for(int i=0; i<mEditSelect.Count; i++){
									// Paint adds the brush colour scaled by fade and depth;
									// channels are capped at 1 but not clamped below.
									TargetColor[i] = ColorOperator.Add(TargetColor[i], ColorOperator.Scale(ColorTarget, Fade[mEditSelect[i].editPow] * EditDepth));
									if(TargetColor[i].Red > 1) TargetColor[i].Red = 1;
									if(TargetColor[i].Green > 1) TargetColor[i].Green = 1;
									if(TargetColor[i].Blue > 1) TargetColor[i].Blue = 1;
								}
								break;
							case clsCore.EDIT_PAINT.Flat:
								for(int i=0; i<mEditSelect.Count; i++){
									TargetColor[i] = ColorOperator.Lerp(TargetColor[i], ColorTarget, Fade[mEditSelect[i].editPow] * EditDepth);
								}
								break;
							case clsCore.EDIT_PAINT.Average:
								float R = 0, G = 0, B = 0;
								for(int i=0; i<mEditSelect.Count; i++){
									R += TargetColor[i].Red;
									G += TargetColor[i].Green;
									B += TargetColor[i].Blue;
								}
								R = R / mEditSelect.Count;
								G = G / mEditSelect.Count;
								B = B / mEditSelect.Count;
								for(int i=0; i<mEditSelect.Count; i++){
									TargetColor[i] = ColorOperator.Lerp(TargetColor[i], new ColorValue(R, G, B), Fade[mEditSelect[i].editPow] * EditDepth);
								}
								break;
						}
						break;
					case clsCore.EDIT_KIND.FlowerColor:
						switch(EditPaintMode){
							case clsCore.EDIT_PAINT.Paint:
							case clsCore.EDIT_PAINT.Flat:
								// Paint and Flat both set the chosen flower index on every
								// selected cell.
								TargetNum = EditFlowerIndex;
								break;
							case clsCore.EDIT_PAINT.Average:
								TargetNum = 0;
								for(int i=0; i<mEditSelect.Count; i++) TargetNum += mEditSelect[i].Cell.intFlower;
								// Average takes the truncated mean of the flower indices; for
								// indices 1, 2 and 4 the result is 2.
								TargetNum = (int)((float)TargetNum / (float)mEditSelect.Count);
								break;
						}
						break;

					case clsCore.EDIT_KIND.Stream:
						// The flow direction is one of eight unit vectors picked by
						// EditStreamIndex, clockwise from (0, −1) with diagonals scaled by
						// conSin45.
						Vector2 ScaleVector = StreamWay[EditStreamIndex];
                        // On a sphere the direction is turned by π/3 (60 degrees) to match the
                        // skewed cell grid there.
                        if (mCore.boolSphere == true) ScaleVector = Vector2.TransformCoordinate(ScaleVector, Matrix.RotationZ((float)Math.PI / 3));//角度補正
						switch(EditPaintMode){
							case clsCore.EDIT_PAINT.Paint:
								for(int i=0; i<mEditSelect.Count; i++){
									TargetVec[i] = Vector2.Add(TargetVec[i], Vector2.Scale(ScaleVector, Fade[mEditSelect[i].editPow] * LimitScale * EditDepth));
								}
								break;
							case clsCore.EDIT_PAINT.Flat:
								// Flat blends each flow vector toward the direction scaled by
								// EditDepth × Scale, weighted by the ring fade.
								for(int i=0; i<mEditSelect.Count; i++) TargetVec[i] = VectorLerp(TargetVec[i], Vector2.Scale(ScaleVector, EditDepth * Scale), Fade[mEditSelect[i].editPow]);
								break;
							case clsCore.EDIT_PAINT.Average:
								Vector2 AverageVec = new Vector2(0, 0);
								for(int i=0; i<mEditSelect.Count; i++) AverageVec = Vector2.Add(AverageVec, TargetVec[i]);
								AverageVec = Vector2.Scale(AverageVec, 1.0f / mEditSelect.Count);
								for(int i=0; i<mEditSelect.Count; i++) TargetVec[i] = VectorLerp(TargetVec[i], AverageVec, Fade[mEditSelect[i].editPow] * EditDepth);
								break;
						}
						break;
				}
				//セルに反映

				switch(EditKind){
					// Rock kind has no value to write here.
					case clsCore.EDIT_KIND.SetRockKind:
						break;
					case clsCore.EDIT_KIND.GroundHeight:
						for(int i=0; i<mEditSelect.Count; i++) mEditSelect[i].Cell.GroundHeight = CellTarget[i];
						break;
					case clsCore.EDIT_KIND.WaterDepth:
						for(int i=0; i<mEditSelect.Count; i++) mEditSelect[i].Cell.WaterVolume = CellTarget[i];
						break;
					case clsCore.EDIT_KIND.Surface:
						for(int i=0; i<mEditSelect.Count; i++) mEditSelect[i].Cell.colSurface = TargetColor[i];
						break;
					case clsCore.EDIT_KIND.Rock:
						for(int i=0; i<mEditSelect.Count; i++){
							// The material weights are renormalised after each change, so raising
							// one component lowers the others.
							mEditSelect[i].Cell.vecStuff.X = CellTarget[i];
							mEditSelect[i].Cell.vecStuff.Normalize();
						}
						break;
					case clsCore.EDIT_KIND.Grass:
						for(int i=0; i<mEditSelect.Count; i++){
							mEditSelect[i].Cell.vecStuff.Y = CellTarget[i];
							mEditSelect[i].Cell.vecStuff.Normalize();
						}
						break;
					case clsCore.EDIT_KIND.Beach:
						for(int i=0; i<mEditSelect.Count; i++){
							mEditSelect[i].Cell.vecStuff.Z = CellTarget[i];
							mEditSelect[i].Cell.vecStuff.Normalize();
						}
						break;
					case clsCore.EDIT_KIND.Stone:
						for(int i=0; i<mEditSelect.Count; i++){
							// Topping coverage values are clamped to [0, 1] before being stored.
							if(CellTarget[i] > 1) CellTarget[i] = 1;
							if(CellTarget[i] < 0) CellTarget[i] = 0;
							mEditSelect[i].Cell.vecTopping.X = CellTarget[i];
						}
						break;
					case clsCore.EDIT_KIND.Flower:
						for(int i=0; i<mEditSelect.Count; i++){
							if(CellTarget[i] > 1) CellTarget[i] = 1;
							if(CellTarget[i] < 0) CellTarget[i] = 0;
							mEditSelect[i].Cell.vecTopping.Y = CellTarget[i];
						}
						break;
					case clsCore.EDIT_KIND.Snow:
						for(int i=0; i<mEditSelect.Count; i++){
							if(CellTarget[i] > 1) CellTarget[i] = 1;
							if(CellTarget[i] < 0) CellTarget[i] = 0;
							mEditSelect[i].Cell.vecTopping.Z = CellTarget[i];
						}
						break;
					case clsCore.EDIT_KIND.FlowerColor:
						for(int i=0; i<mEditSelect.Count; i++){
							mEditSelect[i].Cell.intFlower = TargetNum;
						}
						break;
					case clsCore.EDIT_KIND.StoneColor:
						for(int i=0; i<mEditSelect.Count; i++){
							mEditSelect[i].Cell.vecStoneColor = new Vector3(TargetColor[i].Red, TargetColor[i].Green, TargetColor[i].Blue);
						}
						break;
					case clsCore.EDIT_KIND.Stream:
						for(int i=0; i<mEditSelect.Count; i++) mEditSelect[i].Cell.watStream = TargetVec[i];
						break;
					case clsCore.EDIT_KIND.SetRock:
						for(int i=0; i<mEditSelect.Count; i++){
							// Rock is capped at Scale only on cells flagged DIG, and never goes
							// below 0.
							if(mEditSelect[i].Cell.cellFlag == clsMap.CELLFLAG.DIG && CellTarget[i] > Scale) CellTarget[i] = Scale;
							if(CellTarget[i] < 0) CellTarget[i] = 0;
							mEditSelect[i].Cell.grdRock = CellTarget[i];
						}
						break;
					case clsCore.EDIT_KIND.SetLife:
						//生命
						for(int i=0; i<mEditSelect.Count; i++){
							// A cell adds or removes life when |CellTarget| beats a random draw,
							// so a centre cell at depth 0.1 changes with 10% chance per call. The
							// location is jittered by up to half a cell in X and Y.
							if(Math.Abs(CellTarget[i]) > mCore.Rnd.NextDouble()){
								Vector3 loc = mCore.mapLocationToPlanet(new Location(mEditSelect[i].No,
									(mEditSelect[i].X + (float)mCore.Rnd.NextDouble() - 0.5f) / mCore.FaceWidth,
									(mEditSelect[i].Y + (float)mCore.Rnd.NextDouble() - 0.5f) / mCore.FaceWidth, 0));
								if(CellTarget[i] > 0) mCore.ALife.AddLife(loc);
								else mCore.ALife.RemoveLife(loc);
							}
						}
						break;
					case clsCore.EDIT_KIND.Overflow:
						//オーバーフローセット
						if(EditDepth > 0){
							// A cell cannot be both a drain and an overflow: drains in the
							// selection are cleared first. A non-positive depth removes overflow
							// points instead.
							DeleatDrain();
							foreach(SELECT_CELL item in mEditSelect){
								bool Check = false;
								foreach(clsCore.CELL_POINT listItem in mCore.CellOverflow){
									// Cells already in the list are skipped, so repeated strokes
									// do not add duplicates. New points are flagged NO_DIG.
									if(listItem.Cell.Equals(item.Cell)){
										Check = true;
										break;
									}
								}
								if(Check == false){
									mCore.CellOverflow.Add(new clsCore.CELL_POINT(mCore, item.No, item.X, item.Y));
									item.Cell.SetCellFlag(clsMap.CELLFLAG.NO_DIG);
								}
							}
						}else DeleatOverflow();
						// The point buffers are rebuilt after every change to either list.
						GenerateFlow();
						break;

					case clsCore.EDIT_KIND.Drain:
						//ドレインセット
						if(EditDepth > 0){
							// Mirror of the overflow case: selected overflow points are cleared
							// first.
							DeleatOverflow();
							foreach(SELECT_CELL item in mEditSelect){
								bool Check = false;
								foreach(clsCore.CELL_POINT listItem in mCore.CellDrain){
									if(listItem.Cell.Equals(item.Cell)){
										Check = true;
										break;
									}
								}
								if(Check == false){
									mCore.CellDrain.Add(new clsCore.CELL_POINT(mCore, item.No, item.X, item.Y));
									item.Cell.SetCellFlag(clsMap.CELLFLAG.NO_DIG);
								}
							}
						}else DeleatDrain();
						GenerateFlow();
						break;
					case clsCore.EDIT_KIND.Base:
						//液体基準
						for(int i=0; i<mEditSelect.Count; i++){
							mEditSelect[i].Cell.grdBase = CellTarget[i];
						}
						break;
					case clsCore.EDIT_KIND.Cloud:
						//雲
						for(int i=0; i<mEditSelect.Count; i++){
							mEditSelect[i].Cell.skyCloud = CellTarget[i];
						}
						break;
				}
			}

		}

		/// <summary>
		/// Linear blend per component: S = 0 gives A, S = 1 gives B.
		/// </summary>
		Vector2 VectorLerp(Vector2 A, Vector2 B, float S){
			return new Vector2(A.X * (1 - S) + B.X * S, A.Y * (1 - S) + B.Y * S);
		}

		//オーバーフロー削除
		private void DeleatOverflow(){
			// For each selected cell, at most one matching overflow point is removed and its
			// NO_DIG flag cleared.
			foreach(SELECT_CELL item in mEditSelect){
				foreach(clsCore.CELL_POINT listItem in mCore.CellOverflow){
					if(listItem.Cell.Equals(item.Cell)){
						// The break is needed: removing from the list being enumerated would make
						// the next iteration throw.
						mCore.CellOverflow.Remove(listItem);
						listItem.Cell.ClearCellFlag(clsMap.CELLFLAG.NO_DIG);
						break;
					}
				}
			}
		}

		//ドレイン削除
		private void DeleatDrain(){
			foreach(SELECT_CELL item in mEditSelect){
				foreach(clsCore.CELL_POINT listItem in mCore.CellDrain){
					if(listItem.Cell.Equals(item.Cell)){
						mCore.CellDrain.Remove(listItem);
						listItem.Cell.ClearCellFlag(clsMap.CELLFLAG.NO_DIG);
						break;
					}
				}
			}
		}

		//岩石崩れ
		private void Landslide(){
			// The allowed slope is SlideSlope units over ground-height units; for OneUnit 1,
			// SlideSlope 2 and GroundHeight 4 that is 0.5.
			float Slope = mCore.OneUnit * mCore.SlideSlope / mCore.GroundHeight;
			for(int i=0; i<mCore.Map.Length; i++){
				mCore.Map[i].Landslide(Slope);
			}
			//極点での主放射点による傾斜差合算
			if(mCore.boolSphere) clsMap.LandslidePole(mCore, Slope);
		}

		//液体の流れ
		private void UpdateFlow(){
			// Water moves only when there is at least one drain and one overflow.
			if(mCore.CellDrain.Count != 0 && mCore.CellOverflow.Count != 0){
				float DrainAll = 0;
				float Drop = 0.25f;
				foreach(clsCore.CELL_POINT item in mCore.CellDrain){
					// Each drain gives a quarter of its depth. Drains at depths 2 and 6 give 0.5 +
					// 1.5 = 2; DrainVolume records this amount before any cap.
					DrainAll += item.Cell.watDepth * Drop;
				}
				mCore.DrainVolume = DrainAll;
				// A non-zero DrainMax caps the total by shrinking the drop fraction: with DrainMax
				// 1 the fraction becomes 0.25 × 1/2 = 0.125 and the drains lose 0.25 and 0.75,
				// still summing to 1.
				if(mCore.DrainMax != 0 && DrainAll > mCore.DrainMax){
					Drop *= mCore.DrainMax / DrainAll;
					DrainAll = mCore.DrainMax;
				}
				foreach(clsCore.CELL_POINT item in mCore.CellDrain){
					item.Cell.watDepth -= item.Cell.watDepth * Drop;
				}

				// The drained total is split evenly, so with two overflows each gains 0.5 and the
				// overall volume is preserved.
				DrainAll = DrainAll / mCore.CellOverflow.Count;
				foreach(clsCore.CELL_POINT item in mCore.CellOverflow){
					item.Cell.watDepth = item.Cell.watDepth + DrainAll;
				}
			}
		}

		//オーバーフロー＆ドレインライン作製
		private void GenerateFlow(){
			// Each list is redrawn as a point buffer sized to its current count; an empty list
			// leaves the old buffer disposed and no new one created.
			clsPlanet.EditEffect.POINT_FORMAT FlowPoint = new clsPlanet.EditEffect.POINT_FORMAT();
			Location Location = new Location();

			//オーバーフロー
			if(mOverflowBuffer != null) mOverflowBuffer.Dispose();
			// The old buffer is already disposed at this point, so this check decides whether a
			// replacement is made.
			if(mCore.CellOverflow.Count != 0){
				mOverflowBuffer = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(clsPlanet.EditEffect.POINT_FORMAT),
							mCore.CellOverflow.Count, mCore.GroundShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
				// Locking returns a typed array over the buffer; writes go straight into it until
				// Unlock.
				clsPlanet.EditEffect.POINT_FORMAT[] formatOverflow = (clsPlanet.EditEffect.POINT_FORMAT[])mOverflowBuffer.Lock(0, Microsoft.DirectX.Direct3D.LockFlags.NoSystemLock);
				int i = 0;
				foreach(clsCore.CELL_POINT item in mCore.CellOverflow){
					Location.No = item.No;
					// The location uses the same divide-by-FaceWidth fraction as the edit ring so
					// the markers match the cells.
					Location.X = (float)item.X / (float)mCore.FaceWidth;
					Location.Y = (float)item.Y / (float)mCore.FaceWidth;
					Location.Z = item.Cell.GroundHeight;
					FlowPoint.Position = mCore.mapLocationToPlanet(Location);
					formatOverflow[i++] = FlowPoint;
				}
				mOverflowBuffer.Unlock();
			}

			//ドレイン
			if(mDrainBuffer != null) mDrainBuffer.Dispose();
			// Drain points, same steps as the overflow points.
			if(mCore.CellDrain.Count != 0){
				mDrainBuffer = new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(clsPlanet.EditEffect.POINT_FORMAT),
							mCore.CellDrain.Count, mCore.GroundShader.Device, Usage.None, VertexFormats.None, mCore.PoolMode);
				clsPlanet.EditEffect.POINT_FORMAT[] formatDrain = (clsPlanet.EditEffect.POINT_FORMAT[])mDrainBuffer.Lock(0, Microsoft.DirectX.Direct3D.LockFlags.NoSystemLock);
				int i = 0;
				foreach(clsCore.CELL_POINT item in mCore.CellDrain){
					Location.No = item.No;
					Location.X = (float)item.X / (float)mCore.FaceWidth;
					Location.Y = (float)item.Y / (float)mCore.FaceWidth;
					Location.Z = item.Cell.GroundHeight;
					FlowPoint.Position = mCore.mapLocationToPlanet(Location);
					formatDrain[i++] = FlowPoint;
				}
				mDrainBuffer.Unlock();
			}
		}

		//周囲のポイントを選択
		private void SelectNext(SELECT_CELL centerCell, int Range, List<SELECT_CELL> EditSelect){

			//外周セル格納配列
			SELECT_CELL[] loopCell = new SELECT_CELL[6];

			//極点処理
			if(centerCell.Cell.Equals(mCore.NorthPole)){
				// A pole joins five faces, so it has five neighbours, one from each face, and the
				// sixth slot stays empty.
				loopCell[0] = ConnectEditCell(1, mCore.FaceWidth - 1, 0, Range);
				loopCell[1] = ConnectEditCell(9, mCore.FaceWidth - 1, 0, Range);
				loopCell[2] = ConnectEditCell(7, mCore.FaceWidth - 1, 0, Range);
				loopCell[3] = ConnectEditCell(5, mCore.FaceWidth - 1, 0, Range);
				loopCell[4] = ConnectEditCell(3, mCore.FaceWidth - 1, 0, Range);
				// A default SELECT_CELL has a null Cell and is skipped below.
				loopCell[5] = new SELECT_CELL();
			}else if(centerCell.Cell.Equals(mCore.SouthPole)){
				loopCell[0] = ConnectEditCell(0, 0, mCore.FaceWidth - 1, Range);
				loopCell[1] = ConnectEditCell(8, 0, mCore.FaceWidth - 1, Range);
				loopCell[2] = ConnectEditCell(6, 0, mCore.FaceWidth - 1, Range);
				loopCell[3] = ConnectEditCell(4, 0, mCore.FaceWidth - 1, Range);
				loopCell[4] = ConnectEditCell(2, 0, mCore.FaceWidth - 1, Range);
				loopCell[5] = new SELECT_CELL();
			}else{
				int intTop, intLeft, intBottom, intRight;
				//頂点設定
				intTop = centerCell.Y - 1;
				intLeft = centerCell.X - 1;
				intBottom = centerCell.Y + 1;
				intRight = centerCell.X + 1;
				//外周のセル引き出し
				loopCell[0] = ConnectEditCell(centerCell.No, intLeft, centerCell.Y, Range);
				loopCell[1] = ConnectEditCell(centerCell.No, intLeft, intTop, Range);
				loopCell[2] = ConnectEditCell(centerCell.No, centerCell.X, intTop, Range);
				loopCell[3] = ConnectEditCell(centerCell.No, intRight, centerCell.Y, Range);
				loopCell[4] = ConnectEditCell(centerCell.No, intRight, intBottom, Range);
				loopCell[5] = ConnectEditCell(centerCell.No, centerCell.X, intBottom, Range);
			}

			//原点ポイントの重複を排除
			if(centerCell.Y == 0 && centerCell.X == 0){
				// At a face's (0, 0) corner two wrapped neighbours can land on the same cell; the
				// first of an adjacent equal pair is dropped.
				for(int i = 0; i<5; i++){
					if(loopCell[i].Cell != null && loopCell[i].Cell.Equals(loopCell[i+1].Cell)){
						loopCell[i].Cell = null;
						break;
					}
				}
			}

			//外周の重複を排除
			foreach(SELECT_CELL Item in EditSelect){
				// Cells already selected in any ring are dropped so each cell appears once and
				// keeps its highest ring value.
				for(int i = 0; i<6; i++){
					if(loopCell[i].Cell != null && loopCell[i].Cell.Equals(Item.Cell)){
						loopCell[i].Cell = null;
					}
				}
			}
			//選択地点更新
			for(int i = 0; i<6; i++){
				// Only non-null neighbours are added, with editPow Range.
				if(loopCell[i].Cell != null){
					EditSelect.Add(loopCell[i]);
				}
			}
		}

		//編集点を正確にリンク
		private SELECT_CELL ConnectEditCell(int No, int X, int Y, int Range){

			//右境界面補正
			if(X == mCore.FaceWidth){
				// X = FaceWidth lies on the right neighbour. When that neighbour lies side by side
				// (LEFT), X wraps to 0; if Y is also FaceWidth, the call repeats on the neighbour
				// to handle its bottom edge.
				if(mCore.Map[No].RightWay == clsMap.WAY.LEFT){
					X -= mCore.FaceWidth;
					if(Y == mCore.FaceWidth){
						return ConnectEditCell(mCore.Map[No].RightMap.MapNo, X, Y, Range);
					}else return new SELECT_CELL(mCore, mCore.Map[No].RightMap.MapNo, X, Y, Range);
				}else if(mCore.Map[No].RightWay == clsMap.WAY.NONE){
					// A face with no neighbour on this side, as at plane borders, returns the
					// empty selection.
					return new SELECT_CELL();
				}else{
					// Otherwise the neighbour is rotated: its X becomes FaceWidth − Y and its Y
					// becomes 0. For FaceWidth 64 and Y = 10 that is (54, 0), resolved again by a
					// recursive call.
					int swap = mCore.FaceWidth - Y;//片面フレーム算出
					X -= mCore.FaceWidth;
					// When Y was 0 the point is the corner shared by the rotated faces, and the
					// north pole cell is returned.
					if(swap == mCore.FaceWidth){//極点選択は北極を選択
						return new SELECT_CELL{No = mCore.Map[No].RightMap.MapNo, X = swap, Y = X, editPow = Range, Cell = mCore.NorthPole};
					}else{
						return ConnectEditCell(mCore.Map[No].RightMap.MapNo, swap, X, Range);
					}
				}
			}
			//左境界面補正
			if(X == -1){
				//左面フレーム内に値が存在
				if(mCore.Map[No].LeftWay == clsMap.WAY.RIGHT){
					// X = −1 wraps to the last column of a side-by-side left neighbour; if Y is
					// also −1, the call repeats to handle the top edge there.
					if(Y == -1) return ConnectEditCell(mCore.Map[No].LeftMap.MapNo, 
						mCore.FaceWidth - 1, Y, Range);
					else return new SELECT_CELL(mCore, mCore.Map[No].LeftMap.MapNo, 
						mCore.FaceWidth - 1, Y, Range);
				}else if(mCore.Map[No].LeftWay == clsMap.WAY.NONE){
					return new SELECT_CELL();
				}else{
					// For a rotated left neighbour the row becomes the column: X = FaceWidth − 1 −
					// Y, in the last row. Y = −1 makes X equal FaceWidth, and the neighbour's last
					// cell (FaceWidth − 1, FaceWidth − 1) is used instead.
					X = mCore.FaceWidth - 1 - Y;//片面座標を回転
					if(X == mCore.FaceWidth){//極点選択は南極を選択
						return new SELECT_CELL(mCore, mCore.Map[No].LeftMap.MapNo, 
							mCore.FaceWidth - 1, mCore.FaceWidth - 1, Range);

					}else return new SELECT_CELL(mCore, mCore.Map[No].LeftMap.MapNo, X,
							mCore.FaceWidth - 1, Range);
				}
			}

			//下境界面補正
			if(Y == mCore.FaceWidth){
				// Y = FaceWidth wraps to row 0 of a stacked neighbour below.
				if(mCore.Map[No].DownWay == clsMap.WAY.UP){
					return new SELECT_CELL(mCore, mCore.Map[No].DownMap.MapNo, X, Y - mCore.FaceWidth, Range);
				}else if(mCore.Map[No].DownWay == clsMap.WAY.NONE){
					return new SELECT_CELL();
				}else {
					// For a rotated lower neighbour the cell becomes (0, FaceWidth − X); X = 0
					// would give FaceWidth, which is the south pole.
					int swap = mCore.FaceWidth - X;//片面フレーム算出
					Y -= mCore.FaceWidth;
					if(swap == mCore.FaceWidth){//極点選択は南極を選択
						return new SELECT_CELL{No = mCore.Map[No].DownMap.MapNo, X = Y, Y = swap, editPow = Range, Cell = mCore.SouthPole};
					}else{
						return new SELECT_CELL(mCore, mCore.Map[No].DownMap.MapNo, Y, swap, Range);
					}
				}
			}
			//上境界面補正
			if(Y == - 1){
				//上面フレーム内に値が存在
				if(mCore.Map[No].UpWay == clsMap.WAY.DOWN){
					// Y = −1 wraps to the last row of a stacked neighbour above, or for a rotated
					// one to (FaceWidth − 1, FaceWidth − 1 − X).
					return new SELECT_CELL(mCore, mCore.Map[No].UpMap.MapNo, X, 
						mCore.FaceWidth - 1, Range);
				}else if(mCore.Map[No].UpWay == clsMap.WAY.NONE){
					return new SELECT_CELL();
				}else {
					Y = mCore.FaceWidth - 1 - X;//片面座標を回転
					return new SELECT_CELL(mCore, mCore.Map[No].UpMap.MapNo, 
						mCore.FaceWidth - 1, Y , Range);
				}
			}

			//通常
			return new SELECT_CELL(mCore, No, X, Y, Range);
		}

		//編集用 スロープ作製
		public void EditSlope(float North, float East)
		{
			// Tilting applies to the flat layout only, where faces form a PlaneSizeX by PlaneSizeZ
			// grid; on a sphere nothing happens.
			if(mCore.boolSphere == false){
				int No, loopX, loopY;
				float loopEdit;

	            //ズレ合算
				if(North != 0){
					for(int i=0; i<mCore.PlaneSizeZ * mCore.FaceWidth; i++){
						// The north tilt runs linearly from +North/2 at the first row to about
						// −North/2 at the last, times EditDepth. With North 2 and 128 rows, row 0
						// gets +0.1 at depth 0.1 and row 64 gets 0.
						loopEdit = North * (1 - ((float)i / (float)(mCore.PlaneSizeZ * mCore.FaceWidth))) - North * 0.5f;//基準隆起
						loopEdit *= EditDepth;
						for(int h=0; h<mCore.PlaneSizeX * mCore.FaceWidth; h++){
							// The global cell (h, i) is split into a face index and local cell;
							// with FaceWidth 64 and PlaneSizeX 3, cell (130, 70) is face 1 × 3 + 2
							// = 5 at local (2, 6).
							No = i / mCore.FaceWidth * mCore.PlaneSizeX + h / mCore.FaceWidth;
							loopX = h % mCore.FaceWidth;
							loopY = i % mCore.FaceWidth;

							mCore.Map[No].Cell[loopX, loopY].grdDig += loopEdit;
						}
					}
				}

				if(East != 0){
					for(int h=0; h<mCore.PlaneSizeX * mCore.FaceWidth; h++){
						// The east tilt runs from −East/2 at the first column to about +East/2 at
						// the last, the opposite direction from the north tilt.
						loopEdit = East * ((float)h / (float)(mCore.PlaneSizeX * mCore.FaceWidth)) - East * 0.5f;//基準隆起
						loopEdit *= EditDepth;
						for(int i=0; i<mCore.PlaneSizeZ * mCore.FaceWidth; i++){
							No = i / mCore.FaceWidth * mCore.PlaneSizeX + h / mCore.FaceWidth;
							loopX = h % mCore.FaceWidth;
							loopY = i % mCore.FaceWidth;

							mCore.Map[No].Cell[loopX, loopY].grdDig += loopEdit;
						}
					}
				}

				// Only normals and tiles are rebuilt, so the dig offsets added here are not
				// overwritten by noise.
				Remake();
			}
		}


		#region 編集関連
		#region Private

		//流れ描画ベクトル
		static Vector2[] StreamWay = new Vector2[]{
							new Vector2(0, -1), new Vector2(-1, -1) * clsCore.conSin45, new Vector2(-1, 0), new Vector2(-1, 1) * clsCore.conSin45,
							new Vector2(0, 1), new Vector2(1, 1) * clsCore.conSin45,  new Vector2(1, 0), new Vector2(1, -1) * clsCore.conSin45};

		//選択セル
		private List<SELECT_CELL> mEditSelect = new List<SELECT_CELL>();
		
		#endregion

		
		#region Public

		//編集中かどうか
		public bool EditDrow = false;
		//編集位置と大きさ
		public Location EditLocation = new Location();
		/// <summary>
		/// The values used for the last selection build, compared with the public ones to detect
		/// changes.
		/// </summary>
		private Location EditLocationNow = new Location();//最終選択セル保存
		/// <summary>
		/// Brush radius in rings, counting the centre; 3 gives a centre, one middle ring and the
		/// outer ring.
		/// </summary>
		public int EditSize = 3;
		private int EditSizeNow = 0;
		//編集具体要素
		public clsCore.EDIT_PAINT EditPaintMode = clsCore.EDIT_PAINT.Paint;
		public clsCore.EDIT_KIND EditKind = clsCore.EDIT_KIND.GroundHeight;
		/// <summary>
		/// Brush strength, used as a step size, blend weight or probability depending on the mode.
		/// </summary>
		public float EditDepth = 0.1f;
		public int EditFlowerIndex = 0;
		public int EditStreamIndex = 0;
		public ColorValue EditSurfaceColor = new ColorValue(0.5f, 1.0f, 0.5f);
		public ColorValue EditStoneColor = new ColorValue(0.5f, 0.6f, 0.6f);

        //編集点表示情報
        private const int mconEditPointMax = 54;
        /// <summary>
        /// Staging copy of the outer-ring points, sized mconEditPointMax.
        /// </summary>
        private clsPlanet.EditEffect.POINT_FORMAT[] mEditPoint;
        private Microsoft.DirectX.Direct3D.VertexBuffer mEditBuffer;
        private Microsoft.DirectX.Direct3D.VertexBuffer mOverflowBuffer;
        private Microsoft.DirectX.Direct3D.VertexBuffer mDrainBuffer;
        private int mEditPointCount;

		#endregion

		#endregion

        #region 変数

		//地形タイル
        private DIAMOND_TILE[] mDiaTile;
		#endregion

	    // ディアモンド状に集合してメッシュを構成
	    public struct DIAMOND_TILE{
	        /// <summary>
	        /// Regular tiles indexed [w, h]; tiles with h ≥ w are drawn in the left-bottom half and
	        /// those with h ≤ w in the right-up half.
	        /// </summary>
	        public TILE[,] TerrainTile;//通常
	        public TILE[] TerrainTileMid;//沈み対応　通常対角線上
	        /// <summary>
	        /// Per-face buffer refilled on every DrawTerrain call with the corner triangles of all
	        /// level-0 tiles.
	        /// </summary>
	        public Microsoft.DirectX.Direct3D.VertexBuffer L0Buffer;//Level0のバッファカウント置き場
	    }
	    public struct TILE
	    {
	        /// <summary>
	        /// VFrame and VFrameTopping hold the tile's four corner vertices; only the array for
	        /// the active format is filled.
	        /// </summary>
	        public Microsoft.DirectX.Direct3D.VertexBuffer VBuffer;	// テレイン上層の頂点バッファ
	        public GroundEffect.TRIANGLE_TOPPING_FORMAT[] VFrameTopping;     //テレイン上層の面座標
	        public GroundEffect.TRIANGLE_FORMAT[] VFrame;     //テレイン上層の面座標
	    }

		//地表シェーダー
		public class GroundEffect{
			//D3D環境
			public Device Device;
			/// <summary>
			/// The pool used for index buffers: Default in Ex mode, Managed otherwise.
			/// </summary>
			private Pool mPoolMode;
			private Effect Effect;

			//シェーダーパラメータ
			private EffectHandle Fogend;
			private EffectHandle Fogrange;
			private EffectHandle LightDirection;
			private EffectHandle LightDiffuse;
			private EffectHandle LightAmbient;
			private EffectHandle MaterialSnowColor;
			private EffectHandle RockSurface;
			private EffectHandle GrassSurface;
			private EffectHandle BeachSurface;
			private EffectHandle FlowerSurface;
			private EffectHandle StoneSurface;
			private EffectHandle MaskSurface;
			private EffectHandle NettedRaySurface;
			private EffectHandle NettedRayPow;
			private EffectHandle NettedRayScale;
			private EffectHandle NettedRayTop;
			private EffectHandle worldMatrix;
			private EffectHandle worldViewProjection;

			//テクニック
			private EffectHandle GroundTopping1Light;
			private EffectHandle GroundTopping2Light;
			private EffectHandle GroundTopping3Light;
			private EffectHandle Ground1Light;
			private EffectHandle Ground2Light;
			private EffectHandle Ground3Light;
			private EffectHandle GroundWire;

			//頂点宣言
			private VertexDeclaration GroundToppingDeclaration;
			private VertexDeclaration GroundDeclaration;

			//標準テクスチャ
			private Texture mtexGrass;
			private Texture mtexRock;
			private Texture mtexBeach;
			private Texture mtexFlower;
			private Texture mtexStone;
			private Texture mtexMask;

			//Level0描画用
			private int mL0Count;
			public DETAIL_LEVEL[] DetailLevel;
			private TRIANGLE_TOPPING_FORMAT[] mL0FrameTopping = new TRIANGLE_TOPPING_FORMAT[0];
			private TRIANGLE_FORMAT[] mL0Frame = new TRIANGLE_FORMAT[0];

			//頂点並び替えテーブル
			public int[] indexTable = new int[81];

			//タイル接続インデックス
			private ushort[] Connect00L1 = new ushort[]{0, 72, 40, 40, 72, 80};
			private ushort[] Connect01L1 = new ushort[]{0, 72, 40, 40, 72, 76, 40, 76, 80};
			private ushort[] Connect10L1 = new ushort[]{36, 72, 40, 0, 36, 40, 40, 72, 80};
			private ushort[] Connect11L1 = new ushort[]{0, 36, 40, 36, 72, 76, 76, 40, 36, 40, 76, 80};
			private ushort[] Connect00R1 = new ushort[]{40, 8, 0, 8, 40, 80};
			private ushort[] Connect01R1 = new ushort[]{40, 4, 0, 40, 8, 4, 8, 40, 80};
			private ushort[] Connect10R1 = new ushort[]{40, 8, 0, 8, 40, 44, 44, 40, 80};
			private ushort[] Connect11R1 = new ushort[]{40, 4, 0, 4, 40, 44, 44, 8, 4, 80, 44, 40};
			private ushort[] Connect11L2 = new ushort[]{38, 40, 20, 38, 36, 56, 56, 58, 38, 40, 38, 58, 58, 60, 40, 58, 56, 76, 36, 38, 0, 38, 20, 0, 72, 76, 56, 72, 56, 36, 76, 80, 58, 60, 58, 80};
			private ushort[] Connect12L2 = new ushort[]{38, 40, 20, 38, 36, 56, 56, 58, 38, 40, 38, 58, 58, 60, 40, 74, 76, 56, 58, 56, 76, 76, 78, 58, 60, 58, 78, 78, 80, 60, 36, 38, 0, 38, 20, 0, 72, 74, 56, 72, 56, 36};
			private ushort[] Connect21L2 = new ushort[]{18, 20, 0, 36, 38, 18, 20, 18, 38, 38, 40, 20, 54, 56, 36, 38, 36, 56, 56, 58, 38, 40, 38, 58, 58, 60, 40, 58, 56, 76, 72, 76, 56, 72, 56, 54, 76, 80, 58, 58, 80, 60};
			private ushort[] Connect22L2 = new ushort[]{18, 20, 0, 36, 38, 18, 20, 18, 38, 38, 40, 20, 54, 56, 36, 38, 36, 56, 56, 58, 38, 40, 38, 58, 58, 60, 40, 72, 74, 54, 56, 54, 74, 74, 76, 56, 58, 56, 76, 76, 78, 58, 60, 58, 78, 78, 80, 60};
			private ushort[] Connect11R2 = new ushort[]{22, 24, 4, 22, 20, 40, 40, 42, 22, 24, 22, 42, 42, 44, 24, 42, 40, 60, 20, 22, 0, 22, 4, 0, 24, 8, 4, 44, 8, 24, 80, 42, 60, 44, 42, 80};
			private ushort[] Connect12R2 = new ushort[]{2, 0, 20, 20, 22, 2, 4, 2, 22, 22, 24, 4, 6, 4, 24, 22, 20, 40, 40, 42, 22, 24, 22, 42, 42, 44, 24, 42, 40, 60, 24, 8, 6, 44, 8, 24, 80, 42, 60, 44, 42, 80};
			private ushort[] Connect21R2 = new ushort[]{22, 24, 4, 22, 20, 40, 40, 42, 22, 24, 22, 42, 42, 44, 24, 26, 24, 44, 42, 40, 60, 60, 62, 42, 44, 42, 62, 62, 60, 80, 20, 22, 0, 22, 4, 0, 24, 8, 4, 26, 8, 24};
			private ushort[] Connect22R2 = new ushort[]{2, 0, 20, 20, 22, 2, 4, 2, 22, 22, 24, 4, 6, 4, 24, 24, 26, 6, 8, 6, 26, 22, 20, 40, 40, 42, 22, 24, 22, 42, 42, 44, 24, 26, 24, 44, 42, 40, 60, 60, 62, 42, 44, 42, 62, 62, 60, 80};
			private ushort[] Connect22L3 = new ushort[]{19, 20, 10, 19, 18, 28, 28, 29, 19, 20, 19, 29, 29, 30, 20, 37, 38, 28, 29, 28, 38, 38, 39, 29, 30, 29, 39, 39, 40, 30, 37, 36, 46, 46, 47, 37, 38, 37, 47, 47, 48, 38, 39, 38, 48, 48, 49, 39, 40, 39, 49, 49, 50, 40, 55, 56, 46, 47, 46, 56, 56, 57, 47, 48, 47, 57, 57, 58, 48, 49, 48, 58, 58, 59, 49, 50, 49, 59, 59, 60, 50, 55, 54, 64, 64, 65, 55, 56, 55, 65, 65, 66, 56, 57, 56, 66, 66, 67, 57, 58, 57, 67, 67, 68, 58, 59, 58, 68, 68, 69, 59, 60, 59, 69, 69, 70, 60, 65, 64, 74, 67, 66, 76, 69, 68, 78, 19, 10, 0, 19, 0, 18, 28, 18, 36, 37, 28, 36, 46, 36, 55, 55, 36, 54, 64, 54, 72, 72, 74, 64, 74, 76, 65, 66, 65, 76, 68, 67, 76, 76, 78, 68, 78, 80, 69, 70, 69, 80};
			private ushort[] Connect23L3 = new ushort[]{19, 20, 10, 19, 18, 28, 28, 29, 19, 20, 19, 29, 29, 30, 20, 37, 38, 28, 29, 28, 38, 38, 39, 29, 30, 29, 39, 39, 40, 30, 37, 36, 46, 46, 47, 37, 38, 37, 47, 47, 48, 38, 39, 38, 48, 48, 49, 39, 40, 39, 49, 49, 50, 40, 55, 56, 46, 47, 46, 56, 56, 57, 47, 48, 47, 57, 57, 58, 48, 49, 48, 58, 58, 59, 49, 50, 49, 59, 59, 60, 50, 55, 54, 64, 64, 65, 55, 56, 55, 65, 65, 66, 56, 57, 56, 66, 66, 67, 57, 58, 57, 67, 67, 68, 58, 59, 58, 68, 68, 69, 59, 60, 59, 69, 69, 70, 60, 73, 74, 64, 65, 64, 74, 74, 75, 65, 66, 65, 75, 75, 76, 66, 67, 66, 76, 76, 77, 67, 68, 67, 77, 77, 78, 68, 69, 68, 78, 78, 79, 69, 70, 69, 79, 79, 80, 70, 19, 10, 0, 19, 0, 18, 28, 18, 36, 37, 28, 36, 46, 36, 55, 55, 36, 54, 64, 54, 72, 72, 73, 64};
			private ushort[] Connect32L3 = new ushort[]{9, 10, 0, 18, 19, 9, 10, 9, 19, 19, 20, 10, 27, 28, 18, 19, 18, 28, 28, 29, 19, 20, 19, 29, 29, 30, 20, 36, 37, 27, 28, 27, 37, 37, 38, 28, 29, 28, 38, 38, 39, 29, 30, 29, 39, 39, 40, 30, 45, 46, 36, 37, 36, 46, 46, 47, 37, 38, 37, 47, 47, 48, 38, 39, 38, 48, 48, 49, 39, 40, 39, 49, 49, 50, 40, 54, 55, 45, 46, 45, 55, 55, 56, 46, 47, 46, 56, 56, 57, 47, 48, 47, 57, 57, 58, 48, 49, 48, 58, 58, 59, 49, 50, 49, 59, 59, 60, 50, 63, 64, 54, 55, 54, 64, 64, 65, 55, 56, 55, 65, 65, 66, 56, 57, 56, 66, 66, 67, 57, 58, 57, 67, 67, 68, 58, 59, 58, 68, 68, 69, 59, 60, 59, 69, 69, 70, 60, 65, 64, 74, 67, 66, 76, 69, 68, 78, 64, 63, 72, 72, 74, 64, 74, 76, 65, 66, 65, 76, 68, 67, 76, 76, 78, 68, 78, 80, 69, 70, 69, 80};
			private ushort[] Connect33L3 = new ushort[]{9, 10, 0, 18, 19, 9, 10, 9, 19, 19, 20, 10, 27, 28, 18, 19, 18, 28, 28, 29, 19, 20, 19, 29, 29, 30, 20, 36, 37, 27, 28, 27, 37, 37, 38, 28, 29, 28, 38, 38, 39, 29, 30, 29, 39, 39, 40, 30, 45, 46, 36, 37, 36, 46, 46, 47, 37, 38, 37, 47, 47, 48, 38, 39, 38, 48, 48, 49, 39, 40, 39, 49, 49, 50, 40, 54, 55, 45, 46, 45, 55, 55, 56, 46, 47, 46, 56, 56, 57, 47, 48, 47, 57, 57, 58, 48, 49, 48, 58, 58, 59, 49, 50, 49, 59, 59, 60, 50, 63, 64, 54, 55, 54, 64, 64, 65, 55, 56, 55, 65, 65, 66, 56, 57, 56, 66, 66, 67, 57, 58, 57, 67, 67, 68, 58, 59, 58, 68, 68, 69, 59, 60, 59, 69, 69, 70, 60, 72, 73, 63, 64, 63, 73, 73, 74, 64, 65, 64, 74, 74, 75, 65, 66, 65, 75, 75, 76, 66, 67, 66, 76, 76, 77, 67, 68, 67, 77, 77, 78, 68, 69, 68, 78, 78, 79, 69, 70, 69, 79, 79, 80, 70};
			private ushort[] Connect22R3 = new ushort[]{11, 12, 2, 13, 14, 4, 15, 16, 6, 11, 10, 20, 20, 21, 11, 12, 11, 21, 21, 22, 12, 13, 12, 22, 22, 23, 13, 14, 13, 23, 23, 24, 14, 15, 14, 24, 24, 25, 15, 16, 15, 25, 25, 26, 16, 21, 20, 30, 30, 31, 21, 22, 21, 31, 31, 32, 22, 23, 22, 32, 32, 33, 23, 24, 23, 33, 33, 34, 24, 25, 24, 34, 31, 30, 40, 40, 41, 31, 32, 31, 41, 41, 42, 32, 33, 32, 42, 42, 43, 33, 34, 33, 43, 43, 44, 34, 41, 40, 50, 50, 51, 41, 42, 41, 51, 51, 52, 42, 43, 42, 52, 51, 50, 60, 60, 61, 51, 52, 51, 61, 61, 62, 52, 61, 60, 70, 10, 11, 0, 11, 2, 0, 12, 4, 2, 13, 4, 12, 14, 15, 4, 15, 6, 4, 16, 8, 6, 26, 8, 16, 26, 25, 44, 34, 44, 25, 44, 43, 52, 62, 44, 52, 62, 61, 80, 80, 61, 70};
			private ushort[] Connect23R3 = new ushort[]{1, 0, 10, 10, 11, 1, 2, 1, 11, 11, 12, 2, 3, 2, 12, 12, 13, 3, 4, 3, 13, 13, 14, 4, 5, 4, 14, 14, 15, 5, 6, 5, 15, 15, 16, 6, 7, 6, 16, 11, 10, 20, 20, 21, 11, 12, 11, 21, 21, 22, 12, 13, 12, 22, 22, 23, 13, 14, 13, 23, 23, 24, 14, 15, 14, 24, 24, 25, 15, 16, 15, 25, 25, 26, 16, 21, 20, 30, 30, 31, 21, 22, 21, 31, 31, 32, 22, 23, 22, 32, 32, 33, 23, 24, 23, 33, 33, 34, 24, 25, 24, 34, 31, 30, 40, 40, 41, 31, 32, 31, 41, 41, 42, 32, 33, 32, 42, 42, 43, 33, 34, 33, 43, 43, 44, 34, 41, 40, 50, 50, 51, 41, 42, 41, 51, 51, 52, 42, 43, 42, 52, 51, 50, 60, 60, 61, 51, 52, 51, 61, 61, 62, 52, 61, 60, 70, 16, 8, 7, 26, 8, 16, 26, 25, 44, 34, 44, 25, 44, 43, 52, 62, 44, 52, 62, 61, 80, 80, 61, 70};
			private ushort[] Connect32R3 = new ushort[]{11, 12, 2, 13, 14, 4, 15, 16, 6, 11, 10, 20, 20, 21, 11, 12, 11, 21, 21, 22, 12, 13, 12, 22, 22, 23, 13, 14, 13, 23, 23, 24, 14, 15, 14, 24, 24, 25, 15, 16, 15, 25, 25, 26, 16, 17, 16, 26, 21, 20, 30, 30, 31, 21, 22, 21, 31, 31, 32, 22, 23, 22, 32, 32, 33, 23, 24, 23, 33, 33, 34, 24, 25, 24, 34, 34, 35, 25, 26, 25, 35, 31, 30, 40, 40, 41, 31, 32, 31, 41, 41, 42, 32, 33, 32, 42, 42, 43, 33, 34, 33, 43, 43, 44, 34, 35, 34, 44, 41, 40, 50, 50, 51, 41, 42, 41, 51, 51, 52, 42, 43, 42, 52, 52, 53, 43, 44, 43, 53, 51, 50, 60, 60, 61, 51, 52, 51, 61, 61, 62, 52, 53, 52, 62, 61, 60, 70, 70, 71, 61, 62, 61, 71, 71, 70, 80, 10, 11, 0, 11, 2, 0, 12, 4, 2, 13, 4, 12, 14, 15, 4, 15, 6, 4, 16, 8, 6, 17, 8, 16};
			private ushort[] Connect33R3 = new ushort[]{1, 0, 10, 10, 11, 1, 2, 1, 11, 11, 12, 2, 3, 2, 12, 12, 13, 3, 4, 3, 13, 13, 14, 4, 5, 4, 14, 14, 15, 5, 6, 5, 15, 15, 16, 6, 7, 6, 16, 16, 17, 7, 8, 7, 17, 11, 10, 20, 20, 21, 11, 12, 11, 21, 21, 22, 12, 13, 12, 22, 22, 23, 13, 14, 13, 23, 23, 24, 14, 15, 14, 24, 24, 25, 15, 16, 15, 25, 25, 26, 16, 17, 16, 26, 21, 20, 30, 30, 31, 21, 22, 21, 31, 31, 32, 22, 23, 22, 32, 32, 33, 23, 24, 23, 33, 33, 34, 24, 25, 24, 34, 34, 35, 25, 26, 25, 35, 31, 30, 40, 40, 41, 31, 32, 31, 41, 41, 42, 32, 33, 32, 42, 42, 43, 33, 34, 33, 43, 43, 44, 34, 35, 34, 44, 41, 40, 50, 50, 51, 41, 42, 41, 51, 51, 52, 42, 43, 42, 52, 52, 53, 43, 44, 43, 53, 51, 50, 60, 60, 61, 51, 52, 51, 61, 61, 62, 52, 53, 52, 62, 61, 60, 70, 70, 71, 61, 62, 61, 71, 71, 70, 80};

			//コンストラクタ
			public GroundEffect(Device DXDevice, clsWPFDx WPFDx){
				Device = DXDevice;
				// Ex mode needs the Default pool, which also decides how the built-in textures are
				// created below.
				if(WPFDx.boolExMode == true) mPoolMode = Pool.Default;
				else mPoolMode = Pool.Managed;

				//シェーダー読み込み
				Assembly asm = Assembly.GetExecutingAssembly();
				// The shader is read from an embedded resource; the parameters and techniques
				// below are looked up by the names declared in it.
				Effect = Effect.FromStream(Device, asm.GetManifestResourceStream("Planet.Universe.Ground.fx"), null, null, ShaderFlags.None, null);
				Fogend = Effect.GetParameter(null, "Fogend");
				Fogrange = Effect.GetParameter(null, "Fogrange");
				LightDirection = Effect.GetParameter(null, "LightDirection");
				LightDiffuse = Effect.GetParameter(null, "LightDiffuse");
				LightAmbient = Effect.GetParameter(null, "LightAmbient");
				MaterialSnowColor = Effect.GetParameter(null, "MaterialSnowColor");
				RockSurface = Effect.GetParameter(null, "RockSurface");
				GrassSurface = Effect.GetParameter(null, "GrassSurface");
				BeachSurface = Effect.GetParameter(null, "BeachSurface");
				FlowerSurface = Effect.GetParameter(null, "FlowerSurface");
				StoneSurface = Effect.GetParameter(null, "StoneSurface");
				MaskSurface = Effect.GetParameter(null, "MaskSurface");
				NettedRaySurface = Effect.GetParameter(null, "NettedRaySurface");
				NettedRayPow = Effect.GetParameter(null, "NettedRayPow");
				NettedRayScale = Effect.GetParameter(null, "NettedRayScale");
				NettedRayTop = Effect.GetParameter(null, "NettedRayTop");
				worldMatrix = Effect.GetParameter(null, "worldMatrix");
				worldViewProjection = Effect.GetParameter(null, "worldViewProjection");
				GroundTopping1Light = Effect.GetTechnique("GroundTopping1Light");
				GroundTopping2Light = Effect.GetTechnique("GroundTopping2Light");
				GroundTopping3Light = Effect.GetTechnique("GroundTopping3Light");
				Ground1Light = Effect.GetTechnique("Ground1Light");
				Ground2Light = Effect.GetTechnique("Ground2Light");
				Ground3Light = Effect.GetTechnique("Ground3Light");
				GroundWire = Effect.GetTechnique("GroundWire");

				//頂点宣言（トッピング付き）
				VertexElement[] elementsTopping = new VertexElement[]{
					new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
					new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
					new VertexElement(0, 24, DeclarationType.Float4, DeclarationMethod.Default, DeclarationUsage.Color, 0),
					new VertexElement(0, 40, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
					new VertexElement(0, 48, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
					new VertexElement(0, 60, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 2),
					new VertexElement(0, 72, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 3),
					new VertexElement(0, 84, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 4),
					new VertexElement(0, 96, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 5),
					VertexElement.VertexDeclarationEnd};
				// Offsets follow the topping vertex struct: position 0, normal 12, colour 24 (16
				// bytes), UV 40, then five float3 values at 48, 60, 72, 84 and 96, ending at byte
				// 108, its StrideSize.
				GroundToppingDeclaration = new VertexDeclaration(Device, elementsTopping);

				//頂点宣言（通常）
				VertexElement[] elements = new VertexElement[]{
					new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
					new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
					new VertexElement(0, 24, DeclarationType.Float4, DeclarationMethod.Default, DeclarationUsage.Color, 0),
					new VertexElement(0, 40, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
					new VertexElement(0, 48, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1),
					new VertexElement(0, 60, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 2),
					VertexElement.VertexDeclarationEnd};
				// The plain layout stops after the second float3 at 60, ending at byte 72,
				// TRIANGLE_FORMAT's StrideSize.
				GroundDeclaration = new VertexDeclaration(Device, elements);

				//標準テクスチャ
				if(WPFDx.boolExMode == true){
					// Ex mode creates the built-in textures through the WPF helper; otherwise they
					// go into the Managed pool with mipmaps.
					mtexGrass = WPFDx.TextureCreateEx(asm.GetManifestResourceStream("Planet.Texture.GrassSurface.bmp"));
					mtexRock = WPFDx.TextureCreateEx(asm.GetManifestResourceStream("Planet.Texture.RockSurface.bmp"));
					mtexBeach = WPFDx.TextureCreateEx(asm.GetManifestResourceStream("Planet.Texture.BeachSurface.bmp"));
					mtexFlower = WPFDx.TextureCreateEx(asm.GetManifestResourceStream("Planet.Texture.Flower.png"));
					mtexStone = WPFDx.TextureCreateEx(asm.GetManifestResourceStream("Planet.Texture.Stone.bmp"));
					mtexMask = WPFDx.TextureCreateEx(asm.GetManifestResourceStream("Planet.Texture.Mask.bmp"));
				}else{
					mtexGrass = new Texture(Device, asm.GetManifestResourceStream("Planet.Texture.GrassSurface.bmp"), Usage.AutoGenerateMipMap, Pool.Managed);
					mtexRock = new Texture(Device, asm.GetManifestResourceStream("Planet.Texture.RockSurface.bmp"), Usage.AutoGenerateMipMap, Pool.Managed);
					mtexBeach = new Texture(Device, asm.GetManifestResourceStream("Planet.Texture.BeachSurface.bmp"), Usage.AutoGenerateMipMap, Pool.Managed);
					mtexFlower = new Texture(Device, asm.GetManifestResourceStream("Planet.Texture.Flower.png"), Usage.AutoGenerateMipMap, Pool.Managed);
					mtexStone = new Texture(Device, asm.GetManifestResourceStream("Planet.Texture.Stone.bmp"), Usage.AutoGenerateMipMap, Pool.Managed);
					mtexMask = new Texture(Device, asm.GetManifestResourceStream("Planet.Texture.Mask.bmp"), Usage.AutoGenerateMipMap, Pool.Managed);
				}

				// Index buffers and indexTable are built once here, before clsGround.GenerateTiles
				// uses indexTable.
				InitDeviceObjects();
			}

			//テクスチャ設定（ユーザー指定が無ければ標準）
			public void SetTexture(clsCore mCore, Texture usrGrass, Texture usrRock, Texture usrBeach, Texture usrFlower, Texture usrStone, Texture usrMask){
				// A slot uses the built-in texture when its name in mCore is empty, and otherwise
				// the user texture, which may still be null if loading failed.
				if(mCore.strGrassTexture == "") Effect.SetValue(GrassSurface, mtexGrass);
				else Effect.SetValue(GrassSurface, usrGrass);
				if(mCore.strRockTexture == "") Effect.SetValue(RockSurface, mtexRock);
				else Effect.SetValue(RockSurface, usrRock);
				if(mCore.strBeachTexture == "") Effect.SetValue(BeachSurface, mtexBeach);
				else Effect.SetValue(BeachSurface, usrBeach);
				if(mCore.strFlowerTexture == "") Effect.SetValue(FlowerSurface, mtexFlower);
				else Effect.SetValue(FlowerSurface, usrFlower);
				if(mCore.strStoneTexture == "") Effect.SetValue(StoneSurface, mtexStone);
				else Effect.SetValue(StoneSurface, usrStone);
				if(mCore.strMaskTexture == "") Effect.SetValue(MaskSurface, mtexMask);
				else Effect.SetValue(MaskSurface, usrMask);
			}

			//マテリアル設定
			private void SetValue(clsCore mCore){
				Effect.SetValue(MaterialSnowColor, mCore.SnowColor);
			}

			//ライトとフォグ設定
			private unsafe void LightUpdate(clsCore mCore){
				// The arrays are pinned so the raw pointer stays valid while three entries of
				// light direction and diffuse colour are copied to the shader.
				fixed(Vector3* pLightDir = mCore.LightDir){
					fixed(ColorValue* pLightDiffuse = mCore.LightDiffuse){
						Effect.SetValue(LightDirection, pLightDir, sizeof(Vector3) * 3);
						Effect.SetValue(LightDiffuse, pLightDiffuse, sizeof(ColorValue) * 3);
					}
				}
				// The shader receives the fog end and the fog range (end minus start).
				Effect.SetValue(Fogend, mCore.Fogend);
				Effect.SetValue(Fogrange, mCore.Fogend - mCore.Fogstart);
				Device.RenderState.FogColor = mCore.FogColor;
				// Ambient is sun ambient times ground ambient times the first light's diffuse
				// colour.
				Effect.SetValue(LightAmbient, ColorOperator.Modulate(ColorOperator.Modulate(mCore.SunAmbient, mCore.GroundAmbient), mCore.LightDiffuse[0]));
			}

			//水中の光網設定
			public void SetNettedRay(clsCore mCore){
				Effect.SetValue(NettedRaySurface, mCore.NettedRayTexture());
				Effect.SetValue(NettedRayPow, mCore.NettedRayPow);
				// The ray scale is a multiple of 2/TileCount that stops within half a step of the
				// target. For TileCount 8 (step 0.25) and target 0.6: 0.25, then 0.5, where the
				// gap 0.1 is under 0.125, so 0.5 is used.
				float targetScale = 1f / (mCore.WaveTextureScale * mCore.GroundTextureScale);
				float stepScale = 2f / mCore.TileCount;
				float rayScale = stepScale;
				while(targetScale > rayScale && Math.Abs(targetScale - rayScale) > stepScale * 0.5f) rayScale += stepScale;
				Effect.SetValue(NettedRayScale, rayScale);
				// WaterDepthLose 4 gives 0.75; values at or below 1 are lifted to the floor of
				// 0.01.
				float rayTop = 1f - 1f / mCore.WaterDepthLose;
				if(rayTop < 0.01f) rayTop = 0.01f;
				Effect.SetValue(NettedRayTop, rayTop);
			}

			//地表描画
			public void Render(clsCore mCore, DIAMOND_TILE[] DiaTile){
				//Level0用配列の確保
				int L0Max = mCore.TileCount * mCore.TileCount * 3 * 2 / 2;
				// The staging arrays hold three vertices per tile, TileCount² × 3, matching
				// L0Buffer; for TileCount 8 that is 192. They only grow.
				if(mCore.boolToppingEnable == true){
					if(mL0FrameTopping.Length < L0Max) mL0FrameTopping = new TRIANGLE_TOPPING_FORMAT[L0Max];
				}else if(mL0Frame.Length < L0Max) mL0Frame = new TRIANGLE_FORMAT[L0Max];

				// Wireframe mode is set here and put back to solid at the end of Render.
				if(mCore.boolWireframe == true) Device.RenderState.FillMode = FillMode.WireFrame;
				SetValue(mCore);
				SetNettedRay(mCore);

				//テクニック選択
				if(mCore.boolWireframe == true){
					Effect.Technique = GroundWire;
					if(mCore.boolToppingEnable == true) Device.VertexDeclaration = GroundToppingDeclaration;
					else Device.VertexDeclaration = GroundDeclaration;
				}else{
					LightUpdate(mCore);
					if(mCore.boolToppingEnable == true){
						// The technique follows the light count; any count other than 1, 2 or 3
						// leaves the previously set technique in place.
						switch(mCore.ActiveLights){
							case 1:
								Effect.Technique = GroundTopping1Light;
								break;
							case 2:
								Effect.Technique = GroundTopping2Light;
								break;
							case 3:
								Effect.Technique = GroundTopping3Light;
								break;
						}
						Device.VertexDeclaration = GroundToppingDeclaration;
					}else{
						switch(mCore.ActiveLights){
							case 1:
								Effect.Technique = Ground1Light;
								break;
							case 2:
								Effect.Technique = Ground2Light;
								break;
							case 3:
								Effect.Technique = Ground3Light;
								break;
						}
						Device.VertexDeclaration = GroundDeclaration;
					}
				}

				// The whole terrain is drawn in each shader pass, for each shift copy, for both
				// halves of each face.
				int passes = Effect.Begin(FX.None);
				for(int pass=0; pass<passes; pass++){
					Effect.BeginPass(pass);
					for(int ShiftNo=0; ShiftNo<mCore.loopNum; ShiftNo++){
						for(int No=0; No<DiaTile.Length; No++){
							DrawTerrain(mCore, true, ref DiaTile[No], mCore.Map[No], ShiftNo);
							DrawTerrain(mCore, false, ref DiaTile[No], mCore.Map[No], ShiftNo);
						}
					}
					Effect.EndPass();
				}
				Effect.End();

				if(mCore.boolWireframe == true) Device.RenderState.FillMode = FillMode.Solid;
			}

			//地形タイル描画
			private void DrawTerrain(clsCore mCore, bool boolLeftBottom, ref DIAMOND_TILE DTile, clsMap Map, int ShiftNo){
				// The same matrix chain as FrameTerrain, so visibility and levels computed there
				// apply to what is drawn here.
				Matrix mtxWorld = Map.mtxTile(boolLeftBottom) * Matrix.Translation(mCore.loopData[ShiftNo].ShiftLatitude);
				Effect.SetValue(worldMatrix, mtxWorld);
				Effect.SetValue(worldViewProjection, mtxWorld * mCore.Clip.ViewMatrix * mCore.Clip.ProjMatrix);
				Effect.CommitChanges();

				// The level-0 batch is per face half; its triangles are drawn at the end of this
				// call.
				mL0Count = 0;
				for(int h=0; h<mCore.TileCount; h++){
					for(int w=0; w<mCore.TileCount; w++){
						// Diagonal tiles are visited in both halves; the checks below keep their
						// left-down triangle for the left-bottom call and their right-up triangle
						// for the right-up call.
						if(h >= w && boolLeftBottom == true || h <= w && boolLeftBottom == false){
							int ConnectLD = 0;
							int ConnectRU = 0;
							// Levels come from FrameTerrain for this shift copy; level 0 has no
							// index buffers.
							int Level = (int)Map.GTile[w, h].DetailLevel[ShiftNo];
							if(Level == 0){
								//Level0はまとめて描画
								if(mCore.boolToppingEnable == true){
									// Level-0 tiles contribute two corner triangles, (72, 80, 0)
									// and (8, 0, 80), the same split Pick tests.
									if(Map.GTile[w, h].VisibleLD[ShiftNo] == true && (w != h || boolLeftBottom == true)){
										mL0FrameTopping[mL0Count++] = DTile.TerrainTile[w, h].VFrameTopping[2];
										mL0FrameTopping[mL0Count++] = DTile.TerrainTile[w, h].VFrameTopping[3];
										mL0FrameTopping[mL0Count++] = DTile.TerrainTile[w, h].VFrameTopping[0];
									}
									if(Map.GTile[w, h].VisibleRU[ShiftNo] == true && (h != w || boolLeftBottom == false)){
										// The right-up triangle of a diagonal tile comes from the
										// mirrored diagonal tile.
										if(w == h && boolLeftBottom == false){
											mL0FrameTopping[mL0Count++] = DTile.TerrainTileMid[w].VFrameTopping[1];
											mL0FrameTopping[mL0Count++] = DTile.TerrainTileMid[w].VFrameTopping[0];
											mL0FrameTopping[mL0Count++] = DTile.TerrainTileMid[w].VFrameTopping[3];
										}else{
											mL0FrameTopping[mL0Count++] = DTile.TerrainTile[w, h].VFrameTopping[1];
											mL0FrameTopping[mL0Count++] = DTile.TerrainTile[w, h].VFrameTopping[0];
											mL0FrameTopping[mL0Count++] = DTile.TerrainTile[w, h].VFrameTopping[3];
										}
									}
								}else{
									if(Map.GTile[w, h].VisibleLD[ShiftNo] == true && (w != h || boolLeftBottom == true)){
										mL0Frame[mL0Count++] = DTile.TerrainTile[w, h].VFrame[2];
										mL0Frame[mL0Count++] = DTile.TerrainTile[w, h].VFrame[3];
										mL0Frame[mL0Count++] = DTile.TerrainTile[w, h].VFrame[0];
									}
									if(Map.GTile[w, h].VisibleRU[ShiftNo] == true && (h != w || boolLeftBottom == false)){
										if(w == h && boolLeftBottom == false){
											mL0Frame[mL0Count++] = DTile.TerrainTileMid[w].VFrame[1];
											mL0Frame[mL0Count++] = DTile.TerrainTileMid[w].VFrame[0];
											mL0Frame[mL0Count++] = DTile.TerrainTileMid[w].VFrame[3];
										}else{
											mL0Frame[mL0Count++] = DTile.TerrainTile[w, h].VFrame[1];
											mL0Frame[mL0Count++] = DTile.TerrainTile[w, h].VFrame[0];
											mL0Frame[mL0Count++] = DTile.TerrainTile[w, h].VFrame[3];
										}
									}
								}
							}else{
								//タイルの頂点バッファ
								if(w == h && boolLeftBottom == false) Device.SetStreamSource(0, DTile.TerrainTileMid[w].VBuffer, 0);
								else Device.SetStreamSource(0, DTile.TerrainTile[w, h].VBuffer, 0);

								//左下三角形（隣接レベルに合わせて接続を選択）
								if((w != h || boolLeftBottom == true) && Map.GTile[w, h].VisibleLD[ShiftNo] == true){
									// Connections 0 to 3 pick the left-down index buffer from
									// whether the left neighbour (w − 1, h) and the lower
									// neighbour (w, h + 1) are at a lower level: 0 both lower, 1
									// only left, 2 only lower, 3 neither. This matches edges to
									// the coarser neighbour.
									if((int)Map.GroundTileLevel(w - 1, h, ShiftNo) < Level){
										if((int)Map.GroundTileLevel(w, h + 1, ShiftNo) < Level) ConnectLD = 0;
										else ConnectLD = 1;
									}else if((int)Map.GroundTileLevel(w, h + 1, ShiftNo) < Level) ConnectLD = 2;
									else ConnectLD = 3;
									// numVertices limits the vertex range to those the chosen
									// index list can reference.
									Device.Indices = mCore.GroundShader.DetailLevel[Level].Tile[ConnectLD].IBuffer;
									Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mCore.GroundShader.DetailLevel[Level].Tile[ConnectLD].numVertices,
										0, mCore.GroundShader.DetailLevel[Level].Tile[ConnectLD].TriangleCount);
								}
								//右上三角形
								if((h != w || boolLeftBottom == false) && Map.GTile[w, h].VisibleRU[ShiftNo] == true){
									// Connections 4 to 7 do the same for the right-up triangle
									// using the right neighbour (w + 1, h) and the upper neighbour
									// (w, h − 1).
									if((int)Map.GroundTileLevel(w + 1, h, ShiftNo) < Level){
										if((int)Map.GroundTileLevel(w, h - 1, ShiftNo) < Level) ConnectRU = 4;
										else ConnectRU = 5;
									}else if((int)Map.GroundTileLevel(w, h - 1, ShiftNo) < Level) ConnectRU = 6;
									else ConnectRU = 7;
									Device.Indices = mCore.GroundShader.DetailLevel[Level].Tile[ConnectRU].IBuffer;
									Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mCore.GroundShader.DetailLevel[Level].Tile[ConnectRU].numVertices,
										0, mCore.GroundShader.DetailLevel[Level].Tile[ConnectRU].TriangleCount);
								}
							}
						}
					}
				}

				//Level0描画
				if(mL0Count != 0){
					// The batch is copied into the face's L0Buffer and drawn as a plain triangle
					// list; mL0Count is always a multiple of 3.
					if(mCore.boolToppingEnable == true){
						TRIANGLE_TOPPING_FORMAT[] L0Topping = (TRIANGLE_TOPPING_FORMAT[])DTile.L0Buffer.Lock(0, LockFlags.NoSystemLock);
						for(int i=0; i<mL0Count; i++) L0Topping[i] = mL0FrameTopping[i];
						DTile.L0Buffer.Unlock();
						Device.SetStreamSource(0, DTile.L0Buffer, 0);
						Device.DrawPrimitives(PrimitiveType.TriangleList, 0, mL0Count / 3);
					}else{
						TRIANGLE_FORMAT[] L0Normal = (TRIANGLE_FORMAT[])DTile.L0Buffer.Lock(0, LockFlags.NoSystemLock);
						for(int i=0; i<mL0Count; i++) L0Normal[i] = mL0Frame[i];
						DTile.L0Buffer.Unlock();
						Device.SetStreamSource(0, DTile.L0Buffer, 0);
						Device.DrawPrimitives(PrimitiveType.TriangleList, 0, mL0Count / 3);
					}
				}
			}

			//インデックスバッファ生成
			private void InitDeviceObjects(){
				// Levels 1 to 3 each get eight index buffers, four per triangle half; level 0 gets
				// no Tile array because it is drawn from L0Buffer.
				DetailLevel = new DETAIL_LEVEL[4];
				for(int i=0; i<4; i++) DetailLevel[i] = new DETAIL_LEVEL();
				DetailLevel[1].Tile = new INDEX_BUFFER[8];
				DetailLevel[2].Tile = new INDEX_BUFFER[8];
				DetailLevel[3].Tile = new INDEX_BUFFER[8];

				//頂点の並び順を決定
				int index = 0;
				// −1 marks grid positions not yet numbered.
				for(int i=0; i<indexTable.Length; i++) indexTable[i] = -1;
				// Vertices are numbered in first-use order from the coarsest tables to the finest,
				// so each level's vertices form a prefix of the buffer and its numVertices stays
				// small. GenerateTiles indexes with every entry, so each of the 81 positions must
				// appear in some table.
				IndexSet(ref index, 1, 0, Connect00L1);
				IndexSet(ref index, 1, 4, Connect00R1);
				IndexSet(ref index, 1, 1, Connect01L1);
				IndexSet(ref index, 1, 5, Connect01R1);
				IndexSet(ref index, 1, 2, Connect10L1);
				IndexSet(ref index, 1, 6, Connect10R1);
				IndexSet(ref index, 1, 3, Connect11L1);
				IndexSet(ref index, 1, 7, Connect11R1);
				IndexSet(ref index, 2, 0, Connect11L2);
				IndexSet(ref index, 2, 4, Connect11R2);
				IndexSet(ref index, 2, 1, Connect12L2);
				IndexSet(ref index, 2, 5, Connect12R2);
				IndexSet(ref index, 2, 2, Connect21L2);
				IndexSet(ref index, 2, 6, Connect21R2);
				IndexSet(ref index, 2, 3, Connect22L2);
				IndexSet(ref index, 2, 7, Connect22R2);
				IndexSet(ref index, 3, 0, Connect22L3);
				IndexSet(ref index, 3, 4, Connect22R3);
				IndexSet(ref index, 3, 1, Connect23L3);
				IndexSet(ref index, 3, 5, Connect23R3);
				IndexSet(ref index, 3, 2, Connect32L3);
				IndexSet(ref index, 3, 6, Connect32R3);
				IndexSet(ref index, 3, 3, Connect33L3);
				IndexSet(ref index, 3, 7, Connect33R3);

				//バッファ作成
				SetIndexBuffer(1, 0, Connect00L1);
				// Each table is converted from grid positions to the renumbered slots and uploaded
				// as a 16-bit index buffer.
				SetIndexBuffer(1, 1, Connect01L1);
				SetIndexBuffer(1, 2, Connect10L1);
				SetIndexBuffer(1, 3, Connect11L1);
				SetIndexBuffer(1, 4, Connect00R1);
				SetIndexBuffer(1, 5, Connect01R1);
				SetIndexBuffer(1, 6, Connect10R1);
				SetIndexBuffer(1, 7, Connect11R1);
				SetIndexBuffer(2, 0, Connect11L2);
				SetIndexBuffer(2, 1, Connect12L2);
				SetIndexBuffer(2, 2, Connect21L2);
				SetIndexBuffer(2, 3, Connect22L2);
				SetIndexBuffer(2, 4, Connect11R2);
				SetIndexBuffer(2, 5, Connect12R2);
				SetIndexBuffer(2, 6, Connect21R2);
				SetIndexBuffer(2, 7, Connect22R2);
				SetIndexBuffer(3, 0, Connect22L3);
				SetIndexBuffer(3, 1, Connect23L3);
				SetIndexBuffer(3, 2, Connect32L3);
				SetIndexBuffer(3, 3, Connect33L3);
				SetIndexBuffer(3, 4, Connect22R3);
				SetIndexBuffer(3, 5, Connect23R3);
				SetIndexBuffer(3, 6, Connect32R3);
				SetIndexBuffer(3, 7, Connect33R3);
			}

			//未登録の頂点に番号を振る
			private void IndexSet(ref int index, int Level, int No, ushort[] Tile){
				// Only positions not yet seen get the next number, so shared vertices keep their
				// first number.
				for(int i=0; i<Tile.Length; i++){
					if(indexTable[Tile[i]] == -1){
						indexTable[Tile[i]] = index;
						index++;
					}
				}
				// numVertices is the running total after this table, covering every vertex
				// numbered so far.
				DetailLevel[Level].Tile[No].numVertices = index;
			}

			//インデックスバッファ作成
			private void SetIndexBuffer(int Level, int No, ushort[] Tile){
				// The table must already be fully numbered by IndexSet, or a −1 entry would be
				// cast to ushort.
				int count = Tile.Length;
				ushort[] indices = new ushort[count];
				for(int i=0; i<count; i++) indices[i] = (ushort)indexTable[Tile[i]];
				// Two bytes per index; a 6-entry table gives a 12-byte buffer.
				int bufferSize = DXHelp.GetTypeSize(typeof(short)) * count;
				DetailLevel[Level].Tile[No].IBuffer = new Microsoft.DirectX.Direct3D.IndexBuffer(Device, bufferSize, Usage.WriteOnly, mPoolMode, true);
				GraphicsStream gs = DetailLevel[Level].Tile[No].IBuffer.Lock(0, bufferSize, LockFlags.NoSystemLock);
				gs.Write(indices);
				DetailLevel[Level].Tile[No].IBuffer.Unlock();
				// Triangle count is the index count divided by 3, e.g. 2 for a 6-entry table.
				DetailLevel[Level].Tile[No].TriangleCount = count / 3;
			}

			//詳細レベル毎のインデックス
			public struct DETAIL_LEVEL{
				/// <summary>
				/// Index buffers for one detail level, slots 0 to 3 for the left-down triangle and
				/// 4 to 7 for the right-up one.
				/// </summary>
				public INDEX_BUFFER[] Tile;
			}
			public struct INDEX_BUFFER{
				/// <summary>
				/// An index buffer with its triangle count and the vertex range it may touch.
				/// </summary>
				public Microsoft.DirectX.Direct3D.IndexBuffer IBuffer;
				public int TriangleCount;
				public int numVertices;
			}

			//頂点フォーマット
			public struct TRIANGLE_FORMAT{
				/// <summary>
				/// 72 bytes: two float3 (24), a four-float colour (16), UV (8) and two more float3
				/// (24); must match GroundDeclaration.
				/// </summary>
				public const int StrideSize = 72;
				public Vector3 Position;
				public Vector3 Normal;
				public ColorValue Diffuse;
				public float U;
				public float V;
				public Vector3 Stuff;
				public Vector3 DepthLose;
			}
			//頂点フォーマット（トッピング付き）
			public struct TRIANGLE_TOPPING_FORMAT{
				/// <summary>
				/// 108 bytes: the 72-byte layout plus three float3 for topping, flower and stone;
				/// must match GroundToppingDeclaration.
				/// </summary>
				public const int StrideSize = 108;
				public Vector3 Position;
				public Vector3 Normal;
				public ColorValue Diffuse;
				public float U;
				public float V;
				public Vector3 Stuff;
				public Vector3 DepthLose;
				public Vector3 Topping;
				public Vector3 Flower;
				public Vector3 Stone;
			}
		}
	}
}
