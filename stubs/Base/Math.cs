// Stand-in for the product's math library (Velletra.Base.Math): vectors, colours, 3x4 affine matrices, angles, random strings.
using System.Security.Cryptography;

namespace Velletra.Base.Math
{
    public struct Float3
    {
        public float X, Y, Z;

        public Float3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float Length => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Float3 operator *(Float3 v, float f) => new Float3(v.X * f, v.Y * f, v.Z * f);
        public static float Dot(Float3 a, Float3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Float3 Cross(Float3 a, Float3 b) => new Float3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    public struct Float4
    {
        public float X, Y, Z, W;

        public Float4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        // The point at the origin (W = 1).
        public static Float4 Origin => new Float4(0, 0, 0, 1);
    }

    public struct Color4F
    {
        public float R, G, B, A;

        public Color4F(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public static Color4F White => new Color4F(1, 1, 1, 1);
        public static Color4F Black => new Color4F(0, 0, 0, 1);
    }

    // Affine 3x4 matrix as columns: A, B, C are the images of the X, Y, Z axes, D the translation.
    public struct Matrix34
    {
        public Float3 A, B, C, D;

        public Matrix34(Float3 a, Float3 b, Float3 c, Float3 d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        // Column lengths; X is negated when the matrix mirrors (negative determinant).
        public static Float3 FactorScale(Matrix34 m)
        {
            float sx = m.A.Length;
            if (Float3.Dot(Float3.Cross(m.A, m.B), m.C) < 0)
                sx = -sx;
            return new Float3(sx, m.B.Length, m.C.Length);
        }

        // Fixed-axis Euler angles in radians (rotate about X, then Y, then Z) of the scale-free rotation.
        public static Float3 FactorFixed(Matrix34 m)
        {
            var s = FactorScale(m);
            var a = s.X != 0 ? m.A * (1 / s.X) : new Float3(1, 0, 0);
            var b = s.Y != 0 ? m.B * (1 / s.Y) : new Float3(0, 1, 0);
            var c = s.Z != 0 ? m.C * (1 / s.Z) : new Float3(0, 0, 1);
            float y = (float)System.Math.Asin(System.Math.Clamp(-a.Z, -1f, 1f));
            if (System.Math.Abs(a.Z) > 0.99999f)
                return new Float3((float)System.Math.Atan2(-c.Y, b.Y), y, 0);
            return new Float3((float)System.Math.Atan2(b.Z, c.Z), y, (float)System.Math.Atan2(a.Y, a.X));
        }
    }

    public static class Angle
    {
        public static float RadiansToDegrees(float radians) => radians * (180f / (float)System.Math.PI);
    }

    public static class Rand
    {
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        // Letters of both cases and digits, from a cryptographic generator.
        public static string RandomString(int length) => RandomNumberGenerator.GetString(Chars, length);
    }
}
