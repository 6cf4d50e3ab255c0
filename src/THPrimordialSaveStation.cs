/*
 * A save station in which an egg sprite slides along a shaft between open and closed positions,
 * with a glow that fades in while the hero may save. On each update it checks whether the hero's
 * offset position is inside the station bounds and drives the glow fade from that. It then steps
 * any OPENING or CLOSING slide, smoothing the egg position and deriving sprite frames from the
 * distance travelled. Saving pauses the character and pushes a UI state holding this station, and
 * a flag blocks a second save until the hero leaves. THUpstreamPort keeps this but pushes a
 * transition state and can be disabled by a key point.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    internal class THPrimordialSaveStation : THSaveStation
    {
        #region Type Declarations

        /// <summary>
        /// Direction in which the glow alpha is moving; in FADE_OUT the sprite is also hidden once
        /// the fade count reaches zero.
        /// </summary>
        enum THPrimordialSaveStationGlowState
        {
            FADE_IN,
            FADE_OUT,
        }

        #endregion

        private THMapObject mMapObject;
        private THCollidable mSaveStationBounds;
        private THSprite mShaftSprite;
        private THSprite mGlowSprite;
        /// <summary>
        /// Frames for the glow alpha to go from 0 to 192, or back.
        /// </summary>
        public static float GLOW_FADE_DURATION = 30;
        /// <summary>
        /// Distance in pixels between the egg's closed position at the bounds' bottom center and
        /// its open position.
        /// </summary>
        public static float EGG_OPEN_OFFSET = 144;
        /// <summary>
        /// Distance in pixels of the shaft sprite above the egg; UpdateInternal reapplies it on
        /// every update.
        /// </summary>
        public static float SHAFT_Y_OFFSET = 64;
        /// <summary>
        /// Base frame counts for the opening and closing slides, multiplied by mDurationScale.
        /// </summary>
        public static float EGG_OPEN_DURATION = 240;
        public static float EGG_CLOSE_DURATION = 240;
        /// <summary>
        /// Animation frames advanced per pixel of egg travel; a full 144-pixel slide gives 72
        /// frames.
        /// </summary>
        public static float ANIM_FRAMES_PER_DISTANCE = 0.5f;
        /// <summary>
        /// Starts OPEN, which matches the constructor placing the egg at mEggOpenPos.
        /// </summary>
        private THPrimordialSaveStationState mState = THPrimordialSaveStationState.OPEN;
        private Vector2 mEggClosedPos;
        private Vector2 mEggOpenPos;
        private THPrimordialSaveStationGlowState mGlowState;
        /// <summary>
        /// Set by UpdateCharacterInBounds on each update and read by CanSave.
        /// </summary>
        private bool mCharacterInBounds;
        /// <summary>
        /// Multiplies EGG_OPEN_DURATION and EGG_CLOSE_DURATION; a scale of 0.5 turns a 240-frame
        /// slide into 120 frames.
        /// </summary>
        private float mDurationScale = 1;
        /// <summary>
        /// Frames elapsed in the current OPENING or CLOSING slide; Open and Close reset it to 0.
        /// </summary>
        private float mFrameCount;
        /// <summary>
        /// Current glow fade position, kept between 0 and GLOW_FADE_DURATION.
        /// </summary>
        private float mGlowFadeCount;
        /// <summary>
        /// Set on save and cleared by CanSave when the hero is out of bounds, so each visit to the
        /// station allows one save.
        /// </summary>
        private bool mJustSavedOrLoaded;

        public THPrimordialSaveStation(THMapObject mapObject, ContentManager content, string animation, RectangleF bounds) :
            base(bounds.GetBottomCenter())
        {
            // All three sprites share one sprite sheet and texture and differ only in the
            // animation they play.
            THSpriteSheetData spriteSheetData = (THSpriteSheetData)THXMLDataLoader.Deserialize("Content/Art/Sprites/Packed/SaveStations.xml", typeof(THSpriteSheetData));
            THSpriteData spriteData = spriteSheetData.mSpriteData;
            Texture2D spriteTexture = content.Load<Texture2D>("Art/Sprites/Packed/" + spriteData.mTextureName);

            mMapObject = mapObject;
            mSaveStationBounds = new THCollidable(bounds);
            mSprite = new THSprite(spriteData, spriteTexture);
            mShaftSprite = new THSprite(spriteData, spriteTexture);
            mGlowSprite = new THSprite(spriteData, spriteTexture);

            // position the sprites
            mEggClosedPos = bounds.GetBottomCenter();
            mEggOpenPos = mEggClosedPos;
            mEggOpenPos.Y -= EGG_OPEN_OFFSET;

            mSprite.PlayAnimation(animation, true);
            mSprite.SetPosition(mEggOpenPos);
            // Egg and shaft are paused because UpdateInternal sets their frame indices directly
            // from the egg's travel.
            mSprite.SetPaused(true);

            Vector2 shaftPos = mEggOpenPos;
            shaftPos.Y -= SHAFT_Y_OFFSET;
            mShaftSprite.PlayAnimation(animation + "Shaft", true);
            mShaftSprite.SetPosition(shaftPos);
            mShaftSprite.SetPaused(true);

            Vector2 glowPos = mEggClosedPos;
            mGlowSprite.PlayAnimation("Glow", true);
            mGlowSprite.SetPosition(glowPos);
            mGlowSprite.SetPaused(false);
            // Unlike the egg and shaft, the glow runs its own animation; it starts hidden and
            // stretched four times wide, with a cyan tint at alpha 192 that UpdateInternal later
            // overrides.
            mGlowSprite.SetLockToBeat(true);
            Color tint = Color.Cyan;
            tint.A = 192;
            mGlowSprite.SetTint(tint);
            mGlowSprite.SetVisible(false);
            mGlowSprite.SetScale(new Vector2(4, 1));

            mButtonPromptDetectionType = THButtonPromptDetectionType.BOUNDS_CONTAINS_HERO_CENTER;
        }

        public override THCollidable GetWorldCollisionBounds()
        {
            return mSaveStationBounds;
        }

        internal override string GetName()
        {
            return mMapObject.mName;
        }

        internal THMapObject GetMapObject()
        {
            return mMapObject;
        }

        internal THSprite GetShaftSprite()
        {
            return mShaftSprite;
        }

        internal void SetDurationScale(float scale)
        {
            mDurationScale = scale;
        }

        internal void SetJustSavedOrLoaded(bool onoff)
        {
            mJustSavedOrLoaded = onoff;
        }

        internal override THButtonPromptDetectionType GetButtonPromptDetectionType()
        {
            // This calls CanSave, which may also clear mJustSavedOrLoaded; the prompt is offered
            // only while a save is possible.
            if (CanSave(DalviLin.GetGameplay().GetHero()))
            {
                return base.GetButtonPromptDetectionType();
            }
            return THButtonPromptDetectionType.NONE;
        }

        internal void SetGlowVisible(bool onoff)
        {
            if (onoff)
            {
                // The sound and the visibility change happen only when switching into FADE_IN,
                // because UpdateInternal calls this on every update.
                if (mGlowState != THPrimordialSaveStationGlowState.FADE_IN)
                {
                    DalviLin.mGame.mAudio.mSaveStationActivateSound.Play();
                    mGlowState = THPrimordialSaveStationGlowState.FADE_IN;
                    mGlowSprite.SetVisible(true);
                }
            }
            else
            {
                // Turning the glow off only starts the fade; UpdateInternal hides the sprite once
                // the count reaches zero.
                mGlowState = THPrimordialSaveStationGlowState.FADE_OUT;
            }
        }

        internal bool GetCharacterInBounds()
        {
            return mCharacterInBounds;
        }

        internal void UpdateCharacterInBounds(THCharacter character)
        {
            // The point tested is the character position moved up by 8 in Y.
            Vector2 center = character.GetPosition();
            center.Y -= 8;
            RectangleF cb = mSaveStationBounds.CreateBoundingRect();
            mCharacterInBounds = cb.Contains(center.X, center.Y);
        }

        internal override bool OnButtonPrompt(THInputActions action)
        {
            if (action == THInputActions.Up)
            {
                THHero hero = DalviLin.GetGameplay().GetHero();
                THHeroStates state = hero.GetStateType();
                bool inAttack = hero.IsInAttackAnim();
                if(state==THHeroStates.IDLE && !inAttack)
                {
                    // A save starts from the prompt only while the hero is idle and not in an
                    // attack animation; other actions and states are ignored, and the method
                    // returns false either way.
                    Save(hero);
                }
            }
            return false;
        }

        internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
        {
            text = "PROMPT_SAVE";
            action = THInputActions.Up;
            positioningType = THButtonPromptPositioningType.BELOW_OBJECT;
            offset = Vector2.Zero;
        }

        internal virtual bool CanSave(THCharacter character)
        {
            // The early returns leave mJustSavedOrLoaded untouched, so the flag is cleared only
            // when an unpaused hero is seen outside the bounds.
            if (character.GetInputPaused())
            {
                return false;
            }
            if (!(character is THHero))
            {
                return false;
            }
            if (mCharacterInBounds && mJustSavedOrLoaded==false)
            {
                return true;
            }
            else if (mCharacterInBounds==false)
            {
                // Leaving the bounds re-arms the station: a hero who has saved must step out and
                // back in before CanSave returns true again.
                mJustSavedOrLoaded = false;
            }
            return false;
        }

        internal override bool Save(THCharacter character)
        {
            if (CanSave(character))
            {
                // Setting the flag makes CanSave false while the hero stays in bounds, which drops
                // the prompt and fades the glow after the save.
                mJustSavedOrLoaded = true;
                character.SetPaused(true);
                DalviLin.mGame.AddUIState(new THPrimordialSaveStationSaveState(character, this, null));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Snaps the egg and shaft to the closed position without animating.
        /// </summary>
        internal void SetClosed()
        {
            mState = THPrimordialSaveStationState.CLOSED;
            mSprite.SetPosition(mEggClosedPos);
            Vector2 shaftPos = mEggClosedPos;
            shaftPos.Y -= SHAFT_Y_OFFSET;
            mShaftSprite.SetPosition(shaftPos);
        }

        internal void Close()
        {
            // Starts from the open pose and slides toward the closed position over
            // EGG_CLOSE_DURATION times mDurationScale frames.
            SetOpen();
            SetGlowVisible(false);
            mState = THPrimordialSaveStationState.CLOSING;
            mFrameCount = 0;
            DalviLin.mGame.mAudio.mSlidingDoorOpenSound.Play(mSprite.GetPosition());
        }

        internal void SetOpen()
        {
            mState = THPrimordialSaveStationState.OPEN;
            mSprite.SetPosition(mEggOpenPos);
            Vector2 shaftPos = mEggOpenPos;
            shaftPos.Y -= SHAFT_Y_OFFSET;
            mShaftSprite.SetPosition(shaftPos);
        }

        internal void Open()
        {
            // Mirror of Close: snaps to the closed pose, then UpdateInternal slides the egg open.
            SetClosed();
            mState = THPrimordialSaveStationState.OPENING;
            mFrameCount = 0;
            DalviLin.mGame.mAudio.mSlidingDoorOpenSound.Play(mSprite.GetPosition());
        }

        internal THPrimordialSaveStationState GetState()
        {
            return mState;
        }

        protected override void UpdateInternal(float elapsedFrames)
        {
            // update prompt for saving
            UpdateCharacterInBounds(DalviLin.GetGameplay().GetHero());
            if (CanSave(DalviLin.GetGameplay().GetHero()))
            {
                SetGlowVisible(true);
            }
            else
            {
                SetGlowVisible(false);
            }


            // update glow
            if (mGlowState == THPrimordialSaveStationGlowState.FADE_IN)
            {
                mGlowFadeCount += elapsedFrames;
                mGlowFadeCount = Math.Min(mGlowFadeCount, GLOW_FADE_DURATION);
            }
            else if (mGlowState == THPrimordialSaveStationGlowState.FADE_OUT)
            {
                mGlowFadeCount -= elapsedFrames;
                mGlowFadeCount = Math.Max(0, mGlowFadeCount);
                // Hiding waits until the count reaches zero, so the fade-out plays until the glow
                // is fully transparent.
                if (mGlowFadeCount == 0)
                {
                    mGlowSprite.SetVisible(false);
                }
            }
            if (mGlowSprite.GetVisible())
            {
                // With GLOW_FADE_DURATION 30, a fade count of 15 gives frac 0.5 and a tint alpha
                // of 96.
                float frac = mGlowFadeCount / GLOW_FADE_DURATION;
                Color start = Color.Cyan;
                start.A = 0;
                Color end = start;
                end.A = 192;
                Color tint = Color.Lerp(start,end, frac);
                mGlowSprite.SetTint(tint);
            }

            switch (mState)
            {
                case THPrimordialSaveStationState.OPENING:
                {
                    // SmoothStep eases the egg from closed to open. Halfway through, percent 0.5
                    // maps to the midpoint, which is 72 pixels of travel. That gives frames 36 and
                    // an egg frame of 37 modulo its key frame count, and the shaft frame counts
                    // down from its last frame.
                    float duration = EGG_OPEN_DURATION * mDurationScale;
                    mFrameCount += elapsedFrames;
                    float percent = MathHelper.Clamp(mFrameCount / duration, 0, 1);
                    Vector2 pos;
                    Vector2.SmoothStep(ref mEggClosedPos, ref mEggOpenPos, percent, out pos);
                    int frames = (int)(Math.Abs(mEggClosedPos.Y - pos.Y) * ANIM_FRAMES_PER_DISTANCE);
                    int currentFrame = (frames + 1) % mSprite.GetCurrentAnimation().GetKeyFrameCount();
                    mSprite.SetFrameIndex(currentFrame);
                    mSprite.SetPosition(pos);
                    
                    int shaftFrame = frames % mShaftSprite.GetCurrentAnimation().GetKeyFrameCount();
                    // The shaft frame is taken from the end backwards, so its frame index moves
                    // opposite to the egg's.
                    mShaftSprite.SetFrameIndex(mShaftSprite.GetCurrentAnimation().GetKeyFrameCount() - 1 - shaftFrame);

                    // The clamp on percent holds the egg at the open position if mFrameCount
                    // overshoots; the state change and end sound happen on the first update at or
                    // past the duration.
                    if (mFrameCount >= duration)
                    {
                        mState = THPrimordialSaveStationState.OPEN;
                        DalviLin.mGame.mAudio.mSlidingDoorHitTopSound.Play(mSprite.GetPosition());
                    }
                    break;
                }

                case THPrimordialSaveStationState.CLOSING:
                {
                    float duration = EGG_CLOSE_DURATION * mDurationScale;
                    mFrameCount += elapsedFrames;
                    float percent = MathHelper.Clamp(mFrameCount / duration, 0, 1);
                    Vector2 pos;
                    // Same as OPENING with the endpoints swapped; frames are still measured from
                    // the closed position, so they count down as the egg approaches it.
                    Vector2.SmoothStep(ref mEggOpenPos, ref mEggClosedPos, percent, out pos);
                    int frames = (int)(Math.Abs(mEggClosedPos.Y - pos.Y) * ANIM_FRAMES_PER_DISTANCE);
                    int currentFrame = (frames + 1) % mSprite.GetCurrentAnimation().GetKeyFrameCount();
                    mSprite.SetFrameIndex(currentFrame);
                    mSprite.SetPosition(pos);
                    // The count check keeps the modulo from dividing by zero when the shaft
                    // animation has no key frames.
                    if (mShaftSprite.GetCurrentAnimation().GetKeyFrameCount() > 0)
                    {
                        int shaftFrame = frames % mShaftSprite.GetCurrentAnimation().GetKeyFrameCount();
                        mShaftSprite.SetFrameIndex(mShaftSprite.GetCurrentAnimation().GetKeyFrameCount() - 1 - shaftFrame);
                    }

                    if (mFrameCount >= duration)
                    {
                        mState = THPrimordialSaveStationState.CLOSED;
                        DalviLin.mGame.mAudio.mSlidingDoorHitTopSound.Play(mSprite.GetPosition());
                    }
                    break;
                }

                case THPrimordialSaveStationState.CLOSED:
                {
                    break;
                }
            }

            mSprite.Update(elapsedFrames);
            // In every state, the shaft is placed SHAFT_Y_OFFSET above the egg's current position
            // on each update.
            Vector2 shaftPos = mSprite.GetPosition();
            shaftPos.Y -= SHAFT_Y_OFFSET;
            mShaftSprite.SetPosition(shaftPos);
            mShaftSprite.Update(elapsedFrames);

            mGlowSprite.Update(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            // The effect argument is replaced with the game's sprite effect, and the technique
            // chosen here stays selected when base.Draw receives it.
            effect = DalviLin.mGame.GetSpriteEffect();
            effect.CurrentTechnique = effect.Techniques["TintedAdditiveTechnique"];

            // The shaft is drawn with non-premultiplied blending and wrapped sampling, then the
            // glow in a separate batch with additive blending, both before base.Draw.
            spriteBatch.Begin(SpriteSortMode.Immediate,
                      BlendState.NonPremultiplied,
                      SamplerState.PointWrap,
                      DepthStencilState.None,
                      RasterizerState.CullNone,
                      effect
            );
            mShaftSprite.Draw(spriteBatch);
            spriteBatch.End();

            spriteBatch.Begin(SpriteSortMode.Deferred,
                      BlendState.Additive,
                      SamplerState.PointClamp,
                      DepthStencilState.None,
                      RasterizerState.CullNone,
                      effect
            );
            mGlowSprite.Draw(spriteBatch);
            spriteBatch.End();

            base.Draw(spriteBatch, camera, effect);
        }
    }

    class THUpstreamPort : THPrimordialSaveStation
    {
        /// <summary>
        /// Key point name read from the map object; once the current save marks it completed, the
        /// port can no longer be used.
        /// </summary>
        private string mDisableKeyPoint;

        public THUpstreamPort(THMapObject mapObject, ContentManager content, string animation, RectangleF bounds) :
            base(mapObject, content, animation, bounds)
        {
            mDisableKeyPoint = mapObject.GetProperty("DisableKeyPoint");
        }

        internal override void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
        {
            text = "PROMPT_ENTER";
            action = THInputActions.Up;
            positioningType = THButtonPromptPositioningType.BELOW_OBJECT;
            offset = Vector2.Zero;
        }

        internal override bool Save(THCharacter character)
        {
            // Unlike the base Save, this does not set mJustSavedOrLoaded; the transition state
            // receives the station and the hero.
            if (CanSave(character))
            {
                character.SetPaused(true);
                DalviLin.mGame.AddUIState(new THUpstreamPortTransition(this, (THHero)character));
                return true;
            }
            return false;
        }

        internal override bool CanSave(THCharacter character)
        {
            // A null or empty key point never disables the port.
            if(!String.IsNullOrEmpty(mDisableKeyPoint) && DalviLin.mGame.GetCurrentSave().IsCompleted(mDisableKeyPoint))
            {
                return false;
            }
            return base.CanSave(character);
        }

        /// <summary>
        /// Adds nothing to the base update; Draw below likewise only forwards.
        /// </summary>
        protected override void UpdateInternal(float elapsedFrames)
        {
            base.UpdateInternal(elapsedFrames);
        }

        public override void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            base.Draw(spriteBatch, camera, effect);
        }
    }
}
