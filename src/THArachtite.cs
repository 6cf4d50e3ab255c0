/*
 * A hopping ground enemy that waits, winds up and leaps sideways, cycling IDLE, TOJUMP and JUMP
 * inside UpdateInternal. Aggro is a one-way switch set by EnterAggro, which is reached from
 * TakeDamage on a wound or from TryToEnterAggro when the hero is close. Aggro swaps in shorter,
 * flatter and faster jumps and makes each jump head toward the hero instead of a random side. One
 * cooldown counter serves both the idle wait and the airborne phase, and landing is detected from
 * the collision results of the jump step.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    [THFactory(typeof(THArachtite))]
    internal class THArachtite : THNPC
    {
        /// <summary>
        /// States advance IDLE, then TOJUMP while the wind-up plays, then JUMP until a floor hit
        /// returns to IDLE; mState starts at IDLE as the enum default.
        /// </summary>
        enum ArachtiteState
        {
            IDLE,
            TOJUMP,
            JUMP
        };

        enum ArachtiteMovingDirs
        {
            Left = 1,
            Right = 3
        }

        ArachtiteState mState;
        const float ATTACK_RANGE_X = 128;
        const float ATTACK_RANGE_Y = 64;
        const float JUMPING_SPEED = 1.5f;
        const float JUMP_HEIGHT = 56f;
        const float JUMP_TIME = 24f;
        const float AGGRO_JUMP_HEIGHT = 24f;
        const float AGGRO_JUMP_TIME = 16f;
        /// <summary>
        /// Cooldowns are in frames, since UpdateInternal subtracts elapsedFrames from them;
        /// COOLDOWN_TICKS is the calm wait after landing and AGGRO_COOLDOWN_TICKS the aggro one.
        /// </summary>
        const float AGGRO_COOLDOWN_TICKS = 10f;
        const float COOLDOWN_TICKS = 60f;
        /// <summary>
        /// Scales JUMPING_SPEED once aggro starts, so horizontal jump speed goes from 1.5 to 3 per
        /// frame.
        /// </summary>
        const float AGGRO_MULTIPLIER = 2f;
        /// <summary>
        /// Value the cooldown is refilled with when it runs out in aggro, both in IDLE and in the
        /// air.
        /// </summary>
        const float ROF = 18f;
        ArachtiteMovingDirs mMovingDir = ArachtiteMovingDirs.Left;
        float mCoolDownTicks = COOLDOWN_TICKS;
        /// <summary>
        /// True from take-off until the first frame vertical velocity turns downward, so the Fall
        /// animation is started only once per jump.
        /// </summary>
        bool mRising;
        float mJumpVelocity;
        float mGravity;
        bool mAggro = false;
        float mMultiplier = 1;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THArachtite", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THArachtite(content, npcData, position);
        }

        public THArachtite(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("Idle", true);
            mMovingDir = ArachtiteMovingDirs.Right;
            mSprite.SetPosition(position);
            // Launch speed and gravity are chosen so a constant-gravity arc peaks at JUMP_HEIGHT
            // after JUMP_TIME frames: v = -2*56/24 ≈ -4.67 and g = 2*56/576 ≈ 0.194, giving a peak
            // of v²/2g = 56 pixels after v/g = 24 frames.
            mJumpVelocity = -(2 * JUMP_HEIGHT / JUMP_TIME);
            mGravity = 2 * JUMP_HEIGHT / (JUMP_TIME * JUMP_TIME);
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults)
        {

            THDamageResult result = base.TakeDamage(weapon, attacker, ref collisionResults);

            // Only a wounding hit turns on aggro; the damage result is returned unchanged either
            // way.
            if (result == THDamageResult.WOUNDED)
            {
                EnterAggro();
            }

            return result;
        }

        private void EnterAggro()
        {
            // The body runs once; nothing in this class sets mAggro back to false, so aggro and
            // the values set here stay for the rest of its life.
            if (!mAggro)
            {
                mAggro = true;
                mMultiplier = AGGRO_MULTIPLIER;
                // Min keeps the shorter wait: 45 frames left becomes 10, while 4 frames left stays
                // 4.
                mCoolDownTicks = Math.Min(mCoolDownTicks, AGGRO_COOLDOWN_TICKS);
                // Same arc formula as the constructor with aggro values: v = -2*24/16 = -3 and g =
                // 48/256 = 0.1875, a 24-pixel peak after 16 frames. A jump already in the air
                // takes the new gravity on its next frame.
                mJumpVelocity = -(2 * AGGRO_JUMP_HEIGHT / AGGRO_JUMP_TIME);
                mGravity = 2 * AGGRO_JUMP_HEIGHT / (AGGRO_JUMP_TIME * AGGRO_JUMP_TIME);
                PlayAdditionalSound("Roar3", mPosition, .5f);
            }
        }

        private bool TryToEnterAggro(float elapsedFrames)
        {
            Vector2 posDiff = DalviLin.GetGameplay().GetHero().GetPosition() - mPosition;
            // The range is a box around mPosition, not a circle: with the hero 100 px left and 70
            // px up, X passes (100 ≤ 128) but Y fails (70 > 64), so no aggro.
            if (Math.Abs(posDiff.X) <= ATTACK_RANGE_X && Math.Abs(posDiff.Y) <= ATTACK_RANGE_Y)
            {
                EnterAggro();
            }
            return mAggro;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // All AI is skipped while dead, paused or stunned by damage, but base.UpdateInternal
            // at the end still runs every frame.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0)
            {
                // Flip follows mMovingDir as it was before this frame's state logic, so a
                // direction picked in IDLE shows on the next frame.
                if (mMovingDir == ArachtiteMovingDirs.Left)
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.None);
                }

                switch (mState)
                {
                    case ArachtiteState.IDLE:
                        // Proximity is checked only while idle, so a hero approaching mid-jump
                        // starts aggro only after landing; a wound starts it at any time.
                        if (!mAggro)
                        {
                            TryToEnterAggro(elapsedFrames);
                        }
                        mCoolDownTicks -= elapsedFrames;
                        if (mCoolDownTicks <= 0)
                        {
                            // Clamped at zero; in calm mode it stays at zero until landing refills
                            // it.
                            mCoolDownTicks = 0;
                            if (mAggro)
                            {
                                // In aggro it turns toward the hero; equal X goes Right.
                                if (DalviLin.GetGameplay().GetHero().GetPosition().X < mPosition.X)
                                {
                                    mMovingDir = ArachtiteMovingDirs.Left;
                                }
                                else {
                                    mMovingDir = ArachtiteMovingDirs.Right;
                                }
                                mCoolDownTicks = ROF;
                            }
                            else
                            {
                                // Next(0, 2) yields 0 or 1, so a calm jump goes either way with
                                // even odds.
                                if (mRandom.Next(0, 2) == 0)
                                {
                                    mMovingDir = ArachtiteMovingDirs.Left;
                                }
                                else
                                {
                                    mMovingDir = ArachtiteMovingDirs.Right;
                                }
                            }
                            // ToJump is the wind-up that the TOJUMP state waits on before leaving
                            // the ground.
                            mSprite.PlayAnimation("ToJump", true);
                            PlayAdditionalSound("Roar1", mPosition, 1f);
                            mState = ArachtiteState.TOJUMP;
                        }
                        break;
                    case ArachtiteState.TOJUMP:
                        // Take-off waits for the wind-up animation to finish, and its vertical
                        // speed comes from whichever jump profile, calm or aggro, is current.
                        if (mSprite.IsFinished())
                        {
                            mSprite.PlayAnimation("Jump", true);
                            mState = ArachtiteState.JUMP;
                            mVelocity.Y = mJumpVelocity;
                            mRising = true;
                        }
                        break;
                    case ArachtiteState.JUMP:
                        {
                            // At the apex the small positive velocity is dropped to zero before
                            // gravity is added, so the fall starts from rest.
                            if (mRising && mVelocity.Y > 0)
                            {
                                mSprite.PlayAnimation("Fall", true);
                                mRising = false;
                                mVelocity.Y = 0;
                            }
                            mVelocity.Y += mGravity * elapsedFrames;
                            // Falling speed is capped at 5 pixels per frame.
                            if (mVelocity.Y > 5f)
                            {
                                mVelocity.Y = 5f;
                            }
                            // Horizontal speed is rewritten every frame from mMovingDir, so a wall
                            // hit that zeroes X in the collision results lasts only for that
                            // frame.
                            if (mMovingDir == ArachtiteMovingDirs.Right)
                            {
                                mVelocity.X = JUMPING_SPEED * mMultiplier;
                            }
                            else
                            {
                                mVelocity.X = -1 * JUMPING_SPEED * mMultiplier;
                            }

                            {
                                THCollisionResults results;

                                // Copies taken before collision: prevPos to restore Y, and vel to
                                // retry with the original vertical speed.
                                Vector2 prevPos = mPosition;
                                Vector2 vel = mVelocity;

                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                    GetLocalCollisionBounds().CreateBoundingRect(), vel,
                                    elapsedFrames, false, out results);

                                mPosition = results.mNewPosition;
                                mVelocity = results.mNewVelocity;

                                // When one step hits a floor or ceiling and a wall together, the
                                // move is redone: X stays where the first pass left it, Y returns
                                // to its previous value, and only the vertical velocity is applied
                                // against the room. The retry's results replace the first ones, so
                                // the landing check below sees only the retry.
                                if ((results.mCollisionDirs & THCollisionDirs.Top) != 0 || (results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                                {
                                    if ((results.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != 0)
                                    {
                                        vel.X = 0;
                                        mPosition.Y = prevPos.Y;

                                        THRectanglePhysics.ComputeCharacterVersusRoomCollision(
                                            this,
                                            DalviLin.GetGameplay().GetCurrentRoom(),
                                            mPosition,
                                            GetLocalCollisionBounds(),
                                            vel,
                                            elapsedFrames,
                                            false,
                                            out results);

                                        mPosition = results.mNewPosition;
                                        mVelocity = results.mNewVelocity;
                                    }
                                }

                                // A floor contact ends the jump: Land plays with Idle queued after
                                // it, and the cooldown refills to 10 frames in aggro or 60 when
                                // calm.
                                if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                                {
                                    PlayAdditionalSound("Roar2", mPosition, .5f);
                                    mSprite.PlayAnimation("Land", true);
                                    mSprite.QueueAnimation("Idle");
                                    mState = ArachtiteState.IDLE;
                                    if (mAggro)
                                    {
                                        mCoolDownTicks = AGGRO_COOLDOWN_TICKS;
                                    }
                                    else
                                    {
                                        mCoolDownTicks = COOLDOWN_TICKS;
                                    }
                                }
                                else
                                {
                                    // While airborne in aggro the counter keeps counting down and
                                    // is refilled with ROF each time it runs out.
                                    if (mAggro)
                                    {
                                        mCoolDownTicks -= elapsedFrames;
                                        if (mCoolDownTicks <= 0)
                                        {
                                            mCoolDownTicks = ROF;
                                        }
                                    }
                                }
                            }

                        }
                        break;
                }
            }
            base.UpdateInternal(elapsedFrames);
        }
    }
}
