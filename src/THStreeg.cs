/*
 * Moves an enemy around a fixed center by the wave offset ComputeWaveMotion gives for 32-pixel
 * amplitudes and equal rates on both axes, with its animation locked to the beat.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

//-----------------------------------------------------------------------------
//	THStreeg
//
//	Streeg from metroid
//
//-----------------------------------------------------------------------------
namespace WelveRex
{
    class THStreeg : THNPC
    {
        private static float    RADIUS = 32.0f;
        private static float    WAVE_PER_BEAT = 0.25f;

        /// <summary>
        /// Set only in the constructor, so the path always centers on the spawn point.
        /// </summary>
        Vector2         mGeneralPosition;
        float           mElapsedFrames;

        //-----------------------------------------------------------------------------
        public THStreeg(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("StreegIdle", true);
            mSprite.SetLockToBeat(true);
            mPosition = position;
            mGeneralPosition = position;
            mSprite.SetPosition(position);
            mVelocity = Vector2.Zero;     // dont use mVelocity, its only used for knockback
            mFacing = THFacingDirs.Right;
        }

        //-----------------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // The wave clock advances only while alive and unpaused, so a pause freezes the
                // enemy in place rather than skipping it ahead.
                mElapsedFrames += elapsedFrames;
                mPosition = mGeneralPosition + ComputeWaveMotion(mElapsedFrames, 0.0f, WAVE_PER_BEAT, WAVE_PER_BEAT, RADIUS, RADIUS);

                // mFacing is only ever set to Right in the constructor, so the sprite stays
                // unflipped.
                if (mFacing == THFacingDirs.Right)
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
