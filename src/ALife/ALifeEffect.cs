/*
 * Loads the life-drawing effect from an embedded resource, caches its parameter and technique
 * handles, and pairs each technique with a vertex declaration so SetTechnique switches both
 * together. The constructor also fills a unit guide box and precomputes 16-bit index buffers, each
 * with a reversed-winding twin, for tube meshes and two-faced tape meshes at every detail level
 * and lengthwise segment count. LevelSet picks the notch that selects one of those sets. Drawing
 * runs between SetTechnique with a real technique and SetTechnique(None), which ends the open
 * pass.
 */
using System;
using System.Reflection;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
    /// <summary>命の描画シェーダー</summary>
    public class ALifeEffect
    {
        //描画技法
        public enum Technique { None, Mark, Blend, Weight, WeightWPF, SwimBlend2, SwimBlend2WPF, SwimBlend4, SwimBlend4WPF }

        //行列パレットの番号
        public struct weightIndex { public byte Index0, Index1, Index2, Index3; }
        //レディの頂点(36バイト)
        public struct VertexWeight2 { public Vector3 v, n; public float Tu, Tv, weight0; }
        //泳ぐ命の頂点(2行列、4行列)
        public struct SwimWeight2 { public float Tu, Tv, Fw, weight0; public weightIndex weight; }
        /// <summary>
        /// SwimBlend4 reads this stream 0 layout: Tu and Tv at 0, Fw at 8, the three weights at 12
        /// as one Float3, and the index bytes at 24. SwimWeight2 has one weight, so its indices sit
        /// at 16.
        /// </summary>
        public struct SwimWeight4 { public float Tu, Tv, Fw, weight0, weight1, weight2; public weightIndex weight; }
        //モーフする命の頂点(位置と法線は別ストリーム)
        public struct LifeBlend { public float Tu, Tv; }
        //茎、つぼみの添え字集合(蓋の有無ごとの開始位置と三角形数)
        public struct IndexSet { public IndexBuffer Index, IndexRev; public int VertexNum; public int[] IndexStart, IndexNum; }
        //テープの添え字集合
        public struct TapeIndexSet { public IndexBuffer Index, IndexRev; public int VertexNum, IndexNum; }

        /// <summary>
        /// Lengthwise segment cap at level 0; level L allows NotchNum &gt;&gt; L, that is 16, 8, 4,
        /// 2 and 1 for levels 0 to 4.
        /// </summary>
        public const int NotchNum = 16;                             //長さ方向の最大分割数
        /// <summary>
        /// Around-the-tube segment count for levels 0 to 4; tapes use half of it across their
        /// width.
        /// </summary>
        private static readonly int[] mRound = { 16, 12, 8, 4, 2 };   //詳細度ごとの周回分割数

        public Device Device;
        public Effect Effect;
        public Pool PoolMode;
        public Format DXTextureFormat, DXTextureAlphaFormat;        //合成テクスチャ / アルファテクスチャの書式
        public bool boolTrueSoftwareVertex;                         //泳ぐ命の頂点をCPUで変形する
        /// <summary>
        /// Mirrors the last value given to SetAlphaBlend, so it can be read without querying the
        /// device.
        /// </summary>
        public bool AlphaBlendEnable;

        //パイプラインパラメータ
        public EffectHandle
            LightDirection, LightDiffuse, LightAmbient,             // ライトの方向 / 拡散光 / 環境光
            Fogend, Fogrange,                                       // フォグの終了点 / 換算値
            MorphPow,                                               // モーフの割合
            NettedRayScale, NettedRaySurface,                       // 網状レイの大きさ / テクスチャ
            FlutP, FlutXR, FlutXP, FlutXN, FlutYR, FlutYP, FlutYN;  // ひれのはためき
        private EffectHandle
            viewProjection, worldMatrix, WorldMatrixArray,          // ビュー＊プロジェクション / ワールド / 行列パレット
            WeightMatrix1, WeightMatrix2, WeightEnable,             // レディの２行列の重み付け
            MaterialAmbient, MaterialDiffuse, MaterialEmissive, MaterialSpecular, MaterialShininess, SpecularEnable,
            TextureUse, LifeSurface,                                // テクスチャ使用 / テクスチャ
            WaterColorBlend, WaterColor, NettedRayPow;              // 水の色への溶け込み / 水の色 / 網状レイの強さ

        //テクニックと頂点宣言(Technique の順)
        private EffectHandle[] mTechnique = new EffectHandle[9];
        /// <summary>
        /// Indexed by (int)Technique like mTechnique; the None slot stays null.
        /// </summary>
        private VertexDeclaration[] mDeclaration = new VertexDeclaration[9];
        /// <summary>
        /// Any value but None means an effect Begin and BeginPass are open and must be ended before
        /// switching.
        /// </summary>
        private Technique mNowTechnique = Technique.None;

        public Vector3 vctLightDirection;
        public ColorValue colLightDiffuse;
        /// <summary>
        /// Updated only by SetTransform; SetWorld sends a matrix to the shader without touching
        /// this field.
        /// </summary>
        public Matrix World = Matrix.Identity;
        /// <summary>
        /// Swim matrices already multiplied by the world; the array is reused while the matrix
        /// count stays the same.
        /// </summary>
        public Matrix[] mtxSwim;

        //描画ガイドの箱
        public VertexBuffer BoxBuffer;
        public IndexBuffer BoxIndex;

        //レディの共有添え字
        public IndexSet[,] PassIndex = new IndexSet[5, NotchNum];
        /// <summary>
        /// Both arrays are [level, notch]. Only notches below NotchNum &gt;&gt; level get buffers,
        /// so at level 4 only notch 0 is filled.
        /// </summary>
        public TapeIndexSet[,] TapeIndex = new TapeIndexSet[5, NotchNum];

        public ALifeEffect(Device DXDevice, clsWPFDx WPFDx)
        {
            Device = DXDevice;
            if (WPFDx.boolExMode)
            {
                PoolMode = Pool.Default;
            }
            else
            {
                PoolMode = Pool.Managed;
            }
            DXTextureFormat = Format.A8R8G8B8;
            DXTextureAlphaFormat = Format.A8R8G8B8;
            boolTrueSoftwareVertex = false;

            Effect = Effect.FromStream(Device, Assembly.GetExecutingAssembly().GetManifestResourceStream("Planet.ALife.ALifeEffect.fx"), null, null, ShaderFlags.None, null);
            // Each handle is fetched once by name and reused by the setters, so the names must
            // match the effect's parameters.
            LightDirection = Effect.GetParameter(null, "LightDirection");
            LightDiffuse = Effect.GetParameter(null, "LightDiffuse");
            LightAmbient = Effect.GetParameter(null, "LightAmbient");
            Fogend = Effect.GetParameter(null, "Fogend");
            Fogrange = Effect.GetParameter(null, "Fogrange");
            MorphPow = Effect.GetParameter(null, "MorphPow");
            NettedRayScale = Effect.GetParameter(null, "NettedRayScale");
            NettedRaySurface = Effect.GetParameter(null, "NettedRaySurface");
            FlutP = Effect.GetParameter(null, "FlutP");
            FlutXR = Effect.GetParameter(null, "FlutXR");
            FlutXP = Effect.GetParameter(null, "FlutXP");
            FlutXN = Effect.GetParameter(null, "FlutXN");
            FlutYR = Effect.GetParameter(null, "FlutYR");
            FlutYP = Effect.GetParameter(null, "FlutYP");
            FlutYN = Effect.GetParameter(null, "FlutYN");
            viewProjection = Effect.GetParameter(null, "viewProjection");
            worldMatrix = Effect.GetParameter(null, "worldMatrix");
            WorldMatrixArray = Effect.GetParameter(null, "WorldMatrixArray");
            WeightMatrix1 = Effect.GetParameter(null, "WeightMatrix1");
            WeightMatrix2 = Effect.GetParameter(null, "WeightMatrix2");
            WeightEnable = Effect.GetParameter(null, "WeightEnable");
            MaterialAmbient = Effect.GetParameter(null, "MaterialAmbient");
            MaterialDiffuse = Effect.GetParameter(null, "MaterialDiffuse");
            MaterialEmissive = Effect.GetParameter(null, "MaterialEmissive");
            MaterialSpecular = Effect.GetParameter(null, "MaterialSpecular");
            MaterialShininess = Effect.GetParameter(null, "MaterialShininess");
            SpecularEnable = Effect.GetParameter(null, "SpecularEnable");
            TextureUse = Effect.GetParameter(null, "TextureUse");
            LifeSurface = Effect.GetParameter(null, "LifeSurface");
            WaterColorBlend = Effect.GetParameter(null, "WaterColorBlend");
            WaterColor = Effect.GetParameter(null, "WaterColor");
            NettedRayPow = Effect.GetParameter(null, "NettedRayPow");
            // Names come from the enum via ToString, so each member from Mark to SwimBlend4WPF
            // must name a technique in the effect; None is skipped.
            for (Technique t = Technique.Mark; t <= Technique.SwimBlend4WPF; t++)
            {
                mTechnique[(int)t] = Effect.GetTechnique(t.ToString());
            }

            //頂点宣言作成
            VertexElement Morph0 = new VertexElement(1, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0);
            // Streams 1 and 2 share one layout, with position at 0 and normal at 12. Stream 1
            // feeds usage index 0 and stream 2 feeds usage index 1, giving the shader two position
            // and normal pairs per vertex.
            VertexElement MorphN0 = new VertexElement(1, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0);
            VertexElement Morph1 = new VertexElement(2, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 1);
            VertexElement MorphN1 = new VertexElement(2, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 1);
            VertexElement Tex0 = new VertexElement(0, 0, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0);
            // The Fw float at offset 8 of the swim vertices reaches the shader as texture
            // coordinate 1.
            VertexElement Fin = new VertexElement(0, 8, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 1);
            mDeclaration[(int)Technique.Mark] = new VertexDeclaration(Device, new VertexElement[] {
                new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
                new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
                VertexElement.VertexDeclarationEnd });
            mDeclaration[(int)Technique.Blend] = new VertexDeclaration(Device, new VertexElement[] {
                Tex0, Morph0, MorphN0, Morph1, MorphN1, VertexElement.VertexDeclarationEnd });
            // Matches the 36-byte VertexWeight2: position at 0, normal at 12, texture at 24 and
            // blend weight at 32.
            mDeclaration[(int)Technique.Weight] = new VertexDeclaration(Device, new VertexElement[] {
                new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
                new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Normal, 0),
                new VertexElement(0, 24, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
                new VertexElement(0, 32, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.BlendWeight, 0),
                VertexElement.VertexDeclarationEnd });
            // Matches SwimWeight2: weight0 at 12 and four index bytes at 16, with positions and
            // normals taken from the morph streams.
            mDeclaration[(int)Technique.SwimBlend2] = new VertexDeclaration(Device, new VertexElement[] {
                Tex0, Fin,
                new VertexElement(0, 12, DeclarationType.Float1, DeclarationMethod.Default, DeclarationUsage.BlendWeight, 0),
                new VertexElement(0, 16, DeclarationType.Ubyte4, DeclarationMethod.Default, DeclarationUsage.BlendIndices, 0),
                Morph0, MorphN0, Morph1, MorphN1, VertexElement.VertexDeclarationEnd });
            mDeclaration[(int)Technique.SwimBlend4] = new VertexDeclaration(Device, new VertexElement[] {
                Tex0, Fin,
                new VertexElement(0, 12, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.BlendWeight, 0),
                new VertexElement(0, 24, DeclarationType.Ubyte4, DeclarationMethod.Default, DeclarationUsage.BlendIndices, 0),
                Morph0, MorphN0, Morph1, MorphN1, VertexElement.VertexDeclarationEnd });
            // The WPF techniques reuse these declaration objects, so their vertices must use the
            // same layouts.
            mDeclaration[(int)Technique.WeightWPF] = mDeclaration[(int)Technique.Weight];
            mDeclaration[(int)Technique.SwimBlend2WPF] = mDeclaration[(int)Technique.SwimBlend2];
            mDeclaration[(int)Technique.SwimBlend4WPF] = mDeclaration[(int)Technique.SwimBlend4];

            //描画ガイドの箱(頂点の法線は角の向き)
            BoxBuffer = new VertexBuffer(typeof(lifPrimitive.VertexMorph), 8, Device, Usage.WriteOnly, VertexFormats.None, PoolMode);
            lifPrimitive.VertexMorph[] Box = (lifPrimitive.VertexMorph[])BoxBuffer.Lock(0, LockFlags.None);
            for (int i = 0; i < 8; i++)
            {
                // Bits of i pick the corner: bit 0 sets x, bit 1 sets y and bit 2 sets z, each to
                // -0.5 or +0.5. For i = 5, binary 101, the corner is (0.5, -0.5, 0.5), so the box
                // is a unit cube centred on the origin.
                Box[i].v = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2) - 0.5f);
                Box[i].n = Vector3.Normalize(Box[i].v);
            }
            BoxBuffer.Unlock();
            // Each six indices form one face: z = -0.5 (corners 0 to 3), z = +0.5 (4 to 7), x =
            // -0.5 (0, 2, 4, 6), x = +0.5 (1, 3, 5, 7), y = -0.5 (0, 1, 4, 5) and y = +0.5 (2, 3,
            // 6, 7).
            BoxIndex = IndexCreate(new short[] {
                0, 2, 3, 0, 3, 1,   4, 5, 7, 4, 7, 6,   0, 4, 6, 0, 6, 2,
                1, 3, 7, 1, 7, 5,   0, 1, 5, 0, 5, 4,   2, 6, 7, 2, 7, 3 });

            //レディの添え字集合を詳細度、分割数ごとに作る
            for (int Level = 0; Level <= 4; Level++)
            {
                // This builds 16, 8, 4, 2 and 1 sets for levels 0 to 4, which is exactly the notch
                // range LevelSet can return.
                for (int Notch = 0; Notch < NotchNum >> Level; Notch++)
                {
                    PassIndexCreate(Level, Notch);
                    TapeIndexCreate(Level, Notch);
                }
            }
        }

        /// <summary>
        /// 茎、しっぽ、つぼみの詳細度ごとの分割を決める
        /// </summary>
        /// <param name="type">Stump, Bud, Tape</param>
        /// <param name="distanceY">素の基本長さ(太さ１に対して)</param>
        /// <param name="level">詳細度 0(細かい)～4(粗い)</param>
        /// <param name="step">長さ方向の刻み</param>
        /// <param name="zi">周回(テープは幅)の分割数</param>
        /// <param name="xi">長さ方向の分割数</param>
        /// <param name="notch">添え字集合の番号</param>
        public static void LevelSet(ladyGraphicsPanel.DrawType type, float distanceY, int level, out float step, out int zi, out int xi, out int notch)
        {
            zi = mRound[level];
            // A tape's width count is half the around count: 8 at level 0 and 1 at level 4.
            if (type == ladyGraphicsPanel.DrawType.Tape) zi /= 2;
            //四角形が正方形に近くなる長さ方向の分割、上限は詳細度ごとに半減
            xi = (int)Math.Ceiling(Math.Abs(distanceY) * mRound[level] / (2 * Math.PI));
            // A zero length still gets one segment, and long parts are clamped: distanceY 10 at
            // level 0 gives 26, which is cut to 16.
            if (xi < 1) xi = 1;
            else if (xi > NotchNum >> level) xi = NotchNum >> level;
            step = 1f / xi;
            // With xi = 8, step is 0.125 and notch is 7. The notch always lies within the range
            // the constructor built for this level.
            notch = xi - 1;
        }

        //茎、つぼみの添え字　始端の蓋、胴、終端の蓋の順
        private void PassIndexCreate(int Level, int Notch)
        {
            // U is the around count and V is the ring count minus one. The grid has V + 1 rings of
            // U + 1 vertices, with the first and last vertex of each ring stored as separate
            // entries.
            int U = mRound[Level];
            int V = Notch + 1;
            int Cap = (Level != 4) ? U : 0;
            int Body = U * V * 2;
            // The two cap centres come last: VertexNum - 2 for the start and VertexNum - 1 for the
            // end. Level 0, notch 0 gives U = 16, V = 1, 17 × 2 + 2 = 36 vertices, Body = 32 and
            // 64 triangles in all. Level 4 has no caps and no centres.
            int VertexNum = (U + 1) * (V + 1) + ((Level != 4) ? 2 : 0);
            short[] Index = new short[(Body + Cap * 2) * 3];
            int k = 0;
            for (int i = 0; i < Cap; i++)
            {
                k = Triangle(Index, k, VertexNum - 2, i + 1, i);
            }
            for (int r = 0; r < V; r++)
            {
                for (int j = 0; j < U; j++)
                {
                    // a + U + 1 is the same column one ring on, so each quad splits into two
                    // triangles along the diagonal from a to a + U + 2.
                    int a = r * (U + 1) + j;
                    k = Triangle(Index, k, a, a + U + 2, a + 1);
                    k = Triangle(Index, k, a, a + U + 1, a + U + 2);
                }
            }
            // The end cap fans from its centre around the last ring, which starts at V × (U + 1).
            for (int i = 0; i < Cap; i++)
            {
                k = Triangle(Index, k, VertexNum - 1, V * (U + 1) + i + 1, V * (U + 1) + i);
            }
            PassIndex[Level, Notch].Index = IndexCreate(Index);
            PassIndex[Level, Notch].IndexRev = IndexCreate(Reverse(Index));
            PassIndex[Level, Notch].VertexNum = VertexNum;
            //0:蓋なし 1:終端の蓋 2:始端の蓋 3:両端の蓋
            PassIndex[Level, Notch].IndexStart = new int[] { Cap * 3, Cap * 3, 0, 0 };
            PassIndex[Level, Notch].IndexNum = new int[] { Body, Body + Cap, Cap + Body, Body + Cap * 2 };
        }

        //テープの添え字　表の面、裏の面(後半の頂点)の順
        private void TapeIndexCreate(int Level, int Notch)
        {
            // Z is the width count and X is the row count. One face has n vertices, and the back
            // face uses a second grid of n vertices placed after the first.
            int Z = mRound[Level] / 2;
            int X = Notch + 1;
            int n = (X + 1) * (Z + 1);
            short[] Index = new short[X * Z * 4 * 3];
            int k = 0;
            for (int r = 0; r < X; r++)
            {
                for (int j = 0; j < Z; j++)
                {
                    int a = r * (Z + 1) + j;
                    k = Triangle(Index, k, a, a + Z + 2, a + 1);
                    k = Triangle(Index, k, a, a + Z + 1, a + Z + 2);
                    // The back face repeats the quad in the second grid with its last two indices
                    // swapped, so it winds opposite to the front. Front and back triangles
                    // alternate cell by cell.
                    k = Triangle(Index, k, n + a, n + a + 1, n + a + Z + 2);
                    k = Triangle(Index, k, n + a, n + a + Z + 2, n + a + Z + 1);
                }
            }
            TapeIndex[Level, Notch].Index = IndexCreate(Index);
            TapeIndex[Level, Notch].IndexRev = IndexCreate(Reverse(Index));
            TapeIndex[Level, Notch].VertexNum = n * 2;
            // Level 0, notch 0 gives Z = 8, X = 1 and n = 18: 36 vertices and 32 triangles.
            TapeIndex[Level, Notch].IndexNum = X * Z * 4;
        }

        /// <summary>
        /// Writes one triangle at k and returns the next free slot, so callers chain k through
        /// successive calls.
        /// </summary>
        private static int Triangle(short[] Index, int k, int a, int b, int c)
        {
            Index[k] = (short)a;
            Index[k + 1] = (short)b;
            Index[k + 2] = (short)c;
            return k + 3;
        }

        //裏返しの描画用に三角形の回りを逆にする
        private static short[] Reverse(short[] Index)
        {
            // Clone keeps each triangle's first index; swapping the other two flips the winding,
            // so (0, 2, 3) becomes (0, 3, 2).
            short[] Rev = (short[])Index.Clone();
            for (int k = 0; k < Rev.Length; k += 3)
            {
                Rev[k + 1] = Index[k + 2];
                Rev[k + 2] = Index[k + 1];
            }
            return Rev;
        }

        private IndexBuffer IndexCreate(short[] Index)
        {
            // The size is given in bytes, two per index, and true selects 16-bit indices.
            IndexBuffer Buffer = new IndexBuffer(Device, Index.Length * 2, Usage.WriteOnly, PoolMode, true);
            Buffer.SetData(Index, 0, LockFlags.None);
            return Buffer;
        }

        /// <summary>
        /// 描画技法を切り替える　None で終える
        /// </summary>
        public void SetTechnique(Technique Tech)
        {
            // The previous technique's pass is ended first, so each Begin is paired with one End.
            if (mNowTechnique != Technique.None)
            {
                Effect.EndPass();
                Effect.End();
            }
            mNowTechnique = Tech;
            if (Tech == Technique.None) return;
            Effect.Technique = mTechnique[(int)Tech];
            // The declaration switches with the technique, so vertices are read in the layout that
            // technique expects.
            Device.VertexDeclaration = mDeclaration[(int)Tech];
            Effect.Begin(FX.None);
            Effect.BeginPass(0);
        }

        public void SetTransform(Matrix mtxWorld, Matrix mtxView, Matrix mtxProj)
        {
            World = mtxWorld;
            SetWorld(mtxWorld);
            SetViewProjection(mtxView, mtxProj);
        }

        public void SetViewProjection(Matrix mtxView, Matrix mtxProj)
        {
            // View then projection, combined on the CPU in Direct3D's row-vector order.
            Effect.SetValue(viewProjection, mtxView * mtxProj);
        }

        public void SetWorld(Matrix mtxWorld)
        {
            Effect.SetValue(worldMatrix, mtxWorld);
        }

        /// <summary>
        /// 泳ぐ命の行列パレット(ワールドを掛けたもの)　ソフトウェア変形にも使う
        /// </summary>
        public void SetWorldMatrixArray(Matrix[] swimMatrix, Matrix mtxWorld)
        {
            if (mtxSwim == null || mtxSwim.Length != swimMatrix.Length) mtxSwim = new Matrix[swimMatrix.Length];
            for (int i = 0; i < swimMatrix.Length; i++)
            {
                // The swim matrix applies first and then the world, since row vectors multiply
                // left to right.
                mtxSwim[i] = swimMatrix[i] * mtxWorld;
            }
            Effect.SetValue(WorldMatrixArray, mtxSwim);
        }

        public void SetWeightdMatrix(Matrix mtxWeight1, Matrix mtxWeight2)
        {
            Effect.SetValue(WeightMatrix1, mtxWeight1);
            Effect.SetValue(WeightMatrix2, mtxWeight2);
        }

        public void SetWeightEnable(bool boolEnable)
        {
            Effect.SetValue(WeightEnable, boolEnable);
        }

        public void SetAlphaBlend(bool boolEnable)
        {
            AlphaBlendEnable = boolEnable;
            // This is a device render state, not an effect parameter.
            Device.RenderState.AlphaBlendEnable = boolEnable;
        }

        public void SetWaterColorBlend(bool boolEnable)
        {
            Effect.SetValue(WaterColorBlend, boolEnable);
        }

        public void SetWaterColor(ColorValue colWater)
        {
            Effect.SetValue(WaterColor, colWater);
        }

        public void SetNettedRayPow(float Pow)
        {
            Effect.SetValue(NettedRayPow, Pow);
        }

        public void SetMaterialAmbient(ColorValue col)
        {
            Effect.SetValue(MaterialAmbient, col);
        }

        public void SetMaterialDiffuse(ColorValue col)
        {
            Effect.SetValue(MaterialDiffuse, col);
        }

        public void SetMaterialEmissive(ColorValue col)
        {
            Effect.SetValue(MaterialEmissive, col);
        }

        public void SetMaterialSpecular(ColorValue col)
        {
            Effect.SetValue(MaterialSpecular, col);
        }

        public void SetMaterialShininess(int Shininess)
        {
            Effect.SetValue(MaterialShininess, Shininess);
        }

        public void SetSpecularEnable(bool boolEnable)
        {
            Effect.SetValue(SpecularEnable, boolEnable);
        }

        public void SetTextureUse(bool boolUse)
        {
            Effect.SetValue(TextureUse, boolUse);
        }

        public void SetSurfaceTexture(Texture Tex)
        {
            Effect.SetValue(LifeSurface, Tex);
        }
    }
}
