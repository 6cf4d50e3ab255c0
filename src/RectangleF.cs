using System;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// Axis-aligned rectangle in float world units. Top-left is (X, Y); Y grows downward as in
    /// XNA's Rectangle, into which it converts implicitly (truncating to whole pixels).
    /// The "More" variants treat touching edges as overlapping (inclusive comparisons).
    /// </summary>
    public struct RectangleF
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public RectangleF(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        #region Properties

        public float Left { get { return X; } }
        public float Right { get { return X + Width; } }
        public float Top { get { return Y; } }
        public float Bottom { get { return Y + Height; } }

        public Vector2 Center
        {
            get { return new Vector2(X + Width * 0.5f, Y + Height * 0.5f); }
        }

        public Vector2 Location
        {
            get { return new Vector2(X, Y); }
            set { X = value.X; Y = value.Y; }
        }

        public Vector2 Size
        {
            get { return new Vector2(Width, Height); }
            set { Width = value.X; Height = value.Y; }
        }

        public bool IsEmpty
        {
            get { return Width <= 0 || Height <= 0; }
        }

        #endregion

        #region Corners

        public Vector2 GetTopLeft() { return new Vector2(X, Y); }
        public Vector2 GetTopRight() { return new Vector2(X + Width, Y); }
        public Vector2 GetTopCenter() { return new Vector2(X + Width * 0.5f, Y); }
        public Vector2 GetBottomLeft() { return new Vector2(X, Y + Height); }
        public Vector2 GetBottomRight() { return new Vector2(X + Width, Y + Height); }
        public Vector2 GetBottomCenter() { return new Vector2(X + Width * 0.5f, Y + Height); }

        public Vector2 GetSize() { return new Vector2(Width, Height); }

        public Vector2 GetPosition() { return new Vector2(X, Y); }

        public void SetPosition(Vector2 position)
        {
            X = position.X;
            Y = position.Y;
        }

        #endregion

        #region Tests

        /// <summary>
        /// Strict overlap: rectangles that only touch do not intersect.
        /// </summary>
        public bool Intersects(RectangleF other)
        {
            return other.Left < Right && Left < other.Right &&
                   other.Top < Bottom && Top < other.Bottom;
        }

        /// <summary>
        /// Inclusive overlap: touching edges count, so a zero-height probe lying on an edge hits.
        /// </summary>
        public bool IntersectsMore(RectangleF other)
        {
            return other.Left <= Right && Left <= other.Right &&
                   other.Top <= Bottom && Top <= other.Bottom;
        }

        /// <summary>
        /// Half-open containment as in XNA: the left and top edges are inside, the right and
        /// bottom edges are not.
        /// </summary>
        public bool Contains(Vector2 point)
        {
            return Contains(point.X, point.Y);
        }

        public bool Contains(float x, float y)
        {
            return x >= Left && x < Right && y >= Top && y < Bottom;
        }

        /// <summary>
        /// True when other lies wholly inside this rectangle (shared edges allowed).
        /// </summary>
        public bool Contains(RectangleF other)
        {
            return other.Left >= Left && other.Right <= Right &&
                   other.Top >= Top && other.Bottom <= Bottom;
        }

        /// <summary>
        /// Inclusive containment: points on the edges are inside.
        /// </summary>
        public bool ContainsMore(Vector2 point)
        {
            return ContainsMore(point.X, point.Y);
        }

        public bool ContainsMore(float x, float y)
        {
            return x >= Left && x <= Right && y >= Top && y <= Bottom;
        }

        /// <summary>
        /// True when this rectangle spans part of [platformLeft, platformRight] horizontally and
        /// crosses the platform line platformY.
        /// </summary>
        public bool IntersectsPlatform(float platformLeft, float platformRight, float platformY)
        {
            return Right > platformLeft && Left < platformRight &&
                   Top < platformY && Bottom > platformY;
        }

        /// <summary>
        /// How far this rectangle overlaps other on each axis. The sign gives the direction that
        /// pushes this rectangle out of other; zero when they do not overlap.
        /// </summary>
        public Vector2 GetIntersectionDepth(ref RectangleF other)
        {
            float halfWidthA = Width / 2.0f;
            float halfHeightA = Height / 2.0f;
            float halfWidthB = other.Width / 2.0f;
            float halfHeightB = other.Height / 2.0f;

            float distanceX = (Left + halfWidthA) - (other.Left + halfWidthB);
            float distanceY = (Top + halfHeightA) - (other.Top + halfHeightB);
            float minDistanceX = halfWidthA + halfWidthB;
            float minDistanceY = halfHeightA + halfHeightB;

            if (Math.Abs(distanceX) >= minDistanceX || Math.Abs(distanceY) >= minDistanceY)
            {
                return Vector2.Zero;
            }

            float depthX = distanceX > 0 ? minDistanceX - distanceX : -minDistanceX - distanceX;
            float depthY = distanceY > 0 ? minDistanceY - distanceY : -minDistanceY - distanceY;
            return new Vector2(depthX, depthY);
        }

        #endregion

        #region Modifiers

        public void Inflate(float horizontalAmount, float verticalAmount)
        {
            X -= horizontalAmount;
            Y -= verticalAmount;
            Width += horizontalAmount * 2;
            Height += verticalAmount * 2;
        }

        public void Offset(float offsetX, float offsetY)
        {
            X += offsetX;
            Y += offsetY;
        }

        public void Offset(Vector2 amount)
        {
            X += amount.X;
            Y += amount.Y;
        }

        #endregion

        #region Statics

        public static RectangleF Union(RectangleF a, RectangleF b)
        {
            float left = Math.Min(a.Left, b.Left);
            float top = Math.Min(a.Top, b.Top);
            return new RectangleF(left, top, Math.Max(a.Right, b.Right) - left, Math.Max(a.Bottom, b.Bottom) - top);
        }

        /// <summary>
        /// The overlap of a and b, edges inclusive; an empty rectangle when they are apart.
        /// </summary>
        public static RectangleF IntersectMore(RectangleF a, RectangleF b)
        {
            if (!a.IntersectsMore(b))
            {
                return new RectangleF();
            }
            float left = Math.Max(a.Left, b.Left);
            float top = Math.Max(a.Top, b.Top);
            return new RectangleF(left, top, Math.Min(a.Right, b.Right) - left, Math.Min(a.Bottom, b.Bottom) - top);
        }

        #endregion

        #region Operators

        public static bool operator ==(RectangleF a, RectangleF b)
        {
            return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        }

        public static bool operator !=(RectangleF a, RectangleF b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is RectangleF && this == (RectangleF)obj;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode() ^ Width.GetHashCode() ^ Height.GetHashCode();
        }

        public static implicit operator RectangleF(Rectangle rect)
        {
            return new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public static implicit operator Rectangle(RectangleF rect)
        {
            return new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
        }

        #endregion
    }
}
