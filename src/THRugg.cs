/*
 * Implements a ground enemy that walks slowly and turns at walls and ledges. When its cooldown is
 * over and its target enemy is within 128 units, it rolls toward the hero at ROLLING_SPEED. A
 * rolling rugg that reaches a wall or ledge jumps, falls under gravity with tile collision, and
 * walks again with a fresh cooldown once it lands. In its physics Y grows downward: jumps start
 * with negative Y velocity and gravity is positive. An ADDRESS glitch makes it report no
 * allegiance.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex {
    class THRugg : THNPC {
        #region Type Declarations

        public enum RuggMovingDirs
        {
            Left,
            Right,
        }

        #endregion

        private THRugg.RuggState mState;

        private const float ATTACK_RANGE = 128f;

        private const float IDLE_SPEED = 0.5f;

        private const float ROLLING_SPEED = 3f;

        private const float JUMP_HEIGHT = 24f;

        private const float JUMP_TIME = 12f;

        private const float COOLDOWN_TICKS = 60f;

        private const float ROLL_TICKS = 240f;

        /// <summary>
        /// Public, and set to Right by the constructor.
        /// </summary>
        public RuggMovingDirs mMovingDir = RuggMovingDirs.Left;

        private bool mRising;

        private float mJumpVelocity;

        private float mGravity;

        /// <summary>
        /// Starts at 0, so the first walking update can already start a roll if the target is in
        /// range.
        /// </summary>
        private float mCoolDownTicks;

        public THRugg(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position, null) {
            this.mSprite.PlayAnimation("RuggWalk", true);
            this.mMovingDir = RuggMovingDirs.Right;
            // IDLE_SPEED toward the right, matching the direction set above.
            this.mVelocity.X = 0.5f;
            this.mSprite.SetPosition(position);
            // Starting at -4 with gravity 1/3 per frame, the upward speed is gone after 12 frames
            // (JUMP_TIME), having covered 4 × 12 / 2 = 24 units (JUMP_HEIGHT).
            this.mJumpVelocity = -4f;
            this.mGravity = 0.333333343f;
        }

        public override THAllegiance GetAllegiance() {
            if (this.IsGlitched(THGlitchType.ADDRESS)) {
                return THAllegiance.NONE;
            }
            return base.GetAllegiance();
        }

        protected override void UpdateInternal(float elapsedFrames) {
            // A dead, paused or stunned rugg skips all movement; only the base update runs.
            if (this.mIsAlive && !this.mPaused && this.mDamageStunFrames == 0f) {
                // The flip uses the direction from before this update, so a turn made below shows
                // from the next update.
                if (this.mMovingDir == RuggMovingDirs.Left) {
                    this.mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                } else {
                    this.mSprite.SetFlip(SpriteEffects.None);
                }
                THCharacter targetEnemy = this.GetTargetEnemy();
                THRugg.RuggState ruggState = this.mState;
                switch (ruggState) {
                    case THRugg.RuggState.WALK:
                        // Walking adds velocity directly, with no tile collision; only the edge
                        // test below turns the rugg around.
                        this.mPosition += this.mVelocity * elapsedFrames;
                        this.mCoolDownTicks -= elapsedFrames;
                        if (this.mCoolDownTicks <= 0f) {
                            this.mCoolDownTicks = 0f;
                            // Range is measured to the target enemy, but the roll direction is
                            // chosen from the hero's X.
                            if ((targetEnemy.GetPosition() - this.mPosition).Length() <= 128f) {
                                if (DalviLin.GetGameplay().GetHero().GetPosition().X < this.mPosition.X) {
                                    this.mVelocity.X = -3f;
                                    this.mMovingDir = RuggMovingDirs.Left;
                                } else {
                                    this.mVelocity.X = 3f;
                                    this.mMovingDir = RuggMovingDirs.Right;
                                }
                                this.mSprite.PlayAnimation("RuggRoll", true);
                                this.GetAdditionalSound("Roar1").Play();
                                this.mState = THRugg.RuggState.ROLL;
                                // Breaking here skips this update's edge test.
                                break;
                            }
                        }
                        {
                            THCollidable worldCollisionBounds = this.GetWorldCollisionBounds();
                            RectangleF rectangleF = worldCollisionBounds.CreateBoundingRect();
                            if (this.mMovingDir == RuggMovingDirs.Right) {
                                // Edge test at the leading side of the bounds. A point 1 unit
                                // above the position's Y that is not passable means a wall. A
                                // point 1 unit below that is passable means no floor. Either one
                                // reverses the walk at IDLE_SPEED.
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rectangleF.Right, this.mPosition.Y - 1f) || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rectangleF.Right, this.mPosition.Y + 1f)) {
                                    this.mVelocity.X = -0.5f;
                                    this.mMovingDir = RuggMovingDirs.Left;
                                }
                            } else if (this.mMovingDir == RuggMovingDirs.Left && (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rectangleF.Left, this.mPosition.Y - 1f) || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rectangleF.Left, this.mPosition.Y + 1f))) {
                                this.mVelocity.X = 0.5f;
                                this.mMovingDir = RuggMovingDirs.Right;
                            }
                            break;
                        }
                    case THRugg.RuggState.ROLL: {
                        // Rolling also skips tile collision; the same edge test decides when it
                        // leaves the ground.
                        this.mPosition += this.mVelocity * elapsedFrames;
                        THCollidable worldCollisionBounds2 = this.GetWorldCollisionBounds();
                        RectangleF rectangleF2 = worldCollisionBounds2.CreateBoundingRect();
                        bool flag = false;
                        if (this.mMovingDir == RuggMovingDirs.Right) {
                            if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rectangleF2.Right, this.mPosition.Y - 1f) || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rectangleF2.Right, this.mPosition.Y + 1f)) {
                                flag = true;
                            }
                        } else if (this.mMovingDir == RuggMovingDirs.Left && (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rectangleF2.Left, this.mPosition.Y - 1f) || DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(rectangleF2.Left, this.mPosition.Y + 1f))) {
                            flag = true;
                        }
                        // At a wall or ledge the roll becomes a jump in the same direction instead
                        // of a turn.
                        if (flag) {
                            this.mVelocity.Y = this.mJumpVelocity;
                            this.GetAdditionalSound("Roar2").Play();
                            this.mState = THRugg.RuggState.JUMP;
                            this.mRising = true;
                        }
                        break;
                    }
                    case THRugg.RuggState.JUMP:
                        // Once Y velocity turns positive at the apex, it is zeroed a single time,
                        // so the fall starts from rest.
                        if (this.mRising && this.mVelocity.Y > 0f) {
                            this.mRising = false;
                            this.mVelocity.Y = 0f;
                        }
                        this.mVelocity.Y += this.mGravity * elapsedFrames;
                        // Caps the fall at 5 units per frame.
                        if (this.mVelocity.Y > 5f) {
                            this.mVelocity.Y = 5f;
                        }
                        // X velocity is reset to ROLLING_SPEED every frame, overriding any X
                        // velocity the previous collision cleared.
                        if (this.mMovingDir == RuggMovingDirs.Right) {
                            this.mVelocity.X = 3f;
                        } else {
                            this.mVelocity.X = -3f;
                        }
                        THCollisionResults tHCollisionResults;
                        // Pre-move position and velocity are kept for the retry below.
                        Vector2 mPosition = this.mPosition;
                        Vector2 mVelocity = this.mVelocity;
                        THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), this.mPosition, this.GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, out tHCollisionResults);
                        this.mPosition = tHCollisionResults.mNewPosition;
                        this.mVelocity = tHCollisionResults.mNewVelocity;
                        if ((tHCollisionResults.mCollisionDirs & THCollisionDirs.Top) != THCollisionDirs.None || (tHCollisionResults.mCollisionDirs & THCollisionDirs.Bottom) != THCollisionDirs.None) {
                            // A vertical contact together with a side contact in one step is
                            // retried. X velocity is zeroed and the pre-move Y is restored,
                            // keeping the first result's X, and collision is recomputed against
                            // the tile map.
                            if ((tHCollisionResults.mCollisionDirs & (THCollisionDirs.Left | THCollisionDirs.Right)) != THCollisionDirs.None) {
                                mVelocity.X = 0f;
                                this.mPosition.Y = mPosition.Y;
                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), this.mPosition, this.GetLocalCollisionBounds().CreateBoundingRect(), mVelocity, elapsedFrames, false, out tHCollisionResults);
                                this.mPosition = tHCollisionResults.mNewPosition;
                                this.mVelocity = tHCollisionResults.mNewVelocity;
                            }
                        }
                        // Landing is a Bottom contact; walking resumes, and the next roll waits
                        // COOLDOWN_TICKS.
                        if ((tHCollisionResults.mCollisionDirs & THCollisionDirs.Bottom) != THCollisionDirs.None) {
                            this.GetAdditionalSound("Roar3").Play();
                            this.mSprite.PlayAnimation("RuggWalk", true);
                            this.mState = THRugg.RuggState.WALK;
                            this.mCoolDownTicks = 60f;
                        }
                        break;
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        private enum RuggState {
            WALK,
            ROLL,
            JUMP
        }
    }
}
