/*
 * Runs a charge-up beam on a frame count that advances while the action is held. mFiringFrames
 * picks the state: up to 45 frames is TARGETING, which shows a growing yellow laser that deals no
 * damage. Up to 125 is FIRING, where a sprite beam damages characters and tiles in its bounds; up
 * to 185 is COOLDOWN, which narrows that beam in steps; past that is FINISHED. Once targeting
 * ends, the count runs on without the button, so a shot always completes. Entry work for each
 * state runs only on the frame the state changes.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    class THFatBeam : THWeapon
    {
        #region Type Declarations

        /// <summary>
        /// States in the order Update derives them from mFiringFrames; IDLE means the count is
        /// zero.
        /// </summary>
        public enum THFatBeamState
        {
            IDLE,
            COOLDOWN,
            FIRING,
            FINISHED,
            TARGETING,
        }

        #endregion

        public THLaser mTargetingLaser;
        public THSprite mBeamEndCapSprite;
        public THSprite mBeamBodySprite;

        //Constants for the update function
        private const float ACCELERATION = 0.05f;
        /// <summary>
        /// The start and end values are equal, so the targeting laser's scroll rate stays at 4
        /// throughout.
        /// </summary>
        private const float LASER_START_SCROLL_RATE = 4.0f;
        private const float LASER_END_SCROLL_RATE = 4.0f;

        private const float LASER_START_BASE_SCALE = 1.0f;
        private const float LASER_END_BASE_SCALE = 0.4f;

        private const float LASER_LERP_POWER = 8.0f;
        /// <summary>
        /// Frame windows: targeting ends at 45, firing at 45 + 80 = 125, and cooldown at 125 + 60 =
        /// 185.
        /// </summary>
        private const float TARGETING_DURATION = 45.0f;
        private const float FIRING_DURATION = 80.0f;
        private const float FIRING_END_TIME = TARGETING_DURATION + FIRING_DURATION;
        private const float COOLDOWN_DURATION = 60.0f;
        private const float COOLDOWN_END_TIME = FIRING_END_TIME + COOLDOWN_DURATION;
        /// <summary>
        /// Cooldown width drops in steps of this fraction of full width until the last 15%.
        /// </summary>
        private const float SPUTTER_INCREMENT = 0.15f;

        /// <summary>
        /// Width handed to the targeting laser.
        /// </summary>
        private const float MAX_TARGETING_WIDTH = 3.0f;
        

        private Vector2 mMuzzlePos = Vector2.Zero;
        /// <summary>
        /// Growth of the targeting laser from 0 to 1. It is reset only on entering IDLE and keeps
        /// RequiresUpdate true while above zero.
        /// </summary>
        private float mLaserLerp = 0.0f;
        /// <summary>
        /// Frames since the action started, compared against the windows above to choose the state.
        /// </summary>
        private float mFiringFrames = 0.0f;
        /// <summary>
        /// Countdown from COOLDOWN_DURATION, set on entering COOLDOWN.
        /// </summary>
        private float mTaperOffFrames = 0.0f;
        private Texture2D mLaserTexture;

        public THFatBeam(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
            : base(content, weaponData, spriteData, texture)
        {
            mLaserTexture = content.Load<Texture2D>("Art/Textures/Effects/" + GetLaserTexture());
            // The targeting laser only shows the aim: its damage and impact effects are turned
            // off.
            mTargetingLaser = new THLaser(this, content, mLaserTexture, MAX_TARGETING_WIDTH, spriteData, texture, GetImpactName());
            
            mTargetingLaser.SetColor(Color.Yellow);
            mTargetingLaser.SetVisible(false);
            mTargetingLaser.SetRenderType(THRenderType.Alpha);
            mTargetingLaser.ToggleDamage(false);
            mTargetingLaser.ShowImpact(false);

            { // Beam sprites
                // Both beam sprites use the weapon's own sprite data and start hidden.
                mBeamEndCapSprite = new THSprite(mSpriteData, mSpriteTexture);
                mBeamEndCapSprite.PlayAnimation("FatBeamEndCap", true);
                mBeamEndCapSprite.SetVisible(false);

                mBeamBodySprite = new THSprite(mSpriteData, mSpriteTexture);
                mBeamBodySprite.PlayAnimation("FatBeamBody", true);
                mBeamBodySprite.SetVisible(false);
            }
        }

        public override void Shutdown()
        {
            mTargetingLaser.Shutdown();
            base.Shutdown();
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            
        }

        public override bool RequiresUpdate()
        {
            return IsEquipped() || mLaserLerp > 0.0f;
        }

        public override void Unequip()
        {
            base.Unequip();
            // Forces IDLE and stops both beam sounds.
            mCurrentState = THFatBeamState.IDLE;

            DalviLin.mGame.mAudio.mFatBeamFireSound.Stop();
            DalviLin.mGame.mAudio.mLaserTargetSound.Stop();
        }

        /// <summary>
        /// Set when the action is released during FIRING or COOLDOWN; FINISHED waits for it before
        /// restarting the cycle.
        /// </summary>
        public bool mReleasedButtonWhileFiring = false;

        public THFatBeamState mCurrentState = THFatBeamState.IDLE;

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            THIndra indra = character as THIndra;
            mIsFiring = false;

            // The action counts as held only for an equipped weapon that may fire.
            if (mEquipped && canFire)
            {
                mIsFiring = indra.mInput.ActionDown(mAction);
            }

            mMuzzlePos = position;

            // FIRING and COOLDOWN keep counting even after release. A release during TARGETING
            // drops the count to zero and returns to IDLE.
            if (mIsFiring || mCurrentState == THFatBeamState.FIRING || mCurrentState == THFatBeamState.COOLDOWN)
            {
                mFiringFrames += elapsedFrames;
            }
            else
            {
                mFiringFrames = 0;
            }

            THFatBeamState oldState = mCurrentState;

            // The comparisons are strict: 45 frames is still TARGETING, 45.5 is FIRING, and 130
            // falls in COOLDOWN.
            if (mFiringFrames > COOLDOWN_END_TIME)
            {
                mCurrentState = THFatBeamState.FINISHED;
            }
            else if (mFiringFrames > FIRING_END_TIME)
            {
                mCurrentState = THFatBeamState.COOLDOWN;
            }
            else if (mFiringFrames > TARGETING_DURATION)
            {
                mCurrentState = THFatBeamState.FIRING;
            }
            else if (mFiringFrames > 0)
            {
                mCurrentState = THFatBeamState.TARGETING;
            }
            else
            {
                mCurrentState = THFatBeamState.IDLE;
            }

            switch (mCurrentState)
            {
                case THFatBeamState.IDLE:
                    {
                        if (mCurrentState != oldState)
                        {
                            mReleasedButtonWhileFiring = false;
                            mTargetingLaser.SetVisible(false);
                            mBeamBodySprite.SetVisible(false);
                            mBeamEndCapSprite.SetVisible(false);
                            mLaserLerp = 0.0f;
                        }
                        break;
                    }

                case THFatBeamState.TARGETING:
                    {
                        if (mCurrentState != oldState)
                        {
                            DalviLin.mGame.mAudio.mLaserTargetSound.Play();
                            mTargetingLaser.SetVisible(true);
                            mBeamBodySprite.SetVisible(false);
                            mBeamEndCapSprite.SetVisible(false);
                            mReleasedButtonWhileFiring = false;
                        }
                        // At 0.05 per frame the laser reaches full length after 20 frames, well
                        // before targeting ends.
                        mLaserLerp += elapsedFrames * ACCELERATION;
                        mLaserLerp = MathHelper.Clamp(mLaserLerp, 0.0f, 1.0f);
                        UpdateLaser(elapsedFrames, mMuzzlePos, angle, character);
                        break;
                    }

                case THFatBeamState.FIRING:
                    {
                        if (mCurrentState != oldState)
                        {
                            DalviLin.mGame.mAudio.mFatBeamFireSound.Play();
                            mTargetingLaser.SetVisible(false);
                            mBeamBodySprite.SetVisible(true);
                            mBeamEndCapSprite.SetVisible(true);
                        }

                        if (indra.mInput.ActionUp(mAction))
                        {
                            mReleasedButtonWhileFiring = true;
                        }

                        UpdateBeam(elapsedFrames, character, position, angle, GetWidth());
                        break;
                    }

                case THFatBeamState.COOLDOWN:
                    {
                        if (mCurrentState != oldState)
                        {
                            mTaperOffFrames = COOLDOWN_DURATION;
                        }

                        if (indra.mInput.ActionUp(mAction))
                        {
                            mReleasedButtonWhileFiring = true;
                        }

                        mTaperOffFrames -= elapsedFrames;
                        mTaperOffFrames = Math.Max(mTaperOffFrames, 0);
                     
                        //Calculate the cooldown width taper off, making it sputter
                        float percentCooldown = mTaperOffFrames / COOLDOWN_DURATION;
                        // Width is the remaining cooldown fraction rounded down to a multiple of
                        // 0.15. With 40 frames left the fraction is 0.667; subtracting 0.667 mod
                        // 0.15 = 0.067 gives 0.6. Below 0.15 the width shrinks smoothly to zero.
                        if (percentCooldown > SPUTTER_INCREMENT) 
                        {
                            float remainder = percentCooldown % SPUTTER_INCREMENT;
                            percentCooldown -= remainder;
                        }

                        UpdateBeam(elapsedFrames, character, position, angle, GetWidth() * percentCooldown);
                        break;
                    }

                case THFatBeamState.FINISHED:
                    {
                        if (mCurrentState != oldState)
                        {
                            mTargetingLaser.SetVisible(false);
                            mBeamBodySprite.SetVisible(false);
                            mBeamEndCapSprite.SetVisible(false);
                        }

                        // If the action was released during the shot, the count restarts from
                        // zero, and the next frame becomes IDLE, or TARGETING again if the action
                        // is held. Otherwise FINISHED persists while the action is held, and a
                        // release drops the count to zero.
                        if (mReleasedButtonWhileFiring)
                        {
                            mFiringFrames = 0.0f;
                            mReleasedButtonWhileFiring = false;
                        }
                        break;
                    }
            }

            return mIsFiring;
        }

        internal void UpdateLaser(float elapsedFrames, Vector2 muzzlePos, float muzzleAngle, THCharacter character)
        {
            Matrix weaponRotation = Matrix.CreateRotationZ(muzzleAngle);

            float width = MathHelper.Lerp(LASER_START_SCROLL_RATE, LASER_END_SCROLL_RATE, mLaserLerp);

            float sad = 0.01f;
            float sqrtLenOrig;

            // Length grows with mLaserLerp from the floor sad (0.01); the full length is used when
            // mLaserLerp is zero.
            if (mLaserLerp > 0.0f)
            {
                sqrtLenOrig = MathHelper.Lerp(sad, GetLength(), mLaserLerp);
            }
            else
            {
                sqrtLenOrig = GetLength();
            }

            // Now start transforms on laser start and end points:
            Vector2 laserEndPos = Vector2.Zero;
            // The end point lies straight along the x axis before the aim rotation is applied.
            laserEndPos.X += sqrtLenOrig;

            mTargetingLaser.SetStartPos(muzzlePos);
            mTargetingLaser.SetEndPos(muzzlePos + Vector2.Transform(laserEndPos, weaponRotation));
            mTargetingLaser.SetScrollRate(width);
            mTargetingLaser.Update(elapsedFrames, character);
        }

        internal void UpdateBeam(float elapsedFrames, THCharacter character, Vector2 position, float angle, float width)
        {
            THFrameData bodyFrame = mBeamBodySprite.GetCurrentFrame();
            float widthOfBeam = GetLength();
            // The body is stretched so its frame spans GetLength horizontally and the given width
            // vertically. The end cap shares the vertical scale but keeps its own horizontal size.
            Vector2 bodySpriteScale = new Vector2(widthOfBeam / (float)(bodyFrame.mUVWidth), width / (float)(bodyFrame.mUVHeight));
            mBeamBodySprite.SetScale(bodySpriteScale);

            bodySpriteScale.X = 1;

            mBeamEndCapSprite.SetScale(bodySpriteScale);

            mBeamEndCapSprite.SetAngle(angle);
            mBeamBodySprite.SetAngle(angle);

            mBeamEndCapSprite.SetPosition(position);

            THFrameData capFrame = mBeamEndCapSprite.GetCurrentFrame();
            // The body starts where the end cap's frame width ends, less two units of overlap,
            // rotated with the aim.
            Vector2 sBodyOffset = new Vector2((float)(capFrame.mUVWidth - 2), 0.0f);
            Matrix weaponRotation = Matrix.CreateRotationZ(angle);
            sBodyOffset = Vector2.Transform(sBodyOffset, weaponRotation);

            mBeamBodySprite.SetPosition(position + sBodyOffset);

            // Sprites are updated before their hit bounds are read. Both the cap's and the body's
            // bounds are then passed to character damage, along with the wielder and its
            // allegiance, and to tile damage.
            mBeamBodySprite.Update(elapsedFrames);
            mBeamEndCapSprite.Update(elapsedFrames);

            ComputeAOECharacterCollisionAndDamage(character, character.GetAllegiance(), mBeamEndCapSprite.GetWorldHitBounds());
            ComputeAOECharacterCollisionAndDamage(character, character.GetAllegiance(), mBeamBodySprite.GetWorldHitBounds());
            DamageTilesInBounds(mBeamEndCapSprite.GetWorldHitBounds());
            DamageTilesInBounds(mBeamBodySprite.GetWorldHitBounds());
        }


        public override void DrawFG(SpriteBatch spriteBatch, THCamera camera)
        {
            // IDLE and FINISHED draw nothing, and TARGETING draws only the laser. FIRING and
            // COOLDOWN draw the beam in a batch that this method opens and closes.
            if (mCurrentState == THFatBeamState.IDLE)
            {
                return;
            }

            switch (mCurrentState)
            {
                case THFatBeamState.TARGETING:
                    {
                        mTargetingLaser.Draw(spriteBatch, DalviLin.mGame.GraphicsDevice, camera);
                        break;
                    }

                case THFatBeamState.FIRING:
                case THFatBeamState.COOLDOWN:
                    {
                        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, DalviLin.mGame.GetSpriteEffect());
                        mBeamEndCapSprite.Draw(spriteBatch);
                        mBeamBodySprite.Draw(spriteBatch);
                        spriteBatch.End();
                        break;
                    }
            }
       }
    }
}
