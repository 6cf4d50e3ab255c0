/*
 * Models a 2D collision shape as a value type: an axis-aligned rectangle, a rotated rectangle, a
 * circle, or a MULTI group of child shapes. It tests that shape against other shapes, plain
 * rectangles and rays. Every shape stores a center plus full width and height extents, and circles
 * also keep a radius with extents held at twice that radius. Intersection requests go through
 * ComputeIntersection, which dispatches on both types to a pairwise test; that test also writes a
 * push-back vector from GetIntersectionDepth or the separating-axis routine. The AOE and Deepest
 * methods wrap that dispatch, skip DISABLED shapes, recurse into MULTI children and turn push-back
 * into side flags, contact positions and normals, while MULTI shapes cache a union bounding box of
 * their children that is refreshed after copying, scaling or rotating.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    /// <summary>
    /// Marker type whose single value selects the field-initializing constructor below, so chained
    /// constructors can have every struct field definitely assigned before their own setup runs.
    /// </summary>
    enum THDummyEnum {
        DUMMY
    }    
    
    /// <summary>
    /// Assigning or passing this struct copies its fields, but mChildCollidables is an array
    /// reference, so a plain copy shares the same children; the copy constructor allocates a fresh
    /// child array for MULTI shapes.
    /// </summary>
    struct THCollidable {
        /// <summary>
        /// Selects which intersection routine and which transform rules apply; LocalRotateAndScale
        /// can change a RECTANGLE into an ORIENTEDRECTANGLE.
        /// </summary>
        public THCollidableType mType;
        public THSpriteCollisionFlags mCollisionFlags;
        public string mName;
        /// <summary>
        /// Center of the shape; all edges are derived as this center plus or minus half the
        /// extents.
        /// </summary>
        public Vector2 mCenter;
        /// <summary>
        /// Children of a MULTI shape, null for other types when built through the base constructor;
        /// result entries record positions in this array as mMultiCollidableIndex.
        /// </summary>
        public THCollidable[] mChildCollidables;
        /// <summary>
        /// Full width and height, not half sizes: extents (10, 4) at center (0, 0) give left -5,
        /// right 5, top -2 and bottom 2.
        /// </summary>
        public Vector2 mExtents;
        /// <summary>
        /// Read by the circle tests; for MULTI it holds the first child's radius after a bounds
        /// refresh.
        /// </summary>
        public float mRadius;
        /// <summary>
        /// Rotation in radians, read only when mType is ORIENTEDRECTANGLE; LocalRotateAndScale adds
        /// 2π to negatives and takes the remainder by 2π before storing it.
        /// </summary>
        public float mAngle;

        /// <summary>
        /// Sets every field to a neutral value: a zero-size RECTANGLE with no flags, no name and no
        /// children. Every other constructor chains here first and then overwrites what it needs.
        /// </summary>
        public THCollidable(THDummyEnum dummy) {
            mType = THCollidableType.RECTANGLE;
            mCollisionFlags = THSpriteCollisionFlags.NONE;
            mRadius = 0f;
            mAngle = 0f;
            mName = null;
            mCenter = Vector2.Zero;
            mExtents = Vector2.Zero;
            mChildCollidables = null;
        }

        public THCollidable(RectangleF bounds)
            : this(THDummyEnum.DUMMY) {
            InitFromRectangle(bounds);
        }

        public THCollidable(Vector2 center, float radius)
            : this(THDummyEnum.DUMMY) {
            InitFromCircle(center, radius);
        }

        /// <summary>
        /// Builds an axis-aligned rectangle from corner coordinates through InitFromPoints.
        /// </summary>
        internal THCollidable(float minX, float minY, float maxX, float maxY)
            : this(THDummyEnum.DUMMY) {
            InitFromPoints(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Non-MULTI types get zero extents and radius. MULTI is rejected because its child array
        /// length has to be known at construction.
        /// </summary>
        public THCollidable(THCollidableType type)
            : this(THDummyEnum.DUMMY) {
            mType = type;
            if (type == THCollidableType.MULTI)
                throw new Exception("Must specify a count when creating multicollidables.");
        }

        /// <summary>
        /// For MULTI, allocates numChildren empty slots that SetChild or SetChildCollision must
        /// fill. For other types the count is ignored and children stay null. A negative count
        /// makes the array allocation throw.
        /// </summary>
        public THCollidable(THCollidableType type, int numChildren)
            : this(THDummyEnum.DUMMY) {        	
            mType = type;
            if (type == THCollidableType.MULTI)
                mChildCollidables = new THCollidable[numChildren];
        }

        /// <summary>
        /// Builds an axis-aligned rectangle directly from a center and a full size, without
        /// converting from corners.
        /// </summary>
        public THCollidable(Vector2 center, Vector2 extents)
            : this(THDummyEnum.DUMMY) {
            mType = THCollidableType.RECTANGLE;
            mCenter = center;
            mExtents = extents;
        }

        /// <summary>
        /// Through CopyFrom, MULTI children are copied into a new array, so the new shape does not
        /// share its child array with other.
        /// </summary>
        public THCollidable(THCollidable other)
            : this(THDummyEnum.DUMMY) {
            CopyFrom(other);
        }

        /// <summary>
        /// Sprite data gives a rectangle as a corner position plus a size, which InitFromRectangle
        /// turns into a center and extents. A circle comes as a center plus radius. Any other type
        /// keeps only its type and flags, with zero geometry.
        /// </summary>
        public THCollidable(THSpriteCollisionData colData)
            : this(THDummyEnum.DUMMY) {
            mType = colData.mType;
            mCollisionFlags = (THSpriteCollisionFlags)colData.mCollisionFlags;
            if (colData.mType == THCollidableType.RECTANGLE) {
                Rectangle rect = new Rectangle();
                rect.X = colData.mX;
                rect.Y = colData.mY;
                rect.Width = colData.mWidth;
                rect.Height = colData.mHeight;
                InitFromRectangle(rect);
            } else if (colData.mType == THCollidableType.CIRCLE) {
                InitFromCircle(new Vector2(colData.mX, colData.mY), colData.mRadius);
            }
        }

        /// <summary>
        /// Unlike the sprite-data constructor, this reads the center and size directly, so mCenterX
        /// and mCenterY are taken as a center, not a corner. For a circle the extents are not
        /// recomputed from the radius.
        /// </summary>
        public THCollidable(THMSCollisionData colData)
            : this(THDummyEnum.DUMMY) {
            mType = colData.mType;
            mCollisionFlags = (THSpriteCollisionFlags)colData.mCollisionFlags;
            mCenter.X = colData.mCenterX;
            mCenter.Y = colData.mCenterY;
            mExtents.X = colData.mWidth;
            mExtents.Y = colData.mHeight;
            mRadius = colData.mRadius;
        }

        internal THCollidableType GetCollidableType() {
            return mType;
        }

        /// <summary>
        /// Keeps the existing radius and angle; only the type, center and size change.
        /// </summary>
        internal void InitFromRectangle(RectangleF bounds) {
            mType = THCollidableType.RECTANGLE;
            mCenter = bounds.Center;
            mExtents.X = bounds.Width;
            mExtents.Y = bounds.Height;
        }

        /// <summary>
        /// Example: min (2, 4) and max (10, 8) give extents (8, 4) and center (6, 6). No reordering
        /// is done, so a max below its min yields a negative extent.
        /// </summary>
        internal void InitFromPoints(float minX, float minY, float maxX, float maxY) {
            mType = THCollidableType.RECTANGLE;
            mExtents.X = maxX - minX;
            mExtents.Y = maxY - minY;
            mCenter = new Vector2(minX + mExtents.X * 0.5f, minY + mExtents.Y * 0.5f);
        }

        /// <summary>
        /// Extents are set to the diameter so the edge getters and bounding rectangles cover the
        /// circle; radius 3 gives extents (6, 6).
        /// </summary>
        internal void InitFromCircle(Vector2 center, float radius) {
            mType = THCollidableType.CIRCLE;
            mRadius = radius;
            mCenter = center;
            mExtents.X = (float)(radius * 2);
            mExtents.Y = (float)(radius * 2);
        }

        /// <summary>
        /// Copies geometry, flags and angle but not mName. Other's child array must be non-null
        /// when other is MULTI.
        /// </summary>
        internal void CopyFrom(THCollidable other) {
            mType = other.mType;
            mCollisionFlags = other.mCollisionFlags;
            mExtents = other.mExtents;
            mRadius = other.mRadius;
            mCenter = other.mCenter;
            mAngle = other.mAngle;
            if (other.mType == THCollidableType.MULTI) {
                // Reuses this shape's child array when its length already matches, otherwise
                // allocates one. Each slot then gets a copy made through the copy constructor, so
                // nested MULTI children are copied recursively.
                if (mChildCollidables == null || mChildCollidables.Length != other.mChildCollidables.Length) {
                    mChildCollidables = new THCollidable[other.mChildCollidables.Length];
                }
                for (int i = 0; i < mChildCollidables.Length; i++) {
                    mChildCollidables[i] = new THCollidable(other.mChildCollidables[i]);
                }
                // Recomputes center, extents and radius from the copied children, replacing the
                // values copied from other above.
                UpdateMultiCollidableBounds();
            }
            // Gotta do this again since if a previous assignment of a MULTI collision leaves a previous CIRCLE or whatever type
            // that collidable will break.
            mType = other.mType;
        }

        public THSpriteCollisionFlags GetCollisionFlags() {
            return mCollisionFlags;
        }

        internal void SetCenter(Vector2 center) {
            mCenter = center;
        }

        public Vector2 GetCenter() {
            return mCenter;
        }

        /// <summary>
        /// Uses the unrotated height, so for an oriented rectangle this is the top of the unrotated
        /// box. Top is the smaller Y, matching GetTop.
        /// </summary>
        public Vector2 GetTopCenter() {
            return new Vector2(mCenter.X, mCenter.Y - mExtents.Y * 0.5f);
        }

        /// <summary>
        /// Ignored for every type except RECTANGLE, so circles keep extents tied to their radius
        /// and oriented or MULTI shapes keep theirs.
        /// </summary>
        internal void SetExtents(Vector2 extents) {
            if (mType == THCollidableType.RECTANGLE) {
                mExtents = extents;
            }
        }

        public Vector2 GetExtents() {
            return mExtents;
        }

        public float GetWidth() {
            return mExtents.X;
        }

        public float GetHeight() {
            return mExtents.Y;
        }

        /// <summary>
        /// Keeps the extents equal to the diameter, as InitFromCircle does; the type is not
        /// changed.
        /// </summary>
        internal void SetRadius(float radius) {
            mRadius = radius;
            mExtents.X = radius * 2f;
            mExtents.Y = radius * 2f;
        }

        public float GetRadius() {
            return mRadius;
        }

        /// <summary>
        /// The edge getters ignore mAngle, so for an oriented rectangle they describe the unrotated
        /// box around the center.
        /// </summary>
        public float GetLeft() {
            return mCenter.X - mExtents.X * 0.5f;
        }

        public float GetRight() {
            return mCenter.X + mExtents.X * 0.5f;
        }

        public float GetTop() {
            return mCenter.Y - mExtents.Y * 0.5f;
        }

        public float GetBottom() {
            return mCenter.Y + mExtents.Y * 0.5f;
        }

        /// <summary>
        /// Static form of CreateOrthogonalBoundingRect that writes into a caller-owned rectangle;
        /// it also ignores mAngle.
        /// </summary>
        public static void GetBoundingRect(THCollidable inputBounds, ref RectangleF outputRect) {
            outputRect.X = inputBounds.mCenter.X - inputBounds.mExtents.X * 0.5f;
            outputRect.Y = inputBounds.mCenter.Y - inputBounds.mExtents.Y * 0.5f;
            outputRect.Width = inputBounds.mExtents.X;
            outputRect.Height = inputBounds.mExtents.Y;
        }

        /// <summary>
        /// Axis-aligned box from center and extents that ignores rotation; circle-versus-oriented
        /// tests and every unrotated shape use it.
        /// </summary>
        private RectangleF CreateOrthogonalBoundingRect() {
            RectangleF boundingRect = new RectangleF();
            boundingRect.X = mCenter.X - mExtents.X * 0.5f;
            boundingRect.Y = mCenter.Y - mExtents.Y * 0.5f;
            boundingRect.Width = mExtents.X;
            boundingRect.Height = mExtents.Y;
            return boundingRect;
        }
        
        /// <summary>
        /// For a rotated oriented rectangle, rotates the corner half-vectors (+x, +y) and (-x, +y)
        /// and keeps the largest absolute X and Y. That bounds all four corners, since the other
        /// two are their negations. Example: extents (4, 2) at 90° rotate (2, 1) to about (-1, 2)
        /// and (-2, 1) to about (-1, -2), giving half size (1, 2) and a 2 by 4 box.
        /// </summary>
        public RectangleF CreateBoundingRect() {
            if (mType == THCollidableType.ORIENTEDRECTANGLE && mAngle != 0.0f) {
                Matrix orientationMatrix = Matrix.CreateRotationZ(mAngle);
                Vector2 halfExtents = (mExtents * 0.5f);
                Vector2 halfVerticalExtents = new Vector2(-halfExtents.X, halfExtents.Y);
                halfExtents = Vector2.Transform(halfExtents, orientationMatrix);
                halfVerticalExtents = Vector2.Transform(halfVerticalExtents, orientationMatrix);
                Vector2 newHalfExtents = new Vector2();
                newHalfExtents.X = Math.Max(Math.Abs(halfExtents.X), Math.Abs(halfVerticalExtents.X));
                newHalfExtents.Y = Math.Max(Math.Abs(halfExtents.Y), Math.Abs(halfVerticalExtents.Y));
                // Doubling turns the half sizes back into full width and height, so the rectangle
                // math below follows the extents convention.
                newHalfExtents *= 2;
                RectangleF boundingRect = new RectangleF();
                boundingRect.X = mCenter.X - newHalfExtents.X * 0.5f;
                boundingRect.Y = mCenter.Y - newHalfExtents.Y * 0.5f;
                boundingRect.Width = newHalfExtents.X;
                boundingRect.Height = newHalfExtents.Y;
                return boundingRect;
            }
            return CreateOrthogonalBoundingRect();
        }

        /// <summary>
        /// Returns an axis-aligned RECTANGLE that encloses this shape; flags and children are not
        /// carried over.
        /// </summary>
        public THCollidable CreateBoundingCollidable() {
            return new THCollidable(CreateBoundingRect());
        }

        /// <summary>
        /// Transforms a shape given in a parent's local space. It scales the shape and applies the
        /// rotation to its size or orientation, then mirrors the center for each flip flag, scales
        /// it and rotates it about the local origin.
        /// </summary>
        internal void LocalRotateAndScale(float angle, Vector2 scale, SpriteEffects flip) {
            switch (mType) {
                case THCollidableType.RECTANGLE:
                    Vector2 scaledExtents = mExtents * scale;
                    // A negative angle gets 2π added once before the remainder, so -π/2 becomes
                    // 3π/2.
                    if (angle < 0) {
                        angle += MathHelper.TwoPi;
                    }
                    float flooredAngle = angle % MathHelper.TwoPi;
                    // At 0 and π the box stays axis-aligned with unchanged width and height, so
                    // the type stays RECTANGLE. The float comparisons are exact, so only these
                    // exact values skip the rotation.
                    if (flooredAngle != 0 && 
                        flooredAngle != MathHelper.Pi) {
                        if (flooredAngle == MathHelper.PiOver2 || 
                            flooredAngle == (float)(MathHelper.PiOver2 * 3f)) {
                            // 90 and 270 degrees are just widths and heights getting swapped
                            scaledExtents = new Vector2(scaledExtents.Y, scaledExtents.X);
                            mAngle = 0.0f;
                        } else {
                            // Any other angle turns the box into an oriented rectangle that stores
                            // the normalized angle, so later intersection calls route it to the
                            // separating-axis test.
                            mType = THCollidableType.ORIENTEDRECTANGLE;
                            mAngle = flooredAngle;
                        }
                    }
                    // Stores the scaled extents, with width and height swapped for quarter turns.
                    mExtents = scaledExtents;
                    break;
                // The scale applies in the rectangle's own unrotated frame, and the new angle is
                // added to the stored one before normalizing.
                case THCollidableType.ORIENTEDRECTANGLE:
                    mExtents *= scale;
                    angle += mAngle;
                    if (angle < 0) {
                        angle += MathHelper.TwoPi;
                    }
                    float totalFlooredAngle = angle % MathHelper.TwoPi;
                    mAngle = totalFlooredAngle;
                    break;
                // Circles ignore rotation for their shape and use scale.X as a uniform factor:
                // radius 5 with scale (2, 3) becomes radius 10 and extents (20, 20).
                case THCollidableType.CIRCLE:
                    SetRadius(mRadius * scale.X);
                    break;
                case THCollidableType.MULTI:
                    // Each child gets the same angle, scale and flip, so every child center is
                    // moved about the shared local origin.
                    for (int i = 0; i < mChildCollidables.Length; i++) {
                        // Create a copy because we are invalidating the mCenter of THCollidable to angle around an imaginary center.
                        THCollidable localCollidable = new THCollidable(mChildCollidables[i]);
                        localCollidable.LocalRotateAndScale(angle, scale, flip);
                        mChildCollidables[i] = localCollidable;
                    }
                    // The bounds come from the already placed children, so the center is final.
                    UpdateMultiCollidableBounds();
                    // Returns early so the MULTI center, just rebuilt from the children, is not
                    // transformed a second time below.
                    return;
            }
            // The order is flip, then scale, then rotate. Example: center (4, 0) flipped
            // horizontally, scaled by (2, 2) and rotated by π/2 becomes (-8, 0) and then about (0,
            // -8).
            Vector2 center = mCenter;
            // SpriteEffects values are tested as bits, so a combined flag mirrors both axes.
            if (((int)flip & (int)SpriteEffects.FlipHorizontally) != 0) {
                center.X = -center.X;
            }
            if (((int)flip & (int)SpriteEffects.FlipVertically) != 0) {
                center.Y = -center.Y;
            }
            Vector2 scaledCenter = (center * scale);
            if (angle != 0.0f) {
                Matrix localRotationMatrix = Matrix.CreateRotationZ(angle);
                mCenter = Vector2.Transform(scaledCenter, localRotationMatrix);
            } else {
                mCenter = scaledCenter;
            }
        }

        /// <summary>
        /// Scales about the local origin by multiplying each component: center (3, 4) with scale
        /// (2, 0.5) becomes (6, 2). Oriented rectangles keep their angle and circles use scale.X
        /// for the radius.
        /// </summary>
        internal void LocalScale(Vector2 scale) {
            mCenter *= scale;
            switch (mType) {
                case THCollidableType.RECTANGLE:
                    mExtents *= scale;
                    break;
                case THCollidableType.ORIENTEDRECTANGLE:
                    mExtents *= scale;
                    break;
                case THCollidableType.CIRCLE:
                    SetRadius(mRadius * scale.X);
                    break;
                // Scales each child about the same origin and then rebuilds the bounds, which
                // replaces the center scaled above.
                case THCollidableType.MULTI:
                    for (int i = 0; i < mChildCollidables.Length; i++) {
                        THCollidable localCollidable = new THCollidable(mChildCollidables[i]);
                        localCollidable.LocalScale(scale);
                        mChildCollidables[i] = localCollidable;
                    }
                    UpdateMultiCollidableBounds();
                    break;
            }
        }

        /// <summary>
        /// Moves the shape, and for MULTI each child, by the same delta. The cached union moves by
        /// that same amount, so no bounds refresh follows.
        /// </summary>
        internal void Translate(Vector2 delta) {
            mCenter += delta;
            if (mType == THCollidableType.MULTI) {
                for (int i = 0; i < mChildCollidables.Length; i++) {
                    THCollidable localCollidable = new THCollidable(mChildCollidables[i]);
                    localCollidable.Translate(delta);
                    mChildCollidables[i] = localCollidable;
                }
            }
        }

        /// <summary>
        /// Bounds come out right when slots are set in order from 0. Slot 0 resets the cached
        /// center, extents and radius to that child, and each later slot grows them by a union with
        /// the child's bounding box.
        /// </summary>
        internal void SetChild(THCollidable collidable, int index) {
            mChildCollidables[index] = collidable;
            if (index == 0) {
                mCenter = collidable.mCenter;
                mExtents = collidable.GetExtents();
                mRadius = collidable.GetRadius();
            } else {
                // On a MULTI shape this box is the plain center-and-extents box, which holds the
                // union built so far.
                var bounds = CreateBoundingRect();
                var childBounds = collidable.CreateBoundingRect();
                bounds = Rectangle.Union(bounds, childBounds);
                mCenter = bounds.Center;
                mExtents.X = bounds.Width;
                mExtents.Y = bounds.Height;
            }
        }
        
        /// <summary>
        /// These child accessors expect a MULTI shape; on other types the child array is normally
        /// null, and reading it throws.
        /// </summary>
        public int GetChildCollisionCount() {
            return mChildCollidables.Length;
        }

        public THCollidable GetChildCollision(int index) {
            return mChildCollidables[index];
        }

        /// <summary>
        /// Replaces a child without touching the cached bounds; UpdateMultiCollidableBounds has to
        /// run afterwards if the union changes.
        /// </summary>
        internal void SetChildCollision(int index, THCollidable collidable) {
            mChildCollidables[index] = collidable;
        }

        public THSpriteCollisionFlags GetChildCollisionFlags(int index) {
            return mChildCollidables[index].mCollisionFlags;
        }

        /// <summary>
        /// Returns the live array, not a copy, so writing through it changes this shape's children
        /// and those of any struct copy that shares the array.
        /// </summary>
        public THCollidable[] GetChildCollidables() {
            return mChildCollidables;
        }

        /// <summary>
        /// Seeds center, extents and radius from child 0, then unions each later child's bounding
        /// box, which accounts for rotation on oriented children. Child 0 contributes only its
        /// unrotated box, because the seed box is built with this shape's MULTI type. Returns
        /// without change for a null or empty array.
        /// </summary>
        internal void UpdateMultiCollidableBounds() {
            if (mChildCollidables == null || mChildCollidables.Length == 0) return;
            if (mChildCollidables != null && mChildCollidables.Length > 0) {
                mCenter = mChildCollidables[0].mCenter;
                mExtents = mChildCollidables[0].GetExtents();
                mRadius = mChildCollidables[0].GetRadius();
                var bounds = CreateBoundingRect();
                for (int i = 1; i < mChildCollidables.Length; i++) {
                    THCollidable other = mChildCollidables[i];
                    var childBounds = other.CreateBoundingRect();
                    bounds = Rectangle.Union(bounds, childBounds);
                }
                mCenter = bounds.Center;
                mExtents.X = bounds.Width;
                mExtents.Y = bounds.Height;
            }
        }

        // Verifies intersection and stops at first hit.
        public bool ComputeIntersection(RectangleF rectangle) {
            // The push-back is computed and then thrown away.
            Vector2 pushBack = Vector2.Zero;
            return ComputeIntersection(rectangle, ref pushBack);
        }

        public bool ComputeIntersection(RectangleF rectangle, ref Vector2 pushBack) {
            // Wraps the rectangle as an axis-aligned RECTANGLE shape with no flags and dispatches
            // it like any other pair.
            THCollidable other = new THCollidable(rectangle);
            return ComputeIntersection(other, ref pushBack);
        }

        /// <summary>
        /// Compares squared lengths to avoid a square root. The test is strict, so circles that
        /// only touch do not intersect: centers 5 apart with radii 2 and 3 give 25 &lt; 25, which
        /// is false.
        /// </summary>
        private bool CircleIntersection(THCollidable other, ref Vector2 pushBack) {
            Vector2 diff = mCenter - other.mCenter;
            float totalRadii = mRadius + other.mRadius;
            if (diff.LengthSquared() < (totalRadii * totalRadii)) {
                pushBack = GetIntersectionDepth(other);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clamps this circle's center into the rectangle to find its nearest point, and reports a
        /// hit when that point is closer than the radius. Example: a circle at (12, 5) with radius
        /// 3 against the box (0, 0) to (10, 10) has nearest point (10, 5) at distance 2, so it hits
        /// with push-back (1, 0).
        /// </summary>
        private bool CircleRectangleIntersection(THCollidable other, ref Vector2 pushBack) {
            Vector2 nearestPointInRect = new Vector2(MathHelper.Clamp(mCenter.X, other.GetLeft(), other.GetRight()),
                                                     MathHelper.Clamp(mCenter.Y, other.GetTop(), other.GetBottom()));
            if ((mCenter - nearestPointInRect).LengthSquared() < (mRadius * mRadius)) {
                pushBack = GetIntersectionDepth(other);
                return true;
            }
            return false;
        }

        // This is some quick and dirty stuff that basically treates the ellipse as a rect.
        // Create the orthogonal rect so the angle doesn't screw up the bounding box
        // and then do a rectangle check with that.
        // It isn't a perfect intersection.
        private bool CircleOrientedRectangleIntersection(THCollidable other, ref Vector2 pushBack) {
            // Because the box is wrapped as a RECTANGLE, GetIntersectionDepth takes its
            // circle-rectangle branch.
            RectangleF orthogonalRectangle = other.CreateOrthogonalBoundingRect();
            THCollidable orthogonalCollidable = new THCollidable(orthogonalRectangle);
            return CircleRectangleIntersection(orthogonalCollidable, ref pushBack);
        }

        /// <summary>
        /// Uses unrotated edges with inclusive comparisons, so touching edges count as a hit. In
        /// that case GetIntersectionDepth returns a zero push-back.
        /// </summary>
        private bool RectangleIntersection(THCollidable other, ref Vector2 pushBack) {
            if (other.GetLeft() <= this.GetRight() && this.GetLeft() <= other.GetRight() &&
                other.GetTop() <= this.GetBottom() && this.GetTop() <= other.GetBottom()) {
                pushBack = GetIntersectionDepth(other);
                return true;
            }
            return false;
        }

        // http://www.geometrictools.com/Documentation/MethodOfSeparatingAxes.pdf
        // Basically this determines if there are overlaps on our two potential separation axes.
        // Two seperation axes for the blocks are the x and the y axes, two seperation axes for
        // the orientation are the vectors that lie in the direction and perpendicular to the angle
        // specified by it.
        // To project a point on to one of our axes we need the minimum and maximum values of our box projected on to that axis.
        // First we take the incomming vector of the other object and project it on our axis by doing a dot product.
        //When we project it onto the X and Y axis this is a simple operation.But for orientation axis
        // we will need to rotate our incoming vector around the origin so that its worldspace position becomes
        // local space position to our origin.  Again this makes it easy to project.
        // In order to project our oriented extents we need to rotate the points and vectors.  The unit vectors
        // will also need to be rotated if its oriented rectangle.
        // The extents halfed times the axis we are projecting on are the two sides of our equation.
        // We use the minimum overlap to get our pushback vector.
        private bool OrientedRectangleIntersection(THCollidable other, ref Vector2 pushBack) {
            // Works on a copy of other moved into a frame centered on this shape. The
            // default-constructed copy starts zeroed, and CopyFrom fills in every field this test
            // reads.
            THCollidable pOther = new THCollidable();
            pOther.CopyFrom(other);
            pOther.mCenter -= mCenter;
            // If we are orienting ourselves we want the other object to be in our local rotation instead.
            if (mType == THCollidableType.ORIENTEDRECTANGLE && mAngle != 0.0f) {
                // The inverse rotation takes the offset into this shape's unrotated frame, and
                // subtracting the angles gives other's rotation relative to this shape. A
                // RECTANGLE on this side skips this and keeps world axes.
                Matrix localRotationMatrix = Matrix.Invert(Matrix.CreateRotationZ(mAngle));
                pOther.mCenter = Vector2.Transform(pOther.mCenter, localRotationMatrix);
                pOther.mAngle -= mAngle;
            }
            // u0 and u1 are this shape's axes in its own frame; v0 and v1 are other's axes,
            // rotated by the relative angle.
            Matrix otherOrientationMatrix = Matrix.CreateRotationZ(pOther.mAngle);
            Vector2 u0 = Vector2.UnitX;
            Vector2 u1 = Vector2.UnitY;
            Vector2 v0 = Vector2.UnitX;
            Vector2 v1 = Vector2.UnitY;
            v0 = Vector2.Transform(v0, otherOrientationMatrix);
            v1 = Vector2.Transform(v1, otherOrientationMatrix);

            // h0 and h1 are this shape's half sizes, g0 and g1 are other's half sizes, and c is
            // other's center relative to this shape.
            float h0 = mExtents.X * 0.5f;
            float h1 = mExtents.Y * 0.5f;
            float g0 = pOther.mExtents.X * 0.5f;
            float g1 = pOther.mExtents.Y * 0.5f;
            Vector2 c = pOther.mCenter;
            float pushDistance = 0.0f; 
            float minPushDistance = float.MaxValue;
            
            // Test obj0.u0
            pushDistance = (h0 + Math.Abs(Vector2.Dot(v0 * g0, u0)) +
                                 Math.Abs(Vector2.Dot(v1 * g1, u0)) -
                                 Math.Abs(Vector2.Dot(c, u0)));
            // Each axis test is the sum of both boxes' projected half sizes minus the projected
            // center distance; a negative value means the axis separates them. Example: h0 = 2, an
            // unrotated other with g0 = 1 and c = (2.5, 0) gives 2 + 1 - 2.5 = 0.5 overlap on u0.
            if (pushDistance < 0) return false;
            // Keeps the axis with the smallest overlap found so far among the four tested axes as
            // the push-back direction.
            if (pushDistance < minPushDistance) {
                minPushDistance = pushDistance;
                // Flips the sign when other lies on the positive side, so the push-back moves this
                // shape away from other. In the example c·u0 = 2.5 is positive, so the push-back
                // is (-0.5, 0).
                if (Vector2.Dot(c, u0) > 0) {
                    pushDistance = -pushDistance;
                }
                pushBack = u0 * pushDistance;
            }

            // Test obj0.u1           
            pushDistance = (h1 + Math.Abs(Vector2.Dot(v0 * g0, u1)) +
                                 Math.Abs(Vector2.Dot(v1 * g1, u1)) -
                                 Math.Abs(Vector2.Dot(c, u1)));
            if (pushDistance < 0) return false;
            if (pushDistance < minPushDistance) {
                minPushDistance = pushDistance;
                if (Vector2.Dot(c, u1) > 0) {
                    pushDistance = -pushDistance;
                }
                pushBack = u1 * pushDistance;
            }
            // Test obj1.v0
            pushDistance = (Math.Abs(Vector2.Dot(u0 * h0, v0)) + Math.Abs(Vector2.Dot(u1 * h1, v0)) + g0 -
                                 Math.Abs(Vector2.Dot(c, v0)));
            if (pushDistance < 0) return false;
            if (pushDistance < minPushDistance) {
                minPushDistance = pushDistance;
                if (Vector2.Dot(c, v0) > 0) {
                    pushDistance = -pushDistance;
                }
                pushBack = v0 * pushDistance;
            }

            // Test obj1.v1
            pushDistance = (Math.Abs(Vector2.Dot(u0 * h0, v1)) + Math.Abs(Vector2.Dot(u1 * h1, v1)) + g1 -
                                 Math.Abs(Vector2.Dot(c, v1)));
            if (pushDistance < 0) return false;
            if (pushDistance < minPushDistance) {
                minPushDistance = pushDistance;
                if (Vector2.Dot(c, v1) > 0) {
                    pushDistance = -pushDistance;
                }
                pushBack = v1 * pushDistance;
            }

            // The push-back was built in this shape's local frame, so it is rotated back to world
            // axes.
            if (mType == THCollidableType.ORIENTEDRECTANGLE && mAngle != 0.0f) {
                Matrix rotMat = Matrix.CreateRotationZ(mAngle);
                pushBack = Vector2.Transform(pushBack, rotMat);
            }

            // Reached only when no axis separates the boxes. A zero overlap still counts as
            // intersecting, because only negative values return false.
            return true;
        }

        /// <summary>
        /// Tests children in array order and returns true at the first one that intersects other,
        /// with pushBack set to that child's push-back. When no child hits, pushBack is left
        /// unchanged.
        /// </summary>
        private bool MultiCollidableIntersection(THCollidable other, ref Vector2 pushBack) {
            float largestPushDistance = float.MinValue;
            foreach (THCollidable collidable in mChildCollidables) {
                Vector2 localPushBack = new Vector2();
                if (collidable.ComputeIntersection(other, ref localPushBack)) {
                    float localPushDistance = localPushBack.LengthSquared();
                    if (localPushDistance > largestPushDistance) {
                        largestPushDistance = localPushDistance;
                        pushBack = localPushBack;
                    } 
                    // I think we only want to return even if pushBack is 0,0 because this is about
                    // return intersection so we don't want to check against other possible intersections when we already know we interesect.
                    // See TopDownScrattle for a case where we stop.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Dispatches on both types, and each pairwise routine fills pushBack with the vector that
        /// moves this shape out of other. Where a routine exists only with the roles swapped, such
        /// as a circle or MULTI on the other side, it runs on other and its push-back is negated.
        /// Any type not listed returns false.
        /// </summary>
        public bool ComputeIntersection(THCollidable other, ref Vector2 pushBack) {
            switch (mType) {
                case THCollidableType.RECTANGLE:
                    if (other.mType == THCollidableType.RECTANGLE) {
                        return RectangleIntersection(other, ref pushBack);
                    } else if (other.mType == THCollidableType.ORIENTEDRECTANGLE) {
                        // A RECTANGLE against an oriented rectangle uses the separating-axis test;
                        // this shape has no angle, so no frame rotation happens.
                        return OrientedRectangleIntersection(other, ref pushBack);
                    } else if (other.mType == THCollidableType.CIRCLE) {
                        if (other.CircleRectangleIntersection(this, ref pushBack)) {
                            // The pushback needs to be the inverse here because we created the input pushback in the
                            // circle - rectangle call.  Otherwise we would not be able to use pushback for the left facing sides of a rectangle.
                            pushBack = -pushBack;
                            return true;
                        }
                    } else if (other.mType == THCollidableType.MULTI) {
                        if (other.MultiCollidableIntersection(this, ref pushBack)) {
                            pushBack = -pushBack;
                            return true;
                        }
                    }
                    break;
                case THCollidableType.ORIENTEDRECTANGLE:
                    if (other.mType == THCollidableType.RECTANGLE) {
                        return OrientedRectangleIntersection(other, ref pushBack);
                    } else if (other.mType == THCollidableType.ORIENTEDRECTANGLE) {
                        return OrientedRectangleIntersection(other, ref pushBack);
                    } else if (other.mType == THCollidableType.CIRCLE) {
                        // The circle test measures against the unrotated box of this oriented
                        // rectangle.
                        if (other.CircleOrientedRectangleIntersection(this, ref pushBack)) {
                            pushBack = -pushBack;
                            return true;
                        }
                    } else if (other.mType == THCollidableType.MULTI) {
                        if (other.MultiCollidableIntersection(this, ref pushBack)) {
                            pushBack = -pushBack;
                            return true;
                        }
                    }
                    break;
                case THCollidableType.CIRCLE:
                    if (other.mType == THCollidableType.RECTANGLE) {
                        return CircleRectangleIntersection(other, ref pushBack);
                    } else if (other.mType == THCollidableType.ORIENTEDRECTANGLE) {
                        return CircleOrientedRectangleIntersection(other, ref pushBack);
                    } else if (other.mType == THCollidableType.CIRCLE) {
                        return CircleIntersection(other, ref pushBack);
                    } else if (other.mType == THCollidableType.MULTI) {
                        if (other.MultiCollidableIntersection(this, ref pushBack)) {
                            pushBack = -pushBack;
                            return true;
                        }
                    }
                    break;
                case THCollidableType.MULTI:
                    // MULTI on this side needs no negation, because its children test from this
                    // side.
                    return MultiCollidableIntersection(other, ref pushBack);
            }
            return false;
        }

        /// <summary>
        /// Yes-or-no form of ComputeIntersection; the push-back is discarded.
        /// </summary>
        public bool Intersects(THCollidable other) {
            Vector2 pushBack = Vector2.Zero;
            return ComputeIntersection(other, ref pushBack);
        }

        // Follows the same drill as the above.
        public Vector2 GetIntersectionDepth(THCollidable other) {
            // Returns the vector that moves this shape out of other, or zero when they do not
            // overlap. Pairs that involve an oriented rectangle or a MULTI shape also return zero.
            if (mType == THCollidableType.RECTANGLE) {
                if (other.mType == THCollidableType.RECTANGLE) {
                    float halfWidthA = this.mExtents.X / 2.0f;
                    float halfHeightA = this.mExtents.Y / 2.0f;
                    float halfWidthB = other.mExtents.X / 2.0f;
                    float halfHeightB = other.mExtents.Y / 2.0f;
                    float dx = this.mCenter.X - other.mCenter.X;
                    float dy = this.mCenter.Y - other.mCenter.Y;
                    float minXDist = halfWidthA + halfWidthB;
                    float minYDist = halfHeightA + halfHeightB;
                    if (Math.Abs(dx) > minXDist || Math.Abs(dy) > minYDist)
                        return Vector2.Zero;
                    // Takes the overlap on whichever axis is shallower, signed away from other,
                    // with ties going to X. Example: A at (0, 0) and B at (3, 1), both size (4,
                    // 4), give dx = -3, dy = -1, depthX = -1 and depthY = -3, so the result is
                    // (-1, 0).
                    float depthX = dx > 0f ? (minXDist - dx) : (-minXDist - dx);
                    float depthY = dy > 0f ? (minYDist - dy) : (-minYDist - dy);
                    if (Math.Abs(depthX) <= Math.Abs(depthY)) {
                        return new Vector2(depthX, 0f);
                    } else {
                        return new Vector2(0f, depthY);
                    }
                } else if (other.mType == THCollidableType.CIRCLE) {
                    // The circle branch works from the circle's side, so its result is negated to
                    // point out of this rectangle.
                    return -other.GetIntersectionDepth(this);
                } else if (other.mType == THCollidableType.MULTI) {
                    return -other.GetIntersectionDepth(this);
                }
            } else if (mType == THCollidableType.CIRCLE) {
                if (other.mType == THCollidableType.RECTANGLE) {
                    Vector2 closestPoint = new Vector2(MathHelper.Clamp(mCenter.X, other.GetLeft(), other.GetRight()),
                                                     MathHelper.Clamp(mCenter.Y, other.GetTop(), other.GetBottom()));
                    Vector2 diff = mCenter - closestPoint;
                    float dist = diff.Length();
                    // A circle that only touches the box still reaches the code below and gets a
                    // zero-length push.
                    if (dist > mRadius) {
                        return Vector2.Zero;
                    }
                    Vector2 normDiff = Vector2.Zero;
                    // A zero diff means the circle center lies inside or on the rectangle, where
                    // clamping gives no direction; a center at (3, 5) in a box centered at (5, 5)
                    // pushes along (-1, 0).
                    if (diff == Vector2.Zero) {
                        // closestPoint lies at the center of our collidable circle so take the diff center and be done with it.
                        normDiff = mCenter - other.GetCenter();
                        if (normDiff == Vector2.Zero) {
                            // The centers of the rectangles are the same..so...I think X is fine since its the cheapest
                            // resolution.
                            normDiff = Vector2.UnitX;
                        }
                    } else {
                        normDiff = diff;
                    }
                    normDiff.Normalize();
                    // The push length is the radius minus the distance to the nearest point, so
                    // deeper penetration pushes further.
                    float pushBackDist = mRadius - dist; 
                    return normDiff * pushBackDist;
                } else if (other.mType == THCollidableType.CIRCLE) {
                    // Example: radii 2 and 3 with centers (0, 0) and (4, 0) give diff (-4, 0),
                    // overlap 1 and push (-1, 0).
                    Vector2 diff = mCenter - other.mCenter;
                    float dist = diff.Length();
                    float radii = mRadius + other.mRadius;
                    if (dist > radii) {
                        return Vector2.Zero;
                    }
                    // With equal centers, diff is zero, so X is used as the push direction.
                    if (diff == Vector2.Zero) {
                        diff = Vector2.UnitX;
                    }
                    diff.Normalize();
                    float pushBackDist = radii - dist;
                    return diff * pushBackDist;
                } else if (other.mType == THCollidableType.MULTI) {
                    return -other.GetIntersectionDepth(this);
                }
            }
            return Vector2.Zero;
        }

        /// <summary>
        /// Appends a result for each intersecting leaf pair instead of keeping only the deepest
        /// one. DISABLED on either side is tested as a bit and skips everything. MULTI on this side
        /// goes to its children first; otherwise MULTI on the other side tags its results with the
        /// child index.
        /// </summary>
        public bool ComputeAOECollision(THCollidable other, 
                                     List<THCollisionResults> resultsList,
                                     THCharacter hitCharacter = null) {
            if ((mCollisionFlags & THSpriteCollisionFlags.DISABLED) != 0 || 
                (other.mCollisionFlags & THSpriteCollisionFlags.DISABLED) != 0) {
                return false;
            }

            if (mType == THCollidableType.MULTI)
                return ComputeAOEMultiCollidableToAnyCollision(other, resultsList, hitCharacter);
            else if (other.mType == THCollidableType.MULTI)
                return ComputeAOEAnyToMultiCollidableCollision(other, resultsList, hitCharacter);

            Vector2 pushBack = Vector2.Zero;
            // The push-back signs give the hit side: a negative X pushes this shape left, so other
            // touched its right edge, and the contact position moves from that edge by the push.
            // Right edge 10 with push-back (-1, 0) gives contact X 9 and Right. Rectangles that
            // only touch add a result at the center with no side set.
            if (ComputeIntersection(other, ref pushBack)) {
                THCollisionResults results = new THCollisionResults();
                results.mCollisionPos = GetCenter();
                // Calculate collision dirs
                if (!THUtil.IsEqualFloat(pushBack.X, 0.0f)) {
                    if (pushBack.X < 0f) {
                        results.mCollisionPos.X = GetRight() + pushBack.X;
                        results.mCollisionDirs = THCollisionDirs.Right;
                    } else if (pushBack.X > 0f) {
                        results.mCollisionPos.X = GetLeft() + pushBack.X;
                        results.mCollisionDirs = THCollisionDirs.Left;
                    }
                }
                // X sets the side by plain assignment while Y is OR'd in, so a diagonal push
                // reports both sides.
                if (!THUtil.IsEqualFloat(pushBack.Y, 0.0f)) {
                    // Y is flipped.
                    if (pushBack.Y < 0) {
                        results.mCollisionPos.Y = GetBottom() + pushBack.Y;
                        results.mCollisionDirs |= THCollisionDirs.Bottom;
                    } else if (pushBack.Y > 0) {
                        results.mCollisionPos.Y = GetTop() + pushBack.Y;
                        results.mCollisionDirs |= THCollisionDirs.Top;
                    }
                }
                results.mSourceFlags = mCollisionFlags;
                results.mTargetFlags = other.mCollisionFlags;
                results.mCharacter = hitCharacter;
                resultsList.Add(results);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps one best result across calls, with maxDepth as a running maximum that the caller
        /// seeds and shares across candidates. DISABLED is compared for equality with the whole
        /// flag value here, not tested as a bit.
        /// </summary>
        public bool ComputeDeepestCollision(THCollidable other, ref float maxDepth, ref THCollisionResults results) {
            if (mCollisionFlags == THSpriteCollisionFlags.DISABLED || 
                other.mCollisionFlags == THSpriteCollisionFlags.DISABLED) {
                return false;
            }
            bool hitPlayer = false;
            
            if (mType == THCollidableType.MULTI) {
                return ComputeDeepestMultiCollidableToAnyCollision(other, ref maxDepth, ref results);
            } else if (other.mType == THCollidableType.MULTI) {
                return ComputeDeepestAnyToMultiCollidableCollision(other, ref maxDepth, ref results);
            }
            
            Vector2 pushBack = Vector2.Zero;
            // A zero push-back, such as rectangles that only touch, is not a hit here, which also
            // keeps Vector2.Normalize away from a zero vector.
            if (ComputeIntersection(other, ref pushBack) &&
                pushBack != new Vector2(0f, 0f)) {
                float pushLength = pushBack.Length();
                // Using >= lets a later hit of equal depth replace the earlier one.
                if (pushLength >= maxDepth) {
                    maxDepth = pushLength;
                    hitPlayer = true;
                    results.mCollisionPos = GetCenter();
                    // Clears the sides because results may still hold values from earlier calls.
                    results.mCollisionDirs = default(THCollisionDirs);
                    results.mSourceFlags = mCollisionFlags;
                    results.mTargetFlags = other.mCollisionFlags;
                    results.mNormal = Vector2.Normalize(pushBack);
                    // Calculate collision dirs and normal
                    if (!THUtil.IsEqualFloat(pushBack.X, 0.0f)) {
                        if (pushBack.X < 0f) {
                            results.mCollisionPos.X = GetRight() + pushBack.X;
                            results.mCollisionDirs = THCollisionDirs.Right;
                        } else if (pushBack.X > 0f) {
                            results.mCollisionPos.X = GetLeft() + pushBack.X;
                            results.mCollisionDirs = THCollisionDirs.Left;
                        }
                    }
                    if (!THUtil.IsEqualFloat(pushBack.Y, 0.0f)) {
                        // Y is flipped.
                        if (pushBack.Y < 0f) {
                            results.mCollisionPos.Y = GetBottom() + pushBack.Y;
                            results.mCollisionDirs |= THCollisionDirs.Bottom;
                        } else if (pushBack.Y > 0f) {
                            results.mCollisionPos.Y = GetTop() + pushBack.Y;
                            results.mCollisionDirs |= THCollisionDirs.Top;
                        }
                    }
                }
            }
            return hitPlayer;
        }

        /// <summary>
        /// Stops at the first child that records a hit, so later children add no results; each
        /// child call runs its own DISABLED check.
        /// </summary>
        private bool ComputeAOEMultiCollidableToAnyCollision(THCollidable other,
                                                         List<THCollisionResults> resultsList,
                                                         THCharacter hitCharacter = null) {
            foreach (THCollidable child in mChildCollidables) {
                if (child.ComputeAOECollision(other, resultsList, hitCharacter)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every child is tested against the shared maxDepth and results, so results ends up
        /// describing the deepest child hit, with ties going to the later child. No child index is
        /// recorded on this side.
        /// </summary>
        private bool ComputeDeepestMultiCollidableToAnyCollision(THCollidable other, 
            ref float maxDepth, 
            ref THCollisionResults results) {
            bool hitPlayer = false;

            for (int i = 0; i < mChildCollidables.Length; i++) {
                THCollidable child = mChildCollidables[i];
                if (child.ComputeDeepestCollision(other, ref maxDepth, ref results)) {
                    hitPlayer = true;
                }
            }
            return hitPlayer;
        }

        private bool ComputeAOEAnyToMultiCollidableCollision(THCollidable other,
                                                         List<THCollisionResults> resultsList,
                                                         THCharacter hitCharacter = null) {
            if (mCollisionFlags == THSpriteCollisionFlags.DISABLED || 
                other.mCollisionFlags == THSpriteCollisionFlags.DISABLED) {
                return false;
            }
            bool hitSomething = false;
            THCollidable[] otherCollidables = other.GetChildCollidables();
            for (int i = 0; i < otherCollidables.Length; i++) {
                THCollidable otherCollidable = otherCollidables[i];
                // Saving the list count lets only the entries this child added be tagged, even
                // when a nested call adds several.
                int startCount = resultsList.Count;
                if (ComputeAOECollision(otherCollidable, resultsList, hitCharacter)) {
                    // Writes the current child index into the entries added for this child.
                    for (int j = startCount; j < resultsList.Count; j++) {
                        THCollisionResults results = resultsList[j];
                        results.mMultiCollidableIndex = i;
                        resultsList[j] = results;
                    }
                    hitSomething = true;        
                }
            }
            return hitSomething;
        }

        /// <summary>
        /// Each child is tested from a zero depth, starting from the incoming results, so children
        /// do not compete through the caller's maxDepth. The first child whose hit lacks
        /// INVULNERABLE wins and ends the loop. An invulnerable hit replaces the result only when
        /// it is deeper than the current maxDepth.
        /// </summary>
        private bool ComputeDeepestAnyToMultiCollidableCollision(THCollidable other,
            ref float maxDepth,
            ref THCollisionResults results) {
            bool hitSomething = false;            
            THCollidable[] otherCollidables = other.GetChildCollidables();
            for (int i = 0; i < otherCollidables.Length; i++) {
                THCollidable child = otherCollidables[i];
                // Starting at zero means any nonzero push-back counts as a hit for this child.
                float localMaxDepth = 0f;
                THCollisionResults localResults = results;
                if (ComputeDeepestCollision(child, ref localMaxDepth, ref localResults)) {
                    // Example with a caller maxDepth of 0: child 0 is invulnerable at depth 3 and
                    // sets maxDepth 3, then vulnerable child 1 at depth 1 replaces it, leaving
                    // depth 1 and index 1.
                    if ((localResults.mTargetFlags & THSpriteCollisionFlags.INVULNERABLE) == 0) {
                        // If this is a PLAYER colliding offensively or whatever, then we
                        // have to accept the first collision we detect and ignore the rest.
                        // Otherwise we might pick the deepest invulnerable spot and the player will never
                        // do damage!
                        maxDepth = localMaxDepth;
                        results = localResults;
                        results.mMultiCollidableIndex = i;
                        hitSomething = true;
                        break;
                    } else {
                        // Just keep going, because is there a case where we want the last vulnerable collision instead?
                        if (localMaxDepth > maxDepth) {
                            maxDepth = localMaxDepth;
                            results = localResults;
                            results.mMultiCollidableIndex = i;
                            hitSomething = true;    
                        }                        
                    }
                }
            }
            return hitSomething;
        }

        /// <summary>
        /// Tests the ray against each leaf's bounding box, rotation-aware for oriented rectangles,
        /// not its exact shape, so a circle is tested as its enclosing square. Every MULTI child is
        /// tested and can add its own result, but no child index is recorded. DISABLED is compared
        /// for equality here.
        /// </summary>
        public bool ComputeAOERayCollision(ref THRay ray, List<THCollisionResults> resultsList, THCharacter hitCharacter) {
            if (mCollisionFlags == THSpriteCollisionFlags.DISABLED) {
                return false;
            }
            bool hitSomething = false;
            if (mType == THCollidableType.MULTI) {
                foreach (THCollidable subCollisionArea in mChildCollidables) {
                    if (subCollisionArea.ComputeAOERayCollision(ref ray, resultsList, hitCharacter)) {
                        hitSomething = true;
                    }
                }
            } else {
                // While this may look like a crazy number of intersection calls per update loop it is important to check anyway
                // because the player may be firing a laser directly against a wall or give a false negative for a diagonal slope.
                RectangleF boundingRect = CreateBoundingRect();
                Vector2 normal = Vector2.Zero;
                float? result = ray.IntersectsAny(boundingRect, false, out normal);
                // A null or negative value is not treated as a hit.
                if (result.HasValue && result >= 0f) {
                    THCollisionResults results = new THCollisionResults();
                    hitSomething = true;
                    results.mCollisionPos = GetCenter();
                    results.mCharacter = hitCharacter;
                    results.mTargetFlags = mCollisionFlags;
                    results.mIntersectionPoint = result.Value;
                    resultsList.Add(results);
                }
            }
            return hitSomething;
        }

        /// <summary>
        /// results.mIntersectionPoint works as a running limit: a leaf is accepted only when its
        /// ray value is at most the stored value, which it then replaces.
        /// </summary>
        public bool ComputeDeepestRayCollision(ref THRay ray, ref THCollisionResults results) {
            if (mCollisionFlags == THSpriteCollisionFlags.DISABLED) {
                return false;
            }
            bool hitSomething = false;
            if (mType == THCollidableType.MULTI) {
                for (int i = 0; i < mChildCollidables.Length; i++) {
                    THCollidable subCollisionArea = mChildCollidables[i];
                    if (subCollisionArea.ComputeDeepestRayCollision(ref ray, ref results)) {
                        // The index is written after each child that accepts, so it ends up naming
                        // the last one.
                        results.mMultiCollidableIndex = i;
                        hitSomething = true;
                    }
                }
            } else {
                // While this may look like a crazy number of intersection calls per update loop it is important to check anyway
                // because the player may be firing a laser directly against a wall or give a false negative for a diagonal slope.
                RectangleF boundingRect = CreateBoundingRect();
                Vector2 normal = Vector2.Zero;
                float? result = ray.IntersectsAny(boundingRect, false, out normal);
                if (result.HasValue && result >= 0f && 
                    result <= results.mIntersectionPoint) {
                    // Stores the distance from the ray start to the midpoint between
                    // ray.mStartPoint + ray.mDirection × result and this shape's center, capped at
                    // ray.mLength. Example: start (0, 0), direction (1, 0), result 4 and center
                    // (10, 0) give midpoint (7, 0) and distance 7.
                    float distance = Math.Min(((ray.mStartPoint + ray.mDirection * result.Value + mCenter) * 0.5f - ray.mStartPoint).Length(), ray.mLength);
                    hitSomething = true;
                    results.mIntersectionPoint = distance;
                    results.mTargetFlags = mCollisionFlags;
                }
            }
            return hitSomething;
        }
    }
}
