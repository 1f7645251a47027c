// Stands for the maths of Microsoft.Xna.Framework (Vector2, Vector3, Quaternion, Matrix): the
// members the lamp scanner calls, handing the work on to System.Numerics (same row-vector rules).
using N = System.Numerics;

namespace Microsoft.Xna.Framework
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        N.Vector2 V => new N.Vector2(X, Y);
        static Vector2 Of(N.Vector2 v) => new Vector2(v.X, v.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => Of(a.V - b.V);
        public static float Distance(Vector2 a, Vector2 b) => N.Vector2.Distance(a.V, b.V);
        public static float Dot(Vector2 a, Vector2 b) => N.Vector2.Dot(a.V, b.V);
        public static Vector2 Normalize(Vector2 v) => Of(N.Vector2.Normalize(v.V));
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        N.Vector3 V => new N.Vector3(X, Y, Z);
        static Vector3 Of(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => Of(a.V + b.V);
        public static Vector3 operator -(Vector3 a, Vector3 b) => Of(a.V - b.V);
        public static Vector3 operator /(Vector3 a, float d) => Of(a.V / d);
        public static Vector3 Transform(Vector3 v, Quaternion q) => Of(N.Vector3.Transform(v.V, q.Q));
        public static Vector3 Transform(Vector3 v, Matrix m) => Of(N.Vector3.Transform(v.V, m.M));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => Of(N.Vector3.Lerp(a.V, b.V, t));
        public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a.V, b.V);
    }

    public struct Quaternion
    {
        public float X, Y, Z, W;
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static Quaternion Identity => new Quaternion(0, 0, 0, 1);
        internal N.Quaternion Q => new N.Quaternion(X, Y, Z, W);
    }

    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;
        public Matrix(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
            float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14; M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34; M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }
        public static Matrix Identity => Of(N.Matrix4x4.Identity);
        internal N.Matrix4x4 M => new N.Matrix4x4(M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
        static Matrix Of(N.Matrix4x4 m) => new Matrix(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);
        public static Matrix operator *(Matrix a, Matrix b) => Of(a.M * b.M);
    }
}
