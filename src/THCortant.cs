/*
 * Drives a walking enemy that moves sideways at a fixed speed in the direction set by its
 * horizontal flip. While knocked back, it uses flying knockback movement instead. It removes
 * itself once it is more than 24 units from where it was created and both horizontal edges of its
 * collision box sit in tiles that are neither passable nor platforms. The base update runs after
 * this logic on every frame.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

using log4net;

namespace WelveRex
{
    [THFactory(typeof(THCortant))]
    class THCortant : THNPC
    {
        /// <summary>
        /// Recorded once in the constructor. The distance from this point gates the wall check, so
        /// an instance created overlapping solid tiles is not killed straight away.
        /// </summary>
        private Vector2 mSpawnPosition;

        private static float SPEED = 2.0f;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THCortant", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THCortant(content, npcData, position, flipH);
        }

        public THCortant(ContentManager content, THNPCData npcData, Vector2 position, bool flipH)
            : base(content, npcData, position, null)
        {
            if (flipH)
            {
                mFacing = THFacingDirs.Left;
                mSprite.SetFlip(SpriteEffects.FlipHorizontally);
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }
            mPosition = position;
            mSpawnPosition = position;
            mSprite.PlayAnimation("Idle", true);
        }
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (mKnockback)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, true);
                }
                else
                {
                    // Velocity X is overwritten on every frame, so only Y carries over from other
                    // code. At 2 units per frame with elapsedFrames of 1, the 24-unit limit is
                    // passed on the 13th frame (26 > 24).
                    if (mFacing == THFacingDirs.Left)
                    {
                        mVelocity.X = -SPEED;
                    }
                    else
                    {
                        mVelocity.X = SPEED;
                    }
                    mPosition += mVelocity * elapsedFrames;

                    Vector2 lowPoint;
                    Vector2 highPoint;
                    // lowPoint is the leading edge in the facing direction and highPoint the
                    // trailing edge, both at the entity's Y. Requiring both to be blocked means it
                    // dies only when both ends of its box at that height are inside solid tiles.
                    if (mFacing == THFacingDirs.Left)
                    {
                        lowPoint = new Vector2(GetWorldCollisionBounds().GetLeft(), mPosition.Y);
                        highPoint = new Vector2(GetWorldCollisionBounds().GetRight(), mPosition.Y);
                    }
                    else
                    {
                        lowPoint = new Vector2(GetWorldCollisionBounds().GetRight(), mPosition.Y);
                        highPoint = new Vector2(GetWorldCollisionBounds().GetLeft(), mPosition.Y);
                    }

                    if (Math.Abs(mPosition.X - mSpawnPosition.X) > 24.0f &&
                        !DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(lowPoint) &&
                        !DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(highPoint))
                    {
                        SetDead();
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
