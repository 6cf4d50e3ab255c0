/*
 * Runs a mine that bounces diagonally at SPEED on each axis in one of four random directions. It
 * reverses the blocked velocity part when it hits tiles or the room edges inset by its collision
 * radius. When a target's collision center comes within ATTACK_RANGE, it plays "Attack" and goes
 * back to "Idle" when that animation finishes. Any enemy it damages is stunned for STUN_FRAMES.
 * With the "Meta" color scheme it also carries two light sprites that follow it, drawn in the
 * lighting and glow passes, and its visual bounds become the light radius sprite's bounds.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THEMPMine))]
    class THEMPMine : THNPC
    {
        #region Private Members

        private static Color LIGHT_COLOR = new Color(255, 164, 190);
        private static Color LIGHT_GLOW_COLOR = new Color(255, 164, 190);

        private THSprite mLightRadiusSprite = null;
        private THSprite mLightTextureSprite = null;

        /// <summary>
        /// Attack stun, in frames, given to whatever this mine damages.
        /// </summary>
        private const float STUN_FRAMES = 300.0f;

        private const float SPEED = 1.0f;
        private const float ATTACK_RANGE = 24.0f;
        private const float LIGHT_INTENSITY = 1.0f;
        private const float LIGHT_GLOW_INTENSITY = 0.5f;
        private const float LIGHT_RADIUS_INTENSITY = 1.0f;
        /// <summary>
        /// Both light sprites are drawn at a quarter size.
        /// </summary>
        private const float LIGHT_RADIUS_SCALE = 0.25f;

        /// <summary>
        /// Holds the enum default, IDLE, until the first attack.
        /// </summary>
        private EMPMineState mState;

        private enum EMPMineState
        {
            IDLE,
            ATTACK
        }

        #endregion
        #region Static Methods

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THEMPMine", Create);
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            return new THEMPMine(content, npcData, position);
        }

        #endregion
        #region Public Methods

        public THEMPMine(ContentManager content, THNPCData npcData, Vector2 position)
            : base(content, npcData, position)
        {
            mSprite.PlayAnimation("Idle", true);
            mPosition = position;
            mSprite.SetPosition(position);

            // Next(0, 4) gives 0 to 3, one for each diagonal, so every case sets a velocity.
            switch (mRandom.Next(0, 4))
            {
                case 0:
                    mVelocity = new Vector2(SPEED, SPEED);
                    break;
                case 1:
                    mVelocity = new Vector2(SPEED, -SPEED);
                    break;
                case 2:
                    mVelocity = new Vector2(-SPEED, SPEED);
                    break;
                case 3:
                    mVelocity = new Vector2(-SPEED, -SPEED);
                    break;
            }

            mFacing = THFacingDirs.Left;

            // The light sprites exist only for this color scheme; every light use checks for null.
            if (npcData.mColorScheme == "Meta")
            {
                mLightRadiusSprite = new THSprite(content, "Content/Art/Sprites/Packed/Lights.xml");
                mLightRadiusSprite.SetScale(new Vector2(LIGHT_RADIUS_SCALE, LIGHT_RADIUS_SCALE));
                mLightRadiusSprite.SetTint(LIGHT_COLOR * LIGHT_RADIUS_INTENSITY);
                mLightRadiusSprite.PlayAnimation("LightRadius", true);
                mLightTextureSprite = new THSprite(mLightRadiusSprite.GetSpriteData(), mLightRadiusSprite.GetTexture());
                mLightTextureSprite.SetScale(new Vector2(LIGHT_RADIUS_SCALE, LIGHT_RADIUS_SCALE));
                mLightTextureSprite.SetTint(LIGHT_GLOW_COLOR * LIGHT_GLOW_INTENSITY);
                mLightTextureSprite.PlayAnimation("LightRadiusTexture", true);
            }
        }

        internal override void OnDamageDealt(THCharacter enemy)
        {
            // The stun is set before the base damage handling runs.
            enemy.SetAttackStunFrames(STUN_FRAMES);

            base.OnDamageDealt(enemy);
        }

        public override RectangleF GetVisualBounds()
        {
            // A Meta mine uses the larger light radius for its visual bounds, so the light is not
            // culled while only the glow is on screen.
            if (mLightRadiusSprite != null)
            {
                return mLightRadiusSprite.GetVisualBounds();
            }

            return mSprite.GetVisualBounds();
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            if (mIsAlive && !mPaused)
            {
                // While damage-stunned it drifts with knockback and skips bouncing, room clamping
                // and attack checks.
                if (mDamageStunFrames > 0.0f)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    THCollisionResults results;
                    THCollidable collision = GetLocalCollisionBounds();
                    bool hit = THRectanglePhysics.ComputeCollision(
                        DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                        mPosition,
                        collision.CreateBoundingRect(),
                        mVelocity,
                        elapsedFrames,
                        false,
                        true,
                        out results);

                    mPosition = results.mNewPosition;

                    if (hit)
                    {
                        // Only the blocked axis is reversed. A hit from the right reverses X, so a
                        // velocity of (1, 1) becomes (-1, 1) and the angle is mirrored.
                        if ((results.mCollisionDirs & THCollisionDirs.Right) != 0)
                        {
                            mVelocity.X = -mVelocity.X;
                        }
                        else if ((results.mCollisionDirs & THCollisionDirs.Left) != 0)
                        {
                            mVelocity.X = -mVelocity.X;
                        }

                        if ((results.mCollisionDirs & THCollisionDirs.Bottom) != 0)
                        {
                            mVelocity.Y = -mVelocity.Y;
                        }
                        else if ((results.mCollisionDirs & THCollisionDirs.Top) != 0)
                        {
                            mVelocity.Y = -mVelocity.Y;
                        }

                        // The clang plays on every tile hit, and the velocity from the collision
                        // result is not used here.
                        PlayAdditionalSound("MetalClang", mPosition, 1.0f);
                    }
                    else
                    {
                        mVelocity = results.mNewVelocity;
                    }

                    RectangleF bounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF();
                    // Shrinking the room by the collision radius keeps the whole body inside, not
                    // just its center.
                    bounds.Inflate(-collision.mRadius, -collision.mRadius);

                    if (mPosition.X < bounds.X)
                    {
                        mPosition.X = bounds.X;
                        mVelocity.X = -mVelocity.X;
                    }
                    else if (mPosition.X >= bounds.Right - 1.0f)
                    {
                        // Right and bottom clamp to one unit inside the edge, matching the >=
                        // test.
                        mPosition.X = bounds.Right - 1.0f;
                        mVelocity.X = -mVelocity.X;
                    }

                    if (mPosition.Y < bounds.Y)
                    {
                        mPosition.Y = bounds.Y;
                        mVelocity.Y = -mVelocity.Y;
                    }
                    else if (mPosition.Y >= bounds.Bottom - 1.0f)
                    {
                        mPosition.Y = bounds.Bottom - 1.0f;
                        mVelocity.Y = -mVelocity.Y;
                    }

                    // The sprite faces its horizontal travel and is flipped when moving left.
                    if (mVelocity.X < 0)
                    {
                        mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        mSprite.SetFlip(SpriteEffects.None);
                    }

                    mSprite.SetPosition(mPosition);

                    switch (mState)
                    {
                        case EMPMineState.IDLE:
                            {
                                THCharacter target = GetTargetEnemy();
                                if (target != null)
                                {
                                    Vector2 targetVector = target.GetWorldCollisionBounds().GetCenter() - GetWorldCollisionBounds().GetCenter();
                                    // Measured center to center from collision bounds, not sprite
                                    // positions.
                                    if (targetVector.Length() <= ATTACK_RANGE)
                                    {
                                        PlayAdditionalSound("MeleeAttack", mPosition, 1.0f);
                                        mSprite.PlayAnimation("Attack", true);
                                        mState = EMPMineState.ATTACK;
                                    }
                                }
                            }
                            break;
                        case EMPMineState.ATTACK:
                            {
                                // It stays in ATTACK until the attack animation finishes, so no
                                // new attack starts during one.
                                if (mSprite.IsFinished())
                                {
                                    mSprite.PlayAnimation("Idle", true);
                                    mState = EMPMineState.IDLE;
                                }
                            }
                            break;
                    }
                }

                // The lights follow the mine even while it is stunned.
                if (mLightRadiusSprite != null)
                {
                    mLightRadiusSprite.SetPosition(mPosition);
                    mLightTextureSprite.SetPosition(mPosition);
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void DrawLighting(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mLightRadiusSprite != null)
            {
                mLightRadiusSprite.Draw(spriteBatch);
            }
        }

        public override void DrawGlow(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mLightTextureSprite != null)
            {
                mLightTextureSprite.Draw(spriteBatch);
            }
        }

        #endregion
    }
}
