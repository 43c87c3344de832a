/*
 * Draws the sky behind a scene: six textured faces of a cube around the origin, or a star point
 * list with optional constellation lines, and then a moon quad on top. clsSpace holds a six-face
 * texture set loaded from numbered files on disk. Its FrameMove pushes the zenith color into the
 * shared SpaceEffect and builds the moon's world matrix, so it should run before Render, which
 * hands both to SpaceEffect.Render. SpaceEffect owns the compiled effect and the face and moon
 * vertex buffers. It also holds the embedded moon-phase and star textures, plus star and
 * constellation buffers built on first use. Depth buffering is switched off for all of this
 * drawing and switched back on at the end of SpaceEffect.Render.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System;
using System.IO;
using System.Reflection;
using Matrix = Microsoft.DirectX.Matrix;

namespace Planet
{
    /// <summary>
    /// Per-scene sky object that reads all of its settings from the shared clsCore and delegates
    /// the actual drawing to mCore.SpaceShader.
    /// </summary>
    class clsSpace
    {
        /// <summary>
        /// Shared state source: flags, colors, matrices, file names and the SpaceEffect instance
        /// all come from here.
        /// </summary>
        private clsCore mCore;
        /// <summary>
        /// User-supplied face textures; index i is read from the file with suffix i and drawn on
        /// SpaceEffect's face mesh i.
        /// </summary>
        private Texture[] mCubeTexture = new Texture[6];
        /// <summary>
        /// Moon world matrix, rebuilt by each FrameMove and consumed by the next Render.
        /// </summary>
        private Matrix mMoonMatrix;

        public clsSpace(clsCore Core)
        {
            this.mCore = Core;
        }

        /// <summary>
        /// Releases only the six user face textures; the textures and buffers inside SpaceEffect
        /// are not released here.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < 6; i++)
            {
                if (this.mCubeTexture[i] != null)
                {
                    this.mCubeTexture[i].Dispose();
                }
            }
        }

        public void FrameMove()
        {
            if (!this.mCore.boolFixedCube)
            {
                mCore.SpaceShader.SetZenithColor(mCore.ZenithColor);
            }
            else
            {
                // A default ColorValue has every component zero, so a fixed cube gets a black,
                // fully transparent zenith color; this zero alpha also feeds the constellation
                // alpha formula in StarRender.
                mCore.SpaceShader.SetZenithColor(new ColorValue());
            }
            // Scales only x and y by MoonSize so the unit moon quad at z = 10 keeps its distance,
            // then orients it with MoonMatrix, then moves it to the camera eye. For example,
            // MoonSize 2 turns the quad corners at ±0.5 into ±1 before rotation.
            this.mMoonMatrix = Matrix.Scaling(this.mCore.MoonSize, this.mCore.MoonSize, 1.0F) * this.mCore.MoonMatrix * Matrix.Translation(this.mCore.CameraEye);
        }

        public void Render()
        {
            this.mCore.SpaceShader.Render(this.mCore, this.mCubeTexture, this.mMoonMatrix);
        }

        /// <summary>
        /// Returns an empty string on success; on failure it returns the face file name followed by
        /// a space, so callers can append several names into one message.
        /// </summary>
        public string InitDeviceObjects()
        {
            string Message = "";

            if (!this.TextureLoad())
            {
                Message = this.mCore.strCubeTexture + " ";
            }

            return Message;
        }

        /// <summary>
        /// Stores only the file name, with any directory removed, and reloads at once; the result
        /// is TextureLoad's success flag.
        /// </summary>
        public bool CubeTextureSet(string value)
        {
            this.mCore.strCubeTexture = this.mCore.RemoveDirectory(value);
            return this.TextureLoad();
        }

        /// <summary>
        /// An empty name loads nothing and reports success, and Render then falls back to the
        /// embedded star textures. Otherwise the name is split into base and extension and a digit
        /// is inserted between them: "sky.png" in directory D opens D\sky0.png through D\sky5.png.
        /// </summary>
        private bool TextureLoad()
        {
            bool boolResult;
            // Any exception while opening or creating a face, such as a missing file, is caught
            // below and turned into a false result.
            if (this.mCore.strCubeTexture != "")
            {
                try
                {
                    string filePath = Path.Combine(mCore.GetDirectoryName, mCore.strCubeTexture);
                    string strExtension = Path.GetExtension(filePath);
                    filePath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
                    for (int i = 0; i < 6; i++)
                    {
                        // The previous texture for this face is disposed and nulled before the new
                        // file is opened, so each face holds at most one texture.
                        if (this.mCubeTexture[i] != null)
                        {
                            this.mCubeTexture[i].Dispose();
                            this.mCubeTexture[i] = null;
                        }
                        FileStream file = File.Open(filePath + i.ToString() + strExtension, FileMode.Open);
                        if (this.mCore.WPFDx.boolExMode)
                        {
                            this.mCubeTexture[i] = this.mCore.WPFDx.TextureCreateEx(file);
                        }
                        else
                        {
                            this.mCubeTexture[i] = new Texture(this.mCore.SpaceShader.Device, file, Usage.AutoGenerateMipMap, this.mCore.PoolMode);
                        }
                        file.Close();
                    }
                    boolResult = true;
                }
                catch
                {
                    boolResult = false;
                }
            }
            else
            {
                return true;
            }
            return boolResult;
        }

        /// <summary>
        /// Owns the effect file and every GPU resource for the sky, star and moon drawing. It is
        /// created once per device and reused by Render every frame.
        /// </summary>
        public class SpaceEffect
        {
            /// <summary>
            /// Vertex layout for the face and moon quads: a 12-byte position followed by two 4-byte
            /// texture coordinates, 20 bytes in total, matching the declaration offsets 0 and 12.
            /// </summary>
            private struct CUSTOM_SPACE
            {
                public const int StrideSize = 20;
                public Vector3 Position;
                public float U;
                public float V;
            }

            /// <summary>
            /// Number of embedded moon-phase textures, named Moon00 to Moon48.
            /// </summary>
            private const int mconMoonNum = 49;

            public Device Device;
            private clsWPFDx mWPFDx;
            /// <summary>
            /// Default pool in Ex mode, Managed otherwise; every vertex buffer here is created in
            /// this pool.
            /// </summary>
            private Pool mPoolMode;
            private Effect Effect;
            private EffectHandle ZenithColor;
            private EffectHandle MoonDiffuse;
            private EffectHandle StarSurface;
            private EffectHandle MoonSurface;
            private EffectHandle ConstellationColor;
            private EffectHandle WorldViewProjection;
            private EffectHandle RenderSpace;
            private EffectHandle RenderMoon;
            private EffectHandle RenderStar;
            private EffectHandle RenderStarWhite;
            private EffectHandle RenderConstellation;
            private VertexDeclaration SpaceDeclaration;
            /// <summary>
            /// Remembers whether the loaded built-in star textures are the constellation set, so
            /// SpaceTextureLoad can tell when to reload.
            /// </summary>
            private bool mboolConstellation;
            private VertexBuffer[] mSpaceMesh = new VertexBuffer[6];
            private Texture[] mSpaceTexture = new Texture[6];
            private VertexBuffer MoonMesh;
            private Texture[] mMoonTexture = new Texture[mconMoonNum];
            /// <summary>
            /// Count of constellation vertices, two per line segment.
            /// </summary>
            private int mnumConstellation;
            private VertexBuffer mConstellationBuffer;
            /// <summary>
            /// Count of star points; it is read from the star data resource together with the star
            /// buffer.
            /// </summary>
            private int mnumStar;
            private VertexBuffer mStarBuffer;

            /// <summary>
            /// The effect is compiled from an embedded resource, and its parameter and technique
            /// handles are looked up once by name. The constructor then fills six face quads and
            /// one moon quad and loads all 49 moon textures. The star buffers are left for
            /// InitStarObjects.
            /// </summary>
            public SpaceEffect(Device DXDevice, clsWPFDx WPFDx)
            {
                this.Device = DXDevice;
                this.mWPFDx = WPFDx;
                if (WPFDx.boolExMode)
                {
                    this.mPoolMode = Pool.Default;
                }
                else
                {
                    this.mPoolMode = Pool.Managed;
                }
                Assembly OwnAssembly = Assembly.GetExecutingAssembly();
                this.Effect = Microsoft.DirectX.Direct3D.Effect.FromStream(this.Device, OwnAssembly.GetManifestResourceStream("Planet.Universe.Space.fx"), null, null, ShaderFlags.None, null);
                this.ZenithColor = this.Effect.GetParameter(null, "ZenithColor");
                this.MoonDiffuse = this.Effect.GetParameter(null, "MoonDiffuse");
                this.StarSurface = this.Effect.GetParameter(null, "StarSurface");
                this.MoonSurface = this.Effect.GetParameter(null, "MoonSurface");
                this.ConstellationColor = this.Effect.GetParameter(null, "ConstellationColor");
                this.WorldViewProjection = this.Effect.GetParameter(null, "worldViewProjection");
                this.RenderSpace = this.Effect.GetTechnique("RenderSpace");
                this.RenderMoon = this.Effect.GetTechnique("RenderMoon");
                this.RenderStar = this.Effect.GetTechnique("RenderStar");
                this.RenderStarWhite = this.Effect.GetTechnique("RenderStarWhite");
                this.RenderConstellation = this.Effect.GetTechnique("RenderConstellation");
                // Describes CUSTOM_SPACE to the device: Float3 position at offset 0, Float2
                // texture coordinate at offset 12.
                VertexElement[] Elements = new VertexElement[]
                {
              new VertexElement((short) 0, (short) 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, (byte) 0),
              new VertexElement((short) 0, (short) 12, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, (byte) 0),
              VertexElement.VertexDeclarationEnd
                };
                this.SpaceDeclaration = new VertexDeclaration(Device, Elements);
                // 背景
                CUSTOM_SPACE[] Space = new CUSTOM_SPACE[4];
                Space[0].U = 1.0F;
                Space[0].V = 0.0F;
                Space[1].U = 1.0F;
                Space[1].V = 1.0F;
                Space[2].U = 0.0F;
                Space[2].V = 0.0F;
                Space[3].U = 0.0F;
                Space[3].V = 1.0F;
                this.mSpaceMesh[0] = new VertexBuffer(typeof(CUSTOM_SPACE), 4, this.Device, Usage.None, VertexFormats.None, this.mPoolMode);
                // Locking from offset 0 with size 0 maps the whole buffer; the four vertices are
                // written and it is unlocked before the next face reuses the array.
                GraphicsStream GraphicsStream = this.mSpaceMesh[0].Lock(0, 0, LockFlags.NoSystemLock);
                Space[0].Position = new Vector3(10.0F, 10.0F, 10.0F);
                Space[1].Position = new Vector3(10.0F, -10.0F, 10.0F);
                Space[2].Position = new Vector3(10.0F, 10.0F, -10.0F);
                Space[3].Position = new Vector3(10.0F, -10.0F, -10.0F);
                GraphicsStream.Write(Space);
                this.mSpaceMesh[0].Unlock();
                this.mSpaceMesh[1] = new VertexBuffer(typeof(CUSTOM_SPACE), 4, this.Device, Usage.None, VertexFormats.None, this.mPoolMode);
                GraphicsStream = this.mSpaceMesh[1].Lock(0, 0, LockFlags.NoSystemLock);
                // Face 1 lies on the plane z = -10.
                Space[0].Position = new Vector3(10.0F, 10.0F, -10.0F);
                Space[1].Position = new Vector3(10.0F, -10.0F, -10.0F);
                Space[2].Position = new Vector3(-10.0F, 10.0F, -10.0F);
                Space[3].Position = new Vector3(-10.0F, -10.0F, -10.0F);
                GraphicsStream.Write(Space);
                this.mSpaceMesh[1].Unlock();
                this.mSpaceMesh[2] = new VertexBuffer(typeof(CUSTOM_SPACE), 4, this.Device, Usage.None, VertexFormats.None, this.mPoolMode);
                GraphicsStream = this.mSpaceMesh[2].Lock(0, 0, LockFlags.NoSystemLock);
                // Face 2 lies on the plane x = -10.
                Space[0].Position = new Vector3(-10.0F, 10.0F, -10.0F);
                Space[1].Position = new Vector3(-10.0F, -10.0F, -10.0F);
                Space[2].Position = new Vector3(-10.0F, 10.0F, 10.0F);
                Space[3].Position = new Vector3(-10.0F, -10.0F, 10.0F);
                GraphicsStream.Write(Space);
                this.mSpaceMesh[2].Unlock();
                this.mSpaceMesh[3] = new VertexBuffer(typeof(CUSTOM_SPACE), 4, this.Device, Usage.None, VertexFormats.None, this.mPoolMode);
                GraphicsStream = this.mSpaceMesh[3].Lock(0, 0, LockFlags.NoSystemLock);
                // Face 3 lies on the plane z = +10, closing the four side faces.
                Space[0].Position = new Vector3(-10.0F, 10.0F, 10.0F);
                Space[1].Position = new Vector3(-10.0F, -10.0F, 10.0F);
                Space[2].Position = new Vector3(10.0F, 10.0F, 10.0F);
                Space[3].Position = new Vector3(10.0F, -10.0F, 10.0F);
                GraphicsStream.Write(Space);
                this.mSpaceMesh[3].Unlock();
                this.mSpaceMesh[4] = new VertexBuffer(typeof(CUSTOM_SPACE), 4, this.Device, Usage.None, VertexFormats.None, this.mPoolMode);
                GraphicsStream = this.mSpaceMesh[4].Lock(0, 0, LockFlags.NoSystemLock);
                // Face 4 lies on the plane y = +10.
                Space[0].Position = new Vector3(10.0F, 10.0F, 10.0F);
                Space[1].Position = new Vector3(10.0F, 10.0F, -10.0F);
                Space[2].Position = new Vector3(-10.0F, 10.0F, 10.0F);
                Space[3].Position = new Vector3(-10.0F, 10.0F, -10.0F);
                GraphicsStream.Write(Space);
                this.mSpaceMesh[4].Unlock();
                this.mSpaceMesh[5] = new VertexBuffer(typeof(CUSTOM_SPACE), 4, this.Device, Usage.None, VertexFormats.None, this.mPoolMode);
                GraphicsStream = this.mSpaceMesh[5].Lock(0, 0, LockFlags.NoSystemLock);
                // Face 5 lies on the plane y = -10.
                Space[0].Position = new Vector3(10.0F, -10.0F, -10.0F);
                Space[1].Position = new Vector3(10.0F, -10.0F, 10.0F);
                Space[2].Position = new Vector3(-10.0F, -10.0F, -10.0F);
                Space[3].Position = new Vector3(-10.0F, -10.0F, 10.0F);
                GraphicsStream.Write(Space);
                this.mSpaceMesh[5].Unlock();
                // A unit square at z = 10, just on the far face of the cube; FrameMove's matrix
                // scales, turns and places it.
                this.MoonMesh = new VertexBuffer(typeof(CUSTOM_SPACE), 4, this.Device, Usage.None, VertexFormats.None, this.mPoolMode);
                GraphicsStream = this.MoonMesh.Lock(0, 0, LockFlags.NoSystemLock);
                Space[0].Position = new Vector3(-0.5F, 0.5F, 10f);
                Space[1].Position = new Vector3(-0.5F, -0.5F, 10f);
                Space[2].Position = new Vector3(0.5F, 0.5F, 10f);
                Space[3].Position = new Vector3(0.5F, -0.5F, 10f);
                GraphicsStream.Write(Space);
                this.MoonMesh.Unlock();
                if (WPFDx.boolExMode)
                {
                    for (int i = 0; i < mconMoonNum; i++)
                    {
                        // i.ToString("00") gives two-digit names, so index 3 reads Moon03.dds.
                        this.mMoonTexture[i] = this.mWPFDx.TextureCreateEx(OwnAssembly.GetManifestResourceStream("Planet.Texture.Moon.Moon" + i.ToString("00") + ".dds"));
                    }
                }
                else
                {
                    for (int i = 0; i < mconMoonNum; i++)
                    {
                        this.mMoonTexture[i] = TextureLoader.FromStream(Device, OwnAssembly.GetManifestResourceStream("Planet.Texture.Moon.Moon" + i.ToString("00") + ".dds"));
                    }
                }
            }

            public void SetZenithColor(ColorValue colZenithColor)
            {
                this.Effect.SetValue(this.ZenithColor, colZenithColor);
            }

            public void SetWorldViewProjection(Matrix mtxWVP)
            {
                this.Effect.SetValue(this.WorldViewProjection, mtxWVP);
            }


            /// <summary>
            /// Draws the backdrop first and the moon second, both with depth buffering off. The
            /// moon pass overwrites WorldViewProjection with its own matrix, so it must come after
            /// the backdrop.
            /// </summary>
            public void Render(clsCore mCore, Texture[] CubeTexture, Matrix MoonMatrix)
            {
                this.Device.RenderState.ZBufferEnable = false;
                if (!mCore.boolFixedCube)
                {
                    // SpaceMatrix is used normally and CubeMatrix when the cube is fixed; both are
                    // combined with the clip view and ProjectionSpace.
                    SetWorldViewProjection(mCore.SpaceMatrix * mCore.Clip.ViewMatrix * mCore.ProjectionSpace);
                }
                else
                {
                    SetWorldViewProjection(mCore.CubeMatrix * mCore.Clip.ViewMatrix * mCore.ProjectionSpace);
                }

                if (mCore.boolStarTexture)
                {
                    // No user face file means CubeRender receives null and draws the embedded star
                    // textures instead.
                    if (mCore.strCubeTexture == "")
                    {
                        this.CubeRender(null, mCore.boolConstellation);
                    }
                    else
                    {
                        this.CubeRender(CubeTexture, mCore.boolConstellation);
                    }
                }
                else
                {
                    this.StarRender(mCore.boolConstellation, mCore.ZenithColor);
                }

                // A moon size of exactly zero skips the moon entirely.
                if (mCore.MoonSize != 0F)
                {
                    this.MoonRender(MoonMatrix * mCore.Clip.ViewMatrix * mCore.ProjectionSpace, mCore.MoonWax, mCore.MoonColor);
                }
                this.Device.RenderState.ZBufferEnable = true;
            }

            private void MoonRender(Matrix Projection, float MoonWax, ColorValue MoonColor)
            {
                this.Device.RenderState.AlphaBlendEnable = true;
                this.Effect.SetValue(this.WorldViewProjection, Projection);
                // MoonWax is treated as an angle over one cycle and is expected to lie within 0 to
                // 2π. For example, MoonWax π gives (1 − 0.5) × 49 = 24.5, which truncates to index
                // 24, and 2π gives 0. MoonWax 0 gives 49, which is clamped to 48 below.
                int phase = (int)((1.0D - MoonWax / (Math.PI * 2)) * mconMoonNum);
                if (phase == mconMoonNum)
                {
                    phase = mconMoonNum - 1;
                }
                this.Effect.SetValue(this.MoonSurface, this.mMoonTexture[phase]);
                this.Effect.SetValue(this.MoonDiffuse, MoonColor);
                this.Effect.Technique = this.RenderMoon;
                this.Device.VertexDeclaration = this.SpaceDeclaration;
                // Begin returns the number of passes in the chosen technique, and the quad is
                // drawn once in each pass.
                int passes = this.Effect.Begin(FX.None);
                for (int i = 0; i < passes; i++)
                {
                    this.Effect.BeginPass(i);
                    this.Device.SetStreamSource(0, this.MoonMesh, 0);
                    // Two triangles from the four-vertex strip.
                    this.Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
                    this.Effect.EndPass();
                }
                this.Effect.End();
                this.Device.RenderState.AlphaBlendEnable = false;
            }

            private void StarRender(bool boolConstellation, ColorValue ZenithColor)
            {
                // Star data is built on the first call only; later calls return at once.
                this.InitStarObjects();
                this.Device.RenderState.AlphaBlendEnable = true;
                if (mWPFDx.Enabled)
                {
                    // The constellation alpha falls as the zenith brightens. A zenith alpha of
                    // 0.25 has a square root of 0.5, giving alpha 0.5. When WPFDx is enabled, the
                    // whole vector is then halved, so the alpha becomes 0.25.
                    this.Effect.SetValue(this.ConstellationColor, new Vector4(0.25F, 0.5F, 1F, 1F - (float)Math.Sqrt(ZenithColor.Alpha)) * 0.5F);
                }
                else
                {
                    this.Effect.SetValue(this.ConstellationColor, new Vector4(0F, 0F, 0.25F, 1F - (float)Math.Sqrt(ZenithColor.Alpha)));
                }

                int passes;
                if (boolConstellation)
                {
                    this.Effect.Technique = this.RenderConstellation;
                    this.Device.VertexFormat = PointVertex.Format;
                    passes = this.Effect.Begin(FX.None);
                    for (int i = 0; i < passes; i++)
                    {
                        this.Effect.BeginPass(i);
                        this.Device.SetStreamSource(0, this.mConstellationBuffer, 0);
                        // A line list uses two vertices per line, so the vertex count is halved
                        // for the primitive count.
                        this.Device.DrawPrimitives(PrimitiveType.LineList, 0, this.mnumConstellation / 2);
                        this.Effect.EndPass();
                    }
                    this.Effect.End();
                }

                // The WPFDx-enabled path draws stars with the RenderStarWhite technique, otherwise
                // with RenderStar.
                if (mWPFDx.Enabled)
                {
                    this.Effect.Technique = this.RenderStarWhite;
                }
                else
                {
                    this.Effect.Technique = this.RenderStar;
                }
                this.Device.VertexFormat = PointColorVertex.Format;
                passes = this.Effect.Begin(FX.None);
                for (int i = 0; i < passes; i++)
                {
                    this.Effect.BeginPass(i);
                    this.Device.SetStreamSource(0, this.mStarBuffer, 0);
                    this.Device.DrawPrimitives(PrimitiveType.PointList, 0, this.mnumStar);
                    this.Effect.EndPass();
                }
                this.Effect.End();
                this.Device.RenderState.AlphaBlendEnable = false;
            }

            /// <summary>
            /// Reads the embedded star data once. The layout is: an int32 star count; per star
            /// three floats for position and an int32 color; an int32 constellation vertex count;
            /// then that many int32 star indices. Each constellation vertex copies the position of
            /// the star it indexes.
            /// </summary>
            private void InitStarObjects()
            {
                if (this.mStarBuffer == null)
                {
                    int i, cnt;

                    Assembly OwnAssembly = Assembly.GetExecutingAssembly();
                    Stream file = OwnAssembly.GetManifestResourceStream("Planet.Texture.Star.Star.dat");
                    BinaryReader br = new BinaryReader(file);

                    this.mnumStar = br.ReadInt32();
                    this.mStarBuffer = new VertexBuffer(typeof(PointColorVertex), this.mnumStar, this.Device, Usage.None, PointColorVertex.Format, this.mPoolMode);
                    // The star buffer stays locked while the constellation buffer is filled,
                    // because pColor is read there through the indices.
                    PointColorVertex[] pColor = (PointColorVertex[])this.mStarBuffer.Lock(0, LockFlags.None);
                    for (i = 0; i < this.mnumStar; i++)
                    {
                        pColor[i].v.X = br.ReadSingle();
                        pColor[i].v.Y = br.ReadSingle();
                        pColor[i].v.Z = br.ReadSingle();
                        pColor[i].color = br.ReadInt32();
                    }

                    this.mnumConstellation = br.ReadInt32();
                    this.mConstellationBuffer = new VertexBuffer(typeof(PointVertex), this.mnumConstellation, this.Device, Usage.None, PointVertex.Format, this.mPoolMode);
                    PointVertex[] pConstellation = (PointVertex[])this.mConstellationBuffer.Lock(0, LockFlags.None);
                    for (cnt = 0; cnt < this.mnumConstellation; cnt++)
                    {
                        i = br.ReadInt32();
                        pConstellation[cnt].v = pColor[i].v;
                    }
                    this.mConstellationBuffer.Unlock();

                    // Unlocked only after the constellation copy, since that copy reads from the
                    // locked star array.
                    this.mStarBuffer.Unlock();
                    file.Close();
                }
            }

            /// <summary>
            /// A null array selects the embedded star textures, which are loaded or reloaded to
            /// match the constellation flag. Each face then gets its texture and mesh inside the
            /// same pass.
            /// </summary>
            private void CubeRender(Texture[] CubeTexture, bool boolConstellation)
            {
                if (CubeTexture == null)
                {
                    this.SpaceTextureLoad(boolConstellation);
                    CubeTexture = this.mSpaceTexture;
                }

                this.Effect.Technique = this.RenderSpace;
                this.Device.VertexDeclaration = this.SpaceDeclaration;
                int passes = this.Effect.Begin(FX.None);
                for (int i = 0; i < passes; i++)
                {
                    this.Effect.BeginPass(i);
                    for (int cnt = 0; cnt < 6; cnt++)
                    {
                        this.Effect.SetValue(this.StarSurface, CubeTexture[cnt]);
                        // The texture parameter changes inside an active pass, so CommitChanges is
                        // needed before each draw for the new texture to reach the device.
                        this.Effect.CommitChanges();
                        this.Device.SetStreamSource(0, this.mSpaceMesh[cnt], 0);
                        this.Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
                    }
                    this.Effect.EndPass();
                }
                this.Effect.End();
            }

            /// <summary>
            /// Reloads only when nothing has been loaded yet or the constellation flag differs from
            /// the loaded set. For example, turning constellations on swaps Star0–Star5 for
            /// StarC0–StarC5.
            /// </summary>
            private void SpaceTextureLoad(bool boolConstellation)
            {
                if (this.mSpaceTexture[0] == null || this.mboolConstellation != boolConstellation)
                {
                    this.mboolConstellation = boolConstellation;
                    Assembly OwnAssembly = Assembly.GetExecutingAssembly();
                    string TextureName;
                    if (boolConstellation)
                    {
                        TextureName = "Planet.Texture.Star.StarC";
                    }
                    else
                    {
                        TextureName = "Planet.Texture.Star.Star";
                    }

                    for (int i = 0; i < 6; i++)
                    {
                        // Old textures are disposed before replacement, so switching sets does not
                        // keep both sets alive.
                        if (this.mSpaceTexture[i] != null)
                        {
                            this.mSpaceTexture[i].Dispose();
                        }
                        if (mWPFDx.boolExMode)
                        {
                            this.mSpaceTexture[i] = this.mWPFDx.TextureCreateEx(OwnAssembly.GetManifestResourceStream(TextureName + i.ToString() + ".dds"));
                        }
                        else
                        {
                            this.mSpaceTexture[i] = TextureLoader.FromStream(this.Device, OwnAssembly.GetManifestResourceStream(TextureName + i.ToString() + ".dds"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Position-only vertex used for constellation lines; its color comes from the
        /// ConstellationColor parameter.
        /// </summary>
        public struct PointVertex
        {
            public const VertexFormats Format = VertexFormats.Position;
            public Vector3 v;
        }

        /// <summary>
        /// Position plus a packed diffuse color, read directly from the int32 stored for each star.
        /// </summary>
        public struct PointColorVertex
        {
            public const VertexFormats Format = VertexFormats.Position | VertexFormats.Diffuse;
            public Vector3 v;
            public int color;
        }
    }
}
