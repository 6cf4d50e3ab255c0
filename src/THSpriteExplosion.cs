/*
 * Runs one timed explosion effect: an optional animated sprite plus optional group sub-explosions,
 * both configured from the explosion data. The constructor sets the lifetime so it covers the
 * sprite animation and every group explosion window. Explode arms the object with a position,
 * weapon, character and allegiance, and may attach it to a sprite; it also resets the counters so
 * the same instance can be fired again. Each Update follows the attachment, moves and slows the
 * effect, fades and scales the sprite, spawns due sub-explosions through the effects manager and,
 * if enabled, deals area damage; Draw renders the sprite.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XnaRect = Microsoft.Xna.Framework.Rectangle;
using XnaVec2 = Microsoft.Xna.Framework.Vector2;



namespace WelveRex
{
    class THSpriteExplosion
    {
        public THSpriteExplosionData mExplosionData;
        public THSprite mSprite;
        public THBaseSprite mAttachSprite;
        public string mAttachmentPoint;
        public XnaVec2 mPosition;
        XnaVec2 mAttachOffset;
        public THWeapon mWeapon;
        public THCharacter mCharacter;
        Effect mEffect;
        THAllegiance mAllegiance;
        /// <summary>
        /// Starts true, so an instance that has never been exploded reports itself as finished.
        /// </summary>
        protected bool mFinished = true;
        bool mCausesDamage;
        XnaVec2 mVelocity = XnaVec2.Zero;
        XnaVec2 mOverallScale = new XnaVec2(1f,1f);
        /// <summary>
        /// Length of the animation after time stretch; fades and scale interpolation are measured
        /// against this, not against mDuration.
        /// </summary>
        float mSpriteDuration;
        /// <summary>
        /// Total lifetime in frames, the longer of the sprite duration and the end of the latest
        /// group explosion.
        /// </summary>
        float mDuration;
        /// <summary>
        /// Fade lengths are stored as fractions of the sprite duration, so a 0.25 fade-in on a
        /// 40-frame animation gives 10 frames.
        /// </summary>
        float mFadeInFrames;
        float mFadeOutFrames;
        float mFrameCount;
        float mDrag;
        float mDistortionScale = 1f;
        Vector4 mTint;
        float mLastUpdate;
        
        THGroupSpriteExplosion[] mGroupExplosions;

        public THSpriteExplosion( THSpriteExplosionData explosionData, THSpriteData spriteData, Texture2D texture, Effect effect )
        {
            mExplosionData = explosionData;
            mSpriteDuration = 0f;
            mTint = explosionData.mTint;

            if (!string.IsNullOrEmpty(mExplosionData.mAnimationName))
            {
                mSprite = new THSprite(spriteData, texture);
                mSprite.SetReverse(mExplosionData.mReverse);
                mSprite.PlayAnimation(mExplosionData.mAnimationName, true);
                mSprite.SetTint(mExplosionData.mTint);
                // Must do this first, as Sprite doesn't have a SetCurrentFrame on stretch change
                mSpriteDuration = mSprite.mCurrentAnimation.GetDuration() * (float)mExplosionData.mTimeStretch;
                mSprite.SetTimeStretch(explosionData.mTimeStretch);
            }
            
            mEffect = effect;
            mAttachSprite = null;
            mAttachmentPoint = null;
            mFadeInFrames = explosionData.mFadeInDuration * mSpriteDuration;
            mFadeOutFrames = explosionData.mFadeOutDuration * mSpriteDuration;
            mDistortionScale = explosionData.mDistortionScale;

            // A group explosion starting at 30 with duration 20 ends at 50, which extends a
            // 40-frame sprite lifetime to 50.
            mDuration = mSpriteDuration;

            if( mExplosionData.mGroupSpriteExplosions != null
                && mExplosionData.mGroupSpriteExplosions.Count > 0 )
            {
                mGroupExplosions = new THGroupSpriteExplosion[mExplosionData.mGroupSpriteExplosions.Count];
                for( int i = 0; i < mExplosionData.mGroupSpriteExplosions.Count; ++i )
                {
                    THGroupSpriteExplosionData groupExplosionsData = mExplosionData.mGroupSpriteExplosions[i];
                    mDuration = Math.Max(mDuration, groupExplosionsData.mStartTime + groupExplosionsData.mDuration);

                    mGroupExplosions[i] = new THGroupSpriteExplosion(groupExplosionsData);
                }
            }
        }

        internal void SetDistortionScale(float scale)
        {
            mDistortionScale = scale;
        }

        internal void SetTimeStretch(float timeStretch)
        {
            // Without an animated sprite there is no duration to rescale, so the call has no
            // effect.
            if(mSprite != null)
            {
                // Adjust sprite duration!
                mSpriteDuration = mSprite.mCurrentAnimation.GetDuration() * timeStretch;
                mSprite.SetTimeStretch(timeStretch);
                mFadeInFrames = mExplosionData.mFadeInDuration * mSpriteDuration;
                mFadeOutFrames = mExplosionData.mFadeOutDuration * mSpriteDuration;

                // This resets the lifetime to the sprite duration, then extends it again to cover
                // the end of the latest group explosion.
                mDuration = mSpriteDuration;
                if( mGroupExplosions != null )
                {
                    for( int i = 0; i < mGroupExplosions.Length; ++i )
                        mDuration = Math.Max(mDuration, mGroupExplosions[i].mStartTime + mGroupExplosions[i].mDuration);
                }
            }
        }

        internal void Explode( XnaVec2 position, THWeapon weapon, THCharacter character, THAllegiance allegiance )
        {
            mPosition = position;
            mWeapon = weapon;
            mCharacter = character;
            mAllegiance = allegiance;

            if (mSprite != null)
            {
                mSprite.SetVisible(true);
                mSprite.RestartAnimation();
            }
            // Clearing the frame count and each group's mNumExploded lets a reused instance replay
            // its fades and respawn all group explosions from zero.
            mFinished = false;
            mFrameCount = 0f;

            if( mGroupExplosions != null )
            {
                for( int i = 0; i < mGroupExplosions.Length; ++i )
                {
                    mGroupExplosions[i].mNumExploded = 0;
                }
            }            
        }

        internal void Explode(XnaVec2 position, THWeapon weapon, THCharacter character, THBaseSprite aAttachSprite, string aAttachmentPoint, THAllegiance allegiance)
        {
            Explode(position, weapon, character, allegiance);
            // The attachment is set after the base Explode, and the given position is then kept as
            // an offset from the attach point or the attached sprite's position.
            mAttachSprite = aAttachSprite;
            mAttachmentPoint = aAttachmentPoint;
            if(aAttachSprite != null)
                mAttachOffset = position;
        }

        internal void Die()
        {
            mFinished = true;
            // Setting the frame count to the full lifetime keeps later Update calls past every
            // fade and group start time.
            mFrameCount = mDuration;
        }

        internal void SetAttachSprite( THBaseSprite attachSprite, string attachmentPoint )
        {
            mAttachSprite = attachSprite;
            mAttachmentPoint = attachmentPoint;
        }

        internal Effect GetEffect()
        {
            return mEffect;
        }

        internal THSprite GetSprite()
        {
            return mSprite;
        }

        internal bool IsFinished()
        {
            return mFinished;
        }

        internal bool GetCausesDamage()
        {
            return mCausesDamage;
        }

        internal void SetCausesDamage( bool onoff )
        {
            mCausesDamage = onoff;
        }

        internal XnaVec2 GetOverallScale()
        {
            return mOverallScale;
        }

        internal void SetOverallScale( XnaVec2 scale )
        {
            mOverallScale = scale;
        }
        
        internal void SetVelocity( XnaVec2 velocity )
        {
            mVelocity = velocity;
        }

        internal void SetDrag( float drag )
        {
            mDrag = drag;
        }

        internal void SetTint( Vector4 tint )
        {
            mTint = tint;
            // This dereferences mSprite, so the explosion must have an animation name.
            mSprite.SetTint( tint );
        }

        internal void PlaySoundEffect()
        {
            // The position is refreshed from the attach point before playing, so the sound comes
            // from where the attachment is now. mAttachSprite must be set whenever an attachment
            // point is set.
            if (mAttachmentPoint != null)
            {
                XnaVec2 actualPosition;
                float angle;
                mAttachSprite.GetAttachmentPointAndAngle(mAttachmentPoint, out actualPosition, out angle);
                mSprite.SetAngle(angle);
                mPosition = actualPosition + mAttachOffset;
            }
            mExplosionData.GetSoundEffect().Play(mPosition);
        }

        internal float GetLastUpdate()
        {
            return mLastUpdate;
        }

        public virtual void Update( float elapsedFrames )
        {
            // Stamps the game's total logic frame count, which GetLastUpdate returns.
            mLastUpdate = DalviLin.mGame.GetTotalLogicFrames();
            if (mAttachSprite != null)
            {
                if (mAttachSprite is THSpineSprite)
                {
                    THSpineSprite spineSprite = (THSpineSprite)(object)mAttachSprite;
                    if (mAttachmentPoint != null)
                    {
                        XnaVec2 actualPosition;
                        float angle;
                        spineSprite.GetAttachmentPointAndAngle(mAttachmentPoint, out actualPosition, out angle);
                        mSprite.SetAngle(angle);
                        mPosition = actualPosition + mAttachOffset;
                    }
                    else
                        mPosition = mAttachSprite.GetPosition()+ mAttachOffset;
                }
                else
                {
                    if (mAttachmentPoint != null)
                    {
                        XnaVec2 actualPosition;
                        float angle;
                        mAttachSprite.GetAttachmentPointAndAngle(mAttachmentPoint, out actualPosition, out angle);
                        mPosition = actualPosition + mAttachOffset;
                        SpriteEffects flip = mAttachSprite.GetFlip();
                        // For a horizontally flipped host, the attach angle is mirrored: an angle
                        // of 0.3 becomes Pi minus 0.3, about 2.84.
                        if (flip == SpriteEffects.FlipHorizontally)
                            angle = MathHelper.Pi - angle;
                        mSprite.SetAngle(angle);
                        mSprite.SetFlip(flip);
                    }
                    else
                        mPosition = mAttachSprite.GetPosition() + mAttachOffset;
                }
            }
            
            // The position moves with the current velocity before drag is applied. A drag of 0.1
            // at one elapsed frame removes 10% of the velocity on each update.
            mPosition += mVelocity * elapsedFrames;
            mVelocity -= mVelocity * mDrag * elapsedFrames;

            mFrameCount += elapsedFrames;

            float alpha = 1f;
            // Fade-in takes precedence over fade-out. With 10 fade-in frames, frame 5 gives alpha
            // 0.5. With a 40-frame sprite and 10 fade-out frames, frame 35 gives (40-35)/10 = 0.5.
            if (mFadeInFrames != 0f && mFrameCount <= mFadeInFrames)
            {
                alpha = mFrameCount / mFadeInFrames;
                alpha = MathHelper.Clamp(alpha, 0f, 1f);
            }
            else if (mFadeOutFrames != 0f && mSpriteDuration - mFrameCount <= mFadeOutFrames)
            {
                alpha = (mSpriteDuration - mFrameCount) / mFadeOutFrames;
                alpha = MathHelper.Clamp(alpha, 0f, 1f);
            }

            // Alpha multiplies the whole tint vector after the distortion scale, so colour and
            // alpha fade together.
            Vector4 tint = mTint * mDistortionScale;
            tint *= alpha;

            {
                // Scale moves from mStartScale to mEndScale over the sprite duration and then
                // stays at the end scale.
                float frac = mFrameCount / mSpriteDuration;
                frac = MathHelper.Clamp(frac, 0f, 1f);
                XnaVec2 upscale = XnaVec2.Lerp(mExplosionData.mStartScale, mExplosionData.mEndScale, frac);

                if (mSprite != null)
                {
                    mSprite.SetTint(tint);
                    mSprite.SetScale(mOverallScale * upscale);
                    mSprite.SetPosition(mPosition);
                    mSprite.Update(elapsedFrames);
                    // The sprite is hidden once its animation ends, while the object may stay
                    // alive longer for pending group explosions.
                    if (mSprite.IsFinished() == true)
                    {
                        mSprite.SetVisible(false);
                    }
                }
            }
            
            // This is set before group spawning, so the frame that reaches the lifetime still
            // spawns its due sub-explosions.
            mFinished = mFrameCount >= mDuration;

            // Handle group explosions
            if( mGroupExplosions != null )
            {
                for( int i = 0; i < mGroupExplosions.Length; ++i )
                {
                    THGroupSpriteExplosion groupExplosion = mGroupExplosions[i];

                    if( mFrameCount >= groupExplosion.mStartTime )
                    {
                        float timeSince = mFrameCount - groupExplosion.mStartTime;
                        // The duration is floored at 1 so that a zero-length group spawns its
                        // whole count at its start time instead of dividing by zero.
                        float duration = Math.Max(groupExplosion.mDuration, 1);
                        float expPerFrame = groupExplosion.mCount / duration;

                        // Only the difference from mNumExploded is spawned. For example, count 10
                        // over 20 frames at 5 frames since the start gives (int)2.5 = 2, minus the
                        // 0 already spawned, so 2 are spawned now.
                        int numExpThisFrame = (int)(MathHelper.Min(timeSince * expPerFrame, groupExplosion.mCount)) - groupExplosion.mNumExploded;

                        mGroupExplosions[i].mNumExploded += numExpThisFrame;

                        for( int j = 0; j < numExpThisFrame; ++j )
                        {
                            float angle = DalviLin.mGame.GetDateTimeRandom().NextFloat() * MathHelper.TwoPi;

                            float normalizedRand = DalviLin.mGame.GetDateTimeRandom().NextFloat();
                            // Taking the square root of a uniform value spreads the spawn points
                            // evenly over the disc's area instead of bunching them near the
                            // centre.
                            normalizedRand = (float)Math.Sqrt(normalizedRand);
                            float dist =  MathHelper.Lerp(0f, groupExplosion.mRadius, normalizedRand );

                            XnaVec2 pos = THUtil.GetVectorFromAngle(angle);
                            pos = (mPosition + pos * dist);
                            // Each child explosion reuses this explosion's weapon and character
                            // and copies its damage flag. A null result means nothing started, and
                            // it is skipped.
                            THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion( groupExplosion.mName, pos, mWeapon, mCharacter );
                            if(explosion != null)
                                explosion.SetCausesDamage(GetCausesDamage());
                        }
                    }
                }
            }


            // Damage is applied on every update while the effect runs and uses the sprite's world
            // hit bounds. mWeapon must be set whenever mCausesDamage is on.
            if (!mFinished && mCausesDamage && mSprite != null)
            {
                mWeapon.ComputeAOECharacterCollisionAndDamage(mCharacter, mAllegiance, mSprite.GetWorldHitBounds());
                mWeapon.DamageTilesInBounds(mSprite.GetWorldHitBounds());
            }

        }

        internal void Draw(SpriteBatch spriteBatch)
        {
            if (mSprite != null)
                mSprite.Draw(spriteBatch);
        }
    }
}
