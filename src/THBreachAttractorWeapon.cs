/*
 * Pulls the nearest breach portal in the current room toward the hero. Fire only checks that some
 * portal exists and switches attraction on; after that, each Update picks the closest portal again
 * and moves its bounding rectangle toward the hero until the gap is at most MAX_SPEED pixels, and
 * then EndAttraction stops it. The attraction flag, speed, direction, vortex scale and looping
 * sound are static, so every instance, including those built for the "BreachAttractorDrone" name,
 * shares one attraction. While the vortex scale is above zero, a vortex sprite follows the hero's
 * flashlight source and DrawCharacter draws it additively. Leaving the room or unequipping ends
 * attraction and pauses the sound.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace WelveRex
{
    [THFactory(typeof(THBreachAttractorWeapon))]
    class THBreachAttractorWeapon : THWeapon
    {
        private static THSoundEffect sBreachAttractorSound = null;
        private static bool sSoundPlaying = false;
        private static bool sAttracting = false;
        /// <summary>
        /// Grows by 0.05 per frame while attracting and shrinks at the same rate afterwards,
        /// clamped to 0..1, so the vortex takes 20 frames to appear fully and 20 frames to vanish.
        /// </summary>
        private static float sVortexScale = 0.0f;
        /// <summary>
        /// Pull speed in pixels per frame, ramped by ACCELERATION up to MAX_SPEED and reset to zero
        /// when attraction ends; like mAttractDirection it is static, so it is shared by every
        /// instance.
        /// </summary>
        private static float mCurrentSpeed = 0.0f;
        private static Vector2 mAttractDirection = Vector2.Zero;
        
        private THHero mHero;
        private THSprite sVortexSprite;
        private const float VORTEX_SCALE_PER_FRAME = 0.05f;
        private const float MAX_SPEED = 2.0f;
        private const float ACCELERATION = 0.05f;
        /// <summary>
        /// The portal anchor is its bottom centre raised by this many pixels; Update converts
        /// between this anchor and the rectangle's top-left corner.
        /// </summary>
        private const float PORTAL_BOTTOM_OFFSET = 8.0f;

        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("BreachAttractor", Create);
            THWeaponFactory.AddDelegate("BreachAttractorDrone", Create);
        }

        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THBreachAttractorWeapon(content, weaponData, spriteData, texture);
        }

        public THBreachAttractorWeapon(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) : base(content, weaponData, spriteData, texture)
        {
            // The looping sound is fetched, set to loop and paused only for the first instance;
            // later instances reuse it, and sSoundPlaying tracks whether it is currently audible.
            if (sBreachAttractorSound == null)
            {
                sBreachAttractorSound = DalviLin.mGame.mAudio.mBreachAttractorSound;
                sBreachAttractorSound.SetLooped(true);
                sBreachAttractorSound.Pause();
            }

            if(sVortexSprite == null)
            {
                // The vortex animation is started looping here, but the sprite is only updated and
                // drawn while sVortexScale is above zero.
                sVortexSprite = new THSprite(
                    DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsData(),
                    DalviLin.GetGameplay().GetEffectsManager().GetSpriteEffectsTexture());
                sVortexSprite.PlayAnimation("BreachAttactorVortex", true);
            }
        }

        public override void Shutdown()
        {
            base.Shutdown();
        }

        public override bool RequiresUpdate()
        {
            // Keeps the weapon updating after attraction ends until the vortex has shrunk to
            // nothing.
            return sAttracting || sVortexScale > 0.0f;
        }

        public override void Unequip()
        {
            base.Unequip();

            EndAttraction();
        }

        internal override void Interrupt()
        {
            base.Interrupt();
        }

        internal override void OnRoomExit()
        {
            base.OnRoomExit();

            EndAttraction();
        }

        internal override bool CanChangeFacing()
        {
            return true;
        }

        internal override bool CanChangeState()
        {
            return true; 
        }

        public override bool CanUnequip()
        {
            // Unequipping is refused while a portal is being pulled.
            return !sAttracting;
        }

        internal override THHeroStates ExcludedHeroStates()
        {
            return THHeroStates.NONE;
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            // Only the existence of a portal is checked here; the portal found is not stored,
            // because Update searches again every frame.
            Vector2 firingPosition = character.GetWorldCollisionBounds().mCenter;

            THBreachPortal targetPortal;
            if (FindTargetPortal(firingPosition, out targetPortal))
            {
                sAttracting = true;
            }
            else
            {
                DalviLin.mGame.mAudio.mGenericInvalidSound.Play();
            }
        }

        /// <summary>
        /// Linear search over the room's objects for the THBreachPortal whose bounding-rectangle
        /// centre is nearest firingPosition; it returns false with a null portal when the room has
        /// none. On equal distances the first portal met is kept, because only a strictly shorter
        /// distance replaces it.
        /// </summary>
        private bool FindTargetPortal(Vector2 firingPosition, out THBreachPortal targetPortal)
        {
            bool found = false;
            float closestLength = float.MaxValue;
            targetPortal = null;

            foreach (DalviLinObject gameObject in DalviLin.GetGameplay().GetCurrentRoom().GetGameObjects())
            {
                if(gameObject is THBreachPortal)
                {
                    RectangleF portalRect = gameObject.GetBoundingRect();
                    Vector2 attractDirection = portalRect.Center - firingPosition;
                    float length = attractDirection.Length();
                    attractDirection.Normalize();

                    if(length < closestLength)
                    {
                        closestLength = length;
                        targetPortal = ((THBreachPortal)gameObject);
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Resets the shared speed, direction and flag and clears mIsFiring; the sound is silenced
        /// and paused only if it was started, so calling this while idle has no audible effect.
        /// </summary>
        void EndAttraction()
        {
            mCurrentSpeed = 0.0f;
            mAttractDirection = Vector2.Zero;
            sAttracting = false;
            mIsFiring = false;

            if (sSoundPlaying)
            {
                sBreachAttractorSound.SetVolume(0.0f);
                sBreachAttractorSound.Pause();
                sSoundPlaying = false;
            }
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 firePosition, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, firePosition, smoothedPosition, velocity, angle, smoothedAngle, flip);
           
            // The character is cast to THHero and stored; the vortex position below is read from
            // this hero's flashlight.
            mHero = (THHero)character;

            if (sAttracting)
            {
                sVortexScale += VORTEX_SCALE_PER_FRAME * elapsedFrames;
                sVortexScale = Math.Min(1.0f, sVortexScale);

                firePosition = mHero.GetWorldCollisionBounds().mCenter;

                Vector2 acceleration = Vector2.Zero;
                THBreachPortal targetPortal;
                if (FindTargetPortal(firePosition, out targetPortal))
                {
                    RectangleF portalRect = targetPortal.GetBoundingRect();

                    Vector2 portalPosition = portalRect.GetBottomCenter();
                    portalPosition.Y -= PORTAL_BOTTOM_OFFSET;
                    // Vector from the portal anchor to the hero. Its length is the remaining
                    // distance, and once that is MAX_SPEED (2 pixels) or less the portal counts as
                    // arrived.
                    mAttractDirection = firePosition - portalPosition;
                    float length = mAttractDirection.Length();
                    if (length > MAX_SPEED)
                    {
                        mAttractDirection /= length;

                        // Accelerate toward max speed.
                        mCurrentSpeed += ACCELERATION * elapsedFrames;
                        mCurrentSpeed = Math.Min(mCurrentSpeed, MAX_SPEED);

                        // Starting from zero with one frame per update, speed reaches MAX_SPEED
                        // after 40 frames (0.05 per frame), so the portal starts slowly and then
                        // moves at up to 2 pixels per frame.
                        acceleration = mAttractDirection * mCurrentSpeed;
                        
                        // Move the portal toward the firing position.
                        portalPosition += acceleration * elapsedFrames;
                        // Converts the moved anchor back to the top-left corner. For example, a 32
                        // by 64 rectangle at (100, 50) has anchor (116, 106); subtracting 16 and
                        // 56 gives back (100, 50) when nothing moved.
                        portalPosition.X -= portalRect.Width * 0.5f;
                        portalPosition.Y -= portalRect.Height-PORTAL_BOTTOM_OFFSET;
                        portalRect.SetPosition(portalPosition);
                        // Writing the rectangle back to the portal is what moves it in the room.
                        targetPortal.SetBoundingRect(portalRect);
                    }
                    else
                    {
                        // Portal has arrived.
                        EndAttraction();
                    }
                }
            }
            else
            {
                sVortexScale -= VORTEX_SCALE_PER_FRAME * elapsedFrames;
                sVortexScale = Math.Max(0.0f, sVortexScale);
            }

            if(sVortexScale > 0.0f)
            {
                Vector2 vortexPosition = mHero.GetFlashlight().GetSmoothedLightSourcePosition();
                sVortexSprite.SetPosition(vortexPosition);
                sVortexSprite.Update(elapsedFrames);
                sVortexSprite.SetScale(new Vector2(sVortexScale, sVortexScale));
            }

            // The sound starts once speed becomes positive, which is on the first update that
            // moves a portal, not on Fire; sSoundPlaying keeps it from restarting every frame.
            if (mCurrentSpeed > 0.0f && sSoundPlaying == false)
            {
                sBreachAttractorSound.SetVolume(1.0f);
                sBreachAttractorSound.Play();
                sBreachAttractorSound.Resume();
                sSoundPlaying = true;
            }

            // Reports whether attraction is still active after this frame.
            return sAttracting;
        }

        public override void DrawCharacter(SpriteBatch spriteBatch, THCamera camera)
        {
            // Drawn in its own additive batch with the game's sprite effect, and only while the
            // vortex is visible.
            if (sVortexScale > 0.0f)
            {
                spriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.Additive,
                    SamplerState.PointClamp,
                    DepthStencilState.None,
                    RasterizerState.CullNone,
                    DalviLin.mGame.GetSpriteEffect());
                sVortexSprite.Draw(spriteBatch);
                spriteBatch.End();
            }
        }
    }
}
