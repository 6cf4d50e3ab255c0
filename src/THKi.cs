/*
 * Drives a timed vision effect through gameplay setters, stepping a private state machine from
 * EXPAND to HOLD to FADE and back to INACTIVE. Fire switches the effect on with zero radius and
 * darkening, full alpha, and the starting distortion and edge; each Update then advances the
 * current state by the elapsed frames. During expansion the radius grows around the camera
 * position, and hidden breach portals inside it are made visible with a sound and two explosions.
 * Leaving the room or unequipping calls Finish, which switches the effect off at once, without the
 * fade.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    [THFactory(typeof(THKi))]
    class THKi : THWeapon
    {
        private enum THKiState
        {
            INACTIVE,
            EXPAND,
            HOLD,
            FADE
        };

        /// <summary>
        /// Per-stage frame counters, each clamped to its stage length; mEdgeTicks instead wraps
        /// every VISION_EDGE_FRAMES.
        /// </summary>
        private float mExpansionTicks;
        private float mHoldTicks;
        private float mFadeTicks;
        private float mEdgeTicks;
        private float mMaxRadius;
        private float mRadius;
        private THKiState mState;
        private THHero mHero;
        private THSoundEffect mEndSoundEffect;
        
        /// <summary>
        /// At these values a full cycle lasts 72 + 120 + 60 = 252 frames.
        /// </summary>
        private const float EXPANSION_FRAMES = 72.0f;
        private const float HOLD_FRAMES = 120.0f;
        private const float FADE_FRAMES = 60.0f;
        private const float MAX_DARKENING = 0.5f;
        private const float VISION_EDGEY_START = -120.0f;
        private const float VISION_EDGEY_END = 360.0f;
        private const float VISION_EDGE_FRAMES = 60.0f;
        private const float START_DISTORTION = 1.0f;
        private const float END_DISTORTION = 256.0f;

        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("ArmKi", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THKi(content, weaponData, spriteData, texture);
        }

        public THKi(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
        {
            // This is the radius reached at the end of expansion.
            mMaxRadius = (float)Math.Sqrt(244224.0)*0.5f;
            // The end sound is created once here and replayed by Fade at the start of each fade.
            mEndSoundEffect = DalviLin.mGame.mAudio.CreateSoundEffect("KiVisionEnd", 1);
        }

        public override bool CanFire()
        {
            // Firing again is blocked until the whole cycle has finished or been cut short.
            return mState == THKiState.INACTIVE && base.CanFire();
        }

        public override void Fire(THCharacter character, THBaseSprite weaponSprite, Vector2 position, string muzzleName, THAllegiance allegiance, float angle)
        {
            base.Fire(character, weaponSprite, position, muzzleName, allegiance, angle);

            // Taken with as, so a character that is not a THHero leaves mHero null.
            mHero = character as THHero;
            DalviLin.GetGameplay().SetVisionEffectEnabled(true);
            DalviLin.GetGameplay().SetVisionEffectRadius(0.0f);
            DalviLin.GetGameplay().SetVisionEffectDarkening(0.0f);
            DalviLin.GetGameplay().SetVisionEffectAlpha(1.0f);
            DalviLin.GetGameplay().SetVisionDistortionAmplitude(START_DISTORTION);
            DalviLin.GetGameplay().SetVisionEdgeY(VISION_EDGEY_START);
            
            mExpansionTicks = 0.0f;
            mEdgeTicks = 0.0f;

            mState = THKiState.EXPAND;
        }

        public override bool RequiresUpdate()
        {
            return mState != THKiState.INACTIVE;
        }

        internal override void OnRoomExit()
        {
            base.OnRoomExit();

            Finish();
        }

        public override void Unequip()
        {
            base.Unequip();

            Finish();
        }

        private void Fade()
        {
            mEndSoundEffect.Play();
            mFadeTicks = 0.0f;
            mState = THKiState.FADE;
        }

        private void Finish()
        {
            DalviLin.GetGameplay().SetVisionEffectEnabled(false);
            mState = THKiState.INACTIVE;
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            switch(mState)
            {
                case THKiState.EXPAND:
                    // Expansion is linear: after 36 of 72 frames the radius is half of mMaxRadius
                    // and the darkening is 0.25.
                    mExpansionTicks = Math.Min(mExpansionTicks + elapsedFrames, EXPANSION_FRAMES);
                    float expansionPerc = mExpansionTicks / EXPANSION_FRAMES;
                    mRadius = MathHelper.Lerp(0.0f, mMaxRadius, expansionPerc);
                    DalviLin.GetGameplay().SetVisionEffectRadius(mRadius);
                    DalviLin.GetGameplay().SetVisionEffectDarkening(expansionPerc * MAX_DARKENING);

                    Vector2 cameraPosition = DalviLin.GetGameplay().GetCamera().GetPosition();
                    // Only hidden portals are tested, so a portal already revealed does not
                    // trigger the sound and explosions again on later frames.
                    foreach (DalviLinObject gameObject in DalviLin.GetGameplay().GetCurrentRoom().GetGameObjects())
                    {
                        if(gameObject is THBreachPortal)
                        {
                            THBreachPortal bp = (THBreachPortal)gameObject;
                            if (bp.GetVisible() == false)
                            {
                                // If it's in range, then set it visible.

                                RectangleF boundingBox = bp.GetBoundingRect();
                                // The distance is measured from the portal's centre to the camera
                                // position, not to the hero.
                                if((boundingBox.Center - cameraPosition).Length() < mRadius)
                                {
                                    bp.SetVisible(true);

                                    DalviLin.mGame.mAudio.mGlitchDestructSound.Play(boundingBox.Center);
                                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                                        "AddressDisruptorTileExplosion",
                                        boundingBox.Center,
                                        null,
                                        null,
                                        THAllegiance.NONE);

                                    DalviLin.GetGameplay().GetEffectsManager().StartExplosion(
                                        "GlitchTileDistortion",
                                        boundingBox.Center,
                                        null,
                                        null,
                                        THAllegiance.NONE);

                                }
                            }
                        }
                    }

                    // Clamping the counter above makes this test succeed exactly when the 72nd
                    // frame is reached.
                    if (mExpansionTicks >= EXPANSION_FRAMES)
                    {
                        mHoldTicks = 0.0f;
                        mState = THKiState.HOLD;
                    }
                    break;
                    
                case THKiState.HOLD:
                    // The hold stage only waits 120 frames, with the radius and darkening left as
                    // expansion set them.
                    mHoldTicks = Math.Min(mHoldTicks + elapsedFrames, HOLD_FRAMES);
                    if (mHoldTicks >= HOLD_FRAMES)
                    {
                        Fade();
                    }
                    break;

                case THKiState.FADE:
                    mFadeTicks = Math.Min(mFadeTicks + elapsedFrames, FADE_FRAMES);
                    // Darkening and alpha fall linearly to zero over the fade, from 0.5 and 1.
                    float fadePerc = 1.0f - mFadeTicks / FADE_FRAMES;
                    DalviLin.GetGameplay().SetVisionEffectDarkening(fadePerc * MAX_DARKENING);
                    DalviLin.GetGameplay().SetVisionEffectAlpha(fadePerc);

                    float invFadePerc = 1.0f - fadePerc;
                    // The square root makes distortion rise quickly at first. Halfway through the
                    // fade (30 of 60 frames) the factor is about 0.707, giving an amplitude of
                    // about 181 on the range 1 to 256.
                    invFadePerc = (float)Math.Pow(invFadePerc, 0.5);
                    float distortionPerc = MathHelper.Lerp(START_DISTORTION, END_DISTORTION, invFadePerc);
                    DalviLin.GetGameplay().SetVisionDistortionAmplitude(distortionPerc);

                    if (mFadeTicks >= FADE_FRAMES)
                    {
                        Finish();
                    }
                    break;

                case THKiState.INACTIVE:
                    break;
            }

            // While active, the edge line sweeps from -120 to 360 once every 60 frames; for
            // example, 15 frames in gives 0.25 and an edge of 0. With flicker reduction it stays
            // at the start value.
            if(mState != THKiState.INACTIVE)
            {
                if (DalviLin.mGame.GetSettingsData().mFlickerReduction == true)
                {
                    DalviLin.GetGameplay().SetVisionEdgeY(VISION_EDGEY_START);
                }
                else
                {
                    mEdgeTicks += elapsedFrames;
                    mEdgeTicks = mEdgeTicks % VISION_EDGE_FRAMES;
                    float edgePerc = mEdgeTicks / VISION_EDGE_FRAMES;
                    float edgeY = MathHelper.Lerp(VISION_EDGEY_START, VISION_EDGEY_END, edgePerc);
                    DalviLin.GetGameplay().SetVisionEdgeY(edgeY);
                }
            }

            // Returns true while any stage is running, matching RequiresUpdate.
            return mState != THKiState.INACTIVE;
        }
    }
}
