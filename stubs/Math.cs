// Stand-in for Managed DirectX 9 (not available here): math computes as D3DX does (row vectors, A*B applies A then B).
using System;
using System.Runtime.InteropServices;
using N = System.Numerics;

namespace Microsoft.DirectX
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static Vector2 Add(Vector2 a, Vector2 b) => new Vector2(a.X + b.X, a.Y + b.Y);
        public static Vector2 Scale(Vector2 v, float s) => new Vector2(v.X * s, v.Y * s);
        public static Vector2 operator *(Vector2 v, float s) => Scale(v, s);

        public static Vector2 Normalize(Vector2 v)
        {
            float length = (float)Math.Sqrt(v.X * v.X + v.Y * v.Y);
            return length == 0 ? new Vector2() : new Vector2(v.X / length, v.Y / length);
        }

        public static Vector2 TransformCoordinate(Vector2 v, Matrix m)
        {
            float w = v.X * m.M14 + v.Y * m.M24 + m.M44;
            return new Vector2((v.X * m.M11 + v.Y * m.M21 + m.M41) / w, (v.X * m.M12 + v.Y * m.M22 + m.M42) / w);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public float Length() => (float)Math.Sqrt(LengthSq());
        public float LengthSq() => X * X + Y * Y + Z * Z;
        public void Add(Vector3 v) => this = this + v;
        public void Scale(float s) => this = this * s;
        public void Normalize() => this = Normalize(this);
        public void TransformCoordinate(Matrix m) => this = TransformCoordinate(this, m);

        public static Vector3 Add(Vector3 a, Vector3 b) => a + b;
        public static Vector3 Subtract(Vector3 a, Vector3 b) => a - b;
        public static Vector3 Multiply(Vector3 v, float s) => v * s;
        public static Vector3 Scale(Vector3 v, float s) => v * s;
        public static float Length(Vector3 v) => v.Length();
        public static float LengthSq(Vector3 v) => v.LengthSq();
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float s) => a + (b - a) * s;

        public static Vector3 Normalize(Vector3 v)
        {
            float length = v.Length();
            return length == 0 ? new Vector3() : v * (1 / length);
        }

        public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
        {
            float w = v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44;
            return new Vector3(
                (v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41) / w,
                (v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42) / w,
                (v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43) / w);
        }

        public static Vector3 TransformNormal(Vector3 v, Matrix m) => new Vector3(
            v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
            v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
            v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 v) => new Vector3(-v.X, -v.Y, -v.Z);
        public static Vector3 operator *(Vector3 v, float s) => new Vector3(v.X * s, v.Y * s, v.Z * s);
        public static Vector3 operator *(float s, Vector3 v) => v * s;
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object obj) => obj is Vector3 v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();

        internal N.Vector3 ToNumerics() => new N.Vector3(X, Y, Z);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static Vector4 operator *(Vector4 v, float s) => new Vector4(v.X * s, v.Y * s, v.Z * s, v.W * s);
    }

    // Same field order as System.Numerics.Matrix4x4, which uses the same row-vector convention.
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Identity => From(N.Matrix4x4.Identity);

        public static Matrix Multiply(Matrix a, Matrix b) => From(N.Matrix4x4.Multiply(a.ToNumerics(), b.ToNumerics()));
        public static Matrix operator *(Matrix a, Matrix b) => Multiply(a, b);

        // D3DX returns NULL for a singular matrix and MDX hands back the zero matrix.
        public static Matrix Invert(Matrix m) =>
            N.Matrix4x4.Invert(m.ToNumerics(), out N.Matrix4x4 inverse) ? From(inverse) : new Matrix();

        public static Matrix RotationX(float angle) => From(N.Matrix4x4.CreateRotationX(angle));
        public static Matrix RotationY(float angle) => From(N.Matrix4x4.CreateRotationY(angle));
        public static Matrix RotationZ(float angle) => From(N.Matrix4x4.CreateRotationZ(angle));

        public static Matrix RotationAxis(Vector3 axis, float angle) =>
            From(N.Matrix4x4.CreateFromAxisAngle(Vector3.Normalize(axis).ToNumerics(), angle));

        public static Matrix RotationQuaternion(Quaternion q) => From(N.Matrix4x4.CreateFromQuaternion(q.ToNumerics()));

        public static Matrix RotationYawPitchRoll(float yaw, float pitch, float roll) =>
            RotationZ(roll) * RotationX(pitch) * RotationY(yaw);

        public static Matrix Scaling(float x, float y, float z) => From(N.Matrix4x4.CreateScale(x, y, z));
        public static Matrix Scaling(Vector3 v) => Scaling(v.X, v.Y, v.Z);
        public static Matrix Translation(float x, float y, float z) => From(N.Matrix4x4.CreateTranslation(x, y, z));
        public static Matrix Translation(Vector3 v) => Translation(v.X, v.Y, v.Z);

        public static Matrix LookAtRH(Vector3 eye, Vector3 at, Vector3 up) =>
            From(N.Matrix4x4.CreateLookAt(eye.ToNumerics(), at.ToNumerics(), up.ToNumerics()));

        // Written out: System.Numerics throws on arguments that D3DX accepts.
        public static Matrix PerspectiveFovRH(float fieldOfViewY, float aspectRatio, float znear, float zfar)
        {
            float yScale = 1 / (float)Math.Tan(fieldOfViewY / 2);
            return new Matrix
            {
                M11 = yScale / aspectRatio, M22 = yScale,
                M33 = zfar / (znear - zfar), M34 = -1, M43 = znear * zfar / (znear - zfar)
            };
        }

        public static Matrix OrthoRH(float width, float height, float znear, float zfar) => new Matrix
        {
            M11 = 2 / width, M22 = 2 / height, M33 = 1 / (znear - zfar), M43 = znear / (znear - zfar), M44 = 1
        };

        private unsafe N.Matrix4x4 ToNumerics() { Matrix m = this; return *(N.Matrix4x4*)&m; }
        private static unsafe Matrix From(N.Matrix4x4 m) => *(Matrix*)&m;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Quaternion
    {
        public float X, Y, Z, W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        public static Quaternion Identity => new Quaternion(0, 0, 0, 1);

        public void Normalize() => this = From(N.Quaternion.Normalize(ToNumerics()));

        // D3DXQuaternionMultiply(q1, q2) = q2·q1: rotate by q1, then by q2.
        public static Quaternion Multiply(Quaternion q1, Quaternion q2) =>
            From(N.Quaternion.Concatenate(q1.ToNumerics(), q2.ToNumerics()));
        public static Quaternion operator *(Quaternion q1, Quaternion q2) => Multiply(q1, q2);

        public static Quaternion Invert(Quaternion q) => From(N.Quaternion.Inverse(q.ToNumerics()));

        public static Quaternion RotationAxis(Vector3 axis, float angle) =>
            From(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.ToNumerics()), angle));

        public static Quaternion RotationMatrix(Matrix m)
        {
            var rotation = new N.Matrix4x4(m.M11, m.M12, m.M13, 0, m.M21, m.M22, m.M23, 0, m.M31, m.M32, m.M33, 0, 0, 0, 0, 1);
            return From(N.Quaternion.CreateFromRotationMatrix(rotation));
        }

        public static Quaternion Slerp(Quaternion q1, Quaternion q2, float t)
        {
            float dot = q1.X * q2.X + q1.Y * q2.Y + q1.Z * q2.Z + q1.W * q2.W;
            float sign = dot < 0 ? -1 : 1;
            dot = Math.Abs(dot);
            float a = 1 - t, b = t;
            if (1 - dot > 0.001f)
            {
                double theta = Math.Acos(dot), sinTheta = Math.Sin(theta);
                a = (float)(Math.Sin((1 - t) * theta) / sinTheta);
                b = (float)(Math.Sin(t * theta) / sinTheta);
            }
            b *= sign;
            return new Quaternion(a * q1.X + b * q2.X, a * q1.Y + b * q2.Y, a * q1.Z + b * q2.Z, a * q1.W + b * q2.W);
        }

        public static void ToAxisAngle(Quaternion q, ref Vector3 axis, ref float angle)
        {
            axis = new Vector3(q.X, q.Y, q.Z);
            angle = 2 * (float)Math.Acos(q.W);
        }

        public override bool Equals(object obj) => obj is Quaternion q && X == q.X && Y == q.Y && Z == q.Z && W == q.W;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode() ^ W.GetHashCode();

        internal N.Quaternion ToNumerics() => new N.Quaternion(X, Y, Z, W);
        private static Quaternion From(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Plane
    {
        public float A, B, C, D;

        public static Plane FromPointNormal(Vector3 point, Vector3 normal) =>
            new Plane { A = normal.X, B = normal.Y, C = normal.Z, D = -Vector3.Dot(point, normal) };

        public static Plane FromPoints(Vector3 p1, Vector3 p2, Vector3 p3) =>
            FromPointNormal(p1, Vector3.Normalize(Vector3.Cross(p2 - p1, p3 - p1)));
    }

    public static class DXHelp
    {
        public static int GetTypeSize(Type type) => Marshal.SizeOf(type);
    }
}

