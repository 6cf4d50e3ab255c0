/*
 * Drives a hovering enemy that idles, patrols back and forth and then attacks once it sees a foe.
 * The constructor places it and starts idling. UpdateInternal runs a three-state machine (IDLE,
 * PATROL, ATTRACT) and, while attacking, a second two-state weapon cycle that alternates volleys
 * of bullets with volleys of bombs. The weapon handles are fetched in OnRoomEnter, so they exist
 * only after the room has been entered. Draw tints the sprite with a beat-driven pulse colour and
 * feeds damage and hit-point ratios to shader parameters.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    [THFactory(typeof(THProtoXedur))]
    class THProtoXedur : THNPC
    {
        #region Type Declarations

        enum THProtoXedurWeaponState
        {
            BULLETS,
            BOMBS,
        }

        enum THProtoXedurState
        {
            PATROL,
            IDLE,
            ATTRACT,
        }

        #endregion

        /// <summary>
        /// Passed as the time input of the patrol bob wave.
        /// </summary>
        float mElapsedFrames;
        const float HOVER_HEIGHT = 64.0f;
        const float WAVE_AMPLITUDE_Y = 10.0f;
        const float WAVE_PER_BEAT_Y = 1.0f;
        const float MAX_SPEED = 1.0f;
        const float ACCELERATION = 0.025f;
        const float IDLE_FRAMES = 64.0f;
        const float PATROL_DISTANCE = 64.0f;
        /// <summary>
        /// Hysteresis for turning: the foe must stay on the other side this many consecutive frames
        /// before the facing flips.
        /// </summary>
        const float MIN_FLIP_FRAMES = 30.0f;
        /// <summary>
        /// Scales both rates of fire; 1 leaves the damage-based rates unchanged.
        /// </summary>
        float mROFMultiplier = 1;
        const float FIRING_RANGE = 192.0f;
        const float MIN_DISTANCE = 64.0f;
        /// <summary>
        /// Rates of fire are frame intervals between shots, so MAX is the slowest and MIN the
        /// fastest rate; they are lerped by damage taken.
        /// </summary>
        const float MAX_FIRING_ROF = 50.0f;
        const float MIN_FIRING_ROF = 25.0f;
        const float MAX_BOMBING_ROF = 60.0f;
        const float MIN_BOMBING_ROF = 40.0f;
        const float STRAFE_RANGE = 120.0f;
        /// <summary>
        /// Length in frames of one strafe sweep across the foe; see the ATTRACT case.
        /// </summary>
        const float STRAFE_RATE = 240.0f;
        /// <summary>
        /// Accumulated frames in ATTRACT; only its value modulo STRAFE_RATE matters.
        /// </summary>
        float mStrafeTicks = 0;

        const float AUX_FIRE_SPREAD = 45.0f;
        /// <summary>
        /// Shots per volley: after this many bullet bursts or bombs the weapon state toggles.
        /// </summary>
        const int NUM_SHOTS = 8;

        const float MAX_ADRENALINE_FACTOR = 3.0f;

        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("THProtoXedur",
              new THNPCCreationDelegate(Create));
        }

        public static THNPC Create(ContentManager content,
          THMapObject mapObject, THNPCData npcData, Vector2 position,
          bool flipH, bool flipV)
        {
            // flipV is not passed on, and dead reckoning is always off for map-created instances.
            return new THProtoXedur(content, npcData, position, mapObject,
              flipH, false);
        }

        /// <summary>
        /// When set, Fire aims all three barrels at the last sighting instead of using the fixed
        /// fan.
        /// </summary>
        bool mDeadReckoning;
        /// <summary>
        /// Updated only on a confirmed sighting, so attacks keep aiming at the last spot seen after
        /// the foe leaves view.
        /// </summary>
        Vector2 mLastKnownEnemyPosition = Vector2.Zero;
        THProtoXedurState mState = THProtoXedurState.IDLE;
        /// <summary>
        /// Frames accumulated toward the next bullet; reset on each weapon switch.
        /// </summary>
        float mROFCounter;
        int mShotsFired;
        float mIdleFrames;
        /// <summary>
        /// Only X, Width and Y are set, giving the horizontal span the patrol moves between and the
        /// base hover height.
        /// </summary>
        RectangleF mPatrolBounds;
        Vector2 mTargetPosition;
        float mFlipFrames = 0;
        THWeapon mAuxWeapon;
        THWeapon mBombWeapon;
        THProtoXedurWeaponState mWeaponState = THProtoXedurWeaponState.BULLETS;

        public THProtoXedur(ContentManager content, THNPCData npcData,
          Vector2 position, THMapObject mapObject, bool flipH, bool deadReckon)
          : base(content, npcData, position, mapObject)
        {
            // The base gets the spawn point, but the NPC itself floats HOVER_HEIGHT above it;
            // patrol bounds are built from this raised position.
            position.Y -= HOVER_HEIGHT;
            mPosition = position;
            mDeadReckoning = deadReckon;
            mSprite.SetPosition(position);

            if (flipH)
            {
                mFacing = THFacingDirs.Left;
                mSprite.SetFlip(SpriteEffects.FlipHorizontally);
            }
            else
            {
                mFacing = THFacingDirs.Right;
            }

            // The patrol span is centred on the spawn X: a spawn at X 500 gives bounds 436 to 564.
            mPatrolBounds.X = mPosition.X - PATROL_DISTANCE;
            mPatrolBounds.Width = PATROL_DISTANCE * 2.0f;
            mPatrolBounds.Y = mPosition.Y;

            // Starts idle for IDLE_FRAMES before the first patrol leg.
            EnterIdle();
        }

        internal override string GetColorScheme()
        {
            // Instances placed from a map use the map object's name as the colour scheme key;
            // others fall back to the base rule.
            if (mMapObject != null)
            {
                return mMapObject.mName;
            }
            else
            {
                return base.GetColorScheme();
            }
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // Fetched on each room entry; Fire and Bomb depend on these being set before the first
            // attack.
            mAuxWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("ProtoXedurBullet");
            mBombWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("ProtoXedurBomb");
        }

        public override void BeginDeath()
        {
            base.BeginDeath();
            // Logs a key point in the current save under this NPC's data name once death starts.
            DalviLin.mGame.GetCurrentSave().AddKeyPoint(mNPCData.mName);
        }

        public override void Die()
        {
            base.Die();
        }

        /// <summary>
        /// Each patrol leg reverses the facing and heads for the opposite edge: facing right at
        /// spawn, the first leg targets the left edge (436 in the example above).
        /// </summary>
        void EnterPatrol()
        {
            if (mFacing == THFacingDirs.Left)
            {
                mFacing = THFacingDirs.Right;
                mTargetPosition.X = mPatrolBounds.Right;
            }
            else
            {
                mFacing = THFacingDirs.Left;
                mTargetPosition.X = mPatrolBounds.X;
            }

            // Y is only the base height here; the PATROL case adds the bob wave every frame.
            mTargetPosition.Y = mPatrolBounds.Y;
            mState = THProtoXedurState.PATROL;
            mSprite.PlayAnimation("Idle", false);
        }

        void EnterIdle()
        {
            mIdleFrames = IDLE_FRAMES;
            mState = THProtoXedurState.IDLE;
            mSprite.PlayAnimation("Idle", false);
        }

        /// <summary>
        /// Every attack begins with a bullet volley.
        /// </summary>
        void EnterAttract()
        {
            mState = THProtoXedurState.ATTRACT;
            SwitchToBullets();
        }

        void SwitchToBullets()
        {
            PlayAdditionalSound("Roar1", mPosition, 1);
            mWeaponState = THProtoXedurWeaponState.BULLETS;
            // Both switches clear the shot count and rate counter so the new volley starts fresh.
            mShotsFired = 0;
            mROFCounter = 0;
            mSprite.PlayAnimation("Idle", false);
        }

        void SwitchToBombs()
        {
            PlayAdditionalSound("Roar2", mPosition, 1);
            mWeaponState = THProtoXedurWeaponState.BOMBS;
            mShotsFired = 0;
            mROFCounter = 0;
            mSprite.PlayAnimation("Attack", true);
            // Bomb interval from damage: 60 frames when GetDamageAmount is 0, 40 when it is 1.
            float rof = MathHelper.Lerp(MAX_BOMBING_ROF, MIN_BOMBING_ROF, GetDamageAmount());
            // Stretches the attack clip by interval over clip length, so a 30-frame clip with a
            // 60-frame interval gets a stretch of 2; Bomb fires on the clip's FIRE frames.
            float timeStretch = rof / (mSprite as THSprite).GetCurrentAnimation().GetDuration();
            mSprite.SetTimeStretch(timeStretch);
        }

        void Fire()
        {
            // The aim direction is taken from the Aux2 attachment point, and all three barrels
            // fire along that one angle.
            if (mDeadReckoning)
            {
                Vector2 startPos = mSprite.GetAttachmentPoint("Aux2");
                Vector2 dir = mLastKnownEnemyPosition - startPos;
                dir.Normalize();
                float angle = THUtil.GetAngleFromVector(dir);

                mAuxWeapon.Fire(this, "Aux3", mAllegiance, angle);
                mAuxWeapon.Fire(this, "Aux2", mAllegiance, angle);
                mAuxWeapon.Fire(this, "Aux1", mAllegiance, angle);
            }
            else if (mFacing == THFacingDirs.Right)
            {
                // Fixed fan when facing right: 45, 0 and -45 degrees from the three attachment
                // points.
                mAuxWeapon.Fire(this, "Aux3", mAllegiance, MathHelper.ToRadians(AUX_FIRE_SPREAD));
                mAuxWeapon.Fire(this, "Aux2", mAllegiance, MathHelper.ToRadians(0));
                mAuxWeapon.Fire(this, "Aux1", mAllegiance, MathHelper.ToRadians(-45));
            }
            else if (mFacing == THFacingDirs.Left)
            {
                // The same fan mirrored about 180 degrees: 135, 180 and 225.
                mAuxWeapon.Fire(this, "Aux3", mAllegiance, MathHelper.ToRadians(180 - AUX_FIRE_SPREAD));
                mAuxWeapon.Fire(this, "Aux2", mAllegiance, MathHelper.ToRadians(180));
                mAuxWeapon.Fire(this, "Aux1", mAllegiance, MathHelper.ToRadians(180 + 45));
            }

            mShotsFired++;

            // The eighth burst hands over to the bomb volley.
            if (mShotsFired >= NUM_SHOTS)
            {
                SwitchToBombs();
            }
        }

        void Bomb()
        {
            if (mFacing == THFacingDirs.Right)
            {
                // Bombs leave at 30 degrees on the facing side, or 150 degrees when facing left.
                mBombWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(30));
            }
            else if (mFacing == THFacingDirs.Left)
            {
                mBombWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(180 - 30));
            }

            mShotsFired++;

            // The eighth bomb returns to bullets.
            if (mShotsFired >= NUM_SHOTS)
            {
                SwitchToBullets();
            }
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // AI and movement run only while alive, not dying and not paused; the base update at
            // the end runs regardless.
            if (mIsAlive && !mIsDying && !mPaused)
            {
                // Knockback replaces all AI for the frame.
                if (mKnockback)
                {
                    UpdateFlyingKnockback(elapsedFrames, false, false);
                }
                else
                {
                    DalviLinObject enemy = null;
                    Vector2 toEnemy;
                    // Defaults to the last sighting so the flip logic below has a point to compare
                    // against when no foe is found.
                    Vector2 enemyCenter = mLastKnownEnemyPosition;

                    enemy = GetTargetEnemy();

                    if (enemy != null)
                    {
                        THCollidable enemyBounds = enemy.GetWorldCollisionBounds();
                        enemyCenter = enemyBounds.GetCenter();
                        toEnemy = enemyCenter - mPosition;

                        // Sight is one-sided: only a foe on the side being faced, including
                        // straight above or below when facing right, is tested.
                        if ((toEnemy.X < 0 && mFacing == THFacingDirs.Left) || (toEnemy.X >= 0 && mFacing == THFacingDirs.Right))
                        {
                            if (toEnemy.Length() <= FIRING_RANGE)
                            {
                                THGameplayState gameplay = DalviLin.GetGameplay();
                                float? distance = THAIComponent.HasLineOfSight(this.GetWorldCollisionBounds().mCenter, FIRING_RANGE,
                                  gameplay.GetCurrentTileMapGroup(), enemy.GetWorldCollisionBounds());

                                // A value means an unobstructed line within FIRING_RANGE to the
                                // foe's bounds.
                                if (distance.HasValue)
                                {
                                    mLastKnownEnemyPosition = enemyCenter;

                                    // Once in ATTRACT no path in this method leaves it; further
                                    // sightings only refresh the last known position.
                                    if (mState == THProtoXedurState.IDLE ||
                                      mState == THProtoXedurState.PATROL)
                                    {
                                        EnterAttract();
                                    }
                                }
                            }
                        }
                    }

                    // Recomputed from the last sighting, not the live foe, so attacks track where
                    // the foe was last seen.
                    toEnemy = mLastKnownEnemyPosition - mPosition;

                    switch (mState)
                    {
                        case THProtoXedurState.IDLE:
                            // Counts down by frames, so a large elapsedFrames can end the idle
                            // early in one step.
                            mIdleFrames -= elapsedFrames;

                            if (mIdleFrames <= 0)
                            {
                                mIdleFrames = 0;
                                EnterPatrol();
                            }

                            break;

                        case THProtoXedurState.PATROL:
                            {
                                // The target bobs up and down by up to WAVE_AMPLITUDE_Y around the
                                // base hover height while the X target stays at the patrol edge.
                                mTargetPosition.Y = mPatrolBounds.Y + ComputeWaveMotion(mElapsedFrames, 0, 0, WAVE_PER_BEAT_Y, 0, WAVE_AMPLITUDE_Y).Y;
                                Vector2 toTarget = mTargetPosition - mPosition;
                                float distance = toTarget.Length();

                                // Within 20 units the leg counts as done: the NPC stops and idles,
                                // and the next EnterPatrol reverses.
                                if (distance <= 20)
                                {
                                    mVelocity = Vector2.Zero;
                                    EnterIdle();
                                }
                                else
                                {
                                    // Steers by adding 0.025 per frame toward the target, so from
                                    // rest it takes 40 frames to reach MAX_SPEED.
                                    Vector2 acceleration = (toTarget / distance) * ACCELERATION * elapsedFrames;
                                    mVelocity += acceleration;

                                    // Caps the magnitude at MAX_SPEED while keeping the direction;
                                    // the zero check avoids normalizing a zero vector.
                                    float maxAllowedSpeed = MathHelper.Min(MAX_SPEED, mVelocity.Length());

                                    if (maxAllowedSpeed != 0)
                                    {
                                        Vector2 newDirection = Vector2.Normalize(mVelocity);
                                        mVelocity = newDirection * maxAllowedSpeed;
                                    }
                                }

                                bool ignoreRepulsion = false;
                                THCollidable bounds = GetLocalCollisionBounds();
                                RectangleF localCollisionRect = bounds.CreateBoundingRect();
                                THCollisionResults collisionResults;

                                bool hitCollision = THRectanglePhysics.ComputeCollision(
                                  DalviLin.GetGameplay().GetCurrentTileMapGroup(),
                                  mPosition, localCollisionRect, mVelocity, elapsedFrames, ignoreRepulsion,
                                  false, out collisionResults);

                                mPosition = collisionResults.mNewPosition;
                                mVelocity = collisionResults.mNewVelocity;

                                // Hitting a wall on the side being faced ends the leg early; the
                                // next leg then heads the other way.
                                if (mFacing == THFacingDirs.Right)
                                {
                                    if (hitCollision && (collisionResults.mCollisionDirs & THCollisionDirs.Right) != 0)
                                    {
                                        EnterIdle();
                                    }
                                }
                                else if (mFacing == THFacingDirs.Left)
                                {
                                    if (hitCollision && (collisionResults.mCollisionDirs & THCollisionDirs.Left) != 0)
                                    {
                                        EnterIdle();
                                    }
                                }
                            }

                            break;

                        case THProtoXedurState.ATTRACT:
                            {
                                mStrafeTicks += elapsedFrames;
                                // faceDir is clamped into the angle range 225 to 315 degrees and
                                // scaled, but nothing below reads it.
                                Vector2 faceDir = -toEnemy;
                                faceDir.Normalize();
                                faceDir = THUtil.GetVectorFromAngle(THUtil.DegreesToRadians(MathHelper.Clamp(THUtil.RadiansToDegrees(THUtil.GetAngleFromVector(faceDir)), 220 + 5, 360 - 45)));
                                faceDir *= HOVER_HEIGHT;
                                Vector2 strafeTarget = mLastKnownEnemyPosition;
                                strafeTarget.Y -= HOVER_HEIGHT;
                                // Maps the strafe clock to sin(pi * phase) in 0..1: at 60 of 240
                                // frames this is about 0.707, giving an X offset of -120 + 240 *
                                // 0.707, about 50.
                                float strafeT = mStrafeTicks % STRAFE_RATE;
                                strafeT /= STRAFE_RATE;
                                strafeT *= MathHelper.Pi;
                                strafeT = (float)Math.Sin(strafeT);
                                // The hover point sweeps from 120 left of the last sighting to 120
                                // right at mid-cycle and back, HOVER_HEIGHT above it.
                                strafeTarget.X += MathHelper.Lerp(-STRAFE_RANGE, +STRAFE_RANGE, strafeT);

                                Vector2 toTarget = strafeTarget - mPosition;

                                // A zero offset cannot be normalized, so the NPC just stops for
                                // that frame.
                                if (toTarget != Vector2.Zero)
                                {
                                    Vector2 accelDir = toTarget;
                                    accelDir.Normalize();
                                    Vector2 acceleration = accelDir * ACCELERATION * elapsedFrames;
                                    mVelocity += acceleration;

                                    float maxAllowedSpeed = MathHelper.Min(MAX_SPEED, mVelocity.Length());

                                    if (maxAllowedSpeed != 0)
                                    {
                                        Vector2 newDirection = Vector2.Normalize(mVelocity);
                                        mVelocity = newDirection * maxAllowedSpeed;
                                    }
                                }
                                else
                                {
                                    mVelocity = Vector2.Zero;
                                }

                                THCollisionResults collisionResults;
                                THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
                                Vector2 from = mPosition;
                                THCollidable bounds = GetLocalCollisionBounds();
                                // Unlike the patrol move, this call passes true for the flag after
                                // the repulsion flag, and its hit result is ignored.
                                THRectanglePhysics.ComputeCollision(tileMapGroup,
                                  from, bounds.CreateBoundingRect(), mVelocity, elapsedFrames, false, true, out collisionResults);

                                mPosition = collisionResults.mNewPosition;
                                mVelocity = collisionResults.mNewVelocity;
                                mSprite.SetPosition(mPosition);


                                // Turning needs the foe on the far side for MIN_FLIP_FRAMES in a
                                // row; any frame back on the faced side resets the count.
                                if (mFacing == THFacingDirs.Left)
                                {
                                    if (enemyCenter.X > mPosition.X)
                                    {
                                        mFlipFrames += elapsedFrames;
                                        if (mFlipFrames >= MIN_FLIP_FRAMES)
                                        {
                                            mFacing = THFacingDirs.Right;
                                            mFlipFrames = 0;
                                        }
                                    }
                                    else
                                    {
                                        mFlipFrames = 0;
                                    }
                                }
                                else if (mFacing == THFacingDirs.Right)
                                {
                                    if (enemyCenter.X < mPosition.X)
                                    {
                                        mFlipFrames += elapsedFrames;
                                        if (mFlipFrames >= MIN_FLIP_FRAMES)
                                        {
                                            mFacing = THFacingDirs.Left;
                                            mFlipFrames = 0;
                                        }
                                    }
                                    else
                                    {
                                        mFlipFrames = 0;
                                    }
                                }

                                float damage = GetDamageAmount();
                                // aux_rof comes from the bombing limits and paces the bomb
                                // animation; bomb_rof comes from the firing limits and paces
                                // bullets. At damage 0 these are 60 and 50, at damage 1 they are
                                // 40 and 25.
                                float aux_rof = MathHelper.Lerp(MAX_BOMBING_ROF, MIN_BOMBING_ROF, damage) * mROFMultiplier;
                                float bomb_rof = MathHelper.Lerp(MAX_FIRING_ROF, MIN_FIRING_ROF, damage) * mROFMultiplier;

                                switch (mWeaponState)
                                {
                                    case THProtoXedurWeaponState.BULLETS:
                                        mROFCounter += elapsedFrames;

                                        // A while loop keeps the cadence when one update spans
                                        // more than one interval, firing once per whole interval
                                        // and carrying the remainder.
                                        while (mROFCounter >= bomb_rof)
                                        {
                                            mROFCounter -= bomb_rof;
                                            Fire();
                                        }

                                        break;

                                    case THProtoXedurWeaponState.BOMBS:
                                        {
                                            THSprite sprite = mSprite as THSprite;
                                            // Recomputed each frame so the bomb cadence follows
                                            // damage as it grows during the volley.
                                            float timeStretch = aux_rof / sprite.GetCurrentAnimation().GetDuration();
                                            mSprite.SetTimeStretch(timeStretch);

                                            // Bombs are tied to animation frames flagged FIRE,
                                            // checked only on the frame they first appear so each
                                            // flag fires once.
                                            if (sprite.IsNewFrame() && sprite.GetCurrentFrame().mFrameFlags == THFrameFlags.FIRE)
                                            {
                                                Bomb();
                                            }
                                        }

                                        break;
                                }
                            }

                            break;
                    }
                }

                // Applied every active frame so flips made in ATTRACT reach the sprite.
                mSprite.SetFacing(mFacing);
            }

            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mIsAlive && mSprite.GetVisible())
            {
                float beat = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
                Vector4 pulseColor;

                // The pulse colour cycles over four beats: red, dark red, red, then white.
                float bb = beat % 4.0f;

                if (bb < 1.0f)
                {
                    pulseColor = Color.Red.ToVector4();
                }
                else if (bb < 2.0f)
                {
                    pulseColor = Color.DarkRed.ToVector4();
                }
                else if (bb < 3.0f)
                {
                    pulseColor = Color.Red.ToVector4();
                }
                else
                {
                    pulseColor = Color.White.ToVector4();
                }

                // A cosine of the beat, scaled by 1.5 and clamped to -1..1, then mapped to 0..1.
                // At beat 0 the factor is 1 and the colour is at full strength; the extra scale
                // holds it at the extremes longer.
                float blendFactor = (float)Math.Sin(beat * MathHelper.Pi * mNPCData.mPulseRate + MathHelper.PiOver2);

                blendFactor *= 1.5f;
                blendFactor = MathHelper.Clamp(blendFactor, -1, 1);
                blendFactor = (blendFactor + 1) * 0.5f;

                pulseColor *= blendFactor;

                // Glitch grows as hit points drop: 0 at full health, 0.5 at half.
                float glitchFactor = 1.0f * mHitPoints / mMaxHitPoints;
                glitchFactor = 1.0f - glitchFactor;
                glitchFactor = MathHelper.Clamp(glitchFactor, 0, 1);

                // The hit flash fades linearly: 20 remaining flash frames give 0.75.
                float damageAmount = mDamageFlashFrames * 0.75f / 20.0f;

                if (IsDying())
                {
                    if (mNPCData.mDeathDuration > 0)
                    {
                        // While dying, the flash starts at 0.75 and eases toward 0 with the square
                        // of the remaining death time; the larger of the two values wins.
                        float factor = 1.0f - mDeathTicks / mNPCData.mDeathDuration;
                        factor = (float)Math.Pow(factor, 2);

                        damageAmount = MathHelper.Max(damageAmount, factor * 0.75f);
                    }
                }

                // The damage technique is used during a hit flash and through the whole death.
                if (mDamageFlashFrames > 0 || IsDying())
                {
                    effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
                }
                else
                {
                    effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                }

                THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W",
                  new Vector4(damageAmount, glitchFactor, 0.0f, 0.0f));

                THGraphics.SetEffectParameter(effect, "PulseColor", pulseColor);

                // Immediate mode so the effect parameters set above apply to this sprite's draw.
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied,
                  SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);

                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    mSprite.Draw(spriteBatch);
                    pass.Apply();
                }

                spriteBatch.End();
            }
        }
    }
}
