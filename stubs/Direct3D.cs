// Stand-in for Managed DirectX 9 (not available here): the device, render states and effects draw nothing but keep what is set on them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.DirectX.Direct3D
{
    public enum BackBufferType { Mono = 0 }
    public enum Blend { One = 2, SourceColor = 3, SourceAlpha = 5, InvSourceAlpha = 6 }
    [Flags] public enum ClearFlags { Target = 0x1, ZBuffer = 0x2 }
    [Flags] public enum CreateFlags { HardwareVertexProcessing = 0x40 }
    public enum Cull { None = 1, Clockwise = 2, CounterClockwise = 3 }
    public enum DeclarationMethod { Default = 0 }
    public enum DeclarationType { Float1 = 0, Float2 = 1, Float3 = 2, Float4 = 3, Ubyte4 = 5, Unused = 17 }
    public enum DeclarationUsage { Position = 0, BlendWeight = 1, BlendIndices = 2, Normal = 3, TextureCoordinate = 5, Tangent = 6, BiNormal = 7, Color = 10 }
    public enum DepthFormat { D16 = 80 }
    public enum DeviceType { Hardware = 1 }
    [Flags] public enum FX { None = 0 }
    public enum FillMode { WireFrame = 2, Solid = 3 }
    public enum Format { Unknown = 0, R8G8B8 = 20, A8R8G8B8 = 21, X8R8G8B8 = 22, R5G6B5 = 23, A8 = 28 }
    [Flags] public enum LockFlags { None = 0, ReadOnly = 0x10, NoSystemLock = 0x800, Discard = 0x2000 }
    public enum Pool { Default = 0, Managed = 1, SystemMemory = 2 }
    public enum PrimitiveType { PointList = 1, LineList = 2, TriangleList = 4, TriangleStrip = 5 }
    public enum ShadeMode { Flat = 1, Gouraud = 2 }
    [Flags] public enum ShaderFlags { None = 0 }
    public enum SwapEffect { Discard = 1 }
    [Flags] public enum Usage { None = 0, WriteOnly = 0x8, AutoGenerateMipMap = 0x400 }
    [Flags] public enum VertexFormats { None = 0, Position = 0x2, Diffuse = 0x40 }

    public class PresentParameters
    {
        public bool Windowed;
        public Format BackBufferFormat;
        public int BackBufferWidth, BackBufferHeight;
        public SwapEffect SwapEffect;
        public bool EnableAutoDepthStencil;
        public DepthFormat AutoDepthStencilFormat;
    }

    public struct Viewport
    {
        public int Width, Height;
    }

    public class RenderStateManager
    {
        internal RenderStateManager() { }

        public bool AlphaBlendEnable { get; set; }
        public Blend SourceBlend { get; set; }
        public Blend DestinationBlend { get; set; }
        public bool SeparateAlphaBlendEnabled { get; set; }
        public Blend AlphaSourceBlend { get; set; }
        public Blend AlphaDestinationBlend { get; set; }
        public Cull CullMode { get; set; }
        public FillMode FillMode { get; set; }
        public ShadeMode ShadeMode { get; set; }
        public bool FogEnable { get; set; }
        public Color FogColor { get; set; }
        public bool ZBufferEnable { get; set; }
        public bool ZBufferWriteEnable { get; set; }
        public bool PointScaleEnable { get; set; }
        public bool PointSpriteEnable { get; set; }
        public float PointSize { get; set; }
    }

    public class Device : IDisposable
    {
        private readonly Surface backBuffer;
        private readonly RenderStateManager renderState = new RenderStateManager();
        private readonly VertexBuffer[] streams = new VertexBuffer[16];

        // Wraps a native device (the D3DCreator.dll path, which does not run here).
        public Device(IntPtr unmanagedObject) : this(new PresentParameters()) { }

        public Device(int adapter, DeviceType deviceType, IntPtr renderWindowHandle, CreateFlags behaviorFlags,
            params PresentParameters[] presentationParameters)
            : this(presentationParameters.Length > 0 ? presentationParameters[0] : new PresentParameters()) { }

        private Device(PresentParameters parameters)
        {
            Format format = parameters.BackBufferFormat;
            if (format == Format.Unknown || format == Format.A8R8G8B8) format = Format.X8R8G8B8;
            // A zero width or height becomes 1 in this stub, whereas a windowed Direct3D 9 device
            // takes the size of the window's client area.
            backBuffer = new Surface(Math.Max(1, parameters.BackBufferWidth), Math.Max(1, parameters.BackBufferHeight), format);
        }

        public RenderStateManager RenderState => renderState;
        public IndexBuffer Indices { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public VertexFormats VertexFormat { get; set; }
        public Viewport Viewport => new Viewport { Width = backBuffer.Description.Width, Height = backBuffer.Description.Height };

        /// <summary>
        /// The offset is dropped and only the buffer is kept for the stream.
        /// </summary>
        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes) => streams[streamNumber] = streamData;

        public void BeginScene() { }
        public void EndScene() { }
        public void Present() { }
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) { }
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices,
            int startIndex, int primCount) { }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil) => Clear(flags, color.ToArgb(), zdepth, stencil);

        public void Clear(ClearFlags flags, int color, float zdepth, int stencil)
        {
            // Only the colour target is filled; the ZBuffer flag, depth and stencil values are
            // ignored.
            if ((flags & ClearFlags.Target) != 0) backBuffer.Fill(color);
        }

        public Surface GetRenderTarget(int renderTargetIndex) => backBuffer;
        public Surface GetBackBuffer(int swapChain, int backBuffer, BackBufferType type) => this.backBuffer;

        public Surface CreateOffscreenPlainSurface(int width, int height, Format format, Pool pool) => new Surface(width, height, format);

        /// <summary>
        /// Copies as many bytes as both surfaces hold, whatever their sizes or formats, whereas
        /// Direct3D 9 fails this call unless the two surfaces match in size and format.
        /// </summary>
        public void GetRenderTargetData(Surface renderTarget, Surface destSurface) =>
            Buffer.BlockCopy(renderTarget.Data, 0, destSurface.Data, 0, Math.Min(renderTarget.Data.Length, destSurface.Data.Length));

        public void Dispose() { }
    }

    public class EffectHandle
    {
        internal readonly string Name;
        internal EffectHandle(string name) { Name = name; }
    }

    public class EffectPool { }
    public class Include { }

    public class Effect
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private Effect() { }

        public static Effect FromStream(Device device, Stream data, Include includeFile, string skipConstants,
            ShaderFlags flags, EffectPool pool)
        {
            // The source is read to its end and thrown away, so nothing is compiled and a shader
            // error never surfaces as it would with D3DX.
            using (var reader = new StreamReader(data, Encoding.UTF8, true, 4096, true)) reader.ReadToEnd();
            return new Effect();
        }

        public EffectHandle Technique { get; set; }
        /// <summary>
        /// Any name yields a handle here, including one the effect does not declare.
        /// </summary>
        public EffectHandle GetTechnique(string name) => new EffectHandle(name);
        public EffectHandle GetParameter(EffectHandle parameter, string name) => new EffectHandle(name);

        /// <summary>
        /// Always reports one pass; the library returns the pass count of the current technique.
        /// </summary>
        public int Begin(FX flags) => 1;
        public void BeginPass(int pass) { }
        public void EndPass() { }
        public void End() { }
        public void CommitChanges() { }

        public void SetValue(EffectHandle parameter, bool value) => values[parameter.Name] = value;
        public void SetValue(EffectHandle parameter, int value) => values[parameter.Name] = value;
        public void SetValue(EffectHandle parameter, float value) => values[parameter.Name] = value;
        public void SetValue(EffectHandle parameter, Vector4 value) => values[parameter.Name] = value;
        public void SetValue(EffectHandle parameter, ColorValue value) => values[parameter.Name] = value;
        public void SetValue(EffectHandle parameter, Matrix value) => values[parameter.Name] = value;
        public void SetValue(EffectHandle parameter, Matrix[] value) => values[parameter.Name] = value;
        public void SetValue(EffectHandle parameter, BaseTexture value) => values[parameter.Name] = value;

        public unsafe void SetValue(EffectHandle parameter, void* data, int dataSize)
        {
            var bytes = new byte[dataSize];
            Marshal.Copy((IntPtr)data, bytes, 0, dataSize);
            values[parameter.Name] = bytes;
        }
    }

    public struct VertexElement
    {
        internal short Stream, Offset;
        internal DeclarationType DeclarationType;
        internal DeclarationMethod DeclarationMethod;
        internal DeclarationUsage DeclarationUsage;
        internal byte UsageIndex;

        public VertexElement(short stream, short offset, DeclarationType declType, DeclarationMethod declMethod,
            DeclarationUsage declUsage, byte usageIndex)
        {
            Stream = stream; Offset = offset; DeclarationType = declType;
            DeclarationMethod = declMethod; DeclarationUsage = declUsage; UsageIndex = usageIndex;
        }

        public static VertexElement VertexDeclarationEnd =>
            new VertexElement(0xFF, 0, DeclarationType.Unused, DeclarationMethod.Default, DeclarationUsage.Position, 0);
    }

    public class VertexDeclaration
    {
        internal readonly VertexElement[] Elements;

        public VertexDeclaration(Device device, VertexElement[] elements) { Elements = elements; }
    }
}
