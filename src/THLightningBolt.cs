/*
 * Draws an animated jagged beam from a start point along a ray and works out what the beam
 * touches. Each frame, Update calls Generate to advance the zigzag, casts the ray against tiles
 * and enemies through the owning weapon, applies damage and sets mEndPoint. Draw then uses
 * mEndPoint to build a tapered strip of quads in preallocated vertex and index buffers. The zigzag
 * is held as two random key shapes that are cross-faded over BLEND_FRAMES frames into
 * mCurrentPoints. SetStartPos and SetEndPos supply the ray before Update, and Shutdown releases
 * the GPU buffers.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;

namespace WelveRex
{
    class THLightningBolt
    {
        /// <summary>
        /// Upper bound on quads per bolt. Draw clamps its segment count to this, so its fixed steps
        /// cover at most 128 × 4 = 512 pixels, and the closing vertex pair still sits at mEndPoint.
        /// </summary>
        private const int MAX_SEGMENTS = 128;
        /// <summary>
        /// There is one more point than segments because segment i reads offset i + 1. Point 0 and
        /// the last point are never randomized, so their offset stays at zero.
        /// </summary>
        private const int MAX_POINTS = MAX_SEGMENTS + 1;
        /// <summary>
        /// Random offset limits in pixels, before mZigZagScale is applied. Y (across the beam)
        /// comes from [-32, 32) and X (along it) from [-4, 4), since Random.Next excludes its upper
        /// bound.
        /// </summary>
        private const int MAX_NORMAL_OFFSET = 32;
        private const int MAX_TANGENTIAL_OFFSET = 4;
        /// <summary>
        /// Draw advances one step of this many pixels per segment; for example, a 50 pixel beam
        /// gives ceil(50 / 4) = 13 segments.
        /// </summary>
        private const float SEGMENT_LENGTH = 4.0f;
        /// <summary>
        /// Within this distance of either end, the zigzag offset is scaled down linearly toward
        /// zero, pinning the bolt to its start and end.
        /// </summary>
        private const float EASE_IN_LENGTH = 16.0f;
        /// <summary>
        /// Number of frames spent blending from one random shape to the next.
        /// </summary>
        private const float BLEND_FRAMES = 4.0f;
        public float mWidth = 13.0f;
        private Color mColor = Color.White;

        private THWeapon mWeapon;
        private THRay mRay;
        private Vector2 mEndPoint;
        /// <summary>
        /// mCurrentPoints is the blended shape that Draw reads, while mPreviousPoints and
        /// mNextPoints are the two key shapes, swapped by reference in Generate rather than copied.
        /// Offsets are stored unrotated: X along the ray and Y across it.
        /// </summary>
        private Vector2[] mCurrentPoints = new Vector2[MAX_POINTS];
        private Vector2[] mPreviousPoints = new Vector2[MAX_POINTS];
        private Vector2[] mNextPoints = new Vector2[MAX_POINTS];
        private Texture2D mLightningTexture;
        private bool mShowImpact = true;
        private THSprite mImpactSprite;
        private Color mImpactColor = Color.White;
        private Vector2 mImpactScale = new Vector2(1.0f, 1.0f);
        /// <summary>
        /// Two vertices per point, one on each side of the beam, and six indices per segment. The
        /// index pattern never changes after the constructor.
        /// </summary>
        private THLaserVertex[] mVertices;
        private short[] mIndices;
        private VertexBuffer mVertexBuffer;
        private IndexBuffer mIndexBuffer;
        private bool mVisible = true;
        /// <summary>
        /// Texture U offset subtracted from every vertex in Draw; it grows on each Update.
        /// </summary>
        private float mUVScrolled = 0.0f;
        private float mUVPixelScrollPerFrame = 2.0f;
        private bool mSurfaceContact;
        private bool mDamageableTileContact;
        private bool mToggleDamage = true;
        /// <summary>
        /// Distance along the ray to the contact, or the full ray length when nothing is hit.
        /// </summary>
        private float mIntersectionPoint;
        /// <summary>
        /// Starts at BLEND_FRAMES so that the first Generate call immediately creates a key shape.
        /// </summary>
        private float mBlendFrames = BLEND_FRAMES;
        private float mZigZagScale = 1.0f;
        /// <summary>
        /// Countdown that spaces out the ping sound while the beam touches a character it cannot
        /// damage.
        /// </summary>
        private float mDamageFrames = 0.0f;

        public THLightningBolt(THWeapon weapon, ContentManager content, Texture2D texture, float width, THSpriteData spriteData, Texture2D spriteTexture, string impactAnimation = null)
        {
            mWeapon = weapon;
            mLightningTexture = texture;
            mWidth = width;

            mVertices = new THLaserVertex[(MAX_SEGMENTS + 1) * 2];

            mIndices = new short[MAX_SEGMENTS * 3 * 2];

            // Each segment's quad uses vertices top to top + 3, forming triangles (top, top+1,
            // top+2) and (top+2, top+3, top+1). Even vertices lie on one side of the beam and odd
            // ones on the other, and top advances by 2 so neighbouring quads share an edge.
            short top = 0;
            int indexCount = 0;
            for (int i = 0; i < MAX_SEGMENTS; ++i)
            {
                mIndices[indexCount++] = top;
                mIndices[indexCount++] = (short)(top + 1);
                mIndices[indexCount++] = (short)(top + 2);

                mIndices[indexCount++] = (short)(top + 2);
                mIndices[indexCount++] = (short)(top + 3);
                mIndices[indexCount++] = (short)(top + 1);

                top += 2;
            }

            mVertexBuffer = new VertexBuffer(DalviLin.mGame.GraphicsDevice, THLaserVertex.VertexDeclaration, mVertices.Length, BufferUsage.WriteOnly);
            mIndexBuffer = new IndexBuffer(DalviLin.mGame.GraphicsDevice, IndexElementSize.SixteenBits, mIndices.Length, BufferUsage.WriteOnly);

            // Without an impact animation no impact sprite exists, and every later impact step is
            // skipped.
            if (impactAnimation != null)
            {
                mImpactSprite = new THSprite(spriteData, spriteTexture);
                mImpactSprite.PlayAnimation(impactAnimation, true);
                mImpactSprite.SetVisible(false);
            }

            // Seeds the key shapes. Because mBlendFrames starts at BLEND_FRAMES, this regenerates
            // mNextPoints at once with a blend factor of 0.
            Generate(0.0f);
        }

        internal void Shutdown()
        {
            mVertexBuffer.Dispose();
            mIndexBuffer.Dispose();
        }

        public Vector2 GetStartPos()
        {
            return mRay.mStartPoint;
        }

        internal void SetStartPos(Vector2 startPos)
        {
            mRay.mStartPoint = startPos;
        }

        internal void SetEndPos(Vector2 endPos)
        {
            // Stores the normalized direction and the length rather than the end point; Update
            // recomputes the drawn end as mEndPoint.
            Vector2 rayDir = endPos - mRay.mStartPoint;
            float rayLength = rayDir.Length();
            rayDir.Normalize();
            mRay.mDirection = rayDir;

            // Hack to workaround the power inverter boss's fire beam extending infinitely
            mRay.mLength = Math.Min(rayLength, 512.0f);
        }

        public Vector2 GetEndPos()
        {
            return mEndPoint;
        }

        internal void SetZigZagScale(float scale)
        {
            mZigZagScale = scale;
        }

        float mTextureScale = 1.0f;
        internal void SetTextureScale(float scale)
        {
            mTextureScale = scale;
        }

        internal void SetColor(Color color)
        {
            mColor = color;
        }

        internal void SetWidth(float width)
        {
            mWidth = width;
        }

        public bool GetVisible()
        {
            return mVisible;
        }

        internal void SetVisible(bool onoff)
        {
            mVisible = onoff;
        }

        internal void ShowImpact(bool onoff)
        {
            mShowImpact = onoff;
        }

        internal void SetImpactColor(Color color)
        {
            mImpactColor = color;
        }

        internal void SetImpactScale(Vector2 scale)
        {
            mImpactScale = scale;
        }

        internal void SetScrollRate(float val)
        {
            mUVPixelScrollPerFrame = val;
        }

        public bool GetSurfaceContact()
        {
            return mSurfaceContact;
        }

        public bool GetDamageableTileContact()
        {
            return mDamageableTileContact;
        }

        internal void ToggleDamage(bool onoff)
        {
            mToggleDamage = onoff;
        }

        static void Generate(Vector2[] points, float scale)
        {
            // Fills only the interior points with random offsets multiplied by scale. The first
            // and last entries are never written here, so in these arrays they stay at zero.
            for (int i = 1; i < points.Length-1; ++i)
            {
                Vector2 v = new Vector2();

                v.X = DalviLin.mGame.GetDateTimeRandom().Next(-MAX_TANGENTIAL_OFFSET, MAX_TANGENTIAL_OFFSET);

                v.Y = DalviLin.mGame.GetDateTimeRandom().Next(-MAX_NORMAL_OFFSET, MAX_NORMAL_OFFSET);

                v *= scale;

                points[i] = v;
            }

            // Smoothing pass
            for (int i = 1; i < points.Length - 1; ++i)
            {
                // Averaging runs in place, so each point mixes its already smoothed left neighbour
                // with its raw right neighbour, softening single spikes.
                points[i] = (points[i - 1] + points[i] + points[i + 1]) / 3.0f;
            }    
        }

        internal void Generate(float elapsedFrames)
        {
            // Once BLEND_FRAMES have built up, the old target becomes the start shape and the
            // array that held the old start is refilled as the new target. With one frame per
            // call, the blend factors run 0.25, 0.5 and 0.75, then the counter reaches 4, wraps to
            // 0 and a new shape begins.
            mBlendFrames += elapsedFrames;
            if (mBlendFrames >= BLEND_FRAMES)
            {
                mBlendFrames -= BLEND_FRAMES;

                Vector2[] temp = mPreviousPoints;
                mPreviousPoints = mNextPoints;
                mNextPoints = temp;
                
                Generate(mNextPoints, mZigZagScale);
            }

            float blendFactor = mBlendFrames / BLEND_FRAMES;
            // Only interior points are blended, so mCurrentPoints[0] and the last point keep a
            // zero offset.
            for (int i = 1; i < mCurrentPoints.Length - 1; ++i)
            {
                mCurrentPoints[i] = Vector2.Lerp(mPreviousPoints[i], mNextPoints[i], blendFactor);
            }
        }

        internal void Update(float elapsedFrames, THCharacter character)
        {
            Generate(elapsedFrames);

            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();

            THCollisionResults ray = new THCollisionResults();
            // Reset every frame, whereas mSurfaceContact is only rewritten when a weapon is
            // present and otherwise keeps its last value.
            mDamageableTileContact = false;
            float uvPixelsScrolled = mUVPixelScrollPerFrame  * elapsedFrames;
            
            if (mWeapon != null)
            {
                // A start point already inside a solid tile counts as contact at distance 0, which
                // gives the beam zero drawn length.
                if (THPhysics.ComputePointCollision(mRay.mStartPoint, tileMapGroup, true, true, mWeapon.GetDamageTypeMask(), out ray))
                {
                    mSurfaceContact = true;
                    mIntersectionPoint = 0.0f;
                }
                else
                {
                    // The tile ray test starts from the full ray length as its deepest
                    // intersection.
                    ray.SetDeepestIntersectionPoint(mRay.mLength);

                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref mRay, tileMapGroup, false, 
                        true, true, mWeapon.GetDamageTypeMask(), ref ray, false, true))
                    {
                        mSurfaceContact = true;
                        mIntersectionPoint = ray.mIntersectionPoint;
                    }
                    else
                    {
                        mSurfaceContact = false;
                    }
                }
                // The enemy test runs after the tile tests on the same results record, and when it
                // reports a hit its distance replaces the tile distance.
                if (mWeapon.ComputeDeepestRayEnemyCollision(character, character.GetAllegiance(), ref mRay, ref ray))
                {
                    mSurfaceContact = true;
                    mIntersectionPoint = ray.mIntersectionPoint;
                }

                // A character the weapon can damage is skewered on every Update. Otherwise the
                // ping plays, after which mDamageFrames counts down by elapsed frames until it
                // reaches 0 and the ping can play again.
                if (mToggleDamage && ray.mCharacter != null)
                {
                    if (mWeapon.CanDamageCharacter(ray.mTargetFlags, ray.mCharacter))
                    {
                        mWeapon.SkewerCharacter(character, ref ray);
                    }
                    else if (mDamageFrames <= 0.0f)
                    {
                        DalviLin.mGame.mAudio.mMetallicPingSound.Play();
                        mDamageFrames = mWeapon.GetDamagePeriod();
                    }
                    else
                    {
                        mDamageFrames -= elapsedFrames;
                    }
                }
            }

            if (mSurfaceContact)
            {
                // The end point is the contact distance along the normalized direction; for
                // example, start (100, 50), direction (1, 0) and distance 40 give (140, 50).
                mEndPoint = mRay.mStartPoint + (mRay.mDirection * mIntersectionPoint);

                if (mImpactSprite != null)
                {
                    if (mShowImpact)
                    {
                        mImpactSprite.SetVisible(true);
                        mImpactSprite.SetPosition(mEndPoint);
                        mImpactSprite.SetTint(mImpactColor.ToVector4());
                        mImpactSprite.SetScale(mImpactScale);
                        mImpactSprite.SetAngle(THUtil.GetAngleFromVector(mRay.mDirection));
                        mImpactSprite.Update(elapsedFrames);
                    }
                    else
                    {
                        mImpactSprite.SetVisible(false);
                    }
                }

                // Tiles are damaged only when no character was hit and the tile is damageable by
                // this weapon's damage type mask. mDamageableTileContact reports whether
                // SkewerTile actually did damage.
                if (mToggleDamage && ray.mCharacter == null && ray.mTileIndex != -1
                    && tileMapGroup.GetDamageableBy(ray.mTileIndex, mWeapon.GetDamageTypeMask()))
                {
                    THDamageResult damageResult = mWeapon.SkewerTile(ray.mTileIndex);
                    if (damageResult != THDamageResult.NONE)
                    {
                        mDamageableTileContact = true;
                    }
                }
            }
            else
            {
                mEndPoint = mRay.mStartPoint + (mRay.mDirection * mRay.mLength);
                
                if (mImpactSprite != null)
                {
                    mImpactSprite.SetVisible(false);
                }

                // With no contact, the contact distance is kept equal to the full length.
                mIntersectionPoint = mRay.mLength;
            }

            // Account for possible change in length, otherwise timing will be off
            float idealSegmentLength = 1.0f / mRay.mLength;
            // Scroll is stored as a fraction of the ray length, so 2 pixels per frame on a 200
            // pixel ray adds 0.01 per frame.
            mUVScrolled += (uvPixelsScrolled * idealSegmentLength);
        }

        internal void Draw(SpriteBatch spriteBatch, GraphicsDevice device, THCamera camera)
        {
            if (!mVisible)
            {
                return;
            }

            Effect effect = DalviLin.GetGameplay().GetLaserEffect();
            
            // Ugly and wasteful but for now do it this way
            int segmentCount = (int)Math.Ceiling((mEndPoint - mRay.mStartPoint).Length() / SEGMENT_LENGTH);
            // Negative U is raised by whole multiples of 100000. Under the wrapping sampler set
            // below, an integer shift repeats the same texture, and it keeps the start at or above
            // zero.
            float uInitial = -mUVScrolled;
            while (uInitial < 0.0f)
            {
                uInitial += 1e5f;
            }

            // Clamped so the loop never writes past the preallocated vertex array. A zero length
            // skips the beam but still lets the impact sprite draw.
            segmentCount = Math.Min(segmentCount, MAX_SEGMENTS);
            if (segmentCount > 0)
            {
                // Top V sits half a texel inside the texture, and the bottom edge adds a full 1.0
                // to it.
                float vTop = 0.5f/mLightningTexture.Height;
                float vBottom = 1.0f;
                Vector2 uvTopLeft = new Vector2(uInitial, vTop);

                THRay ray = mRay;
                Vector2 finalPos = mEndPoint;
                Vector2 dir = ray.mDirection;
                Vector2 pos = ray.mStartPoint;
                Vector2 dirScaled = ray.mDirection * SEGMENT_LENGTH;
                Vector2 ortho = new Vector2(-ray.mDirection.Y, ray.mDirection.X);
                Vector2 leftOrtho = ortho;
                Vector2 rightOrtho = -ortho;

                // Offset for the first vertex pair. Entry 0 is never randomized, so the bolt
                // begins exactly at the start point.
                Vector2 lastOffset = mCurrentPoints[0];

                int vPos = 0;
                float uDistance = 0.0f;

                float renderWidth = mWidth;

                // Width tapers in over the first 15% of segments and out over the last 15%. With
                // 20 segments the taper length is 3, so i = 0 has width 0, i = 1 one third, i = 3
                // onward full width, and i = 18 two thirds again.
                float zippleLength = segmentCount*0.15f;

                for (int i = 0; i < segmentCount; ++i)
                {
                    float easeIn = Math.Min(i/zippleLength, 1.0f);
                    float easeOut = (segmentCount-i)/zippleLength;
                    easeOut = Math.Min(easeOut, 1.0f);
                    float factor = easeIn*easeOut;
                    renderWidth = mWidth*factor;

                    Vector2 nextPos = pos + dirScaled;
                    Vector2 currentOffset = mCurrentPoints[i+1];

                    // Ease-in
                    float leftLength = Math.Min((nextPos - ray.mStartPoint).Length(), (finalPos - nextPos).Length());
                    // u is the distance to the nearer end divided by 16 and capped at 1, so a
                    // point 8 pixels from either end keeps half its offset.
                    float u = Math.Min(leftLength / EASE_IN_LENGTH, 1.0f);
                    currentOffset = Vector2.Lerp(Vector2.Zero, currentOffset, u);

                    // Turns the stored offset into world space, with X along the beam and Y along
                    // its perpendicular.
                    currentOffset = (ray.mDirection * currentOffset.X) + (ortho * currentOffset.Y);

                    // This vertex pair sits at the previous point's displaced position. nextDir
                    // points toward the next displaced point, and its length drives U.
                    Vector2 offsetPos = pos + lastOffset;
                    Vector2 nextDir = (nextPos + currentOffset) - offsetPos;
                    float nextLength = nextDir.Length();
                    nextDir.Normalize();

                    // Averaging the incoming and outgoing directions gives a joint normal, so each
                    // vertex pair spreads across the bend instead of along one segment.
                    Vector2 normal = (dir + nextDir) * 0.5f;
                    normal.Normalize();

                    leftOrtho = new Vector2(-normal.Y, normal.X);
                    rightOrtho = new Vector2(normal.Y, -normal.X);

                    // Segment vertices
                    Vector2 vertexPos = offsetPos + (rightOrtho * renderWidth * 0.5f);
                    mVertices[vPos].Position.X = vertexPos.X;
                    mVertices[vPos].Position.Y = vertexPos.Y;
                    mVertices[vPos].TextureCoordinate.X = uvTopLeft.X;
                    mVertices[vPos].TextureCoordinate.Y = uvTopLeft.Y;
                    mVertices[vPos].Color = mColor;

                    vertexPos = offsetPos + (leftOrtho * renderWidth * 0.5f);
                    mVertices[vPos + 1].Position.X = vertexPos.X;
                    mVertices[vPos + 1].Position.Y = vertexPos.Y;
                    mVertices[vPos + 1].TextureCoordinate.X = uvTopLeft.X;
                    mVertices[vPos + 1].TextureCoordinate.Y = uvTopLeft.Y + vBottom;
                    mVertices[vPos + 1].Color = mColor;

                    // U follows the actual zigzag length in texture widths, divided by
                    // mTextureScale; for example, 4 pixel steps on a 64 pixel wide texture at
                    // scale 1 add 0.0625 each.
                    uDistance += nextLength;
                    uvTopLeft.X = uInitial + ((uDistance / (mLightningTexture.Width)) / mTextureScale);

                    dir = nextDir;
                    pos = nextPos;
                    lastOffset = currentOffset;

                    vPos += 2;
                }

                // Final vertices
                Vector2 v = finalPos + (rightOrtho * renderWidth * 0.5f);
                // The closing pair sits exactly at mEndPoint and reuses the last loop iteration's
                // normal and tapered width.
                mVertices[vPos].Position.X = v.X;
                mVertices[vPos].Position.Y = v.Y;
                mVertices[vPos].TextureCoordinate.X = uvTopLeft.X;
                mVertices[vPos].TextureCoordinate.Y = uvTopLeft.Y;
                mVertices[vPos].Color = mColor;

                v = finalPos + (leftOrtho * renderWidth * 0.5f);
                mVertices[vPos + 1].Position.X = v.X;
                mVertices[vPos + 1].Position.Y = v.Y;
                mVertices[vPos + 1].TextureCoordinate.X = uvTopLeft.X;
                mVertices[vPos + 1].TextureCoordinate.Y = uvTopLeft.Y + vBottom;
                mVertices[vPos + 1].Color = mColor;

                // The whole vertex array is uploaded, but the draw below only references the first
                // (segmentCount + 1) * 2 vertices.
                mVertexBuffer.SetData(mVertices);
                mIndexBuffer.SetData(mIndices);

                // Wrap addressing lets U run past 1 and repeat the texture. Culling is off, so
                // both triangles of each quad draw whatever their winding.
                device.DepthStencilState = DepthStencilState.None;
                device.RasterizerState = RasterizerState.CullNone;
                device.BlendState = BlendState.NonPremultiplied;
                device.SamplerStates[0] = SamplerState.PointWrap;

                device.Indices = mIndexBuffer;
                device.SetVertexBuffer(mVertexBuffer);
                device.Textures[0] = mLightningTexture;

                THGraphics.SetEffectParameter(effect, "LaserTexture", mLightningTexture);

                effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];

                // primCount is passed as the number of vertices used and indexCount as the number
                // of triangles, two per segment.
                int primCount = (segmentCount + 1) * 2;
                int indexCount = segmentCount * 2;
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, primCount, 0, indexCount);
                }

                device.SetVertexBuffer(null);
            }

            // The impact sprite is drawn in its own additive batch, and only when Update left it
            // visible.
            if (mImpactSprite != null && mShowImpact)
            {
                Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();
                spriteEffect.CurrentTechnique = spriteEffect.Techniques["DefaultTechnique"];

                if (mImpactSprite.GetVisible())
                {
                    spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None,
                        RasterizerState.CullNone, spriteEffect);

                    mImpactSprite.Draw(spriteBatch);

                    spriteBatch.End();
                }
            }
        }
    }
}
