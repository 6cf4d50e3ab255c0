/*
 * Drives a hopping enemy that waits on the ground for a cooldown and then jumps sideways. It picks
 * a random direction while calm and heads toward the hero once aggro. Aggro starts when the hero
 * enters a range box or when the enemy is wounded, and it lasts from then on. Aggro gives higher
 * jumps, double horizontal speed, shorter waits, and projectiles fired while airborne. The jump
 * launch speed and gravity are precomputed from a target height and time, and the projectile
 * weapon is fetched on room entry.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    //--------------------------------------------------------------
    // THArachnoptopus the NPC
    //--
    //--------------------------------------------------------------
    class THArachnoptopus : THNPC
    {
        #region Type Declarations

        public enum ArachnoptopusMovingDirs
        {
            Left,
            Right,
        }

        #endregion

        private enum ArachnoptopusState
        {
            IDLE,
            JUMP
        }

        /// <summary>
        /// The hero must be within 128 px horizontally and 64 px vertically of this enemy to
        /// trigger aggro.
        /// </summary>
        private const float ATTACK_RANGE_X = 128.0f;
        private const float ATTACK_RANGE_Y = 64.0f;
        private const float JUMPING_SPEED = 1.5f;
        private ArachnoptopusState mState;

        private const float JUMP_HEIGHT = 24.0f;
        private const float JUMP_TIME = 24.0f;

        private const float AGGRO_JUMP_HEIGHT = 48.0f;
        private const float AGGRO_JUMP_TIME = 28.0f;
        private const float AGGRO_COOLDOWN_TICKS = 10;
        private const float COOLDOWN_TICKS = 60;
        private const float AGGRO_MULTIPLIER = 2.0f; // Speed multiplier after being attacked.
        /// <summary>
        /// Frames between shots while airborne and aggro; the same value also delays the first shot
        /// after an aggro takeoff.
        /// </summary>
        private const float ROF = 18.0f;

        private bool mRising;
        private float mJumpVelocity;
        private float mGravity;
        private bool mAggro;
        /// <summary>
        /// Shared countdown: it times the wait on the ground in IDLE and the gap between shots in
        /// JUMP.
        /// </summary>
        float mCoolDownTicks = COOLDOWN_TICKS;
        float mMultiplier = 1.0f;

        THWeapon mWeapon;

        public ArachnoptopusMovingDirs mMovingDir = ArachnoptopusMovingDirs.Left;

        public THArachnoptopus(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("ArachnoptopusIdle", true);
            mMovingDir = ArachnoptopusMovingDirs.Right;
            mSprite.SetPosition(position);
            // These values give an apex of JUMP_HEIGHT after JUMP_TIME frames. The launch speed is
            // −24/12 = −2 per frame and gravity is 48/576 ≈ 0.083. It then takes 2/0.083 = 24
            // frames to stop rising, by which point it has risen 2²/(2·0.083) = 24 px.
            mJumpVelocity = -JUMP_HEIGHT / (JUMP_TIME / 2);
            mGravity = 2.0f * JUMP_HEIGHT / (JUMP_TIME * JUMP_TIME);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
            // The weapon is fetched when entering a room; firing in UpdateInternal depends on this
            // having run.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("ArachnoptopusProj");
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {
            THDamageResult ret = base.TakeDamage(weapon, attacker, ref collisionResults);
            // Only a non-fatal hit (WOUNDED) triggers aggro.
            if (ret == THDamageResult.WOUNDED)
            {
                // Getting hurt causes it to become aggro.
                EnterAggro();
            }
            return ret;
        }

        /// <summary>
        /// Runs its effects only once. The current cooldown is capped at 10 frames, so a wound cuts
        /// a long wait short. The aggro jump reaches 48 px in 28 frames: launch speed ≈ −3.43 and
        /// gravity ≈ 0.122.
        /// </summary>
        private void EnterAggro()
        {
            // Faster and higher jumps, and it fires while airborne.
            if (!mAggro)
            {
                mAggro = true;
                mMultiplier = AGGRO_MULTIPLIER;
                mCoolDownTicks = Math.Min(mCoolDownTicks, AGGRO_COOLDOWN_TICKS);
                mJumpVelocity = -AGGRO_JUMP_HEIGHT / (AGGRO_JUMP_TIME / 2);
                mGravity = 2.0f * AGGRO_JUMP_HEIGHT / (AGGRO_JUMP_TIME * AGGRO_JUMP_TIME);
                GetAdditionalSound("Roar3").Play(-0.75f);
            }
        }

        /// <summary>
        /// Returns whether the enemy is aggro after the check, including when it already was.
        /// </summary>
        private bool TryToEnterAggro(float elapsedFrames)
        {
            Vector2 heroDisplacement = DalviLin.GetGameplay().GetHero().GetPosition() - mPosition;
            if (Math.Abs(heroDisplacement.X) <= ATTACK_RANGE_X && Math.Abs(heroDisplacement.Y) <= ATTACK_RANGE_Y)
            {
                EnterAggro();
            }
            return mAggro;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // All behaviour, including the facing flip, is frozen while stunned by damage.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {   
                if (mMovingDir == ArachnoptopusMovingDirs.Left)
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }

                switch (mState)
                {
                    case ArachnoptopusState.IDLE:
                        if (!mAggro)
                        {
                            TryToEnterAggro(elapsedFrames);
                        }
                        // When the countdown reaches 0, the enemy picks a direction and launches
                        // into JUMP on the same frame.
                        mCoolDownTicks -= elapsedFrames;
                        if (mCoolDownTicks <= 0)
                        {
                            mCoolDownTicks = 0;
                            if (mAggro)
                            {
                                if (DalviLin.GetGameplay().GetHero().GetPosition().X < mPosition.X)
                                {
                                    mMovingDir = ArachnoptopusMovingDirs.Left;
                                }
                                else
                                {
                                    mMovingDir = ArachnoptopusMovingDirs.Right;
                                }
                                // Aggressive cool-down time.
                                mCoolDownTicks = ROF;
                            }
                            else
                            {
                                // Next(0, 2) returns 0 or 1, so each direction has an even chance.
                                if (mRandom.Next(0, 2) == 0)
                                {
                                    mMovingDir = ArachnoptopusMovingDirs.Left;
                                }
                                else
                                {
                                    mMovingDir = ArachnoptopusMovingDirs.Right;
                                }
                            }

                            mSprite.PlayAnimation("ArachnoptopusJump", true);
                            mVelocity.Y = mJumpVelocity;
                            GetAdditionalSound("Roar1").Play();
                            mState = ArachnoptopusState.JUMP;
                            mRising = true;
                        }

                        break;
                    case ArachnoptopusState.JUMP:
                        {
                            // Apply forces. Sort of.

                            if (mRising && mVelocity.Y > 0)
                            {
                                mRising = false;
                                mVelocity.Y = 0;
                            }
                            mVelocity.Y += mGravity * elapsedFrames;
                            // Falling speed is capped at 5 px per frame.
                            if (mVelocity.Y > 5.0f)
                            {
                                mVelocity.Y = 5.0f;
                            }

                            if (mMovingDir == ArachnoptopusMovingDirs.Right)
                            {
                                mVelocity.X = JUMPING_SPEED * mMultiplier;
                            }
                            else
                            {
                                mVelocity.X = -JUMPING_SPEED * mMultiplier;
                            }

                            THCollisionResults results;
                            // The pre-move position and velocity are kept for the retry below.
                            Vector2 pos = mPosition;
                            Vector2 velocity = mVelocity;
                            THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                                                mPosition, 
                                                                GetLocalCollisionBounds().CreateBoundingRect(),
                                                                mVelocity, 
                                                                elapsedFrames, 
                                                                false,
                                                                out results);
                            mPosition = results.mNewPosition;
                            mVelocity = results.mNewVelocity;

                            if ((results.mCollisionDirs & THCollisionDirs.Top) != 0 || 
                                (results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                // If a vertical contact comes together with a horizontal one, the
                                // move is redone. The resolved X is kept, Y is restored, and
                                // horizontal velocity is dropped, then the move is resolved
                                // against the room's character collision.
                                if ((results.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                                {
                                    // Ceiling/Floor collision.
                                    velocity.X = 0;
                                    mPosition.Y = pos.Y;

                                    THRectanglePhysics.ComputeCharacterVersusRoomCollision(this,
                                                                DalviLin.GetGameplay().GetCurrentRoom(),
                                                                mPosition,
                                                                GetLocalCollisionBounds(),
                                                                velocity,
                                                                elapsedFrames,
                                                                false,
                                                                out results);
                                    mPosition = results.mNewPosition;
                                    mVelocity = results.mNewVelocity;
                                }
                            }

                            // Landing returns the enemy to IDLE with the land animation and the
                            // idle animation queued after it. The next jump waits 10 frames if
                            // aggro, or 60 if calm.
                            if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                            {
                                // Landing.
                                GetAdditionalSound("Roar2").Play(-1);
                                mSprite.PlayAnimation("ArachnoptopusLand", true);
                                mSprite.QueueAnimation("ArachnoptopusIdle", 0);
                                mState = ArachnoptopusState.IDLE;
                                if (mAggro)
                                {
                                    mCoolDownTicks = AGGRO_COOLDOWN_TICKS;
                                }
                                else
                                {
                                    mCoolDownTicks = COOLDOWN_TICKS;
                                }
                            }
                            else if (mAggro)
                            {
                                // While airborne and aggro, a shot is fired every ROF frames from
                                // the "Muzzle0" attachment at 90 degrees.
                                mCoolDownTicks -= elapsedFrames;
                                if (mCoolDownTicks <= 0)
                                {
                                    mWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(90.0f));
                                    mCoolDownTicks = ROF;
                                }
                            }
                        }
                        break;
                }
            }

            // The base update runs every frame, even when dead, paused, or stunned.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
