/*
 * Casts a beam from a start point along a direction and clips it against tile collision and, when
 * a weapon is attached, against opposing characters. Update does the clipping, applies damage and
 * places an impact sprite at the hit point. It stores the clipped end, the contact flags and the
 * hit distance, so GetEndPos, GetLength, GetPushBack and Draw all reflect the most recent Update.
 * BuildLaserQuad turns the start and clipped end into a four-vertex textured strip whose texture
 * coordinates scroll over time. When self rendering is on, Draw uploads that strip to this
 * object's own dynamic buffers and renders it with a named effect technique.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    internal class THLaser
    {
        private THWeapon mWeapon;
        /// <summary>
        /// Rewritten by every BuildLaserQuad call: X is 0, Y is a half-texel offset, Width is the
        /// beam length measured in texture widths, and Height is 1.
        /// </summary>
        public RectangleF mTexCoords;
        /// <summary>
        /// Selects the cheaper point and ray collision routines in Update, which skip the
        /// damage-type and damageable-tile arguments.
        /// </summary>
        private bool mSimpleCollision;
        /// <summary>
        /// Holds the requested start, direction and full length; the clipped result of Update is
        /// kept separately in mEndPoint and mIntersectionPoint.
        /// </summary>
        private THRay mRay;
        private Vector2 mEndPoint;
        private Texture2D mLaserTexture;
        private THSprite mImpactSprite;
        private THLaserVertex[] mVertices;
        private short[] mIndices;
        private DynamicVertexBuffer mVertexBuffer;
        private DynamicIndexBuffer mIndexBuffer;
        /// <summary>
        /// Running texture scroll offset; it grows each Update by the scrolled pixels divided by
        /// the visible beam length.
        /// </summary>
        private float mUVScrolled;
        private bool mSurfaceContact;
        private bool mDamageableTileContact;
        /// <summary>
        /// Distance from the start point to the nearest hit. It is 0 when the start point is inside
        /// a solid and the full ray length when nothing is hit.
        /// </summary>
        private float mIntersectionPoint;
        /// <summary>
        /// Countdown in frames that spaces out the ping sound played while the beam touches a
        /// character it cannot damage.
        /// </summary>
        private float mDamageFrames;

        /// <summary>
        /// Defaults to self rendering with full collision detection.
        /// </summary>
        public THLaser(THWeapon weapon, ContentManager content, Texture2D laserTexture, float width, THSpriteData spriteData, Texture2D spriteTexture, String impactAnimation) : this(weapon, content, laserTexture, width, spriteData, spriteTexture, impactAnimation, true, false) { }

        public THLaser(THWeapon weapon, ContentManager content, Texture2D laserTexture, float width, THSpriteData spriteData, Texture2D spriteTexture, String impactAnimation, bool selfRender, bool simpleCollision)
        {
            mWeapon = weapon;
            mLaserTexture = laserTexture;
            mWidth = width;
            mSelfRender = selfRender;
            mSimpleCollision = simpleCollision;
            // Only a self-rendering laser owns GPU buffers; otherwise the quad must be written
            // into a caller's array through BuildLaserQuad.
            if (selfRender)
            {
                mVertices = new THLaserVertex[4];
                mIndices = new short[6];
                int temp = 0;
                short stemp = 0;
                // Two triangles, (0,1,2) and (1,3,2), match the vertex order BuildLaserQuad
                // writes: start and end on one side, then start and end on the other.
                mIndices[temp++] = stemp;
                mIndices[temp++] = (short)(stemp + 1);
                mIndices[temp++] = (short)(stemp + 2);
                mIndices[temp++] = (short)(stemp + 1);
                mIndices[temp++] = (short)(stemp + 3);
                mIndices[temp++] = (short)(stemp + 2);
                mVertexBuffer = new DynamicVertexBuffer(DalviLin.mGame.GraphicsDevice, THLaserVertex.VertexDeclaration, mVertices.Length, BufferUsage.WriteOnly);
                mIndexBuffer = new DynamicIndexBuffer(DalviLin.mGame.GraphicsDevice, IndexElementSize.SixteenBits, mIndices.Length, BufferUsage.WriteOnly);
            }
            // The impact sprite starts hidden; Update makes it visible only while the beam is
            // touching something.
            if (impactAnimation != null)
            {
                mImpactSprite = new THSprite(spriteData, spriteTexture);
                mImpactSprite.PlayAnimation(impactAnimation, true);
                mImpactSprite.SetVisible(false);
            }
        }

        internal void Shutdown()
        {
            // The buffers exist only when self rendering, so disposing them is skipped otherwise.
            if (mSelfRender)
            {
                mVertexBuffer.Dispose();
                mIndexBuffer.Dispose();
            }
        }

        internal void SetTechnique(String technique)
        {
            mTechnique = technique;
        }
    
        /// <summary>
        /// Re-uploads the four cached vertices after the device discards the buffer contents.
        /// </summary>
        private void VertexBufferContentLost(object sender, EventArgs e)
        {
            if (mSelfRender)
            {
                int numVertices = 4;
                mVertexBuffer.SetData(0, mVertices, 0, numVertices, THLaserVertex.VertexDeclaration.VertexStride);
            }
        }

        private void IndexBufferContentLost(object sender, EventArgs e)
        {
            if (mSelfRender)
            {
                mIndexBuffer.SetData(mIndices);
            }
        }

        internal Texture2D GetTexture()
        {
            return mLaserTexture;
        }

        internal BlendState GetBlendState()
        {
            return mBlendState;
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
            mRay.SetEndPoint(endPos);
        }

        internal void SetLength(float length)
        {
            mRay.mLength = length;
        }

        /// <summary>
        /// Returns the end point clipped by the last Update, not the end set through SetEndPos.
        /// </summary>
        public Vector2 GetEndPos()
        {
            return mEndPoint;
        }

        /// <summary>
        /// Measures the clipped beam, so it can be shorter than the ray length.
        /// </summary>
        public float GetLength()
        {
            return (mEndPoint-mRay.mStartPoint).Length();
        }

        public THRay CreateRay()
        {
            return new THRay(mRay.mStartPoint, mEndPoint);
        }
    
        public Vector2 GetDirection()
        {
            return mRay.mDirection;
        }

        internal void SetColor(Color color)
        {
            mColor = color;
        }

        internal Color GetColor()
        {
            return mColor;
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

        internal void SetRenderType(THRenderType renderType)
        {
            mBlendState = DalviLin.mGraphics.GetBlendState(renderType);
        }

        public bool GetSurfaceContact()
        {
            return mSurfaceContact;
        }
    
        public bool GetDamageableTileContact()
        {
            return mDamageableTileContact;
        }

        internal void EnableCollision(bool onoff)
        {
            mEnableCollision = onoff;
        }

        /// <summary>
        /// Returns 1 when the hit is at the start point and falls to 0 once the hit is 15% of the
        /// ray length away. For example, with a length of 200 the threshold is 30, so a hit at 15
        /// gives 0.5 and a hit at 30 or farther gives 0.
        /// </summary>
        public float GetPushBack()
        {
            float pushBack;
            if (mSurfaceContact && mRay.mLength != 0)
            {
                pushBack = 1f - (mIntersectionPoint)/(mRay.mLength * PUSHBACK_LENGTH_THRESHOLD);
                pushBack = MathHelper.Clamp(pushBack, 0, 1);
            }
            else
            {
                pushBack = 0;
            }
            return pushBack;
        }

        internal void ToggleDamage(bool onoff)
        {
            mToggleDamage = onoff;
        }


        static float PUSHBACK_LENGTH_THRESHOLD = 0.15f;
    
        /// <summary>
        /// Must run before Draw each frame, because Draw and the getters read the end point,
        /// contact flags and scroll offset that this method sets.
        /// </summary>
        internal void Update(float elapsedFrames, THCharacter character)
        {
            mDamageableTileContact = false;
            float pixelsScrolled = mUVPixelScrollPerFrame * elapsedFrames;
            float invLengthUV;
            // With collision disabled the beam always runs its full length. It damages everything
            // along the ray and returns without touching the impact sprite.
            if (!mEnableCollision)
            {
                mEndPoint = mRay.mStartPoint + mRay.mDirection * mRay.mLength;
                mIntersectionPoint = mRay.mLength;
                // A zero-length ray would otherwise divide by zero, so it stops the texture from
                // scrolling instead.
                if (mRay.mLength > 0)
                {
                    invLengthUV = 1f / mRay.mLength;
                }
                else
                {
                    invLengthUV = 0;
                }
                mUVScrolled += pixelsScrolled * invLengthUV;
                if (mWeapon != null && mToggleDamage)
                {
                    mWeapon.ComputeAOERayCharacterCollisionAndDamage(character, character.GetAllegiance(), mRay);
                    mWeapon.SkewerTilesInRay(mRay);
                }
                return;
            }

            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            THCollisionResults collisionResults = new THCollisionResults();
            bool canBeDamaged;
            UInt32 damageTypeMask;
            // Without a weapon, tile tests are made with no damage rights and an empty damage
            // mask.
            if (mWeapon != null)
            {
                canBeDamaged = true;
                damageTypeMask = mWeapon.GetDamageTypeMask();
            }
            else
            {
                canBeDamaged = false;
                damageTypeMask = 0;
            }
            // rayResult starts from the requested ray and is shortened at each stage below, so the
            // enemy test only searches up to the nearest tile hit.
            THRay rayResult = mRay;

            if (!mSimpleCollision)
            {
                // A start point already inside a solid collapses the beam to zero length at its
                // origin.
                if (THPhysics.ComputePointCollision(mRay.mStartPoint, tileMapGroup, true, canBeDamaged, damageTypeMask, out collisionResults))
                {
                    mSurfaceContact = true;
                    mIntersectionPoint = 0;
                    mEndPoint = mRay.mStartPoint + mRay.mDirection * mIntersectionPoint;
                    rayResult.mEndPoint = mRay.mStartPoint;
                    rayResult.mLength = 0;
                }
                else
                {
                    // Seeding the deepest intersection with the full length makes the ray search
                    // report only hits nearer than the beam's end.
                    collisionResults.SetDeepestIntersectionPoint(mRay.mLength);
                    if (THRectanglePhysics.ComputeDeepestRayIntersection(ref mRay, tileMapGroup, /*solidOID:*/ false, /*computeDamageable:*/ true, canBeDamaged, damageTypeMask, ref collisionResults, /*longCollisionBox:*/ false, /*velDirCollision:*/true))
                    {
                        mSurfaceContact = true;
                        mIntersectionPoint = collisionResults.mIntersectionPoint;
                        mEndPoint = mRay.mStartPoint + mRay.mDirection * mIntersectionPoint;
                        rayResult.mEndPoint = mEndPoint;
                        rayResult.mLength = mIntersectionPoint;
                    }
                    else
                    {
                        mSurfaceContact = false;
                    }
                }
            }
            else
            {
                if (THPhysics.ComputePointCollisionSimple(mRay.mStartPoint, tileMapGroup, out collisionResults))
                {
                    mSurfaceContact = true;
                    mIntersectionPoint = 0;
                    mEndPoint = mRay.mStartPoint + mRay.mDirection*mIntersectionPoint;
                    rayResult.mEndPoint = mEndPoint;
                    rayResult.mLength = mIntersectionPoint;
                }
                else
                {
                    collisionResults.SetDeepestIntersectionPoint(mRay.mLength);
                    int collisionDir;
                    // The simple routine writes the nearer hit distance directly into
                    // collisionResults.mIntersectionPoint through the ref argument.
                    if (THRectanglePhysics.ComputeDeepestRayIntersectionSimple(ref mRay, tileMapGroup, ref collisionResults.mIntersectionPoint, out collisionDir))
                    {
                        mSurfaceContact = true;
                        mIntersectionPoint = collisionResults.mIntersectionPoint;
                        mEndPoint = mRay.mStartPoint + mRay.mDirection * mIntersectionPoint;
                        rayResult.mEndPoint = mEndPoint;
                        rayResult.mLength = mIntersectionPoint;
                    }
                    else
                    {
                        mSurfaceContact = false;
                    }
                }
            }

            if (mWeapon != null)
            {
                // An enemy closer than the tile hit shortens the beam again and counts as surface
                // contact.
                if (mWeapon.ComputeDeepestRayEnemyCollision(character, character.GetAllegiance(), ref rayResult, ref collisionResults))
                {
                    mSurfaceContact = true;
                    mIntersectionPoint = collisionResults.mIntersectionPoint;
                    mEndPoint = rayResult.mStartPoint + rayResult.mDirection * mIntersectionPoint;
                    rayResult.mEndPoint = mEndPoint;
                    rayResult.mLength = mIntersectionPoint;
                }

                // A hit character that can be damaged is skewered. Otherwise a metallic ping plays
                // at the end point, at most once per weapon damage period. The countdown only runs
                // down on frames that touch such a character.
                if (mToggleDamage && collisionResults.mCharacter != null)
                {
                    if (mWeapon.CanDamageCharacter(collisionResults.mTargetFlags, collisionResults.mCharacter))
                    {
                        mWeapon.SkewerCharacter(character, ref collisionResults);
                    }
                    else if (mDamageFrames <= 0)
                    {
                        DalviLin.mGame.mAudio.mMetallicPingSound.Play(mEndPoint);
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
                // The end point is recomputed from rayResult, so it matches whichever stage, tile
                // or enemy, set the final intersection distance.
                mEndPoint = rayResult.mStartPoint + rayResult.mDirection * mIntersectionPoint;
                if (mImpactSprite != null)
                {
                    if (mShowImpact)
                    {
                        mImpactSprite.SetVisible(true);
                        mImpactSprite.SetPosition(mEndPoint);
                        mImpactSprite.SetTint(mImpactColor.ToVector4());
                        mImpactSprite.SetScale(mImpactScale);
                        // The impact sprite is rotated to the beam direction, scaled and tinted,
                        // and animated only while mShowImpact is on.
                        mImpactSprite.SetAngle(THUtil.GetAngleFromVector(mRay.mDirection));
                        mImpactSprite.Update(elapsedFrames);
                    }
                    else
                    {
                        mImpactSprite.SetVisible(false);
                    }
                }
                // Tiles are damaged only when no character was hit and a tile index was recorded.
                // SkewerTile runs only if the tile map reports the tile as damageable by this
                // weapon's mask. Contact is flagged only if the result includes wounding or death.
                if (mWeapon != null && mToggleDamage &&collisionResults.mCharacter == null && collisionResults.mTileIndex != -1)
                {
                    if (tileMapGroup.GetDamageableBy(collisionResults.mTileIndex, damageTypeMask) && (mWeapon.SkewerTile(collisionResults.mTileIndex) & THDamageResult.WOUNDED_OR_DIED) != 0)
                    {
                        mDamageableTileContact = true;
                    }
                }
            }
            else
            {
                // With no contact, the beam runs its full length and mIntersectionPoint equals
                // that length.
                mEndPoint = mRay.mStartPoint + mRay.mDirection * mRay.mLength;
                if (mImpactSprite != null)
                {
                    mImpactSprite.SetVisible(false);
                }
                mIntersectionPoint = mRay.mLength;
            }

            // The scroll is divided by the visible length. For example, a rate of 2 pixels per
            // frame over 1 frame with a 200-unit beam adds 0.01.
            if (rayResult.mLength > 0)
            {
                invLengthUV = 1f / rayResult.mLength;
            }
            else
            {
                invLengthUV = 0;
            }
            mUVScrolled += pixelsScrolled * invLengthUV;
            // Beams wider than 10 also deal area damage through an oriented rectangle centred
            // between the start and end and angled along the beam. Its Y extent is three quarters
            // of the width, so a width of 20 gives 15.
            if (mWeapon != null && mToggleDamage && mWidth > 10)
            {
                THCollidable AOECollidable = new THCollidable(THCollidableType.ORIENTEDRECTANGLE);
                AOECollidable.mCenter = (mEndPoint + rayResult.mStartPoint) * 0.5f;
                AOECollidable.mExtents.X = (mEndPoint - rayResult.mStartPoint).Length();
                AOECollidable.mExtents.Y = mWidth * 0.75f;
                AOECollidable.mAngle = THUtil.GetAngleFromVector(rayResult.mDirection);
                mWeapon.ComputeAOECharacterCollisionAndDamage(character, character.GetAllegiance(), AOECollidable);
                mWeapon.DamageTilesInBounds(AOECollidable);
            }
        }

        /// <summary>
        /// Writes four vertices starting at vertIndex and returns the next free index. A
        /// zero-length ray writes nothing and returns the index unchanged.
        /// </summary>
        internal int BuildLaserQuad(THLaserVertex[] vertices, int vertIndex)
        {
            if (mRay.mLength == 0)
            {
                return vertIndex;
            }

            // Rotate 90 degrees CCW and CW
		    Vector2 CCW = new Vector2(-mRay.mDirection.Y, mRay.mDirection.X);
		    Vector2 CW = new Vector2(mRay.mDirection.Y, -mRay.mDirection.X);

            // Offset uv 1/2 pixel toward center to avoid blur from texture filtering
            float uvHalfPixel = 0.5f / mLaserTexture.Height;

            // Uses the clipped end from Update, so the quad stops at the hit point.
            float length = (mEndPoint-mRay.mStartPoint).Length();
            
            // Horizontal texture coordinates span the beam length in texture widths. For example,
            // a 256-unit beam with a 64-pixel-wide texture repeats the texture 4 times, which the
            // wrapping sampler in Draw relies on.
            float uvLengthTotal = length / mLaserTexture.Width;

            // Negating the offset moves the pattern from start toward end as mUVScrolled grows.
            // Adding 100000 keeps the coordinate positive: an mUVScrolled of 0.25 becomes
            // 99999.75, and because the offset is a whole number, wrapping gives the same texel.
            float scrollUV = -mUVScrolled;
            if (scrollUV < 0) scrollUV += 100000;

            mTexCoords.X = 0;
            mTexCoords.Y = uvHalfPixel;
            mTexCoords.Width = uvLengthTotal;
            mTexCoords.Height = 1f;
        
            // CW and CCW are unit perpendiculars, so offsetting by half the width on each side
            // gives a strip exactly mWidth across.
            Vector2 tmpVec = mRay.mStartPoint + CW * mWidth * 0.5f;
            vertices[vertIndex].Position.X = tmpVec.X;
            vertices[vertIndex].Position.Y = tmpVec.Y;
            vertices[vertIndex].TextureCoordinate.X = mTexCoords.X + scrollUV;
            vertices[vertIndex].TextureCoordinate.Y = mTexCoords.Y;
            vertices[vertIndex].Color = mColor;
            // Misc.X carries the distance along the beam for the shader: 0 at the start vertices
            // and the clipped length at the end vertices.
            vertices[vertIndex].Misc = new Vector4(0, 0, 0, 0);
            vertIndex++;

            tmpVec = mEndPoint + CW * mWidth * 0.5f;
            vertices[vertIndex].Position.X = tmpVec.X;
            vertices[vertIndex].Position.Y = tmpVec.Y;
            vertices[vertIndex].TextureCoordinate.X = mTexCoords.Right + scrollUV;
            vertices[vertIndex].TextureCoordinate.Y = mTexCoords.Y;
            vertices[vertIndex].Color = mColor;
            vertices[vertIndex].Misc = new Vector4(length, 0, 0, 0);
            vertIndex++;

            tmpVec = mRay.mStartPoint + CCW * mWidth * 0.5f;
            vertices[vertIndex].Position.X = tmpVec.X;
            vertices[vertIndex].Position.Y = tmpVec.Y;
            vertices[vertIndex].TextureCoordinate.X = mTexCoords.X + scrollUV;
            vertices[vertIndex].TextureCoordinate.Y = mTexCoords.Y + mTexCoords.Height;
            vertices[vertIndex].Color = mColor;
            vertices[vertIndex].Misc = new Vector4(0, 0, 0, 0);
            vertIndex++;

            tmpVec = mEndPoint + CCW * mWidth * 0.5f;
            vertices[vertIndex].Position.X = tmpVec.X;
            vertices[vertIndex].Position.Y = tmpVec.Y;
            vertices[vertIndex].TextureCoordinate.X = mTexCoords.Right + scrollUV;
            vertices[vertIndex].TextureCoordinate.Y = mTexCoords.Y + mTexCoords.Height;
            vertices[vertIndex].Color = mColor;
            vertices[vertIndex].Misc = new Vector4(length, 0, 0, 0);
            vertIndex++;

            return vertIndex;
        }

        /// <summary>
        /// Returns before drawing anything when hidden. In self-render mode a zero-length ray also
        /// returns early, which skips the impact sprite too.
        /// </summary>
        internal void Draw(SpriteBatch spriteBatch, GraphicsDevice device, THCamera camera)
        {
            if (!mVisible)
            {
                return;
            }

            if (mSelfRender)
            {
                if (mRay.mLength == 0)
                {
                    return;
                }

                Effect effect = DalviLin.GetGameplay().GetLaserEffect();
                int vertIndex = 0;
                vertIndex = BuildLaserQuad(mVertices, vertIndex);
                // Both buffers are re-uploaded every frame because the quad is rebuilt from the
                // latest Update.
                mVertexBuffer.SetData(mVertices);
                mIndexBuffer.SetData(mIndices);
                device.DepthStencilState = DepthStencilState.None;
                device.RasterizerState = RasterizerState.CullNone;
                device.BlendState = mBlendState;
                device.SamplerStates[0] = SamplerState.PointWrap;
                device.Indices = mIndexBuffer;
                device.SetVertexBuffer(mVertexBuffer);
                device.Textures[0] = mLaserTexture;
                THGraphics.SetEffectParameter(effect, "LaserTexture", mLaserTexture);
                // Uses the technique named by SetTechnique; an unknown name makes the lookup fail
                // here.
                effect.CurrentTechnique = effect.Techniques[mTechnique];
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // Six indices give two triangles covering the four vertices.
                    device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mVertices.Length, 0, mIndices.Length/3);
                }
                // Unbinding the buffers keeps later draw calls from using this laser's geometry.
                device.Indices = null;
                device.SetVertexBuffer(null);
            }
            if (mImpactSprite != null && mShowImpact)
            {
                Effect spriteShader = DalviLin.mGame.GetSpriteEffect();
                spriteShader.CurrentTechnique = spriteShader.Techniques["TintedAdditiveTechnique"];
                if (mImpactSprite.GetVisible())
                {
                    // Immediate sort mode with the laser's blend state draws the tinted sprite
                    // through the sprite effect in its own batch.
                    spriteBatch.Begin(SpriteSortMode.Immediate, mBlendState, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, spriteShader);
                    mImpactSprite.Draw(spriteBatch);
                    spriteBatch.End();
                }
            }
        }
    
        /// <summary>
        /// Beam thickness in world units; widths above 10 also enable area damage in Update.
        /// </summary>
        public float mWidth = 5;
        private bool mSelfRender = true;
        private Color mColor = Color.White;
        private bool mShowImpact = true;
        private Color mImpactColor = Color.White;
        private Vector2 mImpactScale = new Vector2(1,1);
        private BlendState mBlendState = BlendState.Additive;
        private string mTechnique = "DefaultTechnique";
        private bool mVisible = true;
        /// <summary>
        /// Texture scroll speed in pixels per frame; Update scales it by the elapsed frames and
        /// divides it by the visible beam length.
        /// </summary>
        private float mUVPixelScrollPerFrame = 2;
        /// <summary>
        /// When false, Update skips all collision tests and the beam always uses its full length.
        /// </summary>
        private bool mEnableCollision = true;
        /// <summary>
        /// Gates all damage, the ping sound and tile hits in Update.
        /// </summary>
        private bool mToggleDamage = true;
    }

}
