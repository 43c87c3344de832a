/*
 * Holds one mesh part in a tree of parts for an animated creature model. FileOpen reads the part's
 * pose, material, texture projection, animation limits and vertex shapes from a binary stream, and
 * Add links parts into the tree. MakeChildren then runs Make on every child, plus ComputeWeight
 * for swimming kinds, to build five level-of-detail face lists and their GPU buffers. Each frame,
 * AnimationChildren fills the per-instance LifeBuffer entries top-down, because a child's matrix
 * reads its parent's frame and the parent vertex it follows. Draw, the VRML writers and the port
 * queries read those entries; mirrored parts keep a second Z-reflected frame and reversed-winding
 * buffers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.IO;

namespace Planet.ALife
{
    /// <summary>
    /// A node of the part tree. Geometry is stored once per shape in full-length vertex arrays.
    /// Each detail level keeps its own slot table (Vpt) and triangle list (F) that index into those
    /// arrays. Per-instance animation results live in LifeBuffer, so one loaded part can be drawn
    /// for several creatures.
    /// </summary>
    public class lifPrimitive
    {
        public enum Kind
        {
            Null, Plain, FishBody, FishFin, Sphere, Tube, Leaf, Texture
        }
        /// <summary>
        /// One vertex shape (morph target) or, when TextureUV is set, a carrier for
        /// texture-projection input. Animation blends two shape entries by a weight, and entries
        /// with TextureUV set are skipped by every shape loop in this class.
        /// </summary>
        public class lifVertex
        {
            /// <summary>
            /// Detail level stored with the shape. AnimationMorphModel and LadyModelVertex blend
            /// the two active shapes' levels by the morph weight and round the result to pick which
            /// face list to draw.
            /// </summary>
            public int Level;
            /// <summary>
            /// Positions indexed by full vertex index, not by draw slot. After MakeVertex the
            /// length covers the mirrored half and the back copy as well as the base mVertexNum
            /// vertices.
            /// </summary>
            public Vector3[] V;
            /// <summary>
            /// Normals in the same layout as V. They start as zeros and are filled only by
            /// ComputeNormals.
            /// </summary>
            public Vector3[] N;
            /// <summary>
            /// One GPU buffer per detail level holding this shape's position and normal for every
            /// draw slot of that level. MakeMesh creates them only for levels PrimLevel to 4, so
            /// lower slots stay null.
            /// </summary>
            public VertexBuffer[] ModelVertexMorph;
            public bool TextureUV;
            public bool MorphExpand;
            /// <summary>
            /// When true, FileOpen allocates V and N but reads no positions for the shape, leaving
            /// them zero.
            /// </summary>
            public bool MorphData;
        }

        /// <summary>
        /// Selects what Draw renders. Normal is the opaque pass, and TransparencyLeft or
        /// TransparencyRight draw only the unmirrored or only the mirrored side. LadyRev swaps the
        /// left and right index buffers so winding is reversed; Lady and TransparencyBoth take the
        /// plain path.
        /// </summary>
        public enum DrawType
        {
            Normal, Lady, LadyRev, TransparencyBoth, TransparencyLeft, TransparencyRight
        }
        protected struct UV
        {
            public float u;
            public float v;
        }
        /// <summary>
        /// One detail level's mesh. F holds three slot numbers per triangle, and Vpt maps each slot
        /// to an index into the shape arrays. Two slots may point at the same vertex.
        /// </summary>
        protected struct levelFace
        {
            public Int16[] F;
            public Int16[] Vpt;
        }
        /// <summary>
        /// Stream layout for morph buffers and the software swim path: position followed by normal.
        /// Its layout must stay in step with the vertex declaration the effect expects on streams 1
        /// and 2.
        /// </summary>
        public struct VertexMorph
        {
            public Vector3 v;
            public Vector3 n;
        }


        /// <summary>
        /// Half-unit offset along X used by the swim code. ComputeWeight shifts a part by +0.5
        /// before reading its bone position, VRMLSaveSwim adds 0.5 back after skinning, and GetPort
        /// subtracts it again. MakeTextureVertex also uses it, doubled, as a scale of 1.
        /// </summary>
        private const float conHalfSize = 0.5f;
        private const int TEXCOORDSIZE1_1 = 786432;
        protected lifPrimitives mPrims;
        private ALifeEffect mEffect;
        /// <summary>
        /// Lowest detail-level index that is built. Every level loop runs from here to 4 inclusive,
        /// so buffer slots below it are never filled.
        /// </summary>
        protected int PrimLevel;
        public bool PrimMirror;
        /// <summary>
        /// When set, MakeVertex derives a second half of vertices by reflecting the first half
        /// across the plane Z = PVertexMax.Z.
        /// </summary>
        protected bool mPrimUnit;
        /// <summary>
        /// When set, the file holds both halves (2 × mVertexNum vertices per shape), and seam
        /// vertices on Z = PVertexMax.Z are forced to coincide.
        /// </summary>
        protected bool mPrimUnitEdit;
        /// <summary>
        /// When set, every vertex and face list is doubled again for a back side with reversed
        /// winding (MakeThick and MakeBack).
        /// </summary>
        public bool PrimBoth;
        /// <summary>
        /// Read by SelectFace: when true, the second and third index of each face are swapped,
        /// flipping its winding.
        /// </summary>
        protected bool PrimReverse;
        public Lib.PrimMaterial PrimMat;
        public int TreeParent;
        public int TreeKey;
        internal bool TreeVisible;
        /// <summary>
        /// Rest offset of this part from its parent's origin, in the parent's space.
        /// </summary>
        private Vector3 mvecCenter;
        /// <summary>
        /// Rest rotation. Only the 3×3 block and M44 are loaded, so the translation row stays zero
        /// and the matrix acts as a pure rotation.
        /// </summary>
        private Matrix mmtxRotateL;
        protected bool TexExpand;
        private lifAnimation LAnim;
        protected Vector3 BoundingBoxMin;
        protected Vector3 BoundingBoxMax;
        protected Vector3 PVertexMin;
        protected Vector3 PVertexMax;
        /// <summary>
        /// Base vertex count of one shape before any unit or back-side doubling. Many offsets below
        /// are multiples of it.
        /// </summary>
        protected int mVertexNum;
        protected bool AlifeSwim;
        protected bool AlifeFinSwim;
        protected bool AlifeFinFlutter;
        protected bool AlifeFinWaterColorBlend;
        /// <summary>
        /// Index of the parent vertex this part follows when the parent morphs, or -1 when it stays
        /// fixed. It is written by the parent's AnimationParent during Make and starts at 0 until
        /// then.
        /// </summary>
        protected int mintParentMorphVC;
        /// <summary>
        /// Rest position of the followed parent vertex, taken from the parent's first shape.
        /// AnimationMatrix subtracts it from the vertex's current position to get the displacement
        /// applied to mvecCenter.
        /// </summary>
        protected Vector3 mvecParentMorph;
        /// <summary>
        /// Accumulated rest center from the root, computed in Add as the parent's CenterL plus this
        /// part's offset.
        /// </summary>
        internal Vector3 CenterL;
        internal Vector3 CenterR;

        /// <summary>
        /// Per-vertex texture coordinates, indexed by full vertex index. MakeTextureUV sizes the
        /// array one longer than the full range.
        /// </summary>
        protected UV[] TextureUV;
        /// <summary>
        /// Source points for the planar texture projection: either read from a TextureUV entry in
        /// FileOpen or built by MakeTextureVertex from the first shape.
        /// </summary>
        protected Vector3[] TextureVertex;
        /// <summary>
        /// Per-vertex flutter weight, read by MorphModel and written into swim vertex buffers when
        /// AlifeFinFlutter is set. MakeTextureUV stretches it to the doubled layouts.
        /// </summary>
        protected float[] FinWeight;
        /// <summary>
        /// Projection offset currently used by GetTexUV. MakeTextureUV switches it between
        /// TexPoint[0] for the front and TexPoint[1] for the back.
        /// </summary>
        private Vector2 mTexPoint;
        private float mTexRatio;
        /// <summary>
        /// Element 0 holds the front-side projection offset and element 1 the back side, each
        /// paired with the same element of TexRatio.
        /// </summary>
        protected Vector2[] TexPoint = new Vector2[2];
        protected float[] TexRatio = new float[2];
        protected levelFace[] PFace = new levelFace[5];
        private PointF mRatio;
        private PointF mHalfDot;
        /// <summary>
        /// Faces whose index in the PrimLevel list is at or after this count add only 0.2 of their
        /// normal in ComputeNormals. The default int maximum means no face is damped unless a
        /// derived kind lowers it.
        /// </summary>
        protected int mintChinkFaceCount = 0x7FFFFFFF;
        /// <summary>
        /// Left and right index buffers per level. The right lists hold the same triangles with
        /// reversed winding for the mirrored draw.
        /// </summary>
        protected IndexBuffer[] ModelIndexBufferL = new IndexBuffer[5];
        protected IndexBuffer[] ModelIndexBufferR = new IndexBuffer[5];
        /// <summary>
        /// Triangle count per level, equal to the length of F divided by 3 once MakeMesh has run.
        /// </summary>
        protected int[] levFaceCnt = new int[5];
        protected VertexBuffer[] ModelVertexBufferL = new VertexBuffer[5];
        protected VertexBuffer[] ModelVertexBufferR = new VertexBuffer[5];
        /// <summary>
        /// Draw-slot count per level, equal to the length of Vpt once MakeMesh has run. It bounds
        /// every per-slot loop and DrawIndexedPrimitives call.
        /// </summary>
        public int[] levVertexCnt = new int[5];
        /// <summary>
        /// All entries read from the file: shapes and any texture-projection carrier. Many methods
        /// assume entry 0 is a shape.
        /// </summary>
        public lifVertex[] aryVertex;
        /// <summary>
        /// Swim skinning weights per full vertex index, computed by ComputeWeight. The weight of
        /// the last bone is never stored; it is 1 minus the sum of the stored ones.
        /// </summary>
        private float[] weight0;
        private float[] weight1;
        private float[] weight2;
        /// <summary>
        /// Bone-matrix indices paired with the weights. Index0 and Index1 address adjacent spine
        /// bones, while Index2 and Index3 address the fin row.
        /// </summary>
        private ALifeEffect.weightIndex[] matrixIndices;
        private List<lifPrimitive> mcolChildren = new List<lifPrimitive>();
        /// <summary>
        /// Per-instance animation results, indexed by life index. The constructor creates one entry
        /// and AddDim grows the array.
        /// </summary>
        private lifBuffer[] LifeBuffer;
        /// <summary>
        /// Set by Add. AnimationMatrix and ComputeWeight dereference it, so only parts that have
        /// been added under a parent may run them.
        /// </summary>
        public lifPrimitive Parent;

        /// <summary>
        /// Starts with a single instance slot with identity frames, so a parent queried through
        /// mtxFrameL before any animation yields a neutral transform.
        /// </summary>
        public lifPrimitive(ALifeEffect myEffect, lifPrimitives myPrimitives)
        {
            mPrims = myPrimitives;
            mEffect = myEffect;

            LifeBuffer = new lifBuffer[1];
            LifeBuffer[0].mtxFrameL = Matrix.Identity;
            LifeBuffer[0].mtxFrameR = Matrix.Identity;
            LAnim = new lifAnimation(this);
        }
        /// <summary>
        /// Points draw slot toVC of a level at vertex index fromVC. The Vpt array must already be
        /// long enough.
        /// </summary>
        protected void SelectVertex(int Level, int toVC, int fromVC)
        {
            PFace[Level].Vpt[toVC] = (Int16)fromVC;
        }
        /// <summary>
        /// toPC is a face number, turned into the first of its three slots; face 2, for example,
        /// fills F[6], F[7] and F[8]. With PrimReverse set, the stored order becomes P0, P2, P1.
        /// </summary>
        protected void SelectFace(int Level, int toPC, Int16 P0, Int16 P1, Int16 P2)
        {
            toPC = toPC * 3;
            if (PrimReverse == true)
            {
                PFace[Level].F[toPC] = P0;
                PFace[Level].F[toPC + 1] = P2;
                PFace[Level].F[toPC + 2] = P1;
            }
            else
            {
                PFace[Level].F[toPC] = P0;
                PFace[Level].F[toPC + 1] = P1;
                PFace[Level].F[toPC + 2] = P2;
            }
        }
        /// <summary>
        /// Moves a base level toward 4 as LODLevel goes from 0 to 1. For Level 1 and LOD 0.5, 3 ×
        /// 0.5 + 1 = 2.5, which Convert.ToInt32 rounds to the even value 2. LOD 1 always gives 4.
        /// </summary>
        private int NowLevel(int Level, float LODLevel)
        {
            return Convert.ToInt32((4 - Level) * LODLevel + Level);
        }

        /// <summary>
        /// Keeps existing entries and initializes only the last one. Counts are therefore expected
        /// to grow by one per call, since skipped entries would keep zero frames.
        /// </summary>
        public void AddDim(int intLifeCount)
        {
            Array.Resize<lifBuffer>(ref LifeBuffer, intLifeCount);
            LifeBuffer[intLifeCount - 1].mtxFrameL = Matrix.Identity;
            LifeBuffer[intLifeCount - 1].mtxFrameR = Matrix.Identity;
        }
        /// <summary>
        /// Reads one part in a fixed binary order. Flags are stored as Int16 and converted with
        /// nonzero meaning true, and colors are packed ARGB integers. Reordering or dropping any
        /// read shifts every later field.
        /// </summary>
        public virtual void FileOpen(BinaryReader fr)
        {
            int VC;
            int intVertexNum;

            PrimLevel = fr.ReadInt16();
            PrimMirror = Convert.ToBoolean(fr.ReadInt16());
            mPrimUnit = Convert.ToBoolean(fr.ReadInt16());
            mPrimUnitEdit = Convert.ToBoolean(fr.ReadInt16());
            PrimBoth = Convert.ToBoolean(fr.ReadInt16());
            PrimReverse = Convert.ToBoolean(fr.ReadInt16());
            PrimMat = new Lib.PrimMaterial();
            PrimMat.TexUse = Convert.ToBoolean(fr.ReadInt16());
            PrimMat.Diffuse = System.Drawing.Color.FromArgb(fr.ReadInt32());
            PrimMat.Ambient = fr.ReadSingle();
            PrimMat.Transparency = fr.ReadSingle();
            PrimMat.Specular = System.Drawing.Color.FromArgb(fr.ReadInt32());
            PrimMat.Shininess = fr.ReadSingle();
            PrimMat.Emissive = System.Drawing.Color.FromArgb(fr.ReadInt32());
            TreeParent = fr.ReadInt16();
            TreeKey = fr.ReadInt16();
            TreeVisible = Convert.ToBoolean(fr.ReadInt16());
            mvecCenter.X = fr.ReadSingle();
            mvecCenter.Y = fr.ReadSingle();
            mvecCenter.Z = fr.ReadSingle();
            // Only the rotation block is read. The rest of the matrix keeps its default zeros
            // apart from M44, which is set to 1 below.
            mmtxRotateL.M11 = fr.ReadSingle();
            mmtxRotateL.M12 = fr.ReadSingle();
            mmtxRotateL.M13 = fr.ReadSingle();
            mmtxRotateL.M21 = fr.ReadSingle();
            mmtxRotateL.M22 = fr.ReadSingle();
            mmtxRotateL.M23 = fr.ReadSingle();
            mmtxRotateL.M31 = fr.ReadSingle();
            mmtxRotateL.M32 = fr.ReadSingle();
            mmtxRotateL.M33 = fr.ReadSingle();
            mmtxRotateL.M44 = 1;
            // Rotation axes and their angle limits for the part's animation, stored into the
            // lifAnimation object created in the constructor.
            LAnim.vecAxisX.X = fr.ReadSingle();
            LAnim.vecAxisX.Y = fr.ReadSingle();
            LAnim.vecAxisX.Z = fr.ReadSingle();
            LAnim.sngAxisXMin = fr.ReadSingle();
            LAnim.sngAxisXMax = fr.ReadSingle();
            LAnim.vecAxisY.X = fr.ReadSingle();
            LAnim.vecAxisY.Y = fr.ReadSingle();
            LAnim.vecAxisY.Z = fr.ReadSingle();
            LAnim.sngAxisYMin = fr.ReadSingle();
            LAnim.sngAxisYMax = fr.ReadSingle();
            LAnim.vecAxisZ.X = fr.ReadSingle();
            LAnim.vecAxisZ.Y = fr.ReadSingle();
            LAnim.vecAxisZ.Z = fr.ReadSingle();
            LAnim.sngAxisZMin = fr.ReadSingle();
            LAnim.sngAxisZMax = fr.ReadSingle();
            PrimMat.Tex.Suffix = fr.ReadInt16();
            PrimMat.Tex.Way = (Lib.TextureWay)fr.ReadInt16();
            PrimMat.Tex.Mode = (Lib.TextureMode)fr.ReadInt16();
            PrimMat.Tex.Back = Convert.ToBoolean(fr.ReadInt16());
            PrimMat.Tex.Alpha = Convert.ToBoolean(fr.ReadInt16());
            PrimMat.Tex.Bump = Convert.ToBoolean(fr.ReadInt16());
            // The stored order is X, Width, Y, Height, not X, Y, Width, Height.
            PrimMat.Tex.UVPart.X = fr.ReadSingle();
            PrimMat.Tex.UVPart.Width = fr.ReadSingle();
            PrimMat.Tex.UVPart.Y = fr.ReadSingle();
            PrimMat.Tex.UVPart.Height = fr.ReadSingle();
            PrimMat.Tex.UVBack.X = fr.ReadSingle();
            PrimMat.Tex.UVBack.Width = fr.ReadSingle();
            PrimMat.Tex.UVBack.Y = fr.ReadSingle();
            PrimMat.Tex.UVBack.Height = fr.ReadSingle();
            PrimMat.Tex.XScale = fr.ReadSingle();
            PrimMat.Tex.Angle = fr.ReadSingle();
            // Element 0 is the front projection offset and scale, element 1 the back one; see
            // MakeTextureUV.
            TexPoint[0].X = fr.ReadSingle();
            TexPoint[0].Y = fr.ReadSingle();
            TexPoint[1].X = fr.ReadSingle();
            TexPoint[1].Y = fr.ReadSingle();
            TexRatio[0] = fr.ReadSingle();
            TexRatio[1] = fr.ReadSingle();
            TexExpand = Convert.ToBoolean(fr.ReadInt16());
            // The animation block sits between the texture settings and the bounding boxes and is
            // read from the same stream. LifeOpen must consume exactly its own bytes for the
            // following reads to line up.
            LAnim.LifeOpen(fr, mPrims.Action);
            BoundingBoxMin.X = fr.ReadSingle();
            BoundingBoxMin.Y = fr.ReadSingle();
            BoundingBoxMin.Z = fr.ReadSingle();
            BoundingBoxMax.X = fr.ReadSingle();
            BoundingBoxMax.Y = fr.ReadSingle();
            BoundingBoxMax.Z = fr.ReadSingle();
            PVertexMin.X = fr.ReadSingle();
            PVertexMin.Y = fr.ReadSingle();
            PVertexMin.Z = fr.ReadSingle();
            PVertexMax.X = fr.ReadSingle();
            PVertexMax.Y = fr.ReadSingle();
            PVertexMax.Z = fr.ReadSingle();
            // Number of entries that follow, shapes and projection carriers together.
            VC = fr.ReadInt16();
            aryVertex = new lifVertex[VC];
            mVertexNum = fr.ReadInt16();
            // Edited units store both halves in the file, so each shape holds twice the base
            // count; for 100 base vertices, 200 positions are read per shape.
            if (mPrimUnitEdit == true)
            {
                intVertexNum = mVertexNum * 2;
            }
            else
            {
                intVertexNum = mVertexNum;
            }
            for (int i = 0; i < VC; i++)
            {
                aryVertex[i] = new lifVertex();
                aryVertex[i].Level = fr.ReadInt16();
                aryVertex[i].TextureUV = Convert.ToBoolean(fr.ReadInt16());
                aryVertex[i].MorphExpand = Convert.ToBoolean(fr.ReadInt16());
                aryVertex[i].MorphData = Convert.ToBoolean(fr.ReadInt16());
                // A projection-carrier entry holds two floats per base vertex, written into the
                // pair of axes that matches the texture direction, while the third coordinate
                // stays 0. Its own V and N stay null. If several carriers exist, the last one read
                // replaces the others.
                if (aryVertex[i].TextureUV == true)
                {
                    // One spare slot beyond mVertexNum, matching the extra element MakeTextureUV
                    // allocates.
                    TextureVertex = new Vector3[mVertexNum + 1];
                    switch (PrimMat.Tex.Way)
                    {
                        case Planet.Lib.TextureWay.Side:
                            for (int j = 0; j < mVertexNum; j++)
                            {
                                TextureVertex[j].X = fr.ReadSingle();
                                TextureVertex[j].Y = fr.ReadSingle();
                            }
                            break;
                        case Planet.Lib.TextureWay.Up:
                            for (int j = 0; j < mVertexNum; j++)
                            {
                                TextureVertex[j].X = fr.ReadSingle();
                                TextureVertex[j].Z = fr.ReadSingle();
                            }
                            break;
                        case Planet.Lib.TextureWay.Front:
                            for (int j = 0; j < mVertexNum; j++)
                            {
                                TextureVertex[j].Y = fr.ReadSingle();
                                TextureVertex[j].Z = fr.ReadSingle();
                            }
                            break;
                    }
                }
                else
                {
                    // Normals are never read from the file; ComputeNormals builds them. A shape
                    // flagged MorphData keeps zero positions here.
                    aryVertex[i].V = new Vector3[intVertexNum];
                    aryVertex[i].N = new Vector3[intVertexNum];
                    if (aryVertex[i].MorphData == false)
                    {
                        for (int j = 0; j < intVertexNum; j++)
                        {
                            aryVertex[i].V[j].X = fr.ReadSingle();
                            aryVertex[i].V[j].Y = fr.ReadSingle();
                            aryVertex[i].V[j].Z = fr.ReadSingle();
                        }
                    }
                }
            }
            // Only swimming kinds carry the four fin flags after the vertex data, so any new kind
            // must state whether it has them.
            switch (mPrims.LifeKind)
            {
                case clsALife.Kind.Simple:
                case clsALife.Kind.Lady:
                case clsALife.Kind.Insect:
                    break;
                case clsALife.Kind.Swim:
                    AlifeSwim = Convert.ToBoolean(fr.ReadInt16());
                    AlifeFinSwim = Convert.ToBoolean(fr.ReadInt16());
                    AlifeFinFlutter = Convert.ToBoolean(fr.ReadInt16());
                    AlifeFinWaterColorBlend = Convert.ToBoolean(fr.ReadInt16());
                    break;
            }
        }
        /// <summary>
        /// The matrix step runs before the morph step because AnimationMatrix reads the
        /// parent-vertex displacement that the parent's own morph step wrote earlier in the same
        /// top-down pass. AnimationMorphModel then writes this part's children's displacement for
        /// their turn.
        /// </summary>
        public void Animation(int LifeIndex, float LODLevel, clsLife Alife)
        {
            AnimationMatrix(LifeIndex, Alife);
            AnimationMorph(LifeIndex, LODLevel, Alife);
        }
        /// <summary>
        /// With more than one shape, the animation chooses two shapes and a weight per side. Only
        /// the fractional part of the weight is kept, so 2.3 becomes 0.3. With exactly one shape,
        /// both targets are entry 0 and the weight is 0.
        /// </summary>
        private void AnimationMorph(int LifeIndex, float LODLevel, clsLife Alife)
        {
            if (aryCountAnimation != 1)
            {
                LAnim.AnimationMorph(Alife.ActionQue, out LifeBuffer[LifeIndex].MorphWeightL1,
                        out LifeBuffer[LifeIndex].MorphVtxL0, out LifeBuffer[LifeIndex].MorphVtxL1, true);
                LifeBuffer[LifeIndex].MorphWeightL1 = LifeBuffer[LifeIndex].MorphWeightL1 % 1;
                if (PrimMirror == true)
                {
                    LAnim.AnimationMorph(Alife.ActionQue, out LifeBuffer[LifeIndex].MorphWeightR1,
                            out LifeBuffer[LifeIndex].MorphVtxR0, out LifeBuffer[LifeIndex].MorphVtxR1, false);
                    LifeBuffer[LifeIndex].MorphWeightR1 = LifeBuffer[LifeIndex].MorphWeightR1 % 1;
                }
                AnimationMorphModel(LifeIndex, LODLevel);
            }
            else
            {
                // Static part: both morph slots point at the first entry, which must be a shape,
                // so the draw streams and the blend still work.
                LifeBuffer[LifeIndex].MorphWeightL1 = 0;
                LifeBuffer[LifeIndex].MorphVtxL0 = aryVertex[0];
                LifeBuffer[LifeIndex].MorphVtxL1 = aryVertex[0];
                if (PrimMirror == true)

                {
                    LifeBuffer[LifeIndex].MorphWeightR1 = 0;
                    LifeBuffer[LifeIndex].MorphVtxR0 = aryVertex[0];
                    LifeBuffer[LifeIndex].MorphVtxR1 = aryVertex[0];
                }
                AnimationMorphModel(LifeIndex, LODLevel);
            }
        }
        /// <summary>
        /// Blends the two shapes' detail levels by weight, then applies the LOD shift. For example,
        /// levels 1 and 3 at weight 0.25 give 1.5, which rounds to 2, and at LOD 0 the level stays
        /// 2. It then hands each following child the current, blended position of its parent
        /// vertex.
        /// </summary>
        private void AnimationMorphModel(int LifeIndex, float LODLevel)
        {
            float sngWeightL0;
            // Starts at 0 and is only read inside the mirror branches below.
            float sngWeightR0 = 0;

            sngWeightL0 = 1 - LifeBuffer[LifeIndex].MorphWeightL1;
            LifeBuffer[LifeIndex].PrimLevelL = NowLevel(Convert.ToInt32(LifeBuffer[LifeIndex].MorphVtxL0.Level *
                    sngWeightL0 + LifeBuffer[LifeIndex].MorphVtxL1.Level *
                    LifeBuffer[LifeIndex].MorphWeightL1), LODLevel);
            if (PrimMirror == true)
            {
                sngWeightR0 = 1 - LifeBuffer[LifeIndex].MorphWeightR1;
                LifeBuffer[LifeIndex].PrimLevelR = NowLevel(Convert.ToInt32(LifeBuffer[LifeIndex].MorphVtxR0.Level *
                        sngWeightR0 + LifeBuffer[LifeIndex].MorphVtxR1.Level *
                        LifeBuffer[LifeIndex].MorphWeightR1), LODLevel);
            }
            foreach (lifPrimitive Child in mcolChildren)
            {
                if (Child.mintParentMorphVC >= 0)
                {
                    // A weight of exactly 1 for the first shape means no blend, so the position is
                    // copied directly.
                    if (sngWeightL0 == 1)
                    {
                        Child.LifeBuffer[LifeIndex].vecParentMorphL = LifeBuffer[LifeIndex].MorphVtxL0.V[Child.mintParentMorphVC];
                    }
                    else
                    {
                        Child.LifeBuffer[LifeIndex].vecParentMorphL =
                            Vector3.Add(Vector3.Multiply(LifeBuffer[LifeIndex].MorphVtxL0.V[Child.mintParentMorphVC],
                                sngWeightL0),
                            Vector3.Multiply(LifeBuffer[LifeIndex].MorphVtxL1.V[Child.mintParentMorphVC],
                                LifeBuffer[LifeIndex].MorphWeightL1));
                    }
                    // Only a mirrored parent has its own right-side blend. Otherwise the child's
                    // right side follows the same point as its left.
                    if (PrimMirror == true)
                    {
                        if (sngWeightR0 == 1)
                        {
                            Child.LifeBuffer[LifeIndex].vecParentMorphR = LifeBuffer[LifeIndex].MorphVtxR0.V[Child.mintParentMorphVC];
                        }
                        else
                        {
                            Child.LifeBuffer[LifeIndex].vecParentMorphR =
                                Vector3.Add(Vector3.Multiply(LifeBuffer[LifeIndex].MorphVtxR0.V[Child.mintParentMorphVC],
                                    sngWeightR0),
                                Vector3.Multiply(LifeBuffer[LifeIndex].MorphVtxR1.V[Child.mintParentMorphVC],
                                    LifeBuffer[LifeIndex].MorphWeightR1));
                        }
                    }
                    else
                    {
                        Child.LifeBuffer[LifeIndex].vecParentMorphR = Child.LifeBuffer[LifeIndex].vecParentMorphL;
                    }
                }
            }
        }
        /// <summary>
        /// VC is a draw slot, first mapped to a vertex index through the level's Vpt. Weight 0
        /// copies shape 0 exactly; otherwise position and normal are linearly interpolated, so the
        /// normal is not renormalized here. Flutter, when enabled, then adjusts both by the
        /// vertex's fin weight.
        /// </summary>
        private void MorphModel(int LifeIndex, out Vector3 V0, out Vector3 N0, int PrimLevel, int VC, float Weight, lifVertex MorphVtx0, lifVertex MorphVtx1)
        {
            int intVC;
            intVC = PFace[PrimLevel].Vpt[VC];
            if (Weight == 0)
            {
                V0 = MorphVtx0.V[intVC];
                N0 = MorphVtx0.N[intVC];
            }
            else
            {
                V0 = Vector3.Lerp(MorphVtx0.V[intVC], MorphVtx1.V[intVC], Weight);
                N0 = Vector3.Lerp(MorphVtx0.N[intVC], MorphVtx1.N[intVC], Weight);
            }
            if (AlifeFinFlutter == true)
            {
                mPrims.LifeSwim(LifeIndex).FinFlutterCal (ref V0, ref N0 , FinWeight[intVC]);
            }
        }
        /// <summary>
        /// Builds the left world frame as animated rotation × rest rotation, then translation, then
        /// the parent's frame. Direct3D's row-vector order applies the left factor first. A
        /// following child's position is its center plus the parent vertex's movement; a vertex at
        /// rest (1,0,0) now at (1,0.2,0) moves the center by (0,0.2,0).
        /// </summary>
        private void AnimationMatrix(int LifeIndex, clsLife Alife)
        {
            Vector3 plaPosition;
            Matrix mtxAnimation;
            Quaternion Quat;

            Quat = LAnim.AnimationQuat(Alife.ActionQue, true);
            Quat = Quaternion.Multiply(Quat, Quaternion.RotationMatrix(mmtxRotateL));
            if (mintParentMorphVC >= 0)
            {
                plaPosition = Vector3.Add(mvecCenter, Vector3.Subtract(LifeBuffer[LifeIndex].vecParentMorphL, mvecParentMorph));
            }
            else
            {
                plaPosition = mvecCenter;
            }
            mtxAnimation = Matrix.Multiply(Matrix.RotationQuaternion(Quat), Matrix.Translation(plaPosition));
            LifeBuffer[LifeIndex].mtxFrameL = Matrix.Multiply(mtxAnimation, Parent.mtxFrameL(LifeIndex));

            // The right side reflects across the XY plane by negating Z of the position and Z and
            // W of the quaternion. Since q and −q are the same rotation, that equals (−x, −y, z,
            // w), the reflected rotation.
            if (PrimMirror == true)
            {
                Quat = LAnim.AnimationQuat(Alife.ActionQue, false);
                Quat = Quaternion.Multiply(Quat, Quaternion.RotationMatrix(mmtxRotateL));
                if (mintParentMorphVC >= 0)
                {
                    plaPosition = Vector3.Add(mvecCenter, Vector3.Subtract(LifeBuffer[LifeIndex].vecParentMorphR, mvecParentMorph));
                }
                else
                {
                    plaPosition = mvecCenter;
                }
                plaPosition.Z = -plaPosition.Z;
                Quat.Z = -Quat.Z;
                Quat.W = -Quat.W;
                mtxAnimation = Matrix.Multiply(Matrix.RotationQuaternion(Quat), Matrix.Translation(plaPosition));
                // A mirrored parent offers its own right frame. Otherwise the mirrored pair hangs
                // from the parent's single left frame.
                if (Parent.PrimMirror == true)
                {
                    LifeBuffer[LifeIndex].mtxFrameR = Matrix.Multiply(mtxAnimation, Parent.mtxFrameR(LifeIndex));
                }
                else
                {
                    LifeBuffer[LifeIndex].mtxFrameR = Matrix.Multiply(mtxAnimation, Parent.mtxFrameL(LifeIndex));
                }
            }
        }
        /// <summary>
        /// Returns identity for life indices this part has no slot for, so parents that were never
        /// grown with AddDim still act as a neutral base.
        /// </summary>
        protected Matrix mtxFrameL(int LifeIndex)
        {
            if (LifeIndex > LifeBuffer.Length - 1)
            {
                return Matrix.Identity;
            }
            return LifeBuffer[LifeIndex].mtxFrameL;
        }
        protected Matrix mtxFrameR(int LifeIndex)
        {
            if (LifeIndex > LifeBuffer.Length - 1)
            {
                return Matrix.Identity;
            }
            return LifeBuffer[LifeIndex].mtxFrameR;
        }

        /// <summary>
        /// Decides whether this pass should draw the part. Beyond the transparency-sort LOD
        /// threshold, every pass draws it. Otherwise opaque materials (Transparency exactly 0) draw
        /// only in the Normal pass and transparent ones only in the other passes.
        /// </summary>
        internal void DrawCheck(int LifeIndex, DrawType DType, Lib.PrimMaterial PMat)
        {
            bool boolDraw;

            boolDraw = false;
            if (mPrims.Life(LifeIndex).LODLevel > clsALife.gconTransparencyZSortLODLevel)
            {
                boolDraw = true;
            }
            else if (PMat.Transparency == 0f)
            {
                if (DType == DrawType.Normal)
                {
                    boolDraw = true;
                }
            }
            else if (DType != DrawType.Normal)
            {
                boolDraw = true;
            }
            if (boolDraw == true)
            {
                Draw(LifeIndex, DType, PMat);
            }
        }
        /// <summary>
        /// Sets blending and material state from PMat, then binds buffers and issues one indexed
        /// draw per visible side. The effect's World is saved first and restored at the end,
        /// because SetWorld changes it for each side.
        /// </summary>
        private void Draw(int LifeIndex, DrawType DType, Lib.PrimMaterial PMat)
        {
            Material MatDraw;
            Matrix mtxWorldBase;
            Matrix mtxWorld;
            Matrix mtxRev;
            int Level;
            VertexMorph[] srcVerts;
            VertexMorph[] dstVerts;
            VertexBuffer DestVertexBuffer;
            float sngTransparency;
            bool boolblend;

            // Opaque materials turn off both alpha and water-color blending, so state left by an
            // earlier transparent part does not leak in.
            if (PMat.Transparency == 0f)
            {
                mEffect.SetAlphaBlend(false);
                mEffect.SetWaterColorBlend(false);
            }
            else
            {
                // For swimming kinds, a LandToWater value strictly between 0 and 1 switches alpha
                // blending off. The fin water-color blend is then used instead, if this part
                // enables it.
                boolblend = true;
                if (mPrims.LifeKind == clsALife.Kind.Swim)
                {
                    if (((mPrims.Life(LifeIndex).LandToWater !=  0f) && 
                        (mPrims.Life(LifeIndex).LandToWater != 1f)))
                    {
                        boolblend = false;
                    }
                }
                mEffect.SetAlphaBlend(boolblend);
                if ((AlifeFinWaterColorBlend == true) && (boolblend == false))
                {
                    mEffect.SetWaterColorBlend(true);
                }
                else

                {
                    mEffect.SetWaterColorBlend(false);
                }
            }

            mtxWorldBase = mEffect.World;
            // A texture that carries its own alpha ignores the material transparency, so the
            // diffuse alpha stays at full 255.
            if (mPrims.boolTextureAlpha(PMat.Tex.Suffix) == true)
            {
                sngTransparency = 0f;
            }
            else
            {
                sngTransparency = PMat.Transparency;
            }

            MatDraw = new Material();
            if (PMat.TexUse == true)
            {
                mPrims.SetTexture(mEffect, PMat.Tex.Suffix);
                // Alpha is computed as (1 − transparency) × 255, truncated; a transparency of 0.25
                // gives 191. Textured parts use white diffuse so the texture's colors pass
                // through.
                MatDraw.Diffuse = System.Drawing.Color.FromArgb((int)((1f - sngTransparency) * 255), 255, 255, 255);
            }
            else
            {
                mPrims.SetTexture(mEffect, -1);
                MatDraw.Diffuse = System.Drawing.Color.FromArgb((int)((1f - sngTransparency) * 255), PMat.Diffuse.R, PMat.Diffuse.G, PMat.Diffuse.B);
                MatDraw.Emissive = PMat.Emissive;
            }
            // Ambient is the diffuse color scaled by the Ambient factor: diffuse red 200 with
            // factor 0.5 gives 100. For textured parts the base is white, so ambient becomes 255 ×
            // factor.
            MatDraw.Ambient = System.Drawing.Color.FromArgb((int)(MatDraw.Diffuse.R * PMat.Ambient), (int)(MatDraw.Diffuse.G * PMat.Ambient), (int)(MatDraw.Diffuse.B * PMat.Ambient));
            mEffect.SetMaterialAmbient(MatDraw.AmbientColor);
            mEffect.SetMaterialDiffuse(MatDraw.DiffuseColor);
            mEffect.SetMaterialEmissive(MatDraw.EmissiveColor);
            // Specular is enabled only for a non-black specular color. Shininess maps 0.5 to
            // ToInt32(64) × 2 = 128.
            if (PMat.Specular.ToArgb() != System.Drawing.Color.Black.ToArgb())
            {
                mEffect.SetSpecularEnable(true);
                mEffect.SetMaterialSpecular(new ColorValue((int)PMat.Specular.R, (int)PMat.Specular.G, (int)PMat.Specular.B));
                mEffect.SetMaterialShininess(Convert.ToInt32(PMat.Shininess * 128) * 2);
            }
            else
            {
                mEffect.SetSpecularEnable(false);
            }

            switch (mPrims.LifeKind)
            {
                case clsALife.Kind.Simple:
                case clsALife.Kind.Lady:
                case clsALife.Kind.Insect:
                    
                    // Skipped only in the right-side transparent pass. Stream 0 carries the
                    // per-slot static attributes, streams 1 and 2 the two morph shapes for this
                    // level, and MorphPow passes the blend weight to the effect.
                    if (DType != DrawType.TransparencyRight)
                    {
                        mtxWorld = Matrix.Multiply(LifeBuffer[LifeIndex].mtxFrameL , mtxWorldBase);
                        mEffect.SetWorld(mtxWorld);
                        mEffect.Effect.SetValue(mEffect.MorphPow,LifeBuffer[LifeIndex].MorphWeightL1);
                        mEffect.Device.SetStreamSource(0, ModelVertexBufferL[LifeBuffer[LifeIndex].PrimLevelL], 0);
                        mEffect.Device.SetStreamSource(1, LifeBuffer[LifeIndex].MorphVtxL0.ModelVertexMorph[LifeBuffer[LifeIndex].PrimLevelL], 0);
                        mEffect.Device.SetStreamSource(2, LifeBuffer[LifeIndex].MorphVtxL1.ModelVertexMorph[LifeBuffer[LifeIndex].PrimLevelL], 0);
                        // LadyRev pairs each side with the opposite index buffer, reversing
                        // triangle winding for that draw.
                        if (DType != DrawType.LadyRev)
                        {
                            mEffect.Device.Indices = ModelIndexBufferL[LifeBuffer[LifeIndex].PrimLevelL];
                        }
                        else
                        {
                            mEffect.Device.Indices = ModelIndexBufferR[LifeBuffer[LifeIndex].PrimLevelL];
                        }
                        // Values set on the effect must be committed before drawing for the new
                        // world and weight to take effect.
                        mEffect.Effect.CommitChanges();
                        mEffect.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, levVertexCnt[LifeBuffer[LifeIndex].PrimLevelL], 0, levFaceCnt[LifeBuffer[LifeIndex].PrimLevelL]);
                    }
                    if (PrimMirror == true && DType != DrawType.TransparencyLeft)
                    {
                        // The mirrored draw negates the third row of the right frame, reflecting
                        // the mesh through its Z axis. Reflection reverses handedness, which is
                        // why the right index buffers hold swapped windings.
                        mtxRev = LifeBuffer[LifeIndex].mtxFrameR;
                        mtxRev.M31 = -mtxRev.M31;
                        mtxRev.M32 = -mtxRev.M32;
                        mtxRev.M33 = -mtxRev.M33;
                        mtxWorld = Matrix.Multiply(mtxRev , mtxWorldBase);
                        mEffect.SetWorld(mtxWorld);
                        mEffect.Effect.SetValue(mEffect.MorphPow, LifeBuffer[LifeIndex].MorphWeightR1);
                        mEffect.Device.SetStreamSource(0, ModelVertexBufferR[LifeBuffer[LifeIndex].PrimLevelR], 0);
                        mEffect.Device.SetStreamSource(1, LifeBuffer[LifeIndex].MorphVtxR0.ModelVertexMorph[LifeBuffer[LifeIndex].PrimLevelR], 0);
                        mEffect.Device.SetStreamSource(2, LifeBuffer[LifeIndex].MorphVtxR1.ModelVertexMorph[LifeBuffer[LifeIndex].PrimLevelR], 0);
                        if (DType != DrawType.LadyRev)
                        {
                            mEffect.Device.Indices = ModelIndexBufferR[LifeBuffer[LifeIndex].PrimLevelR];
                        }
                        else
                        {
                            mEffect.Device.Indices = ModelIndexBufferL[LifeBuffer[LifeIndex].PrimLevelR];
                        }
                        mEffect.Effect.CommitChanges();
                        mEffect.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, levVertexCnt[LifeBuffer[LifeIndex].PrimLevelR], 0, levFaceCnt[LifeBuffer[LifeIndex].PrimLevelR]);
                    }
                    break;
                case clsALife.Kind.Swim:
                    // Software path: locks the one or two morph buffers read-only, blends and
                    // skins every slot on the CPU into a temporary buffer, draws from it, and
                    // disposes it in the same call. The unlocks must follow the same weight test
                    // as the locks.
                    if (mEffect.boolTrueSoftwareVertex == true)
                    {
                        if (DType != DrawType.TransparencyRight)
                        {
                            Level = LifeBuffer[LifeIndex].PrimLevelL;

                            srcVerts = (VertexMorph[])LifeBuffer[LifeIndex].MorphVtxL0.ModelVertexMorph[Level].Lock(0, LockFlags.ReadOnly);
                            // With weight 0 the second shape is not locked; the first array serves
                            // as both blend ends.
                            if (LifeBuffer[LifeIndex].MorphWeightL1 != 0f) 
                            {
                                dstVerts = (VertexMorph[])LifeBuffer[LifeIndex].MorphVtxL1.ModelVertexMorph[Level].Lock(0, LockFlags.ReadOnly);
                            }
                            else
                            {
                                dstVerts = srcVerts;
                            }
                            DestVertexBuffer = new VertexBuffer(typeof(VertexMorph), srcVerts.Length, mEffect.Device, 0, VertexFormats.None, mEffect.PoolMode);

                            SwimSoftwareVertex((VertexMorph[])DestVertexBuffer.Lock(0, 0), srcVerts,dstVerts, 
                                LifeBuffer[LifeIndex].mtxFrameL, LifeBuffer[LifeIndex].MorphWeightL1, Level);

                            LifeBuffer[LifeIndex].MorphVtxL0.ModelVertexMorph[Level].Unlock();
                            if (LifeBuffer[LifeIndex].MorphWeightL1 != 0f)
                            {
                                LifeBuffer[LifeIndex].MorphVtxL1.ModelVertexMorph[Level].Unlock();
                            }
                            DestVertexBuffer.Unlock();
                            mEffect.Device.SetStreamSource(0, ModelVertexBufferL[Level], 0);
                            // Only the computed positions and normals are bound besides stream 0,
                            // unlike the hardware paths that bind two morph streams.
                            mEffect.Device.SetStreamSource(1, DestVertexBuffer, 0);
                            mEffect.Device.Indices = ModelIndexBufferL[Level];
                            mEffect.Effect.CommitChanges();
                            mEffect.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, levVertexCnt[Level], 0, levFaceCnt[Level]);
                            DestVertexBuffer.Dispose();
                        }
                        if (PrimMirror == true && DType != DrawType.TransparencyLeft)

                        {
                            mtxRev = LifeBuffer[LifeIndex].mtxFrameR;
                            mtxRev.M31 = -mtxRev.M31;
                            mtxRev.M32 = -mtxRev.M32;
                            mtxRev.M33 = -mtxRev.M33;
                            // The swim paths also negate M34, which the simple-kind path leaves
                            // unchanged.
                            mtxRev.M34 = -mtxRev.M34;

                            Level = LifeBuffer[LifeIndex].PrimLevelR;

                            srcVerts = (VertexMorph[])LifeBuffer[LifeIndex].MorphVtxR0.ModelVertexMorph[Level].Lock(0, LockFlags.ReadOnly);
                            if (LifeBuffer[LifeIndex].MorphWeightR1 != 0f)
                            {
                                dstVerts = (VertexMorph[])LifeBuffer[LifeIndex].MorphVtxR1.ModelVertexMorph[Level].Lock(0, LockFlags.ReadOnly);
                            }
                            else
                            {
                                dstVerts = srcVerts;
                            }
                            DestVertexBuffer = new VertexBuffer(typeof(VertexMorph), srcVerts.Length, mEffect.Device, 0, VertexFormats.None, mEffect.PoolMode);

                            SwimSoftwareVertex((VertexMorph[])DestVertexBuffer.Lock(0, 0), srcVerts,dstVerts, 
                                mtxRev, LifeBuffer[LifeIndex].MorphWeightR1, Level);

                            LifeBuffer[LifeIndex].MorphVtxR0.ModelVertexMorph[Level].Unlock();
                            if (LifeBuffer[LifeIndex].MorphWeightR1 != 0f)
                            {
                                LifeBuffer[LifeIndex].MorphVtxR1.ModelVertexMorph[Level].Unlock();
                            }
                            DestVertexBuffer.Unlock();
                            mEffect.Device.SetStreamSource(0, ModelVertexBufferR[Level], 0);
                            mEffect.Device.SetStreamSource(1, DestVertexBuffer, 0);
                            mEffect.Device.Indices = ModelIndexBufferR[Level];
                            mEffect.Effect.CommitChanges();
                            mEffect.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, levVertexCnt[Level], 0, levFaceCnt[Level]);
                            DestVertexBuffer.Dispose();
                        }
                    }
                    else
                    {
                        // Hardware swim path: the frame is set as World directly, not multiplied
                        // onto the saved base World as in the simple-kind path.
                        if (DType != DrawType.TransparencyRight)
                        {
                            mEffect.SetWorld(LifeBuffer[LifeIndex].mtxFrameL);
                            (mEffect.Effect).SetValue(mEffect.MorphPow, LifeBuffer[LifeIndex].MorphWeightL1);
                            mEffect.Device.SetStreamSource(0, ModelVertexBufferL[LifeBuffer[LifeIndex].PrimLevelL], 0);
                            mEffect.Device.SetStreamSource(1, LifeBuffer[LifeIndex].MorphVtxL0.ModelVertexMorph[LifeBuffer[LifeIndex].PrimLevelL], 0);
                            mEffect.Device.SetStreamSource(2, LifeBuffer[LifeIndex].MorphVtxL1.ModelVertexMorph[LifeBuffer[LifeIndex].PrimLevelL], 0);
                            mEffect.Device.Indices = ModelIndexBufferL[LifeBuffer[LifeIndex].PrimLevelL];
                            mEffect.Effect.CommitChanges();
                            mEffect.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, levVertexCnt[LifeBuffer[LifeIndex].PrimLevelL], 0, levFaceCnt[LifeBuffer[LifeIndex].PrimLevelL]);
                        }
                        if (PrimMirror == true && DType != DrawType.TransparencyLeft)
                        {
                            // The flutter phase values are negated while the mirrored side draws
                            // and then restored, so the left side and later parts see the original
                            // values.
                            if (AlifeFinFlutter == true)
                            {
                                mEffect.Effect.SetValue(mEffect.FlutXR, -mPrims.SwimState.FlutXR);
                                mEffect.Effect.SetValue(mEffect.FlutYR, -mPrims.SwimState.FlutYR);
                            }
                            mtxRev = LifeBuffer[LifeIndex].mtxFrameR;
                            mtxRev.M31 = -mtxRev.M31;
                            mtxRev.M32 = -mtxRev.M32;
                            mtxRev.M33 = -mtxRev.M33;
                            mtxRev.M34 = -mtxRev.M34;
                            mEffect.SetWorld(mtxRev);
                            mEffect.Effect.SetValue(mEffect.MorphPow, LifeBuffer[LifeIndex].MorphWeightR1);
                            mEffect.Device.SetStreamSource(0, ModelVertexBufferR[LifeBuffer[LifeIndex].PrimLevelR], 0);
                            mEffect.Device.SetStreamSource(1, LifeBuffer[LifeIndex].MorphVtxR0.ModelVertexMorph[LifeBuffer[LifeIndex].PrimLevelR], 0);
                            mEffect.Device.SetStreamSource(2, LifeBuffer[LifeIndex].MorphVtxR1.ModelVertexMorph[LifeBuffer[LifeIndex].PrimLevelR], 0);
                            mEffect.Device.Indices = ModelIndexBufferR[LifeBuffer[LifeIndex].PrimLevelR];
                            mEffect.Effect.CommitChanges();
                            mEffect.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, levVertexCnt[LifeBuffer[LifeIndex].PrimLevelR], 0, levFaceCnt[LifeBuffer[LifeIndex].PrimLevelR]);

                            if (AlifeFinFlutter == true)
                            {
                                mEffect.Effect.SetValue(mEffect.FlutXR, mPrims.SwimState.FlutXR);
                                mEffect.Effect.SetValue(mEffect.FlutYR, mPrims.SwimState.FlutYR);
                            }
                        }
                    }
                    break;
            }
            // Puts back the World captured at the start, since every branch above replaced it.
            mEffect.World = mtxWorldBase;
        }


        /// <summary>
        /// For each draw slot, blends the two shapes, moves the result into the part frame, then
        /// blends across swim bone matrices. The last bone's weight is 1 minus the sum of the
        /// stored weights, so the weights always total 1; stored 0.5, 0.3 and 0.1 leave 0.1. Weight
        /// arrays are looked up through Vpt because they are indexed by vertex.
        /// </summary>
        private void SwimSoftwareVertex(VertexMorph[] verts, VertexMorph[] verts0, VertexMorph[] verts1,  Matrix mtxFrame, float MorphPow, int Level)
        {
            int intPV;
            float sngDstWeight;
            Vector3 v, n;
            Vector3 Vw;
            Vector3 Nw;
            // verts0, verts1 and verts all hold one entry per draw slot of the level, which is why
            // the loop bound is the source length.
            for (intPV = 0; intPV < verts0.Length; intPV++)
            {
                v = new Vector3(0, 0, 0);
                n = new Vector3(0, 0, 0);
                Vw = Vector3.TransformCoordinate(Vector3.Lerp(verts0[intPV].v, verts1[intPV].v, MorphPow), mtxFrame);
                Nw = Vector3.TransformNormal(Vector3.Lerp(verts0[intPV].n, verts1[intPV].n, MorphPow), mtxFrame);
                int PV = PFace[Level].Vpt[intPV];

                // The four-bone form is used only when fins swim. Otherwise a vertex blends
                // between two adjacent spine bones.
                if (mPrims.SwimState.FinSwim == true)
                {

                    sngDstWeight = weight0[PV];
                    v += Vector3.TransformCoordinate(Vw, mEffect.mtxSwim[matrixIndices[PV].Index0]) * (weight0[PV]);
                    n += Vector3.TransformNormal(Nw, mEffect.mtxSwim[matrixIndices[PV].Index0]) * (weight0[PV]);
                    sngDstWeight += weight1[PV];
                    v += Vector3.TransformCoordinate(Vw, mEffect.mtxSwim[matrixIndices[PV].Index1]) * (weight1[PV]);
                    n += Vector3.TransformNormal(Nw, mEffect.mtxSwim[matrixIndices[PV].Index1]) * (weight1[PV]);
                    sngDstWeight += weight2[PV];
                    v += Vector3.TransformCoordinate(Vw, mEffect.mtxSwim[matrixIndices[PV].Index2]) * (weight2[PV]);
                    n += Vector3.TransformNormal(Nw, mEffect.mtxSwim[matrixIndices[PV].Index2]) * (weight2[PV]);
                    sngDstWeight = 1 - sngDstWeight;
                    v += Vector3.TransformCoordinate(Vw, mEffect.mtxSwim[matrixIndices[PV].Index3]) * sngDstWeight;
                    n += Vector3.TransformNormal(Nw, mEffect.mtxSwim[matrixIndices[PV].Index3]) * sngDstWeight;
                    verts[intPV].v = v;
                    verts[intPV].n = Vector3.Normalize(n);
                }
                else
                {
                    sngDstWeight = weight0[PV];
                    v += Vector3.TransformCoordinate(Vw, mEffect.mtxSwim[matrixIndices[PV].Index0]) * (weight0[PV]);
                    n += Vector3.TransformNormal(Nw, mEffect.mtxSwim[matrixIndices[PV].Index0]) * (weight0[PV]);
                    sngDstWeight = 1 - sngDstWeight;
                    v += Vector3.TransformCoordinate(Vw, mEffect.mtxSwim[matrixIndices[PV].Index1]) * sngDstWeight;
                    n += Vector3.TransformNormal(Nw, mEffect.mtxSwim[matrixIndices[PV].Index1]) * sngDstWeight;
                    verts[intPV].v = v;
                    verts[intPV].n = Vector3.Normalize(n);
                }
            }
        }

        /// <summary>
        /// Build order matters. Shapes are first resized to the full vertex layout, texture data is
        /// derived from the first shape, and back copies are filled. Each level then gets its
        /// mirrored half, then its back side (which doubles what the half produced), then any
        /// derived seam faces. Normals need the final faces, and child attachment and buffer upload
        /// need the finished vertices.
        /// </summary>
        private void Make()
        {
            int i;
            for (i = 0; i < aryVertex.Length; i++)
            {
                if (aryVertex[i].TextureUV == false)
                {
                    MakeVertex(ref aryVertex[i]);
                }
            }
            // When TexExpand is false, the projection source is rebuilt from the first shape,
            // replacing any carrier data read in FileOpen.
            if (TexExpand == false)
            {
                MakeTextureVertex();
            }
            MakeTextureUV();
            for (i = 0; i < aryVertex.Length; i++)
            {
                if (aryVertex[i].TextureUV == false)
                {

                    MakeThick(aryVertex[i]);
                }
            }
            for (i = PrimLevel; i <= 4; i++)
            {
                MakeUnit(i);
                MakeBack(i);
                ChinkThick(i);
            }
            ComputeNormals();

            // Children locate their followed parent vertex only after this part's vertices are
            // complete.
            foreach (lifPrimitive Child in mcolChildren)
            {
                AnimationParent(Child.mvecCenter, Child);
            }

            MakeMesh();
        }
        /// <summary>
        /// Finds the base vertex of the first shape nearest the child's center by squared distance.
        /// The child follows it only if some other shape moves that vertex. A child at (0,1,0) near
        /// a vertex at (0,0.9,0), distance squared 0.01, picks that vertex when no vertex is
        /// closer.
        /// </summary>
        private void AnimationParent(Vector3 VCenter, lifPrimitive Child)
        {
            int VC;
            float sngDst;
            float sngDstTmp;
            Vector3 gvctMorph = new Vector3(0, 0, 0);
            Vector3 V;
            lifVertex LVertex;

            VC = 0;
            // A part with a single shape never morphs, so no child follows it.
            if (aryCountAnimation == 1)
            {
                Child.mintParentMorphVC = -1;
                return;
            }
            // Only vertices closer than the square root of this bound can be picked. If none is,
            // vertex 0 is tested against a zero position.
            sngDst = 99999999;
            LVertex = aryVertex[0];
            for (int I = 0; I < mVertexNum; I++)
            {
                V = LVertex.V[I];
                sngDstTmp = Convert.ToSingle(Math.Pow(V.X - VCenter.X, 2) + Math.Pow(V.Y - VCenter.Y, 2) + Math.Pow(V.Z - VCenter.Z, 2));
                if (sngDst > sngDstTmp)
                {
                    gvctMorph = V;
                    sngDst = sngDstTmp;
                    VC = I;
                }
            }
            for (int i = 1; i < aryVertex.Length; i++)
            {
                LVertex = aryVertex[i];
                if (LVertex.TextureUV == false)
                {
                    // Any exact component difference in any later shape counts as movement; the
                    // first such shape settles the choice.
                    if ((gvctMorph.X != LVertex.V[VC].X) |
                        (gvctMorph.Y != LVertex.V[VC].Y) |
                        (gvctMorph.Z != LVertex.V[VC].Z))
                    {
                        Child.mintParentMorphVC = VC;
                        Child.mvecParentMorph = gvctMorph;
                        return;
                    }
                }
            }
            Child.mintParentMorphVC = -1;
        }

        /// <summary>
        /// Computes swim skinning weights from the part's rest pose in the first shape. The rest
        /// frame is stored into instance 0 so that children, built later in MakeChildren, chain
        /// from it. Each vertex is placed along the body and assigned to a pair of adjacent spine
        /// bones; fin vertices may also bend toward a second row of bones by their distance from
        /// the body line.
        /// </summary>
        private void ComputeWeight()
        {
            int intPart;
            int PV;
            int intCnt;
            float sngWeight0;
            float sngWeight1;
            float sngWeight2;
            float sngWeightFin;
            float sngPos;
            float sngYZAdjust;
            float sngStart;
            float sngEnd;
            Vector3 V1;
            Vector3 plaPosition;
            Matrix mtxLocal;
            Matrix mtxWay;
            lifPrimitive Child;
            if (mintParentMorphVC >= 0)
            {
                plaPosition = Vector3.Add(mvecCenter, Vector3.Subtract(LifeBuffer[0].vecParentMorphL, mvecParentMorph));
            }
            else
            {
                plaPosition = mvecCenter;
            }
            // Rest frame: rest rotation, then position, then the parent's rest frame from instance
            // 0. The animated rotation is not applied.
            mtxLocal = Matrix.Multiply(Matrix.Multiply(mmtxRotateL, Matrix.Translation(plaPosition)), Parent.mtxFrameL(0));
            LifeBuffer[0].mtxFrameL = mtxLocal;

            // Combined matrix maps x to 0.5 − x and z to −z. A vertex at x = −0.25 therefore lands
            // at 0.75 on the 0-to-1 body axis.
            mtxWay = Matrix.Translation(new Vector3(conHalfSize, 0, 0));
            mtxWay.M11 = -mtxWay.M11;
            mtxWay.M33 = -mtxWay.M33;
            mtxLocal = Matrix.Multiply(mtxLocal, mtxWay);
            // Children start at their followed vertex's rest position, so their displacement is
            // zero while their own weights are computed.
            for (int I = 0; I < mcolChildren.Count; I++)
            {
                Child = mcolChildren[I];
                if (Child.mintParentMorphVC >= 0)
                {
                    Child.LifeBuffer[0].vecParentMorphL = aryVertex[0].V[Child.mintParentMorphVC];
                }
            }

            if ((mPrimUnit == true) || (mPrimUnitEdit == true))
            {
                intPart = mVertexNum * 2;
            }
            else
            {
                intPart = mVertexNum;
            }
            // Without fin swimming only weight0 is allocated. MakeWeight's resize later creates
            // zero-filled weight1 and weight2.
            if ((mPrims.SwimState.FinSwim == true))
            {
                weight0 = new float[intPart];
                weight1 = new float[intPart];
                weight2 = new float[intPart];
            }
            else
            {
                weight0 = new float[intPart];
            }
            matrixIndices = new ALifeEffect.weightIndex[intPart];

            // The fin form needs both the global fin-swim setting and this part's flag. Otherwise
            // the two-bone form below is used.
            if ((mPrims.SwimState.FinSwim == true) && (AlifeFinSwim == true))
            {
                for (PV = 0; PV < intPart; PV++)
                {
                    // With AlifeSwim off the whole part takes its bone position from its origin,
                    // so it moves rigidly with one spot of the spine.
                    if (AlifeSwim == true)
                    {
                        V1 = Vector3.TransformCoordinate(aryVertex[0].V[PV], mtxLocal);
                    }
                    else
                    {
                        V1 = Vector3.TransformCoordinate(new Vector3(0, 0, 0), mtxLocal);
                    }
                    sngPos = V1.X;
                    if (sngPos < 0)
                    {
                        sngPos = 0;
                    }
                    if (sngPos > 1)
                    {
                        sngPos = 1;
                    }
                    // Segment choice: with 4 bones and position 0.6, 2.4 gives segment 2 and a
                    // weight of 0.4 toward bone 3. Position 1 gives 4, capped to segment 3 with
                    // weight 1.
                    intCnt = (int)(sngPos * mPrims.SwimState.BoneSwim);
                    if (intCnt == mPrims.SwimState.BoneSwim)
                    {
                        intCnt = mPrims.SwimState.BoneSwim - 1;
                    }
                    sngWeight0 = sngPos * mPrims.SwimState.BoneSwim - intCnt;
                    sngWeight1 = 1 - sngWeight0;
                    
                    // Even when the bone position came from the origin, the fin distance below
                    // uses the real vertex.
                    if (AlifeSwim == false)
                    {
                        V1 = Vector3.TransformCoordinate(aryVertex[0].V[PV], mtxLocal);
                    }
                    // Start and end of the fin band, interpolated between the two bones' FinT0 and
                    // FinT1 entries and halved.
                    sngStart = (mPrims.SwimState.FinT0[intCnt] * sngWeight1 +
                        mPrims.SwimState.FinT0[intCnt + 1] * sngWeight0) / 2;
                    sngEnd = (mPrims.SwimState.FinT1[intCnt] * sngWeight1 +
                        mPrims.SwimState.FinT1[intCnt + 1] * sngWeight0) / 2;

                    // A vertical-fin setting measures distance by |Z|; otherwise by |Y −
                    // PosAdjust/2|.
                    if (mPrims.SwimState.VFin == true)
                    {
                        if (V1.Z < 0)
                        {
                            if (-V1.Z < sngStart)
                            {
                                sngWeight2 = 0;
                            }
                            else if (-V1.Z > sngEnd)
                            {
                                sngWeight2 = 1;
                            }
                            else
                            {
                                sngWeight2 = (-V1.Z - sngStart) / (sngEnd - sngStart);
                            }
                        }
                        else if (V1.Z < sngStart)
                        {
                            sngWeight2 = 0;
                        }
                        else if (V1.Z > sngEnd)
                        {
                            sngWeight2 = 1;
                        }
                        else
                        {
                            sngWeight2 = (V1.Z - sngStart) / (sngEnd - sngStart);
                        }
                        // Eases the linear 0-to-1 ramp with 1 − cos(t·π/2); t = 0.5 gives about
                        // 0.293, so bending starts gently.
                        sngWeight2 = Convert.ToSingle(1 - Math.Cos(sngWeight2 * Math.PI / 2));
                        sngWeightFin = 1 - sngWeight2;
                    }
                    else
                    {
                        sngYZAdjust = V1.Y - mPrims.SwimState.PosAdjust / 2;

                        if (sngYZAdjust < 0)
                        {
                            if (-sngYZAdjust < sngStart)
                            {
                                sngWeight2 = 0;
                            }
                            else if (-sngYZAdjust > sngEnd)
                            {
                                sngWeight2 = 1;
                            }
                            else
                            {
                                sngWeight2 = (-sngYZAdjust - sngStart) / (sngEnd - sngStart);
                            }
                        }
                        else if (sngYZAdjust < sngStart)
                        {
                            sngWeight2 = 0;
                        }
                        else if (sngYZAdjust > sngEnd)
                        {
                            sngWeight2 = 1;
                        }
                        else
                        {
                            sngWeight2 = (sngYZAdjust - sngStart) / (sngEnd - sngStart);
                        }
                        sngWeight2 = Convert.ToSingle(1 - Math.Cos(sngWeight2 * Math.PI / 2));
                        sngWeightFin = 1 - sngWeight2;
                    }
                    // The spine weights shrink by the fin share. The implicit fourth weight
                    // becomes weight1 × finShare, so all four still sum to 1.
                    weight0[PV] = sngWeight0 * sngWeightFin;
                    weight1[PV] = sngWeight1 * sngWeightFin;
                    weight2[PV] = sngWeight0 * sngWeight2;
                    // Index values must fit in a byte, or Convert.ToByte throws. Fin rows start
                    // (BoneSwim + 1) matrices after the spine row.
                    matrixIndices[PV].Index0 = Convert.ToByte(intCnt + 1);
                    matrixIndices[PV].Index1 = Convert.ToByte(intCnt);
                    if (mPrims.SwimState.VFin == true)
                    {
                        // Under the vertical-fin setting, vertices with negative Z use a third
                        // row, 2 × (BoneSwim + 1) into the matrix array.
                        if (V1.Z < 0)
                        {
                            matrixIndices[PV].Index2 = Convert.ToByte(intCnt + 1 + (mPrims.SwimState.BoneSwim + 1) * 2);
                            matrixIndices[PV].Index3 = Convert.ToByte(intCnt + (mPrims.SwimState.BoneSwim + 1) * 2);
                        }
                        else
                        {
                            matrixIndices[PV].Index2 = Convert.ToByte(intCnt + 1 + (mPrims.SwimState.BoneSwim + 1));
                            matrixIndices[PV].Index3 = Convert.ToByte(intCnt + (mPrims.SwimState.BoneSwim + 1));
                        }
                    }
                    else
                    {
                        matrixIndices[PV].Index2 = Convert.ToByte(intCnt + 1 + (mPrims.SwimState.BoneSwim + 1));
                        matrixIndices[PV].Index3 = Convert.ToByte(intCnt + (mPrims.SwimState.BoneSwim + 1));
                    }
                }
            }
            else
            {
                for (PV = 0; PV < intPart; PV++)
                {
                    if (AlifeSwim == true)
                    {
                        V1 = Vector3.TransformCoordinate(aryVertex[0].V[PV], mtxLocal);
                    }
                    else
                    {
                        V1 = Vector3.TransformCoordinate(new Vector3(0, 0, 0), mtxLocal);
                    }
                    sngPos = V1.X;
                    if (sngPos < 0)
                    {
                        sngPos = 0;
                    }
                    if (sngPos > 1)
                    {
                        sngPos = 1;
                    }
                    intCnt = (int)(sngPos * mPrims.SwimState.BoneSwim);
                    if (intCnt == mPrims.SwimState.BoneSwim)
                    {
                        intCnt = mPrims.SwimState.BoneSwim - 1;
                    }
                    // Two-bone form: weight0 goes to bone intCnt+1. When fins swim, weight1 is
                    // filled too, and with weight2 left at 0 the implicit fourth weight is also 0.
                    weight0[PV] = sngPos * mPrims.SwimState.BoneSwim - intCnt;
                    if (mPrims.SwimState.FinSwim == true)
                    {
                        weight1[PV] = 1 - weight0[PV];
                    }
                    matrixIndices[PV].Index0 = Convert.ToByte(intCnt + 1);
                    matrixIndices[PV].Index1 = Convert.ToByte(intCnt);
                }
            }
            // Stretches the weights to the full vertex layout and writes them into the hardware
            // buffers built by MakeMesh, which Make has already run.
            MakeWeight();
        }
        /// <summary>
        /// Creates per-level vertex and index buffers in one of three layouts. Hardware swimming
        /// uses four-weight or two-weight skinned vertices; every other case uses the blend layout.
        /// Texture coordinates and flutter weights are written here; swim weights are filled later
        /// by MakeWeight. Every right index list is the left list with each face's last two indices
        /// swapped.
        /// </summary>
        private void MakeMesh()
        {
            int Level;
            int i, j, k;
            Int16[] FIndex;
            int PV;

            if ((mPrims.LifeKind == clsALife.Kind.Swim) && (mEffect.boolTrueSoftwareVertex == false))
            {
                if (mPrims.SwimState.FinSwim == true)
                {
                    for (Level = PrimLevel; Level <= 4; Level++)
                    {
                        levVertexCnt[Level] = PFace[Level].Vpt.Length;
                        levFaceCnt[Level] = PFace[Level].F.Length / 3;
                        ModelVertexBufferL[Level] = new VertexBuffer(typeof(ALifeEffect.SwimWeight4),
                            levVertexCnt[Level], mEffect.Device, 0, VertexFormats.None, mEffect.PoolMode);
                        ModelIndexBufferL[Level] = new IndexBuffer(mEffect.Device, DXHelp.GetTypeSize(typeof(Int16)) * (levFaceCnt[Level] * 3), 
                            0, mEffect.PoolMode, true);
                        ALifeEffect.SwimWeight4[] VB = (ALifeEffect.SwimWeight4[])ModelVertexBufferL[Level].Lock(0, 0);
                        for (j = 0; j < levVertexCnt[Level]; j++)
                        {
                            PV = PFace[Level].Vpt[j];
                            // A suffix of -1 means no texture, and the coordinate fields are left
                            // as the buffer holds them.
                            if (PrimMat.Tex.Suffix != -1)
                            {
                                VB[j].Tu = TextureUV[PV].u;
                                VB[j].Tv = TextureUV[PV].v;
                            }
                            if (AlifeFinFlutter == true)
                            {
                                VB[j].Fw = FinWeight[PV];
                            }
                        }
                        ModelVertexBufferL[Level].Unlock();
                        ModelIndexBufferL[Level].SetData(PFace[Level].F, 0, 0);
                        if (PrimMirror == true)
                        {
                            ModelVertexBufferR[Level] = new VertexBuffer(typeof(ALifeEffect.SwimWeight4),
                                levVertexCnt[Level], mEffect.Device, 0, VertexFormats.None, mEffect.PoolMode);
                            VB = (ALifeEffect.SwimWeight4[])ModelVertexBufferR[Level].Lock(0, 0);
                            for (j = 0; j < levVertexCnt[Level]; j++)
                            {
                                PV = PFace[Level].Vpt[j];
                                if (PrimMat.Tex.Suffix != -1)
                                {
                                    VB[j].Tu = TextureUV[PV].u;
                                    VB[j].Tv = TextureUV[PV].v;
                                }
                                if (AlifeFinFlutter == true)
                                {
                                    VB[j].Fw = FinWeight[PV];
                                }
                            }
                            ModelVertexBufferR[Level].Unlock();
                            ModelIndexBufferR[Level] = new IndexBuffer(mEffect.Device, DXHelp.GetTypeSize(typeof(Int16)) * (levFaceCnt[Level] * 3),
                            0, mEffect.PoolMode, true);
                            FIndex = new Int16[levFaceCnt[Level] * 3];
                            for (k = 0; k < levFaceCnt[Level]; k++)
                            {
                                FIndex[k * 3] = PFace[Level].F[k * 3];
                                FIndex[k * 3 + 1] = PFace[Level].F[k * 3 + 2];
                                FIndex[k * 3 + 2] = PFace[Level].F[k * 3 + 1];
                            }
                            ModelIndexBufferR[Level].SetData(FIndex, 0, 0);
                        }
                    }
                }
                else
                {
                    for (Level = PrimLevel; Level <= 4; Level++)
                    {
                        levVertexCnt[Level] = PFace[Level].Vpt.Length;
                        levFaceCnt[Level] = PFace[Level].F.Length / 3;
                        ModelVertexBufferL[Level] = new VertexBuffer(typeof(ALifeEffect.SwimWeight2),
                            levVertexCnt[Level], mEffect.Device, 0, VertexFormats.None, mEffect.PoolMode);
                        ALifeEffect.SwimWeight2[] VB = (ALifeEffect.SwimWeight2[])ModelVertexBufferL[Level].Lock(0, 0);
                        for (j = 0; j < levVertexCnt[Level]; j++)
                        {
                            PV = PFace[Level].Vpt[j];
                            if (PrimMat.Tex.Suffix != -1)
                            {
                                VB[j].Tu = TextureUV[PV].u;
                                VB[j].Tv = TextureUV[PV].v;
                            }
                            if (AlifeFinFlutter == true)
                            {
                                VB[j].Fw = FinWeight[PV];
                            }
                        }
                        ModelVertexBufferL[Level].Unlock();
                        ModelIndexBufferL[Level] = new IndexBuffer(mEffect.Device, DXHelp.GetTypeSize(typeof(Int16)) * (levFaceCnt[Level] * 3),
                            0, mEffect.PoolMode, true);
                        ModelIndexBufferL[Level].SetData(PFace[Level].F, 0, 0);
                        if (PrimMirror == true)
                        {
                            ModelVertexBufferR[Level] = new VertexBuffer(typeof(ALifeEffect.SwimWeight2),
                                levVertexCnt[Level], mEffect.Device, 0, VertexFormats.None, mEffect.PoolMode);
                            VB = (ALifeEffect.SwimWeight2[])ModelVertexBufferR[Level].Lock(0, 0);
                            for (j = 0; j < levVertexCnt[Level]; j++)
                            {
                                PV = PFace[Level].Vpt[j];
                                if (PrimMat.Tex.Suffix != -1)
                                {
                                    VB[j].Tu = TextureUV[PV].u;
                                    VB[j].Tv = TextureUV[PV].v;
                                }
                                if (AlifeFinFlutter == true)
                                {
                                    VB[j].Fw = FinWeight[PV];
                                }
                            }
                            ModelVertexBufferR[Level].Unlock();
                            ModelIndexBufferR[Level] = new IndexBuffer(mEffect.Device, DXHelp.GetTypeSize(typeof(Int16)) * (levFaceCnt[Level] * 3),
                                0, mEffect.PoolMode, true);
                            FIndex = new Int16[levFaceCnt[Level] * 3];
                            for (k = 0; k < levFaceCnt[Level]; k++)
                            {
                                FIndex[k * 3] = PFace[Level].F[k * 3];
                                FIndex[k * 3 + 1] = PFace[Level].F[k * 3 + 2];
                                FIndex[k * 3 + 2] = PFace[Level].F[k * 3 + 1];
                            }
                            ModelIndexBufferR[Level].SetData(FIndex, 0, 0);
                        }

                    }
                }
            }
            else
            {
                for (Level = PrimLevel; Level <= 4; Level++)
                {
                    levVertexCnt[Level] = PFace[Level].Vpt.Length;
                    levFaceCnt[Level] = PFace[Level].F.Length / 3;
                    ModelVertexBufferL[Level] = new VertexBuffer(typeof(ALifeEffect.LifeBlend),
                        levVertexCnt[Level], mEffect.Device, 0, VertexFormats.None, mEffect.PoolMode);
                    if (PrimMat.Tex.Suffix != -1)
                    {
                        ALifeEffect.LifeBlend[] VB = (ALifeEffect.LifeBlend[])ModelVertexBufferL[Level].Lock(0, 0);
                        for (j = 0; j < levVertexCnt[Level]; j++)
                        {
                            PV = PFace[Level].Vpt[j];
                            VB[j].Tu = TextureUV[PV].u;
                            VB[j].Tv = TextureUV[PV].v;
                        }
                        ModelVertexBufferL[Level].Unlock();
                    }

                    ModelIndexBufferL[Level] = new IndexBuffer(mEffect.Device, DXHelp.GetTypeSize(typeof(Int16)) * (levFaceCnt[Level] * 3),
                        0, mEffect.PoolMode, true);
                    ModelIndexBufferL[Level].SetData(PFace[Level].F, 0, 0);
                    // Lady kinds get right buffers even without mirroring, because LadyRev draws
                    // and LadyDrawModel with a negative cmdRev use the right indices.
                    if ((PrimMirror == true) || (mPrims.LifeKind == clsALife.Kind.Lady))
                    {
                        ModelVertexBufferR[Level] = new VertexBuffer(typeof(ALifeEffect.LifeBlend),
                            levVertexCnt[Level], mEffect.Device, 0, VertexFormats.None, mEffect.PoolMode);
                        if (PrimMat.Tex.Suffix != -1)
                        {
                            ALifeEffect.LifeBlend[] VB = (ALifeEffect.LifeBlend[])ModelVertexBufferR[Level].Lock(0, 0);
                            for (j = 0; j < levVertexCnt[Level]; j++)
                            {
                                PV = PFace[Level].Vpt[j];
                                VB[j].Tu = TextureUV[PV].u;
                                VB[j].Tv = TextureUV[PV].v;
                            }
                            ModelVertexBufferR[Level].Unlock();
                        }
                        ModelIndexBufferR[Level] = new IndexBuffer(mEffect.Device, DXHelp.GetTypeSize(typeof(Int16)) * (levFaceCnt[Level] * 3),
                            0, mEffect.PoolMode, true);
                        // Face (a, b, c) becomes (a, c, b) for the mirrored side.
                        FIndex = new Int16[levFaceCnt[Level] * 3];
                        for (k = 0; k < levFaceCnt[Level]; k++)
                        {
                            FIndex[k * 3] = PFace[Level].F[k * 3];
                            FIndex[k * 3 + 1] = PFace[Level].F[k * 3 + 2];
                            FIndex[k * 3 + 2] = PFace[Level].F[k * 3 + 1];
                        }
                        ModelIndexBufferR[Level].SetData(FIndex, 0, 0);
                    }
                }
            }
            // Each shape gets a per-level buffer of positions and normals gathered through Vpt, so
            // stream slot j matches draw slot j in every stream.
            for (i = 0; i < aryVertex.Length; i++)
            {
                if (aryVertex[i].TextureUV == false)
                {
                    aryVertex[i].ModelVertexMorph = new VertexBuffer[5];
                    for (Level = PrimLevel; Level <= 4; Level++)
                    {
                        aryVertex[i].ModelVertexMorph[Level] = new VertexBuffer(typeof(VertexMorph),
                            levVertexCnt[Level], mEffect.Device, 0, VertexFormats.None, mEffect.PoolMode);
                        VertexMorph[] VB = (VertexMorph[])aryVertex[i].ModelVertexMorph[Level].Lock(0, 0);
                        for (j = 0; j < levVertexCnt[Level]; j++)
                        {
                            VB[j].v = aryVertex[i].V[PFace[Level].Vpt[j]];
                            VB[j].n = aryVertex[i].N[PFace[Level].Vpt[j]];
                        }
                        aryVertex[i].ModelVertexMorph[Level].Unlock();
                    }
                }
            }
        }
        /// <summary>
        /// Builds smooth normals from the PrimLevel face list: each face adds its unit normal to
        /// its three vertices, faces from mintChinkFaceCount on add only 0.2 of it, and the sums
        /// are normalized at the end. Higher levels share these normals because they index the same
        /// vertex arrays.
        /// </summary>
        private void ComputeNormals()
        {
            int VC1, VC2, VC3;
            int I, J;
            Vector3 V1, V2, N;
            Vector3 N0;

            for (I = 0; I < aryVertex.Length; I++)
            {
                if (aryVertex[I].TextureUV == false)
                {
                    for (J = 0; J < PFace[PrimLevel].F.Length / 3; J++)
                    {
                        VC1 = PFace[PrimLevel].Vpt[PFace[PrimLevel].F[J * 3]];
                        VC2 = PFace[PrimLevel].Vpt[PFace[PrimLevel].F[J * 3 + 1]];
                        VC3 = PFace[PrimLevel].Vpt[PFace[PrimLevel].F[J * 3 + 2]];
                        V1 = Vector3.Subtract(aryVertex[I].V[VC1], aryVertex[I].V[VC2]);
                        V2 = Vector3.Subtract(aryVertex[I].V[VC1], aryVertex[I].V[VC3]);
                        // With V1 = P1 − P2 and V2 = P1 − P3, the cross product order sets which
                        // side counts as outward for the stored winding.
                        N = Vector3.Cross(V2, V1);
                        N.Normalize();
                        if (J >= mintChinkFaceCount)
                        {
                            N.Scale(0.2f);
                        }
                        aryVertex[I].N[VC1].Add(N);
                        aryVertex[I].N[VC2].Add(N);
                        aryVertex[I].N[VC3].Add(N);
                    }
                    // For edited units, vertices on the seam plane Z = PVertexMax.Z appear in both
                    // halves. Summing their two normals and storing the sum in both makes the seam
                    // shade smoothly; the back copies at 2n and 3n get the same treatment. The
                    // seam test uses the first shape's Z for every shape.
                    if (mPrimUnitEdit == true)
                    {
                        for (J = 0; J < mVertexNum; J++)
                        {
                            if (aryVertex[0].V[J].Z == PVertexMax.Z)
                            {
                                N0 = Vector3.Add(aryVertex[I].N[J + mVertexNum], aryVertex[I].N[J]);
                                aryVertex[I].N[J] = N0;
                                aryVertex[I].N[J + mVertexNum] = N0;
                                if (PrimBoth == true)
                                {
                                    N0 = Vector3.Add(aryVertex[I].N[J + mVertexNum * 3], aryVertex[I].N[J + mVertexNum * 2]);
                                    aryVertex[I].N[J + mVertexNum * 2] = N0;
                                    aryVertex[I].N[J + mVertexNum * 3] = N0;
                                }
                            }
                        }
                    }
                    for (J = 0; J < aryVertex[I].N.Length; J++)
                    {
                        aryVertex[I].N[J].Normalize();
                    }
                }
            }
        }
        /// <summary>
        /// Adds a back side for a level. Each slot gets a twin pointing at the vertex's back copy,
        /// and each face gets a twin using those slots with reversed winding. With 10 slots, face
        /// (0,1,2) gains (10,12,11), and a slot for vertex 5 gains a twin for vertex 5 + offset.
        /// </summary>
        private void MakeBack(int PLevel)
        {
            int VC;
            int FC;
            int CC;

            if (PrimBoth == true)
            {
                VC = PFace[PLevel].Vpt.Length;
                CC = VC;
                VC = VC * 2;
                Array.Resize<Int16>(ref PFace[PLevel].Vpt, VC);

                int intDelta;

                // The back copies sit after all front vertices, 2n or n in, the same offset
                // MakeThick writes to.
                if ((mPrimUnit == true) || (mPrimUnitEdit == true))
                {
                    intDelta = mVertexNum * 2;
                }
                else
                {
                    intDelta = mVertexNum;
                }

                for (int I = 0; I < CC; I++)
                {
                    PFace[PLevel].Vpt[I + CC] = Convert.ToInt16(PFace[PLevel].Vpt[I] + intDelta);
                }

                FC = PFace[PLevel].F.Length / 3;
                Array.Resize<Int16>(ref PFace[PLevel].F, FC * 2 * 3);
                for (int I = 0; I < FC; I++)
                {
                    PFace[PLevel].F[(I + FC) * 3] = Convert.ToInt16(PFace[PLevel].F[I * 3] + CC);
                    PFace[PLevel].F[(I + FC) * 3 + 1] = Convert.ToInt16(PFace[PLevel].F[I * 3 + 2] + CC);
                    PFace[PLevel].F[(I + FC) * 3 + 2] = Convert.ToInt16(PFace[PLevel].F[I * 3 + 1] + CC);
                }
            }
        }

        /// <summary>
        /// Fills texture coordinates for every vertex of the full layout: the front half by
        /// projection, the unit half by projection or copy, and the back side the same way. Wide
        /// textures use half the U range and tall ones half the V range. A half-texel offset is
        /// added, for example 0.5/256 ≈ 0.00195 for a 256-wide texture. Flutter weights are then
        /// copied into the same layout.
        /// </summary>
        private void MakeTextureUV()
        {
            int VC, intRange, intTotalRange;
            Matrix mtxWay;

            mtxWay = Matrix.Identity;
            intRange = mVertexNum;
            if ((mPrimUnit == true) || (mPrimUnitEdit == true))
            {
                intRange = intRange * 2;
            }
            if (PrimBoth == true)
            {
                intRange = intRange * 2;
            }
            // One extra element, matching the spare TextureVertex slot.
            TextureUV = new UV[intRange + 1];
            intTotalRange = intRange;

            switch (PrimMat.Tex.Way)
            {
                case Planet.Lib.TextureWay.Side:
                    mtxWay = Matrix.RotationZ(-PrimMat.Tex.Angle);
                    break;
                case Planet.Lib.TextureWay.Up:
                    mtxWay = Matrix.RotationY(PrimMat.Tex.Angle);
                    break;
                case Planet.Lib.TextureWay.Front:
                    mtxWay = Matrix.RotationX(PrimMat.Tex.Angle);
                    break;
            }
            System.Drawing.Size Size = mPrims.TextureSize(PrimMat.Tex.Suffix);
            if (Size.Width == Size.Height)
            {
                mRatio = new System.Drawing.PointF(1, 1);
            }
            else if (Size.Width > Size.Height)
            {
                mRatio = new System.Drawing.PointF(0.5f, 1);
            }
            else
            {
                mRatio = new System.Drawing.PointF(1, 0.5f);
            }
            mHalfDot.X = 0.5f / Size.Width;
            mHalfDot.Y = 0.5f / Size.Height;
            mTexPoint = TexPoint[0];
            mTexRatio = TexRatio[0];
            // A zero angle skips the rotation and projects the source points directly.
            if (PrimMat.Tex.Angle == 0)
            {
                for (VC = 0; VC < mVertexNum; VC++)
                {
                    GetTexUV(ref TextureUV[VC].u, ref TextureUV[VC].v, TextureVertex[VC]);
                }
            }
            else
            {
                for (VC = 0; VC < mVertexNum; VC++)
                {
                    GetTexUV(ref TextureUV[VC].u, ref TextureUV[VC].v,
                        Vector3.TransformCoordinate(TextureVertex[VC], mtxWay));
                }
            }
            if ((mPrimUnit == true) ||
                (mPrimUnitEdit == true))
            {
                // Only edited units with back texturing project their second half with the back
                // parameters. Plain units reuse the front coordinates.
                if ((mPrimUnitEdit == true) && (PrimMat.Tex.Back == true))
                {
                    mTexPoint = TexPoint[1];
                    mTexRatio = TexRatio[1];
                    if (PrimMat.Tex.Angle == 0)
                    {
                        for (VC = 0; VC < mVertexNum; VC++)
                        {
                            GetTexUV(ref TextureUV[VC + mVertexNum].u, ref TextureUV[VC + mVertexNum].v, TextureVertex[VC]);

                        }
                    }
                    else
                    {
                        for (VC = 0; VC < mVertexNum; VC++)
                        {
                            GetTexUV(ref TextureUV[VC + mVertexNum].u, ref TextureUV[VC + mVertexNum].v,
                                Vector3.TransformCoordinate(TextureVertex[VC], mtxWay));
                        }
                    }
                }
                else
                {
                    for (VC = 0; VC < mVertexNum; VC++)
                    {
                        TextureUV[VC + mVertexNum] = TextureUV[VC];
                    }
                }
                intRange = mVertexNum * 2;
            }
            else
            {
                intRange = mVertexNum;
            }
            // The back side either gets its own projection with TexPoint[1] and TexRatio[1] or
            // copies every front coordinate across.
            if (PrimBoth == true)
            {
                if (PrimMat.Tex.Back == true)
                {
                    mTexPoint = TexPoint[1];
                    mTexRatio = TexRatio[1];
                    if (PrimMat.Tex.Angle == 0)
                    {
                        for (VC = 0; VC < mVertexNum; VC++)
                        {
                            GetTexUV(ref TextureUV[VC + intRange].u, ref TextureUV[VC + intRange].v, TextureVertex[VC]);
                        }
                    }
                    else
                    {
                        for (VC = 0; VC < mVertexNum; VC++)
                        {
                            GetTexUV(ref TextureUV[VC + intRange].u, ref TextureUV[VC + intRange].v,
                                Vector3.TransformCoordinate(TextureVertex[VC], mtxWay));
                        }
                    }
                    if ((mPrimUnit == true) || (mPrimUnitEdit == true))
                    {
                        for (VC = 0; VC < mVertexNum; VC++)
                        {
                            TextureUV[VC + mVertexNum + intRange] = TextureUV[VC + intRange];
                        }
                    }
                }
                else
                {
                    for (VC = 0; VC < intRange; VC++)
                    {
                        TextureUV[VC + intRange] = TextureUV[VC];
                    }
                }
            }
            // Flutter weights follow the same doubling as the vertices, so vertex i + n and i + 2n
            // read the weight of vertex i.
            if (AlifeFinFlutter == true)
            {
                Array.Resize<float>(ref FinWeight, intTotalRange + 1);

                if ((mPrimUnit == true) || (mPrimUnitEdit == true))
                {
                    for (VC = 0; VC < mVertexNum; VC++)
                    {
                        FinWeight[VC + mVertexNum] = FinWeight[VC];
                    }
                    intRange = mVertexNum * 2;
                }
                else
                {
                    intRange = mVertexNum;
                }
                if (PrimBoth == true)
                {
                    for (VC = 0; VC < intRange; VC++)
                    {
                        FinWeight[VC + intRange] = FinWeight[VC];
                    }
                }
            }
        }
        /// <summary>
        /// Projects a point onto the texture plane chosen by the texture direction. U comes from −X
        /// (−Z for Front), and V is flipped so that up on the model is up in the image. For Side
        /// with ratio 1, XScale 1, offset (0.5, 0.2), no aspect change or half texel, the point
        /// (−0.2, 0.3, 0) gives u 0.7 and v 0.5.
        /// </summary>
        private void GetTexUV(ref float sngX, ref float sngY, Vector3 Vct)
        {
            float Height;

            Height = 1 - (Vct.Y * mTexRatio + mTexPoint.Y);
            switch (PrimMat.Tex.Way)
            {
                case Planet.Lib.TextureWay.Side:
                    sngX = (-Vct.X * mTexRatio * PrimMat.Tex.XScale + mTexPoint.X) * mRatio.X + mHalfDot.X;
                    sngY = Height * mRatio.Y + mHalfDot.Y;
                    break;
                case Planet.Lib.TextureWay.Up:
                    sngX = (-Vct.X * mTexRatio * PrimMat.Tex.XScale + mTexPoint.X) * mRatio.X + mHalfDot.X;
                    sngY = (1 - (Vct.Z * mTexRatio + mTexPoint.Y)) * mRatio.Y + mHalfDot.Y;
                    break;
                case Planet.Lib.TextureWay.Front:
                    sngX = (-Vct.Z * mTexRatio * PrimMat.Tex.XScale + mTexPoint.X) * mRatio.X + mHalfDot.X;
                    sngY = Height * mRatio.Y + mHalfDot.Y;
                    break;
            }
        }
        /// <summary>
        /// Adds the mirrored half to a level's face list. Each slot gets a twin pointing at vertex
        /// + mVertexNum, except slots on the seam plane of plain units, which map to themselves so
        /// both halves share them. MirVertex records slot → twin, and mirrored faces reuse it with
        /// reversed winding. The slot table is grown to double, then trimmed to the slots actually
        /// used.
        /// </summary>
        private void MakeUnit(int PLevel)
        {
            int VC;
            int FC;
            int CC;
            Int16[] MirVertex;

            if ((mPrimUnit == true) || (mPrimUnitEdit == true))
            {
                VC = PFace[PLevel].Vpt.Length;
                MirVertex = new Int16[VC];
                CC = VC;
                VC = VC * 2;
                Array.Resize<Int16>(ref PFace[PLevel].Vpt, VC);
                for (int I = 0; I < VC / 2; I++)
                {
                    // Seam test on the first shape: a vertex exactly on Z = PVertexMax.Z is
                    // shared, but only when the unit is not edited.
                    if ((aryVertex[0].V[PFace[PLevel].Vpt[I]].Z == PVertexMax.Z) &&
                        (mPrimUnitEdit == false))
                    {
                        MirVertex[I] = Convert.ToInt16(I);
                    }
                    else
                    {
                        MirVertex[I] = Convert.ToInt16(CC);
                        PFace[PLevel].Vpt[CC] = Convert.ToInt16(PFace[PLevel].Vpt[I] + mVertexNum);
                        CC++;
                    }
                }
                VC = CC;
                Array.Resize<Int16>(ref PFace[PLevel].Vpt, VC);
                FC = PFace[PLevel].F.Length / 3;
                Array.Resize<Int16>(ref PFace[PLevel].F, FC * 2 * 3);
                for (int I = 0; I < FC; I++)
                {
                    PFace[PLevel].F[(I + FC) * 3] = MirVertex[PFace[PLevel].F[I * 3]];
                    PFace[PLevel].F[(I + FC) * 3 + 1] = MirVertex[PFace[PLevel].F[I * 3 + 2]];
                    PFace[PLevel].F[(I + FC) * 3 + 2] = MirVertex[PFace[PLevel].F[I * 3 + 1]];
                }
                // Derived kinds receive the slot-to-twin map to add faces closing the gap between
                // halves.
                ChinkCrack(PLevel, MirVertex);
            }
        }
        /// <summary>
        /// Called per level after MakeBack; does nothing here so that derived kinds can add
        /// thickness faces.
        /// </summary>
        protected virtual void ChinkThick(int PLevel)
        {
        }
        /// <summary>
        /// Adds the two triangles of the quad between edge VC0–VC1 and its copy offset by VCNum,
        /// then advances the face counter by 2. With VC0 3, VC1 4 and VCNum 10, it writes (3,13,14)
        /// and (3,14,4).
        /// </summary>
        protected void ThickFace(int VC0, int VC1, int VCNum, int PLevel, ref int intCount)
        {
            SelectFace(PLevel, intCount, Convert.ToInt16(VC0), Convert.ToInt16(VC0 + VCNum), Convert.ToInt16(VC1 + VCNum));
            SelectFace(PLevel, intCount + 1, Convert.ToInt16(VC0), Convert.ToInt16(VC1 + VCNum), Convert.ToInt16(VC1));
            intCount = intCount + 2;
        }
        protected virtual void ChinkCrack(int PLevel, Int16[] MirVertex)
        {
        }
        /// <summary>
        /// Closes the gap along edge VC0–VC1 between a slot and its mirrored twin. Two separate
        /// twins need a quad (two faces), one needs a single triangle, and two shared seam slots
        /// need none. With boolSetFace false only the counter moves, giving the face count a pass
        /// would add. VC1 takes VC0 at the end so repeated calls walk along a chain of edges.
        /// </summary>
        protected void CrackFace(int VC0, ref int VC1, int PLevel, Int16[] MirVertex, ref int intCount, bool boolSetFace)
        {
            if ((MirVertex[VC0] != VC0) && (MirVertex[VC1] != VC1))
            {
                if (boolSetFace == true)
                {
                    SelectFace(PLevel, intCount, Convert.ToInt16(VC0), MirVertex[VC1], MirVertex[VC0]);
                    SelectFace(PLevel, intCount + 1, Convert.ToInt16(VC0), Convert.ToInt16(VC1), MirVertex[VC1]);
                }
                intCount = intCount + 2;
            }
            else if (MirVertex[VC0] != VC0)
            {
                if (boolSetFace == true)
                {
                    SelectFace(PLevel, intCount, Convert.ToInt16(VC0), Convert.ToInt16(VC1), MirVertex[VC0]);
                }
                intCount = intCount + 1;
            }
            else if (MirVertex[VC1] != VC1)
            {
                if (boolSetFace == true)
                {
                    SelectFace(PLevel, intCount, Convert.ToInt16(VC0), Convert.ToInt16(VC1), MirVertex[VC1]);
                }
                intCount = intCount + 1;
            }
            VC1 = VC0;
        }
        /// <summary>
        /// Builds projection source points from the first shape. Normal mode copies positions. The
        /// Wide modes spread points about the bounding-box center by depth. Angle mode wraps X
        /// around the Y axis using the angle atan2(x, z).
        /// </summary>
        private void MakeTextureVertex()
        {
            int VC;
            float sngCntX;
            float sngCntY;
            float sngRatioX;
            float sngRatioY;
            float sngLength;
            float sngZRange;
            float sngZadj;
            float sngYadj;
            float sngPer;

            TextureVertex = new Vector3[mVertexNum + 1];
            switch (PrimMat.Tex.Mode)
            {
                case Planet.Lib.TextureMode.Normal:
                    for (VC = 0; VC < mVertexNum; VC++)
                    {
                        TextureVertex[VC] = aryVertex[0].V[VC];
                    }
                    break;
                case Planet.Lib.TextureMode.Wide:
                case Planet.Lib.TextureMode.WideH:
                    sngCntX = (PVertexMin.X + PVertexMax.X) / 2;
                    sngCntY = (PVertexMin.Y + PVertexMax.Y) / 2;
                    sngRatioX = PVertexMax.X - PVertexMin.X;
                    sngRatioY = PVertexMax.Y - PVertexMin.Y;
                    sngLength = sngRatioX + sngRatioY;
                    sngRatioX = sngRatioX / sngLength;
                    sngRatioY = sngRatioY / sngLength;
                    sngZRange = PVertexMax.Z - PVertexMin.Z;
                    // A floor on the depth range keeps the depth fraction finite for flat parts.
                    if (sngZRange < 0.0025f)
                    {
                        sngZRange = 0.0025f;
                    }
                    for (VC = 0; VC < mVertexNum; VC++)
                    {
                        sngPer = (aryVertex[0].V[VC].Z - PVertexMin.Z) / sngZRange;
                        sngYadj = aryVertex[0].V[VC].X - sngCntX;
                        sngZadj = aryVertex[0].V[VC].Y - sngCntY;
                        if (PrimMat.Tex.Mode == Planet.Lib.TextureMode.WideH)
                        {
                            sngYadj = sngYadj * sngRatioY;
                        }
                        else
                        {
                            sngYadj = sngYadj * sngRatioY * sngPer;
                        }
                        sngZadj = sngZadj * sngRatioX * sngPer;

                        // Positions shrink to 0.75 about the center and then spread by the
                        // depth-scaled offset. With X from −1 to 1 and Y from 0 to 1, a vertex at
                        // X 0.5 at full depth maps to 0.375 + 0.125 = 0.5.
                        TextureVertex[VC].X = (aryVertex[0].V[VC].X - sngCntX) * conHalfSize * 2 * 0.75f + sngCntX +
                            sngYadj * 0.75f;
                        TextureVertex[VC].Y = (aryVertex[0].V[VC].Y - sngCntY) * conHalfSize * 2 * 0.75f + sngCntY +
                            sngZadj * 0.75f;
                        TextureVertex[VC].Z = aryVertex[0].V[VC].Z;
                    }
                    break;
                case Planet.Lib.TextureMode.Angle:
                    sngRatioX = (PVertexMax.X - PVertexMin.X) * 0.8f;
                    for (VC = 0; VC < mVertexNum; VC++)
                    {
                        // The width factor is 0.8 of the X extent, so a full turn of the angle
                        // spans several widths.
                        TextureVertex[VC].X = Convert.ToSingle(Math.Atan2(aryVertex[0].V[VC].X,
                            aryVertex[0].V[VC].Z) * sngRatioX);
                        TextureVertex[VC].Y = aryVertex[0].V[VC].Y;
                        TextureVertex[VC].Z = aryVertex[0].V[VC].Z;
                    }
                    break;
            }
        }
        /// <summary>
        /// Resizes a shape to the full vertex layout. Edited units get their seam vertices copied
        /// into the second half so both halves match exactly. Plain units get the second half
        /// reflected across Z = PVertexMax.Z: with max 0.5, z 0.2 becomes 0.8. The back-side part
        /// is filled later by MakeThick.
        /// </summary>
        private void MakeVertex(ref lifVertex LVertex)
        {
            int intRange;

            intRange = mVertexNum;
            if ((mPrimUnit == true) || (mPrimUnitEdit == true))
            {
                intRange = intRange * 2;
            }
            if (PrimBoth == true)
            {
                intRange = intRange * 2;
            }
            Array.Resize<Vector3>(ref LVertex.V, intRange);
            Array.Resize<Vector3>(ref LVertex.N, intRange);

            if (mPrimUnitEdit == true)
            {
                for (int I = 0; I < mVertexNum; I++)
                {
                    if (aryVertex[0].V[I].Z == PVertexMax.Z)
                    {
                        LVertex.V[I + mVertexNum] = LVertex.V[I];
                    }
                }
            }
            else if (mPrimUnit == true)
            {
                for (int I = 0; I < mVertexNum; I++)
                {
                    LVertex.V[I + mVertexNum].X = LVertex.V[I].X;
                    LVertex.V[I + mVertexNum].Y = LVertex.V[I].Y;
                    LVertex.V[I + mVertexNum].Z = PVertexMax.Z - (LVertex.V[I].Z - PVertexMax.Z);
                }
            }
        }
        /// <summary>
        /// Virtual so a derived kind can replace it; by default the back copy takes the front
        /// positions unchanged.
        /// </summary>
        protected virtual void MakeThick(lifVertex LVertex)
        {
            int intRange;

            if (PrimBoth == true)
            {
                intRange = mVertexNum;
                if ((mPrimUnit == true) || (mPrimUnitEdit == true))
                {
                    intRange = intRange * 2;
                }
                for (int I = 0; I < intRange; I++)
                {
                    LVertex.V[I + intRange] = LVertex.V[I];
                }
            }

        }
        /// <summary>
        /// Stretches the swim weights to the full vertex layout the same way MakeVertex stretches
        /// positions: seam weights are copied for edited units and everything is copied for the
        /// back side. It then writes them into every level's hardware buffer through Vpt. It is
        /// reached only through ComputeWeight, so the buffers have the swim layouts MakeMesh built.
        /// </summary>
        private void MakeWeight()
        {
            int intRange;

            intRange = mVertexNum;
            if ((mPrimUnit == true) || (mPrimUnitEdit == true))
            {
                intRange = intRange * 2;
            }
            if (PrimBoth == true)
            {
                intRange = intRange * 2;
            }
            Array.Resize<float>(ref weight0, intRange);
            Array.Resize<float>(ref weight1, intRange);
            Array.Resize<float>(ref weight2, intRange);
            Array.Resize<ALifeEffect.weightIndex>(ref matrixIndices, intRange);
            if (mPrimUnitEdit == true)
            {
                for (int I = 0; I < mVertexNum; I++)
                {
                    if (aryVertex[0].V[I].Z == PVertexMax.Z)
                    {
                        weight0[I + mVertexNum] = weight0[I];
                        weight1[I + mVertexNum] = weight1[I];
                        weight2[I + mVertexNum] = weight2[I];
                        matrixIndices[I + mVertexNum] = matrixIndices[I];
                    }
                }
            }
            if (PrimBoth == true)
            {
                intRange = mVertexNum;
                if ((mPrimUnit == true) || (mPrimUnitEdit == true))
                {
                    intRange = intRange * 2;
                }
                for (int I = 0; I < intRange; I++)
                {
                    weight0[I + intRange] = weight0[I];
                    weight1[I + intRange] = weight1[I];
                    weight2[I + intRange] = weight2[I];
                    matrixIndices[I + intRange] = matrixIndices[I];
                }
            }

            if (mEffect.boolTrueSoftwareVertex == false)
            {
                if (mPrims.SwimState.FinSwim == true)
                {
                    for (int Level = PrimLevel; Level <= 4; Level++)
                    {
                        ALifeEffect.SwimWeight4[] VB = (ALifeEffect.SwimWeight4[])ModelVertexBufferL[Level].Lock(0, 0);

                        for (int j = 0; j < levVertexCnt[Level]; j++)
                        {
                            VB[j].weight0 = weight0[PFace[Level].Vpt[j]];
                            VB[j].weight1 = weight1[PFace[Level].Vpt[j]];
                            VB[j].weight2 = weight2[PFace[Level].Vpt[j]];
                            VB[j].weight = matrixIndices[PFace[Level].Vpt[j]];
                        }
                        ModelVertexBufferL[Level].Unlock();
                    }
                    if (PrimMirror == true)
                    {
                        for (int Level = PrimLevel; Level <= 4; Level++)
                        {
                            ALifeEffect.SwimWeight4[] VB = (ALifeEffect.SwimWeight4[])ModelVertexBufferR[Level].Lock(0, 0);

                            for (int j = 0; j < levVertexCnt[Level]; j++)
                            {
                                VB[j].weight0 = weight0[PFace[Level].Vpt[j]];
                                VB[j].weight1 = weight1[PFace[Level].Vpt[j]];
                                VB[j].weight2 = weight2[PFace[Level].Vpt[j]];
                                VB[j].weight = matrixIndices[PFace[Level].Vpt[j]];
                            }
                            ModelVertexBufferR[Level].Unlock();
                        }
                    }
                }
                else
                {
                    for (int Level = PrimLevel; Level <= 4; Level++)
                    {
                        ALifeEffect.SwimWeight2[] VB = (ALifeEffect.SwimWeight2[])ModelVertexBufferL[Level].Lock(0, 0);

                        for (int j = 0; j < levVertexCnt[Level]; j++)
                        {
                            VB[j].weight0 = weight0[PFace[Level].Vpt[j]];
                            VB[j].weight = matrixIndices[PFace[Level].Vpt[j]];
                        }
                        ModelVertexBufferL[Level].Unlock();
                    }
                    if (PrimMirror == true)
                    {
                        for (int Level = PrimLevel; Level <= 4; Level++)
                        {
                            ALifeEffect.SwimWeight2[] VB = (ALifeEffect.SwimWeight2[])ModelVertexBufferR[Level].Lock(0, 0);

                            for (int j = 0; j < levVertexCnt[Level]; j++)
                            {
                                VB[j].weight0 = weight0[PFace[Level].Vpt[j]];
                                VB[j].weight = matrixIndices[PFace[Level].Vpt[j]];
                            }
                            ModelVertexBufferR[Level].Unlock();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Counts the shape entries, excluding projection carriers. A count of 1 marks a static
        /// part in AnimationMorph, AnimationParent and LadyModelVertex.
        /// </summary>
        private int aryCountAnimation
        {
            get
            {
                int rc;

                rc = 0;
                for (int i = 0; i < aryVertex.Length; i++)
                {
                    if (aryVertex[i].TextureUV == false)
                    {
                        rc += 1;
                    }
                }
                return rc;
            }
        }

        /// <summary>
        /// Buffers below PrimLevel, right buffers of unmirrored non-Lady parts and morph buffers of
        /// carrier entries were never created, hence the null checks.
        /// </summary>
        private void Dispose()
        {
            for (int I = 0; I <= 4; I++)
            {
                if (ModelIndexBufferL[I] != null)
                {
                    ModelIndexBufferL[I].Dispose();
                }
                if (ModelIndexBufferR[I] != null)
                {
                    ModelIndexBufferR[I].Dispose();
                }
                if (ModelVertexBufferL[I] != null)
                {
                    ModelVertexBufferL[I].Dispose();
                }
                if (ModelVertexBufferR[I] != null)
                {
                    ModelVertexBufferR[I].Dispose();
                }
            }
            for (int I = 0; I < aryVertex.Length; I++)
            {
                if (aryVertex[I].ModelVertexMorph != null)
                {
                    for (int J = 0; J <= 4; J++)
                    {
                        if (aryVertex[I].ModelVertexMorph[J] != null)
                        {
                            aryVertex[I].ModelVertexMorph[J].Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the part as a VRML IndexedFaceSet, plus a second shape for the mirrored side. DEF
        /// names built from TreeKey let the mirror reuse the appearance and texture coordinates
        /// through USE. cmdRev 1 flips which side gets reversed winding. Each side writes either
        /// explicit normals or a crease angle.
        /// </summary>
        internal void VRMLSave(int LifeIndex, int cmdRev, StreamWriter sw, Lib.Perspective VRMLPerspective, bool VRMLNormal, 
            float VRMLCreaseAngle, string VRMLTextureName, List<string> useSuffix, string VRMLTexKind)
        {
            Vector3[] gvctNormal;

            sw.WriteLine(" Shape {");
            VRMLSaveAppearance(sw, VRMLTextureName, useSuffix, VRMLTexKind);
            sw.WriteLine(" geometry IndexedFaceSet {");
            sw.WriteLine(" coord DEF LVT" + TreeKey.ToString() + " Coordinate {");
            sw.WriteLine(" point [");
            // Fills gvctNormal as a by-product, in the same slot order as the points, for the
            // normal block below.
            VRMLSaveVertex(LifeIndex, sw, VRMLPerspective, true, VRMLNormal, out gvctNormal);
            sw.WriteLine(" ]");
            sw.WriteLine(" }");
            sw.WriteLine(" coordIndex [");
            if (cmdRev == 1)
            {
                VRMLSaveFace(LifeIndex, sw, true);
            }
            else
            {
                VRMLSaveFace(LifeIndex, sw, false);
            }
            sw.WriteLine(" ]");
            if (PrimMat.TexUse == true)
            {
                sw.WriteLine(" texCoord DEF TEX" + TreeKey.ToString() + " TextureCoordinate {");
                sw.WriteLine(" point [");
                // Texture coordinates follow the left side's current level.
                VRMLSaveTex(sw, LifeBuffer[LifeIndex].PrimLevelL);
                sw.WriteLine(" ]");
                sw.WriteLine(" }");
            }
            if (VRMLNormal == true)
            {
                sw.WriteLine(" normal DEF LNL" + TreeKey.ToString() + " Normal {");
                sw.WriteLine(" vector [");
                VRMLSaveNormal(sw, VRMLPerspective, gvctNormal);
                sw.WriteLine(" ]");
                sw.WriteLine(" }");
            }
            else
            {
                sw.WriteLine(" creaseAngle " + VRMLCreaseAngle.ToString("G7"));
            }
            sw.WriteLine(" }");
            sw.WriteLine(" }");

            if (PrimMirror == true)
            {
                sw.WriteLine(" Shape {");
                sw.WriteLine(" appearance USE APP" + TreeKey.ToString());
                sw.WriteLine(" geometry IndexedFaceSet {");
                sw.WriteLine(" coord DEF RVT" + TreeKey.ToString() + " Coordinate {");
                sw.WriteLine(" point [");
                VRMLSaveVertex(LifeIndex, sw, VRMLPerspective, false, VRMLNormal, out gvctNormal);
                sw.WriteLine(" ]");
                sw.WriteLine(" }");
                sw.WriteLine(" coordIndex [");
                if (cmdRev == 1)
                {
                    VRMLSaveFace(LifeIndex, sw, false);
                }
                else
                {
                    VRMLSaveFace(LifeIndex, sw, true);
                }
                sw.WriteLine(" ]");
                if (PrimMat.TexUse == true)
                {
                    sw.WriteLine(" texCoord USE TEX" + TreeKey.ToString());
                }
                if (VRMLNormal == true)
                {
                    sw.WriteLine(" normal DEF RNL" + TreeKey.ToString() + " Normal {");
                    sw.WriteLine(" vector [");
                    VRMLSaveNormal(sw, VRMLPerspective, gvctNormal);
                    sw.WriteLine(" ]");
                    sw.WriteLine(" }");
                }
                else
                {
                    sw.WriteLine(" creaseAngle " + VRMLCreaseAngle.ToString("G7"));
                }
                sw.WriteLine(" }");
                sw.WriteLine(" }");
            }


        }
        /// <summary>
        /// Writes the material, emitting optional fields only when they differ from the VRML97
        /// defaults: black emissive and specular, transparency 0, ambientIntensity and shininess
        /// 0.2. Colors become 0-to-1 values, with 255 giving 1. Textured parts use white diffuse
        /// and an image URL built from name, suffix entry and extension.
        /// </summary>
        private void VRMLSaveAppearance(StreamWriter sw, string VRMLTextureName, List<string> useSuffix, string VRMLTexKind)
        {
            if (PrimMat.TexUse == true)
            {
                sw.WriteLine(" appearance DEF APP" + TreeKey.ToString() + " Appearance {");
                sw.WriteLine(" material Material {");
                sw.WriteLine(" diffuseColor 1 1 1");
                if (PrimMat.Emissive.ToArgb() != System.Drawing.Color.Black.ToArgb())
                {
                    sw.WriteLine(" emissiveColor " + (PrimMat.Emissive.R / 255f).ToString("G7") + " " +
                        (PrimMat.Emissive.G / 255f).ToString("G7") + " " + (PrimMat.Emissive.B / 255f).ToString("G7"));
                }
                if (PrimMat.Transparency != 0)
                {
                    sw.WriteLine(" transparency " + PrimMat.Transparency.ToString("G7"));
                }
                if (Math.Abs(PrimMat.Ambient - 0.2) > 0.000001)
                {
                    sw.WriteLine(" ambientIntensity " + PrimMat.Ambient.ToString("G7"));
                }
                if (PrimMat.Specular.ToArgb() != System.Drawing.Color.Black.ToArgb())
                {
                    sw.WriteLine(" specularColor " + (PrimMat.Specular.R / 255f).ToString("G7") + " " +
                        (PrimMat.Specular.G / 255f).ToString("G7") + " " + (PrimMat.Specular.B / 255f).ToString("G7"));
                }
                if (Math.Abs(PrimMat.Shininess - 0.2) > 0.000001)
                {
                    sw.WriteLine(" shininess " + PrimMat.Shininess.ToString("G7"));
                }
                sw.WriteLine(" }");
                sw.WriteLine(" texture ImageTexture {");
                sw.WriteLine(" url \"" + VRMLTextureName + useSuffix[PrimMat.Tex.Suffix] + "." + VRMLTexKind + "\"");
                sw.WriteLine(" }");
                sw.WriteLine(" }");
            }
            else
            {
                sw.WriteLine(" appearance DEF APP" + TreeKey.ToString() + " Appearance {");
                sw.WriteLine(" material Material {");
                sw.WriteLine(" diffuseColor " + (PrimMat.Diffuse.R / 255f).ToString("G7") + " " +
                    (PrimMat.Diffuse.G / 255f).ToString("G7") + " " + (PrimMat.Diffuse.B / 255f).ToString("G7"));
                if (PrimMat.Emissive.ToArgb() != System.Drawing.Color.Black.ToArgb())
                {
                    sw.WriteLine(" emissiveColor " + (PrimMat.Emissive.R / 255f).ToString("G7") + " " +
                        (PrimMat.Emissive.G / 255f).ToString("G7") + " " + (PrimMat.Emissive.B / 255f).ToString("G7"));
                }
                if (PrimMat.Transparency != 0)
                {
                    sw.WriteLine(" transparency " + PrimMat.Transparency.ToString("G7"));
                }
                if (Math.Abs(PrimMat.Ambient - 0.2) > 0.000001)
                {
                    sw.WriteLine(" ambientIntensity " + PrimMat.Ambient.ToString("G7"));
                }
                if (PrimMat.Specular.ToArgb() != System.Drawing.Color.Black.ToArgb())
                {
                    sw.WriteLine(" specularColor " + (PrimMat.Specular.R / 255f).ToString("G7") + " " +
                        (PrimMat.Specular.G / 255f).ToString("G7") + " " + (PrimMat.Specular.B / 255f).ToString("G7"));
                }
                if (Math.Abs(PrimMat.Shininess - 0.2) > 0.000001)
                {
                    sw.WriteLine(" shininess " + PrimMat.Shininess.ToString("G7"));
                }
                sw.WriteLine(" }");
                sw.WriteLine(" }");
            }
        }
        /// <summary>
        /// Writes one point per draw slot of the side's current level. Each point is the morphed
        /// vertex moved into output space according to the kind: the part frame, skinned bone
        /// frames, or the frame times the effect's World. The right side uses the Z-reflected frame
        /// as Draw does. The XZY setting outputs (−X, Z, Y) and nudges each point 0.00001 along its
        /// normal.
        /// </summary>
        public void VRMLSaveVertex(int LifeIndex, StreamWriter sw, Lib.Perspective VRMLPerspective, bool boolLeft,
            bool VRMLNormal, out Vector3[] Normal)
        {
            Vector3 V0, N0;
            Matrix Frame;
            Matrix[] FrameArr = new Matrix[0];

            if (boolLeft == true)
            {
                // Each bone matrix is premultiplied by the part frame, so skinning yields points
                // already in the creature's space.
                if (mPrims.LifeKind == clsALife.Kind.Swim)
                {
                    FrameArr = new Matrix[mPrims.LifeSwim(LifeIndex).SwimMatrix.Length];
                    for (int i = 0; i < mPrims.LifeSwim(LifeIndex).SwimMatrix.Length; i++)
                    {
                        FrameArr[i] = Matrix.Multiply(LifeBuffer[LifeIndex].mtxFrameL,
                            mPrims.LifeSwim(LifeIndex).SwimMatrix[i]);
                    }
                }
                if (VRMLNormal == true)
                {
                    Normal = new Vector3[levVertexCnt[LifeBuffer[LifeIndex].PrimLevelL]];
                }
                else
                {
                    Normal = new Vector3[0];
                }
                for (int j = 0; j < levVertexCnt[LifeBuffer[LifeIndex].PrimLevelL]; j++)
                {
                    MorphModel(LifeIndex, out V0, out N0, LifeBuffer[LifeIndex].PrimLevelL, j, LifeBuffer[LifeIndex].MorphWeightL1,
                        LifeBuffer[LifeIndex].MorphVtxL0, LifeBuffer[LifeIndex].MorphVtxL1);
                    switch (mPrims.LifeKind)
                    {
                        case clsALife.Kind.Simple:
                        case clsALife.Kind.Insect:
                            V0 = Vector3.TransformCoordinate(V0, LifeBuffer[LifeIndex].mtxFrameL);
                            break;
                        case clsALife.Kind.Swim:
                            VRMLSaveSwim(ref V0, ref N0, PFace[LifeBuffer[LifeIndex].PrimLevelL].Vpt[j], FrameArr);
                            break;
                        case clsALife.Kind.Lady:
                            V0 = Vector3.TransformCoordinate(V0, LifeBuffer[LifeIndex].mtxFrameL * mEffect.World);
                            break;
                    }
                    if (VRMLPerspective == Lib.Perspective.XZY)
                    {
                        V0 = Vector3.Add(V0, Vector3.Scale(N0 , 0.00001f));
                        sw.WriteLine(" " + (-V0.X).ToString("G7") + " " + V0.Z.ToString("G7") + " " + V0.Y.ToString("G7") + " ,");
                    }
                    else
                    {
                        sw.WriteLine(" " + V0.X.ToString("G7") + " " + V0.Y.ToString("G7") + " " + V0.Z.ToString("G7") + " ,");
                    }
                    if (VRMLNormal == true)
                    {
                        Normal[j] = N0;
                    }
                }
            }
            else
            {
                Frame = LifeBuffer[LifeIndex].mtxFrameR;
                Frame.M31 = -Frame.M31;
                Frame.M32 = -Frame.M32;
                Frame.M33 = -Frame.M33;
                if (mPrims.LifeKind == clsALife.Kind.Swim)
                {
                    FrameArr = new Matrix[mPrims.LifeSwim(LifeIndex).SwimMatrix.Length];
                    for (int i = 0; i < mPrims.LifeSwim(LifeIndex).SwimMatrix.Length; i++)
                    {
                        FrameArr[i] = Matrix.Multiply(Frame,
                            mPrims.LifeSwim(LifeIndex).SwimMatrix[i]);
                    }
                }
                if (VRMLNormal == true)
                {
                    Normal = new Vector3[levVertexCnt[LifeBuffer[LifeIndex].PrimLevelR]];
                }
                else
                {
                    Normal = new Vector3[0];
                }
                for (int j = 0; j < levVertexCnt[LifeBuffer[LifeIndex].PrimLevelR]; j++)
                {
                    MorphModel(LifeIndex, out V0, out N0, LifeBuffer[LifeIndex].PrimLevelR, j, LifeBuffer[LifeIndex].MorphWeightR1,
                        LifeBuffer[LifeIndex].MorphVtxR0, LifeBuffer[LifeIndex].MorphVtxR1);
                    switch (mPrims.LifeKind)
                    {
                        case clsALife.Kind.Simple:
                        case clsALife.Kind.Insect:
                            V0 = Vector3.TransformCoordinate(V0, Frame);
                            break;
                        case clsALife.Kind.Swim:
                            VRMLSaveSwim(ref V0, ref N0, PFace[LifeBuffer[LifeIndex].PrimLevelR].Vpt[j], FrameArr);
                            break;
                        case clsALife.Kind.Lady:
                            V0 = Vector3.TransformCoordinate(V0, Frame * mEffect.World);
                            break;
                    }
                    if (VRMLPerspective == Lib.Perspective.XZY)
                    {
                        V0 = Vector3.Add(V0, Vector3.Scale(N0, 0.00001f));
                        sw.WriteLine(" " + (-V0.X).ToString("G7") + " " + V0.Z.ToString("G7") + " " + V0.Y.ToString("G7") + " ,");
                    }
                    else
                    {
                        sw.WriteLine(" " + V0.X.ToString("G7") + " " + V0.Y.ToString("G7") + " " + V0.Z.ToString("G7") + " ,");
                    }
                    if (VRMLNormal == true)
                    {
                        Normal[j] =  N0;
                    }
                }
            }
        }
        /// <summary>
        /// Skins a point with the same weights and implicit last weight as SwimSoftwareVertex,
        /// using the given matrices. It then adds 0.5 to X to undo the shift ComputeWeight used.
        /// The normal is left unnormalized.
        /// </summary>
        private void VRMLSaveSwim(ref Vector3 V0, ref Vector3 N0, int Vpt, Matrix[] WorldMatrixArray)
        {
            float TotalWeight = 0;
            Vector3 vct, nor;

            if (mPrims.SwimState.FinSwim == true)
            {
                TotalWeight += weight0[Vpt];
                vct = Vector3.Scale(Vector3.TransformCoordinate(V0, WorldMatrixArray[matrixIndices[Vpt].Index0]), weight0[Vpt]);
                nor = Vector3.Scale(Vector3.TransformNormal(N0, WorldMatrixArray[matrixIndices[Vpt].Index0]), weight0[Vpt]);

                TotalWeight += weight1[Vpt];
                vct.Add(Vector3.Scale(Vector3.TransformCoordinate(V0, WorldMatrixArray[matrixIndices[Vpt].Index1]), weight1[Vpt]));
                nor.Add(Vector3.Scale(Vector3.TransformNormal(N0, WorldMatrixArray[matrixIndices[Vpt].Index1]), weight1[Vpt]));

                TotalWeight += weight2[Vpt];
                vct.Add(Vector3.Scale(Vector3.TransformCoordinate(V0, WorldMatrixArray[matrixIndices[Vpt].Index2]), weight2[Vpt]));
                nor.Add(Vector3.Scale(Vector3.TransformNormal(N0, WorldMatrixArray[matrixIndices[Vpt].Index2]), weight2[Vpt]));

                TotalWeight = 1 - TotalWeight;
                vct.Add(Vector3.Scale(Vector3.TransformCoordinate(V0, WorldMatrixArray[matrixIndices[Vpt].Index3]), TotalWeight));
                nor.Add(Vector3.Scale(Vector3.TransformNormal(N0, WorldMatrixArray[matrixIndices[Vpt].Index3]), TotalWeight));
            }
            else
            {
                TotalWeight += weight0[Vpt];
                vct = Vector3.Scale(Vector3.TransformCoordinate(V0, WorldMatrixArray[matrixIndices[Vpt].Index0]), weight0[Vpt]);
                nor = Vector3.Scale(Vector3.TransformNormal(N0, WorldMatrixArray[matrixIndices[Vpt].Index0]), weight0[Vpt]);
                TotalWeight = 1 - TotalWeight;
                vct.Add(Vector3.Scale(Vector3.TransformCoordinate(V0, WorldMatrixArray[matrixIndices[Vpt].Index1]), TotalWeight));
                nor.Add(Vector3.Scale(Vector3.TransformNormal(N0, WorldMatrixArray[matrixIndices[Vpt].Index1]), TotalWeight));
            }
            V0 = new Vector3(vct.X + conHalfSize, vct.Y, vct.Z);
            N0 = nor;
        }
        /// <summary>
        /// Writes slot indices matching VRMLSaveVertex's point order, each face closed by -1. The
        /// left side swaps the second and third index; the right side keeps the stored order.
        /// </summary>
        private void VRMLSaveFace(int LifeIndex, StreamWriter sw, bool boolLeft)
        {
            if (boolLeft == true)
            {
                for (int i = 0; i < levFaceCnt[LifeBuffer[LifeIndex].PrimLevelL]; i++)
                {
                    sw.WriteLine(" " + PFace[LifeBuffer[LifeIndex].PrimLevelL].F[i * 3].ToString() + " " +
                        PFace[LifeBuffer[LifeIndex].PrimLevelL].F[i * 3 + 2].ToString() + " " +
                        PFace[LifeBuffer[LifeIndex].PrimLevelL].F[i * 3 + 1].ToString() + " -1");
                }
            }
            else
            {
                for (int i = 0; i < levFaceCnt[LifeBuffer[LifeIndex].PrimLevelR]; i++)
                {
                    sw.WriteLine(" " + PFace[LifeBuffer[LifeIndex].PrimLevelR].F[i * 3].ToString() + " " +
                        PFace[LifeBuffer[LifeIndex].PrimLevelR].F[i * 3 + 1].ToString() + " " +
                        PFace[LifeBuffer[LifeIndex].PrimLevelR].F[i * 3 + 2].ToString() + " -1");
                }
            }
        }
        /// <summary>
        /// V is flipped because VRML's texture origin is the bottom-left corner, while these
        /// coordinates start at the top.
        /// </summary>
        private void VRMLSaveTex(StreamWriter sw, int PrimLevel)
        {
            int PV;
            for (int i = 0; i < levVertexCnt[PrimLevel]; i++)
            {
                PV = PFace[PrimLevel].Vpt[i];
                sw.WriteLine(" " + TextureUV[PV].u.ToString("G7") + " " + (1 - TextureUV[PV].v).ToString("G7") + " ,");
            }
        }
        public void VRMLSaveNormal(StreamWriter sw, Lib.Perspective VRMLPerspective, Vector3[] Normal)
        {
            for (int i = 0; i < Normal.Length; i++)
            {
                if (VRMLPerspective == Lib.Perspective.XZY)
                {
                    sw.WriteLine(" " + (-Normal[i].X).ToString("G7") + " " + Normal[i].Z.ToString("G7") + " " + Normal[i].Y.ToString("G7") + " ,");
                }
                else
                {
                    sw.WriteLine(" " + Normal[i].X.ToString("G7") + " " + Normal[i].Y.ToString("G7") + " " + Normal[i].Z.ToString("G7") + " ,");
                }
            }
        }
        /// <summary>
        /// Draws one level from an external vertex buffer. The byte offset is the start slot
        /// LadyModelVertex recorded for that level, times 36. A negative cmdRev selects the
        /// reversed-winding indices.
        /// </summary>
        public void LadyDrawModel(ladyGraphicsPanel.ModelCommand cmd, ladyGraphicsPanel.DrawCommand DrawCmd, int Level, int cmdRev)
        {
            mEffect.Device.SetStreamSource(0, DrawCmd.Vertex, cmd.VertexIndex[Level] * 36);
            if (cmdRev >= 0)
            {
                mEffect.Device.Indices = ModelIndexBufferL[Level];
            }
            else
            {
                mEffect.Device.Indices = ModelIndexBufferR[Level];
            }
            mEffect.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, levVertexCnt[Level], 0, levFaceCnt[Level]);
        }
        /// <summary>
        /// Poses life 0 at the given time, animates this part and its subtree, then draws the
        /// subtree. cmdRev 1 selects Lady, and any other value LadyRev.
        /// </summary>
        public void LadyDrawMorph(ladyGraphicsPanel GPanel, float MorphTime, float drawLevel, int cmdRev, Lib.PrimMaterial MonoMat)
        {
            mPrims.Life(0).ActionQue.CurrentTime = MorphTime;
            Animation(0, drawLevel, mPrims.Life(0));
            AnimationChildren(0, drawLevel, mPrims.Life(0));
            if (cmdRev == 1)
            {
                DrawMorphChildren(GPanel, DrawType.Lady, MonoMat);
            }
            else
            {
                DrawMorphChildren(GPanel, DrawType.LadyRev, MonoMat);
            }
        }
        /// <summary>
        /// Draws this part, unless the panel skips its material, and then every descendant. A
        /// non-null MonoMat replaces each part's own material. Visibility flags and DrawCheck are
        /// not consulted here.
        /// </summary>
        internal void DrawMorphChildren(ladyGraphicsPanel GPanel, DrawType DType, Lib.PrimMaterial MonoMat)
        {
            if (GPanel.OrderSkip(PrimMat) == false)
            {
                if (MonoMat == null)
                {
                    Draw(0, DType, PrimMat);
                }
                else
                {
                    Draw(0, DType, MonoMat);
                }
            }
            for (int I = 0; I < mcolChildren.Count; I++)
            {
                mcolChildren[I].DrawMorphChildren(GPanel, DType, MonoMat);
            }
        }
        /// <summary>
        /// Poses life 0 at the given time and writes the whole subtree as VRML, passing cmdRev
        /// through.
        /// </summary>
        public void LadyVRMLMorph(float MorphTime, float drawLevel, int cmdRev, StreamWriter sw, Lib.Perspective VRMLPerspective,
            bool VRMLNormal, float VRMLCreaseAngle, string VRMLTextureName, List<string> useSuffix, string VRMLTexKind)
        {
            mPrims.Life(0).ActionQue.CurrentTime = MorphTime;
            Animation(0, drawLevel, mPrims.Life(0));
            AnimationChildren(0, drawLevel, mPrims.Life(0));
            if (cmdRev == 1)
            {
                VRMLMorphChildren(cmdRev, sw, VRMLPerspective, VRMLNormal, VRMLCreaseAngle, VRMLTextureName, useSuffix, VRMLTexKind);
            }
            else
            {
                VRMLMorphChildren(cmdRev, sw, VRMLPerspective, VRMLNormal, VRMLCreaseAngle, VRMLTextureName, useSuffix, VRMLTexKind);
            }
        }
        /// <summary>
        /// Writes this part and then its descendants in depth-first order, all from life 0.
        /// </summary>
        internal void VRMLMorphChildren(int cmdRev, StreamWriter sw, Lib.Perspective VRMLPerspective,
            bool VRMLNormal, float VRMLCreaseAngle, string VRMLTextureName, List<string> useSuffix, string VRMLTexKind)
        {
            VRMLSave(0, cmdRev, sw, VRMLPerspective, VRMLNormal, VRMLCreaseAngle, VRMLTextureName, useSuffix, VRMLTexKind);
            for (int I = 0; I < mcolChildren.Count; I++)
            {
                mcolChildren[I].VRMLMorphChildren(cmdRev, sw, VRMLPerspective, VRMLNormal, VRMLCreaseAngle, VRMLTextureName, useSuffix, VRMLTexKind);
            }
        }
        /// <summary>
        /// Builds CPU vertices for every level from the blended level to 4 into DrawCmd. On entry
        /// cmd.Level is an LOD input from 0 to 4, used as a ratio: 2 gives 0.5, so shape level 1
        /// becomes 2.5, which rounds to 2. It also measures the farthest upper vertex as the bend
        /// direction and gives each upper vertex a 0-to-1 height along it in weight0.
        /// </summary>
        public void LadyModelVertex(ladyGraphicsPanel.ModelCommand cmd, ladyGraphicsPanel.DrawCommand DrawCmd,
            float sngTime, int Level)
        {
            lifVertex LVertexL0 = new lifVertex();
            lifVertex LVertexL1 = new lifVertex();
            float sngWeightL1 = 0;
            float sngWeightL0;
            Matrix LocalMat;
            int Vpt;
            Vector3 Vc;
            Vector3 VctDist;
            float sngDist;
            float sngRatio;
            int vertsOffset;

            if (aryCountAnimation != 1)
            {
                LAnim.AnimationMorphLady(out sngWeightL1, out LVertexL0,
                    out LVertexL1, sngTime);
            }
            else
            {
                sngWeightL1 = 0;
                LVertexL0 = aryVertex[0];
                LVertexL1 = aryVertex[0];
            }
            // Only the fractional part of the weight is used, as in AnimationMorph.
            sngWeightL1 = sngWeightL1 % 1;
            sngWeightL0 = 1 - sngWeightL1;
            sngRatio = cmd.Level / 4f;
            cmd.Level =Convert.ToInt32( LVertexL0.Level *
                sngWeightL0 + LVertexL1.Level * sngWeightL1);
            cmd.Level = Convert.ToInt32((4 - cmd.Level) * sngRatio + cmd.Level);

            LocalMat = LadyAnimationMatrix(sngTime);
            cmd.Distance = new Vector3(0, 0, 0);
            cmd.VertexIndex = new int[5];
            for (int L = cmd.Level; L <= 4; L++)
            {
                vertsOffset = DrawCmd.ResizeVerts(levVertexCnt[L]);
                cmd.VertexIndex[L] = vertsOffset;
                for (int I = 0; I < levVertexCnt[L]; I++)
                {
                    Vpt = PFace[L].Vpt[I];
                    if (sngWeightL0 == 1)
                    {
                        Vc = LVertexL0.V[Vpt];
                    }
                    else
                    {
                        Vc = Vector3.Add(Vector3.Multiply(LVertexL0.V[Vpt], sngWeightL0),
                            Vector3.Multiply(LVertexL1.V[Vpt], sngWeightL1));
                    }
                    // The center is added after rotation, so vertices are in the parent's space
                    // without the parent's own rotation.
                    Vc = Vector3.Add(Vector3.TransformCoordinate(Vc, LocalMat), mvecCenter);
                    // Only the base level sets the direction. X and Z are scaled by 0.8 there, so
                    // height counts more than sideways reach.
                    if ((L == cmd.Level) && (Vc.Y > 0))
                    {
                        VctDist.X = Vc.X * 0.8f;
                        VctDist.Y = Vc.Y;
                        VctDist.Z = Vc.Z * 0.8f;
                        if (VctDist.Length() > cmd.Distance.Length())
                        {
                            cmd.Distance = VctDist;
                        }
                    }
                    DrawCmd.verts[vertsOffset + I].v = Vc;
                    DrawCmd.verts[vertsOffset + I].Tu = TextureUV[Vpt].u;
                    DrawCmd.verts[vertsOffset + I].Tv = TextureUV[Vpt].v;
                    DrawCmd.verts[vertsOffset + I].n = new Vector3(0, 0, 0);
                }
                cmd.Distance.X = 0;
                // Rotating about X by −atan2(Z, Y) lays the direction onto the Y axis, so each
                // vertex's new Y is its height along it.
                Matrix Afin = Matrix.RotationX(-Convert.ToSingle(Math.Atan2(cmd.Distance.Z, cmd.Distance.Y)));
                sngDist = cmd.Distance.Length();
                for (int I = 0; I < levVertexCnt[L]; I++)
                {
                    if (DrawCmd.verts[vertsOffset + I].v.Y > 0)
                    {
                        Vc = Vector3.TransformCoordinate(DrawCmd.verts[vertsOffset + I].v, Afin);
                        // The height ratio is floored at 0 only; vertices past the measured tip
                        // can exceed 1, which the bend code caps at the last segment.
                        DrawCmd.verts[vertsOffset + I].weight0 = Vc.Y  / sngDist;
                        if (DrawCmd.verts[vertsOffset + I].weight0 < 0)
                        {
                            DrawCmd.verts[vertsOffset + I].weight0 = 0;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Bends the vertices LadyModelVertex built. Tension −1 means a rigid scale and rotation to
        /// the end pose. Otherwise eleven matrices are built along the bend direction, and each
        /// vertex's weight0 picks the pair to interpolate between. Normals are then rebuilt, and
        /// optional folds push vertices along those normals before normals are rebuilt again.
        /// </summary>
        internal void LadyModelVertexBend(ladyGraphicsPanel.ModelCommand cmd, ladyGraphicsPanel.DrawCommand DrawCmd,
            Quaternion QuatSt, Quaternion QuatEnd, Vector3 BScale, Vector3 LScale, float Tension, bool boolFoldOrder,
            SortedList<int, ladyFold> sortFold)
        {
            float u, v;
            int s;
            clsHermite mknHer;
            int Vpt;
            int vertsOffset, intCntOtr, intDelta;
            Vector3 vecP, vecSum, vecOfs, vecVerts;
            float sngSct;
            Matrix[] mtxLocal = new Matrix[11];
            Matrix BaseMatrix = Matrix.Identity;
            float sngRatio;
            float sngH;
            mknHer = new clsHermite();
            for (int L = cmd.Level; L <= 4; L++)
            {
                if (Tension == -1f)
                {
                    // The rigid matrix is built once at the base level and reused for every higher
                    // level.
                    if (L == cmd.Level)
                    {
                        BaseMatrix = Matrix.Multiply(Matrix.Scaling(BScale), Matrix.RotationQuaternion(QuatEnd));
                        cmd.Distance = Vector3.TransformCoordinate(cmd.Distance, BaseMatrix);
                    }
                    vertsOffset = cmd.VertexIndex[L];
                    for (int I = 0; I < levVertexCnt[L]; I++)
                    {
                        DrawCmd.verts[vertsOffset + I].v = Vector3.TransformCoordinate(DrawCmd.verts[vertsOffset + I].v, BaseMatrix);
                    }
                }
                else
                {
                    if (L == cmd.Level)
                    {
                        // Tension sets the two curve parameters: 0.25 gives u 0.5 and v 2, 0.5
                        // gives 1 and 1, and 0.75 gives 2 and 0.5.
                        if (Tension < 0.5f)
                        {
                            v = (0.5f - Tension) * 4 + 1;
                            u = Tension * 2;
                        }
                        else
                        {
                            v = (1 - Tension) * 2;
                            u = (-0.5f + Tension) * 4 + 1;
                        }
                        mknHer.SetHermiteValuesX(0, 1, u, v);
                        vecSum = new Vector3(0, 0, 0);
                        // Step i blends scale from LScale to BScale and rotation by Slerp at the
                        // eased parameter. Each step's offset places its tenth of the direction at
                        // the end of the tenths already laid down, so the pieces chain into a
                        // curve.
                        for (int i = 0; i <= 10; i++)
                        {
                            sngSct = i / 10f;
                            BaseMatrix = Matrix.Multiply(
                            Matrix.Scaling(Vector3.Lerp(LScale, BScale, sngSct)),
                            Matrix.RotationQuaternion(Quaternion.Slerp(QuatSt, QuatEnd, mknHer.x(sngSct))));
                            vecP = Vector3.TransformCoordinate(Vector3.Scale(cmd.Distance, 0.1f), BaseMatrix);
                            vecOfs = Vector3.Subtract(vecSum, Vector3.TransformCoordinate(Vector3.Scale(cmd.Distance, sngSct), BaseMatrix));
                            mtxLocal[i] = Matrix.Multiply(BaseMatrix, Matrix.Translation(vecOfs));
                            vecSum = Vector3.Add(vecSum, vecP);
                        }
                        cmd.Distance = Vector3.TransformCoordinate(cmd.Distance, mtxLocal[10]);
                    }
                    vertsOffset = cmd.VertexIndex[L];
                    for (int I = 0; I < levVertexCnt[L]; I++)
                    {
                        sngSct = DrawCmd.verts[vertsOffset + I].weight0;
                        // A weight of 0.37 gives segment 3 and an interpolation factor of 0.7
                        // between matrices 3 and 4; weights of 1 or more stay in segment 9.
                        s = (int)(sngSct / 0.1f);
                        if (s > 9)
                        {
                            s = 9;
                        }
                        sngRatio = sngSct * 10 - s;
                        vecVerts = DrawCmd.verts[vertsOffset + I].v;
                        DrawCmd.verts[vertsOffset + I].v = Vector3.Lerp(Vector3.TransformCoordinate(vecVerts, mtxLocal[s]),
                            Vector3.TransformCoordinate(vecVerts, mtxLocal[s + 1]), sngRatio);
                    }
                }
                LadyModelNormal(L, cmd.Rev, DrawCmd.verts, vertsOffset);
                // Fold strength is BScale.Y times the mean bounding-box extent divided by 5.
                // Extents 1, 2 and 3 with scale 1 give 2/5 = 0.4.
                sngH = (PVertexMax.X - PVertexMin.X + (PVertexMax.Y - PVertexMin.Y) + (PVertexMax.Z - PVertexMin.Z)) / 3;
                sngRatio = BScale.Y * sngH / 5;
                if (boolFoldOrder == true)
                {
                    // Slot s is reduced modulo the front slot count, so mirrored and back copies
                    // read the texture position and normal of their front counterpart and fold
                    // with it.
                    intCntOtr = levVertexCnt[L];
                    if ((mPrimUnit == true) || (mPrimUnitEdit == true))
                    {
                        intCntOtr = intCntOtr / 2;
                    }
                    if (PrimBoth == true)
                    {
                        intCntOtr = intCntOtr / 2;
                    }
                    for (s = 0; s < levVertexCnt[L]; s++)
                    {
                        intDelta = s % intCntOtr;
                        Vpt = PFace[L].Vpt[intDelta];
                        // Texture coordinates are normalized into the UVPart rectangle so folds
                        // are placed relative to the part's own texture region.
                        u = (TextureUV[Vpt].u - PrimMat.Tex.UVPart.X) / PrimMat.Tex.UVPart.Width;
                        v = (TextureUV[Vpt].v - PrimMat.Tex.UVPart.Y) / PrimMat.Tex.UVPart.Height;

                        FoldDefome(u, v, sngRatio, sortFold,
                            ref DrawCmd.verts[vertsOffset + s].v, DrawCmd.verts[vertsOffset + intDelta].n);
                    }
                    LadyModelNormal(L, cmd.Rev, DrawCmd.verts, vertsOffset);

                }
            }
        }
        /// <summary>
        /// Adds up the offsets of the folds marked for ordering at (u, v) and moves the vertex
        /// along the given normal by that sum times scl.
        /// </summary>
        private void FoldDefome(float u, float v, float scl, SortedList<int, ladyFold> sortFold, ref Vector3 Vec, Vector3 Normal)
        {
            float dist;

            dist = 0;
            foreach (ladyFold LFolder in sortFold.Values)
            {
                if (LFolder.boolOrder == true)
                {
                    dist = dist + LFolder.Deform(u, v);
                }
            }
            Vec = Vector3.Add(Vec, Vector3.Scale(Normal, dist * scl));
        }
        /// <summary>
        /// Adds each face's unit normal to its three slots in the given vertex array, then
        /// normalizes every slot. Whatever normals the slots already hold are part of the sum. A
        /// negative cmdRev swaps winding, which reverses the face normals.
        /// </summary>
        private void LadyModelNormal(int cmdLevel, int cmdRev, ALifeEffect.VertexWeight2[] verts, int vertsOffset)
        {
            int VC1, VC2, VC3;
            Vector3 V1, V2, N;

            for (int I = 0; I < levFaceCnt[cmdLevel]; I++)
            {
                if (cmdRev >= 0)
                {
                    VC1 = PFace[cmdLevel].F[I * 3];
                    VC2 = PFace[cmdLevel].F[I * 3 + 1];
                    VC3 = PFace[cmdLevel].F[I * 3 + 2];
                }
                else
                {
                    VC1 = PFace[cmdLevel].F[I * 3];
                    VC2 = PFace[cmdLevel].F[I * 3 + 2];
                    VC3 = PFace[cmdLevel].F[I * 3 + 1];
                }
                V1 = Vector3.Subtract(verts[vertsOffset + VC1].v, verts[vertsOffset + VC2].v);
                V2 = Vector3.Subtract(verts[vertsOffset + VC1].v, verts[vertsOffset + VC3].v);
                N = Vector3.Cross(V2, V1);
                N.Normalize();
                verts[vertsOffset + VC1].n.Add(N);
                verts[vertsOffset + VC2].n.Add(N);
                verts[vertsOffset + VC3].n.Add(N);
            }
            for (int I = 0; I < levVertexCnt[cmdLevel]; I++)
            {
                verts[vertsOffset + I].n.Normalize();
            }
        }

        /// <summary>
        /// Reads this level's indices back from the GPU and writes them with the second and third
        /// swapped, offset by the running base count. Several parts can then share one point list;
        /// the base advances by this level's slot count afterwards.
        /// </summary>
        public void LadyVRMLSaveFace(StreamWriter VRMLSw, ref int VRMLBaseVC, int cmdLevel, int cmdRev )
        {
            short[] FIndex;
            if (cmdRev >= 0)
            {
                FIndex = GetData(ModelIndexBufferL[cmdLevel]);
                for (int i = 0; i < levFaceCnt[cmdLevel] * 3; i = i + 3)
                {
                    VRMLSw.WriteLine(" " + (FIndex[i] + VRMLBaseVC).ToString() + " " + 
                        (FIndex[i + 2] + VRMLBaseVC).ToString() + " " + 
                        (FIndex[i + 1] + VRMLBaseVC).ToString() + " -1");
                }
            }
            else
            {
                FIndex = GetData(ModelIndexBufferR[cmdLevel]);
                for (int i = 0; i < levFaceCnt[cmdLevel] * 3; i = i + 3)
                {
                    VRMLSw.WriteLine(" " + (FIndex[i] + VRMLBaseVC).ToString() + " " +
                        (FIndex[i + 2] + VRMLBaseVC).ToString() + " " +  
                        (FIndex[i + 1] + VRMLBaseVC).ToString() + " -1");
                }
            }
            VRMLBaseVC = VRMLBaseVC + levVertexCnt[cmdLevel];
        }
        /// <summary>
        /// Reads the whole index buffer as 16-bit values, SizeInBytes/2 of them, and unlocks it
        /// before returning.
        /// </summary>
        private short[] GetData(IndexBuffer Index)
        {
            short[] IndexMap;

            using (GraphicsStream Stream = Index.Lock(0, 0, 0))
            {
                IndexMap = (short[])Stream.Read(typeof(short), new int[] { Index.SizeInBytes / 2 });
                Index.Unlock();
            }
            return IndexMap;
        }

        /// <summary>
        /// Animated rotation for the given time combined with the rest rotation, without
        /// translation.
        /// </summary>
        private Matrix LadyAnimationMatrix(float sngTime)
        {
            Quaternion Quat;

            Quat = LAnim.AnimationQuatLady(sngTime);
            Quat = Quaternion.Multiply(Quat, Quaternion.RotationMatrix(mmtxRotateL));
            return Matrix.RotationQuaternion(Quat);
        }
        /// <summary>
        /// Finds the highest top point of the bounding boxes in this subtree at the given time.
        /// Starting Y at float.MinValue lets the first box always win.
        /// </summary>
        public void LadyMorphSize(ladyGraphicsPanel.MorphCommand cmd, float sngTime)
        {
            cmd.Distance.Y = float.MinValue;
            CheckSizeChild(sngTime, Matrix.Identity, ref cmd.Distance);
        }
        /// <summary>
        /// Composes this part's rotation, then its center offset, then the accumulated parent
        /// matrix. It tests the top-center of its bounding box (middle X and Z, maximum Y) and
        /// passes the composed matrix on to its children.
        /// </summary>
        public void CheckSizeChild(float sngTime, Matrix mtxLocal, ref Vector3 Distance)
        {
            Vector3 VwP;
            
            mtxLocal = LadyAnimationMatrix(sngTime) * Matrix.Translation(mvecCenter) * mtxLocal;
            VwP = new Vector3(0, 0, 0);
            VwP.X = (BoundingBoxMin.X + BoundingBoxMax.X) * 0.5f;
            VwP.Y = BoundingBoxMax.Y;
            VwP.Z = (BoundingBoxMin.Z + BoundingBoxMax.Z) * 0.5f;

            VwP = Vector3.TransformCoordinate(VwP, mtxLocal);
            if (VwP.Y > Distance.Y)
            {
                Distance = VwP;
            }
            for (int I = 0; I < mcolChildren.Count; I++)
            {
                mcolChildren[I].CheckSizeChild(sngTime, mtxLocal, ref Distance);
            }
        }
        /// <summary>
        /// Links a child and derives its accumulated centers from this part's, so the child's
        /// FileOpen must have run and this part's own centers must already be set. A mirrored
        /// child's right center negates Z of its offset and adds the parent's right center if the
        /// parent is mirrored, else its left center.
        /// </summary>
        public void Add(lifPrimitive Item)
        {
            mcolChildren.Add(Item);
            Item.Parent = this;
            Item.CenterL = Item.mvecCenter + CenterL;
            if (Item.PrimMirror == true)

            {
                Vector3 gvctMirrorCenter;
                gvctMirrorCenter = new Vector3(Item.mvecCenter.X, Item.mvecCenter.Y, -Item.mvecCenter.Z);
                if (PrimMirror == true)
                {
                    Item.CenterR = gvctMirrorCenter + CenterR;
                }
                else
                {
                    Item.CenterR = gvctMirrorCenter + CenterL;
                }
            }
        }
        /// <summary>
        /// Builds each child before its own children. For swimming kinds, a child's ComputeWeight
        /// stores the rest frame its descendants read through Parent. This part's own Make is not
        /// called here.
        /// </summary>
        public void MakeChildren()
        {
            foreach (lifPrimitive Child in mcolChildren)
            {
                Child.Make();
                switch (mPrims.LifeKind)
                {
                    case clsALife.Kind.Swim:
                        Child.ComputeWeight();
                        break;
                    case clsALife.Kind.Simple:
                        break;
                    case clsALife.Kind.Lady:
                        break;
                    case clsALife.Kind.Insect:
                        break;
                }
                Child.MakeChildren();
            }
        }
        /// <summary>
        /// Top-down order: a child animates before its descendants, matching the parent-first
        /// dependency in Animation.
        /// </summary>
        public void AnimationChildren(int LifeIndex, float LODLevel, clsLife Alife)
        {
            foreach (lifPrimitive Child in mcolChildren)
            {
                Child.Animation(LifeIndex, LODLevel, Alife);
                Child.AnimationChildren(LifeIndex, LODLevel, Alife);
            }
        }
        /// <summary>
        /// An invisible part is not drawn, but its children are still visited.
        /// </summary>
        public void DrawChildren(int LifeIndex, DrawType DrawType)
        {
            foreach (lifPrimitive ItemA in mcolChildren)
            {
                if (ItemA.TreeVisible == true)
                {
                    ItemA.DrawCheck(LifeIndex, DrawType, ItemA.PrimMat);
                }
                ItemA.DrawChildren(LifeIndex, DrawType);
            }
        }
        /// <summary>
        /// Frees every descendant's buffers and empties this part's child list; this part's own
        /// buffers are left as they are.
        /// </summary>
        public void DisposeChildren()
        {
            foreach (lifPrimitive ItemA in mcolChildren)
            {
                ItemA.Dispose();
                ItemA.DisposeChildren();
            }
            mcolChildren.Clear();
        }

        /// <summary>
        /// The first child is taken as the body, so at least one child must exist.
        /// </summary>
        internal int PortBodyVertexNum
        {
            get
            {
                if ((mcolChildren[0].mPrimUnit == true) || (mcolChildren[0].mPrimUnitEdit == true))
                {
                    return mcolChildren[0].mVertexNum * 2;
                }
                else
                {
                    return mcolChildren[0].mVertexNum;
                }
            }
        }
        internal int PortSearchBody(Vector3 vctWay, int LifeIndex, clsLife Life)
        {
            if (mcolChildren.Count == 0)
            {
                return -1;
            }
            else
            {
                return mcolChildren[0].PortSearch(vctWay, LifeIndex, Life);
            }
        }
        /// <summary>
        /// Samples ten random slots on the body's PrimLevel and scores each by how well its
        /// world-space normal, biased toward the vertex's own direction (scaled 0.1, 0.5, 0.5),
        /// points along vctWay. The best slot wins only if its dot product beats 0.5; a best of 0.4
        /// yields -1.
        /// </summary>
        private int PortSearch(Vector3 vctWay, int LifeIndex, clsLife Life)
        {
            float sngBestDot;
            float sngDot;
            int ID = -1;
            Vector3 VctNormal;
            Vector3 VWork;
            int intCnt;
            int VC;
            System.Random Random1 = new System.Random();

            sngBestDot = 0.5f;
            Animation(LifeIndex, mPrims.Life(LifeIndex).LODLevel, Life);
            vctWay.Normalize();
            if ((mPrimUnit == true) || (mPrimUnitEdit == true))
            {
                intCnt = mVertexNum * 2;
            }
            else
            {
                intCnt = mVertexNum;
            }
            // The sample range is limited both to the base half layout and to the level's slot
            // count.
            intCnt = Math.Min(intCnt, PFace[PrimLevel].Vpt.Length);
            for (int i = 0; i < 10; i++)
            {
                VC = Random1.Next(intCnt);
                MorphModel(LifeIndex, out VWork, out VctNormal, PrimLevel, VC, LifeBuffer[LifeIndex].MorphWeightL1,
                    LifeBuffer[LifeIndex].MorphVtxL0, LifeBuffer[LifeIndex].MorphVtxL1);
                VWork.Normalize();
                VWork.X = VWork.X * 0.1f;
                VWork.Y = VWork.Y * 0.5f;
                VWork.Z = VWork.Z * 0.5f;
                
                VctNormal = Vector3.TransformNormal(VctNormal + VWork, LifeBuffer[LifeIndex].mtxFrameL * Life.PostureMatrix);
                VctNormal.Normalize();
                sngDot = Vector3.Dot(vctWay, VctNormal);
                if (sngBestDot < sngDot)
                {
                    sngBestDot = sngDot;
                    ID = VC;
                }
            }
            return ID;
        }
        internal void GetPortBody(out Vector3 V0, out Vector3 N0, int PartsID, int LifeIndex, clsLife Life)
        {
            if (mcolChildren.Count == 0)
            {
                N0 = Life.Upward;
                V0 = Life.plaPosition ;
            }
            else
            {
                mcolChildren[0].GetPort(out V0, out N0, PartsID, LifeIndex, Life);
            }
        }
        /// <summary>
        /// Returns the world position and normal of body slot PartsID in its current pose. Simple
        /// and Insect kinds use the part frame and then the creature frame. Swimming kinds skin the
        /// point, remove the 0.5 shift VRMLSaveSwim added, scale, then apply the creature frame.
        /// Other kinds keep the local result.
        /// </summary>
        private void GetPort(out Vector3 V0, out Vector3 N0, int PartsID, int LifeIndex, clsLife Life)
        {
            Matrix mtxMatrix;
            
            Animation(LifeIndex, mPrims.Life(LifeIndex).LODLevel, Life);
            MorphModel(LifeIndex, out V0, out N0, PrimLevel, PartsID, LifeBuffer[LifeIndex].MorphWeightL1,
                LifeBuffer[LifeIndex].MorphVtxL0, LifeBuffer[LifeIndex].MorphVtxL1);

            switch (mPrims.LifeKind)
            {
                case clsALife.Kind.Simple:
                case clsALife.Kind.Insect:
                    mtxMatrix = Matrix.Multiply(LifeBuffer[LifeIndex].mtxFrameL, Life.Frame);
                    V0 = Vector3.TransformCoordinate(V0, mtxMatrix);
                    N0 = Vector3.TransformNormal(N0, mtxMatrix);
                    break;
                case clsALife.Kind.Swim:
                    VRMLSaveSwim(ref V0, ref N0, PFace[PrimLevel].Vpt[PartsID], mPrims.LifeSwim(LifeIndex).SwimMatrix);
                    mtxMatrix = Matrix.Multiply(Matrix.Scaling(mPrims.LifeSwim(LifeIndex).Scale), Life.Frame);
                    V0.X = V0.X - conHalfSize;
                    V0 = Vector3.TransformCoordinate(V0, mtxMatrix);
                    N0 = Vector3.TransformNormal(N0, mtxMatrix);
                    break;
            }
            N0.Normalize();
        }

        /// <summary>
        /// Per-instance animation results, one entry per life index. The L fields belong to the
        /// unmirrored side and the R fields to the mirrored side; the R fields are filled only for
        /// mirrored parts.
        /// </summary>
        private struct lifBuffer
        {
            /// <summary>
            /// Weight of the second morph shape, kept in [0, 1) by the modulo in AnimationMorph.
            /// </summary>
            public float MorphWeightL1;
            public float MorphWeightR1;
            public lifVertex MorphVtxL0;
            public lifVertex MorphVtxL1;
            public lifVertex MorphVtxR0;
            public lifVertex MorphVtxR1;
            public Matrix mtxFrameL;
            public Matrix mtxFrameR;
            /// <summary>
            /// Current position of the parent vertex this part follows, written by the parent
            /// during its morph step.
            /// </summary>
            public Vector3 vecParentMorphL;
            public Vector3 vecParentMorphR;
            /// <summary>
            /// Detail level chosen for this instance after shape blending and LOD. It indexes the
            /// buffer arrays and must lie between PrimLevel and 4.
            /// </summary>
            public int PrimLevelL;
            public int PrimLevelR;
        }

    }
}
