/*
 * Implements a thrown weapon that the player steers remotely after throwing it. When fired, the
 * camera follows the projectile and the hero's input is paused. In the DEPARTING state, the
 * projectile moves at a fixed speed along the directional input for a computed number of frames,
 * then slows down. Hitting a tile, a character it does not kill, or the room edge, or running out
 * of speed, switches it to RETURNING. In that state it homes on the thrower's "Weapon" attachment
 * point and dies when close. Pressing cancel turns on a turbo return that the player can steer.
 * The weapon owns the light sprite and sounds the projectile uses. OnCatch restores the camera and
 * input, and only one projectile can be out at a time.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace WelveRex
{
    class THAnGishruProjectile : THGishruProjectile
    {
        private const float       REMOTE_CONTROL_SPEED      = 2.0f;     //Movement speed when controlled by player.
        private const float AN_GISHRU_THROW_DISTANCE = 768.0f;
        private THAnGishru mAnGishru = null;
        private THSprite mLightRadiusSprite = null;
        private Vector2 mLastDirection = Vector2.UnitX;
        public THAnGishruProjectile(THWeapon weapon) : base(weapon)
        {
            mAnGishru = (THAnGishru)weapon;

            float playerSpeed = REMOTE_CONTROL_SPEED;

            // Plans when slowing starts. With speed 2: acceleration distance = 4 / 0.2 = 20,
            // remaining = 768 - 20 = 748, giving 748 / 2 = 374 frames at full speed before
            // braking.
            float accelerationDistance = (playerSpeed * playerSpeed) / 0.2f;
            float remainingDistance = AN_GISHRU_THROW_DISTANCE - accelerationDistance;
            mNonAcceleratingFrames = remainingDistance / playerSpeed;

            mLightRadiusSprite = mAnGishru.GetLightRadiusSprite();
        }
        public override void Fire(THCharacter character, THAllegiance allegiance, Vector2 position, float angle)
        {
            base.Fire(character, allegiance, position, angle);

            mRubberBandSpeed = REMOTE_CONTROL_SPEED;

            DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(15.0f); //Slow down camera.
            DalviLin.GetGameplay().GetCamera().Follow(mSprite);
            DalviLin.GetGameplay().GetIndra().SetInputPaused(true);   //Don't let Indra get in the way

            // Seeds the steering direction from the throw angle, so the projectile keeps going
            // that way until the stick is moved.
            mLastDirection = THUtil.GetVectorFromAngle(angle);

            mLightRadiusSprite.SetPosition(mPosition);
        }
        public override void Update(float elapsedFrames)
        {
            // A destroyed projectile does nothing, including no sprite, light or sound updates.
            if(IsDestroyed())
            {
                return;
            }

            THHero mHero = (THHero)mCharacter;
            
            uint damageTypeMask = mWeapon.GetDamageTypeMask();

            bool collided = false;
            THCollisionResults collision = new THCollisionResults(mPosition, mVelocity, elapsedFrames);
            THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
            bool enableRiseHeight = !mRenderedOnce; //Enable initial rise height if this is our first frame.
            THDamageResult totalDamageResult = THDamageResult.NONE;
            bool playedImpactSound = false;

            THWeaponData weaponData = mWeapon.mWeaponData;
            THInputActions action = mWeapon.GetAction();
            THInput input = DalviLin.mGame.mInput;
            // Cancel can be pressed in either state. The resulting turbo flag changes only the
            // returning movement, the trail and the sounds below.
            if(input.CancelDepressed())
            {
                BeginTurbo();
            }
            switch(mState)
            {
                case THGishruState.DEPARTING:
                    // After the full-speed frames run out, speed drops by
                    // BASE_RUBBER_BAND_ACCELERATION per frame. Once it goes below zero, the
                    // projectile stops and starts returning, and the break skips this frame's
                    // movement.
                    mNonAcceleratingFrameCount += elapsedFrames;
                    if(mNonAcceleratingFrameCount >= mNonAcceleratingFrames)
                    {
                        float mAcceleration = BASE_RUBBER_BAND_ACCELERATION;
                        mRubberBandSpeed -= mAcceleration * elapsedFrames;

                        if(mRubberBandSpeed < 0.0f)
                        {
                            mRubberBandSpeed = 0.0f;
                            mVelocity = Vector2.Zero;
                            mState = THGishruState.RETURNING;
                            break;
                        }
                    }
                    Vector2 remoteDirection;
                    float remoteAmount;
                    // Stick magnitude does not affect speed; it only picks the direction. With no
                    // input, the last direction is reused, so letting go of the stick keeps the
                    // projectile flying straight.
                    input.GetCombinedDirectionalAmount(out remoteDirection, out remoteAmount);

                    if(remoteAmount > 0.0f)
                    {
                        mLastDirection = remoteDirection;
                    }
                    else
                    {
                        remoteDirection = mLastDirection;
                    }

                    mVelocity = remoteDirection * mRubberBandSpeed;

                    bool bodyOffMap = false;
                    // Any tile collision ends the outbound trip. Tiles that are neither handled as
                    // NPCs nor damageable by this weapon's mask are flagged HIT_PLAIN_TILE for the
                    // impact sound.
                    collided = THPhysics.ComputeMovingPointCollision(mPosition, mVelocity, elapsedFrames, tileMapGroup, enableRiseHeight, true, false, damageTypeMask, out collision, true);

                    if(collided)
                    {
                        if (!tileMapGroup.GetHandlesDamageAsNPC(collision.mTileIndex) && !tileMapGroup.GetDamageableBy(collision.mTileIndex, damageTypeMask))
                        {
                            totalDamageResult |= THDamageResult.HIT_PLAIN_TILE; //We collided with an unshootable wall!
                        }

                        bodyOffMap = true;
                    }

                    // Takes the collision result's position even when nothing was hit, which makes
                    // it the normal movement step.
                    mPosition = collision.mNewPosition;
                    mSprite.SetPosition(mPosition);

                    THCollisionResults damageCollision = default(THCollisionResults);
                    // If the hit does not kill, the projectile snaps to the contact point and
                    // turns back. A hit that returns DIED lets it keep flying on through the
                    // character.
                    THDamageResult damageResult = mWeapon.ComputeCharacterCollisionAndDamage(mCharacter, mAllegiance, mSprite.GetWorldHitBounds(), ref damageCollision);

                    if (damageResult != THDamageResult.NONE)
                    {
                        totalDamageResult |= damageResult;

                        // Uses the character collision for the impact sound, so the sound plays at
                        // the character contact and receives the hit character.
                        collision = damageCollision;

                        if (damageResult != THDamageResult.DIED) // Our weapon hit a character.
                        {
                            mPosition = damageCollision.mCollisionPos;
                            mSprite.SetPosition(mPosition);
                            collided = true;
                            bodyOffMap = true;
                            
                        }
                    }

                    if(collided) //Play a sound...
                    {
                        // Remembers whether a sound played, so the fallback impact sound after the
                        // switch does not play a second one this frame.
                        playedImpactSound = mWeapon.PlayImpact(collision.mCollisionPos, totalDamageResult, mCharacter, collision.mCharacter);
                    }

                    if(!bodyOffMap)
                    {
                        // Leaving the current room's pixel bounds also sends the projectile back.
                        if(!DalviLin.GetGameplay().GetCurrentRoom().GetPixelBoundsF().Contains(mPosition))
                        {
                            bodyOffMap = true;
                        }
                    }

                    if(bodyOffMap)
                    {
                        mVelocity = Vector2.Zero;
                        mState = THGishruState.RETURNING;
                    }

                    break;
                case THGishruState.RETURNING:
                    {
                        // Return speed ramps up each frame by the same acceleration, capped at 6
                        // in turbo or at the weapon's projectile speed otherwise. Movement in this
                        // state does not check tiles.
                        float mBaseSpeed = 0;
                        if(mTurbo)
                        {
                            mBaseSpeed = 6f;
                        }
                        else
                        {
                            mBaseSpeed = mWeapon.GetProjectileSpeed();
                        }

                        mRubberBandSpeed += BASE_RUBBER_BAND_ACCELERATION * elapsedFrames;
                        if (mRubberBandSpeed > mBaseSpeed)
                        {
                            mRubberBandSpeed = mBaseSpeed;
                        }

                        // The target is read every frame, so the projectile tracks the thrower
                        // while they move.
                        Vector2 gishruFiringPoint = mCharacter.GetSprite().GetAttachmentPoint("Weapon");

                        Vector2 gishruFiringVector = gishruFiringPoint - mPosition;
                        float gishruFiringDistance = gishruFiringVector.Length();

                        // Being within one base-speed step counts as caught. This also keeps the
                        // division below away from a zero distance.
                        if (gishruFiringDistance <= mBaseSpeed)
                        {
                            Die();
                            break;
                        }

                        Vector2 gishruFiringDirection = gishruFiringVector / gishruFiringDistance;

                        if (mTurbo) // Mario Gravity
                        {
                            //Diminish current velocity
                            Vector2 turboVelocity = gishruFiringDirection * mRubberBandSpeed;
                            Vector2 gravityVelocity = gishruFiringDirection * 0.9f;

                            Vector2 marioButsVelocity = mVelocity + gravityVelocity * elapsedFrames;

                            Vector2 remoteDir = Vector2.Zero;
                            remoteAmount = 0.0f;

                            input.GetCombinedDirectionalAmount(out remoteDir, out remoteAmount);
                            
                            if(remoteAmount > 0.0f)
                            {
                                // dot is |cos| of the angle between the stick and the home
                                // direction, raised to 1.2. A perpendicular stick (0) keeps the
                                // stick direction, while one aligned either way (1) collapses to
                                // the home direction.
                                float dot = Math.Abs(Vector2.Dot(remoteDir, gishruFiringDirection));
                                
                                dot = (float)Math.Pow(dot, 1.2);

                                Vector2 mostlyNormalized = Vector2.Lerp(remoteDir, gishruFiringDirection, dot);
                                mostlyNormalized.Normalize();

                                float remoteSpeed = 6.0f;

                                Vector2 remoteVel = mostlyNormalized * remoteSpeed;

                                // Blends 10% of the homing velocity with 90% of a speed-6 steered
                                // velocity. Example: stick perpendicular at speed 6 gives 0.6 home
                                // plus 5.4 sideways, about 5.43 long.
                                float remoteOpposeToGishruMod = 1.0f - 0.9f;

                                Vector2 oppositeGishruVelocity = turboVelocity * remoteOpposeToGishruMod;
                                Vector2 traveledVelocity = remoteVel * 0.9f;

                                mVelocity = oppositeGishruVelocity + traveledVelocity;
                            }
                            else
                            {
                                // Without input, the projectile keeps its previous velocity plus a
                                // pull of 0.9 per frame toward the thrower, scaled by
                                // GRAVITATIONAL_PERCENT, and adds 5% of the homing velocity. The
                                // result is a curving fall back.
                                float turboMod = 1.0f - 0.95f;

                                Vector2 oppositeVelocity = turboVelocity * turboMod;

                                mVelocity = oppositeVelocity + marioButsVelocity * GRAVITATIONAL_PERCENT;
                            }

                            //Make sure our velocity is capped...

                            float vecLength = mVelocity.Length();

                            // Rescales to exactly mBaseSpeed while keeping the direction.
                            if(vecLength > mBaseSpeed)
                            {
                                mVelocity /= vecLength;
                                mVelocity *= mBaseSpeed;
                            }
                        }
                        else
                        {
                            mVelocity = gishruFiringDirection * mRubberBandSpeed;
                        }

                        // Positions advance by elapsedFrames, so frame-rate variation scales the
                        // distance covered.
                        mPosition += mVelocity * elapsedFrames;
                        mSprite.SetPosition(mPosition);
                    }
                    break;
            }

            mSprite.Update(elapsedFrames);

            mLightRadiusSprite.SetPosition(mPosition);
            mLightRadiusSprite.Update(elapsedFrames);

            // In both states, tiles inside the hit bounds are skewered and area damage is applied
            // every frame. The results are merged with any earlier hits.
            THCollidable worldHitBounds = mSprite.GetWorldHitBounds();
            totalDamageResult |= mWeapon.SkewerTilesInBounds(worldHitBounds);
            totalDamageResult |= mWeapon.ComputeAOECharacterCollisionAndDamage(mCharacter, mAllegiance, worldHitBounds);

            // Ensures one impact sound whenever anything was hit this frame and no sound played
            // during the departing-state collision.
            if (totalDamageResult != THDamageResult.NONE && !playedImpactSound)
            {
                mWeapon.PlayImpact(mPosition, totalDamageResult, mCharacter, null);
            }

            THParticleSpawner spawner = mAnGishru.GetSpawner();

            // Turbo shows the trail and moves the turbo sound with the projectile. Otherwise a
            // sound plays every 12 frames, the fire sound while departing and the woosh while
            // returning, and the trail emits nothing.
            if (mTurbo)
            {
                spawner.SetEmissionScale(1.0f);
                spawner.SetPosition(mPosition);
                spawner.SetVelocity(mVelocity);

                mAnGishru.GetTurboSound().SetPosition(mPosition);
            }
            else
            {
                mWooshFrameCount -= elapsedFrames;

                if (mWooshFrameCount <= 0.0f)
                {
                    if (mState == THGishruState.DEPARTING)
                    {
                        mWeapon.GetFireSoundEffect().Play(mPosition);
                    }
                    else
                    {
                        mAnGishru.GetGishruWoosh().Play(mPosition);
                    }


                    mWooshFrameCount = 12.0f;
                }

                spawner.SetEmissionScale(0.0f);
            }

            
        }

        /// <summary>
        /// The light sprite comes from the weapon but is positioned and updated by this projectile,
        /// so it is drawn in the lighting pass from here.
        /// </summary>
        internal override void DrawLighting(SpriteBatch spriteBatch)
        {
            if(mLightRadiusSprite != null)
            {
                mLightRadiusSprite.Draw(spriteBatch);
            }
        }
    }

    [THFactory(typeof(THAnGishru))]
    class THAnGishru : THGishru
    {
        private static Color LIGHT_COLOR = new Color(255, 255, 255);
        private const float LIGHT_RADIUS_INTENSITY = 0.5f;
        private const float LIGHT_RADIUS_SCALE = 0.25f;

        private THSoundEffect mGishruWoosh = null;
        private THSprite mLightRadiusSprite = null;

        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("AnGishru", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THAnGishru(content, weaponData, spriteData, texture);
        }

        public THAnGishru(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
        {
            mGishruWoosh = DalviLin.mGame.mAudio.CreateSoundEffect("GishruWoosh", 2);

            mLightRadiusSprite = new THSprite(content, "Content/Art/Sprites/Packed/Lights.xml");
            mLightRadiusSprite.SetScale(new Vector2(LIGHT_RADIUS_SCALE, LIGHT_RADIUS_SCALE));

            // White scaled by 0.5 halves each tint channel, giving a dimmer light at a quarter
            // scale.
            mLightRadiusSprite.SetTint(LIGHT_COLOR * LIGHT_RADIUS_INTENSITY);

            mLightRadiusSprite.PlayAnimation("LightRadius", true);
        }
        /// <summary>
        /// Returns the steered projectile type, whose constructor casts the weapon back to
        /// THAnGishru for its sprite, spawner and sounds.
        /// </summary>
        public override THProjectile CreateProjectile()
        {
            return new THAnGishruProjectile(this);
        }
        public override bool RequiresUpdate()
        {
            // Updates are needed only while mIsAnimating is set.
            return mIsAnimating;
        }

        internal THSoundEffect GetGishruWoosh()
        {
            return mGishruWoosh;
        }
        internal THSprite GetLightRadiusSprite()
        {
            return mLightRadiusSprite;
        }

        internal override void Interrupt()
        {
            base.Interrupt();
        }

        /// <summary>
        /// Undoes the projectile's Fire setup: the camera follows the hero again with smoothing 30
        /// that is gradually disabled, and the hero's input is unpaused.
        /// </summary>
        internal override void OnCatch()
        {
            base.OnCatch();

            DalviLin.GetGameplay().GetCamera().SetPositionSmoothing(30.0f);

            DalviLin.GetGameplay().GetCamera().Follow(DalviLin.GetGameplay().GetIndra().GetSprite());
            DalviLin.GetGameplay().GetCamera().SetGradualDisablePositionSmooth(true);

            DalviLin.GetGameplay().GetIndra().SetInputPaused(false);
        }

        public override bool CanFire()
        {
            // Only one projectile can be out at a time; another throw is allowed only once
            // mLastProjectile is null.
            return mLastProjectile == null;
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            base.Fire(character, muzzleName, allegiance, angle);

        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            // Reports the firing state left by the base update; this weapon adds no per-frame
            // logic of its own.
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            return mIsFiring;
        }
    }
}
