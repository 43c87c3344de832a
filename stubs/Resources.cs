// Stand-in for Managed DirectX 9 (not available here): buffers, surfaces and textures keep their bytes; nothing reaches a GPU.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.DirectX.Direct3D;

namespace Microsoft.DirectX
{
    // A window of a resource's byte storage, as handed out by Lock/LockRectangle.
    public class GraphicsStream : Stream
    {
        private readonly byte[] data;
        private readonly int origin, length;
        private int position;

        internal GraphicsStream(byte[] data, int origin, int length)
        {
            this.data = data;
            this.origin = origin;
            this.length = Math.Max(0, Math.Min(length, data.Length - origin));
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => length;
        public override long Position { get => position; set => position = (int)value; }

        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin from)
        {
            Position = from == SeekOrigin.Begin ? offset : from == SeekOrigin.Current ? position + offset : length + offset;
            return position;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            count = Math.Max(0, Math.Min(count, length - position));
            Buffer.BlockCopy(data, origin + position, buffer, offset, count);
            position += count;
            return count;
        }

        public override int ReadByte() => position < length ? data[origin + position++] : -1;

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (position + count > length) throw new IOException("Write past the end of the locked range.");
            Buffer.BlockCopy(buffer, offset, data, origin + position, count);
            position += count;
        }

        public override void WriteByte(byte value) => Write(new[] { value }, 0, 1);

        public void Write(Array array)
        {
            if (position + Bytes.SizeOf(array) > length) throw new IOException("Write past the end of the locked range.");
            position += Bytes.FromArray(array, data, origin + position);
        }

        public void Write(ValueType value)
        {
            if (value is byte b) { WriteByte(b); return; }
            Array one = Array.CreateInstance(value.GetType(), 1);
            one.SetValue(value, 0);
            Write(one);
        }

        public Array Read(Type returnType, params int[] ranks)
        {
            Array array = Array.CreateInstance(returnType, ranks);
            position += Bytes.ToArray(data, origin + position, length - position, array);
            return array;
        }
    }

    // Copies between byte storage and arrays of blittable structs (their marshalled layout).
    internal static class Bytes
    {
        public static int SizeOf(Array array) => array.Length * Marshal.SizeOf(array.GetType().GetElementType());

        public static int FromArray(Array array, byte[] data, int offset)
        {
            int count = SizeOf(array);
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try { Marshal.Copy(handle.AddrOfPinnedObject(), data, offset, count); }
            finally { handle.Free(); }
            return count;
        }

        public static int ToArray(byte[] data, int offset, int available, Array array)
        {
            int count = Math.Max(0, Math.Min(SizeOf(array), available));
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try { Marshal.Copy(data, offset, handle.AddrOfPinnedObject(), count); }
            finally { handle.Free(); }
            return count;
        }
    }
}

namespace Microsoft.DirectX.Direct3D
{
    public class VertexBuffer : IDisposable
    {
        private readonly Type vertexType;
        private readonly byte[] data;
        private Array locked;
        private int lockedOffset;
        private LockFlags lockedFlags;