namespace Microsoft.DirectX.Direct3D
{
    public struct IntersectInformation
    {
        public float U { get; internal set; }
        public float V { get; internal set; }
        public float Dist { get; internal set; }
    }

    public static class Geometry
    {
        // D3DXIntersectTri: two-sided ray/triangle test; hit = p0 + U(p1-p0) + V(p2-p0) = rayPos + Dist*rayDir.
        public static bool IntersectTri(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 rayPos, Vector3 rayDir,
            out IntersectInformation hit)
        {
            hit = new IntersectInformation();
            Vector3 edge1 = p1 - p0, edge2 = p2 - p0;
            Vector3 pvec = Vector3.Cross(rayDir, edge2);
            float det = Vector3.Dot(edge1, pvec);
            if (det == 0) return false;
            float inverse = 1 / det;
            Vector3 tvec = rayPos - p0;
            float u = Vector3.Dot(tvec, pvec) * inverse;
            if (u < 0 || u > 1) return false;
            Vector3 qvec = Vector3.Cross(tvec, edge1);
            float v = Vector3.Dot(rayDir, qvec) * inverse;
            if (v < 0 || u + v > 1) return false;
            float dist = Vector3.Dot(edge2, qvec) * inverse;
            if (dist < 0) return false;
            hit = new IntersectInformation { U = u, V = v, Dist = dist };
            return true;
        }
    }
}
