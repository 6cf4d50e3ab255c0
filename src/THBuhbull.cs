/*
 * Drives a harmless bubble that rises at a steady 0.5 px per frame with a slowly wandering
 * horizontal drift. Its idle animation is locked to the beat. It bursts and dies when it deals
 * damage or when its position leaves the room's pixel bounds.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    //--------------------------------------------------------------
    // THBuhbull the NPC
    // - float around and don't hurt
    //--
    //--------------------------------------------------------------
    class THBuhbull : THNPC
    {
        const float SMOOTH_FRAMES = 8;
        const float RANDOMIZE_TICKS = 2;
        const float SPEED = 0.5f;

        int mBuhbullIndex;

        float mTicks = RANDOMIZE_TICKS;

        public THBuhbull(ContentManager content, THNPCData npcData, Vector2 position) :
            base(content, npcData, position, null)
        {
            // Next(1, 6) returns 1 to 5, which picks one of five animation sets for both the idle
            // and burst animations.
            mBuhbullIndex = mRandom.Next(1, 6);

            mSprite.PlayAnimation("Buhbull" + mBuhbullIndex + "Idle", true);
            mSprite.SetLockToBeat(true);

            mPosition = position;
            mSprite.SetPosition(position);

            mVelocity = new Vector2(0.0f, -SPEED);
        }
        ///--------------------------------------------------------------------------------
        public override void BeginDeath()
        {
            mIsDying = true;
            mSprite.SetLockToBeat(false);
            GetAdditionalSound("Roar1").Play();
            mSprite.PlayAnimation("Buhbull" + mBuhbullIndex + "Burst", true);
            // The death lasts exactly as long as the burst animation.
            mDeathTicks = mSprite.GetDuration();
        }
        ///--------------------------------------------------------------------------------
        internal override void OnDamageDealt(THCharacter enemy)
        {
            base.OnDamageDealt(enemy);
            // Touching an enemy pops the bubble: hit points are zeroed and the death starts
            // immediately.
            mHitPoints = 0;
            BeginDeath();
        }
        ///--------------------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // Replace one eighth of velocity with a tiny random velocity every two frames.
                mTicks += elapsedFrames;
                if (mTicks >= RANDOMIZE_TICKS)
                {
                    mTicks -= RANDOMIZE_TICKS;
                    float newComponent = MathHelper.Lerp(-0.5f, 0.5f, (float)mRandom.NextDouble());
                    // Each time this runs, it blends 1/8 of a random value in [−0.5, 0.5] into X
                    // velocity. Example: X = 0 with a draw of 0.4 gives 0.05. Because of the
                    // blending, X velocity never leaves [−0.5, 0.5].
                    mVelocity.X = (newComponent * (1.0f / SMOOTH_FRAMES)) + (mVelocity.X * (1.0f - (1.0f / SMOOTH_FRAMES)));
                }

                mPosition += mVelocity * elapsedFrames;
                mSprite.SetPosition(mPosition);
                // The check uses the truncated integer position, so the bubble dies as soon as
                // that point falls outside the room rectangle.
                if (!DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds().Contains((int)mPosition.X, (int)mPosition.Y))
                {
                    Die();
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
