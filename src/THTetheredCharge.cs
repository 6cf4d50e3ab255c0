/*
 * Drives a melee tether whose far end is thrown out from the hero, can hang or be steered, then
 * reels back, dealing damage with its end sprite while extended. Input is handled entirely in
 * Update rather than Fire: a press throws it at once, and holding the action with the melee-charge
 * upgrade builds charge frames that scale damage, length, size and sparks on the next release.
 * Update runs a DEPARTING → SPINNING/RETURNING → DONE state machine over mLength and mEndPos. It
 * then places the laser, end sprites and particle spawner from those values. DrawBG sets
 * mRenderedOnce, which changes how the next throw tests flagged tiles.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace WelveRex
{
    /// <summary>
    /// Both registered names build this class; the weapon name then picks the outer animation and
    /// the spark spawner.
    /// </summary>
    [THFactory(typeof(THTetheredCharge))]
    class THTetheredCharge : THWeapon
    {
        /// <summary>
        /// Sprite drawn at the tether end above the outer sprite. It shares the outer sprite's
        /// position and visibility.
        /// </summary>
        public THSprite mCenterSprite;
        /// <summary>
        /// End sprite whose world hit bounds are the damage area for tiles, characters and
        /// consumable pickup.
        /// </summary>
        public THSprite mOuterSprite;
        /// <summary>
        /// Visual line from hub to end only; the constructor turns off its damage, collision and
        /// impact.
        /// </summary>
        public THLaser mLaser;

        /// <summary>
        /// Both ends are equal, so UpdateLaser always scrolls at 4 whatever the extension.
        /// </summary>
        const float LASER_START_SCROLL_RATE = 4.0f;
        const float LASER_END_SCROLL_RATE = 4.0f;

        const float MAX_SCALE = 1.0f;
        const float MIN_SCALE = 0.25f;

        /// <summary>
        /// Each size node adds 1% to the end sprite's full scale; 10 nodes give 1.1.
        /// </summary>
        const float SCALE_PER_LEVEL = 0.01f;

        /// <summary>
        /// Reference speed for spin time: at this speed the tether spins SPIN_FRAMES frames, and
        /// faster throws spin for proportionally fewer.
        /// </summary>
        const float BASE_SPEED = 4.0f;

        const float SPIN_FRAMES = 10.0f;

        const float RUBBER_BAND_ACCELERATION = 0.1f;
        const float GRAVITATIONAL_ACCELERATION = 0.3f;

        const float GRAVITATIONAL_PERCENT = 0.95f;
        const float USER_PERCENT = 0.9f;

        /// <summary>
        /// Full charge multiplies the end sprite's full scale by this.
        /// </summary>
        const float CHARGE_SCALE = 1.25f;
        /// <summary>
        /// Full charge stretches reach and detonation scale by this factor.
        /// </summary>
        const float CHARGE_LENGTH_MULTIPLIER = 1.5f;

        /// <summary>
        /// Current distance from hub to tether end. Zero means retracted, which hides everything
        /// and clears mIsFiring.
        /// </summary>
        float mLength;
        float mPitch;
        float mSpinFrames;
        /// <summary>
        /// Spin duration for the current throw, recomputed on each fire from the speed.
        /// </summary>
        float mMaxSpinFrames = SPIN_FRAMES;

        float mSpeed;
        float mSlowReturnSpeed;
        float mSteerSpeed;

        Vector2 mMuzzlePos = Vector2.Zero;
        Vector2 mEndPos = Vector2.Zero;

        /// <summary>
        /// Launch direction captured when departure ends. Steering compares stick input against its
        /// normal, so left and right keep one meaning while the end orbits.
        /// </summary>
        Vector2 mFinalAimDirection = Vector2.UnitX;
        /// <summary>
        /// Per-frame end displacement, used for the collision sweep, steering motion and spark
        /// velocity.
        /// </summary>
        Vector2 mVelocity;

        /// <summary>
        /// False until DrawBG runs with the tether out. While false, the departure sweep passes
        /// true for flagged-tile handling.
        /// </summary>
        protected bool mRenderedOnce;

        /// <summary>
        /// Set on each throw and cleared once the action is up. While set, spin continues and the
        /// return runs at half speed.
        /// </summary>
        private bool mActionHeld;

        /// <summary>
        /// Frames the action has been held toward a charge. 30 is the minimum for a charged release
        /// and 60 gives full charge.
        /// </summary>
        private float mChargeFrames = 0.0f;
        /// <summary>
        /// 0..1 charge of the current throw, from (frames − 30) / 30. Zero means an uncharged
        /// throw.
        /// </summary>
        private float mChargeLerp = 0.0f;
        /// <summary>
        /// Set on a charged release when the save has the charge-projectile upgrade. ExitDeparting
        /// consumes it, so the projectile fires at most once per throw.
        /// </summary>
        private bool mFireChargeProjectile = false;

        private float mFrameCount;

        private THWeapon mChargeProjectileWeapon = null;

        private THSoundEffect mChargeReadySound;
        private THSoundEffect mChargeSound;
        private THSoundEffect mChargeReleaseSound;

        private THParticleSpawner mSpawner;
        private THHero mHero;

        /// <summary>
        /// DEPARTING extends, SPINNING holds at full length, RETURNING shrinks, and DONE leaves the
        /// tether idle.
        /// </summary>
        private THTetheredChargeState mState = THTetheredChargeState.DONE;
        
        private enum THTetheredChargeState
        {
            DEPARTING = 0,
            SPINNING,
            RETURNING,
            DONE
        }

        /// <summary>
        /// Both names share one creation delegate; the name stored in the weapon data is what later
        /// differs.
        /// </summary>
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("TetheredCharge", new THWeaponCreationDelegate(Create));
            THWeaponFactory.AddDelegate("TetheredCharge2", new THWeaponCreationDelegate(Create));
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData,
            THSpriteData spriteData, Texture2D texture)
        {
            return new THTetheredCharge(content, weaponData, spriteData, texture);
        }

        /// <summary>
        /// Loads the laser texture and builds sprites and spawner. Speeds are computed here and
        /// again on every throw, so save stat changes take effect at the next fire.
        /// </summary>
        public THTetheredCharge(ContentManager content, THWeaponData weaponData,
			THSpriteData spriteData, Texture2D texture) :
			base(content, weaponData, spriteData, texture)
        {
            Texture2D texture2 = content.Load<Texture2D>("Art/Textures/Effects/" + GetLaserTexture());

            mLaser = new THLaser(this, content, texture2, 2.0f, mSpriteData, mSpriteTexture, null);
            mLaser.SetVisible(false);
            mLaser.ShowImpact(false);
            mLaser.ToggleDamage(false);
            mLaser.EnableCollision(false);
            mLaser.SetRenderType(THRenderType.Alpha);

            mCenterSprite = new THSprite(mSpriteData, mSpriteTexture);
            mCenterSprite.PlayAnimation("TetheredChargeCenter", true);
            // The data tint is divided by 255, so the data holds colour channels on a 0..255
            // scale.
            mCenterSprite.SetTint(weaponData.mProjectileTint / 255.0f);
            mCenterSprite.SetVisible(false);

            mOuterSprite = new THSprite(mSpriteData, mSpriteTexture);
            mOuterSprite.PlayAnimation(weaponData.mName + "Outer", true);
            mOuterSprite.SetTint(weaponData.mProjectileTint / 255.0f);
            mOuterSprite.SetVisible(false);

            // Starting scale only; Update overwrites it every frame the tether is out.
            mOuterSprite.SetScale(new Vector2(0.5f, 0.5f));

            mSpeed = GetSpeed();

            // Return speed while the action is still held is half the throw speed, e.g. 3 when
            // mSpeed is 6.
            mSlowReturnSpeed = mSpeed * 0.5f;
            mSteerSpeed = mSpeed * 0.75f;

            string spawnerName;
            if (mWeaponData.mName == "TetheredCharge")
            {
                spawnerName = "TetheredChargeSparks";
            }
            else
            {
                spawnerName = "TetheredChargeSparks2";
            }

            THParticleManager particleManager = DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            mSpawner = particleManager.AllocateSpawner(DalviLin.GetGameplay().GetContent(), particleManager.GetSpawnerData(spawnerName),
                DalviLin.mGame.GetSpriteEffect());

            // Sparks stay off until Update feeds mChargeLerp into the emission scale, so only
            // charged throws emit.
            mSpawner.SetEmissionScale(0.0f);

        }

        /// <summary>
        /// Resolves the optional charge projectile weapon by name and creates the charge sounds. It
        /// must run before Update, which uses the sounds unconditionally once the charge upgrade is
        /// owned.
        /// </summary>
        internal override void Init()
        {
            base.Init();

            if (!string.IsNullOrEmpty(mWeaponData.mChargeProjectile))
            {
                mChargeProjectileWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon(mWeaponData.mChargeProjectile);
            }

            mChargeSound = DalviLin.mGame.mAudio.CreateSoundEffect("WeaponCharge", 1);
            // Looped and paused: Update starts it when charge crosses 30 frames and stops it on
            // release or reset.
            mChargeSound.SetLooped(true);
            mChargeSound.Pause();

            mChargeReadySound = DalviLin.mGame.mAudio.CreateSoundEffect("ZipTurboReady", 1);
            mChargeReleaseSound = DalviLin.mGame.mAudio.CreateSoundEffect("ChargeRelease", 1);
        }

        public override void Shutdown()
        {
            mLaser.Shutdown();
            base.Shutdown();
        }

        /// <summary>
        /// Intentionally empty: throws start from input read in Update, not from the generic fire
        /// path.
        /// </summary>
        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
        }

        /// <summary>
        /// Keeps updating after unequip while the tether is still out, so it can finish retracting.
        /// </summary>
        public override bool RequiresUpdate()
        {
            return IsEquipped() || mLength > 0.0f;
        }

        internal override bool CanLetOtherItemsFire()
        {
            // Holding a charge blocks other items from firing.
            return base.CanLetOtherItemsFire() && mChargeFrames == 0.0f;
        }

        /// <summary>
        /// Clears charge state so a later equip starts from zero, and zeroes the drone's charge
        /// display.
        /// </summary>
        public override void Unequip()
        {
            base.Unequip();
            if (mChargeSound != null)
            {
                mChargeSound.Stop();
            }

            mChargeFrames = 0.0f;
            DalviLin.GetGameplay().GetDrone().SetWeaponChargeFrames(0.0f);
            mFireChargeProjectile = false;
        }

        /// <summary>
        /// Resets only the drone's charge display; mChargeFrames itself is left as it was.
        /// </summary>
        internal override void Interrupt()
        {
            base.Interrupt();
            DalviLin.GetGameplay().GetDrone().SetWeaponChargeFrames(0.0f);
        }

        internal override void OnBreachEnter()
        {
            mCenterSprite.PlayAnimation("TetheredChargeCenterBreach", true);
            mOuterSprite.PlayAnimation(mWeaponData.mName + "OuterBreach", true);
            base.OnBreachEnter();
        }

        internal override void OnBreachExit()
        {
            mCenterSprite.PlayAnimation("TetheredChargeCenter", true);
            mOuterSprite.PlayAnimation(mWeaponData.mName + "Outer", true);
            base.OnBreachExit();
        }

        /// <summary>
        /// Records the launch direction only when still departing; the full-length path sets
        /// mFinalAimDirection before changing state. If a charge projectile is pending, fires it
        /// from the tether end along the direction and mirrors its sprite when pointing left.
        /// </summary>
        private void ExitDeparting(Vector2 direction)
        {
            if (mState == THTetheredChargeState.DEPARTING)
            {
                mFinalAimDirection = direction;
            }

            if (mChargeProjectileWeapon != null && mFireChargeProjectile)
            {
                float angle = THUtil.GetAngleFromVector(direction);
                mChargeProjectileWeapon.Fire(mHero, mEndPos, null, mHero.GetAllegiance(), angle);
                THProjectile projectile = mChargeProjectileWeapon.GetLastProjectile();
                if (projectile != null)
                {
                    if (direction.X < 0.0f)
                    {
                        projectile.GetSprite().SetFlip(SpriteEffects.FlipHorizontally);
                    }
                    else
                    {
                        projectile.GetSprite().SetFlip(SpriteEffects.None);
                    }
                }
            }

            mFireChargeProjectile = false;
        }

        internal override float GetDamageKnockbackSpeed()
        {
            // While reeling back, hits apply no knockback.
            if (mState != THTetheredChargeState.RETURNING)
            {
                return base.GetDamageKnockbackSpeed();
            }
            else
            {
                return 0.0f;
            }
        }

        private float GetSpeed()
        {
            // Base projectile speed times the cheat multiplier, plus melee speed stat times the
            // per-level gain.
            return (mWeaponData.mProjectileSpeed *
                DalviLin.mGame.GetCurrentSave().GetCheatValues().mPCProjectileSpeed +
                DalviLin.mGame.GetCurrentSave().GetDroneEffectiveMeleeSpeed() *
                mWeaponData.mProjectileSpeedPerLevel);
        }

        /// <summary>
        /// Damage is base plus melee power times per-level gain, times the global multiplier.
        /// Charge scales it up to 2x and the result is truncated, e.g. 10 at chargeLerp 0.5 gives
        /// 15.
        /// </summary>
        internal override int GetDamage()
        {
            float damage = (mWeaponData.mDamage +
                DalviLin.mGame.GetCurrentSave().GetDroneEffectiveMeleePower() *
                mWeaponData.mDamagePerLevel) * DalviLin.mGame.GetPCDamageMultiplier();

            if (mChargeLerp > 0.0f)
            {
                return (int)(damage * MathHelper.Lerp(1.0f, 2.0f, mChargeLerp));
            }
            else
            {
                return (int)damage;
            }
        }

        public override Vector2 GetDetonationScale()
        {
            float scale = MathHelper.Lerp(1.0f, CHARGE_LENGTH_MULTIPLIER, mChargeLerp);
            return base.GetDetonationScale() * scale;
        }

        /// <summary>
        /// Reach scales from 1x to 1.5x with charge, e.g. base 80 at chargeLerp 0.5 gives 100.
        /// </summary>
        public override float GetLength()
        {
            float length = base.GetLength();
            float chargedLength = length * CHARGE_LENGTH_MULTIPLIER;
            return MathHelper.Lerp(length, chargedLength, mChargeLerp);
        }

        /// <summary>
        /// Per-frame driver. It reads input for charge and throws, advances the state machine, and
        /// applies steering once departure ends. It then positions and scales the visuals, applies
        /// area damage, and returns whether the tether is still out.
        /// </summary>
        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity,
            float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            mHero = character as THHero;

            Vector2 dir = THUtil.GetVectorFromAngle(smoothedAngle);
            THDamageResult damageResult = THDamageResult.NONE;
            bool playedImpact = false;

            // The hub is the hero's collision centre, not the supplied smoothed position.
            smoothedPosition = mHero.GetWorldCollisionBounds().mCenter;

            if (DalviLin.GetGameplay().IsBreach())
            {
                // In breach the hub snaps down to the camera pixel grid: clamp 2 turns (13.7, 5.2)
                // into (12, 4).
                float pixelClamp = DalviLin.GetGameplay().GetCamera().GetPixelClamp();
                smoothedPosition /= pixelClamp;
                smoothedPosition = new Vector2((int)smoothedPosition.X, (int)smoothedPosition.Y) * pixelClamp;
            }

            // Snapshot used to detect the frames where charge first crosses 30 and 60.
            float previousChargeFrames = mChargeFrames;

            // The charge projectile weapon gets its own update here so projectiles it has fired
            // keep moving.
            if (mChargeProjectileWeapon != null)
            {
                mChargeProjectileWeapon.Update(elapsedFrames, canFire, character, position, smoothedPosition,
                    velocity, angle, smoothedAngle, flip);
            }

            // Pausing the hero outside a room transition throws away any charge.
            if (mHero.GetPaused() && !DalviLin.GetGameplay().GetIsInAnyRoomTransition())
            {
                mChargeFrames = 0.0f;
                mChargeLerp = 0.0f;
            }
           
            bool fire = false;

            if (mEquipped && canFire)
            {
                if (mHero.GetSaveData().GetHasDroneMeleeCharge())
                {
                    // A charged release only fires while no throw is out, so it waits for the
                    // previous tether to retract fully. Examples: 45 held frames give chargeLerp
                    // 0.5, and 90 frames clamp to 1.
                    if (!mIsFiring && mChargeFrames >= 30.0f &&
                        mHero.GetInput().ActionReleased(mAction) && mHero.CanFire(this))
                    {
                        mChargeLerp = (mChargeFrames - 30.0f) / 30.0f;
                        mChargeLerp = MathHelper.Clamp(mChargeLerp, 0.0f, 1.0f);

                        fire = true;
                        mChargeFrames = 0.0f;
                        mHero.SetWeaponChargeFrames(0.0f);
                        mFireChargeProjectile = mHero.GetSaveData().GetHasDroneChargeProjectile();

                        mChargeSound.Stop();
                        mChargeReleaseSound.Play(character.GetSprite().GetAttachmentPoint("Weapon"));
                    }
                    else if (mHero.GetInput().ActionDown(mAction))
                    {
                        mChargeFrames += elapsedFrames;
                        mHero.SetWeaponChargeFrames(mChargeFrames);
                    }
                    else
                    {
                        mChargeFrames = 0.0f;
                        mHero.SetWeaponChargeFrames(0.0f);
                    }

                    if (mChargeFrames >= 30.0f)
                    {
                        if (previousChargeFrames < 30.0f)
                        {
                            mChargeSound.Play(character.GetPosition());
                            mChargeSound.Resume();
                        }
                        else
                        {
                            mChargeSound.SetPosition(character.GetPosition());
                        }

                        if (previousChargeFrames < 60.0f && mChargeFrames >= 60.0f)
                        {
                            mChargeReadySound.Play();
                        }
                    }
                    else if (mChargeFrames == 0.0f && previousChargeFrames >= 30.0f)
                    {
                        mChargeSound.Stop();
                    }
                }

                // A fresh press throws uncharged. This runs after the charge block, so if both set
                // fire in one frame, the zero charge wins.
                if (!mIsFiring && mHero.mInput.ActionDepressed(mAction))
                {
                    fire = true;
                    mChargeLerp = 0.0f;
                    mChargeFrames = 0.0f;
                }
            }

            if (fire)
            {
                mIsFiring = true;
                mFrameCount = 0;
                mEndPos = position;
                mState = THTetheredChargeState.DEPARTING;
                mActionHeld = true;
                mRenderedOnce = false;
                mFireSoundEffect.Play(position);

                mSpeed = GetSpeed();

                mSlowReturnSpeed = mSpeed * 0.5f;
                mSteerSpeed = mSpeed * 0.75f;

                // Spin time is SPIN_FRAMES × BASE_SPEED / mSpeed: speed 8 gives 5 frames, speed 4
                // gives 10.
                float frames = mSpeed / BASE_SPEED;
                mMaxSpinFrames = SPIN_FRAMES / frames;
                mVelocity = dir * mSpeed;
            }

            mMuzzlePos = position;

            if (mActionHeld && mHero.mInput.ActionUp(mAction))
            {
                mActionHeld = false;
            }

            Vector2 oldEndPos = mEndPos;
            // Direction from hub to the current end, used for steering when not departing.
            Vector2 aimDirection = -Vector2.Normalize(smoothedPosition - mEndPos);
            float maxLength = GetLength();

            switch (mState)
            {
                case THTetheredChargeState.DEPARTING:
                    {
                        // Extension grows by speed per frame and is capped at reach; the end
                        // follows the current aim angle.
                        mLength += elapsedFrames * mSpeed;
                        mLength = MathHelper.Clamp(mLength, 0.0f, maxLength);
                        mEndPos = smoothedPosition + dir * mLength;
                        aimDirection = Vector2.Normalize(mEndPos - smoothedPosition);

                        if (mLength == maxLength)
                        {
                            mFinalAimDirection = aimDirection;
                            // A pending charge projectile skips the spin and sends the tether
                            // straight back after launching it.
                            if (mFireChargeProjectile)
                            {
                                mState = THTetheredChargeState.RETURNING;
                            }
                            else
                            {
                                mState = THTetheredChargeState.SPINNING;
                            }

                            ExitDeparting(aimDirection);
                            mSpinFrames = 0.0f;
                        }

                        // Letting go cuts an uncharged throw short; charged throws always travel
                        // full length unless they hit something.
                        if (!mActionHeld && mChargeLerp == 0.0f)
                        {
                            ExitDeparting(aimDirection);
                            mState = THTetheredChargeState.RETURNING;
                        }

                        // Velocity is derived from actual end movement. A zero-frame update keeps
                        // the previous value.
                        if (elapsedFrames > 0.0f)
                        {
                            Vector2 finalVelocity = mEndPos - oldEndPos;
                            mVelocity = finalVelocity / elapsedFrames;
                        }

                        THTileMapGroup tileMapGroup = DalviLin.GetGameplay().GetCurrentTileMapGroup();
                        uint damageType = GetDamageTypeMask();
                        bool hit = false;
                        THCollisionResults result = new THCollisionResults(oldEndPos, mVelocity, elapsedFrames, THCollisionDirs.None);
                        // Until the first draw with the tether out, the sweep passes true for
                        // flagged-tile handling.
                        bool useFlaggedTiles = !mRenderedOnce;
                        hit = THPhysics.ComputeMovingPointCollision(oldEndPos, mVelocity, elapsedFrames, tileMapGroup,
                            useFlaggedTiles, true, false, damageType, out result, true);

                        if (hit)
                        {
                            // Only tiles that neither take this damage type nor act as NPCs count
                            // as a plain hit.
                            if (!tileMapGroup.GetHandlesDamageAsNPC(result.mTileIndex) && !tileMapGroup.GetDamageableBy(result.mTileIndex, damageType))
                            {
                                damageResult |= THDamageResult.HIT_PLAIN_TILE;
                            }

                            mEndPos = result.mNewPosition;
                            mLength = (result.mNewPosition - smoothedPosition).Length();
                        }

                        mOuterSprite.SetPosition(mEndPos);

                        THCollisionResults characterResult = default(THCollisionResults);
                        THDamageResult characterDamage = ComputeCharacterCollisionAndDamage(character, character.GetAllegiance(),
                            mOuterSprite.GetWorldHitBounds(), ref characterResult);
                        if (characterDamage != THDamageResult.NONE)
                        {
                            damageResult |= characterDamage;
                            result = characterResult;
                            Vector2 _hitPos = characterResult.mCollisionPos - smoothedPosition;
                            float charLength = _hitPos.Length();
                            // Character contact only shortens the tether, never lengthens it.
                            if (charLength < mLength)
                            {
                                mLength = charLength;
                                mEndPos = smoothedPosition + dir * mLength;
                            }
                            hit = true;
                        }

                        // Any tile or character hit ends departure at the contact point and starts
                        // the return.
                        if (hit)
                        {
                            aimDirection = Vector2.Normalize(mEndPos - smoothedPosition);

                            if (damageResult != THDamageResult.NONE)
                            {
                                playedImpact = PlayImpact(result.mCollisionPos, damageResult, character, result.mCharacter);
                            }

                            ExitDeparting(aimDirection);
                            mState = THTetheredChargeState.RETURNING;
                        }
                        break;
                    }

                case THTetheredChargeState.SPINNING:
                    mSpinFrames += elapsedFrames;

                    // Spin ends when its time runs out or the action is released.
                    if (mSpinFrames >= mMaxSpinFrames || !mActionHeld)
                    {
                        mState = THTetheredChargeState.RETURNING;
                    }
                    break;

                case THTetheredChargeState.RETURNING:
                    {
                        float speed;

                        if (mActionHeld)
                        {
                            speed = mSlowReturnSpeed;
                        }
                        else
                        {
                            speed  = mSpeed;
                        }

                        // Example: mSpeed 6 gives 3 per frame while held and 6 once released.
                        mLength -= elapsedFrames * speed;

                        if (mLength <= 0.0f)
                        {
                            mLength = 0.0f;
                            mState = THTetheredChargeState.DONE;
                        }
                        break;
                    }
            }

            if (mLength > 0)
            {
                mFrameCount += elapsedFrames;

                // Outside departure the end either follows the hub's aim at the current length or
                // is steered. Either way it is re-projected onto a circle of radius mLength around
                // the hub.
                if (mState != THTetheredChargeState.DEPARTING)
                {
                    Vector2 tgtEndPos = smoothedPosition + dir * mLength;

                    Vector2 dirInput;
                    float dirPower;
                    mHero.GetInput().GetCombinedDirectionalAmount(out dirInput, out dirPower);

                    bool newDirection = false;
                    Vector2 newDir = Vector2.Zero;
                    float turnDot = 0.0f;

                    if (dirPower > 0.0f)
                    {
                        // Input is compared against the launch direction's normal, with a ±0.1
                        // dead zone. The push is applied along the matching normal of the current
                        // direction, so the end orbits the hub.
                        Vector2 compareNormal = THUtil.GetLeftHandNormal(mFinalAimDirection);
                        turnDot = Vector2.Dot(dirInput, compareNormal);

                        if (turnDot > 0.1f)
                        {
                            newDir = THUtil.GetLeftHandNormal(aimDirection);
                            newDirection = true;
                        }
                        else if (turnDot < -0.1f)
                        {
                            newDir = THUtil.GetRightHandNormal(aimDirection);
                            newDirection = true;
                        }
                    }

                    if (newDirection)
                    {
                        // Steering step scales with stick power, how squarely the stick lies along
                        // the normal, and 0.75 × throw speed.
                        mVelocity = newDir * dirPower * Math.Abs(turnDot) * mSteerSpeed;
                        mEndPos += mVelocity * elapsedFrames;
                    }
                    else
                    {
                        mEndPos = tgtEndPos;
                    }

                    Vector2 dstToEndPos = mEndPos - smoothedPosition;
                    dstToEndPos.Normalize();
                    dstToEndPos *= mLength;

                    Vector2 newEndPos = smoothedPosition + dstToEndPos;
                    mEndPos = newEndPos;

                    mOuterSprite.SetPosition(mEndPos);
                }

                float percent = mLength / maxLength;

                mLaser.SetVisible(true);
                mCenterSprite.SetVisible(true);
                mOuterSprite.SetVisible(true);

                float startScale = 1.0f + DalviLin.mGame.GetCurrentSave().GetNumSizeNodes() * SCALE_PER_LEVEL;
                startScale = MathHelper.Lerp(startScale, startScale * CHARGE_SCALE, mChargeLerp);
                // The end sprite reaches full size at half extension. Example: 10 size nodes and
                // full charge give 1.375; at 25% extension, scalePercent is 0.5 and scale is 0.25
                // + 0.5 × 1.125 = 0.8125.
                float scalePercent = MathHelper.Clamp(percent * 2.0f, 0.0f, 1.0f);
                float scale = MathHelper.Lerp(MIN_SCALE, startScale, scalePercent);

                mOuterSprite.SetScale(new Vector2(scale, scale));

                if (DalviLin.GetGameplay().IsBreach())
                {
                    mLaser.SetWidth(2.0f);
                }
                else
                {
                    mLaser.SetWidth(1.0f);
                }

                UpdateLaser(elapsedFrames, smoothedPosition, smoothedAngle, character);

                mCenterSprite.Update(elapsedFrames);
                mCenterSprite.SetPosition(mEndPos);
                mOuterSprite.Update(elapsedFrames);
                mOuterSprite.SetPosition(mEndPos);
                flip = character.GetSprite().GetFlip();
                mOuterSprite.SetFlip(flip);

                if (DalviLin.GetGameplay().IsBreach())
                {
                    // Mirrored odd-width frames in breach are drawn 2 units right. The hit bounds
                    // read below include this shift.
                    if (flip == SpriteEffects.FlipHorizontally && mOuterSprite.GetCurrentFrame().mWidth % 2.0f != 0.0f)
                    {
                        Vector2 adjustedEndPos = mEndPos;
                        adjustedEndPos.X += 2.0f;
                        mOuterSprite.SetPosition(adjustedEndPos);
                    }
                }

                // Damage is applied every frame the tether is out, not only during departure.
                THCollidable bounds = mOuterSprite.GetWorldHitBounds();
                damageResult |= SkewerTilesInBounds(bounds);
                damageResult |= ComputeAOECharacterCollisionAndDamage(character, character.GetAllegiance(), bounds);

                // Avoids a second impact when the departure hit already played one this frame.
                if (damageResult != THDamageResult.NONE && !playedImpact)
                {
                    PlayImpact(mEndPos, damageResult, character, null);
                }

                // Fire sound pitch drops toward −0.5 as the tether reaches full reach.
                mPitch = MathHelper.Lerp(0.0f, -0.5f, percent);
                mFireSoundEffect.SetPitch(mPitch);
                mSpawner.SetEmissionScale(mChargeLerp);
                mSpawner.SetPosition(mEndPos);
                mSpawner.SetVelocity(mVelocity);
            }
            else
            {
                // Retracted: the end snaps back to the muzzle and all visuals and sparks are off.
                mEndPos = position;
                mIsFiring = false;
                mLaser.SetVisible(false);
                mCenterSprite.SetVisible(false);
                mOuterSprite.SetVisible(false);
                mSpawner.SetEmissionScale(0.0f);
            }

            return mIsFiring;
        }

        /// <summary>
        /// End of the laser as of the last UpdateLaser call, which sets it to mEndPos.
        /// </summary>
        public Vector2 GetChargePos()
        {
            return mLaser.GetEndPos();
        }

        public override void TryToAcquireConsumable(THConsumableItem consumable)
        {
            // While the tether is out, any consumable whose box overlaps the end sprite's box is
            // collected for the gameplay hero.
            if (mIsFiring)
            {
                RectangleF r0 = consumable.GetWorldCollisionBounds().CreateBoundingRect();
                RectangleF r1 = mOuterSprite.GetWorldHitBounds().CreateBoundingRect();
                if (r0.Intersects(r1))
                {
                    consumable.OnAcquire(DalviLin.GetGameplay().GetHero());
                }
            }
        }

        /// <summary>
        /// Stretches the laser from the hub to mEndPos. Call it after mEndPos is final for the
        /// frame.
        /// </summary>
        internal void UpdateLaser(float elapsedFrames, Vector2 muzzlePos,
			float muzzleAngle, THCharacter character)
        {
			THHero hero = (THHero)character;

            float percent = mLength / GetLength();

            float scrollRate = MathHelper.Lerp(LASER_START_SCROLL_RATE, LASER_END_SCROLL_RATE, percent);

            mLaser.SetStartPos(muzzlePos);
            mLaser.SetEndPos(mEndPos);
            mLaser.SetScrollRate(scrollRate);
            mLaser.Update(elapsedFrames, character);
        }

        public override void DrawBG(SpriteBatch spriteBatch, THCamera camera)
        {
            if (mLength > 0.0f)
            {
                // Marks that the tether was drawn while extended, which changes flagged-tile
                // handling on the next departure sweep.
                mRenderedOnce = true;
            }

            Effect effect = DalviLin.mGame.GetSpriteEffect();

            mLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);

            if (mChargeLerp == 0.0f)
            {
                effect.CurrentTechnique = DalviLin.mGame.GetSpriteEffect().Techniques["TintedAdditiveTechnique"];
            }
            else
            {
                effect.CurrentTechnique = effect.Techniques["TintedChargeTechnique"];
                // Pulse goes 0..1 following −cos of frame count, starting at 0 and repeating about
                // every 6.3 frames, scaled by charge.
                float amount = (float)Math.Cos(MathHelper.Pi + mFrameCount) * 0.5f + 0.5f;
                THGraphics.SetEffectParameter(effect, "WeaponCharge", amount * mChargeLerp);
            }

            // The outer batch ends before the centre batch begins, so the centre sprite lands on
            // top.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied,
                SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);

            mOuterSprite.Draw(spriteBatch);

            spriteBatch.End();

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied,
                SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);

            mCenterSprite.Draw(spriteBatch);

            spriteBatch.End();
            
            // The sprite effect is shared, so its technique is reset for later draws.
            effect.CurrentTechnique = effect.Techniques["DefaultTechnique"];
        }
    }
}
