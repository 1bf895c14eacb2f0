// Stand-in for UnityEngine.Rect (Unity engine): plain 2D axis-aligned rectangle as Unity defines it.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        float m_x, m_y, m_width, m_height;

        public Rect(float x, float y, float width, float height)
        {
            m_x = x; m_y = y; m_width = width; m_height = height;
        }

        public Rect(Vector2 position, Vector2 size)
        {
            m_x = position.x; m_y = position.y; m_width = size.x; m_height = size.y;
        }

        public float x { get => m_x; set => m_x = value; }
        public float y { get => m_y; set => m_y = value; }
        public float width { get => m_width; set => m_width = value; }
        public float height { get => m_height; set => m_height = value; }

        public Vector2 position
        {
            get => new Vector2(m_x, m_y);
            set { m_x = value.x; m_y = value.y; }
        }

        public Vector2 size
        {
            get => new Vector2(m_width, m_height);
            set { m_width = value.x; m_height = value.y; }
        }

        // Moving the center keeps the size.
        public Vector2 center
        {
            get => new Vector2(m_x + m_width * 0.5f, m_y + m_height * 0.5f);
            set { m_x = value.x - m_width * 0.5f; m_y = value.y - m_height * 0.5f; }
        }

        // Setting a min edge keeps the matching max edge where it was.
        public float xMin
        {
            get => m_x;
            set { float oldMax = xMax; m_x = value; m_width = oldMax - m_x; }
        }

        public float yMin
        {
            get => m_y;
            set { float oldMax = yMax; m_y = value; m_height = oldMax - m_y; }
        }

        public float xMax
        {
            get => m_x + m_width;
            set => m_width = value - m_x;
        }

        public float yMax
        {
            get => m_y + m_height;
            set => m_height = value - m_y;
        }

        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);

        // Min edges inclusive, max edges exclusive (a rect with negative width or height contains nothing).
        public bool Contains(Vector2 point)
        {
            return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        }

        public bool Contains(Vector3 point) => Contains(new Vector2(point.x, point.y));

        public static bool operator ==(Rect a, Rect b) => a.m_x == b.m_x && a.m_y == b.m_y && a.m_width == b.m_width && a.m_height == b.m_height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);

        public bool Equals(Rect other) => m_x.Equals(other.m_x) && m_y.Equals(other.m_y) && m_width.Equals(other.m_width) && m_height.Equals(other.m_height);
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => m_x.GetHashCode() ^ (m_width.GetHashCode() << 2) ^ (m_y.GetHashCode() >> 2) ^ (m_height.GetHashCode() >> 1);

        public override string ToString()
        {
            IFormatProvider fp = CultureInfo.InvariantCulture;
            return "(x:" + m_x.ToString("F2", fp) + ", y:" + m_y.ToString("F2", fp) + ", width:" + m_width.ToString("F2", fp) + ", height:" + m_height.ToString("F2", fp) + ")";
        }
    }
}
