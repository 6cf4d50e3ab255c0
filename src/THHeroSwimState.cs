/*
 * Runs the hero while in water. Each update adds buoyancy, applies reduced horizontal movement,
 * resolves collision with the room, and holds the hero's nose at the water level once it reaches
 * the surface. Three sub-states pick the animation: DROWN while under water, and once surfaced,
 * SWIM or TREAD_WATER depending on whether the hero is moving. mSurfaced and mPreviousMovingDir
 * carry over between updates, so animations restart only when something changes. The state refuses
 * both firing and being targeted.
 */
using Microsoft.Xna.Framework;

namespace WelveRex
{
    class THHeroSwimState : THHeroState
    {
        #region Type Declarations

        internal enum THSwimSubState
        {
            SWIM,
            TREAD_WATER,
            DROWN,
        }

        #endregion

        /// <summary>
        /// Negative Y is upward, so this pushes the hero up by 0.025 pixels per frame on each
        /// frame.
        /// </summary>
        private const float BUOYANCY_ACCELERATION = -0.025f;
        private const float MAX_RISE_SPEED = -1.0f;

        // Whether the hero has made it to the surface.
        private bool mSurfaced = false;
        private THSwimSubState mSubState;
        /// <summary>
        /// Moving direction from the previous update, used to detect starting and stopping while
        /// surfaced.
        /// </summary>
        private THFacingDirs mPreviousMovingDir;
        private float mPreviousRoomWaterLevel = 0.0f;

        internal THHeroSwimState()
            : base(THHeroStates.SWIM)
        {
            // Don't let the ground checks put us back into standing
            mGrounded = false;
        }

        public override THCharacterState Init(THCharacter character)
        {
            base.Init(character);

            // The state begins in DROWN, with its animation restarted.
            SetSubState(THSwimSubState.DROWN, true);
            return this;
        }

        public override void OnExit(THCharacterState newState = null)
        {
            base.OnExit(null);

            // Clears the drown flag that Update sets while the hero is submerged.
            mHero.SetCutsceneDrown(false);
        }

        public override bool CanFire(THWeapon weapon)
        {
            return false;
        }

        internal override bool IsTargetable()
        {
            return false;
        }

        /// <summary>
        /// Only sets the sub-state field and its animation. Surfacing and the drown flag are
        /// handled by Update.
        /// </summary>
        internal void SetSubState(THSwimSubState subState, bool restart)
        {
            mSubState = subState;

            THAimingSprite heroSprite = (THAimingSprite)mHero.mSprite;
            switch (subState)
            {
                case THSwimSubState.TREAD_WATER:
                    heroSprite.PlayAnimation("TreadWater", restart);
                    break;
                case THSwimSubState.SWIM:
                    heroSprite.PlayAnimation("Swim", restart);
                    break;
                case THSwimSubState.DROWN:
                    heroSprite.PlayAnimation("Drowning", restart);
                    break;
            }
        }

