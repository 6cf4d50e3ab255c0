/*
 * Runs a four-state ambush in UpdateInternal: HIDING waits for a seen target, EMERGE waits for its
 * animation, JUMP flies a fixed arc under tile collision, and WALK paces until the target is
 * within ATTACK_RANGE and seen again. mLastKnownEnemyPosition is written just before each
 * EnterJump call, and EnterJump reads it to pick the leap side, so that order must hold. Knockback
 * overrides the whole state machine while active. UpdateInternal advances the passcode index,
 * which DrawPostFG reads when it draws the body and the glitch overlay.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Ambusher that hides until it sees the target within VISION_RANGE, then emerges, leaps toward
    /// the target's last seen position, and patrols ledges after landing. While ADDRESS-glitched, it
    /// shows one passcode character at a time above itself.
    /// </summary>
    [THFactory(typeof(THArtichoker))]
    class THArtichoker : THNPC
    {
        #region Type Declarations

        public enum ArtichokerMovingDirs
        {
            Right,
            Left,
        }

        #endregion

        enum ArtichokerState
        {
            HIDING,
            EMERGE,
            WALK,
            JUMP
        }
        /// <summary>
        /// Starts at HIDING, the enum default.
        /// </summary>
        ArtichokerState mState;
        const float VISION_RANGE = 128;
        const float ATTACK_RANGE = 96f;
        const float IDLE_SPEED = 2;
        const float JUMPING_SPEED = 4;
        const float JUMP_HEIGHT = 48f;
        const float JUMP_TIME = 12f;
        /// <summary>
        /// Frames each passcode character stays on screen; with 30 frames and a 12-character code,
        /// one full cycle takes 360 frames.
        /// </summary>
        private const float FRAMES_PER_PASS_CHARACTER = 30;
        public ArtichokerMovingDirs mMovingDir = ArtichokerMovingDirs.Left;
        private string mPassCode = "ISKARTEHANZU";
        private float mPassCodeTimer = FRAMES_PER_PASS_CHARACTER;
        bool mRising;
        float mJumpVelocity;
        float mGravity;
        /// <summary>
        /// Target position captured at the moment of sighting; the leap aims at this side even if
        /// the target has moved since.
        /// </summary>
        Vector2 mLastKnownEnemyPosition;
        int mPassCodeIndex;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THArtichoker", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THArtichoker(content, npcData, position);
        }

        public THArtichoker(ContentManager content, THNPCData npcData, Vector2 position) : base(content, npcData, position, null)
        {
            mSprite.PlayAnimation("Idle", true);
            mMovingDir = ArtichokerMovingDirs.Right;
            mVelocity.X = IDLE_SPEED;
            mSprite.SetPosition(position);
            // The arc is chosen to peak at JUMP_HEIGHT after JUMP_TIME frames: v = -2*48/12 = -8
            // and g = 96/144 ≈ 0.667, so v²/2g = 48 pixels at v/g = 12 frames.
            mJumpVelocity = -(2 * JUMP_HEIGHT / JUMP_TIME);
            mGravity = 2 * JUMP_HEIGHT / (JUMP_TIME * JUMP_TIME);
        }

        /// <summary>
        /// Sets up the whole leap: the horizontal side from mLastKnownEnemyPosition (a tie goes
        /// right), the upward launch speed and the JUMP state. The JUMP case rewrites horizontal
        /// speed each frame from mMovingDir, so the side chosen here is the one that lasts.
        /// </summary>
        internal void EnterJump()
        {
            if (mLastKnownEnemyPosition.X < mPosition.X)
            {
                mVelocity.X = -1 * JUMPING_SPEED;
                mMovingDir = ArtichokerMovingDirs.Left;
            }
            else
            {
                mVelocity.X = JUMPING_SPEED;
                mMovingDir = ArtichokerMovingDirs.Right;
            }
            mVelocity.Y = mJumpVelocity;
            mSprite.PlayAnimation("Emerge", true);
            PlayAdditionalSound("Roar2", mPosition, 1f);
            mState = ArtichokerState.JUMP;
            mRising = true;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                if (IsGlitched(THGlitchType.ADDRESS))
                {
                    // The timer runs only while the ADDRESS glitch is on, and mPassCodeIndex keeps
                    // its value when the glitch ends, so the display resumes where it stopped.
                    mPassCodeTimer -= elapsedFrames;
                    if (mPassCodeTimer <= 0)
                    {
                        // Wraps with modulo: from index 11 of a 12-character code the next step
                        // goes back to 0.
                        mPassCodeIndex = (mPassCodeIndex + 1) % mPassCode.Length;
                        mPassCodeTimer = FRAMES_PER_PASS_CHARACTER;
                    }
                }
                // During knockback the AI below is skipped and the state does not change.
                if (mKnockback)
                {
                    UpdateWalkingKnockback(elapsedFrames, false);
                }
                else
                {
                    Vector2 center = GetWorldCollisionBounds().mCenter;

                    THCharacter enemy = GetTargetEnemy();

                    Vector2 enemyCenter = Vector2.Zero;
                    Vector2 vectorToEnemy = Vector2.Zero;
                    // With no enemy the distance stays at float.MaxValue, so every range check
                    // below fails and the default enemyBounds never reaches a sight test.
                    float distanceToEnemy = float.MaxValue;
                    THCollidable enemyBounds = new THCollidable();
                    if (enemy != null)
                    {
                        enemyBounds = enemy.GetWorldHurtBounds();
                        enemyCenter = enemyBounds.mCenter;

                        // Distance is measured from mPosition, not from the collision-bounds
                        // center used for line of sight, to the enemy's hurt-bounds center.
                        vectorToEnemy = enemyCenter - mPosition;
                        distanceToEnemy = vectorToEnemy.Length();
                    }

                    switch (mState)
                    {
                        case ArtichokerState.HIDING:
                            // Within range it goes to EMERGE only with line of sight, which also
                            // records the position it will leap toward.
                            if (distanceToEnemy <= VISION_RANGE)
                            {
                                float? angle = THAIComponent.HasLineOfSight(center, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), enemyBounds);
                                if (angle != null)
                                {
                                    mLastKnownEnemyPosition = enemyCenter;
                                    mState = ArtichokerState.EMERGE;
                                    mSprite.PlayAnimation("Emerge", true);
                                }
                            }
                            break;
                        case ArtichokerState.EMERGE:
                            // EMERGE ends only when its animation finishes; EnterJump then starts
                            // the leap.
                            if (mSprite.IsFinished())
                            {
                                EnterJump();
                            }
                            break;
                        case ArtichokerState.WALK:
                            {
                                // Walking moves mPosition straight from velocity with no tile
                                // collision, so only the edge sensors below keep it on its ground.
                                mPosition += mVelocity * elapsedFrames;
                                // A sighting within ATTACK_RANGE (96) refreshes the remembered
                                // position and starts another leap, although the sight test itself
                                // is given VISION_RANGE.
                                if (distanceToEnemy <= ATTACK_RANGE)
                                {
                                    float? angle = THAIComponent.HasLineOfSight(center, VISION_RANGE, DalviLin.GetGameplay().GetCurrentTileMapGroup(), enemyBounds);
                                    if (angle != null)
                                    {
                                        mLastKnownEnemyPosition = enemyCenter;
                                        EnterJump();
                                    }
                                }
                                // The sensor sits on the leading edge of the collision box. It
                                // reverses when the point one pixel above mPosition.Y is not
                                // passable-or-platform, meaning a wall, or when the point one
                                // pixel below is passable-or-platform, meaning no solid floor
                                // ahead.
                                if (mMovingDir == ArtichokerMovingDirs.Right)
                                {
                                    float sensor = GetWorldCollisionBounds().CreateBoundingRect().Right;
                                    if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(sensor, mPosition.Y - 1) ||
                                        DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(sensor, mPosition.Y + 1))
                                    {
                                        mVelocity.X = -1 * IDLE_SPEED;
                                        mMovingDir = ArtichokerMovingDirs.Left;
                                    }
                                }
                                else if (mMovingDir == ArtichokerMovingDirs.Left)
                                {
                                    float sensor = GetWorldCollisionBounds().CreateBoundingRect().Left;
                                    if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(sensor, mPosition.Y - 1) ||
                                        DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(sensor, mPosition.Y + 1))
                                    {
                                        mVelocity.X = IDLE_SPEED;
                                        mMovingDir = ArtichokerMovingDirs.Right;
                                    }
                                }
                            }
                            break;
                        case ArtichokerState.JUMP:
                            // After the apex the vertical speed is zeroed once so the descent
                            // starts from rest; gravity then adds about 0.667 per frame up to the
                            // cap of 5.
                            if (mRising && mVelocity.Y > 0)
                            {
                                mRising = false;
                                mVelocity.Y = 0;
                            }
                            mVelocity.Y += mGravity * elapsedFrames;
                            if (mVelocity.Y > 5f)
                            {
                                mVelocity.Y = 5f;
                            }
                            if (mMovingDir == ArtichokerMovingDirs.Right)
                            {
                                mVelocity.X = JUMPING_SPEED;
                            }
                            else
                            {
                                mVelocity.X = -1 * JUMPING_SPEED;
                            }
                            {
                                THCollisionResults results;
                                THRectanglePhysics.ComputeCollision(DalviLin.GetGameplay().GetCurrentTileMapGroup(), mPosition,
                                    GetLocalCollisionBounds().CreateBoundingRect(), mVelocity,
                                    elapsedFrames, false, out results);
                                mPosition = results.mNewPosition;
                                mVelocity = results.mNewVelocity;
                                // Any floor contact ends the leap and switches to WALK with
                                // whatever velocity the collision left.
                                if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                                {
                                    mSprite.PlayAnimation("Walk", true);
                                    mState = ArtichokerState.WALK;
                                }
                            }
                            break;
                    }
                }
            }
            base.UpdateInternal(elapsedFrames);
        }

        /// <summary>
        /// Draws nothing in the regular pass; the body is drawn from DrawPostFG instead.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {

        }

        public override void DrawPostFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Renders the body in this pass through base.Draw, then overlays the passcode
            // character while glitched.
            base.Draw(spriteBatch, camera, effect);
            if (IsGlitched(THGlitchType.ADDRESS))
            {
                // The character sits 4 px left of and 8 px above mPosition, converted to screen
                // space by subtracting the camera's top-left.
                Vector2 position = mPosition;
                position.X -= 4;
                position.Y -= 8;
                position -= DalviLin.GetGameplay().GetCamera().GetTopLeft();
                char c = mPassCode[mPassCodeIndex];
                Color color;
                // Index 0 is yellow and every other index light pink, which marks where the code
                // begins.
                if (mPassCodeIndex == 0)
                {
                    color = Color.Yellow;
                }
                else
                {
                    color = Color.LightPink;
                }

                // Uses its own Begin/End pair with point sampling; XNA rejects Begin while another
                // Begin is open on the same batch, so no batch may be left open when this runs.
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone);
                DalviLin.mGame.GetMediumFont().DrawCharacter(spriteBatch, c, position, color);
                spriteBatch.End();
            }
        }
    }
}
