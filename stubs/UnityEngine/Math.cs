// Stand-in for Unity's plain math types: Vector2/3/4, Rect, RectOffset, Color, Color32, Matrix4x4 (GUI scaling) and Mathf.

using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        /// <summary>
        /// This stub has no ToString, so a Vector2 prints as its type name, unlike Unity, which
        /// prints the coordinates.
        /// </summary>
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static Vector2 one => new(1, 1);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector4
    {
        /// <summary>
        /// The values are dropped: this Vector4 holds nothing, unlike Unity's, which keeps x, y, z
        /// and w.
        /// </summary>
        public Vector4(float x, float y, float z, float w) { }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => (RectOffset)MemberwiseClone();
    }

    public struct Color
    {
        /// <summary>
        /// The channels are dropped, so white, clear and every other Color are the same empty value
        /// here.
        /// </summary>
        public Color(float r, float g, float b, float a) { }
        public static Color white => new(1, 1, 1, 1);
        public static Color clear => new(0, 0, 0, 0);
    }

    public struct Color32
    {
        public Color32(byte r, byte g, byte b, byte a) { }
        /// <summary>
        /// Every Color32 becomes the all-zero Color here, whereas Unity scales each byte to the 0
        /// to 1 range.
        /// </summary>
        public static implicit operator Color(Color32 c) => default;
    }

    // Only the affine part (rows 0-2) takes part; GUI matrices have no projection.
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23;
        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1 };
        public static Matrix4x4 Scale(Vector3 v) => new() { m00 = v.x, m11 = v.y, m22 = v.z };

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Matrix4x4 inverse
        {
            get
            {
                // The 3x3 part through its adjugate, then the translation moved back through it.
                float c00 = m11 * m22 - m12 * m21, c01 = m02 * m21 - m01 * m22, c02 = m01 * m12 - m02 * m11;
                float c10 = m12 * m20 - m10 * m22, c11 = m00 * m22 - m02 * m20, c12 = m02 * m10 - m00 * m12;
                float c20 = m10 * m21 - m11 * m20, c21 = m01 * m20 - m00 * m21, c22 = m00 * m11 - m01 * m10;
                float det = m00 * c00 + m01 * c10 + m02 * c20;
                if (det == 0) return default;
                var r = new Matrix4x4
                {
                    m00 = c00 / det, m01 = c01 / det, m02 = c02 / det,
                    m10 = c10 / det, m11 = c11 / det, m12 = c12 / det,
                    m20 = c20 / det, m21 = c21 / det, m22 = c22 / det,
                };
                var t = r.MultiplyPoint3x4(new Vector3(m03, m13, m23));
                (r.m03, r.m13, r.m23) = (-t.x, -t.y, -t.z);
                return r;
            }
        }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Ceil(float v) => MathF.Ceiling(v);
    }
}
