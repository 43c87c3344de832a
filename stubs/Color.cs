// Stand-in for Managed DirectX 9 (not available here): colour values and D3DXColor* operations compute as MDX does.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ColorValue
    {
        private const float ByteToFloat = 0.003921569f;
        private float r, g, b, a;

        public ColorValue(float red, float green, float blue) : this(red, green, blue, 1) { }
        public ColorValue(float red, float green, float blue, float alpha) { r = red; g = green; b = blue; a = alpha; }

        // As in MDX, the int overloads take 0..255 (so new ColorValue(1, 1, 1) is nearly black).
        public ColorValue(int red, int green, int blue) : this(red * ByteToFloat, green * ByteToFloat, blue * ByteToFloat, 1) { }
        public ColorValue(int red, int green, int blue, int alpha)
            : this(red * ByteToFloat, green * ByteToFloat, blue * ByteToFloat, alpha * ByteToFloat) { }

        public float Red { get => r; set => r = value; }
        public float Green { get => g; set => g = value; }
        public float Blue { get => b; set => b = value; }
        public float Alpha { get => a; set => a = value; }

        public int ToArgb() => (int)((uint)(a * 255) << 24 | ((uint)(r * 255) & 255) << 16
            | ((uint)(g * 255) & 255) << 8 | ((uint)(b * 255) & 255));

        public static ColorValue FromArgb(int argb) => new ColorValue(
            (byte)(argb >> 16) * ByteToFloat, (byte)(argb >> 8) * ByteToFloat, (byte)argb * ByteToFloat, (byte)(argb >> 24) * ByteToFloat);

        public static ColorValue FromColor(Color color) => FromArgb(color.ToArgb());
    }

    public static class ColorOperator
    {
        public static ColorValue Add(ColorValue c1, ColorValue c2) =>
            new ColorValue(c1.Red + c2.Red, c1.Green + c2.Green, c1.Blue + c2.Blue, c1.Alpha + c2.Alpha);

        public static ColorValue Lerp(ColorValue c1, ColorValue c2, float s) => new ColorValue(
            c1.Red + s * (c2.Red - c1.Red), c1.Green + s * (c2.Green - c1.Green),
            c1.Blue + s * (c2.Blue - c1.Blue), c1.Alpha + s * (c2.Alpha - c1.Alpha));

        public static ColorValue Modulate(ColorValue c1, ColorValue c2) =>
            new ColorValue(c1.Red * c2.Red, c1.Green * c2.Green, c1.Blue * c2.Blue, c1.Alpha * c2.Alpha);

        public static ColorValue Scale(ColorValue c, float s) => new ColorValue(c.Red * s, c.Green * s, c.Blue * s, c.Alpha * s);

        // D3DX converts back to a D3DCOLOR by clamping to [0, 1] and rounding.
        public static Color Scale(Color c, float s)
        {
            ColorValue v = Scale(ColorValue.FromColor(c), s);
            return Color.FromArgb(ToByte(v.Alpha), ToByte(v.Red), ToByte(v.Green), ToByte(v.Blue));
        }

        private static int ToByte(float f) => (int)(Math.Min(Math.Max(f, 0), 1) * 255 + 0.5f);
    }

    /// <summary>
    /// This stub's Material holds only diffuse, ambient and emissive colours, whereas the MDX
    /// Material also carries Specular and SpecularSharpness.
    /// </summary>
    public struct Material
    {
        private ColorValue diffuse, ambient, emissive;

        public Color Diffuse { get => Color.FromArgb(diffuse.ToArgb()); set => diffuse = ColorValue.FromColor(value); }
        public Color Ambient { get => Color.FromArgb(ambient.ToArgb()); set => ambient = ColorValue.FromColor(value); }
        public Color Emissive { get => Color.FromArgb(emissive.ToArgb()); set => emissive = ColorValue.FromColor(value); }
        public ColorValue DiffuseColor => diffuse;
        public ColorValue AmbientColor => ambient;
        public ColorValue EmissiveColor => emissive;
    }
}