        public override THCharacterState Update(float elapsedFrames)
        {
            // The hero is detached from any NPC it stood on.
            mHero.SetGroundNPC(null);

            Vector2 heroVelocity = mHero.GetVelocity();
            THRoom currentRoom = DalviLin.GetGameplay().GetCurrentRoom();
            float roomWaterLevel = currentRoom.GetWaterLevel();
            Vector2 heroNoseOffset = mHero.GetSprite().GetAttachmentOffset("WaterLevel");

            // Buoyancy
            float buoyancyDeceleration = BUOYANCY_ACCELERATION;

            // With elapsedFrames of 1, the rise speed reaches the -1.0 cap from a standstill after
            // 40 frames.
            buoyancyDeceleration *= elapsedFrames;
            heroVelocity.Y += buoyancyDeceleration;
            // Limit it so they don't acceleration upward so fast that they 'fly'
            if (heroVelocity.Y < MAX_RISE_SPEED)
            {
                heroVelocity.Y = MAX_RISE_SPEED;
            }
            // Storing the velocity now keeps the buoyancy even when the world-layer exit below
            // returns early.
            mHero.SetVelocity(heroVelocity);

            // Update hero state
            if (mSurfaced)
            {
                // The animation changes only when the hero starts or stops moving: starting
                // selects SWIM and stopping selects TREAD_WATER. Steady movement or standing still
                // keeps the current animation.
                if (mHero.mMovingDir != THFacingDirs.None && mPreviousMovingDir == THFacingDirs.None)
                {
                    SetSubState(THSwimSubState.SWIM, true);
                }
                else if (mHero.mMovingDir == THFacingDirs.None && mPreviousMovingDir != THFacingDirs.None)
                {
                    SetSubState(THSwimSubState.TREAD_WATER, true);
                }
            }

            // Update left-to-right movement
            float heroMoveSpeed = 0.0f;
            float heroMoveAccel = mHero.GetAmbulationSpeed();
            if (mHero.mMovingDir == THFacingDirs.Right)
                heroMoveSpeed = heroMoveAccel;
            else if (mHero.mMovingDir == THFacingDirs.Left)
                heroMoveSpeed = -heroMoveAccel;

            // With an ambulation speed of 2, horizontal speed is 1.34 while swimming and 1.0 while
            // treading water or drowning. The vertical velocity is kept.
            if (mSubState == THSwimSubState.SWIM)
                heroVelocity.X = heroMoveSpeed * 0.67f;
            else
                heroVelocity.X = heroMoveSpeed * 0.5f;

            // Check for going through world layer
            if (DalviLin.GetGameplay().GetCurrentRoom().GetWorldLayer().ExitRoom(mHero, heroVelocity, elapsedFrames))
                return this;

            THCollisionResults collisionResults;

            // Collision gives the position and velocity after this frame, and the surface check
            // then adjusts the position.
            THRectanglePhysics.ComputeCharacterVersusRoomCollision(mHero,
                DalviLin.GetGameplay().GetCurrentRoom(),
                mHero.GetPosition(), mHero.GetLocalCollisionBounds(),
                heroVelocity, elapsedFrames, false, out collisionResults);
            Vector2 newHeroPosition = collisionResults.mNewPosition;
            Vector2 newHeroVelocity = collisionResults.mNewVelocity;

            // set surfaced state - water level in world space minus nose world space should equal 0
            if (newHeroPosition.Y + heroNoseOffset.Y <= currentRoom.GetWaterLevel())
            {
                // The position is moved so the nose attachment sits exactly on the water line,
                // which keeps the hero from rising above the surface.
                newHeroPosition.Y = currentRoom.GetWaterLevel() - heroNoseOffset.Y;
                if (mSurfaced == false)
                {
                    mSurfaced = true;

                    mHero.SetCutsceneDrown(false);
                    // On first reaching the surface, the animation depends on whether a direction
                    // is being pressed.
                    if (heroMoveSpeed != 0.0f)
                    {
                        SetSubState(THSwimSubState.SWIM, true);
                    }
                    else
                    {
                        SetSubState(THSwimSubState.TREAD_WATER, true);
                    }
                }
            }
            else
            {
                // This uses the nose position from before the new position is applied. Going back
                // under water returns to DROWN and sets the drown flag.
                if (mSurfaced && (mHero.GetNosePosition().Y > currentRoom.GetWaterLevel()))
                {
                    mSurfaced = false;
                    SetSubState(THSwimSubState.DROWN, true);
                    mHero.SetCutsceneDrown(true);
                }
            }

            mHero.SetPosition(newHeroPosition);
            mHero.SetVelocity(newHeroVelocity);

            // Play a splash sound when stroking during swim.
            if (mSubState == THSwimSubState.SWIM && mHero.mSprite.IsNewFrame())
            {
                // Frames 0 and 4 of the swim cycle play the splash, each only on the update where
                // that frame starts.
                if ((mHero.mSprite.GetKeyFrameIndex() == 0) || (mHero.mSprite.GetKeyFrameIndex() == 4))
                    DalviLin.mGame.mAudio.mSplashSound.Play(mHero.GetPosition());
            }

            // Saved for the start and stop checks in the next update.
            mPreviousMovingDir = mHero.mMovingDir;
            mPreviousRoomWaterLevel = roomWaterLevel;

            return this;
        }
    }
}
