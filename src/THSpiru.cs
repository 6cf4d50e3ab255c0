/*
 * A small bug that drifts diagonally at a fixed per-axis speed and bounces off tiles. The
 * constructor picks one of four diagonals at random and fetches a "SpiruBlockBreaker" weapon. Each
 * update moves the bug through tile collision, reverses the velocity component on any side it hit,
 * and mirrors the sprite to match horizontal travel. While glitched with the ADDRESS type, it also
 * uses that weapon to damage tiles around itself before moving.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

//-----------------------------------------------------------------------------
//	THSpiru
//
//	Spiru bugs from Core
//
//-----------------------------------------------------------------------------
namespace WelveRex
{
    class THSpiru : THNPC
    {
        /// <summary>
        /// Per-axis speed, so a diagonal step covers 0.6 pixels on both X and Y per frame.
        /// </summary>
        private static float SPEED = 0.6f;

        THWeapon        mWeapon;
        //-----------------------------------------------------------------------------
        public THSpiru(ContentManager content, THNPCData npcData, Vector2 position, string animName)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation(animName, true);
            mPosition = position;
            mSprite.SetPosition(position);

            // Next(0, 4) returns 0 to 3, one case per diagonal, so every bug starts with non-zero
            // velocity on both axes.
            switch (mRandom.Next(0, 4))
            {
                case 0: mVelocity = new Vector2(SPEED, SPEED); break;
                case 1: mVelocity = new Vector2(SPEED, -SPEED); break;
                case 2: mVelocity = new Vector2(-SPEED, SPEED); break;
                case 3: mVelocity = new Vector2(-SPEED, -SPEED); break;
            }
            mFacing = THFacingDirs.Left;
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("SpiruBlockBreaker");
        }

        public override void Glitch(THGlitchType glitchType)
        {
            base.Glitch(glitchType);
        }

        //-----------------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (IsGlitched(THGlitchType.ADDRESS))
                {
                    // The damage area is the bug's world collision bounds with its radius set to
                    // 12, centered on the bug.
                    THCollidable        deltaBounds = GetWorldCollisionBounds();
                    deltaBounds.SetRadius(12.0f);

                    mWeapon.DamageTilesInBounds(deltaBounds);
                }

                THCollisionResults collInfo;
                bool    isCollision = THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                                  mPosition, GetLocalCollisionBounds().CreateBoundingRect(),
                                                                                  mVelocity, elapsedFrames, false, out collInfo);

                // The collision result's position is used whether or not anything was hit.
                mPosition = collInfo.mNewPosition;
                if (isCollision)
                {
                    // Right and Left are exclusive branches, as are Bottom and Top, so each axis
                    // flips at most once per update. A corner hit flips both axes and reverses the
                    // diagonal.
                    if ((collInfo.mCollisionDirs & THCollisionDirs.Right) != 0)
                    {
                        mVelocity.X = -mVelocity.X;
                    }
                    else if ((collInfo.mCollisionDirs & THCollisionDirs.Left) != 0)
                    {
                        mVelocity.X = -mVelocity.X;
                    }
                    if ((collInfo.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                    {
                        mVelocity.Y = -mVelocity.Y;
                    }
                    else if ((collInfo.mCollisionDirs & THCollisionDirs.Top) != 0)
                    {
                        mVelocity.Y = -mVelocity.Y;
                    }
                }
                else
                {
                    // Without a collision, the velocity is taken from the physics result; after a
                    // collision, the flipped velocity is kept instead.
                    mVelocity = collInfo.mNewVelocity;
                }

                // Facing follows the sign of the X velocity, and zero X counts as facing right.
                if (mVelocity.X < 0)
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }
                mSprite.SetPosition(mPosition);
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
