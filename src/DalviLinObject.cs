using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelveRex
{
    /// <summary>
    /// Root of every object that lives in a room: characters, items, doors, portals, save
    /// stations and particle objects. The room calls Update once a frame, which runs
    /// UpdateInternal (the subclass logic) and then UpdateSprite, and draws each object through
    /// DrawLayer for the layer being rendered. Bounds come from the sprite unless overridden.
    /// </summary>
    class DalviLinObject
    {
        #region Fields

        public Vector2 mPosition;
        public Vector2 mVelocity;
        public THBaseSprite mSprite;

        public bool mIsAlive = true;
        public bool mIsDying;
        protected bool mPaused;

        /// <summary>
        /// Position at the start of the current update, so movers can tell how far they moved
        /// this frame.
        /// </summary>
        protected Vector2 mLastPosition;

        /// <summary>
        /// Whether the visual bounds touch the camera view. Refreshed every update unless
        /// mUpdateVisibility is cleared.
        /// </summary>
        protected bool mIsVisible = true;
        protected bool mUpdateVisibility = true;

        /// <summary>
        /// Set when another object draws this one itself (through CustomDraw); the room then
        /// skips it.
        /// </summary>
        protected bool mUseCustomDraw;

        protected THButtonPromptDetectionType mButtonPromptDetectionType = THButtonPromptDetectionType.NONE;

        #endregion

        #region Construction

        public DalviLinObject()
        {
        }

        public DalviLinObject(Vector2 position)
        {
            mPosition = position;
            mLastPosition = position;
        }

        #endregion

        #region Wave Motion

        /// <summary>
        /// Offset on a circle or ellipse that follows the music beat. The phase is elapsedFrames
        /// in beats plus beatOffset; wavePerBeatX/Y are cycles per beat on each axis. Equal rates
        /// and amplitudes give a circle (cosine on X, sine on Y).
        /// </summary>
        public static Vector2 ComputeWaveMotion(float elapsedFrames, float beatOffset, float wavePerBeatX, float wavePerBeatY, float amplitudeX, float amplitudeY)
        {
            float beats = elapsedFrames / DalviLin.mGame.mAudio.GetFramesPerBeat() + beatOffset;
            return new Vector2(
                (float)Math.Cos(beats * wavePerBeatX * MathHelper.TwoPi) * amplitudeX,
                (float)Math.Sin(beats * wavePerBeatY * MathHelper.TwoPi) * amplitudeY);
        }

        /// <summary>
        /// As ComputeWaveMotion, but each axis follows a triangle wave between -amplitude and
        /// +amplitude, so the motion is linear with sharp turns.
        /// </summary>
        public static Vector2 ComputeTriangleWaveMotion(float elapsedFrames, float beatOffset, float wavePerBeatX, float wavePerBeatY, float amplitudeX, float amplitudeY)
        {
            float beats = elapsedFrames / DalviLin.mGame.mAudio.GetFramesPerBeat() + beatOffset;
            return new Vector2(
                ComputeTriangleWave(beats * wavePerBeatX) * amplitudeX,
                ComputeTriangleWave(beats * wavePerBeatY) * amplitudeY);
        }

        /// <summary>
        /// Triangle wave of period 1: 0 at phase 0, 1 at 0.25, 0 at 0.5, -1 at 0.75.
        /// </summary>
        private static float ComputeTriangleWave(float phase)
        {
            float t = phase - (float)Math.Floor(phase);
            if (t < 0.25f)
            {
                return t * 4.0f;
            }
            if (t < 0.75f)
            {
                return 2.0f - t * 4.0f;
            }
            return t * 4.0f - 4.0f;
        }

        #endregion

        #region Accessors

        public Vector2 GetPosition()
        {
            return mPosition;
        }

        public virtual void SetPosition(Vector2 position)
        {
            mPosition = position;
            if (mSprite != null)
            {
                mSprite.SetPosition(position);
            }
        }

        public Vector2 GetLastPosition()
        {
            return mLastPosition;
        }

        public Vector2 GetVelocity()
        {
            return mVelocity;
        }

        public void SetVelocity(Vector2 velocity)
        {
            mVelocity = velocity;
        }

        public THBaseSprite GetSprite()
        {
            return mSprite;
        }

        public void SetSprite(THBaseSprite sprite)
        {
            mSprite = sprite;
        }

        public void SetPaused(bool onoff)
        {
            mPaused = onoff;
        }

        public bool GetPaused()
        {
            return mPaused;
        }

        public void SetUseCustomDraw(bool onoff)
        {
            mUseCustomDraw = onoff;
        }

        internal virtual string GetName()
        {
            return GetType().Name;
        }

        internal virtual Texture2D GetTexture()
        {
            return mSprite != null ? mSprite.GetTexture() : null;
        }

        #endregion

        #region Life

        public bool IsAlive()
        {
            return mIsAlive;
        }

        public void SetIsAlive(bool onoff)
        {
            mIsAlive = onoff;
        }

        public bool IsDying()
        {
            return mIsDying;
        }

        public bool IsDyingOrDead()
        {
            return mIsDying || !mIsAlive;
        }

        /// <summary>
        /// Removes the object without any death effects; the room drops dead objects.
        /// </summary>
        public void SetDead()
        {
            mIsAlive = false;
            mIsDying = false;
        }

        /// <summary>
        /// Subclasses add their death effects and then call the base, which marks the object dead.
        /// </summary>
        public virtual void Die()
        {
            SetDead();
        }

        internal virtual bool IsTargetable()
        {
            return mIsAlive && !mIsDying;
        }

        public virtual bool IsHackable()
        {
            return false;
        }

        public virtual void Shutdown()
        {
        }

        #endregion

        #region Bounds

        public virtual RectangleF GetVisualBounds()
        {
            if (mSprite != null)
            {
                return mSprite.GetVisualBounds();
            }
            return new RectangleF(mPosition.X, mPosition.Y, 0, 0);
        }

        /// <summary>
        /// The rectangle used for distances and placement (button prompts, transitions): the
        /// world collision bounds.
        /// </summary>
        public virtual RectangleF GetBoundingRect()
        {
            return GetWorldCollisionBounds().CreateBoundingRect();
        }

        public virtual THCollidable GetWorldCollisionBounds()
        {
            if (mSprite != null)
            {
                return mSprite.GetWorldCollisionBounds();
            }
            return new THCollidable(mPosition, Vector2.Zero);
        }

        public virtual THCollidable GetLocalCollisionBounds()
        {
            if (mSprite != null)
            {
                return mSprite.GetLocalCollisionBounds();
            }
            return new THCollidable();
        }

        internal virtual bool HasHitBounds()
        {
            return mSprite != null && mSprite.HasHitBounds();
        }

        internal virtual THCollidable GetWorldHitBounds()
        {
            if (mSprite != null)
            {
                return mSprite.GetWorldHitBounds();
            }
            return new THCollidable(mPosition, Vector2.Zero);
        }

        public THCollidable GetLocalHitBounds()
        {
            if (mSprite != null)
            {
                return mSprite.GetLocalHitBounds();
            }
            return new THCollidable();
        }

        public virtual THCollidable GetWorldHurtBounds()
        {
            if (mSprite != null)
            {
                return mSprite.GetWorldHurtBounds();
            }
            return new THCollidable(mPosition, Vector2.Zero);
        }

        public virtual THCollidable GetLocalHurtBounds()
        {
            if (mSprite != null)
            {
                return mSprite.GetLocalHurtBounds();
            }
            return new THCollidable();
        }

        #endregion

        #region Button Prompt

        internal virtual THButtonPromptDetectionType GetButtonPromptDetectionType()
        {
            return mButtonPromptDetectionType;
        }

        public virtual RectangleF GetButtonPromptBoundingRect()
        {
            return GetBoundingRect();
        }

        internal virtual void GetButtonPromptInfo(out string text, out THInputActions action, out THButtonPromptPositioningType positioningType, out Vector2 offset)
        {
            text = null;
            action = THInputActions.NONE;
            positioningType = THButtonPromptPositioningType.ABOVE_OBJECT;
            offset = Vector2.Zero;
        }

        /// <summary>
        /// Called when the hero presses the prompted action; returns true when the object used it.
        /// </summary>
        internal virtual bool OnButtonPrompt(THInputActions action)
        {
            return false;
        }

        /// <summary>
        /// Asks the button prompt to show for this object when the hero is where the detection
        /// type wants it. The prompt picks the nearest requester each frame.
        /// </summary>
        private void UpdateButtonPrompt()
        {
            THButtonPromptDetectionType detectionType = GetButtonPromptDetectionType();
            if (detectionType == THButtonPromptDetectionType.NONE || !DalviLin.IsGameplay())
            {
                return;
            }

            THHero hero = DalviLin.GetGameplay().GetHero();
            if (hero == null || hero.IsDyingOrDead())
            {
                return;
            }

            RectangleF bounds = GetButtonPromptBoundingRect();
            RectangleF heroBounds = hero.GetBoundingRect();
            bool show = false;

            switch (detectionType)
            {
                case THButtonPromptDetectionType.BOUNDS_IN_FRONT_OF_HERO:
                    // Overlapping the hero, on the side the hero faces.
                    if (bounds.Intersects(heroBounds))
                    {
                        float side = bounds.Center.X - heroBounds.Center.X;
                        show = hero.GetFacing() == THFacingDirs.Left ? side <= 0 : side >= 0;
                    }
                    break;
                case THButtonPromptDetectionType.BOUNDS_CONTAINS_HERO_CENTER:
                    show = bounds.ContainsMore(heroBounds.Center);
                    break;
                case THButtonPromptDetectionType.BOUNDS_CONTAINS_HERO_VISUAL:
                    RectangleF heroVisual = hero.GetVisualBounds();
                    show = bounds.ContainsMore(heroVisual.GetTopLeft()) && bounds.ContainsMore(heroVisual.GetBottomRight());
                    break;
            }

            if (show)
            {
                DalviLin.GetGameplay().GetButtonPrompt().ReqestShow(this);
            }
        }

        #endregion

        #region Room Events

        internal virtual void OnAddedToRoom(THRoom room)
        {
        }

        public virtual void OnRoomEnter(THRoom room)
        {
        }

        public virtual void OnRoomExit(THRoom room)
        {
        }

        public virtual void OnRoomActivate()
        {
        }

        public virtual void OnRoomDeactivate()
        {
        }

        public virtual void OnHeroDied()
        {
        }

        public virtual void OnHeroSpawned()
        {
        }

        internal virtual void UpdatePowerState(bool doFade, string switchName)
        {
        }

        #endregion

        #region Update

        /// <summary>
        /// Per-frame order: remember the position, subclass logic, sprite, visibility, prompt.
        /// </summary>
        public virtual void Update(float elapsedFrames)
        {
            mLastPosition = mPosition;

            UpdateInternal(elapsedFrames);
            UpdateSprite(elapsedFrames);

            if (mUpdateVisibility && DalviLin.IsGameplay())
            {
                mIsVisible = DalviLin.GetGameplay().GetCamera().GetFloatBounds().IntersectsMore(GetVisualBounds());
            }

            UpdateButtonPrompt();
        }

        /// <summary>
        /// Keeps the sprite where the object is, without running any logic. Used while the room
        /// is frozen, for example during transitions.
        /// </summary>
        public virtual void UpdateVisualOnly(float elapsedFrames)
        {
            if (mSprite != null)
            {
                mSprite.SetPosition(mPosition);
            }
            UpdateSprite(elapsedFrames);
        }

        /// <summary>
        /// Subclasses run their logic and then call the base, which moves the sprite to the
        /// object's position.
        /// </summary>
        protected virtual void UpdateInternal(float elapsedFrames)
        {
            if (mSprite != null)
            {
                mSprite.SetPosition(mPosition);
            }
        }

        protected virtual void UpdateSprite(float elapsedFrames)
        {
            if (mSprite != null)
            {
                mSprite.Update(elapsedFrames);
            }
        }

        #endregion

        #region Draw

        /// <summary>
        /// Draws the object's part of one render layer. Objects drawn by another object (custom
        /// draw) are skipped.
        /// </summary>
        public void DrawLayer(SpriteBatch spriteBatch, THCamera camera, Effect effect, THRenderLayer renderLayer)
        {
            if (mUseCustomDraw)
            {
                return;
            }

            switch (renderLayer)
            {
                case THRenderLayer.BG:
                    DrawBG(spriteBatch, camera, effect);
                    break;
                case THRenderLayer.Character:
                    Draw(spriteBatch, camera, effect);
                    break;
                case THRenderLayer.PreFG:
                    DrawPreFG(spriteBatch, camera, effect);
                    break;
                case THRenderLayer.PostFG:
                    DrawPostFG(spriteBatch, camera, effect);
                    break;
            }
        }

        /// <summary>
        /// Draws the sprite in its own batch with the given effect; the camera reaches the
        /// shaders through the effect's viewport parameters.
        /// </summary>
        public virtual void Draw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            if (mSprite != null && mSprite.GetVisible())
            {
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, effect);
                mSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
        }

        /// <summary>
        /// Called by the object that owns this one when mUseCustomDraw is set.
        /// </summary>
        public virtual void CustomDraw(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
            Draw(spriteBatch, camera, effect);
        }

        public virtual void DrawBG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
        }

        public virtual void DrawPreFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
        }

        public virtual void DrawPostFG(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
        }

        public virtual void DrawLighting(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
        }

        public virtual void DrawGlow(SpriteBatch spriteBatch, THCamera camera, Effect effect)
        {
        }

        public virtual void DrawWeapons(SpriteBatch spriteBatch, THCamera camera)
        {
        }

        #endregion
    }
}
