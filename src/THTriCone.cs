/*
 * Drives a held-trigger weapon of four lasers that spin around the aim line, plus a burst of
 * shards fired from the laser tips on release. mTriggerLerp rises while the action is held and
 * falls otherwise, setting laser length, tip size and brightness. mCurrentRPM is pushed toward a
 * target tied to mTriggerLerp and decays by a fixed amount per frame, yielding mTriConeLerp. That
 * value sets spin speed, sound pitch and volume, and damage and damage period. UpdateLasers turns
 * these into endpoints, colors and tip positions, and DrawCharacter draws lasers then tips.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    class THTriCone : THWeapon
    {
        /// <summary>
        /// Fetched from the factory on the first Burst and reused afterwards.
        /// </summary>
        private THWeapon mShardWeapon;
        public THTriConeLaser[] mLasers = new THTriConeLaser[mNumLasers];
        public THSprite[] mTipSprites = new THSprite[mNumLasers];
        private THSpriteExplosionData mMuzzleFlashData;

        private const int mNumLasers = 4;
        private float mCurrentRPM = 15.0f;
        private THSoundEffect mTriConeSound;
        private THSoundEffect mBurstSound;
        private bool mSoundPlaying = false;
        private float mTriConeLerp;
        private float mTriggerLerp;
        private float mTriConeRadians = 0.0f;
        private float mShardCoolDownTicks = 0.0f;

        /// <summary>
        /// RPM runs from 60 to 120. FRAME_DECELERATION is the RPM lost per frame, so a full spin
        /// needs 30 frames to wind down.
        /// </summary>
        private static float START_RPM = 60.0f;
        private static float END_RPM = 120.0f;
        private static float FRAME_DECELERATION = 2.0f;

        // laser's tip markers
        private static float LASER_START_SCROLL_RATE = 3.0f;
        private static float LASER_END_SCROLL_RATE = 3.0f;
        private static float LASER_START_TIP_SCALE = 0.1f;
        private static float LASER_END_TIP_SCALE = 1.0f;
        /// <summary>
        /// Exponent applied before the lerps shape damage and tip size, so those grow slowly at
        /// first.
        /// </summary>
        private static float LASER_LERP_POWER = 2.0f;

        /// <summary>
        /// Trigger ramp step per frame: about 13.3 frames from 0 to 1, and the same back down.
        /// </summary>
        private const float ACCELERATION = 0.075f;
        private const float DECELERATION = 0.075f;

        public THTriCone(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            mTriConeSound = DalviLin.mGame.mAudio.mTriConeSound;
            mMuzzleFlashData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteExplosionData(GetMuzzleFlashName());
            mBurstSound = DalviLin.mGame.mAudio.CreateSoundEffect("NovaBurst", 4);

            // One laser texture is shared by all four lasers; its name comes from the weapon.
            Texture2D laserTexture = content.Load<Texture2D>("Art/Textures/Effects/" + GetLaserTexture());

            for (int i = 0; i < mNumLasers; i++)
            {
                mLasers[i].mLaser = new THLaser(this, content, laserTexture, 5.0f, spriteData, texture, GetImpactName());
                mLasers[i].mLaser.SetVisible(false);
                mLasers[i].mLaser.ShowImpact(false);
                mLasers[i].mLaser.SetRenderType(THRenderType.Alpha);

                mTipSprites[i] = new THSprite(spriteData, texture);
                mTipSprites[i].PlayAnimation("TriConeTip", true);
                mTipSprites[i].SetTint(Color.Lime);
                mTipSprites[i].SetVisible(false);
            }

            mCurrentRPM = START_RPM;
        }

        public override void Shutdown()
        {
            // The lasers are shut down before the base weapon.
            for (int i = 0; i < mLasers.Length; i++)
            {
                mLasers[i].mLaser.Shutdown();
            }

            base.Shutdown();
        }

        //queries the weapon for damage based on elapsed time, used to create HOT effect
        internal override int GetDamage()
        {
            float baseValue = base.GetDamage();
            // Damage grows from 1x to 1.25x with the square of mTriConeLerp. Example: a base of 40
            // at lerp 0.5 gives Lerp(40, 50, 0.25) = 42.5, which is truncated to 42.
            return (int)MathHelper.Lerp(baseValue, baseValue * 1.25f, (float)Math.Pow(mTriConeLerp, LASER_LERP_POWER));
        }

        public override float GetDamagePeriod()
        {
            // The period shrinks from 1.25x to 1x of the data value as the spin rises; at lerp 0.5
            // it is 1.125x.
            return MathHelper.Lerp(this.mWeaponData.mDamagePeriod * 1.25f, this.mWeaponData.mDamagePeriod, mTriConeLerp);
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // Empty so the generic fire path does nothing; damage comes through the lasers and
            // Burst.
            return;
        }

        internal void Burst(THAllegiance allegiance, float angle)
        {
            // This cooldown only counts down in Update while the weapon is equipped and allowed to
            // fire.
            if ( mShardCoolDownTicks <= 0.0f )
            {
                mBurstSound.Play();

                if (mShardWeapon == null)
                {
                    mShardWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("TriConeShard");
                }

                for (int i = 0; i < mNumLasers; i++)
                {
                    // One shard per laser, from where that laser currently ends, all at the aim
                    // angle and with no character passed.
                    mShardWeapon.Fire(null, mLasers[i].mLaser.GetEndPos(), null, allegiance, angle);

                    // The muzzle flash is started at a zero position with the tip sprite passed
                    // in. A null result is skipped.
                    THSpriteExplosion explosion = DalviLin.GetGameplay().GetEffectsManager().StartExplosion(GetMuzzleFlashName(), Vector2.Zero, this, null, mTipSprites[i], null, allegiance);
                    if (explosion != null)
                    {
                        explosion.SetOverallScale(GetMuzzleFlashScale());
                    }
                }

                // The cooldown comes from the shard weapon, not from this weapon's data.
                mShardCoolDownTicks = mShardWeapon.GetCoolDown();
            }
        }

        public override bool RequiresUpdate()
        {
            // Keeps updating after unequip until the spin has wound down to zero.
            return (this.IsEquipped() || mTriConeLerp > 0.0f);
        }

        public override void Unequip()
        {
            base.Unequip();

            // disable rendering to keep from having a bunch of flying lasers strewn about

            for (int i = 0; i < mNumLasers; i++)
            {
                mLasers[i].mLaser.SetVisible(false);
                mTipSprites[i].SetVisible(false);
            }

            mTriConeSound.Pause();
            // The flag is cleared along with the pause so the next spin-up resumes the sound.
            mSoundPlaying = false;
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            THIndra indra = character as THIndra;

            mIsFiring = false;
            if ( mEquipped && canFire)
            {
                mShardCoolDownTicks -= elapsedFrames;
                // Clamped at zero so idle time does not build up as negative cooldown.
                if (mShardCoolDownTicks < 0.0f) mShardCoolDownTicks = 0.0f;

                mIsFiring = indra.mInput.ActionDown(mAction);

                // Burst is triggered on the release edge, however long the trigger was held.
                if (indra.mInput.ActionReleased(mAction))
                {
                    Burst(character.GetAllegiance(), angle);
                }
            }

            if (mIsFiring)
            {
                mTriggerLerp += elapsedFrames * ACCELERATION;
                mTriggerLerp = MathHelper.Clamp(mTriggerLerp, 0.0f, 1.0f);
                float targetRPM = MathHelper.Lerp(START_RPM, END_RPM, mTriggerLerp);
                // RPM is only ever raised to the target here; the decay below is the only thing
                // that lowers it. Held fully, the target is 120, so RPM is pulled back to 120 each
                // frame before the decay takes 2 off.
                mCurrentRPM = Math.Max(mCurrentRPM, targetRPM);
            }
            else
            {
                mTriggerLerp -= elapsedFrames * DECELERATION;
                mTriggerLerp = MathHelper.Clamp(mTriggerLerp, 0.0f, 1.0f);
            }

            if (mCurrentRPM > START_RPM)
            {
                // The lerp is taken before this frame's decay. Example: 90 RPM gives (90 - 60) /
                // 60 = 0.5.
                mTriConeLerp = (mCurrentRPM - START_RPM) / (END_RPM - START_RPM);
                mCurrentRPM -= FRAME_DECELERATION * elapsedFrames;
            }
            else
            {
                mTriConeLerp = 0.0f;

                if (mSoundPlaying)
                {
                    mTriConeSound.Pause();
                    mSoundPlaying = false;
                }
            }

            if (mTriConeLerp > 0.0f)
            {
                if (!mSoundPlaying )
                {
                    // Resumed only on the transition, tracked by mSoundPlaying, and paused again
                    // once RPM is back at or below 60.
                    mTriConeSound.Resume();
                    mSoundPlaying = true;
                }

                float newPitch = MathHelper.Lerp(-1.0f, 1.0f, mTriConeLerp);
                float newVolume = MathHelper.Lerp(0.125f, 1.0f, mTriConeLerp);
                mTriConeSound.SetPitch(newPitch);
                mTriConeSound.SetVolume(newVolume);

                // move spin radians forward
                float twoPI = MathHelper.Pi*2.0f;
                // Despite its name this is radians per frame; 3600 is the number of frames in a
                // minute at 60 frames a second. Example: 120 RPM gives about 0.209 radians per
                // frame.
                float framesPerMinute = mCurrentRPM * twoPI / 3600.0f;
                float deltaRadians = elapsedFrames * framesPerMinute;
                mTriConeRadians += deltaRadians;
            }

            // Lasers stay shown while mTriggerLerp is still decaying after release, as long as
            // firing is allowed. The spin and sound can outlast them.
            if (mTriggerLerp > 0.0f & canFire)
            {
                for (int i = 0; i < mNumLasers; i++)
                {
                    mLasers[i].mLaser.SetVisible(true);
                    mTipSprites[i].SetVisible(true);
                }

                UpdateLasers(elapsedFrames, position, angle, character);
            }
            else
            {
                for (int i = 0; i < mNumLasers; i++)
                {
                    mLasers[i].mLaser.SetVisible(false);
                    mTipSprites[i].SetVisible(false);
                }
            }

            return mIsFiring;
        }

        internal void UpdateLasers(float elapsedFrames, Vector2 muzzlePos, float muzzleAngle, THCharacter character)
        {
            Matrix rotationMatrix = Matrix.CreateRotationZ(muzzleAngle);

            //  only modulate the laser's size during trigger lerp during the initial ramp up
            float totalLerp = (float)Math.Pow(mTriggerLerp, LASER_LERP_POWER);

            // Colors fade up from black with mTriggerLerp, so short presses give dim lasers and
            // tips.
            Color maxColor = Color.Lerp(Color.Black, new Color(0.8f, 0.8f, 0.8f), mTriggerLerp);
            Color fadeTipColor = Color.Lerp(Color.Black, new Color(0.0f, 0.8f, 0.0f), mTriggerLerp);
            float scrollRate = MathHelper.Lerp(LASER_START_SCROLL_RATE, LASER_END_SCROLL_RATE, mTriggerLerp);
            // How far the laser ends swing off the aim line, from 10% to 100% of the weapon width
            // along totalLerp.
            float tipOffset = GetWidth() * MathHelper.Lerp(LASER_START_TIP_SCALE, LASER_END_TIP_SCALE, totalLerp);
            Vector2 tipScale = Vector2.Lerp(new Vector2(0.5f, 0.5f), new Vector2(1.0f, 1.0f), totalLerp);

            //compute the start and end positions of the line so we can compute our flare rotation
            float actualLength = MathHelper.Lerp(0.01f, GetLength(), mTriggerLerp);

            float actualWidth = GetWidth();

            float tipRotation = 0.0f;
            float arcTan = (float)(Math.Atan(MathHelper.Clamp(tipOffset / actualLength, -1.0f, 1.0f)));

            Vector2 staticOffset = Vector2.Zero;
            // Laser length grows from 0.01 to the full length with mTriggerLerp. Each laser's end
            // is this offset in aim space, with its Y scaled by the cosine of its phase. Example:
            // length 100 and width 20 at full ramp give (100, -20) at cos 1 and (100, 20) at cos
            // -1.
            Vector2 animatedOffset = new Vector2(actualLength, -tipOffset);
            animatedOffset += staticOffset;

            for (int i = 0; i < mLasers.Length; i++)
            {
                float maxAngle = MathHelper.Pi/10.0f;
                // The four lasers are a quarter turn apart and shifted back by π/10. All of them
                // advance together with mTriConeRadians.
                float radians = mTriConeRadians + i * MathHelper.TwoPi / mLasers.Length - maxAngle;
                Vector2 offset = new Vector2(staticOffset.X, (float)Math.Cos(radians) * staticOffset.Y);
                // staticOffset is zero, so every laser starts at the muzzle.
                mLasers[i].mLaser.SetStartPos(muzzlePos + Vector2.Transform(offset, rotationMatrix));

                offset = new Vector2(animatedOffset.X, (float)Math.Cos(radians) * animatedOffset.Y);
                // The offset is rotated into world space by the muzzle angle before the muzzle
                // position is added.
                Vector2 animatedLaserEnd = muzzlePos + Vector2.Transform(offset, rotationMatrix);
                mLasers[i].mLaser.SetEndPos(animatedLaserEnd);

                mTipSprites[i].SetScale(tipScale);

                // Brightness follows -sin of the phase mapped to 0..1. A laser at phase -π/2 gets
                // the full maxColor and one at π/2 is black.
                float tintLerp = ((float)-Math.Sin(radians) + 1.0f) * 0.5f;
                mLasers[i].mLaser.SetColor(Color.Lerp(Color.Black, maxColor, tintLerp));
                mLasers[i].mLaser.SetScrollRate(scrollRate);
                mLasers[i].mLaser.Update(elapsedFrames, character);

                mTipSprites[i].SetTint(fadeTipColor);
                mTipSprites[i].Update(elapsedFrames);
                // The tip is placed after the laser update, at that laser's end.
                mTipSprites[i].SetPosition(mLasers[i].mLaser.GetEndPos());
            }
        }

        public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
        {
            for (int i = 0; i < mLasers.Length; i++)
            {
                // Each laser draws itself with the graphics device. The tips are then drawn
                // together in one additive batch.
                mLasers[i].mLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
            }

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetSpriteEffect(), null);

            for (int i = 0; i < mLasers.Length; i++)
            {
                mTipSprites[i].Draw(spriteBatch);
            }

            spriteBatch.End();
        }
    }
}