        /// <summary>
        /// Only the vertex type and count are used, to size the byte storage; device, usage,
        /// vertexFormat and pool are ignored, whereas MDX creates a Direct3D vertex buffer from
        /// them.
        /// </summary>
        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool)
        {
            vertexType = typeVertexType;
            data = new byte[numVerts * Marshal.SizeOf(typeVertexType)];
        }

        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags) =>
            new GraphicsStream(data, offsetToLock, sizeToLock == 0 ? data.Length - offsetToLock : sizeToLock);

        // The typed lock hands out a copy; Unlock writes it back.
        public Array Lock(int offsetToLock, LockFlags flags)
        {
            locked = Array.CreateInstance(vertexType, (data.Length - offsetToLock) / Marshal.SizeOf(vertexType));
            lockedOffset = offsetToLock;
            lockedFlags = flags;
            Bytes.ToArray(data, offsetToLock, data.Length - offsetToLock, locked);
            return locked;
        }

        public void Unlock()
        {
            if (locked != null && (lockedFlags & LockFlags.ReadOnly) == 0) Bytes.FromArray(locked, data, lockedOffset);
            locked = null;
        }

        /// <summary>
        /// Dispose does nothing in this stub, while the MDX buffer releases its Direct3D resource.
        /// </summary>
        public void Dispose() { }
    }

    public class IndexBuffer : IDisposable
    {
        private readonly byte[] data;

        public IndexBuffer(Device device, int sizeOfBufferInBytes, Usage usage, Pool pool, bool sixteenBitIndices)
        {
            data = new byte[sizeOfBufferInBytes];
        }

        public int SizeInBytes => data.Length;

        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags) =>
            new GraphicsStream(data, offsetToLock, sizeToLock == 0 ? data.Length - offsetToLock : sizeToLock);

        public void SetData(object data, int lockAtOffset, LockFlags flags) => Bytes.FromArray((Array)data, this.data, lockAtOffset);

        /// <summary>
        /// Unlock does nothing here because Lock returns a stream over the buffer's own bytes; MDX
        /// unlocks the Direct3D buffer.
        /// </summary>
        public void Unlock() { }
        public void Dispose() { }
    }

    public struct SurfaceDescription
    {
        public Format Format;
        public int Width, Height;
    }

    public class Surface : IDisposable
    {
        internal readonly byte[] Data;
        private readonly SurfaceDescription description;

        // Wraps a native surface (the D3DCreator.dll path, which does not run here).
        public Surface(IntPtr unmanagedObject) : this(0, 0, Format.Unknown) { }

        internal Surface(int width, int height, Format format)
        {
            description = new SurfaceDescription { Width = width, Height = height, Format = format };
            Data = new byte[width * height * BytesPerPixel(format)];
        }

        public SurfaceDescription Description => description;

        public GraphicsStream LockRectangle(LockFlags flags) => new GraphicsStream(Data, 0, Data.Length);

        public GraphicsStream LockRectangle(LockFlags flags, out int pitch)
        {
            pitch = description.Width * BytesPerPixel(description.Format);
            return LockRectangle(flags);
        }

        public void UnlockRectangle() { }
        public void Dispose() { }

        internal static int BytesPerPixel(Format format)
        {
            switch (format)
            {
                case Format.A8: return 1;
                case Format.R5G6B5: return 2;
                case Format.R8G8B8: return 3;
                default: return 4;
            }
        }

        // Fills every pixel with an ARGB colour, stored little-endian in the surface's format.
        internal void Fill(int argb)
        {
            byte a = (byte)(argb >> 24), r = (byte)(argb >> 16), g = (byte)(argb >> 8), b = (byte)argb;
            byte[] pixel;
            switch (description.Format)
            {
                case Format.A8: pixel = new[] { a }; break;
                case Format.R5G6B5:
                    int rgb565 = (r >> 3) << 11 | (g >> 2) << 5 | b >> 3;
                    pixel = new[] { (byte)rgb565, (byte)(rgb565 >> 8) };
                    break;
                case Format.R8G8B8: pixel = new[] { b, g, r }; break;
                default: pixel = new[] { b, g, r, a }; break;
            }
            for (int i = 0; i + pixel.Length <= Data.Length; i += pixel.Length) Buffer.BlockCopy(pixel, 0, Data, i, pixel.Length);
        }
    }

    public class BaseTexture : IDisposable
    {
        internal BaseTexture() { }
        /// <summary>
        /// Dispose does nothing here, unlike MDX, which releases the underlying Direct3D texture.
        /// </summary>
        public void Dispose() { }
    }

    public class Texture : BaseTexture
    {
        private readonly int width, height;
        private readonly Format format;
        private Surface surface;

        // Wraps a native texture (the D3DCreator.dll path, which does not run here).
        public Texture(IntPtr unmanagedObject) { }

        public Texture(Device device, int width, int height, int numLevels, Usage usage, Format format, Pool pool)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        /// <summary>
        /// Only the bitmap's width and height are kept; its pixels are not copied, whereas MDX
        /// fills the texture from the image.
        /// </summary>
        public Texture(Device device, Bitmap image, Usage usage, Pool pool)
            : this(device, image.Width, image.Height, 1, usage, Format.A8R8G8B8, pool) { }

        /// <summary>
        /// Only the image size is read; the pixel data is discarded, whereas the MDX loader fills
        /// the texture with the image.
        /// </summary>
        public Texture(Device device, Stream data, Usage usage, Pool pool)
        {
            ReadImageSize(data, out width, out height);
            format = Format.A8R8G8B8;
        }

        public SurfaceDescription GetLevelDescription(int level) =>
            new SurfaceDescription { Width = width, Height = height, Format = format };

        /// <summary>
        /// The level argument is ignored, so every level gives the one full-size surface, created
        /// zero-filled on first use; in MDX, each mip level has its own smaller surface.
        /// </summary>
        public Surface GetSurfaceLevel(int level) => surface ?? (surface = new Surface(width, height, format));

        // DDS keeps height and width at bytes 12 and 16; png and bmp go through System.Drawing.
        private static void ReadImageSize(Stream data, out int width, out int height)
        {
            var bytes = new MemoryStream();
            data.CopyTo(bytes);
            byte[] file = bytes.ToArray();
            if (file.Length >= 20 && file[0] == 'D' && file[1] == 'D' && file[2] == 'S' && file[3] == ' ')
            {
                height = BitConverter.ToInt32(file, 12);
                width = BitConverter.ToInt32(file, 16);
                return;
            }
            using (Image image = Image.FromStream(new MemoryStream(file)))
            {
                width = image.Width;
                height = image.Height;
            }
        }
    }

    public static class TextureLoader
    {
        public static Texture FromStream(Device device, Stream stream) => new Texture(device, stream, Usage.None, Pool.Managed);
    }
}
