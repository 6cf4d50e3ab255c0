/*
 * Models the light attached to a hero's sprite. It tracks a smoothed light-source position and a
 * focus point ahead along the hero's aim, and exposes intensity, radius, gradient start and focus
 * distance, which depend first on whether night vision is owned and then on whether the light is
 * switched on. Update must run each frame: it reads the sprite attachment point, derives a capped
 * velocity, advances the smoothing and positions the flashlight sprite. The smoothed positions
 * then feed the shader parameters set by SetUpFGTileShaderParams and DrawLightRadius, while
 * DrawSprite draws the flashlight sprite itself when the light is on.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    class THClipOnFlashlight
    {
        THHero mHero;
        THSprite mSprite;

        /// <summary>
        /// Switched-on state, changed through SetOnOff, which also plays the switch sound.
        /// </summary>
        bool mOnOff;
        protected float mPositionSmoothFrames;
        protected Vector2 mSpriteVelocity = Vector2.Zero;
        protected Vector2 mSmoothedLightSourcePosition;
        protected Vector2 mSpritePosition;

        internal const float LIGHT_SOURCE_RADIUS   = 6.0f;
        internal const float FG_TILE_SCALE = 0.75f;

        const float ON_INTENSITY                    = 1.0f;
        const float ON_FOCUS_DISTANCE               = 120.0f;
        const float ON_RADIUS                       = 90.0f;
        const float ON_GRADIENT_START               = 0.25f;

        const float OFF_INTENSITY                    = 0.7f;
        const float OFF_RADIUS                       = 40.0f;
        const float OFF_GRADIENT_START               = 0.15f;

        /// <summary>
        /// The off and night-vision focus distances are tiny but non-zero, so the focus point sits
        /// almost on the light source.
        /// </summary>
        const float OFF_FOCUS_DISTANCE              = 0.0001f;

        const float NIGHT_VISION_INTENSITY          = 0.8f;
        const float NIGHT_VISION_FOCUS_DISTANCE     = 0.0001f;
        const float NIGHT_VISION_RADIUS             = 336.0f;
        const float NIGHT_VISION_GRADIENT_START     = 0.25f;

        protected Vector2 mFocusPosition;
        protected Vector2 mSmoothedFocusPosition;

        private string mAttachmentPointName;

        /// <summary>
        /// Set once save data reports night vision; while it is set, it takes precedence over the
        /// on and off values in every light getter.
        /// </summary>
        private bool mNightVision;

        public THClipOnFlashlight(THHero hero)
        {
            mHero = hero;
            THSpriteData spriteData = DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsData();
            Texture2D texture = DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsTexture();
            mSprite = new THSprite(spriteData, texture);
            mSprite.PlayAnimation("Flashlight", true);
            mSprite.SetPaused(true);

            // Drones take the light from their Muzzle0 attachment and other heroes from a
            // Flashlight attachment; the hero sprite is read as a THSprite that carries that
            // point.
            THSprite heroSprite = hero.GetSprite() as THSprite;
            if(hero is THDrone)
            {
                mAttachmentPointName = "Muzzle0";
            }
            else
            {
                mAttachmentPointName = "Flashlight";
            }
            mSpritePosition = heroSprite.GetAttachmentPoint(mAttachmentPointName);

            // The smoothed positions start settled at the attachment point rather than at zero.
            mSmoothedLightSourcePosition = mSpritePosition;

            mFocusPosition = ComputeFocusPosition();
            mSmoothedFocusPosition = mFocusPosition;
            SetPositionSmoothFrames(7.0f);
        }

        internal void OnRebuildInventory()
        {
            // Night vision is enabled when the hero's save data has it; when the save data lacks
            // it, the flag is left as it is.
            if(mHero.GetSaveData().GetHasNightVision())
            {
                mNightVision = true;
            }
        }

        internal bool HasNightVision()
        {
            return mNightVision;
        }
        
        public Vector2 ComputeFocusPosition()
        {
            // The focus lies along the hero's aim value from the smoothed source, scaled by the
            // current focus distance: 120 when on, and 0.0001 when off or with night vision.
            return mSmoothedLightSourcePosition + mHero.GetAnalogAimingAngle()*GetFocusDistance();
        }

        internal float GetLightIntensity()
        {
            // Night vision is checked before on/off here and in the other light getters, so a hero
            // with night vision gets 0.8 intensity even with the light off.
            if (mNightVision)
            {
                return NIGHT_VISION_INTENSITY;
            }
            else if (mOnOff)
            {
                return ON_INTENSITY;
            }
            else
            {
                return OFF_INTENSITY;
            }
        }

        internal float GetFocusDistance()
        {
            if(mNightVision)
            {
                return NIGHT_VISION_FOCUS_DISTANCE;
            }
            else if (mOnOff)
            {
                return ON_FOCUS_DISTANCE;
            }
            else
            {
                return OFF_FOCUS_DISTANCE;
            }
        }

        internal Vector2 GetSmoothedLightSourcePosition()
        {
            return mSmoothedLightSourcePosition;
        }

        internal Vector2 GetSmoothedFocusPosition()
        {
            return mSmoothedFocusPosition;
        }

        internal float GetLightRadius()
        {
            if (mNightVision)
            {
                return NIGHT_VISION_RADIUS;
            }
            else if (mOnOff)
            {
                return ON_RADIUS;
            }
            else
            {
                return OFF_RADIUS;
            }
        }

        internal float GetLightGradientStart()
        {
            if (mNightVision)
            {
                return NIGHT_VISION_GRADIENT_START;
            }
            else if (mOnOff)
            {
                return ON_GRADIENT_START;
            }
            else
            {
                return OFF_GRADIENT_START;
            }
        }

        internal void SetPositionSmoothFrames(float smoothFrames)
        {
            mPositionSmoothFrames = smoothFrames;
        }

        internal void SetOnOff(bool onoff)
        {
            // Only a real change plays the switch sound. The smoothing is reset to the current
            // sprite position, so the light does not ease across from its previous smoothed
            // position.
            if (mOnOff != onoff)
            {
                mOnOff = onoff;
                DalviLin.mGame.mAudio.mFlipSwitchSound.Play(mHero.GetPosition());
                mSmoothedLightSourcePosition = mSpritePosition;
                mFocusPosition = ComputeFocusPosition();
                mSmoothedFocusPosition = mFocusPosition;
            }
        }

        internal bool GetOnOff()
        {
            return mOnOff;
        }
        
        /// <summary>
        /// Sets the shaded technique's light parameters for foreground tiles. Radius and focus
        /// distance are scaled by FG_TILE_SCALE, so an on light with radius 90 and focus 120
        /// becomes 67.5 and 90, and the gradient start is forced to 0.
        /// </summary>
        internal void SetUpFGTileShaderParams(THRoom room, Effect effect)
        {
            // Scaling to imitate the perspective you get in the character layer.

            float lightRadius = GetLightRadius() * FG_TILE_SCALE;

            Vector2 lightPos = GetSmoothedLightSourcePosition();
            Vector2 lightFocus = GetSmoothedFocusPosition();
            
            Vector2 posToFocus = lightFocus - lightPos;
            float dist = posToFocus.Length() * FG_TILE_SCALE;
            posToFocus.Normalize();

            lightFocus = lightPos + posToFocus*dist;

            effect.CurrentTechnique = effect.Techniques["ShadedTechnique"];

            THGraphics.SetEffectParameter(effect, "LightPos", GetSmoothedLightSourcePosition());
            THGraphics.SetEffectParameter(effect, "LightFocus", lightFocus);
            THGraphics.SetEffectParameter(effect, "LightRadius", lightRadius);
            THGraphics.SetEffectParameter(effect, "LightGradientStart", 0.0f);

            // In a lit room that uses lighting, a switched-off light without night vision
            // contributes nothing and the room's ambient colour applies; otherwise the light is
            // used at its current intensity over a black ambient.
            if (room.UsesLighting() && room.GetLit())
            {
                if (mOnOff || mNightVision)
                {
                    THGraphics.SetEffectParameter(effect, "LightIntensity", GetLightIntensity());
                }
                else
                {
                    THGraphics.SetEffectParameter(effect, "LightIntensity", 0.0f);
                }

                THGraphics.SetEffectParameter(effect, "AmbientLightColor", room.GetAmbientLightColor().ToVector3());
            }
            else
            {
                THGraphics.SetEffectParameter(effect, "LightIntensity", GetLightIntensity());
                THGraphics.SetEffectParameter(effect, "AmbientLightColor", Vector3.Zero);
            }

            // Checked last, so emergency lighting replaces whichever ambient colour was set above.
            if(DalviLin.GetGameplay().UseEmergencyLighting())
            {
                THGraphics.SetEffectParameter(effect, "AmbientLightColor", DalviLin.GetGameplay().GetEmergencyLightingColor().ToVector3());
            }
        }
        
        internal void UpdateSmoothedPosition(float elapsedFrames)
        {
            if (mNightVision)
            {
                // With night vision, the light follows the hero's position with no smoothing, and
                // the focus is recomputed so it sits on that point.
                mSmoothedLightSourcePosition = mHero.GetPosition();
                mSmoothedLightSourcePosition.Y -= 16.0f;       // Up at head level.
                mFocusPosition = ComputeFocusPosition();
                mSmoothedFocusPosition = mFocusPosition;
            }
            else if (mPositionSmoothFrames > 0.0f)
            { 
                // The goal leads the sprite by its velocity times the smoothing frames, so the
                // light runs ahead in the direction of motion.
                Vector2 goalPosition = mSpritePosition + mSpriteVelocity * mPositionSmoothFrames;

                // The two blend weights sum to one. With 7 smoothing frames and 1 elapsed frame,
                // the new position is 1/7 of the goal plus 6/7 of the old one.
                float srcScale = elapsedFrames / mPositionSmoothFrames;
                float dstScale = (mPositionSmoothFrames - elapsedFrames) / mPositionSmoothFrames;

                mSmoothedLightSourcePosition = srcScale*goalPosition + dstScale*mSmoothedLightSourcePosition;
                // Coordinates within 0.01 of the sprite snap to it, so the blend settles exactly
                // instead of creeping.
                if (THUtil.IsEqualFloat(mSmoothedLightSourcePosition.X, mSpritePosition.X, 0.01f))
                {
                    mSmoothedLightSourcePosition.X = mSpritePosition.X;
                }
                if (THUtil.IsEqualFloat(mSmoothedLightSourcePosition.Y, mSpritePosition.Y, 0.01f))
                {
                    mSmoothedLightSourcePosition.Y = mSpritePosition.Y;
                }

                // Snap the smoothed position back if it
                // lags too far behind the sprite.

                Vector2 actualPos = mSpritePosition;
                // If the smoothed source is more than 8 pixels from the attachment point, it jumps
                // straight to it.
                if ((actualPos - mSmoothedLightSourcePosition).Length() > 8.0f)
                {
                    mSmoothedLightSourcePosition = actualPos;
                }

                mFocusPosition = ComputeFocusPosition();
                // The focus is recomputed from the new smoothed source and then blended with the
                // same weights as the source.
                mSmoothedFocusPosition = srcScale * mFocusPosition + dstScale * mSmoothedFocusPosition;
                if (THUtil.IsEqualFloat(mSmoothedFocusPosition.X, mSpritePosition.X, 0.01f))
                {
                    mSmoothedFocusPosition.X = mFocusPosition.X;
                }
                if (THUtil.IsEqualFloat(mSmoothedFocusPosition.Y, mSpritePosition.Y, 0.01f))
                {
                    mSmoothedFocusPosition.Y = mFocusPosition.Y;
                }
            }
        }

        /// <summary>
        /// Copies the smoothing state from another flashlight so this one continues from where the
        /// other is; the smoothed focus ends up equal to the other's unsmoothed focus.
        /// </summary>
        internal void CopyPosition(THClipOnFlashlight other)
        {
            mSmoothedLightSourcePosition = other.mSmoothedLightSourcePosition;
            mSmoothedFocusPosition = other.mSmoothedFocusPosition;
            mPositionSmoothFrames = other.mPositionSmoothFrames;
            mFocusPosition = other.mFocusPosition;
            mSmoothedFocusPosition = other.mFocusPosition;
            mSpritePosition = other.mSpritePosition;
            mSpriteVelocity = other.mSpriteVelocity;
        }

        public void Update(float elapsedFrames)
        {
            // The previous attachment point is kept to derive velocity from this frame's movement.
            Vector2 oldSpritePosition = mSpritePosition;
            THSprite heroSprite = mHero.GetSprite() as THSprite;
            mSpritePosition = heroSprite.GetAttachmentPoint(mAttachmentPointName);
            
            // Zero elapsed frames or no movement give zero velocity. Otherwise speed is distance
            // over frames, capped at 8 pixels per frame; for example, a 20 pixel move in 2 frames
            // gives 10, which is clamped to 8.
            if (elapsedFrames > 0.0f)
            {
                Vector2 spritePositionDifference = mSpritePosition - oldSpritePosition;
                float spriteDifferenceLength = spritePositionDifference.Length();

                if(spriteDifferenceLength > 0.0f)
                { 
                    float spriteSpeed = spriteDifferenceLength / elapsedFrames;
                    if(spriteSpeed > 8.0f)
                    {
                        spriteSpeed = 8.0f;
                    }

                    mSpriteVelocity = Vector2.Normalize(spritePositionDifference) * spriteSpeed;
                }
                else
                {
                    mSpriteVelocity = Vector2.Zero;
                }
            }
            else
            {
                mSpriteVelocity = Vector2.Zero;
            }
            
            UpdateSmoothedPosition(elapsedFrames);

            // Update sprite
            if (mSprite != null && mOnOff)
            {
                // The flashlight sprite copies the attachment's position, the hero sprite's flip
                // and the attachment's sprite frame index, so it only follows the hero while the
                // light is on.
                THAttachmentPointData spriteAttachment = heroSprite.GetAttachment(mAttachmentPointName);
                mSprite.SetPosition(mSpritePosition);
                mSprite.SetFlip(heroSprite.GetFlip());
                mSprite.SetFrameIndex(spriteAttachment.mSpriteIndex);
                mSprite.Update(elapsedFrames);
            }
        }

        public void DrawSprite(SpriteBatch spriteBatch,
                                THCamera camera)
        {
            // Drawn in an immediate batch with the START blend state and the game's sprite effect,
            // and only when switched on.
            if (mSprite != null && mOnOff)
            {
                BlendState blendState = DalviLin.mGraphics.GetBlendState(THRenderType.START);
                Effect spriteEffect = DalviLin.mGame.GetSpriteEffect();
               
                spriteBatch.Begin(
                    SpriteSortMode.Immediate,
                    blendState,
                    SamplerState.PointClamp,
                    DepthStencilState.None,
                    RasterizerState.CullNone,
                    spriteEffect);
                mSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
        }

        internal void DrawLightRadius(SpriteBatch spriteBatch, THCamera camera, Effect effect, THCharacter character)
        {
            // The light area is drawn when night vision is owned, when the light is on, or when
            // the room is unlit; in that last case a switched-off light still adds half of its 0.7
            // off intensity.
            if (mNightVision || mOnOff || !DalviLin.GetGameplay().GetCurrentRoom().GetLit())
            {
                // Save off character effect so we can restore it.
                EffectTechnique charTechnique = effect.CurrentTechnique;

                // The passed effect is also used for character drawing, so its technique is
                // swapped here and restored after End.
                effect.CurrentTechnique = effect.Techniques["LightRadiusTechnique"];

                THGraphics.SetEffectParameter(effect, "LightPos", mSmoothedLightSourcePosition);
                THGraphics.SetEffectParameter(effect, "LightFocus", mSmoothedFocusPosition);
                THGraphics.SetEffectParameter(effect, "LightRadius", GetLightRadius());
                THGraphics.SetEffectParameter(effect, "LightGradientStart", GetLightGradientStart());
                THGraphics.SetEffectParameter(effect, "LightIntensity", GetLightIntensity() * 0.5f);

                RectangleF visibleBounds = camera.GetPixelBounds();

                BlendState blendState = BlendState.Additive;

                spriteBatch.Begin(
                    SpriteSortMode.Immediate,
                    blendState,
                    SamplerState.PointClamp,
                    DepthStencilState.None,
                    RasterizerState.CullNone,
                    effect);

                // A blank texture stretched over the camera's visible pixel bounds runs the light
                // technique over the whole view, added onto what is already drawn.
                spriteBatch.Draw(DalviLin.mGraphics.GetBlankTexture(),
                                    visibleBounds,
                                    Color.White);

                spriteBatch.End();

                // Restore effect and draw settings.
                effect.CurrentTechnique = charTechnique;
            }
        }
    }
}
