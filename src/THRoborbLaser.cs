/*
 * Runs a secondary laser NPC that rides beside a THRoborb at a stored offset; when it dies,
 * OnChildDeath lowers that parent's shield. SetParent must run before any update. After that,
 * UpdateInternal reads the parent's state each frame. In ATTRACT it swings the offset around the
 * parent toward the target's height, counts down a cooldown and turns a three-frame sprite dial.
 * In the other states it holds its offset. Outside knockback, the position is rebuilt each frame
 * as the parent's position plus the offset; knockback moves the NPC freely and then re-derives the
 * offset.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;

namespace WelveRex
{
    [THFactory(typeof(THRoborbLaser))]
    internal class THRoborbLaser : THNPC
    {
        #region Constants

        private const float PARENT_DISTANCE = 80f;
        private const float MAX_SPEED = 1f;

        private const float FIRE_TICKS = 90;
        private const float COOLDOWN_TICKS = 160;

        private const int NUM_TURN_KEYFRAMES = 3;
        private const float FRAMES_PER_TURN_KEYFRAME = 6f;

        #endregion

        private THNPCLaser mWeapon;
        private float mCooldownTicks;
        private float mFireTicks;
        private int mCurrentTurnFrame;
        private float mTurnTicks;
        private Vector2 mOffset;

        private THRoborb mParent;

        //------------------------------------------------------------------------------
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THRoborbLaser", new THNPCCreationDelegate(Create));
        }

        //------------------------------------------------------------------------------
        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            // The map object and flip flags are ignored, and the base receives a null map object.
            return new THRoborbLaser(content, npcData, position);
        }

        //------------------------------------------------------------------------------
        internal THRoborbLaser(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("SecondaryLaserTurn", true);
            mSprite.SetPaused(true);

            // The weapon entry must produce a THNPCLaser, since as yields null otherwise; its beam
            // and impact are coloured magenta.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().CreateWeapon(content, "RoborbSmallLaser") as THNPCLaser;
            mWeapon.mLaser.SetColor(Color.Magenta);
            mWeapon.mLaser.SetImpactColor(Color.Magenta);
        }

        //------------------------------------------------------------------------------
        internal void SetParent(THRoborb parent)
        {
            mParent = parent;

            if(parent.GetFacing() == THFacingDirs.Left)
            {
                mFacing = THFacingDirs.Left;
                // Frame 2 is the left-facing end of the three-frame dial and frame 0 is the
                // right-facing end.
                mCurrentTurnFrame = NUM_TURN_KEYFRAMES - 1;
            }
            else
            {
                mFacing = THFacingDirs.Right;
                mCurrentTurnFrame = 0;
            }
            mSprite.SetFrameIndex(mCurrentTurnFrame);

            // Fixes the offset from the parent at the moment of linking, so this NPC's position
            // must already be set.
            mOffset = mPosition - mParent.GetPosition();
        }
        
        //------------------------------------------------------------------------------
        public override void Shutdown()
        {
            mWeapon.Shutdown();
            base.Shutdown();
        }
        
        //------------------------------------------------------------------------------
        private void BeginFire()
        {
            // The 250 keeps the cooldown from reaching zero mid-shot. EndFire replaces it with 160
            // once the 90 fire ticks are spent, so shots start at least 250 frames apart.
            mCooldownTicks = 250;
            mFireTicks = FIRE_TICKS;
            // Played without a position, unlike the parent's positioned sounds.
            mWeapon.GetFireSoundEffect().Play();
        }
        
        //------------------------------------------------------------------------------
        private void EndFire()
        {
            mCooldownTicks = COOLDOWN_TICKS;
        }
        
        //------------------------------------------------------------------------------
        public override void Die()
        {
            base.Die();
            // Tells the parent to drop its shield and clear its reference to this NPC.
            mParent.OnChildDeath();
        }

        //------------------------------------------------------------------------------
        protected override void UpdateInternal(float elapsedFrames)
        {
            THRoborb parent = mParent;

            Vector2 target = mPosition;
            Vector2 diff = Vector2.Zero;
            // The target is looked up before the alive check, so this runs even while the NPC is
            // dead or paused.
            THCharacter targetEnemy = GetTargetEnemy();
            if (targetEnemy != null)
            {
                target = targetEnemy.GetWorldHurtBounds().GetCenter();
                diff = target - mPosition;
            }

            if (mIsAlive && !mPaused)
            {
                if(mKnockback)
                {
                    UpdateFlyingNonCollidableKnockback(elapsedFrames, false, false);
                    // Re-deriving the offset keeps the knocked-back spot when parent-following
                    // resumes; fire ticks and the weapon are not updated during knockback.
                    mOffset = mPosition - mParent.GetPosition();
                }
                else
                {
                    switch (parent.GetState())
                    {
                        case THRoborbState.IDLE:
                            break;
                        case THRoborbState.ATTRACT:
                            {
                                //-------------------------------------------------------
                                // Go into position
                                //-------------------------------------------------------
                                Vector2 parentPos = mParent.GetPosition();

                                // Get position
                                Vector2 parentDiff = target - parentPos;
                                // The angle is the arcsine of the target's height relative to the
                                // parent over the 80-unit radius; for example, parentDiff.Y = 40
                                // gives asin(0.5). Math.Asin returns NaN once that height exceeds
                                // 80 in either direction.
                                Vector2 displacement = THUtil.GetVectorFromAngle((float)Math.Asin(parentDiff.Y / PARENT_DISTANCE));
                                if (parentDiff.X < 0)
                                {
                                    // Mirrors the displacement to the target's side of the parent.
                                    displacement.X *= -1;
                                }

                                Vector2 dir = (displacement * PARENT_DISTANCE) - mOffset;
                                float distance = dir.Length();
                                // Moves the offset toward the goal at MAX_SPEED per frame and
                                // stops once within one unit, so it does not step past the goal
                                // and oscillate.
                                if (distance > MAX_SPEED)
                                {
                                    dir /= distance;
                                    mVelocity = dir * MAX_SPEED;
                                    mOffset += mVelocity * elapsedFrames;
                                }

                                // Check if we can fire
                                mCooldownTicks -= elapsedFrames;
                                // Fires only when the facing matches the target's side; unlike the
                                // parent, there is no vertical check.
                                if (mCooldownTicks <= 0)
                                {
                                    mCooldownTicks = 0;

                                    if ((mFacing == THFacingDirs.Left && diff.X < 0) ||
                                        (mFacing == THFacingDirs.Right && diff.X >= 0))
                                    {
                                        BeginFire();
                                    }
                                }

                                // Turn sprite
                                mTurnTicks += elapsedFrames;
                                if (mTurnTicks >= FRAMES_PER_TURN_KEYFRAME)
                                {
                                    mTurnTicks -= FRAMES_PER_TURN_KEYFRAME;

                                    // With three keyframes a full turn is two steps, which takes
                                    // 12 frames at 6 frames per keyframe.
                                    if (diff.X < 0)
                                    {
                                        // Go Right
                                        mCurrentTurnFrame = Math.Min(mCurrentTurnFrame + 1, NUM_TURN_KEYFRAMES - 1);
                                    }
                                    else if (diff.X > 0)
                                    {
                                        // Go Left
                                        mCurrentTurnFrame = Math.Max(mCurrentTurnFrame - 1, 0);
                                    }
                                    mSprite.SetFrameIndex(mCurrentTurnFrame);
                                }

                                // Set facing direction
                                if (mCurrentTurnFrame <= (NUM_TURN_KEYFRAMES - 1) / 2)
                                {
                                    mFacing = THFacingDirs.Right;
                                }
                                else
                                {
                                    mFacing = THFacingDirs.Left;
                                }
                            }
                            break;
                        case THRoborbState.BEGIN_FIRE:
                            break;
                        case THRoborbState.FIRE:
                            break;
                    }

                    // Rebuilt every frame, so the laser follows the parent in every parent state,
                    // including while the parent fires.
                    mPosition = mParent.GetPosition() + mOffset;

                    // The fire timer runs in any parent state, while the cooldown only drops in
                    // ATTRACT.
                    if (mFireTicks > 0)
                    {
                        mFireTicks -= elapsedFrames;
                        if (mFireTicks <= 0)
                        {
                            mFireTicks = 0;
                            EndFire();
                        }
                    }

                    bool isFiring = mFireTicks > 0;
                    Vector2 muzzlePos;
                    float muzzleAngle;
                    // The same muzzle point and angle are passed for both muzzle slots.
                    mSprite.GetAttachmentPointAndAngle("Muzzle0", out muzzlePos, out muzzleAngle);
                    mWeapon.Update(elapsedFrames, isFiring, this, muzzlePos, muzzlePos, Vector2.Zero, muzzleAngle, muzzleAngle, SpriteEffects.None);
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
        
        //------------------------------------------------------------------------------
        public override void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
            mWeapon.DrawFG(spriteBatch, camera);
        }
    }
}
