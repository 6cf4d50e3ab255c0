/*
 * Animated sprite built from deserialized sheet data: it keeps one animation object per named
 * animation, steps a key-frame index through the current animation in Update (either by
 * accumulated elapsed frames or by the audio beat count), and draws the current frame's source
 * rectangle from a packed texture. Position, angle, scale and flip changes each trigger
 * UpdateCollisionBounds, which rebuilds scaled, local (rotated, scaled, flipped) and world
 * (translated) copies of the collision, hit and hurt shapes plus the visual bounds, so the getters
 * return cached values. Hit and hurt shapes come from the current frame and are refreshed whenever
 * the frame object changes. Attached sprites are moved to the current frame's attachment points on
 * every Update, follow flip changes, and are updated and drawn after the parent. PlayAnimation
 * must have run before the key-frame and duration getters, which dereference the current
 * animation; Update and UpdateCollisionBounds simply return until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    class THSprite : THBaseSprite
    {
        static string[] mAimingStrings = new string[] { "NONE", "H", "UH", "U", "DH", "D" };

        /// <summary>
        /// Index the sprite was on before the latest frame change; starts at -1 so it differs from
        /// any real key-frame index until a frame step or restart records one.
        /// </summary>
        protected int mPreviousFrameIndex = -1;
        protected THSpriteData mSpriteData = null;
        /// <summary>
        /// Key-frame index into the current animation, from which mCurrentFrame is read.
        /// </summary>
        protected int mFrameIndex = 0;
        /// <summary>
        /// Delay of the current key frame in elapsed-frame units; Update steps once mFrameCount
        /// reaches it. Taken from the frame's mDelay, or a random fraction of it when mRandomize is
        /// on.
        /// </summary>
        protected float mFrameDelay = 1.0f;
        /// <summary>
        /// Elapsed frames accumulated since the last key-frame step; Update subtracts the delay
        /// rather than zeroing it, so the remainder carries into the next frame.
        /// </summary>
        protected float mFrameCount = 0.0f;
        /// <summary>
        /// When set, Update jumps to a random key frame with a random delay instead of stepping in
        /// order.
        /// </summary>
        protected bool mRandomize = false;

        // in local space (colliders don't rotate and don't take origin into account)
        protected THCollidable mScaledLocalBounds;
        /// <summary>
        /// Animation collision shape after LocalRotateAndScale with the sprite angle, scale and
        /// flip; the world copy is this one translated by mPosition, while the scaled copy above
        /// gets only the scale.
        /// </summary>
        protected THCollidable mLocalCollisionBounds;
        protected THCollidable mWorldCollisionBounds;

        /// <summary>
        /// Hit shapes follow the same scaled, local and world pattern but come from the current
        /// frame, and are only filled when the animation sets mUseHitbox; a frame without a hitbox
        /// marks all three DISABLED.
        /// </summary>
        protected THCollidable mScaledLocalHitBounds;
        protected THCollidable mLocalHitBounds;
        protected THCollidable mWorldHitBounds;

        /// <summary>
        /// Hurt shapes mirror the hit shapes, gated by mUseHurtbox instead.
        /// </summary>
        protected THCollidable mScaledLocalHurtBounds;
        protected THCollidable mLocalHurtBounds;
        protected THCollidable mWorldHurtBounds;

        // only really used for debug drawing 
        protected THCollidable mLocalVisualBounds;
        /// <summary>
        /// Local visual bounds translated by mPosition; GetVisualBounds rebuilds its rectangle from
        /// the local copy instead.
        /// </summary>
        protected THCollidable mWorldVisualBounds;

        /// <summary>
        /// Packed texture drawn by Draw; stays null if loading fails in the XML constructor.
        /// </summary>
        Texture2D mTexture = null;
        /// <summary>
        /// One playback object per animation in the sprite data, keyed by animation name.
        /// </summary>
        Dictionary<string, THSpriteAnimation> mAnimationDictionary = null;
        public THSpriteAnimation mCurrentAnimation = null;

        /// <summary>
        /// Current and previous key-frame data; comparing the two references tells IsNewFrame and
        /// Update whether the frame actually changed.
        /// </summary>
        THFrameData mCurrentFrame;
        THFrameData mPreviousFrame;

        // attachments
        public List<THAttachedSprite> mAttachedSprites = null;

        public RectangleF mClipRect = new RectangleF(0.0f, 0.0f, 0.0f, 0.0f);

        /// <summary>
        /// Builds a sprite from already-loaded data and texture; no animation is current until
        /// PlayAnimation runs, so the bounds stay unset.
        /// </summary>
        public THSprite(THSpriteData spriteData, Texture2D texture)
        {
            mSpriteData = spriteData;
            mTexture = texture;

            // create our animations dictionary from the sprite data
            mAnimationDictionary = new Dictionary<string, THSpriteAnimation>();
            foreach (THSpriteAnimationData animationData in mSpriteData.mAnimations)
            {
                THSpriteAnimation newAnimation = new THSpriteAnimation(animationData);
                // Indexer assignment, so a repeated animation name replaces the earlier entry
                // instead of throwing.
                mAnimationDictionary[animationData.mName] = newAnimation;
            }
        }

        public THSprite(ContentManager content, string xmlFile) : this(content, xmlFile, null)
        {
        }

        /// <summary>
        /// Loads the sheet XML, then the packed texture named by the sprite data with an optional
        /// colour-scheme suffix: texture name Hero and scheme Red give Art/Sprites/Packed/Hero_Red.
        /// </summary>
        public THSprite(ContentManager content, string xmlFile, string colorScheme)
        {
            THSpriteSheetData sheetData = null;

            // deserialize our XML to load our sprite data
            sheetData = (THSpriteSheetData)THXMLDataLoader.Deserialize(xmlFile, typeof(THSpriteSheetData));

            mSpriteData = sheetData.mSpriteData;

            // load the texture we're going to draw with
            try
            {
                // if no color scheme is given, then we'll just use the legacy texture
                if (!string.IsNullOrEmpty(colorScheme))
                    mTexture = content.Load<Texture2D>("Art/Sprites/Packed/" + mSpriteData.mTextureName + "_" + colorScheme);
                else
                    mTexture = content.Load<Texture2D>("Art/Sprites/Packed/" + mSpriteData.mTextureName);
            }
            catch (Exception e)
            {
                // A failed texture load is only logged, leaving mTexture null; the animations are
                // still built below.
                THDebug.PrintVerbose(THLogPriority.WARN, "Caught exception " + e.Message);
            }

            // create our animations dictionary from the sprite data
            mAnimationDictionary = new Dictionary<string, THSpriteAnimation>();
            foreach (THSpriteAnimationData animationData in mSpriteData.mAnimations)
            {
                THSpriteAnimation newAnimation = new THSpriteAnimation(animationData);
                mAnimationDictionary[animationData.mName] = newAnimation;
            }
        }

        /// <summary>
        /// MemberwiseClone copies fields only, so the clone shares the animation dictionary,
        /// animation objects, attachment list and texture with this sprite.
        /// </summary>
        public THSprite ShallowClone()
        {
            return (THSprite)MemberwiseClone();
        }

        /// <summary>
        /// Places the sprite at the current frame's attachment point at once; from then on Update
        /// repositions it at that index on every call. The list is created on the first attach.
        /// </summary>
        internal override void AttachSprite(THBaseSprite sprite, int index)
        {
            // Filled field by field without new, which the language only allows for a value type,
            // so the list holds its own copy of this record.
            THAttachedSprite newAttachedSprite;

            newAttachedSprite.mSprite = sprite;
            newAttachedSprite.mIndex = index;

            // set the sprite at it's proper attachment point
            Vector2 location = GetAttachmentPoint(index);

            newAttachedSprite.mSprite.SetPosition(location);

            if (mAttachedSprites == null)
                mAttachedSprites = new List<THAttachedSprite>();

            mAttachedSprites.Add(newAttachedSprite);
        }

        /// <summary>
        /// Zero both before any attach and after DetachSprites, which drops the list.
        /// </summary>
        public override int GetNumAttachedSprites()
        {
            if (mAttachedSprites == null) return 0;
            return mAttachedSprites.Count;
        }

        public override THBaseSprite GetAttachedSprite(int index)
        {
            if (mAttachedSprites == null) return null;
            // An index outside 0..count-1 throws from the list indexer.
            return mAttachedSprites[index].mSprite;
        }

        public override void DetachSprites()
        {
            // Drops every attachment at once; the detached sprites keep their last position and
            // flip.
            mAttachedSprites = null;
        }

        /// <summary>
        /// Returns a read-only reference to the sprite's spriteData.
        /// </summary>
        public override THSpriteData GetSpriteData()
        {
            return mSpriteData;
        }

        /// <summary>
        /// Used to enable/disable all collision (hit/hurt) types at once.
        /// </summary>
        public override void SetSpriteCollisionFlags(THSpriteCollisionFlags flags)
        {
            // Pushes the flags into every animation, not just the current one, so a later
            // PlayAnimation keeps them; the cached bounds are then rebuilt from the current
            // animation.
            foreach (KeyValuePair<string, THSpriteAnimation> kvp in mAnimationDictionary)
            {
                kvp.Value.SetCollisionFlags(flags);
            }

            UpdateCollisionBounds();

            base.SetSpriteCollisionFlags(flags);
        }

        public override int GetKeyFrameIndex()
        {
            return mFrameIndex;
        }
        /// <summary>
        /// Jumps straight to a key frame and zeroes the elapsed count; mFrameDelay is left as it
        /// was. Hit and hurt bounds are only rebuilt when the frame data object differs.
        /// </summary>
        public override void SetFrameIndex(int index)
        {
            mPreviousFrame = mCurrentFrame;
            mPreviousFrameIndex = mFrameIndex;

            mFrameIndex = index;
            mFrameCount = 0.0f;

            mCurrentFrame = mCurrentAnimation.GetKeyFrame(index);

            if (mPreviousFrame != mCurrentFrame)
                UpdateHitAndHurtboxBounds();
        }

        public override int GetKeyFrameCount()
        {
            return mCurrentAnimation.GetKeyFrameCount();
        }

        internal override float GetFrameCount()
        {
            return mFrameCount;
        }

        internal override void SetFrameCount(float count)
        {
            mFrameCount = count;
        }

        public override float GetDuration()
        {
            return mCurrentAnimation.GetDuration();
        }

        public override int GetPreviousFrameIndex()
        {
            return mPreviousFrameIndex;
        }

        public override THFrameData GetCurrentFrame()
        {
            return mCurrentFrame;
        }

        // in the AnimationController, we will only fire off animation events once when entering
        // a new frame (mainly for bone-level events like attacks and projectile spawns)
        internal override bool IsNewFrame()
        {
            // Reference comparison of frame data: true from the update that changed frames until
            // the next Update copies current into previous.
            return mCurrentFrame != mPreviousFrame;
        }

        // Used by the procedural animation system.
        internal override Texture2D GetTexture()
        {
            return mTexture;
        }

        // Used by the procedural animation system.
        internal void SetTexture(Texture2D texture)
        {
            mTexture = texture;
        }

        /// <summary>
        /// Returns the current origin of the sprite.  This takes cropping and pixel data into account.
        /// </summary>
        public override Vector2 GetOrigin()
        {
            // The origin is returned relative to the cropped source rectangle: the frame's
            // full-size origin minus the crop offset, both mirrored across the full frame width or
            // height when flipped.
            THFrameData frame = GetCurrentFrame();

            if (frame != null)
            {
                float cropPixelX;
                float originX;
                if ((mFlip & SpriteEffects.FlipHorizontally) != 0)
                {
                    // Example: width 64, crop X 10, cropped width 40, origin X 20. Unflipped gives
                    // 20 - 10 = 10; flipped gives crop 64 - 50 = 14 and origin 64 - 20 = 44, so 44
                    // - 14 = 30, measured from the mirrored crop's left edge.
                    cropPixelX = frame.mWidth - (frame.mCropX + frame.mUVWidth);
                    originX = frame.mWidth - frame.mOriginX;
                }
                else
                {
                    cropPixelX = frame.mCropX;
                    originX = frame.mOriginX;
                }

                float cropPixelY;
                float originY;
                if ((mFlip & SpriteEffects.FlipVertically) != 0)
                {
                    cropPixelY = frame.mHeight - (frame.mCropY + frame.mUVHeight);
                    originY = frame.mHeight - frame.mOriginY;
                }
                else
                {
                    cropPixelY = frame.mCropY;
                    originY = frame.mOriginY;
                }

                Vector2 origin = new Vector2(originX - cropPixelX, originY - cropPixelY);

                return origin;
            }
            else
            {
                // No current frame yet, so there is nothing to offset.
                return Vector2.Zero;
            }
        }
        internal override Vector2 GetScale()
        {
            // Sprite scale times the current animation's own scale; with no animation only the
            // sprite scale applies.
            if (mCurrentAnimation != null)
                return this.mScale * mCurrentAnimation.GetScale();

            return mScale;
        }

        // visual bounds are for drawing bounding box and for closed world detection
        // note that visual bounds are purely in world space (i.e. they already take
        // flip flags into account)
        public override RectangleF GetVisualBounds()
        {
            // get the visual bounds in sprite space
            RectangleF visualBounds = GetLocalVisualBounds();

            // translate it to "world space"
            visualBounds.Offset(mPosition.X, mPosition.Y);

            // also include visual bounds of any attached sprites 
            // (so that things like waterdrops on your projectiles
            // will also be seen by the camera)
            if (mAttachedSprites != null)
            {
                // Each attached sprite's bounds are themselves unions with its own attachments, so
                // the result covers the whole attachment tree.
                foreach (THAttachedSprite attached in mAttachedSprites)
                {
                    visualBounds = RectangleF.Union(attached.mSprite.GetVisualBounds(), visualBounds);
                }
            }

            return visualBounds;
        }

        public override RectangleF GetLocalVisualBounds()
        {
            // Built from the shape cached by UpdateVisualBounds, so it reflects the last position,
            // angle, scale or flip change.
            return mLocalVisualBounds.CreateBoundingRect();
        }

        // unlike visual bounds, collision bounds do not rotate (they remain axis-aligned)
        public override THCollidable GetWorldCollisionBounds()
        {
            return mWorldCollisionBounds;
        }

        public override THCollidable GetLocalCollisionBounds()
        {
            return mLocalCollisionBounds;
        }

        public THCollidable GetScaledLocalBounds()
        {
            return mScaledLocalBounds;
        }

        internal override bool HasHitBounds()
        {
            // Animations that do not opt into a hitbox fall back to the general collision shape,
            // as do sprites with no animation; the same rule holds for every hit and hurt getter
            // below.
            if (mCurrentAnimation != null && mCurrentAnimation.mAnimationData.mUseHitbox)
                return mLocalHitBounds.mCollisionFlags != THSpriteCollisionFlags.DISABLED;

            return mLocalCollisionBounds.mCollisionFlags != THSpriteCollisionFlags.DISABLED;
        }
        public override THCollidable GetWorldHitBounds()
        {
            if (mCurrentAnimation != null && mCurrentAnimation.mAnimationData.mUseHitbox)
                return mWorldHitBounds;

            return mWorldCollisionBounds;
        }

        public override THCollidable GetLocalHitBounds()
        {
            if (mCurrentAnimation != null && mCurrentAnimation.mAnimationData.mUseHitbox)
                return mLocalHitBounds;

            return mLocalCollisionBounds;
        }

        public THCollidable GetScaledLocalHitBounds()
        {
            if (mCurrentAnimation != null && mCurrentAnimation.mAnimationData.mUseHitbox)
                return mScaledLocalHitBounds;

            return mScaledLocalBounds;
        }

        internal override bool HasHurtBounds()
        {
            // Same check as HasHitBounds, driven by mUseHurtbox.
            if (mCurrentAnimation != null && mCurrentAnimation.mAnimationData.mUseHurtbox)
                return mLocalHurtBounds.mCollisionFlags != THSpriteCollisionFlags.DISABLED;

            return mLocalCollisionBounds.mCollisionFlags != THSpriteCollisionFlags.DISABLED;
        }

        public override THCollidable GetWorldHurtBounds()
        {
            if (mCurrentAnimation != null && mCurrentAnimation.mAnimationData.mUseHurtbox)
                return mWorldHurtBounds;

            return mWorldCollisionBounds;
        }

        public override THCollidable GetLocalHurtBounds()
        {
            if (mCurrentAnimation != null && mCurrentAnimation.mAnimationData.mUseHurtbox)
                return mLocalHurtBounds;

            return mLocalCollisionBounds;
        }

        public THCollidable GetScaledLocalHurtBounds()
        {
            if (mCurrentAnimation != null && mCurrentAnimation.mAnimationData.mUseHurtbox)
                return mScaledLocalHurtBounds;

            return mScaledLocalBounds;
        }

        public override int GetNumAttachmentPoints()
        {
            // Needs a current frame and counts only that frame's points, so the count can change
            // as frames step.
            return mCurrentFrame.mAttachmentPoints.Count;
        }

        /// <summary>
        /// Turns a frame attachment point, stored relative to the sprite position, into a world
        /// offset: mirror per flip flag, scale, then rotate by mAngle.
        /// </summary>
        internal Vector2 ComputeAttachmentOffset(THAttachmentPointData attachment)
        {
            // Flip is compared by exact value, so each of the four combinations of the two flags
            // picks its own mirroring. Example: point (5, -3), horizontal flip, scale 2 gives (-5,
            // -3) then (-10, -6) before rotation.
            Vector2 offset = Vector2.Zero;

            // first compute the attachment offset in "unrotated space" (flipped through
            // the frame origin)
            if (mFlip == SpriteEffects.FlipHorizontally)
                offset = new Vector2(-attachment.mX, attachment.mY);
            else if (mFlip == SpriteEffects.FlipVertically)
                offset = new Vector2(attachment.mX, -attachment.mY);
            else if (mFlip == (SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically))
                offset = new Vector2(-attachment.mX, -attachment.mY);
            else
                offset = new Vector2(attachment.mX, attachment.mY);

            // scale the offset first, otherwise the rotation gets messed up
            offset *= this.GetScale();

            // rotate the offset with the sprite
            if (mAngle != 0.0f)
            {
                // Rotation about Z uses the same angle passed to SpriteBatch.Draw, so attachments
                // stay on the drawn image.
                Matrix rotation = Matrix.CreateRotationZ(mAngle);
                offset = Vector2.Transform(offset, rotation);
            }

            return offset;
        }

        public override Vector2 GetAttachmentOffset(int index)
        {
            Vector2 offset = Vector2.Zero;

            // Out-of-range indices and a missing frame yield a zero offset, which is the sprite
            // position itself.
            if (mCurrentFrame != null && index >= 0 && index < mCurrentFrame.mAttachmentPoints.Count)
            {
                THAttachmentPointData attachment = mCurrentFrame.mAttachmentPoints[index];
                offset = ComputeAttachmentOffset(attachment);
            }

            return offset;
        }

        public override Vector2 GetAttachmentOffset(string name)
        {
            Vector2 offset = Vector2.Zero;

            if (mCurrentFrame != null)
            {
                // Unknown names also give a zero offset.
                THAttachmentPointData attachment = mCurrentFrame.GetAttachment(name);

                if (attachment != null)
                    offset = ComputeAttachmentOffset(attachment);
            }

            return offset;
        }

        internal override float GetAttachmentAngle(string name)
        {
            // Returns the sprite angle plus the attachment's angle; under an exact horizontal flip
            // it returns the sprite angle plus pi minus the attachment angle, mirroring only the
            // attachment's part. Example: sprite 0 and attachment 0.5 give pi - 0.5 when flipped.
            float attachAngle = mAngle;

            float angleOffset = 0.0f;
            if (mCurrentFrame != null)
            {
                THAttachmentPointData attachment = mCurrentFrame.GetAttachment(name);

                if (attachment != null)
                    angleOffset = attachment.mAngle;
            }

            if (mFlip == SpriteEffects.FlipHorizontally)
                return attachAngle + (float)Math.PI - angleOffset;

            else return attachAngle + angleOffset;
        }

        internal override float GetAttachmentAngle(int index)
        {
            // Here the flip goes through THUtil.FlipAngleHorizontally on the summed angle, and
            // only when the index is valid; an invalid index returns the plain sprite angle.
            float attachAngle = mAngle;

            if (mCurrentFrame != null && index >= 0 && index < mCurrentFrame.mAttachmentPoints.Count)
            {
                THAttachmentPointData attachment = mCurrentFrame.mAttachmentPoints[index];
                attachAngle += attachment.mAngle;

                if (mFlip == SpriteEffects.FlipHorizontally)
                    attachAngle = THUtil.FlipAngleHorizontally(attachAngle);
            }

            return attachAngle;
        }

        public override Vector2 GetAttachmentPoint(int index)
        {
            return mPosition + GetAttachmentOffset(index);
        }
        public override int GetAttachmentIndex(string name)
        {
            if (mCurrentAnimation != null)
            {
                // Returns the index of the first point with this name in the current frame, or -1
                // when none matches or there is no current animation.
                for (int i = 0; i < mCurrentFrame.mAttachmentPoints.Count; i++)
                {
                    if (mCurrentFrame.mAttachmentPoints[i].mName == name)
                        return i;
                }
            }
            return -1;
        }

        public override THAttachmentPointData GetAttachment(string name)
        {
            return (mCurrentFrame == null)
                ? null
                : mCurrentFrame.GetAttachment(name);
        }
        
        internal override Vector2 GetAttachmentPoint(string name)
        {
            return mPosition + GetAttachmentOffset(name);
        }

        internal override void GetAttachmentPointAndAngle(string name, out Vector2 point, out float angle)
        {
            // Starts from the sprite's own position and angle, which come back unchanged when
            // there is no frame or no matching attachment. The angle handling matches the index
            // overload of GetAttachmentAngle.
            point = mPosition;
            angle = mAngle;

            if (mCurrentFrame != null)
            {
                THAttachmentPointData attachment = mCurrentFrame.GetAttachment(name);

                if (attachment != null)
                {
                    angle += attachment.mAngle;
                    if (mFlip == SpriteEffects.FlipHorizontally)
                        angle = THUtil.FlipAngleHorizontally(angle);

                    point += ComputeAttachmentOffset(attachment);
                }
            }
        }

        /// <summary>
        /// Sets the position of a sprite.  Also updates the collision bounds.
        /// </summary>
        /// <param name="position">The new position</param>
        public override void SetPosition(Vector2 position)
        {
            // Bounds are rebuilt only on a real change, so repeated calls with the same value cost
            // nothing; SetAngle, SetScale and SetFlip use the same guard.
            if (mPosition != position)
            {
                mPosition = position;
                UpdateCollisionBounds();
            }
        }

        /// <summary>
        /// Sets the rotation angle of the sprite (and by extension, all collision bounds
        /// and attachment points).
        /// </summary>
        /// <param name="radians">The angle (in radians) to rotate the sprite (and collision
        /// shapes) by.</param>
        public override void SetAngle(float radians)
        {
            if (radians != mAngle)
            {
                mAngle = radians;

                UpdateCollisionBounds();
            }
        }

        public override void SetScale(Vector2 scale)
        {
            if (mScale != scale)
            {
                // Scale is stored by the base class before the rebuild reads it back through
                // GetScale.
                base.SetScale(scale);

                UpdateCollisionBounds();
            }
        }
        public override void SetFlip(SpriteEffects flip)
        {
            if (mFlip != flip)
            {
                mFlip = flip;

                // Attached sprites take the new flip before this sprite's bounds are rebuilt;
                // their positions are refreshed on the next Update.
                if (mAttachedSprites != null)
                {
                    foreach (THAttachedSprite attachedSprite in mAttachedSprites)
                    {
                        attachedSprite.mSprite.SetFlip(flip);
                    }
                }

                UpdateCollisionBounds();
            }
        }
        public override THRenderType GetRenderType()
        {
            // Dereferences the current animation, so PlayAnimation must have run.
            return mCurrentAnimation.mAnimationData.mRenderType;
        }

        internal void SetClipRect(ref RectangleF rect)
        {
            mClipRect = rect;
        }

        internal void SetRandomize(bool onoff)
        {
            mRandomize = onoff;
        }

        public bool GetRandomize()
        {
            return mRandomize;
        }

        public override THSpriteAnimation GetCurrentAnimation()
        {
            return mCurrentAnimation;
        }

        /// <summary>
        /// Switches only when the animation differs or a restart is asked for, so replaying the
        /// current one without restart does nothing. Any finished callback and queued animation are
        /// cleared.
        /// </summary>
        internal void PlayAnimation(THSpriteAnimation animation, bool restart)
        {
            if (animation != null && (mCurrentAnimation != animation || restart))
            {
                mCurrentAnimation = animation;
                mOnFinishedDelegate = null;

                if (restart)
                {
                    RestartAnimation();
                }
                else
                {
                    // Without restart the index carries over, clamped to the new animation's last
                    // frame: at frame 5, switching to a 3-frame animation continues at frame 2.
                    // mFrameCount and mFrameDelay also carry over.
                    if (mFrameIndex >= animation.GetKeyFrameCount())
                        mFrameIndex = animation.GetKeyFrameCount() - 1;

                    mPreviousFrame = mCurrentFrame;
                    mCurrentFrame = animation.GetKeyFrame(mFrameIndex);
                }

                mIsFinished = false;

                // Rebuilds every bound from the new animation's collision shape and the new frame.
                UpdateCollisionBounds();

                mQueuedAnimationName = null;
            }
        }

        internal override void PlayQueuedAnimation()
        {
            // Does nothing when no animation is queued; otherwise restarts with the queued one.
            if (mQueuedAnimationName != null)
            {
                PlayAnimation(mQueuedAnimationName, true);
                // As in Update, the start frame is capped at the last key frame, and the index is
                // changed after PlayAnimation has already set mCurrentFrame from frame 0.
                mFrameIndex = Math.Min(mQueuedAnimationFrame, mCurrentAnimation.GetKeyFrameCount() - 1);
            }
        }
        
        public override bool HasAnimation(string rootName)
        {
            return mAnimationDictionary.ContainsKey(rootName);
        }

        /// <summary>
        /// Records the name before playing; an unknown name throws, so check HasAnimation first
        /// when the name may be missing.
        /// </summary>
        public override void PlayAnimation(string rootName, bool restart = false)
        {
            if (mAnimationDictionary.ContainsKey(rootName))
            {
                mCurrentAnimationName = rootName;

                THSpriteAnimation animation = mAnimationDictionary[rootName];
                PlayAnimation(animation, restart);
            }
            else
            {
                throw (new Exception(string.Format("The animation {0} is not found.", rootName)));
            }
        }

        public override THSpriteAnimation GetAnimation(string rootName)
        {
            if (mAnimationDictionary.ContainsKey(rootName))
                return mAnimationDictionary[rootName];

            return null;
        }

        /// <summary>
        /// Restarts the current animation from frame 0.
        /// </summary>
        public override void RestartAnimation()
        {
            // Forward playback starts at key frame 0, reversed playback at the last one.
            if (!mReverse)
            {
                mFrameIndex = 0;
                mPreviousFrameIndex = 0;
            }
            else
            {
                mFrameIndex = mCurrentAnimation.GetKeyFrameCount() - 1;
                mPreviousFrameIndex = mFrameIndex;
            }

            mPreviousFrame = mCurrentFrame;
            mCurrentFrame = mCurrentAnimation.GetKeyFrame(mFrameIndex);

            // make sure we wait at least one full frame to update animation
            mFrameDelay = mCurrentFrame.mDelay;
            mFrameCount = 0.0f;
            mIsFinished = false;

            if (mPreviousFrameIndex != mFrameIndex)
                UpdateHitAndHurtboxBounds();
        }

        // precompute any collider bounds in world space
        internal override void UpdateCollisionBounds()
        {
            // Until an animation is playing there is no collision shape, and the cached bounds
            // stay as they were.
            if (mCurrentAnimation == null) return;

            THCollidable localCollisionBounds = mCurrentAnimation.GetLocalCollisionBounds();

            // Example at angle 0 with no flip: a 10x20 box with scale 2 becomes 20x40 in both the
            // scaled and local copies, and the world copy is that box moved by the sprite
            // position.
            mScaledLocalBounds.CopyFrom(localCollisionBounds);
            mLocalCollisionBounds.CopyFrom(localCollisionBounds);

            Vector2 scale = GetScale();

            mScaledLocalBounds.LocalScale(scale);
            mLocalCollisionBounds.LocalRotateAndScale(mAngle, scale, mFlip);

            mWorldCollisionBounds.CopyFrom(mLocalCollisionBounds);
            mWorldCollisionBounds.Translate(mPosition);

            // Hit, hurt and visual bounds depend on the same angle, scale, flip and position, so
            // they are rebuilt here too.
            UpdateHitAndHurtboxBounds();

            // update the visual bounds
            UpdateVisualBounds();
        }

        // visual sprite bounds include the transformation that takes the origin into account
        internal void UpdateVisualBounds()
        {
            // Without a frame, a 2x2 placeholder box centred on the sprite position is used.
            if (mCurrentFrame == null)
            {
                mLocalVisualBounds = new THCollidable(-1, -1, 1, 1);
                mWorldVisualBounds = new THCollidable(-1, -1, 1, 1);

                mWorldVisualBounds.Translate(mPosition);
            }
            else
            {
                // things have to be w.r.t. the flipped offset
                Vector2 origin = -GetOrigin();
                // Example: origin (20, 30) and a 40x50 cropped frame give a box from (-20, -30) to
                // (20, 20) around the position.
                mLocalVisualBounds = new THCollidable(origin.X, origin.Y, origin.X + mCurrentFrame.mUVWidth, origin.Y + mCurrentFrame.mUVHeight);

                // apply rotation and scale
                Vector2 scale = GetScale();
                // No flip is passed because GetOrigin has already mirrored the origin for flipped
                // frames.
                SpriteEffects flip = SpriteEffects.None;
                mLocalVisualBounds.LocalRotateAndScale(mAngle, scale, flip);

                // translate the world visual bounds to where we currently are
                mWorldVisualBounds.CopyFrom(mLocalVisualBounds);
                mWorldVisualBounds.Translate(mPosition);
            }
        }

        internal void UpdateHitAndHurtboxBounds()
        {
            // No frame yet, so the earlier hit and hurt bounds are kept.
            if (mCurrentFrame == null) return;

            // precompute hitbox collider bounds
            if (mCurrentAnimation.mAnimationData.mUseHitbox)
            {
                if (mCurrentFrame.HasHitbox())
                {
                    THCollidable localHitBounds = mCurrentFrame.GetLocalHitboxBounds();

                    mScaledLocalHitBounds.CopyFrom(localHitBounds);
                    mLocalHitBounds.CopyFrom(localHitBounds);

                    Vector2 scale = GetScale();

                    mScaledLocalHitBounds.LocalScale(scale);
                    mLocalHitBounds.LocalRotateAndScale(mAngle, scale, mFlip);

                    mWorldHitBounds.CopyFrom(mLocalHitBounds);
                    mWorldHitBounds.Translate(mPosition);
                }
                else
                {
                    // Marking all three copies DISABLED makes HasHitBounds false for this frame,
                    // rather than falling back to the collision shape.
                    mScaledLocalHitBounds.mCollisionFlags = THSpriteCollisionFlags.DISABLED;
                    mLocalHitBounds.mCollisionFlags = THSpriteCollisionFlags.DISABLED;
                    mWorldHitBounds.mCollisionFlags = THSpriteCollisionFlags.DISABLED;
                }
            }

            // precompute hurtbox collider bounds
            if (mCurrentAnimation.mAnimationData.mUseHurtbox)
            {
                if (mCurrentFrame.HasHurtBox())
                {
                    THCollidable localHurtBounds = mCurrentFrame.GetLocalHurtboxBounds();

                    mScaledLocalHurtBounds.CopyFrom(localHurtBounds);
                    mLocalHurtBounds.CopyFrom(localHurtBounds);

                    Vector2 scale = GetScale();

                    mScaledLocalHurtBounds.LocalScale(scale);
                    mLocalHurtBounds.LocalRotateAndScale(mAngle, scale, mFlip);

                    mWorldHurtBounds.CopyFrom(mLocalHurtBounds);
                    mWorldHurtBounds.Translate(mPosition);
                }
                else
                {
                    // As with the hitbox, HasHurtBounds turns false for frames without a hurtbox.
                    mScaledLocalHurtBounds.mCollisionFlags = THSpriteCollisionFlags.DISABLED;
                    mLocalHurtBounds.mCollisionFlags = THSpriteCollisionFlags.DISABLED;
                    mWorldHurtBounds.mCollisionFlags = THSpriteCollisionFlags.DISABLED;
                }
            }
        }

        /// <summary>
        /// Returns 0 without a current animation.
        /// </summary>
        public int ElapsedFramesToKeyFrame(float elapsedFrames)
        {
            if (mCurrentAnimation != null)
                return mCurrentAnimation.ElapsedFramesToKeyFrame(elapsedFrames);
            return 0;
        }

        public override void Update(float elapsedFrames)
        {
            // Nothing to step before the first PlayAnimation; attached sprites are not updated
            // either.
            if (mCurrentAnimation == null) return;

            // While paused no frame changes, but the bounds check and attached-sprite update below
            // still run.
            if (!mPaused)
            {
                // Previous frame and index are recorded before stepping, so IsNewFrame and the
                // bounds check below compare against this update's start.
                mPreviousFrame = mCurrentFrame;
                mPreviousFrameIndex = mFrameIndex;

                if (mLockToBeat)
                {
                    // These transformations treat sprite as though it were "infinitely looping".
                    // So for certain beats, we'll step through the same sprite frame twice.
                    float beatCount = DalviLin.mGame.mAudio.GetBeatCount();
                    // Example: beat count 10.5, beat offset 0.25 and time stretch 2 give 5.125
                    // beats, so 0.125 of the way through a cycle; with a duration of 16 frames
                    // that is elapsed frame 2, or 14 when reversed (0.875).
                    float adjustBeat = (beatCount - mBeatOffset) / mTimeStretch;

                    // cyclical "even" percentage - modding by 1.0f
                    float evenPercentage = (float)(adjustBeat % 1.0f);

                    float duration = mCurrentAnimation.GetDuration();
                    if (mReverse)
                    {
                        evenPercentage = 1.0f - evenPercentage;

                        // floating point error can push the percentage slightly past 1.0f,
                        // which would be out of range for ElapsedFramesToKeyFrame
                        evenPercentage = MathHelper.Clamp(evenPercentage, 0.0f, 1.0f);
                    }

                    // "offset" the desired elapsed frame by where we need to be
                    // convert to frames to convert
                    float elapsedFrameFromBeats = evenPercentage * duration;

                    // The frame comes from the beat position, not accumulated time, so mFrameCount
                    // and mFrameDelay are untouched and this branch neither sets mIsFinished nor
                    // calls OnFinished.
                    mFrameIndex = mCurrentAnimation.ElapsedFramesToKeyFrame(elapsedFrameFromBeats);
                    mCurrentFrame = mCurrentAnimation.GetKeyFrame(mFrameIndex);
                }
                else
                {
                    // Time stretch slows playback: with stretch 2 and one elapsed frame per call,
                    // 0.5 is added, so a key frame with delay 4 lasts 8 calls. The divided value
                    // is also what attached sprites receive below.
                    elapsedFrames /= mTimeStretch;
                    mFrameCount += elapsedFrames;

                    float curFrameDelay = mFrameDelay;
                    // At most one key-frame step per call, even if the count exceeds several
                    // delays; the leftover stays in mFrameCount.
                    if (mFrameCount >= curFrameDelay)
                    {
                        mFrameCount -= curFrameDelay;

                        if (mRandomize)
                        {
                            // Any key frame may come up, including the current one; its delay
                            // becomes a random fraction of the frame's own delay, from zero up to
                            // but not including it.
                            mFrameIndex = DalviLin.mGame.GetDateTimeRandom().Next(mCurrentAnimation.GetKeyFrameCount());
                            mCurrentFrame = mCurrentAnimation.GetKeyFrame(mFrameIndex);

                            mFrameDelay = (float)DalviLin.mGame.GetDateTimeRandom().NextDouble() * mCurrentFrame.mDelay;
                        }
                        else
                        {
                            if (!mReverse)
                            {
                                if (mCurrentAnimation.mAnimationData.mIsLooping)
                                {
                                    // Looping forward wraps from the last frame back to 0.
                                    mFrameIndex = (mFrameIndex + 1) % mCurrentAnimation.GetKeyFrameCount();
                                }
                                else
                                {
                                    mFrameIndex++;
                                    if (mFrameIndex >= mCurrentAnimation.GetKeyFrameCount())
                                    {
                                        if (mQueuedAnimationName != null)
                                        {
                                            // Finished is reported before switching, and the
                                            // queued animation starts with restart, which also
                                            // clears mOnFinishedDelegate and the queued name.
                                            OnFinished(null);
                                            PlayAnimation(mQueuedAnimationName, true);

                                            // The queued start frame is capped at the last key
                                            // frame. The current frame is then read from this
                                            // index a few lines further down.
                                            mFrameIndex = Math.Min(mQueuedAnimationFrame, mCurrentAnimation.GetKeyFrameCount() - 1);
                                        }
                                        else
                                        {
                                            // With nothing queued the animation holds on its last
                                            // frame as finished; the count keeps accumulating, so
                                            // after each further delay this branch runs again and
                                            // calls OnFinished again.
                                            mIsFinished = true;
                                            mFrameIndex = mCurrentAnimation.GetKeyFrameCount() - 1;
                                            OnFinished(null);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (mCurrentAnimation.mAnimationData.mIsLooping)
                                {
                                    // Looping reverse wraps from frame 0 to the last frame.
                                    mFrameIndex--;
                                    if (mFrameIndex < 0)
                                    {
                                        mFrameIndex = mCurrentAnimation.GetKeyFrameCount() - 1;
                                    }
                                }
                                else
                                {
                                    mFrameIndex--;
                                    if (mFrameIndex < 0)
                                    {
                                        // In reverse, OnFinished runs before the queue is checked
                                        // and before mIsFinished is set.
                                        OnFinished(null);

                                        if (mQueuedAnimationName != null)
                                        {
                                            // Reverse is switched off first, so the restart inside
                                            // PlayAnimation starts the queued animation at frame 0
                                            // and it plays forward.
                                            mReverse = false;
                                            PlayAnimation(mQueuedAnimationName, true);
                                            mFrameIndex = Math.Min(mQueuedAnimationFrame, mCurrentAnimation.GetKeyFrameCount() - 1);
                                        }
                                        else
                                        {
                                            mIsFinished = true;
                                            // Without a queue the reversed animation holds on
                                            // frame 0 as finished.
                                            mFrameIndex = 0;
                                        }
                                    }
                                }
                            }

                            // Reads the frame for whichever index the branches above settled on,
                            // including the queued start frame, and takes its delay for the next
                            // step.
                            mCurrentFrame = mCurrentAnimation.GetKeyFrame(mFrameIndex);
                            mFrameDelay = mCurrentFrame.mDelay;
                        }
                    }
                }
            }

            // Hit and hurt shapes change per frame, so they are rebuilt only when the frame data
            // object changed in this update.
            if (mPreviousFrame != mCurrentFrame)
                UpdateHitAndHurtboxBounds();

            // update any attached sprites
            if (mAttachedSprites != null)
            {
                foreach (THAttachedSprite attached in mAttachedSprites)
                {
                    // Each attached sprite is moved to its attachment point on the current frame
                    // before it updates, so it follows the parent's new frame.
                    Vector2 offset = GetAttachmentPoint(attached.mIndex);
                    attached.mSprite.SetPosition(offset);
                    attached.mSprite.Update(elapsedFrames);
                }
            }
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            // Hidden sprites and sprites without a frame draw nothing, including their
            // attachments.
            if (!mVisible || mCurrentFrame == null) return;

            RectangleF sourceRectangle = mCurrentFrame.GetSourceRect();
            Vector2 origin = GetOrigin();
            Vector2 scale = GetScale();

            // mVisualOffset shifts only the drawn position; bounds and attachment points still use
            // mPosition.
            Vector2 pos = mPosition + mVisualOffset;

			// pixel clamping is a new system thing
			float clampDimension = 1.0f;
			
			if ( DalviLin.IsGameplay() ) 
			{
				clampDimension = DalviLin.GetGameplay().GetCamera().GetPixelClamp();
			}

			// Snaps the draw position to a grid of clampDimension pixels. The int cast truncates
			// toward zero: with clamp 2, (13.7, -5.3) becomes (6, -2) then (12, -4). Outside
			// gameplay the clamp is 1, which only drops the fraction.
			pos = new Vector2( (int)(pos.X / clampDimension), (int)(pos.Y / clampDimension) ) * clampDimension;

            // draw the base sprite
            spriteBatch.Draw(mTexture, pos, (Rectangle)sourceRectangle, mTint, mAngle, origin, scale, mFlip, 0.0f);
            
            // draw any additional attached sprites
            if (mAttachedSprites != null)
            {
                // Attachments are submitted to the same batch after the parent, each at the
                // position set in the last Update.
                foreach (THAttachedSprite attached in mAttachedSprites)
                {
                    attached.mSprite.Draw(spriteBatch);
                }
            }
        }
    }
}
