/*
 * Launches the drone out of the hero's arm as an animation-timed throw. Fire records the hero,
 * starts the character's attack animation and raises three flags. While mIsAnimating is set,
 * Update pins a drone sprite to the arm's "Weapon" attachment point and hands the drone its flight
 * on the frame flagged FIRE. When the animation ends, OnCharacterSpriteFinished either plays the
 * hero's drone-control animation or tells its state the attack finished. A non-null
 * mLastProjectile blocks new launches and unequipping until OnProjectileDeath clears it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelveRex
{
    [THFactory(typeof(THDroneGun))]
    class THDroneGun : THWeapon
    {
        /// <summary>
        /// Set on every Fire by casting the firing character, which must therefore be a THIndra.
        /// </summary>
        private THIndra mHero;
        private THSprite mSprite;
        /// <summary>
        /// True from Fire until the launch frame; while set, the drone sprite follows the arm each
        /// update.
        /// </summary>
        private bool mAttachSprite;

        // ------------------------------------------------
        // Static Methods
        // ------------------------------------------------
        public static void AddToFactory()
        {
            THWeaponFactory.AddDelegate("ArmUman", Create);
        }

        // ------------------------------------------------
        // Static Methods
        // ------------------------------------------------
        public static THWeapon Create(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture)
        {
            return new THDroneGun(content, weaponData, spriteData, texture);
        }

        public THDroneGun(ContentManager content, THWeaponData weaponData, THSpriteData spriteData, Texture2D texture) :
            base(content, weaponData, spriteData, texture)
        {
            // Built once and kept hidden and paused until Update shows it at the arm.
            mSprite = new THSprite(mSpriteData, mSpriteTexture);
            mSprite.PlayAnimation(GetProjectileAnimation(), true);
            mSprite.SetVisible(false);
            mSprite.SetPaused(true);
        }

        public override void Fire(THCharacter character, THBaseSprite weaponSprite, Vector2 position, string muzzleName, THAllegiance allegiance, float angle)
        {
            // Passes through to the base fire only when no earlier projectile is outstanding.
            if (mLastProjectile == null)
            {
                base.Fire(character, weaponSprite, position, muzzleName, allegiance, angle);
            }
        }

        public override bool RequiresUpdate()
        {
            // Needs both the base condition and an animation in progress.
            return base.RequiresUpdate() && mIsAnimating;
        }

        internal override void Equip(THInputActions action)
        {
            base.Equip(action);
        }

        /// <summary>
        /// Clearing mLastProjectile reopens CanFire, CanUnequip and the six-argument Fire.
        /// </summary>
        internal void OnProjectileDeath()
        {
            mLastProjectile = null;
            mIsAnimating = false;
            mIsFiring = false;
        }

        public void OnCharacterSpriteFinished(THBaseSprite sprite, string animationName)
        {
            // The finish delegate is cleared first so it cannot run again for this animation.
            // Update also calls this directly, with a null name, once the sprite reports finished.
            sprite.SetOnFinishDelegate(null);
            mIsAnimating = false;

            bool stuckInWall = false;
            // The terrain test runs only under drone control. p is a local copy of the hero's
            // position, and ElevateToTerrain's result decides whether the hero counts as stuck.
            if (mHero.DroneControlActive())
            {
                Vector2 p = mHero.GetPosition();
                int flags;
                // Check to see if this takes into account "tight places"
                stuckInWall = THRectanglePhysics.ElevateToTerrain(
                    DalviLin.GetGameplay().GetCurrentRoom(), ref p, sprite.GetLocalCollisionBounds().CreateBoundingRect(), false, false, out flags, mHero);
            }

            if (stuckInWall)
            {
                // When stuck, the drone-control animation replaces the normal end of the attack.
                mHero.EnterDroneControlAnimation();
            }
            else
            {
                mHero.GetCurrentState().OnAttackAnimFinished();
            }
        }

        public override void Unequip()
        {
            base.Unequip();
            mIsAnimating = false;
        }

        public override bool CanUnequip()
        {
            // Unequipping is refused while a launched projectile is still outstanding.
            if (mLastProjectile != null)
            {
                return false;
            }

            return base.CanUnequip();
        }

        internal override void Interrupt()
        {
            base.Interrupt();
            mSprite.SetVisible(false);
            mIsAnimating = false;
            mIsFiring = false;
        }

        public override float GetProjectileSpeed()
        {
            // Uses a fixed 6.0 with enhanced launch, or the base speed otherwise, then scales by
            // the cheat multiplier. Enhanced launch with a multiplier of 1.5 gives 9.0.
            float toss;

            if (DalviLin.mGame.GetCurrentSave().GetEnhancedLaunch())
            {
                toss = 6.0f;
            }
            else
            {
                toss = base.GetProjectileSpeed();
            }

            return toss * DalviLin.mGame.GetCurrentSave().GetCheatValues().mDroneLaunchSpeed;
        }

        public override bool CanFire()
        {
            // Blocked while a projectile is outstanding or while the drone is already the active
            // hero.
            return mLastProjectile == null && !DalviLin.GetGameplay().GetDrone().GetIsActiveHero();
        }

        public override void Fire(THCharacter character, string muzzleName, THAllegiance allegiance, float angle)
        {
            mHero = (THIndra)character;

            PlayCharAnims(mHero, null);

            // Fire only raises these flags; Update does the launch when the animation reaches its
            // FIRE frame.
            mAttachSprite = true;
            mIsFiring = true;
            mIsAnimating = true;
        }

        public override bool Update(float elapsedFrames, bool canFire, THCharacter character, Vector2 position, Vector2 smoothedPosition, Vector2 velocity, float angle, float smoothedAngle, SpriteEffects flip)
        {
            base.Update(elapsedFrames, canFire, character, position, smoothedPosition, velocity, angle, smoothedAngle, flip);

            if (mIsAnimating)
            {
                THSprite characterSprite = (THSprite)character.GetSprite();
                THFrameData currentFrame = characterSprite.GetCurrentFrame();
                // The current key-frame index and the previous frame index let Update detect the
                // update on which the animation moves to a new frame.
                int currentKeyFrameIndex = characterSprite.GetKeyFrameIndex();
                int previousFrameIndex = characterSprite.GetPreviousFrameIndex();

                if (mAttachSprite)
                {
                    THAttachmentPointData a = characterSprite.GetAttachment("Weapon");

                    if (a != null)
                    {
                        // For the sake of simplicity, the position of the sprite will be exactly
                        // the position of the weapon attachment point, offset by the attachment point on
                        // the weapon sprite.
                        Vector2 weaponOffset = characterSprite.ComputeAttachmentOffset(a);
                        Vector2 weaponPosition = characterSprite.GetPosition() + weaponOffset;

                        // Display the drone and hand in the same direction as the character
                        mSprite.SetAngle(characterSprite.GetAngle());
                        mSprite.SetFlip(characterSprite.GetFlip());
                        mSprite.SetVisible(true);

                        // Position the drone so that its attachment point lines up with the weapon
                        Vector2 attachOffset = mSprite.GetAttachmentOffset("Handle");
                        mSprite.SetPosition(weaponPosition - attachOffset);

                        // Update the sprite to take the change in position and angle into account.
                        mSprite.Update(elapsedFrames);
                    }
                }

                // Launches only on the update where the frame changes onto a FIRE-flagged frame. A
                // FIRE frame lasting several updates therefore launches once.
                if (currentKeyFrameIndex != previousFrameIndex &&
                    (currentFrame.mFrameFlags & THFrameFlags.FIRE) != 0)
                {
                    THDrone drone = DalviLin.GetGameplay().GetDrone();
                    Vector2 launchPosition = character.GetSprite().GetAttachmentPoint("Weapon");
                    // Velocity is the unit vector for the aim angle times GetProjectileSpeed, so
                    // enhanced-launch and cheat scaling apply here.
                    Vector2 launchVelocity = THUtil.GetVectorFromAngle(angle) * GetProjectileSpeed();

                    if (mFireSoundEffect != null)
                    {
                        mFireSoundEffect.Play(launchPosition);
                    }

                    drone.BeginProjectileFlight(launchPosition, launchVelocity, this);
                    // After launch the arm no longer carries the drone, so the sprite is hidden
                    // and no longer positioned.
                    mAttachSprite = false;
                    mSprite.SetVisible(false);
                }

                if ((currentFrame.mFrameFlags & THFrameFlags.ACTION_END) != 0)
                {
                    // ACTION_END ends firing for the return value even if frames remain.
                    // mIsAnimating stays set until the animation finishes.
                    mIsFiring = false;
                }

                if (characterSprite.IsFinished())
                {
                    // mIsAnimating is cleared inside, so this path runs at most once per launch.
                    OnCharacterSpriteFinished(characterSprite, null);
                }
            }

            return mIsFiring;
        }
    }
}
