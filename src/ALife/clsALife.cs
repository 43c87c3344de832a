/*
 * Manages an artificial-life scene: a list of life models sorted by model ID, each with its own
 * lives, plus a flock manager, a sphere tree and a message queue. Models are loaded by
 * LifeFileOpen, LifeStreamOpen or EggFileOpen, which add or replace them by their sorted position,
 * and EggFileSave writes the matching stream. Each frame a caller runs the simulation (owlRun,
 * AnimationPlant, AnimationAnimal), then SetLOD, then Render for each ecolayer. SetLOD sets LOD
 * levels, per-layer counts and the Z-sort queues that Render reads. Messages queued by
 * SendMessageID wait until the next owlRun, and several flags are static, so every instance shares
 * them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using System.IO;
using Microsoft.DirectX;
using D3D = Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    /// <summary>レンダリング更新</summary>
    public delegate void RenderUpdateEventHandler();

    ///<summary>ALife環境の管理を行うクラス</summary>
    public class clsALife
    {
        /// <summary>
        /// SetLOD queues a life of a transparent model for back-to-front drawing only when its LOD
        /// level is at or below this value. With the EyeLenSetLOD formula that means a distance of
        /// at most five times the indicate length (1 - 1/5 = 0.8).
        /// </summary>
        internal const      float                       gconTransparencyZSortLODLevel   = 0.8f;         //!< 半透明をZソートするLOD閾値
        internal const      float                       conXZYThick                     = 0.00001f;     //!< 同列判定閾値
        /// <summary>
        /// Static, so it is shared by every instance. LifeFileOpen and LifeStreamOpen clear it each
        /// time they load a model, and UpdateVer exposes it.
        /// </summary>
        internal static     bool                        gUpdateVer;                                     //!< 分散処理実行中
        internal static     bool                        gboolBoneSmooth;                                //!< ボーンをスムージングするか？
        /// <summary>
        /// Static and overwritten by every constructor call; Version reads its version numbers.
        /// </summary>
        internal static     Assembly                    gAssembly;                                      //!< アセンブリ情報
        							                    			                                
        /// <summary>
        /// Visible-life counts per ecolayer, indexed by the Ecolayer value cast to int (0 to 2).
        /// SetLOD rebuilds them, and Render(Where) skips a layer whose count is zero.
        /// </summary>
        private             int[]                       mEcolayerCt = new int[3];                       //!< 場所毎の命の数
        /// <summary>
        /// Counter behind NextModelID. It is saved and restored through the egg stream and reset by
        /// IDRenum.
        /// </summary>
        private             int                         mModelIDCount;                                  //!< モデルIDインデックス
        private             clsCore                     mCore;                                          //!< コア管理
        /// <summary>
        /// Keyed by model ID, so a model "index" anywhere in this class means its position in
        /// ascending ID order. Adding, removing or renumbering models can shift the indices of
        /// others.
        /// </summary>
        private             SortedList<int, lifPrimitives> mcolModel = new SortedList<int, lifPrimitives>();    //!< モデルのコレクション
        /// <summary>
        /// Filled by SendMessageID and drained in FIFO order by owlRun.
        /// </summary>
        private             Queue<MessageData>          mqueMessage = new Queue<MessageData>();         //!< メッセージキュー管理
        /// <summary>
        /// Sizes the three Z-sort arrays in ZSortInit. It must be at least the number of lives
        /// SetLOD can queue, or the array stores there go out of bounds.
        /// </summary>
        public              int                         AllLifeCount;                                   //!< Zソート対象ライフ数
        private             bool                        mboolGuide;                                     //!< ガイド点表示
        internal            clsFlock                    Flock;                                          //!< 群管理
        ///<summary>コア情報</summary>
        internal clsCore Core
        {
            get { return mCore; }
        }
        private RenderUpdateEventHandler mRenderUpdate;                //!< レンダリング更新
        /// <summary>レンダリング更新</summary>
        public event RenderUpdateEventHandler RenderUpdate
        {
            // Add and remove lock on the instance, so handlers can be attached from other threads.
            // VRMLSave raises the event after each pose change so the display shows that pose
            // before it is saved.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { this.mRenderUpdate += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { this.mRenderUpdate -= value; }
        }
        /// <summary>
        /// Sphere tree built from the core's SphereRootsize, SphereLeafsize and SphereGravy values.
        /// AddLife calls Process on it after each accepted insertion.
        /// </summary>
        public SpherePackFactory Factory;
        // --------------

        /// <summary>命を追加する</summary>
        internal void AddLife(Vector3 plaPoition)
        {
            // Lives are always added to the model at the core's current ModelIndex, and -1 is
            // passed through to the model's Add.
            clsLife letAdd = Model(mCore.ModelIndex).Add(-1);
            // 配置設定
            letAdd.CreateLife(plaPoition, true);
            // 群管理に転生登録して位置修正
            if (Flock.AddSearch(letAdd))
            {
                // SphereTree更新
                Factory.Process();
            }
            else
            {
                // 追加中止
                Model(mCore.ModelIndex).DeleteLife(letAdd, -1);
            }
        }

        /// <summary>命を削除する</summary>
        internal void RemoveLife(Vector3 plaPoition)
        {
            // 最も近い命を見つける
            clsLife letRemove = Flock.RemoveSearch(plaPoition, mCore.OneUnit * 0.5f, Model(mCore.ModelIndex).ID);
            // 抽象レイヤーからも削除
            if (letRemove != null) Model(mCore.ModelIndex).DeleteLife(letRemove, -1);
        }

        /// <summary>DLLバージョン情報</summary>
        public float Version
        {
            // Combines the assembly version as Major + Minor×0.1 + Build×0.01; for example 1.2.3
            // gives 1 + 0.2 + 0.03 = 1.23.
            get { return Convert.ToSingle(gAssembly.GetName().Version.Major) + Convert.ToSingle(gAssembly.GetName().Version.Minor) * 0.1f + Convert.ToSingle(gAssembly.GetName().Version.Build) * 0.01f; }
        }

        /// <summary>ガイド点表示</summary>
        public bool Guide
        {
            get { return mboolGuide; }
            set { mboolGuide = value; }
        }
        #region publicメンバ
        // ******************* 初期化メソッド *******************
        /// <summary>コンストラクタ</summary>
        internal clsALife(clsCore Core)
        {
            mCore = Core;
            // Sets the shared static assembly, so the last constructed instance decides it.
            // Factory must exist before clsFlock is created with this instance.
            gAssembly = Assembly.GetAssembly(GetType());
            mboolGuide = false;		//ガイド点表示しない
            Factory = new SpherePackFactory(mCore.SphereRootsize, mCore.SphereLeafsize, mCore.SphereGravy);
            Flock = new clsFlock(this);
        }

        /// <summary>デストラクタ</summary>
        public void Dispose()
        {
            // Disposes each registered model in sorted-ID order.
            foreach (lifPrimitives va in mcolModel.Values)
            {
                va.Dispose();
            }
        }

        /// <summary>分散処理可能か？</summary>
        public bool UpdateVer { get { return gUpdateVer; } }

        /// <summary>ボーンスムージングを指定する</summary>
        public bool BoneSmooth
        {
            get { return gboolBoneSmooth; }
            set { gboolBoneSmooth = value; }
        }

        // ******************* ライフ情報メソッド *******************
        /// <summary>光源を設定する</summary>
        /// <param name="LightDirection">光線方向 方向ベクトル</param>
        /// <param name="LightDiffuse">拡散光を指定する</param>
        /// <param name="LightAmbient">環境光を指定する</param>
        public void LightSet(Vector3 LightDirection, D3D.ColorValue LightDiffuse, D3D.ColorValue LightAmbient)
        {
            // The direction and diffuse colour are also kept on the shader object because
            // PlaceDiffuse reads them per life to work out orientation-dependent lighting.
            mCore.ALifeShader.vctLightDirection = LightDirection;
            mCore.ALifeShader.colLightDiffuse = LightDiffuse;
            // The direction goes to the effect as a Vector4 with w = 1.
            mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.LightDirection, new Vector4(LightDirection.X, LightDirection.Y, LightDirection.Z, 1.0f));
            mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.LightDiffuse, LightDiffuse);
            mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.LightAmbient, LightAmbient);
        }

        /// <summary>霧を設定する</summary>
        /// <param name="Fogstart">霧の開始距離</param>
        /// <param name="Fogend">霧の終了距離</param>
        public void FogSet(float Fogstart, float Fogend)
        {
            mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.Fogend, Fogend);
            // The shader gets the end distance and the fog range (end - start); for example start
            // 10 and end 50 give a range of 40. The fog colour comes from the core, not from a
            // parameter.
            mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.Fogrange, Fogend - Fogstart);
            mCore.ALifeShader.Device.RenderState.FogColor = mCore.FogColor;
        }

        /// <summary>網状レイのテクスチャーを設定する</summary>
        /// <param name="NettedRayTexture">レイ模様のテクスチャー</param>
        public void NettedRayTextureSet(D3D.Texture NettedRayTexture)
        {
            mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.NettedRaySurface, NettedRayTexture);
        }
        #endregion
        #region internaメンバ
        /// <summary>目的地を指定</summary>
        public void SetDestination(int ModelIndex, int LifeIndex,
            Vector3 vecDest, Vector3 vecDestDir, clsLife.DKind dkDestKind)
        {
            // No bounds check here: an invalid model or life index throws from Model or Life.
            Model(ModelIndex).Life(LifeIndex).SetDestination(vecDest, vecDestDir, dkDestKind);
        }

        /// <summary>目標となるポートを指定する</summary>
        public void SetTarget(int ModelIndex, int LifeIndex,
            int TargetModelID, int TargetLifeID, int TargetPartsID, clsLife.DKind TargetDestKind)
        {
            clsLife va;
            va = Model(ModelIndex).Life(LifeIndex);
            // Packs the target's model ID, life ID and parts ID into the three float components of
            // a Vector3.
            va.TargetLife = new Vector3(TargetModelID, TargetLifeID, TargetPartsID);
            va.DestinationKind = TargetDestKind;
        }

        /// <summary>最も近い餌・パーツ・花を探す</summary>
        /// <param name="vctLife">今いる場所・見る場所</param>
        /// <param name="vctWay">向いている方向</param>
        /// <returns>最も近いポートの場所・向き</returns>
        internal Vector3 PortSearch(Vector3 vctLife, Vector3 vctWay)
        {
            // The X and Y of the position vector are read as model ID and life ID; Convert.ToInt32
            // rounds them to the nearest integer before lookup.
            clsLife letThis = GetLife(Convert.ToInt32(vctLife.X), Convert.ToInt32(vctLife.Y));
            if (letThis != null)
            {
                return letThis.lifPrms.PortSearch(vctWay, letThis);
            }
            else
            {
                // (-1, -1, -1) is the "no port" result when the model or life ID does not exist.
                return new Vector3(-1.0f, -1.0f, -1.0f);     //ポートなし
            }
        }

        /// <summary>モデルを検索する</summary>
        /// <param name="ModelID">検索するモデルID</param>
        public lifPrimitives GetModel(int ModelID)
        {
            if (mcolModel.ContainsKey(ModelID)) {
        		return mcolModel[ModelID];
            } else {
                return null;
            }
        }

        /// <summary>命を検索する</summary>
        /// <param name="ModelID">検索するモデルID</param>
        /// <param name="LifeID">検索するライフID</param>
        public clsLife GetLife(int ModelID, int LifeID)
        {
            if (mcolModel.ContainsKey(ModelID))
            {
                // Presence is checked on colLife, but the life is then fetched through LifeKey.
                if (mcolModel[ModelID].colLife.ContainsKey(LifeID))
                {
                    return mcolModel[ModelID].LifeKey(LifeID);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>命を検索する</summary>
        /// <param name="ModelID">検索するモデルID</param>
        /// <param name="LifeID">検索するライフID</param>
        public bool CheckLifeID(int ModelID, int LifeID, int PartsID)
        {
            // Starts true and is cleared by the first failing level: model ID, then life ID, then
            // parts ID. A PartsID of -1 skips the parts check entirely.
            bool chkCheck = true;
            if (mcolModel.ContainsKey(ModelID))
            {
                if (mcolModel[ModelID].colLife.ContainsKey(LifeID))
                {
                    if (PartsID != -1)
                    {
                        clsLife letAlife = mcolModel[ModelID].colLife[LifeID];
                        // A part must lie in [0, PartsCount); for example with PartsCount 3,
                        // PartsID 3 fails while 2 passes.
                        if (PartsID < 0 || letAlife.PartsCount <= PartsID)
                        {
                            chkCheck = false;
                        }
                        else if (letAlife.lifPrms.LifeKind == Kind.Lady)
                        {
                            // For Lady lives the part must also have a nectar entry with a
                            // non-negative Index.
                            if (((clsLady)letAlife).Nectar(PartsID).Index < 0)
                            {
                                chkCheck = false;
                            }
                        }
                    }
                }
                else
                {
                    chkCheck = false;
                }
            }
            else
            {
                chkCheck = false;
            }
            return chkCheck;
        }

        /// <summary>命を検索する</summary>
        /// <param name="ModelID">存在チェックするモデルID</param>
        /// <param name="LifeID">存在チェックするライフID</param>
        public void CheckLifeID(ref int ModelID, ref int LifeID, ref int PartsID)
        {
            if (mcolModel.ContainsKey(ModelID))
            {
                if (mcolModel[ModelID].colLife.ContainsKey(LifeID))
                {
                    if (PartsID != -1)
                    {
                        clsLife letAlife = mcolModel[ModelID].colLife[LifeID];
                        if (PartsID < 0 || letAlife.PartsCount <= PartsID)
                        {
                            PartsID = -1;
                            return;
                        }
                        else if (letAlife.lifPrms.LifeKind == Kind.Lady)
                        {
                            if (((clsLady)letAlife).Nectar(PartsID).Index < 0)
                            {
                                PartsID = -1;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    LifeID = -1;
                    PartsID = -1;
                    return;
                }
            }
            else
            {
                ModelID = -1;
                LifeID = -1;
                PartsID = -1;
                return;
            }
        }

        /// <summary>命を添字から検索する</summary>
        /// <param name="ModelIndex">モデルの添字</param>
        /// <param name="LifeIndex">ライフの添字</param>
        internal clsLife GetLifeIndex(int ModelIndex, int LifeIndex)
        {
            // Bounds-checks both indices and returns null instead of throwing, unlike Model and
            // Life.
            if (0 <= ModelIndex && ModelIndex < ModelCount)
            {
                if (0 <= LifeIndex && LifeIndex < Model(ModelIndex).LifeCount)
                {
                    return Model(ModelIndex).Life(LifeIndex);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>命モデルを添字から検索する</summary>
        /// <param name="ModelIndex">モデルの添字</param>
        internal lifPrimitives GetModelIndex(int ModelIndex)
        {
            if (0 <= ModelIndex && ModelIndex < ModelCount)
            {
                return Model(ModelIndex);
            }
            else
            {
                return null;
            }
        }

        /// <summary>命を添字に変換する</summary>
        /// <param name="Life">命の情報</param>
        /// <param name="ModelIndex">モデルの添字</param>
        /// <param name="LifeIndex">ライフの添字</param>
        internal void LifeIndexGet(clsLife Life, ref int ModelIndex, ref int LifeIndex)
        {
            if (Life != null)
            {
                // The model index is the position of the life's model in the sorted value list;
                // LifeIndex comes from that model's own lookup. A null life yields -1 for both.
                ModelIndex = mcolModel.Values.IndexOf(Life.lifPrms);
                LifeIndex = Life.lifPrms.GetLifeIndex(Life);
            }
            else
            {
                ModelIndex = -1;
                LifeIndex = -1;
            }
        }

        /// <summary>エッグファイルを読み込む</summary>
        /// <param name="r">エッグバイナリストリーム</param>
        internal void EggFileOpen(System.IO.BinaryReader r)
        {
            string FileName;
            int ModelID;
            // Stream layout: model count, then for each model its file name, its ID and the
            // model's own egg data, and finally the model ID counter. EggFileSave writes the same
            // layout, and any grass data after it is read separately by GrapOpen.
            int intModelCount = r.ReadInt32();
            int i;
            for (i = 0; i <= intModelCount - 1; i++)
            {
                try
                {
                    FileName = r.ReadString();
                    ModelID = r.ReadInt32();
                    // Loading with index i either appends when the list holds exactly i models or
                    // replaces the model at position i, so models load in stream order.
                    LifeFileOpen(i, FileName, ModelID);
                }
                catch
                {
                    // Rethrows the original exception unchanged, which stops the loading of the
                    // remaining models.
                    throw;
                }
                mcolModel.Values[i].EggFileOpen(r);
            }
            // Restored after all models so later NextModelID calls continue from the saved
            // counter.
            mModelIDCount = r.ReadInt32();
        }

        /// <summary>現在の状態をエッグファイルへ保存する</summary>
        /// <param name="w">エッグバイナリライター</param>
        internal void EggFileSave(System.IO.BinaryWriter w)
        {
            w.Write(ModelCount);
            foreach (lifPrimitives va in mcolModel.Values)
            {
                // The directory part is stripped so only the file name is stored, matching how
                // LifeFileOpen strips it on load.
                w.Write(mCore.RemoveDirectory(va.FileName));
                w.Write(va.ID);
                va.EggFileSave(w);
            }
            w.Write(mModelIDCount);
            // 草情報
            if (ModelCount != 0) {
                // Grass data follows the ID counter, one block per Lady model in sorted-ID order;
                // GrapOpen must read it back with the same model set and order.
                foreach (lifPrimitives va in mcolModel.Values) {
                    if (va.LifeKind == Kind.Lady) {
                        va.GrapSave(w);
                    }
                }
            }
        }
        #endregion
        #region ライフ情報メソッド
        /// <summary>ライフファイルを開く</summary>
        /// <param name="ModelIndex">モデルの添字</param>
        /// <param name="strAlifeFile">ファイル名</param>
        /// <param name="ModelID">モデルID 新規時のみ指定可</param>
        public bool LifeFileOpen(int ModelIndex, string strAlifeFile, int ModelID)
        {
            // The stored name never carries a directory. Loading also clears the shared gUpdateVer
            // flag.
            strAlifeFile = mCore.RemoveDirectory(strAlifeFile);
            gUpdateVer = false;
            // レイヤーに追加
            if (ModelCount < ModelIndex)
            {
                // 順番違いなら登録中止
                return false;
            }
            else if (ModelCount == ModelIndex)
            {
                // 新規登録
                ModelIndex = ModelAdd(ModelID);
            }
            else
            {
                // 再利用登録
                ModelReNew(ModelIndex);
            }
            // The result is whatever the model reports for reading the file.
            return Model(ModelIndex).LifeFileOpen(strAlifeFile);
        }

        /// <summary>ライフファイルを開く</summary>
        /// <param name="ModelIndex">モデルの添字</param>
        /// <param name="fs">ファイルストリーム</param>
        public bool LifeStreamOpen(int ModelIndex, Stream fs)
        {
            gUpdateVer = false;
            // レイヤーに追加
            if (ModelCount < ModelIndex)
            {
                // 順番違いなら登録中止
                return false;
            }
            else if (ModelCount == ModelIndex)
            {
                // 新規登録
                ModelIndex = ModelAdd(-1);
            }
            else
            {
                // 再利用登録
                ModelReNew(ModelIndex);
            }
            return Model(ModelIndex).LifeStreamOpen(fs);
        }

        /// <summary>ライフファイルを開く</summary>
        /// <param name="ModelIndex">モデルの添字</param>
        /// <param name="fs">ファイルストリーム</param>
        public bool OwlStreamOpen(int ModelIndex, Stream fs)
        {
            // No bounds check on ModelIndex, and the method reports true whenever the load does
            // not throw.
            BinaryReader r = new BinaryReader(fs);
            Model(ModelIndex).owlLoad(r);
            return true;
        }

        /// <summary>動作状態を変更する</summary>
        /// <param name="ModelIndex">モデルの添字</param>
        /// <param name="LifeState">動作状態</param>
        public void SetLifeState(int ModelIndex, clsLife.LifeState LifeState)
        {
            // Only the upper bound is checked, so a negative index throws from Model.
            if (ModelIndex < ModelCount)
            {
                Model(ModelIndex).CommonState = LifeState;
                // Recomputes the frame of the first life (Values[0]), so the model must hold at
                // least one life.
                Model(ModelIndex).colLife.Values[0].FrameCalc();
            }
        }

        /// <summary>動作状態を変更する</summary>
        /// <param name="ModelIndex">モデルの添字</param>
        /// <param name="SwimState">動作状態</param>
        public void SetSwimState(int ModelIndex, clsSwim.SwimState SwimState)
        {
            if (ModelIndex < ModelCount)
            {
                Model(ModelIndex).SwimState = SwimState;
                Model(ModelIndex).colLife.Values[0].FrameCalc();
            }
        }

        /// <summary>動作状態を変更する</summary>
        /// <param name="ModelIndex">モデルの添字</param>
        /// <param name="InsectState">動作状態</param>
        public void SetInsectState(int ModelIndex, clsInsect.InsectState InsectState)
        {
            if (ModelIndex < ModelCount)
            {
                Model(ModelIndex).InsectState = InsectState;
                Model(ModelIndex).colLife.Values[0].FrameCalc();
            }
        }

        /// <summary>現在の状態をVRMLで保存する</summary>
        /// <param name="ModelIndex">モデルの添字</param>
        /// <param name="LifeIndex">ライフの添字</param>
        /// <param name="RegisteredUser">正規ユーザ名</param>
        /// <param name="strFileName">保存先ファイル名</param>
        /// <param name="VRMLView">VRML初期表示を指定する</param>
        /// <param name="VRMLSaveMode">VRML出力状態を指定する</param>
        /// <param name="VRMLNormal">VRML法線を指定する</param>
        /// <param name="VRMLCreaseAngle">VRML法線の角度閾値を指定する</param>
        /// <param name="VRMLz">表示モデル欠け閾値を指定する</param>
        /// <param name="VRMLBack">背景を指定する</param>
        /// <param name="VRMLLight">光線を指定する</param>
        /// <param name="VRMLPerspective">投影方法を指定する</param>
        /// <param name="VRMLTextureName">テクスチャーファイル名</param>
        /// <param name="useSuffix">処理付加条件を指定する</param>
        /// <param name="VRMLTexKind">VRMLテクスチャー指定する</param>
        public void VRMLSave(int ModelIndex, int LifeIndex, string RegisteredUser, string strFileName,
            SaveMode VRMLSaveMode, bool VRMLView,  float VRMLz, bool VRMLBack, bool VRMLLight,
            Lib.Perspective VRMLPerspective, bool VRMLNormal, float VRMLCreaseAngle, string VRMLTextureName, List<string> useSuffix, string VRMLTexKind)
        {
            // Lady models and any other kind fall through without saving anything.
            string strTemp;

            switch (Model(ModelIndex).LifeKind) {
            	case Kind.Simple :
                case Kind.Insect :
                    Model(ModelIndex).VRMLSave(LifeIndex, RegisteredUser, strFileName, VRMLSaveMode, 
                        VRMLView, VRMLz, VRMLPerspective, VRMLBack, VRMLLight, VRMLNormal, VRMLCreaseAngle, 
                        VRMLTextureName, useSuffix, VRMLTexKind);
                    break;
            	case Kind.Swim :
                    {
                        switch (VRMLSaveMode)
                        {
                            case SaveMode.Swim:
                            case SaveMode.Scene:
                                Model(ModelIndex).VRMLSave(LifeIndex, RegisteredUser, strFileName, VRMLSaveMode,
                                    VRMLView, VRMLz, VRMLPerspective, VRMLBack, VRMLLight, VRMLNormal, VRMLCreaseAngle,
                                    VRMLTextureName, useSuffix, VRMLTexKind);
                                break;
                            case SaveMode.Cycle:
                                // 回転の途中
                                strTemp = Lib.Left(strFileName, strFileName.Length - 4);
                                // Each cycle file is written after setting a pose with Cycle and
                                // raising RenderUpdate, so the saved geometry reflects that pose.
                                // The three C files use phases 0, 1/3 and 2/3.
                                Model(ModelIndex).Cycle(LifeIndex, 0.0f, 0.2f, true);
                                if (mRenderUpdate != null) mRenderUpdate();
                                Model(ModelIndex).VRMLSave(LifeIndex, RegisteredUser, strTemp + "C0.wrl", VRMLSaveMode,
                                    VRMLView, VRMLz, VRMLPerspective, VRMLBack, VRMLLight, VRMLNormal, VRMLCreaseAngle,
                                    VRMLTextureName, useSuffix, VRMLTexKind);
                                Model(ModelIndex).Cycle(LifeIndex, 1f / 3.0f, 0.75f, true);
                                if (mRenderUpdate != null) mRenderUpdate();
                                Model(ModelIndex).VRMLSave(LifeIndex, RegisteredUser, strTemp + "C1.wrl", VRMLSaveMode,
                                    VRMLView, VRMLz, VRMLPerspective, VRMLBack, VRMLLight, VRMLNormal, VRMLCreaseAngle,
                                    VRMLTextureName, useSuffix, VRMLTexKind);
                                Model(ModelIndex).Cycle(LifeIndex, 2f / 3.0f, 0.5f, true);
                                if (mRenderUpdate != null) mRenderUpdate();
                                Model(ModelIndex).VRMLSave(LifeIndex, RegisteredUser, strTemp + "C2.wrl", VRMLSaveMode,
                                    VRMLView, VRMLz, VRMLPerspective, VRMLBack, VRMLLight, VRMLNormal, VRMLCreaseAngle,
                                    VRMLTextureName, useSuffix, VRMLTexKind);

                                // The R and L files both use Cycle(1.5, 0) and differ only in the
                                // final flag, false then true.
                                Model(ModelIndex).Cycle(LifeIndex, 1.5f, 0, false);
                                if (mRenderUpdate != null) mRenderUpdate();
                                Model(ModelIndex).VRMLSave(LifeIndex, RegisteredUser, strTemp + "R.wrl", VRMLSaveMode,
                                    VRMLView, VRMLz, VRMLPerspective, VRMLBack, VRMLLight, VRMLNormal, VRMLCreaseAngle,
                                    VRMLTextureName, useSuffix, VRMLTexKind);
                                Model(ModelIndex).Cycle(LifeIndex, 1.5f, 0, true);
                                if (mRenderUpdate != null) mRenderUpdate();
                                Model(ModelIndex).VRMLSave(LifeIndex, RegisteredUser, strTemp + "L.wrl", VRMLSaveMode,
                                    VRMLView, VRMLz, VRMLPerspective, VRMLBack, VRMLLight, VRMLNormal, VRMLCreaseAngle,
                                    VRMLTextureName, useSuffix, VRMLTexKind);
                                break;
                        }
                        break;
                    }
            }
        }
        #endregion

        #region 分散処理メソッド
        // ******************* 分散用パブリックメソッド *******************
        /// <summary>指定した生育場所のレンダリングを行う</summary>
        /// <param name="Where">生育場所</param>
        public void Render(Ecolayer Where)
        {
            // Depends on SetLOD having counted visible lives for this layer; with a zero count
            // nothing is set up or drawn.
            if (mEcolayerCt[(int)Where] != 0)
            {
                // 各レンダリングの初期化
                RenderInitialize();

                // ライフのレンダリングを行う
                RenderLife(Where);
            }
        }

        /// <summary>先頭モデルのみのレンダリングを行う</summary>
        public void Render()
        {
            // 全モデル、全パーツ再計算
            mEcolayerCt[(int)Ecolayer.Space] = 1;                             //比較用数値カウント初期化
            // Forces the first model's first life visible and into the Space layer, with both
            // counts set to 1, so the layer guard and model guard in RenderLife pass.
            Model(0).EcolayerCt[(int)Ecolayer.Space] = 1;                     //比較用数値カウント初期化
            Model(0).Life(0).Visible = true;                //カメラ視野可視化
            Model(0).Life(0).Ecolayer = Ecolayer.Space;     //宇宙生層にする
            Model(0).AnimationChildren(Model(0).Life(0));   //子孫情報対応付け

            // Zソート表示
            ZSortInit();
            // A single Z-sort entry at distance 10. The array exists only if ZSortInit has
            // allocated it, which needs AllLifeCount above zero now or earlier.
            ZSortSpace[0] = new SortModelLife(Model(0).Life(0), +10f);     //距離計算
            ZSortSpaceNum = 1;

            // 各レンダリングの初期化
            RenderInitialize();

            // ライフのレンダリングを行う
            RenderLife(Ecolayer.Space);
        }

        /// <summary>レンダリングの初期化を行う</summary>
        public void RenderInitialize()
        {
            // 1度だけ行う初期化処理なのでシングルスレッドで行う
            mCore.ALifeShader.SetViewProjection(mCore.Clip.ViewMatrix, mCore.Clip.ProjMatrix);
            // Each frame starts with alpha blending off; RenderLife turns it on only for the
            // Z-sorted pass.
            mCore.ALifeShader.AlphaBlendEnable = false;
        }

        /// <summary>LODレベルの決定を行う</summary>
        public void SetLOD()                    //LODレベル
        {
            //Zソート初期化
            ZSortInit();
            //比較数値カウント初期化
            int i;
            // Resets both the global and per-model layer counts before recounting, so the counts
            // reflect only this call.
            for (i = 0; i <= 2; i++) {
                mEcolayerCt[i] = 0;
            }
            //全モデル処理
            int k;
            float sngDistance;
            int b;
            foreach (lifPrimitives va in mcolModel.Values) {
                mcolModel.IndexOfKey(va.ID);                        //モデル番号取得
                for (k = 0; k <= 2; k++) {
                    va.EcolayerCt[k] = 0;
                }                         //比較数値カウント初期化
                foreach (clsLife pLife in va.colLife.Values) {  //命処理
                    // Lives that are not visible are neither counted nor queued, but Lady lives
                    // still get SeparatorVisibleCheck below.
                    if (pLife.Visible) {                                  //カメラ視野里なら
                        //LODレベル決定および透明なものをZソートする
                        sngDistance = EyeLenSetLOD(pLife, pLife.Radius);                  //LODレベル決定
                        va.AnimationChildren(pLife);                           //子孫情報対応付け
                        // The core assigns the life's ecolayer before it is counted, so the count
                        // and the Z-sort queue below use the updated layer.
                        mCore.EcolayerSet(pLife);
                        va.EcolayerCt[(int)pLife.Ecolayer]++;                                //同レイヤー数カウント
                        // Only lives of transparent models close enough (LOD at or below 0.8) are
                        // queued. Lady lives are flagged so that RenderLife skips them in the
                        // opaque pass and draws them in sorted order instead.
                        if (va.boolTransparency && pLife.LODLevel <= gconTransparencyZSortLODLevel) {   //合成あり
                            //Zソート表示配列に格納
                            switch (pLife.Ecolayer) {
                                case Ecolayer.Space:
                                    ZSortSpace[ZSortSpaceNum] = new SortModelLife(pLife, sngDistance);           //距離計算
                                    ZSortSpaceNum++;
                                    break;
                                case Ecolayer.Air:
                                    ZSortAir[ZSortAirNum] = new SortModelLife(pLife, sngDistance);            //距離計算
                                    ZSortAirNum++;
                                    break;
                                case Ecolayer.UnderWater:
                                    ZSortUnderWater[ZSortUnderWaterNum] = new SortModelLife(pLife, sngDistance);  //距離計算
                                    ZSortUnderWaterNum++;
                                    break;
                            }
                            if (va.LifeKind == Kind.Lady) ((clsLady)pLife).boolZSorted = true;
                        }
                        else {
                        	// A transparent-model Lady that has moved beyond the threshold is
                        	// unflagged and goes back to the opaque pass.
                        	if (va.LifeKind == Kind.Lady) ((clsLady)pLife).boolZSorted = false;
                        }
                    }
                    if (va.LifeKind == Kind.Lady) ((clsLady)pLife).SeparatorVisibleCheck();
                }                                               //生命処理終了
                // Per-model counts are summed into the global counts that Render(Where) checks.
                for (b = 0; b <= 2; b++) {
                    mEcolayerCt[b] += va.EcolayerCt[b];
                }                       //比較数値カウント処理
            }                                            //全モデル処理終了
        }

        /// <summary>レンダリングのルーチンを行う</summary>
        /// <param name="Where">生育場所</param>
        public void RenderLife(Ecolayer Where)                  //レンダリング
        {
            //生命処理
            foreach (lifPrimitives pALife in mcolModel.Values) {
                // Opaque pass. Models with no visible lives in this layer are skipped entirely.
                if (pALife.EcolayerCt[(int)Where] != 0) {        //描画要素カウント
                    if (pALife.LifeKind == Kind.Lady) {
                        // Lady models draw each life that was not Z-sorted. The continue skips the
                        // guide boxes and the kind switch below.
                        foreach (clsLady pLLife in pALife.colLife.Values) { //命処理
                            if (!(pLLife.boolZSorted)) {
                                pLLife.RenderModel(Where);        //命ごとにレンダリング
                            }
                        }
                        continue;
                    }
                    //描画ガイド点
                    if (mboolGuide) {
                        if (pALife.LifeKind == Kind.Simple || pALife.LifeKind == Kind.Swim || pALife.LifeKind == Kind.Insect) {
                            // Guide boxes use flat shading with fog off, so they are drawn over
                            // the whole box buffer. Gouraud shading and the core's fog setting are
                            // restored afterwards.
                            mCore.ALifeShader.Device.RenderState.ShadeMode = D3D.ShadeMode.Flat;                                 //フラットシェーディング
                            mCore.ALifeShader.Device.SetStreamSource(0, mCore.ALifeShader.BoxBuffer, 0);                     //線描画用の情報を設定します
                            mCore.ALifeShader.Device.Indices = mCore.ALifeShader.BoxIndex;                                    //線描画用の情報を設定します
                            mCore.ALifeShader.Device.RenderState.FogEnable = false;                               //霧が邪魔

                            foreach (clsLife pLife in pALife.colLife.Values) {      //生命処理
                                if (pLife.Visible && (pLife.Ecolayer == Where)) {        //描画すなら
                                    mCore.ALifeShader.SetWorld(Matrix.Multiply(pLife.DestFrame, mCore.Clip.WorldMatrix));
                                    System.Drawing.Color color = System.Drawing.Color.White;
                                    System.Drawing.Color color2 = D3D.ColorOperator.Scale(color, 0.3f);
                                    mCore.ALifeShader.SetMaterialAmbient(D3D.ColorValue.FromColor(color2));
                                    mCore.ALifeShader.SetMaterialDiffuse(D3D.ColorValue.FromColor(color));
                                    mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.Mark);
                                    // Draws a box of 8 vertices and 12 triangles at each visible
                                    // life's frame in this layer.
                                    mCore.ALifeShader.Device.DrawIndexedPrimitives(D3D.PrimitiveType.TriangleList, 0, 0, 8, 0, 12);
                                    mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.None);
                                }
                            }
                            mCore.ALifeShader.Device.RenderState.ShadeMode = D3D.ShadeMode.Gouraud;          //スムーズシェーディング
                            mCore.ALifeShader.Device.RenderState.FogEnable = Core.boolFogEnable;          //霧を戻す
                        }
                    }
                    // ガイド点描画終わり

                    switch (pALife.LifeKind) {
                        case Kind.Simple:
                        case Kind.Insect:
                            mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.Blend);
                            // Every visible life in the layer is drawn here whether or not SetLOD
                            // queued it; queued lives are passed again to DrawSorted in the sorted
                            // pass.
                            foreach (clsLife pLife in pALife.colLife.Values) {      //生命処理
                                if (pLife.Visible && (pLife.Ecolayer == Where)) {        //描画すなら
                                    mCore.ALifeShader.World = pALife.LocalFrame(pLife, mCore.Clip.WorldMatrix);
                                    // Sets the per-life diffuse colour and netted-ray strength on
                                    // the effect before drawing.
                                    PlaceDiffuse(Where, pLife);
                                    pALife.Draw(pLife);            //命ごとにレンダリング
                                    // Visible is cleared after drawing, so a second call for the
                                    // same layer draws nothing until visibility is set again;
                                    // VisibleRequest asks for a new visibility test.
                                    pLife.Visible = false;              //可視化フラグリセット
                                    pLife.VisibleRequest = true;        //可視化フラグリセット
                                }
                            }
                            mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.None);
                            break;
                        case Kind.Swim:
                            // The technique depends on whether the model's swim state has fin
                            // swimming (4 versus 2 variants) and on whether the WPF output is
                            // enabled without fog.
                            if (pALife.SwimState.FinSwim)
                            {
                                if (mCore.WPFDx.Enabled && !mCore.WPFDx.FogEnable) {
                                    mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.SwimBlend4WPF);
                                }
                                else {
                                    mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.SwimBlend4);
                                }
                            }
                            else
                            {
                                if (mCore.WPFDx.Enabled && !mCore.WPFDx.FogEnable) {
                                    mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.SwimBlend2WPF);
                                }
                                else {
                                    mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.SwimBlend2);
                                }
                            }
                            foreach (clsSwim pSwim in pALife.colLife.Values) {      //生命処理
                                if (pSwim.Visible && (pSwim.Ecolayer == Where)) {        //描画すなら
                                    Matrix matWorld = pALife.LocalFrame(pSwim, mCore.Clip.WorldMatrix);
                                    // Clone models reuse the bone matrices and flutter value of
                                    // their first life for every life, so only life 0 needs to be
                                    // animated.
                                    if (!pALife.boolClone)
                                    {
                                        mCore.ALifeShader.SetWorldMatrixArray(pSwim.SwimMatrix, matWorld);
                                        mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutP, pSwim.CycleFlut);
                                    }
                                    else
                                    {
                                        clsSwim letFin = pALife.LifeSwim(0);
                                        mCore.ALifeShader.SetWorldMatrixArray(letFin.SwimMatrix, matWorld);
                                        mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutP, letFin.CycleFlut);
                                    }
                                    // The six flutter parameters are per model, not per life.
                                    mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutXR, pALife.SwimState.FlutXR);
                                    mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutXP, pALife.SwimState.FlutXP);
                                    mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutXN, pALife.SwimState.FlutXN);
                                    mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutYR, pALife.SwimState.FlutYR);
                                    mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutYP, pALife.SwimState.FlutYP);
                                    mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutYN, pALife.SwimState.FlutYN);
                                    PlaceDiffuse(Where, pSwim);
                                    pALife.Draw(pSwim);            //命ごとにレンダリング
                                    pSwim.Visible = false;              //可視化フラグリセット
                                    pSwim.VisibleRequest = true;        //可視化フラグリセット
                                }
                            }
                            mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.None);
                            break;
                    }
                }
            }

            // Zソート配列の方向を決定する
            int numCount = 0;
            SortModelLife[] aryZSort = new SortModelLife[0];
            // Picks the queue for this layer and sorts only its filled part in ascending distance
            // order.
            switch (Where) {
                case Ecolayer.Space:
                    numCount = ZSortSpaceNum;
                    if (numCount != 0)
                    {
                        Array.Sort(ZSortSpace, 0, ZSortSpaceNum);         //半透明をZソートする
                        aryZSort = ZSortSpace;
                    }
                    break;
                case Ecolayer.Air:
                    numCount = ZSortAirNum;
                    if (numCount != 0)
                    {
                        Array.Sort(ZSortAir, 0, ZSortAirNum);                 //半透明をZソートする
                        aryZSort = ZSortAir;
                    }
                    break;
                case Ecolayer.UnderWater:
                    numCount = ZSortUnderWaterNum;
                    if (numCount != 0)
                    {
                        Array.Sort(ZSortUnderWater, 0, ZSortUnderWaterNum);   //半透明をZソートする
                        aryZSort = ZSortUnderWater;
                    }
                    break;
            }
            if (numCount > 0) {
                //先頭ライフ保存
                lifPrimitives letCmp = null;
                //射影面の設定
                mCore.ALifeShader.SetAlphaBlend(true);
                mCore.ALifeShader.SetWaterColor(Core.WaterColor);
                //Zソートで前後する
                for (int intP = numCount - 1; intP >= 0; intP += -1) {
                    clsLife pLife = aryZSort[intP].Life;         //ライフ
                    lifPrimitives letModel = pLife.lifPrms;  //モデル
                    //同モデルなら行列スキップ
                    if (!letModel.Equals(letCmp)) {
                        letCmp = letModel;
                        //描画モデルシェーダー設定
                        switch (letModel.LifeKind) {
                            case Kind.Simple:
                            case Kind.Insect:
                                mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.Blend);
                                break;
                            case Kind.Swim:
                                if (letModel.SwimState.FinSwim)
                                {
                                    if (mCore.WPFDx.Enabled && !mCore.WPFDx.FogEnable) {
                                        mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.SwimBlend4WPF);
                                    }
                                    else {
                                        mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.SwimBlend4);
                                    }
                                }
                                else
                                {
                                    if (mCore.WPFDx.Enabled && !mCore.WPFDx.FogEnable) {
                                        mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.SwimBlend2WPF);
                                    }
                                    else {
                                        mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.SwimBlend2);
                                    }
                                }
                                mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutXR, letModel.SwimState.FlutXR);
                                mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutXP, letModel.SwimState.FlutXP);
                                mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutXN, letModel.SwimState.FlutXN);
                                mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutYR, letModel.SwimState.FlutYR);
                                mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutYP, letModel.SwimState.FlutYP);
                                mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutYN, letModel.SwimState.FlutYN);
                                break;
                        }
                    }
                    switch (letModel.LifeKind) {
                        case Kind.Simple:
                        case Kind.Insect:
                            if (pLife.Ecolayer != Where) continue;
                            else {
                                mCore.ALifeShader.World = letModel.LocalFrame(pLife, mCore.Clip.WorldMatrix);
                                letModel.DrawSorted(pLife, mCore.Clip.Direction, letModel.LocalFrame(pLife, mCore.Clip.WorldMatrix));
                            }
                            break;
                        case Kind.Swim:
                            if (pLife.Ecolayer != Where) continue;
                            else {
                                clsSwim letFin;
                            	// As in the opaque pass, clone models take their swim matrices and
                            	// flutter value from life 0.
                            	if (letModel.boolClone)
                            	{
                                    letFin = letModel.LifeSwim(0);
                            	}
                            	else
                            	{
                                    letFin = (clsSwim)pLife;
                            	}
                                Matrix matWorld = letModel.LocalFrame((clsSwim)pLife, mCore.Clip.WorldMatrix);
                                mCore.ALifeShader.SetWorldMatrixArray(letFin.SwimMatrix, matWorld);
                                mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.FlutP, letFin.CycleFlut);
                                letModel.DrawSorted(pLife, mCore.Clip.Direction, matWorld);
                            }
                            break;
                        case Kind.Lady:
                            ((clsLady)pLife).RenderModel(Where);     //命ごとにレンダリング
                            break;
                    }
                }
                mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.None);
            }

            if (mCore.WPFDx.Enabled && !mCore.WPFDx.FogEnable) {
                mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.WeightWPF);
            }
            else {
                mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.Weight);
            }
            // A final pass draws separated parts of every life in transparent Lady models with the
            // Weight technique, whether or not the queue above was empty.
            foreach (lifPrimitives pALife in mcolModel.Values) {
                if (pALife.LifeKind == Kind.Lady) {
                    if (pALife.boolTransparency) {
                        foreach (clsLady pLLife in pALife.colLife.Values) { //命処理
                            pLLife.RenderSeparated(Where);
                        }
                    }
                }
            }
            mCore.ALifeShader.SetTechnique(ALifeEffect.Technique.None);
            //射影面の設定
            mCore.ALifeShader.SetAlphaBlend(false);
        }

        public D3D.ColorValue PlaceDiffuse(Ecolayer Where, clsPosition Pos)
        {
            D3D.ColorValue DiffuseColor;     // 深度着色
            // Compares the position's up vector with the light direction to scale the diffuse
            // light by orientation.
            float ReflectanceRatio = Vector3.Dot(Pos.PlaceUp, mCore.ALifeShader.vctLightDirection);
            if (ReflectanceRatio < 0.0f) {
                // A negative dot d becomes (d + 0.2) × 5, floored at 0.05: d = -0.1 gives 0.5, d =
                // -0.01 gives 0.95, and d = -0.5 gives -1.5, so 0.05 is used. At d = 0 the scale
                // is 1, which matches the full diffuse used for d ≥ 0.
                ReflectanceRatio = (ReflectanceRatio + 0.2f) * 5.0f;
                //シェーダーで視野外を非表示にするため、モデルの向き情報に合わせて光線強度を変化させます
                if (ReflectanceRatio > 0.05f) {
                    DiffuseColor = D3D.ColorOperator.Scale(mCore.ALifeShader.colLightDiffuse, ReflectanceRatio);
                }
                else {
                    DiffuseColor = D3D.ColorOperator.Scale(mCore.ALifeShader.colLightDiffuse, 0.05f);
                }
            }
            else {
                DiffuseColor = mCore.ALifeShader.colLightDiffuse;
            }

            //深度着色
            DiffuseColor = mCore.DepthLose(DiffuseColor, Pos.WaterHeight - Pos.mapPosition.Z);

            // This per-life value replaces the diffuse colour set by LightSet for the following
            // draw.
            mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.LightDiffuse, DiffuseColor);

            //網状のレイ状態
            if (Pos.LandToWater > 0.5f || mCore.NettedRayPow == 0.0f)
            {
                mCore.ALifeShader.SetNettedRayPow(0.0f);
            }
            else
            {
                mCore.ALifeShader.SetNettedRayPow(mCore.NettedRayPow * DiffuseColor.Red * (0.5f - Pos.LandToWater) * 2.0f);
                // clsLady is tested before clsLife because Lady lives are handled elsewhere as
                // clsLife values and would otherwise get the larger 0.2 factor.
                if (Pos is clsLady)
                {
                    mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.NettedRayScale, 0.02f * Pos.FullLength / mCore.WaveTextureScale);
                }
                else if (Pos is clsLife)
                {
                    mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.NettedRayScale, 0.2f * Pos.FullLength / mCore.WaveTextureScale);
                }
                else
                {
                    mCore.ALifeShader.Effect.SetValue(mCore.ALifeShader.NettedRayScale, 0.02f * Pos.FullLength / mCore.WaveTextureScale);
                }
            }
            // The RenderLife calls in this class ignore the returned colour; the effect has
            // already been updated.
            return DiffuseColor;
        }

        /// <summary>命のLOD値を決定する</summary>
        public float EyeLenSetLOD(clsPosition Pos, float Radius)
        {
            //半径に位置補正
            float Length = Vector3.Subtract(mCore.Clip.cameraPosition, Pos.Center).Length();
            // The indicate length is Radius × 8 × LifeLOD; inside it, or when the core forces all
            // levels, the LOD level is 0.
            float IndicateLength = Radius * 8.0f * mCore.LifeLOD;

            //距離に応じたLODレベルの決定
            if (mCore.boolAllLevel) {
                Pos.LODLevel = 0.0f;
            }
            else if (Length < IndicateLength) {
                Pos.LODLevel = 0.0f;
            }
            else {
                // Beyond that length the level is 1 - indicate/length, always below 1. With an
                // indicate length of 8, a distance of 16 gives 0.5 and 32 gives 0.75.
                Pos.LODLevel = 1.0f - IndicateLength / Length;
            }
            return Length;
        }

        ///<summary>OWL更新</summary>
        public void owlRun(float StepTime)
        {
            // The debug text is rebuilt on every call: message output first, then each model's run
            // output.
            mCore.owlDebug = "";
            if (ModelCount != 0) {
                //カメラ視野の対象
                clsLife letEyeFocus = GetLifeIndex(mCore.ModelIndex, mCore.LifeIndex);
                //メッセージ送信
                string strTemp = "";
                // Count is rechecked on every pass, so a message enqueued while the queue drains
                // is delivered in this same loop. Messages for model IDs that no longer exist are
                // dropped.
                while (mqueMessage.Count != 0) {
                    //メッセージ取得
                    MessageData letMessage = mqueMessage.Dequeue();
                    //モデルチェック
                    if (mcolModel.ContainsKey(letMessage.ReceiverModelID)) {
                        lifPrimitives letModel = mcolModel[letMessage.ReceiverModelID];
                        letModel.owlOnMessage(StepTime, letMessage, letEyeFocus, ref strTemp);
                    }
                }
                mCore.owlDebug = strTemp;

                strTemp = "";
                foreach (lifPrimitives va in mcolModel.Values) {
                    // Models run in sorted-ID order after all queued messages have been handled.
                    va.owlRun(StepTime, letEyeFocus, ref strTemp);
                }
                mCore.owlDebug = mCore.owlDebug + strTemp;
            }
        }

        ///<summary>草情報を開く</summary>
        public void GrapOpen(BinaryReader r)
        {
            // 草情報
            if (ModelCount != 0) {
                // Reads one block per Lady model in sorted-ID order, matching the grass data
                // written at the end of EggFileSave.
                foreach (lifPrimitives va in mcolModel.Values) {
                    if (va.LifeKind == Kind.Lady) {
                        va.GrapOpen(r);
                    }
                }
            }
        }

    	/// <summary>植物を更新する</summary>
        /// <param name="StepTime">時間間隔(0.1が推奨値)</param>
        public void AnimationPlant(float StepTime)
        {
            // 草情報
            if (ModelCount != 0) {
                foreach (lifPrimitives va in mcolModel.Values) {
                    // Plants are the Lady models; AnimationAnimal updates all the other kinds, so
                    // calling both updates every model once.
                    if (va.LifeKind == Kind.Lady) {
                        va.Animation(StepTime);
                    }
                }
            }
        }

    	/// <summary>全ての命の生育場所を初期化する</summary>
        public void InitEcosphereWhere()
        {
            if (ModelCount != 0) {
                foreach (lifPrimitives letLifPrims in mcolModel.Values) {
                    foreach (clsLife letLife in letLifPrims.colLife.Values) {
                        letLife.InitEcosphereWhere(letLifPrims);
                    }
                }
            }
        }

    	/// <summary>植物以外を更新する</summary>
        /// <param name="StepTime">時間間隔(0.1が推奨値)</param>
        public void AnimationAnimal(float StepTime)
        {
            if (ModelCount != 0) {
                foreach (lifPrimitives letLifPrims in mcolModel.Values) {
                	if (letLifPrims.LifeKind != Kind.Lady) {
                        letLifPrims.Animation(StepTime);
                    }
                }
            }
        }

    	/// <summary>全ての命の位置を再計算する</summary>
        public void LoopShiftCheck()
        {
            if (ModelCount != 0) {
                foreach (lifPrimitives letLifPrims in mcolModel.Values) {
                    foreach (clsLife letLife in letLifPrims.colLife.Values) {
                        // Each life's planet position is rebuilt from its map position before its
                        // frame is recomputed, so the frame uses the new position.
                        letLife.plaPosition = mCore.mapLocationToPlanet(letLife.mapPosition);
                        letLife.FrameCalc();
                    }
                }
            }
        }

        /// <summary>2Dモードで動物を更新する</summary>
        public void Animation2D(float StepTime, string AnimKind)
        {
            if (ModelCount != 0) {
                foreach (lifPrimitives letLifPrims in mcolModel.Values) {
                	// Unlike AnimationPlant and AnimationAnimal, this updates every model, Lady
                	// included.
                	letLifPrims.Animation2D(StepTime, AnimKind);
                }
			}
        }

        #endregion

        #region モデル情報メソッド
        // ******************* 分散用プライベートメソッド *******************
        private struct SortModelLife : IComparable
        {
            public clsLife Life;
            public float Z;
            public SortModelLife(clsLife cLife, float sngZ)
            {
                //モデル情報
                Life = cLife;
                Z = sngZ;
            }
            public int CompareTo(object obj)
            {
                return Z.CompareTo(((SortModelLife)obj).Z);
            }
        }
        // ******************* モデル情報プライベートメソッド *******************
        /// <summary>Zソート初期化</summary>
        private void ZSortInit()
        {
            // Counts are reset every time, but the arrays are only reallocated when AllLifeCount
            // is above zero and exceeds their length. They never shrink, and they stay null until
            // the first allocation.
            ZSortSpaceNum = 0;
            ZSortAirNum = 0;
            ZSortUnderWaterNum = 0;
            if (AllLifeCount != 0) {
                if (ZSortSpace == null || ZSortSpace.Length < AllLifeCount) {
                    ZSortSpace = new SortModelLife[AllLifeCount];
                    ZSortAir = new SortModelLife[AllLifeCount];
                    ZSortUnderWater = new SortModelLife[AllLifeCount];
                }
            }
        }

        /// <summary>
        /// One queue per ecolayer; the matching Num field holds how many leading entries are filled
        /// this frame.
        /// </summary>
        private SortModelLife[] ZSortSpace;               //Zソート配列
        private SortModelLife[] ZSortAir;                 //Zソート配列
        private SortModelLife[] ZSortUnderWater;          //Zソート配列
        private int ZSortSpaceNum;
        private int ZSortAirNum;
        private int ZSortUnderWaterNum;
        #endregion

        #region モデル登録メソッド
        ///<summary>命モデルを添字から取得</summary>
        public lifPrimitives Model(int Index)
        {
            // Position in ascending ID order; an out-of-range index throws from the list.
            return mcolModel.Values[Index];
        }

        /// <summary>モデル数</summary>
        public Int32 ModelCount
        {
            get { return mcolModel.Count; }
        }

        ///<summary>登録モデルに新規モデルを追加する</summary>
        ///<param name="ModelID">モデルID</param>
        private int ModelAdd(int ModelID)
        {
            // A negative ModelID keeps the ID given by the constructor. A duplicate ID makes the
            // sorted list's Add throw, and the returned value is the new model's sorted position.
            lifPrimitives letALife = new lifPrimitives(this, mCore);
            if (ModelID >= 0)
            {
                letALife.ID = ModelID;
            }
            mcolModel.Add(letALife.ID, letALife);         //転生する
            return mcolModel.IndexOfKey(letALife.ID);
        }

        ///<summary>登録モデルの入れ替えを行う</summary>
        ///<param name="Index">Index番目のモデルを指定する</param>
        private void ModelReNew(int Index)
        {
            // The old model is disposed and its ID read before removal, and the replacement is
            // added under the same key, so it lands at the same index.
            Model(Index).Dispose();                         //既存の登録を削除する
            lifPrimitives letALife = new lifPrimitives(this, mCore);  //新規モデルを追加する
            letALife.ID = Model(Index).ID;                //モデルIDを引継ぐ
            mcolModel.RemoveAt(Index);                      //セレクトモデルを削除する
            mcolModel.Add(letALife.ID, letALife);         //転生する
        }

        /// <summary>登録モデルの削除を行う</summary>
        /// <param name="Index">Index番目のモデルを指定する</param>
        public void ModelRemove(int Index)
        {
            // Later models move down one index after removal.
            Model(Index).Dispose();                         //既存の登録を削除する
            mcolModel.RemoveAt(Index);                      //セレクトモデルを削除する
        }

        /// <summary>モデルIDカウント</summary>
        internal int NextModelID()
        {
            // Returns the current counter and then advances it. On reaching Int32.MaxValue it
            // wraps to 0, so MaxValue itself is never handed out; for example MaxValue - 1 is
            // returned and the counter becomes 0.
            int intNext = mModelIDCount;
            mModelIDCount++;
            if (mModelIDCount == Int32.MaxValue)
            {
                mModelIDCount = 0;
            }
            return intNext;
        }

        /// <summary>モデルIDカウント</summary>
        public void IDRenum()
        {
            // Renumbers models 0, 1, 2 and so on in their current sorted order, so relative order
            // is kept; for example IDs 3, 7 and 12 become 0, 1 and 2, and the counter ends at 3.
            // Each model also renumbers its own lives, and the rebuilt list replaces the old one.
            SortedList<int, lifPrimitives> colModelNew = new SortedList<int, lifPrimitives>();
            mModelIDCount = 0;
            foreach (lifPrimitives va in mcolModel.Values)
            {
                va.ID = mModelIDCount;
                mModelIDCount++;
                //命IDを再生成する
                va.IDRenum();
                colModelNew.Add(va.ID, va);
            }
            mcolModel = colModelNew;
        }
    	#endregion

        #region モデル情報メソッド
        /// <summary>メッセージキューを作成する</summary>
        internal void SendMessageID(Lib.owlMsg msgMessage,
            int intSenderModelID, int intSenderLifeID, int intSenderPartsID,
            int intReceiverModelID, int intReceiverLifeID, int intReceiverPartsID)
        {
            // Messages are queued only for an existing receiver model with owlEnable set; others
            // are dropped silently. Delivery happens in the next owlRun.
            lifPrimitives letAlife = GetModel(intReceiverModelID);
            if (letAlife != null)
            {
                if (letAlife.owlEnable)
                {
                    mqueMessage.Enqueue(new MessageData(msgMessage, intSenderModelID, intSenderLifeID, intSenderPartsID,
                        intReceiverModelID, intReceiverLifeID, intReceiverPartsID));
                }
            }
        }

        /// <summary>メッセージキューを作成する</summary>
        public void SendMessageIndex(Lib.owlMsg msgMessage,
            int intReceiverModelIndex, int intReceiverLifeIndex)
        {
            // No bounds check: invalid indices throw from Model or Life. The send itself is
            // handled by the life.
            Model(intReceiverModelIndex).Life(intReceiverLifeIndex).SendMessage(msgMessage);
        }

        /// <summary>モデル先頭で群管理を行う</summary>
        public void FlockUpdate()
        {
            // Passes the whole model collection to the flock manager reached through the core.
            mCore.ALife.Flock.Update(mcolModel);
        }

        /// <summary>メッセージキュー</summary>
        internal class MessageData
        {
            /// <summary>
            /// Holds the message and the sender and receiver model, life and parts IDs. owlRun
            /// routes it by ReceiverModelID.
            /// </summary>
            public Lib.owlMsg Message;
            public int SenderModelID;
            public int SenderLifeID;
            public int SenderPartsID;
            public int ReceiverModelID;
            public int ReceiverLifeID;
            public int ReceiverPartsID;
            public MessageData(Lib.owlMsg msgMessage,
                int intSenderModelID, int intSenderLifeID, int intSenderPartsID,
                int intReceiverModelID, int intReceiverLifeID, int intReceiverPartsID)
            {
                Message = msgMessage;
                SenderModelID = intSenderModelID;
                SenderLifeID = intSenderLifeID;
                SenderPartsID = intSenderPartsID;
                ReceiverModelID = intReceiverModelID;
                ReceiverLifeID = intReceiverLifeID;
                ReceiverPartsID = intReceiverPartsID;
            }
        }
    	#endregion

    	#region 定義
        /// <summary>ライフ種類</summary>
        public enum Kind
        {
            /// <summary>
            /// None is -1; the other kinds select draw paths in RenderLife and VRMLSave, and Lady
            /// marks the models that AnimationPlant updates.
            /// </summary>
            None = -1,
            Simple = 0,
            Swim = 1,
            Lady = 2,
            Insect = 3,
        }

        /// <summary>ライフ保存状態</summary>
        public enum SaveMode
        {
            /// <summary>
            /// VRMLSave writes a single file for Scene and Swim, and for Swim models Cycle writes
            /// the five pose files.
            /// </summary>
            Scene = 0,
            Cycle = 1,
            Swim = 2,
        }
        #endregion
    }
}
