/*
 * Drives a ground enemy that patrols back and forth and, when the hero is in front of it, turns
 * its back and vents damaging gas from three particle spawners. UpdateInternal runs a state
 * machine over mState. IDLE and RUN both call TryToEnterHide, which also runs the shared
 * mCooldownFrames clock; TURN and TURNTOHIDE wait for the turn animation, flip mFacing, then start
 * RUN or HIDE; HIDE counts down mHideFrames until ExitHide returns to IDLE. TakeDamage can start
 * TURNTOHIDE from outside the update loop, and the spawners allocated in the constructor stay
 * silent at emission scale zero except while hiding.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelveRex
{
    /// <summary>
    /// The attribute names this type for THFactory; registration with THNPCFactory happens
    /// separately through AddToFactory.
    /// </summary>
    [THFactory(typeof(THDrometon))]
    class THDrometon : THNPC
    {
        #region Type Declarations

        /// <summary>
        /// IDLE, TURN and RUN form the patrol loop, TURNTOHIDE and HIDE the venting branch; only
        /// TURN and TURNTOHIDE wait on an animation to finish, HIDE and IDLE run on frame timers.
        /// </summary>
        enum THDrometonState
        {
            HIDE,
            TURNTOHIDE,
            IDLE,
            TURN,
            RUN,
        }

        #endregion

        // Constants.
        const float c_fAggroRangeX = 128.0f;
        /// <summary>
        /// TryToEnterHide compares these half-widths against the absolute X and Y offsets between
        /// the two collision centres, so the trigger zone is a 256 by 96 box, further cut down to
        /// the side the drometon faces.
        /// </summary>
        const float c_fAggroRangeY = 48.0f;
        /// <summary>
        /// Horizontal pixels per frame while running; at elapsedFrames 1 a full 120-frame patrol
        /// covers 180 px.
        /// </summary>
        const float c_fRunSpeed = 1.5f;
        const float c_fAttackPeriod = 24.0f;
        /// <summary>
        /// Idle length used after a blocked step, after a finished patrol and after ExitHide.
        /// </summary>
        const float c_fIdleFrames = 64.0f;
        /// <summary>
        /// Set by ExitHide and counted down only inside TryToEnterHide, which runs in IDLE and RUN;
        /// with 64 idle frames after a hide, venting can restart 24 frames before that idle would
        /// turn the drometon.
        /// </summary>
        const float c_fCooldownFrames = 40.0f;
        /// <summary>
        /// Each RUN lasts this many frames before it drops into IDLE.
        /// </summary>
        const float c_fPatrolTicks = 120.0f;
        /// <summary>
        /// Length of one HIDE venting spell, set by EnterHide.
        /// </summary>
        const float c_fHideTicks = 180.0f;
        /// <summary>
        /// The HIDE case reads attachment points 0 to c_iNumSpawners - 1 but sets rotations on
        /// indices 0, 1 and 2 by hand, so this count and those explicit indices go together.
        /// </summary>
        const int c_iNumSpawners = 3;

        // The drometon's state
        THDrometonState mState = THDrometonState.RUN;
        /// <summary>
        /// Counts down during RUN; reaching zero ends the run.
        /// </summary>
        private float mPatrolFrames;
        /// <summary>
        /// Counts down in IDLE; the constructor leaves it at zero, so the first idle update turns
        /// the drometon unless it starts hiding.
        /// </summary>
        private float mIdleFrames;
        /// <summary>
        /// Not clamped, so it keeps going negative while the hero stays out of range; any value at
        /// or below zero allows venting.
        /// </summary>
        private float mCooldownFrames;
        /// <summary>
        /// Counts down only in the HIDE case.
        /// </summary>
        private float mHideFrames;
        /// <summary>
        /// Indexed in step with the sprite's attachment points; emission scale 0 keeps them silent
        /// outside HIDE.
        /// </summary>
        List<THParticleSpawner> mSpawners;
        /// <summary>
        /// Damage source handed to each spawner buffer's ComputeDamage on every update.
        /// </summary>
        THWeapon mWeapon;
        /// <summary>
        /// Started by EnterHide and stopped by ExitHide.
        /// </summary>
        THSoundEffect mSteamSound;
        THSoundEffect mGallopSound;

        public static void AddToFactory()
        {
            // Create is stored as a delegate under this key for THNPCFactory to call.
            THNPCFactory.AddDelegate("THDrometon", Create);
        }

        public static THNPC Create(
            Microsoft.Xna.Framework.Content.ContentManager content,
            THMapObject mapObject,
            THNPCData npcData,
            Microsoft.Xna.Framework.Vector2 position,
            bool flipH,
            bool flipV)
        {
            // flipH and flipV are ignored; the constructor takes facing from mapObject.mFlipH
            // instead.
            return new THDrometon(content, npcData, position, mapObject);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="content">The content for this NPC.</param>
        /// <param name="npcData">Data for this NPC.</param>
        /// <param name="position">Position for this NPC.</param>
        /// <param name="mapObject">The map object this NPC was placed from.</param>
        public THDrometon(Microsoft.Xna.Framework.Content.ContentManager content,
            THNPCData npcData, Microsoft.Xna.Framework.Vector2 position, THMapObject mapObject)
            : base(content, npcData, position, null)
        {
            // Default state.
            mState = THDrometonState.IDLE;
            // mIdleFrames and mCooldownFrames are still zero here, so hiding is allowed at once
            // and the first idle update goes straight to TURN.
            mSprite.PlayAnimation("DrometonIdle", true);

            // Set initial direction from TMX flipped flag.
            if (mapObject != null && mapObject.mFlipH)
            {
                // A horizontally flipped map object faces right; a null mapObject falls through to
                // facing left.
                mFacing = THFacingDirs.Right;
            }
            else
            {
                mFacing = THFacingDirs.Left;
            }

            // The position gets offset by th sprites offset.
            mSprite.SetPosition(position);

            // Spawners.
            mSpawners = new List<THParticleSpawner>();
            // Each spawner uses the DrometonGas spawner data; starting at emission scale 0 keeps
            // gas from appearing until the HIDE case raises it.
            THParticleManager particleManager =
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            for (int i = 0; i < c_iNumSpawners; i++)
            {
                THParticleSpawner spawner =
                    particleManager.AllocateSpawner(content,
                    particleManager.GetSpawnerData("DrometonGas"),
                    DalviLin.mGame.GetSpriteEffect());
                mSpawners.Add(spawner);
                spawner.SetEmissionScale(0.0f);
            }

            // Get weapon.
            mWeapon = DalviLin.GetGameplay().GetWeaponFactory().GetWeapon("DrometonGas");

            // Audio.
            mSteamSound = GetAdditionalSound("Steam");
            mGallopSound = GetAdditionalSound("Gallop");
        }

        /// <summary>
        /// Take some damage.
        /// </summary>
        /// <param name="weapon">The weapon being taken.</param>
        /// <param name="attacker">The character doing the attacking.</param>
        public override THDamageResult TakeDamage(THWeapon weapon,
            THCharacter attacker, ref THCollisionResults collisionResults)
        {
            // Perform base behavior.
            THDamageResult ret = base.TakeDamage(weapon, attacker, ref collisionResults);

            // Only a wound reacts; every other damage result is passed through unchanged.
            if (ret == THDamageResult.WOUNDED)
            {
                // Skipped while already turning or hiding, so a second hit does not restart the
                // turn animation.
                if (mState != THDrometonState.HIDE && mState != THDrometonState.TURNTOHIDE)
                {
                    Microsoft.Xna.Framework.Vector2 v = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter()
                        - GetWorldCollisionBounds().GetCenter();

                    // With the hero's collision centre on the side the drometon faces, it turns
                    // away and vents; this is the same facing test TryToEnterHide makes, but with
                    // no range or cooldown limit. A hit from behind, or with the hero at exactly
                    // the same X, leaves the state alone.
                    if ((v.X > 0 && mFacing == THFacingDirs.Right) ||
                        (v.X < 0 && mFacing == THFacingDirs.Left))
                    {
                        EnterTurnToHide();
                    }
                } 
            }

            return ret;
        }

        /// <summary>
        /// Kill this NPC.
        /// </summary>
        public override void Die()
        {
            // Remove particle spawners.
            THParticleManager particleManager =
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            // Removes every spawner from the particle manager before the base death handling runs.
            for (int i = 0; i < mSpawners.Count; i++)
            {
                particleManager.RemoveSpawner(mSpawners[i]);
            }

            // Normal behavior.
            base.Die();
        }

        /// <summary>
        /// Called when this object's room is deactivated.
        /// </summary>
        public override void OnRoomDeactivate()
        {
            base.OnRoomDeactivate();

            THParticleManager particleManager =
                DalviLin.GetGameplay().GetEffectsManager().GetParticleManager();
            // Same removal as Die, here after the base handling; the list itself is kept.
            for (int i = 0; i < mSpawners.Count; i++)
            {
                particleManager.RemoveSpawner(mSpawners[i]);
            }
        }

        /// <summary>
        /// Enter idle behavior.
        /// </summary>
        /// <param name="frames">The frame duration.</param>
        private void EnterIdle(float frames)
        {
            // Does not touch mPatrolFrames; the IDLE case refills it when the idle ends and
            // EnterRun sets it again.
            mSprite.PlayAnimation("DrometonIdle", true);
            mState = THDrometonState.IDLE;
            mIdleFrames = frames;
        }

        /// <summary>
        /// Enter turn behavior.
        /// </summary>
        private void EnterTurn()
        {
            // Facing stays unchanged here; the TURN case flips it only once this animation
            // finishes.
            mSprite.PlayAnimation("DrometonTurn", true);
            mState = THDrometonState.TURN;
        }

        /// <summary>
        /// Enter turn to hide behavior.
        /// </summary>
        private void EnterTurnToHide()
        {
            // Shares the DrometonTurn animation with EnterTurn; the TURNTOHIDE case flips facing
            // when it finishes and then calls EnterHide.
            mState = THDrometonState.TURNTOHIDE;
            mSprite.PlayAnimation("DrometonTurn", true);
        }

        /// <summary>
        /// Enter hide behavior.
        /// </summary>
        private void EnterHide()
        {
            // Emission is switched on by the HIDE case each frame rather than here, so the vents
            // open on the first HIDE update.
            mHideFrames = c_fHideTicks;
            mState = THDrometonState.HIDE;
            mSprite.PlayAnimation("DrometonHide", true);
            mSteamSound.Play();
        }

        /// <summary>
        /// Exit hide behavior.
        /// </summary>
        private void ExitHide()
        {
            // Reset animation.
            mSprite.PlayAnimation("DrometonUnhide", true);
            mSprite.QueueAnimation("DrometonIdle", 0);

            // Set cooldown.
            mCooldownFrames = c_fCooldownFrames;


            // Set state.
            mState = THDrometonState.IDLE;
            mIdleFrames = c_fIdleFrames;

            // Sounds.
            mSteamSound.Stop();

            // Turn off spawners.
            for (int i = 0; i < c_iNumSpawners; i++)
            {
                // Spawners stay allocated and keep their last position; only their emission drops
                // to zero.
                mSpawners[i].SetEmissionScale(0.0f);
            }
        }
        
        /// <summary>
        /// Enter run behavior.
        /// </summary>
        private void EnterRun()
        {
            mState = THDrometonState.RUN;
            mPatrolFrames = c_fPatrolTicks;
            mSprite.PlayAnimation("DrometonCharge", true);
        }

        /// <summary>
        /// Apply a glitch to this enemy.
        /// </summary>
        /// <param name="glitchType">The type of glitch to apply.</param>
        public override void Glitch(THGlitchType glitchType)
        {
            // Normal behavior.
            base.Glitch(glitchType);
        }

        /// <summary>
        /// Get the drometons hardness based on character status.
        /// </summary>
        /// <returns>The character hardness.</returns>
        public override int GetHardness()
        {
            // Exact comparison: with mGlitchTypes equal to ADDRESS the hardness is 0, and any
            // other value uses the base hardness.
            if (mGlitchTypes == THGlitchType.ADDRESS)
            {
                return 0;
            }
            else
            {
                return base.GetHardness();
            }
        }

        /// <summary>
        /// Get the current physics speed factor.
        /// </summary>
        public override float GetSpeedFactor()
        {
            if (mGlitchTypes == THGlitchType.ADDRESS)
            {
                // Example: a base factor of 1.0 becomes 1.25 under the address glitch.
                return base.GetSpeedFactor() * 1.25f;
            }
            else
            {
                return base.GetSpeedFactor();
            }
        }

        /// <summary>
        /// Performs necessary updates to enter 'hiding' state.
        /// </summary>
        private bool TryToEnterHide(float elapsedFrames, Microsoft.Xna.Framework.Vector2 enemyDistance)
        {
            // Check to see if we are cool enough to gas our enemy.
            mCooldownFrames -= elapsedFrames;
            // The cooldown is decremented before the test on every call, so this method is also
            // the cooldown clock for IDLE and RUN. Example: hero centre 100 px right and 20 px off
            // vertically while facing Right passes; the same hero while facing Left, or 130 px
            // right, fails. A zero X offset fails both facing tests.
            if (mCooldownFrames <= 0.0f &&
                Math.Abs(enemyDistance.X) <= c_fAggroRangeX &&
                Math.Abs(enemyDistance.Y) <= c_fAggroRangeY &&
                ((enemyDistance.X > 0 && mFacing == THFacingDirs.Right) ||
                (enemyDistance.X < 0 && mFacing == THFacingDirs.Left)))
            {
                EnterTurnToHide();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Update this enemy.
        /// </summary>
        /// <param name="elapsedFrames">The elapsed frames.</param>
        protected override void UpdateInternal(float elapsedFrames)
        {
            // Behaviour runs only while alive, unpaused and not in damage stun; the vent damage
            // and base update below run regardless.
            if (mIsAlive && !mPaused && mDamageStunFrames == 0.0f)
            {
                // Compute a few variables.
                Microsoft.Xna.Framework.Vector2 enemyDistance = DalviLin.GetGameplay().GetHero().GetWorldCollisionBounds().GetCenter() -
                    GetWorldCollisionBounds().GetCenter();

                // enemyDistance is the hero's centre minus the drometon's, so a positive X means
                // the hero is to the right.
                switch (mState)
                {
                    case THDrometonState.HIDE:
                        mHideFrames -= elapsedFrames;

                        // When the timer reaches zero, ExitHide runs instead of the spawner
                        // refresh, so the last HIDE frame emits nothing.
                        if (mHideFrames <= 0)
                        {
                            ExitHide();
                        }
                        else
                        {
                            // Update vents.
                            for (int i = 0; i < c_iNumSpawners; i++)
                            {
                                // Spawners follow the sprite's attachment points every frame, so
                                // the vents move with the animation.
                                Microsoft.Xna.Framework.Vector2 attachmentPointPosition = mSprite.GetAttachmentPoint(i);
                                mSpawners[i].SetPosition(attachmentPointPosition);
                                mSpawners[i].SetEmissionScale(1.0f);
                            }

                            // Update particle angles.
                            if (mFacing == THFacingDirs.Right)
                            {
                                // Each left-facing angle equals -180 degrees minus its
                                // right-facing partner (-99 and -81, -135 and -45, -157.5 and
                                // -22.5), so the fan of jets is mirrored when facing flips.
                                mSpawners[0].SetRotation(MathHelper.ToRadians(-99.0f));
                                mSpawners[1].SetRotation(MathHelper.ToRadians(-135.0f));
                                mSpawners[2].SetRotation(MathHelper.ToRadians(-157.5f));
                            }
                            else
                            {
                                mSpawners[0].SetRotation(MathHelper.ToRadians(-81.0f));
                                mSpawners[1].SetRotation(MathHelper.ToRadians(-45.0f));
                                mSpawners[2].SetRotation(MathHelper.ToRadians(-22.5f));
                            }
                        }
                        break;

                    case THDrometonState.IDLE:
                        // Compute cooldown.
                        if (!TryToEnterHide(elapsedFrames, enemyDistance))
                        {
                            // Idle time only runs down on frames where no hide starts; at zero the
                            // patrol timer is refilled and the turn begins.
                            mIdleFrames -= elapsedFrames;
                            if (mIdleFrames <= 0.0f)
                            {
                                // Reset timer.
                                mIdleFrames = 0.0f;
                                mPatrolFrames = c_fPatrolTicks;

                                // New state.
                                EnterTurn();
                            }
                        }
                        break;
                    case THDrometonState.RUN:
                        // Compute cooldown.
                        if (!TryToEnterHide(elapsedFrames, enemyDistance))
                        {
                            // Update position.
                            if (mFacing == THFacingDirs.Right)
                            {
                                mVelocity.X = c_fRunSpeed;
                            }
                            else
                            {
                                mVelocity.X = -c_fRunSpeed;
                            }
                            // The candidate position goes to the sprite first and is committed to
                            // mPosition only if the bumper test below passes.
                            Microsoft.Xna.Framework.Vector2 targetPosition = mPosition + mVelocity * elapsedFrames;
                            mSprite.SetPosition(targetPosition);

                            // Check bumper.
                            RectangleF rect = GetWorldCollisionBounds().CreateBoundingRect();
                            bool blocked = false;
                            if (mFacing == THFacingDirs.Right)
                            {
                                // Probes one frame of velocity ahead of the leading edge. The
                                // point one pixel above mPosition.Y must be passable, otherwise a
                                // wall is ahead, and the point one pixel below must not be,
                                // otherwise there is no floor. Either case stops the run and idles
                                // for c_fIdleFrames.
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Right + mVelocity.X, mPosition.Y - 1) ||
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Right + mVelocity.X, mPosition.Y + 1))
                                {
                                    blocked = true;
                                    EnterIdle(c_fIdleFrames);
                                }
                            }
                            else if (mFacing == THFacingDirs.Left)
                            {
                                // Mirror of the right-facing probe using rect.Left; velocity is
                                // negative here, so the probe lands left of the edge.
                                if (!DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Left + mVelocity.X, mPosition.Y - 1) ||
                                    DalviLin.GetGameplay().GetCurrentTileMapGroup().GetPointPassableOrPlatform(
                                    rect.Left + mVelocity.X, mPosition.Y + 1))
                                {
                                    blocked = true;
                                    EnterIdle(c_fIdleFrames);
                                }
                            }

                            // Set position.
                            if (!blocked)
                            {
                                mPosition = targetPosition;
                            }

                            // Patrol time.
                            mPatrolFrames -= elapsedFrames;
                            // A run ends after c_fPatrolTicks frames even when unblocked; the idle
                            // that follows ends in a turn, so the drometon paces back and forth.
                            if (mPatrolFrames <= 0.0f)
                            {
                                mPatrolFrames = 0.0f;
                                EnterIdle(c_fIdleFrames);
                            }

                            // Handle gallop sound when near the hero.
                            if (enemyDistance.Length() < 432.0f &&
                                mSprite.IsNewFrame())
                            {
                                // Key frames 0 and 2 trigger the gallop, only on an update where
                                // the sprite has just advanced to a new frame and only within 432
                                // px straight-line distance of the hero.
                                if (mSprite.GetKeyFrameIndex() == 0 ||
                                    mSprite.GetKeyFrameIndex() == 2)
                                {
                                    mGallopSound.Play();
                                }
                            }
                        }
                        break;

                    case THDrometonState.TURN:
                        // Facing flips only after the turn animation has finished, so the turn
                        // plays fully before running the other way.
                        if (mSprite.IsFinished())
                        {
                            // Flip direction.
                            if (mFacing == THFacingDirs.Right)
                            {
                                mFacing = THFacingDirs.Left;
                            }
                            else
                            {
                                mFacing = THFacingDirs.Right;
                            }

                            // Start running.
                            EnterRun();
                        }
                        break;

                    case THDrometonState.TURNTOHIDE:
                        // Same flip as TURN; here it turns the drometon away from the hero before
                        // the vents open.
                        if (mSprite.IsFinished())
                        {
                            // Flip direction.
                            if (mFacing == THFacingDirs.Right)
                            {
                                mFacing = THFacingDirs.Left;
                            }
                            else
                            {
                                mFacing = THFacingDirs.Right;
                            }

                            // Start hiding.
                            EnterHide();
                        }
                        break;
                }

                // Always update sprite facing.
                if (mFacing == THFacingDirs.Right)
                {
                    // Facing right flips the sprite, so the unflipped art faces left.
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally);
                }
                else
                {
                    mSprite.SetFlip(Microsoft.Xna.Framework.Graphics.SpriteEffects.None);
                }
            }

            // Update vent damage 
            for (int i = 0; i < c_iNumSpawners; i++)
            {
                // Runs on every update, even when dead, paused or stunned, passing this drometon
                // as the source with FOE allegiance and the gas weapon; silent spawners still go
                // through this call.
                mSpawners[i].GetBuffer().ComputeDamage(this, THAllegiance.FOE, mWeapon, 0.85f);
            }

            // Normal behavior.
            base.UpdateInternal(elapsedFrames);
        }
    }
}
