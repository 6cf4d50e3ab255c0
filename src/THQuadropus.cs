/*
 * Implements a hopping enemy with two states. In IDLE it counts down a cooldown and then jumps; in
 * JUMP it applies gravity, moves sideways and returns to IDLE on a Top contact. It turns
 * aggressive when the hero comes near or it is wounded. Aggro makes it jump toward the hero with a
 * short cooldown and fire its projectile while the hero is horizontally close. Jumps start with
 * positive Y velocity and gravity is negative, the reverse of THRugg.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex {
    class THQuadropus : THNPC {
        #region Type Declarations

        public enum QuadropusMovingDirs
        {
            Left,
            Right,
        }

        #endregion

        private THQuadropus.QuadropusState mState;

        private const float AGGRO_RANGE_X = 128f;

        private const float AGGRO_RANGE_Y = 256f;

        private const float ATTACK_RANGE_X = 48f;

        private const float JUMPING_SPEED = 2f;

        private const float JUMP_HEIGHT = 24f;

        private const float JUMP_TIME = 24f;

        private const float AGGRO_JUMP_HEIGHT = 24f;

        private const float AGGRO_JUMP_TIME = 24f;

        private const float MAX_FALL_SPEED = -5f;

        private const float AGGRO_COOLDOWN_TICKS = 10f;

        private const float COOLDOWN_TICKS = 60f;

        private const float AGGRO_MULTIPLIER = 1f;

        private const float ROF = 40f;

        public QuadropusMovingDirs mMovingDir = QuadropusMovingDirs.Left;

        private bool mRising;

        private float mJumpVelocity;

        private float mGravity;

        /// <summary>
        /// Starts at COOLDOWN_TICKS, so a calm quadropus waits 60 frames before its first jump.
        /// EnterAggro can lower this to 10 but never raises it.
        /// </summary>
        private float mCoolDownTicks = 60f;

        private float mMultiplier = 1f;

        /// <summary>
        /// Starts at 0, so the first frame that qualifies fires at once.
        /// </summary>
        private float mFireTicks;

        private bool mAggro;

        private THWeapon mWeapon;

        public THQuadropus(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null) {
            // Only the logical position is shifted 16 units toward -Y; the sprite is placed at the
            // unshifted position passed in.
            this.mPosition.Y = this.mPosition.Y - 16f;
            this.mSprite.PlayAnimation("QuadropusIdle", true);
            this.mMovingDir = QuadropusMovingDirs.Right;
            this.mSprite.SetPosition(position);
            // These values reproduce the jump constants: starting at 2 with gravity -1/12 per
            // frame, Y velocity reaches 0 after 24 frames (JUMP_TIME), having covered 2 × 24 / 2 =
            // 24 units (JUMP_HEIGHT).
            this.mJumpVelocity = 2f;
            this.mGravity = -0.0833333358f;
        }

        public override void OnRoomEnter(THRoom room) {
            base.OnRoomEnter(room);
            this.mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("QuadropusProj");
        }

        public override THDamageResult TakeDamage(THWeapon weapon, THCharacter attacker, ref THCollisionResults collisionResults) {
            THDamageResult tHDamageResult = base.TakeDamage(weapon, attacker, ref collisionResults);
            // Only a WOUNDED result triggers aggro; every result is returned unchanged.
            if (tHDamageResult == THDamageResult.WOUNDED) {
                this.EnterAggro();
            }
            return tHDamageResult;
        }

        /// <summary>
        /// Runs its body at most once, since nothing clears mAggro. It reapplies the normal jump
        /// values, shortens a pending cooldown to at most AGGRO_COOLDOWN_TICKS and roars.
        /// </summary>
        private void EnterAggro() {
            if (!this.mAggro) {
                this.mAggro = true;
                this.mMultiplier = 1f;
                this.mCoolDownTicks = Math.Min(this.mCoolDownTicks, 10f);
                this.mJumpVelocity = 2f;
                this.mGravity = -0.0833333358f;
                this.GetAdditionalSound("Roar3").Play(-0.5f);
            }
        }

        /// <summary>
        /// Uses a box, not a distance: the hero must be within 128 units in X and 256 in Y. Returns
        /// whether the quadropus is aggressive afterwards, including when it already was.
        /// </summary>
        private bool TryToEnterAggro(float elapsedFrames) {
            Vector2 vector = DalviLin.GetGameplay().GetHero().GetPosition() - this.mPosition;
            if (Math.Abs(vector.X) <= 128f && Math.Abs(vector.Y) <= 256f) {
                this.EnterAggro();
            }
            return this.mAggro;
        }

        protected override void UpdateInternal(float elapsedFrames) {
            // While stunned, all behaviour including firing is skipped and only the base update
            // runs.
            if (this.mIsAlive && !this.mPaused && this.mDamageStunFrames == 0f) {
                // The flip uses the direction from before this update, so a direction picked below
                // shows from the next update.
                if (this.mMovingDir == QuadropusMovingDirs.Left) {
                    this.mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                } else {
                    this.mSprite.SetFlip(SpriteEffects.None);
                }
                THQuadropus.QuadropusState quadropusState = this.mState;
                switch (quadropusState) {
                    case THQuadropus.QuadropusState.IDLE: {
                        if (!this.mAggro) {
                            this.TryToEnterAggro(elapsedFrames);
                        }
                        this.mCoolDownTicks -= elapsedFrames;
                        // Example: calm with 5 ticks left and elapsedFrames 6, the timer reads -1,
                        // is clamped to 0, and the jump starts in this same update.
                        if (this.mCoolDownTicks <= 0f) {
                            this.mCoolDownTicks = 0f;
                            if (this.mAggro) {
                                if (DalviLin.GetGameplay().GetHero().GetPosition().X < this.mPosition.X) {
                                    this.mMovingDir = QuadropusMovingDirs.Left;
                                } else {
                                    this.mMovingDir = QuadropusMovingDirs.Right;
                                }
                                // JUMP never reads the cooldown and landing sets it again, so this
                                // value is replaced before IDLE uses it.
                                this.mCoolDownTicks = 40f;
                            } else if (this.mRandom.Next(0, 2) == 0) {
                                this.mMovingDir = QuadropusMovingDirs.Left;
                            } else {
                                this.mMovingDir = QuadropusMovingDirs.Right;
                            }
                            this.mSprite.PlayAnimation("QuadropusJump", true);
                            this.mVelocity.Y = this.mJumpVelocity;
                            this.GetAdditionalSound("Roar1").Play();
                            this.mState = THQuadropus.QuadropusState.JUMP;
                            this.mRising = true;
                            break;
                        }
                        break;
                    }
                    case THQuadropus.QuadropusState.JUMP: {
                        // Once Y velocity drops below zero during the rise, it is zeroed a single
                        // time, so the descent starts from rest at the apex.
                        if (this.mRising && this.mVelocity.Y < 0f) {
                            this.mRising = false;
                            this.mVelocity.Y = 0f;
                        }
                        this.mVelocity.Y += this.mGravity * elapsedFrames;
                        // MAX_FALL_SPEED is negative here, so this caps the speed toward -Y at 5
                        // per frame.
                        if (this.mVelocity.Y < -5f) {
                            this.mVelocity.Y = -5f;
                        }
                        if (this.mMovingDir == QuadropusMovingDirs.Right) {
                            this.mVelocity.X = 2f * this.mMultiplier;
                        } else {
                            this.mVelocity.X = -2f * this.mMultiplier;
                        }
                        THCollisionResults tHCollisionResults;
                        Vector2 mPosition = this.mPosition;
                        Vector2 mVelocity = this.mVelocity;
                        THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), this.mPosition, this.GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, out tHCollisionResults);
                        this.mPosition = tHCollisionResults.mNewPosition;
                        this.mVelocity = tHCollisionResults.mNewVelocity;
                        if ((tHCollisionResults.mCollisionDirs & THCollisionDirs.Top) != THCollisionDirs.None || (tHCollisionResults.mCollisionDirs & THCollisionDirs.Bottom) != THCollisionDirs.None) {
                            // A vertical contact together with a side contact in one step is
                            // retried. X velocity is zeroed, Y is restored to its pre-move value
                            // while X keeps the first result, and the move is recomputed against
                            // the current room.
                            if ((tHCollisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != THCollisionDirs.None) {
                                mVelocity.X = 0f;
                                this.mPosition.Y = mPosition.Y;
                                THRectanglePhysics.ComputeCharacterVersusRoomCollision(this, DalviLin.GetGameplay().GetCurrentRoom(), this.mPosition, this.GetLocalCollisionBounds(), mVelocity, elapsedFrames, false, out tHCollisionResults);
                                this.mPosition = tHCollisionResults.mNewPosition;
                                this.mVelocity = tHCollisionResults.mNewVelocity;
                            }
                        }
                        // Landing is a Top contact; when the retry ran, its results are the ones
                        // checked.
                        if ((tHCollisionResults.mCollisionDirs & THCollisionDirs.Top) != THCollisionDirs.None) {
                            this.GetAdditionalSound("Roar2").Play(-1f);
                            this.mSprite.PlayAnimation("QuadropusLand", true);
                            this.mSprite.QueueAnimation("QuadropusIdle", 0);
                            this.mState = THQuadropus.QuadropusState.IDLE;
                            if (this.mAggro) {
                                this.mCoolDownTicks = 10f;
                            } else {
                                this.mCoolDownTicks = 60f;
                            }
                        }
                        break;
                    }
                }
                // Firing runs in both states. The hero must be within ATTACK_RANGE_X horizontally,
                // with no vertical limit, and shots come ROF frames apart.
                if (this.mAggro && Math.Abs((DalviLin.GetGameplay().GetHero().GetPosition() - this.mPosition).X) <= 48f) {
                    this.mFireTicks -= elapsedFrames;
                    if (this.mFireTicks <= 0f) {
                        // Fires from the Muzzle0 point with this NPC's allegiance, at 90 degrees
                        // converted to radians.
                        this.mWeapon.Fire(this, "Muzzle0", this.mAllegiance, MathHelper.ToRadians(90f));
                        this.mFireTicks = 40f;
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        private enum QuadropusState {
            IDLE,
            JUMP
        }
    }
}
