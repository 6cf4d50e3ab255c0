/*
 * Drives a boss that patrols a room sideways in two alternating phases. In the firing phase it
 * drifts the way it faces, turns once the hero has stayed behind it long enough, and fires
 * three-shot aux volleys; in the bombing phase it sweeps from wall to wall dropping bombs. Create
 * picks the normal or advanced variant from the map object name, OnRoomEnter fetches both weapons,
 * and UpdateInternal advances movement, phase changes and firing every frame. Damage taken raises
 * an adrenaline factor that shortens the firing phase, speeds firing-phase movement and shortens
 * fire intervals, while Draw tints the sprite with a beat-synced pulse through the shader.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelveRex
{
    [THFactory(typeof(THSecurityWorm))]
    class THSecurityWorm : THBoss
    {
        #region Type Declarations

        /// <summary>
        /// The two behavior phases; SwitchToFiringState and SwitchToBombingState are the only
        /// places that set it, and each resets mROFCounter and mBombPass.
        /// </summary>
        enum THSecurityWormState
        {
            FIRING,
            BOMBING,
        }

        #endregion

        /// <summary>
        /// Amplitudes and per-beat rates for the wave offset added on top of mGeneralPosition; the
        /// X wave runs at half the Y rate.
        /// </summary>
        private static float WAVE_AMPLITUDE_Y = 10.0f;
        private static float WAVE_PER_BEAT_Y = 1.0f;
        private static float WAVE_AMPLITUDE_X = 10.0f;
        private static float WAVE_PER_BEAT_X = 0.5f;
        //------------INDEPENDENT MOVEMENT VALUES----------\\
        private static float MAX_IDLE_VELOCITY = 1.0f;
        /// <summary>
        /// IDLE_ACCELERATION and MAX_IDLE_VELOCITY are multiplied by the adrenaline factor in the
        /// firing phase but used unscaled while bombing.
        /// </summary>
        private static float IDLE_ACCELERATION = 0.025f;
        /// <summary>
        /// Distance kept from each side of the room: the patrol lane runs from room left plus this
        /// value to room right minus it, and both the position clamp and the wall tests use that
        /// lane.
        /// </summary>
        private static float ROOM_BOUNDS_INSET = 120.0f;
        /// <summary>
        /// Frames the hero must stay on the far side without a break before the worm turns, so
        /// brief crossings don't flip it.
        /// </summary>
        private static float MIN_FLIP_FRAMES = 30.0f;
        //------------ATTACK BEHAVIOR----------\\
        private static float MAX_FIRING_ROF = 50.0f;
        /// <summary>
        /// Intervals in frames between volleys and between bombs; UpdateInternal lerps from the MAX
        /// value at no damage to the MIN value at full damage, then multiplies by mROFMultiplier.
        /// </summary>
        private static float MIN_FIRING_ROF = 25.0f;
        private static float MAX_BOMBING_ROF = 60.0f;
        private static float MIN_BOMBING_ROF = 40.0f;
        /// <summary>
        /// Angle in degrees between the center aux shot and each side shot of the fixed fan.
        /// </summary>
        private static float AUX_FIRE_SPREAD = 60.0f;
        /// <summary>
        /// Base length of the firing phase, divided by the adrenaline factor: 900 frames at no
        /// damage, 300 at full damage.
        /// </summary>
        private static float FIRE_FRAMES = 900.0f;
        /// <summary>
        /// Wall arrivals needed during bombing before firing resumes; two means one sweep across
        /// and one back.
        /// </summary>
        private static int BOMB_PASSES = 2;
        /// <summary>
        /// Firing-phase multiplier on movement speed and phase length, reached at full damage.
        /// </summary>
        private static float MAX_ADRENALINE_FACTOR = 3.0f;
        /// <summary>
        /// Time stretch for the idle animation throughout the firing phase.
        /// </summary>
        private static float BASE_TIMESTRETCH = 30.0f / 28.0f;
        //------------END CONSTANTS----------\\
        public float mElapsedFrames;
        /// <summary>
        /// Set for the advanced variant, which aims all three aux shots at the hero instead of
        /// firing the fixed fan.
        /// </summary>
        private bool mDeadReckoning;
        /// <summary>
        /// Frames accumulated toward the next volley or bomb; any amount beyond a full interval
        /// carries into the next one.
        /// </summary>
        private float mROFCounter;
        /// <summary>
        /// Frames spent in the current firing phase; only SwitchToFiringState resets it.
        /// </summary>
        private float mFireFrames;
        /// <summary>
        /// Wall arrivals in the current bombing phase.
        /// </summary>
        private int mBombPass;
        /// <summary>
        /// Position before the wave offset; movement, clamping, wall tests and hero comparisons use
        /// it, and mPosition is rebuilt from it each update.
        /// </summary>
        private Vector2 mGeneralPosition;
        /// <summary>
        /// Consecutive frames the hero has spent on the far side; it returns to zero when the hero
        /// comes back or when a turn happens.
        /// </summary>
        private float mFlipFrames;
        /// <summary>
        /// Scales both fire intervals; the advanced variant's 0.5 halves them, which doubles the
        /// fire rate.
        /// </summary>
        private float mROFMultiplier = 1.0f;

        
        /// <summary>
        /// Assigned in OnRoomEnter, so they stay unset until the worm has entered a room.
        /// </summary>
        private THWeapon mAuxWeapon;
        private THWeapon mBombWeapon;

        private THSecurityWormState mState;

        /// <summary>
        /// Registers one Create delegate under both variant names; Create then tells them apart by
        /// the map object's name.
        /// </summary>
        public static void AddToFactory()
        {
            THNPCFactory.AddDelegate("SecurityWorm", new THNPCCreationDelegate(THSecurityWorm.Create));
            THNPCFactory.AddDelegate("SecurityWormAdvanced", new THNPCCreationDelegate(THSecurityWorm.Create));
        }

        public static THNPC Create(ContentManager content, THMapObject mapObject, THNPCData npcData, Vector2 position, bool flipH, bool flipV)
        {
            // Returns null when the save already marks this map object completed, or when the name
            // matches neither variant.
            if(!DalviLin.mGame.GetCurrentSave().IsCompleted(mapObject.mName))
            {
                if(mapObject.mName == "SecurityWorm")
                {
                    return new THSecurityWorm(content, npcData, position, flipH, 1.0f, false);
                }
                else if(mapObject.mName == "SecurityWormAdvanced")
                {
                    // Advanced variant: half the fire intervals, aimed aux shots, and the music
                    // keeps playing when it dies.
                    THSecurityWorm worm = new THSecurityWorm(content, npcData, position, flipH, 0.5f, true);
                    worm.SetPauseMusicOnDeath(false);
                    return worm;
                }
            }
            return null;
        }

        public THSecurityWorm(ContentManager content, THNPCData npcData, Vector2 position, bool flipH, float rofMultiplier, bool deadReckon)
            : base(content, npcData, position)
        {
            // Runs before mROFMultiplier and mDeadReckoning are assigned; it touches neither of
            // them.
            this.SwitchToFiringState();

            mROFMultiplier = rofMultiplier;
            mDeadReckoning = deadReckon;

            // Movement starts from the spawn point; UpdateInternal adds the wave offset later.
            mGeneralPosition = position;
            mSprite.SetPosition(position);

            // With flipH the worm spawns facing right with the sprite mirrored; unflipped art
            // faces left, matching the flip chosen at the end of UpdateInternal.
            if(flipH)
            {
                mFacing = THFacingDirs.Right;
                mSprite.SetFlip(SpriteEffects.FlipHorizontally);
            }
            else
            {
                mFacing = THFacingDirs.Left;
            }
        }

        public override void OnRoomEnter(THRoom room)
        {
            base.OnRoomEnter(room);

            // Weapon keys are the NPC data name followed by "Bullet1" or "Bomb".
            mAuxWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mNPCData.mName + "Bullet1");
            mBombWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mNPCData.mName + "Bomb");
        }

        /// <summary>
        /// Starts a firing phase by clearing the phase timer, pass count and fire counter, and
        /// restores the idle animation at its base stretch.
        /// </summary>
        internal void SwitchToFiringState()
        {
            mState = THSecurityWormState.FIRING;
            mFireFrames = 0.0f;
            mBombPass = 0;
            mROFCounter = 0.0f;

            mSprite.PlayAnimation("SecurityWormIdle", true);
            mSprite.SetTimeStretch(BASE_TIMESTRETCH);
        }

        /// <summary>
        /// Starts a bombing phase at the current damage level; the facing the caller set beforehand
        /// decides which wall the first sweep heads for.
        /// </summary>
        internal void SwitchToBombingState(float damageAmount)
        {
            this.GetAdditionalSound("Roar2").Play();

            mState = THSecurityWormState.BOMBING;
            mBombPass = 0;
            mROFCounter = 0.0f;

            mSprite.PlayAnimation("SecurityWormAttack", true);
            // Example: a damageAmount of 0.5 gives a 50-frame interval, and dividing by the
            // animation duration makes the attack animation's stretch track that interval. This
            // first stretch leaves out mROFMultiplier; UpdateInternal recomputes it with the
            // multiplier on every bombing frame.
            float adjustedROF = MathHelper.Lerp(MAX_BOMBING_ROF, MIN_BOMBING_ROF, damageAmount);
            float baseTime = mSprite.GetCurrentAnimation().GetDuration();
            float timestretch = adjustedROF / baseTime;

            mSprite.SetTimeStretch(timestretch);
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // Behavior runs only while alive and not dying; base.UpdateInternal at the end runs
            // either way.
            if(mIsAlive && !mIsDying)
            {
                float damageAmount = GetDamageAmount();

                // Worked values at a damageAmount of 0.5: adrenaline 2.0, acceleration 0.05, top
                // speed 2.0, a 50-frame bombing interval and a 37.5-frame firing interval, both
                // before mROFMultiplier.
                float adrenalineFactor = MathHelper.Lerp(1.0f, MAX_ADRENALINE_FACTOR, damageAmount);
                
                float idleAcceleration = IDLE_ACCELERATION * adrenalineFactor;
                float maxIdleVelocity = MAX_IDLE_VELOCITY * adrenalineFactor;

                float adjustedBombingROF = MathHelper.Lerp(MAX_BOMBING_ROF, MIN_BOMBING_ROF, damageAmount) * mROFMultiplier;
                float adjustedFiringROF = MathHelper.Lerp(MAX_FIRING_ROF, MIN_FIRING_ROF, damageAmount) * mROFMultiplier;

                RectangleF roomBounds = DalviLin.GetGameplay().GetCurrentRoom().GetPixelBounds();
                
                if (mState == THSecurityWormState.FIRING)
                {
                    mFireFrames += elapsedFrames;

                    //Face the player
                    if (mFacing == THFacingDirs.Left)
                    {
                        // Turn only after the hero has been on the other side of mGeneralPosition
                        // for MIN_FLIP_FRAMES frames in a row; a single frame back on this side
                        // restarts the count.
                        if (DalviLin.GetGameplay().GetHero().GetPosition().X > mGeneralPosition.X)
                        {
                            mFlipFrames += elapsedFrames;

                            if (mFlipFrames >= MIN_FLIP_FRAMES)
                            {
                                mFacing = THFacingDirs.Right;
                                mFlipFrames = 0.0f;
                            }
                        }
                        else
                        {
                            mFlipFrames = 0;
                        }
                    }
                    else if (mFacing == THFacingDirs.Right)
                    {
                        // Mirror of the left-facing case.
                        if (DalviLin.GetGameplay().GetHero().GetPosition().X < mGeneralPosition.X)
                        {
                            mFlipFrames += elapsedFrames;

                            if (mFlipFrames >= MIN_FLIP_FRAMES)
                            {
                                mFacing = THFacingDirs.Left;
                                mFlipFrames = 0.0f;
                            }
                        }
                        else
                        {
                            mFlipFrames = 0;
                        }
                    }


                    // Cruise part of the phase: accelerate toward the facing side up to the scaled
                    // top speed; at adrenaline 2.0 this lasts 450 frames.
                    if (mFireFrames < THSecurityWorm.FIRE_FRAMES / adrenalineFactor)
                    {
                        if (mFacing == THFacingDirs.Left)
                        {
                            mVelocity.X -= idleAcceleration * elapsedFrames;
                            if (mVelocity.X < -maxIdleVelocity)
                            {
                                mVelocity.X = -maxIdleVelocity;
                            }
                        }
                        else
                        {
                            mVelocity.X += idleAcceleration * elapsedFrames;
                            if (mVelocity.X > maxIdleVelocity)
                            {
                                mVelocity.X = maxIdleVelocity;
                            }
                        }
                    }
                    else
                    {
                        //Seek the closest wall
                        float distanceFromLeftWall = mGeneralPosition.X - (roomBounds.Left + THSecurityWorm.ROOM_BOUNDS_INSET);
                        // Both distances are measured to the inset lane edges. The position clamp
                        // below stops the worm exactly on an edge, so reaching a wall makes its
                        // distance 0 and passes the <= 0 tests.
                        float distanceFromRightWall = roomBounds.Right - THSecurityWorm.ROOM_BOUNDS_INSET - mGeneralPosition.X;

                        //Transition to bombing
                        if (distanceFromLeftWall <= 0)
                        {
                            // Bombing starts facing away from the wall just reached, so the first
                            // sweep crosses the room.
                            mFacing = THFacingDirs.Right;
                            this.SwitchToBombingState(damageAmount);
                        }
                        else if (distanceFromRightWall <= 0)
                        {
                            mFacing = THFacingDirs.Left;
                            this.SwitchToBombingState(damageAmount);
                        }
                        else if (Math.Abs(distanceFromLeftWall) < Math.Abs(distanceFromRightWall))
                        {
                            // The left edge is nearer, so accelerate left; when the distances are
                            // equal the else branch heads right.
                            mVelocity.X -= idleAcceleration * elapsedFrames;
                            if (mVelocity.X < -maxIdleVelocity)
                            {
                                mVelocity.X = -maxIdleVelocity;
                            }
                        }
                        else
                        {
                            mVelocity.X += idleAcceleration * elapsedFrames;
                            if (mVelocity.X > maxIdleVelocity)
                            {
                                mVelocity.X = maxIdleVelocity;
                            }
                        }
                    }
                }
                else
                {
                    // Recomputed each frame so the attack animation keeps pace with the current
                    // bombing interval, which includes mROFMultiplier and shrinks as damage grows.
                    float timestretch = adjustedBombingROF / mSprite.GetCurrentAnimation().GetDuration();
                    mSprite.SetTimeStretch(timestretch);

                    // Sweep toward the facing wall at unscaled speed, counting a pass and
                    // reversing on arrival. Velocity is not zeroed on reversal, so a worm moving
                    // at -1.0 takes 40 frames at 0.025 per frame to come to rest against the clamp
                    // before it heads back.
                    if (mFacing == THFacingDirs.Left)
                    {
                        float distanceFromLeftWall = mGeneralPosition.X - (roomBounds.Left + THSecurityWorm.ROOM_BOUNDS_INSET);
                        if (distanceFromLeftWall <= 0)
                        {
                            mBombPass++;
                            mFacing = THFacingDirs.Right;
                        }
                        else
                        {
                            mVelocity.X -= THSecurityWorm.IDLE_ACCELERATION * elapsedFrames;
                            if (mVelocity.X < -THSecurityWorm.MAX_IDLE_VELOCITY)
                            {
                                mVelocity.X = -THSecurityWorm.MAX_IDLE_VELOCITY;
                            }
                        }
                    }
                    else
                    {
                        float distanceFromRightWall = roomBounds.Right - THSecurityWorm.ROOM_BOUNDS_INSET - mGeneralPosition.X;
                        if (distanceFromRightWall <= 0)
                        {
                            mBombPass++;
                            mFacing = THFacingDirs.Left;
                        }
                        else
                        {
                            mVelocity.X += THSecurityWorm.IDLE_ACCELERATION * elapsedFrames;
                            if (mVelocity.X > THSecurityWorm.MAX_IDLE_VELOCITY)
                            {
                                mVelocity.X = THSecurityWorm.MAX_IDLE_VELOCITY;
                            }
                        }
                    }

                    // When bombing starts at one wall, pass 1 lands on the far wall and pass 2
                    // back at the start, which ends the bombing phase.
                    if (mBombPass >= THSecurityWorm.BOMB_PASSES)
                    {
                        this.SwitchToFiringState();
                    }
                }

                // The clamp limits only X to the inset lane and leaves mVelocity unchanged; Y
                // follows mVelocity.Y freely.
                mGeneralPosition = mGeneralPosition + (mVelocity * elapsedFrames);
                mGeneralPosition.X = MathHelper.Clamp(mGeneralPosition.X, roomBounds.X + THSecurityWorm.ROOM_BOUNDS_INSET, roomBounds.Right - THSecurityWorm.ROOM_BOUNDS_INSET);
                mElapsedFrames = mElapsedFrames + elapsedFrames;

                //Calc wave motion
                mPosition = mGeneralPosition + DalviLinObject.ComputeWaveMotion(mElapsedFrames, 0.0f, THSecurityWorm.WAVE_PER_BEAT_X, THSecurityWorm.WAVE_PER_BEAT_Y,
                                                                              WAVE_AMPLITUDE_X, WAVE_AMPLITUDE_Y);

                //Final flip
                if (mFacing == THFacingDirs.Left)
                {
                    // Unflipped art faces left, so facing right mirrors it.
                    mSprite.SetFlip(SpriteEffects.None);
                }
                else
                {
                    mSprite.SetFlip(SpriteEffects.FlipHorizontally);
                }

                //Fire weapons
                mROFCounter = mROFCounter + elapsedFrames;
                // The counter advances in both phases, and each loop fires one volley per full
                // interval, so a long frame can fire several. Example: with an interval of 37.5
                // and a counter of 80, two volleys fire and 5 is left over.
                if (mState == THSecurityWormState.FIRING)
                {
                    while (mROFCounter >= adjustedFiringROF)
                    {
                        mROFCounter = mROFCounter - adjustedFiringROF;
                        if (mDeadReckoning)
                        {
                            //Fire Aux weapons in the direction of the player
                            Vector2 gunPosition = mSprite.GetAttachmentPoint("Aux2");
                            // All three aux muzzles share the angle from the Aux2 point to the
                            // hero, so the shots leave side by side on one heading instead of in a
                            // fan.
                            Vector2 direction = DalviLin.GetGameplay().GetHero().GetPosition() - gunPosition;
                            direction.Normalize();
                            float centerAngle = THUtil.GetAngleFromVector(direction);

                            mAuxWeapon.Fire(this, "Aux3", mAllegiance, centerAngle);
                            mAuxWeapon.Fire(this, "Aux2", mAllegiance, centerAngle);
                            mAuxWeapon.Fire(this, "Aux1", mAllegiance, centerAngle);
                        }
                        else if (mFacing == THFacingDirs.Right)
                        {
                            // The fan points +60, 0 and -60 degrees to the right; the left-facing
                            // fan mirrors it about the vertical at 120, 180 and 240 degrees.
                            mAuxWeapon.Fire(this, "Aux3", mAllegiance, MathHelper.ToRadians(THSecurityWorm.AUX_FIRE_SPREAD));
                            mAuxWeapon.Fire(this, "Aux2", mAllegiance, MathHelper.ToRadians(0));
                            mAuxWeapon.Fire(this, "Aux1", mAllegiance, MathHelper.ToRadians(-THSecurityWorm.AUX_FIRE_SPREAD));
                        }
                        else if (mFacing == THFacingDirs.Left)
                        {
                            mAuxWeapon.Fire(this, "Aux3", mAllegiance, MathHelper.ToRadians(180.0f - THSecurityWorm.AUX_FIRE_SPREAD));
                            mAuxWeapon.Fire(this, "Aux2", mAllegiance, MathHelper.ToRadians(180));
                            mAuxWeapon.Fire(this, "Aux1", mAllegiance, MathHelper.ToRadians(180.0f + THSecurityWorm.AUX_FIRE_SPREAD));
                        }
                    }
                }
                else if(mState == THSecurityWormState.BOMBING)
                {
                    // Same carry-over loop at the bombing interval: each bomb leaves Muzzle0 at 30
                    // degrees when facing right, or at its mirror of 150 degrees when facing left.
                    while (mROFCounter >= adjustedBombingROF)
                    {
                        mROFCounter = mROFCounter - adjustedBombingROF;

                        //Bomb Muzzle0
                        if (mFacing == THFacingDirs.Right)
                        {
                            mBombWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(30));
                        }
                        else if (mFacing == THFacingDirs.Left)
                        {
                            mBombWeapon.Fire(this, "Muzzle0", mAllegiance, MathHelper.ToRadians(150));
                        }
                    }
                }
            }

            base.UpdateInternal(elapsedFrames);
        }

        #region Rendering

        public override void BeginDeath()
        {
            base.BeginDeath();
        }

        /// <summary>
        /// Records a speedrun checkpoint under the NPC data name after the base death handling.
        /// </summary>
        public override void Die()
        {
            base.Die();
            DalviLin.mGame.GetCurrentSave().AddSpeedrunCheckpoint(this.mNPCData.mName);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // Nothing is drawn once the worm is dead or its sprite is hidden.
            if (mIsAlive && mSprite.GetVisible())
            {
                float beatCount = DalviLin.mGame.mAudio.GetNonSyncedBeatCount();
                Vector4 pulseColor;
                // The tint changes each beat over a four-beat cycle: red, dark red, red, white.
                float phaseCounter = beatCount % 4.0f;
                if (phaseCounter < 1)
                {
                    pulseColor = Color.Red.ToVector4();
                }
                else if (phaseCounter < 2)
                {
                    pulseColor = Color.DarkRed.ToVector4();
                }
                else if (phaseCounter < 3)
                {
                    pulseColor = Color.Red.ToVector4();
                }
                else
                {
                    pulseColor = Color.White.ToVector4();
                }

                // sin(x + π/2) equals cos(x), so the pulse peaks at beat 0. Scaling by 1.5 before
                // the clamp holds the alpha at its extremes for part of each cycle: a cosine of
                // 0.8 becomes 1.2, clamps to 1 and maps to full alpha.
                float pulseAlpha = (float)Math.Sin(beatCount * (float)Math.PI * mNPCData.mPulseRate + (float)Math.PI / 2.0f);
                pulseAlpha *= 1.5f;
                pulseAlpha = MathHelper.Clamp(pulseAlpha, -1.0f, 1.0f);
                pulseAlpha = (pulseAlpha + 1.0f) * 0.5f;

                //And then animate
                pulseColor = pulseColor * pulseAlpha;

                // Fraction of hit points lost, clamped to 0..1, sent to the shader together with
                // the static amount.
                float damageAmount = 1.0f - (float)mHitPoints / (float)mMaxHitPoints;
                damageAmount = MathHelper.Clamp(damageAmount, 0.0f, 1.0f);

                // Static from the damage flash: 20 flash frames give 0.75.
                float pixelStatic = (mDamageFlashFrames * 0.75f) / 20.0f;
                if (this.IsDying())
                {
                    // While dying, static follows 0.75 times (1 - mDeathTicks / mDeathDuration)
                    // squared: 0 when the ticks equal the duration and 0.75 when they reach zero,
                    // and the larger of this and the flash static is used. The > 0 check avoids
                    // dividing by zero.
                    if (mNPCData.mDeathDuration > 0)
                    {
                        float pixelStaticAmount = 1.0f - (mDeathTicks / mNPCData.mDeathDuration);
                        pixelStaticAmount = (float)Math.Pow(pixelStaticAmount, 2.0f);
                        pixelStatic = MathHelper.Max(pixelStatic, pixelStaticAmount * 0.75f);
                    }
                }

                // The damage technique is used during a hit flash and throughout dying; otherwise
                // the default one is used.
                if (mDamageFlashFrames > 0 || IsDying())
                {
                    effect.CurrentTechnique = effect.Techniques["DamageTechnique"];
                }
                else
                {
                    effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
                }
                THGraphics.SetEffectParameter(effect, "Static_Heat_Glitch_W", new Vector4(pixelStatic, damageAmount, 0, 0));
                THGraphics.SetEffectParameter(effect, "PulseColor", pulseColor);

                // One deferred batch with non-premultiplied blending, point-wrap sampling and no
                // culling; the sprite is drawn once for each pass of the chosen technique.
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointWrap, DepthStencilState.None, RasterizerState.CullNone, effect);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    mSprite.Draw(spriteBatch);
                    pass.Apply();
                }
                spriteBatch.End();
            }
        }

        #endregion
    }
}
